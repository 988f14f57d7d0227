using Taltedex.Core.Heads;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

// The header's bot face. A bot chat, or a chat titled "Bot Chat", shows the bot's head,
// falling back to the profile's default head when there is no bot.
public static class ChatHeaderFace
{
    public sealed record Face(string Profile, Bot Bot)
    {
        /// <summary>
        /// Computed on each read. A null Bot falls back to the profile's default head.
        /// </summary>
        public Head Head => Bot is { } bot ? HeadStore.HeadOf(bot) : Head.DefaultHead(Profile);
    }

    // null => no face.
    public static Face For(string profile, string title, bool botChat, Func<string, Bot> bots)
        => botChat || title == "Bot Chat" ? new Face(profile, bots(profile)) : null;
}
