using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Model;

namespace Taltedex.Core.Notifications;

/// A chat in the history, named for opening it.
public sealed record ListedChat(string Profile, string Title);

/// Where a banner points: the chat to show, its identity, and - for an open chat - the bot to show it for.
public sealed record ChatRoute(string Profile, string StoredId, string Title, string Bot);

/// Finds, for a banner or an answer, the session, bot, and chat it refers to.
/// It takes its lookups as delegates, so the route only reads.
public static class NotificationOpen
{
    public static string RoomKey(NotificationTarget target)
    {
        var p = target.Profile;
        // Case-sensitive; "room:abc" gives "abc". Any other profile, or none, gives null.
        return p is not null && p.StartsWith("room:", StringComparison.Ordinal) ? p[5..] : null!;
    }

    public static ChatRoute Route(
        NotificationTarget target,
        IReadOnlyList<Bot> bots,
        Func<string, ListedChat> listed)
    {
        var stored = target.Stored;
        // An open chat answers before the profile does.
        var open = bots.FirstOrDefault(b => b.Canonical is { } c && (c.Id == stored || c.OpenId == stored));
        // By profile name, only a bot with no Canonical chat matches.
        if (open is null && target.Profile is { } name)
            open = bots.FirstOrDefault(b => b.Name == name && b.Canonical is null);
        // The bot's name serves as both the profile and the bot.
        if (open is not null) return new ChatRoute(open.Name, stored, open.DisplayName, open.Name);
        // A listed chat names its profile in its record; fall back to the banner's profile when there is none.
        var chat = listed(stored);
        var found = chat?.Profile ?? target.Profile;
        // Bot is null here, and Title is empty when the chat was not listed.
        if (found is not null) return new ChatRoute(found, stored, chat?.Title ?? "", null!);
        // Null when the chat is neither open, listed, nor named by a profile.
        return null!;
    }
}
