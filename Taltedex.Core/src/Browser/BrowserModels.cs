using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Browser;

// A browser the daemon reports (`browser list`)—one Chrome profile in one
// session (the process lasts across sessions, so its profile is the identity).
public sealed record BrowserRow
{
    public string Id { get; init; }
    public string Profile { get; init; }
    public string SessionId { get; init; }
    public IReadOnlyList<string> SessionIds { get; init; }
    public string? Url { get; init; }
    public int Busy { get; init; }
    public BrowserControl Control { get; init; }
    public string? Ask { get; init; }
    public double AgentAt { get; init; }
    public bool Active { get; init; }

    public BrowserRow(
        string id,
        string profile,
        string sessionId = "",
        IReadOnlyList<string>? sessionIds = null,
        string? url = null,
        int busy = 0,
        BrowserControl control = BrowserControl.Bot,
        string? ask = null,
        double agentAt = 0,
        bool active = false)
    {
        Id = id;
        Profile = profile;
        SessionId = sessionId;
        SessionIds = sessionIds ?? Array.Empty<string>();
        Url = url;
        Busy = busy;
        Control = control;
        Ask = ask;
        AgentAt = agentAt;
        Active = active;
    }

    // The session that should drive it: the newest of everyone sharing the
    // profile (the browser stays open across sessions).
    public string Driver => !string.IsNullOrEmpty(SessionId) ? SessionId
        : SessionIds.Count > 0 ? SessionIds[^1] : "";

    // Someone's attached, mid-action, or mid-conversation: skip the no-owner
    // app-open launch—the daemon moves the focused view onto this session.
    public bool InUse => Active || Ask != null || Control != BrowserControl.Bot;

    public static BrowserRow? Parse(JsonNode? value, DateTimeOffset? now = null)
    {
        if (value is not JsonObject obj) return null;
        var id = BrowserJson.Str(obj, "id");
        var profile = BrowserJson.Str(obj, "profile");
        // Rows without a valid browser id or a non-empty profile are dropped as null instead of
        // throwing, so one bad entry can't sink the list.
        if (!BrowserWire.IsBrowserId(id) || profile is not { Length: > 0 }) return null;

        // Non-string, empty or over-512-character ids are dropped, and only the last 16 are kept,
        // so the newest one that Driver reads survives the cut.
        string[] sessionIds = (obj["session_ids"] as JsonArray)
            ?.Select(BrowserJson.AsString)
            .OfType<string>()
            .Where(s => s.Length > 0 && s.Length <= 512)
            .TakeLast(16)
            .ToArray()
            ?? Array.Empty<string>();
        // An unknown or missing control word becomes default(BrowserControl) rather than failing
        // the row.
        var control = BrowserControls.Parse(BrowserJson.Str(obj, "control")) ?? default;
        var scheduleBusy = BrowserJson.Double(obj, "busy");
        // Only positive, finite seconds count, floored: 2.7 becomes 2, and 0.4 becomes 0, which no
        // longer counts as busy below.
        int busy = scheduleBusy is { } seconds && seconds > 0 && double.IsFinite(seconds)
            ? (int)Math.Floor(seconds)
            : 0;
        var scheduleAgentAt = BrowserJson.Double(obj, "agent_at");
        // A non-finite agent_at becomes 0, which never counts as recent and sorts oldest.
        double agentAt = scheduleAgentAt is { } at && double.IsFinite(at) ? at : 0;
        var ask = BrowserJson.Str(obj, "ask")?.Trim();
        // A whitespace-only ask becomes null, so a blank ask can't make InUse true.
        var askLabel = string.IsNullOrEmpty(ask) ? null : BrowserJson.Prefix(ask!, 200);
        var rawUrl = BrowserJson.Str(obj, "url");
        var url = rawUrl is null ? null : BrowserJson.Prefix(rawUrl, 4_096);
        var sessionId = BrowserJson.Prefix(BrowserJson.Str(obj, "session_id") ?? "", 512);
        var freshAt = now ?? DateTimeOffset.UtcNow;
        // Trust the explicit flag (the bash UI did, present or absent); only
        // derive when it's missing.
        bool active = BrowserJson.Bool(obj, "active") is { } reported
            ? reported
            : busy > 0
                || (agentAt > 0 && freshAt.ToUnixTimeMilliseconds() / 1000.0 - agentAt < BrowserWire.ActiveFor.TotalSeconds);
        return new BrowserRow(id!, BrowserJson.Prefix(profile, 128), sessionId,
            sessionIds, url, busy, control, askLabel, agentAt, active);
    }

