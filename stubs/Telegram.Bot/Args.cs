// Stand-in for the older Telegram.Bot API (as src/Classes/TBC.cs calls it), handing the work on to Telegram.Bot 22.10.4.
using System;
using Telegram.Bot.Types;

namespace Telegram.Bot.Args
{
    public class MessageEventArgs : EventArgs
    {
        public Message Message { get; set; }
    }

    public class CallbackQueryEventArgs : EventArgs
    {
        public CallbackQuery CallbackQuery { get; set; }
    }
}
