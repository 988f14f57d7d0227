using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Kanban;

/// <summary>The Kanban board's REST helpers, and the student's English for a failure.</summary>
public static class KanbanRest
{
    public const string OlderTaltedex = "Not available on this Taltedex. Updating Taltedex may add it.";
    public const string CantReach   = "Couldn’t reach your gateway. Check that it’s running, then try again.";

    public const string ReadOnlyNotice = "Changes are off for this gateway.";

    /// <summary>
    /// One path segment: UTF-8 bytes not in the unreserved set are %-escaped. ASCII letters,
    /// digits, and -_.!~*'() travel bare; a "/" would split the segment, so it is escaped too.
    /// </summary>
    public static string Segment(string raw)
    {
        // Example: "a b/é" becomes "a%20b%2F%C3%A9". An empty string gives an empty segment.
        var b = new StringBuilder();
        foreach (byte u8 in Encoding.UTF8.GetBytes(raw))
        {
            // Working on bytes keeps multi-byte characters whole; hex is uppercase.
            char c = (char)u8;
            // Every byte of a multi-byte character is 0x80 or above, so each one gets its own %XX.
            bool bare = u8 < 0x80 &&
                (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()".Contains(c));
            if (bare) b.Append(c);
            else      b.Append('%').Append(u8.ToString("X2"));
        }
        return b.ToString();
    }

    /// <summary>An id as the gateway sent it: a number is written plainly, everything else stays as text.</summary>
    public static string? Id(JsonNode? n, string key)
    {
        // A missing or empty value means no id. A numeric node is written again through
        // KanbanNumbers.Plain rather than kept as its own text.
        var s = J.AsString(J.Get(n, key));
        if (s is null or not { Length: > 0 }) return null;
        return J.Get(n, key) is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
               v.TryGetValue<double>(out var d)
            ? KanbanNumbers.Plain(d)
            : s;
    }

    /// <summary>
    /// Seconds only when it is a finite positive number; anything else is no answer.
    /// </summary>
    public static double? Seconds(JsonNode? n, string key) => J.Num(n, key) is > 0 and { } s && double.IsFinite(s)
        ? s
        : null;

    /// <summary>
    /// Only "http" failures carry a status; everything else gives null.
    /// </summary>
    public static int? Status(Exception e) =>
        e is GatewayException { Code: "http" } ge ? ge.Status : null;

    /// <summary>The readable words out of an error body: its detail or error, or short plain text as sent.</summary>
    public static string? Detail(string? body)
    {
        var n = body is null ? null : J.Parse(body);
        if (n is null)
        {
            // Text that does not parse as JSON is kept only when it is non-blank, does not start
            // with '<' (an HTML page), and is at most 300 characters after trimming.
            var t = body?.Trim() ?? "";
            return t.Length is > 0 and var len && t[0] != '<' && len <= 300 ? t : null;
        }
        // When detail is present it decides alone; error is never consulted, even if detail yields
        // nothing.
        if (J.Get(n, "detail") is { } d)
        {
            // detail can be a plain sentence, or an object whose message holds the words.
            if (J.AsString(d) is { Length: > 0 } s && d is JsonValue) return s;
            return J.Str(d, "message") is { Length: > 0 } m ? m : null;
        }
        return J.Str(n, "error") is { Length: > 0 } er ? er : null;
    }

    public static bool IsUnknownRoute(Exception e)
    {
        if (e is not GatewayException { Code: "http" } ge ||
            ge.Status is not (404 or 405)) return false;
        // A 404 or 405 with no detail, or only the generic wording, means the route is absent. A
        // specific detail means the route exists and refused.
        var d = Detail(ge.Body)?.Trim().ToLowerInvariant();
        return d is null or "not found" or "method not allowed";
    }

    // Meant for the student first, so PagesMessageException keeps the text the caller wrote;
    // only the pipeline's own codes ("http", "offline", "timeout") are swapped for English.
    public static string Reason(Exception e) => e switch {
        PagesMessageException pm => pm.Message,
        // An unknown route gets the "update Taltedex" words; other http detail is the
        // gateway's own line and may travel as-is.
        GatewayException ge when ge.Code is "http" =>
            IsUnknownRoute(ge) ? OlderTaltedex : Detail(ge.Body) ?? "The gateway couldn’t do that.",
        GatewayException { Code: "offline" or "timeout" } => CantReach,
        GatewayException ge => ge.Message,
        OperationCanceledException => "Cancelled.",
        // A bare HttpRequestException carries no GatewayException.
        HttpRequestException => CantReach,
        _ => string.IsNullOrEmpty(e.Message) ? "The gateway couldn’t do that." : e.Message,
    };

    public static List<KeyValuePair<string, string>> Query(
        string board, params (string, string)[] extra)
    {
        // Extra pairs keep their order, and board is appended last only when non-empty. Query("b",
        // ("x", "1")) gives [x=1, board=b].
        var q = new List<KeyValuePair<string, string>>(extra.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)));
        if (board.Length > 0) q.Add(new("board", board));
        return q;
    }
}
