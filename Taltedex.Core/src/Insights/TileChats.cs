/*
 * Decides which sidebar session rows are tile-build scaffolding to hide. It uses two signals:
 * session ids remembered in a process-wide set, and a title match against fixed prompt openings
 * and retitle patterns. RememberChat feeds both the in-memory set and a per-account id list in the
 * key-value store. ToHide combines pins and sessions into one set of ids to hide.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Sessions;

namespace Taltedex.Core.Insights;

/// Tile builder sessions are real Taltedex sessions, so the dashboard can
/// resume them — but a build is a follow-through, not a conversation. Until a
/// build has been handed off, its in-flight prompt sits in the sidebar under
/// its own first line: a row of tile scaffolding, not a chat. The surface hides
/// such rows and keeps its own track of them, under a key the session list never
/// reads. Each surface remembers the ids it started; the text match remains as
/// the fallback.
public static class TileChats
{
    /// <summary>
    /// The store key is this prefix plus the account id, holding one JSON array of session ids per
    /// account.
    /// </summary>
    private const string StorePrefix = "hqn.tileChats.";
    /// <summary>
    /// The maximum number of ids kept per account; when a write goes past it, the oldest ids are
    /// dropped.
    /// </summary>
    private const int RememberLimit = 300;
    /// <summary>
    /// Shared by every caller in the process, and every access locks on the set itself. Ordinal
    /// comparison means ids match case-sensitively.
    /// </summary>
    private static readonly HashSet<string> KnownSessions = new(StringComparer.Ordinal);

    public static void RememberSession(string? sessionId)
    {
        // Ids are trimmed before use, and null, empty or whitespace-only ids are ignored.
        var id = sessionId?.Trim();
        if (string.IsNullOrEmpty(id)) return;
        lock (KnownSessions) KnownSessions.Add(id);
    }

    /// The text match keeps working if a stale stored id is cleared.
    public static void ForgetSession(string? sessionId)
    {
        var id = sessionId?.Trim();
        if (string.IsNullOrEmpty(id)) return;
        lock (KnownSessions) KnownSessions.Remove(id);
    }

    public static void RememberChat(string accountId, string? sessionId, IKeyValueStore store)
    {
        var id = sessionId?.Trim();
        if (string.IsNullOrEmpty(id)) return;
        RememberSession(id);

        // Re-adding a known id moves it to the end, so the newest builds are
        // never the ones trimmed.
        var ids = ChatIds(accountId, store).Where(x => x != id).ToList();
        ids.Add(id);
        // Keeps the newest ids up to the limit. With 300 ids stored, adding a new one gives 301,
        // and Skip(1) drops the oldest.
        var kept = ids.Skip(Math.Max(0, ids.Count - RememberLimit)).ToList();
        // Overwrites the account's whole stored value with the rewritten array.
        store.Set(StorePrefix + accountId, new JsonArray([.. kept.Select(x => (JsonNode?)x)]).ToJsonString());
    }

    public static IReadOnlyList<string> ChatIds(string accountId, IKeyValueStore store)
    {
        var text = store.Get(StorePrefix + accountId);
        // A missing or blank value, or one that doesn't parse to an array, reads as an empty list.
        if (string.IsNullOrWhiteSpace(text) || J.Parse(text) is not JsonArray arr)
            return [];
        // Entries that don't come back as a non-empty string are skipped.
        return arr.Select(J.AsString).OfType<string>().Where(s => s.Length > 0).ToList();
    }

    /// Is this row a tile build?
    public static bool IsTileChat(string? title, string? sessionId = null)
    {
        // A remembered id is enough whatever the title. Only the in-memory set is checked here,
        // not the stored per-account list.
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            var id = sessionId.Trim();
            lock (KnownSessions) if (KnownSessions.Contains(id)) return true;
        }

        var t = title?.Trim();
        if (string.IsNullOrEmpty(t)) return false;

        foreach (var opening in Openings)
            if (t.StartsWith(opening, StringComparison.Ordinal)) return true;

        // A live chat is retitled from its prompt: "New tile: …" or
        // "Change tile: …", then "Change tile 3: …" for the one after.
        if (t.StartsWith("New tile: ", StringComparison.Ordinal)) return true;
        if (t.StartsWith("Change tile: ", StringComparison.Ordinal)) return true;
        // "Change tile 3: tweak colours" matches, while "Change tile colours" has no ": " and is
        // treated as a chat.
        return t.StartsWith("Change tile ", StringComparison.Ordinal)
            && t.Contains(": ", StringComparison.Ordinal);
    }

    /// The sidebar rows a surface should hide.
    public static IReadOnlySet<string> ToHide(
        IEnumerable<SessionSummary> sessions,
        IEnumerable<TilePin> pins)
    {
        // A pin marks its session as scaffolding when ChatAt is set or its title or id passes
        // IsTileChat.
        var scaffolds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pin in pins)
        {
            if (string.IsNullOrWhiteSpace(pin.SessionId)) continue;
            if (pin.ChatAt != null || IsTileChat(pin.SessionTitle, pin.SessionId)) scaffolds.Add(pin.SessionId);
        }

        var hide = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in sessions)
        {
            if (string.IsNullOrWhiteSpace(s.Id)) continue;
            // A session is hidden if a pin marked it or if either its preview or its title
            // matches. Blank ids are skipped, so only real ids are returned.
            if (scaffolds.Contains(s.Id) || IsTileChat(s.Preview, s.Id) || IsTileChat(s.Title, s.Id))
                hide.Add(s.Id);
        }
        return hide;
    }

    /// <summary>
    /// Matched as exact, case-sensitive prefixes of the trimmed title.
    /// </summary>
    public static readonly string[] Openings =
    {
        "Make me a live tile for my IxdaZo Dashboard",
        "Make me a new live tile for my IxdaZo Dashboard",
        "Change my IxdaZo Dashboard tile",
        "Keep my IxdaZo Dashboard tile",
        "I rolled my IxdaZo tile",
    };
}