    public static List<BrowserRow>? ParseList(JsonNode? value, DateTimeOffset? now = null)
    {
        // Any other schema gives null for the whole list. That differs from an empty list, which
        // means no browsers.
        if (value is not JsonObject obj || BrowserJson.Str(obj, "schema") != "dispatch-browser.list.v3")
            return null;
        if (obj["browsers"] is not JsonArray entries) return null;

        var rows = new List<BrowserRow>();
        // At most 64 entries are read, and unparseable ones are skipped, so the result can be
        // shorter or empty.
        foreach (var entry in entries.Take(64))
            if (Parse(entry, now) is { } row) rows.Add(row);
        return rows;
    }

    /// <summary>
    /// The list is compared element by element, because the generated record equality would only
    /// compare list references.
    /// </summary>
    public bool Equals(BrowserRow? other) =>
        other is not null
        && Id == other.Id
        && Profile == other.Profile
        && SessionId == other.SessionId
        && SessionIds.SequenceEqual(other.SessionIds)
        && Url == other.Url
        && Busy == other.Busy
        && Control == other.Control
        && Ask == other.Ask
        && AgentAt.Equals(other.AgentAt)
        && Active == other.Active;

    /// <summary>
    /// SessionIds and AgentAt are left out, which is allowed: rows that are equal still hash equal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Profile, SessionId, Url, Busy, Control, Ask, Active);
}

// Which rows count as "the browser I'm looking at". A new conversation has no
// session id yet, and the daemon already knows 'this browser exists'—so it
// shows any browser (new chats only open the shared one anyway).
//
// Comparisons are ordinal/exact.
public sealed record BrowserScope
{
    public string Profile { get; init; }
    public IReadOnlyList<string> SessionIds { get; init; }
    public string Title { get; init; }
    public bool ChatOnly { get; init; }
    public IReadOnlyList<string> OwnChats { get; init; }

    public BrowserScope(
        string profile,
        string title,
        IReadOnlyList<string>? sessionIds = null,
        bool chatOnly = false,
        IReadOnlyList<string>? ownChats = null)
    {
        Profile = profile;
        Title = title;
        SessionIds = sessionIds ?? Array.Empty<string>();
        ChatOnly = chatOnly;
        OwnChats = ownChats ?? Array.Empty<string>();
    }

    public BrowserRow? Row(IEnumerable<BrowserRow> rows)
    {
        // Empty ids are ignored. A chat-only scope with no ids matches nothing rather than any
        // browser on the profile.
        var ids = (SessionIds ?? []).Where(s => !string.IsNullOrEmpty(s))
            .ToHashSet(StringComparer.Ordinal);
        if (ChatOnly && ids.Count == 0) return null;
        // When several rows match, the one with the newest AgentAt wins.
        return rows.OrderByDescending(r => r.AgentAt)
            .FirstOrDefault(row => row.Profile == Profile
                && (ids.Count == 0 || ids.Contains(row.SessionId)
                    || row.SessionIds.Any(ids.Contains)));
    }

    // The one driving THIS chat, by exact driver match. An unrelated busy
    // browser on the same profile must not pass its words off as my reply, and
    // a Taltedex-owned browser can be confirmed by the session's private ownership
    // ledger before its daemon metadata has caught up.
    public BrowserRow? DrivenRow(IEnumerable<BrowserRow> rows)
    {
        // The chat's own ledger ids join the set, but only the row's Driver is compared, not every
        // session sharing it.
        var ids = SessionIds.Concat(OwnChats ?? [])
            .Where(s => !string.IsNullOrEmpty(s))
            .ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0) return null;
        return rows.OrderByDescending(r => r.AgentAt)
            .FirstOrDefault(row => row.Profile == Profile && ids.Contains(row.Driver));
    }

    public bool Equals(BrowserScope? other) =>
        other is not null
        && Profile == other.Profile
        && Title == other.Title
        && ChatOnly == other.ChatOnly
        && SessionIds.SequenceEqual(other.SessionIds)
        && OwnChats.SequenceEqual(other.OwnChats);

    /// <summary>
    /// Counts stand in for the lists, which keeps the hash consistent with Equals.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Profile, Title, ChatOnly, SessionIds.Count, OwnChats.Count);
}

// Whether a `browser get url` line is still the browser this view shows.
// A URL is not identity: Back can arrive at a different location.
public static class BrowserLastPageExtensions
{
    public static bool Fits(this BrowserLastPage page, BrowserScope scope) =>
        page.Fits(scope.ChatOnly, scope.SessionIds);
}
