namespace Taltedex.Core.Gateways;

/// <summary>
/// Whether a cold launch reopens the remembered chat: <see cref="Reopen"/> is the chat to open,
/// or null with <see cref="Skip"/> saying why not.
/// </summary>
public sealed record LaunchChatDecision(RememberedChat? Reopen, string Skip)
{
    /// <summary>
    /// Nothing remembered, the app stopped last time with this chat open, the gateway asks for a
    /// fresh start, the bot is gone or the session is no longer listed: each skips the reopen.
    /// </summary>
    public static LaunchChatDecision Decide(RememberedChat? remembered, bool crashed, bool resume,
        Func<string, bool> botExists, Func<string, string, bool> sessionListed)
    {
        if (remembered is null) return new(null, "nothing remembered");
        if (crashed) return new(null, "the app stopped with this chat open");
        if (!resume) return new(null, "the gateway starts with a new chat");
        if (remembered.BotChat)
            return botExists(remembered.Profile) ? new(remembered, "") : new(null, "the bot is gone");
        if (string.IsNullOrEmpty(remembered.StoredId)) return new(null, "no session id");
        return sessionListed(remembered.Profile, remembered.StoredId)
            ? new(remembered, "") : new(null, "the session is no longer listed");
    }
}
