// Stand-in for the older Telegram.Bot API (as src/Classes/TBC.cs calls it), handing the work on to Telegram.Bot 22.10.4.
namespace Telegram.Bot.Types.Enums
{
    public enum MessageType { Unknown, Text, Photo, Sticker }

    public enum ChatAction { Typing }

    public enum ParseMode { Markdown }
}
