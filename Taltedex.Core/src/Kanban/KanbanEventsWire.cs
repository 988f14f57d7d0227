/*
 * Defines the event feed's wire format. Query and SocketUrl build the connect URL from the board,
 * the resume cursor and a ticket. Parse turns one JSON message into a Frame of events plus a
 * cursor, and EndingFor classifies why a socket ended. The Frame's cursor is what a reconnect
 * passes back as since, so a frame that carries events but no cursor still moves the resume point
 * forward to the highest event id.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

/// Wire shape of `WS /api/plugins/kanban/events`. One JSON message per frame.
public static class KanbanEventsWire
{
    public const string Path = "/api/plugins/kanban/events";
    public const int MaxMessage = 2 * 1024 * 1024;

    /// The cursor rides the URL at open: reconnecting carries the `cursor` every frame hands back.
    public static List<KeyValuePair<string, string>> Query(string board, long? since)
    {
        var q = new List<KeyValuePair<string, string>>();
        if (board.Length > 0) q.Add(new("board", board));
        // Negative cursors are clamped, so a since of -5 is sent as 0.
        if (since is { } s) q.Add(new("since", Math.Max(0, s).ToString()));
        return q;
    }

    /// `ws://host/path<route>?<query>`. Returns NULL without a ticket or on a non-http(s) base.
    /// The ticket replaces any `token`/`ticket` key already in `query`.
    public static Uri? SocketUrl(
        Uri baseUrl, string basePath, IEnumerable<KeyValuePair<string, string>> query, string? ticket)
    {
        // Without a ticket no URL is built, which the dialer reports as an invalid address.
        if (string.IsNullOrEmpty(ticket)) return null;

        var scheme = baseUrl.Scheme.ToLowerInvariant() switch
        {
            "https" => "wss",
            "http" => "ws",
            _ => null,
        };
        if (scheme is null) return null;

        var u = new StringBuilder($"{scheme}://{baseUrl.Authority}{basePath.TrimEnd('/')}{Path}");
        var first = true;
        foreach (var (k, v) in query.Where(q => q.Key != "ticket" && q.Key != "token")
                                    .Append(new KeyValuePair<string, string>("ticket", ticket)))
        {
            // Keys and values are percent-escaped and the ticket always comes last, e.g.
            // ?board=a%20b&ticket=...
            u.Append(first ? '?' : '&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
            first = false;
        }
        return new Uri(u.ToString());
    }

    public sealed record Event(long Id, string? TaskId, string? RunId, string Kind, double? CreatedAt)
    {
        /// Kinds that must NOT trigger a board reload.
        public bool ChangesBoardCounts => !NonCountKinds.Contains(Kind);
    }

    public sealed record Frame(IReadOnlyList<Event> Events, long? Cursor);

    public static Frame? Parse(string text)
    {
        // Non-object JSON, and a message with neither events nor a cursor, yield null so the
        // caller can skip it.
        if (J.Parse(text) is not JsonObject json) return null;
        var raw = J.Arr(json, "events");
        var cursor = ParseLong(json, "cursor");
        if (raw is null && cursor is null) return null;
        var events = new List<Event>();
        // Events lacking an id are dropped, and a missing kind becomes the empty string, which
        // counts as board-changing.
        foreach (var item in raw ?? new JsonArray())
            if (item is JsonObject o && ParseLong(o, "id") is { } id)
                events.Add(new Event(id, KanbanRest.Id(o, "task_id"), KanbanRest.Id(o, "run_id"),
                                     J.Str(o, "kind") ?? "", KanbanRest.Seconds(o, "created_at")));
        // An explicit cursor wins; otherwise events with ids 7 and 9 give a cursor of 9, and no
        // events give null.
        var resolved = cursor ?? (events.Count > 0 ? events.Max(e => e.Id) : null as long?);
        return new Frame(events, resolved);
    }

    static long? ParseLong(JsonNode n, string key)
    {
        if (J.Int(n, key) is { } v) return v;
        // Ids are accepted either as numbers or as numeric strings, e.g. "42" parses to 42.
        if (J.Str(n, key) is { Length: > 0 } s && long.TryParse(s, out var p)) return p;
        return null;
    }

    /// <summary>
    /// Matching uses the set's default comparer, so a kind spelled with different casing counts as
    /// board-changing.
    /// </summary>
    static readonly HashSet<string> NonCountKinds = new()
    {
        "heartbeat", "commented", "reprioritized", "specified", "assigned", "spawned",
    };

    /// Why the loop stopped: a socket refused with 403–405 or 501 is unsupported, close 1008 is
    /// a policy violation, anything else reconnects.
    public enum EndingKind { Retry, Unsupported, PolicyViolation }

    public static EndingKind EndingFor(int? code, int? refused)
    {
        // The patterns group as 403 through 405, or 501, and apply only when no close code was
        // seen: a refused 404 is Unsupported, while a refused 500 retries.
        bool unsupported = code is null && refused is >= 403 and <= 405 or 501;
        if (unsupported) return EndingKind.Unsupported;   // a socket that never opened
        if (code == 1008) return EndingKind.PolicyViolation;
        return EndingKind.Retry;   // 1011 / 1012 / abnormal 1006 / cap 1009 all reconnect from the cursor
    }
}
