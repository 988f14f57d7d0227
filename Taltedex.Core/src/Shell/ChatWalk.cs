using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;

namespace Taltedex.Core.Shell;

/// The chat next/prev command’s pure work: the order over the
/// sidebar as it is drawn, and the place a key lands from the place
/// you are at. Collapsed bot groups are skipped, and each bot or
/// session appears once, at its first place.
public static class ChatWalk
{
    /// The place the command moves to, or null when there is none:
    /// ahead, the place after the current one down the list; back,
    /// the place before it; from no chat, ahead is the first place
    /// and back has nowhere to go. A current place that is not in
    /// the list counts from none.
    public static string? Target(IReadOnlyList<string> order, string? current, bool forward)
    {
        // An empty list has no place to move to in either direction.
        if (order.Count == 0) return null;

        // A null current and a current missing from the list both give -1, so both take the
        // from-none branch below.
        var index = current is null ? -1 : IndexOf(order, current);
        // From none, ahead lands on the first place and back goes nowhere.
        if (index < 0) return forward ? order[0] : null;

        var next = index + (forward ? 1 : -1);
        // The walk never wraps: with three places, ahead from index 2 gives 3 and so null.
        return next < 0 || next >= order.Count ? null : order[next];
    }

    static int IndexOf(IReadOnlyList<string> order, string key)
    {
        for (var i = 0; i < order.Count; i++)
            if (order[i] == key) return i;

        return -1;
    }

    /// A session’s place in the walk: its profile and stored id,
    /// joined by the unit separator.
    public static string SessionKey(string profile, string storedId) =>
        profile + "\u001F" + storedId;

    /// The profile and stored id a session key was made from, null
    /// when the key holds no separator.
    public static (string, string)? SplitSessionKey(string key)
    {
        // The cut is at the first separator, so a stored id may hold further separators but a
        // profile holding one splits in the wrong place.
        var cut = key.IndexOf('\u001F');
        if (cut < 0) return null;

        return (key[..cut], key[(cut + 1)..]);
    }

    /// The bots in sidebar order, the collapsed groups left out.
    public static List<string> BotOrder(IReadOnlyList<BotListSection> groups, IReadOnlyCollection<string> collapsed)
    {
        // A bot in several groups keeps the place of its first group that is not collapsed.
        var seen = new HashSet<string>();
        var order = new List<string>();
        foreach (var group in groups)
        {
            // A collapsed group contributes nothing, though its bots still appear if another open
            // group lists them.
            if (collapsed.Contains(group.Key)) continue;

            foreach (var bot in group.Bots)
                if (seen.Add(bot.Id)) order.Add(bot.Id);
        }

        return order;
    }

    /// The sessions in sidebar order, as session keys; the page
    /// group is not walked.
    public static List<string> SessionOrder(IReadOnlyList<SessionGroup> groups)
    {
        var seen = new HashSet<string>();
        var order = new List<string>();
        foreach (var group in groups)
        {
            // Sessions shown only under the page group are left out of the walk.
            if (group.Id == "page") continue;

            foreach (var session in group.Sessions)
            {
                var key = SessionKey(session.Profile, session.Id);
                if (seen.Add(key)) order.Add(key);
            }
        }

        return order;
    }
}
