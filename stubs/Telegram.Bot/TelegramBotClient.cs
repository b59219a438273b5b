// Stand-in for the older Telegram.Bot API (as src/Classes/TBC.cs calls it), handing the work on to Telegram.Bot 22.10.4.
extern alias TG;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TG::Telegram.Bot;
using Telegram.Bot.Args;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using R = TG::Telegram.Bot.Types;

namespace Telegram.Bot
{
    public class TelegramBotClient
    {
        private readonly TG::Telegram.Bot.TelegramBotClient bot;
        private CancellationTokenSource receiving;
        private int offset;

        public TelegramBotClient(string token) => bot = new TG::Telegram.Bot.TelegramBotClient(token);

        public event EventHandler<MessageEventArgs> OnMessage;
        public event EventHandler<CallbackQueryEventArgs> OnCallbackQuery;

        public bool IsReceiving => receiving != null && !receiving.IsCancellationRequested;

        public void StartReceiving()
        {
            if (IsReceiving) return;
            receiving = new CancellationTokenSource();
            var token = receiving.Token;
            Task.Run(() => Receive(token));
        }

        public void StopReceiving() => receiving?.Cancel();

        // Long polling: each batch is confirmed by asking from the next update id.
        private async Task Receive(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var updates = await bot.GetUpdates(offset, timeout: 30, cancellationToken: token);
                    foreach (var update in updates)
                    {
                        offset = update.Id + 1;
                        if (update.Message != null)
                            OnMessage?.Invoke(this, new MessageEventArgs { Message = Map(update.Message) });
                        else if (update.CallbackQuery != null)
                            OnCallbackQuery?.Invoke(this, new CallbackQueryEventArgs { CallbackQuery = Map(update.CallbackQuery) });
                    }
                }
                catch (Exception)
                {
                    // Any failure is swallowed, including one thrown by an OnMessage or
                    // OnCallbackQuery handler, and polling resumes after five seconds from the
                    // saved offset. The old Telegram.Bot raised its receive-error events for such
                    // failures instead.
                    if (!token.IsCancellationRequested) await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }

        public async Task<User> GetMeAsync() => Map(await bot.GetMe());

        public Task SendTextMessageAsync(ChatId chatId, string text, ParseMode? parseMode = null,
            int replyToMessageId = 0, InlineKeyboardMarkup replyMarkup = null)
        {
            return bot.SendMessage(chatId.Identifier, text,
                parseMode == ParseMode.Markdown ? R.Enums.ParseMode.Markdown : R.Enums.ParseMode.None,
                replyToMessageId != 0 ? replyToMessageId : (R.ReplyParameters)null,
                replyMarkup == null ? null : new R.ReplyMarkups.InlineKeyboardMarkup(
                    replyMarkup.Rows.Select(row => row.Select(b => R.ReplyMarkups.InlineKeyboardButton.WithCallbackData(b.Text, b.CallbackData)))));
        }

        // Typing is the only action TBC sends.
        public Task SendChatActionAsync(ChatId chatId, ChatAction action) =>
            bot.SendChatAction(chatId.Identifier, R.Enums.ChatAction.Typing);

        public Task AnswerCallbackQueryAsync(string callbackQueryId) => bot.AnswerCallbackQuery(callbackQueryId);

        public async Task GetInfoAndDownloadFileAsync(string fileId, Stream destination)
        {
            await bot.GetInfoAndDownloadFile(fileId, destination);
            destination.Position = 0; // the caller reads the picture from the stream right away
        }

        private static User Map(R.User user) =>
            user == null ? null : new User { Id = user.Id, FirstName = user.FirstName };

        private static CallbackQuery Map(R.CallbackQuery query) =>
            new CallbackQuery { Id = query.Id, From = Map(query.From), Data = query.Data };

        /// <summary>
        /// Only the id, chat id, sender, date, text, sticker id and photo ids are copied, and every
        /// type other than text, photo and sticker becomes Unknown. The old library filled in each
        /// field and named each message type.
        /// </summary>
        private static Message Map(R.Message message) => new Message
        {
            MessageId = message.MessageId,
            Chat = new Chat { Id = message.Chat.Id },
            From = Map(message.From),
            Date = message.Date,
            Type = message.Type == R.Enums.MessageType.Text ? MessageType.Text
                : message.Type == R.Enums.MessageType.Photo ? MessageType.Photo
                : message.Type == R.Enums.MessageType.Sticker ? MessageType.Sticker : MessageType.Unknown,
            Text = message.Text,
            Sticker = message.Sticker == null ? null : new Sticker { FileId = message.Sticker.FileId },
            Photo = message.Photo?.Select(p => new PhotoSize { FileId = p.FileId }).ToArray()
        };
    }
}
