// Stand-in for the older Telegram.Bot API (as src/Classes/TBC.cs calls it), handing the work on to Telegram.Bot 22.10.4.
using System.Collections.Generic;

namespace Telegram.Bot.Types.ReplyMarkups
{
    public class InlineKeyboardButton
    {
        internal string Text { get; private set; }
        internal string CallbackData { get; private set; }

        public static InlineKeyboardButton WithCallbackData(string text, string callbackData) =>
            new InlineKeyboardButton { Text = text, CallbackData = callbackData };
    }

    public class InlineKeyboardMarkup
    {
        internal IEnumerable<IEnumerable<InlineKeyboardButton>> Rows { get; }

        public InlineKeyboardMarkup(IEnumerable<IEnumerable<InlineKeyboardButton>> inlineKeyboard) => Rows = inlineKeyboard;
    }
}
