// Stand-in for the older Telegram.Bot API (as src/Classes/TBC.cs calls it), handing the work on to Telegram.Bot 22.10.4.
using System;
using Telegram.Bot.Types.Enums;

namespace Telegram.Bot.Types
{
    public class ChatId
    {
        internal long Identifier { get; }

        public ChatId(long identifier) => Identifier = identifier;

        public static implicit operator ChatId(long identifier) => new ChatId(identifier);
        public static implicit operator ChatId(Chat chat) => new ChatId(chat.Id);
    }

    public class Chat
    {
        public long Id { get; set; }
    }

    public class User
    {
        public long Id { get; set; }
        public string FirstName { get; set; }
    }

    public class Sticker
    {
        public string FileId { get; set; }
    }

    public class PhotoSize
    {
        public string FileId { get; set; }
    }

    public class Message
    {
        public int MessageId { get; set; }
        public Chat Chat { get; set; }
        public User From { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Settable in this stub, unlike Telegram.Bot, where Type is worked out from whichever
        /// content field, such as Text or Photo, is filled.
        /// </summary>
        public MessageType Type { get; set; }
        public string Text { get; set; }
        public Sticker Sticker { get; set; }
        public PhotoSize[] Photo { get; set; }
    }

    public class CallbackQuery
    {
        public string Id { get; set; }
        public User From { get; set; }
        public string Data { get; set; }
    }
}
