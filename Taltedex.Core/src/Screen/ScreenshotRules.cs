using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
namespace Taltedex.Core.Screen;

/// Everything about watching a bot's screenshots that can be decided without
/// a window, an HTTP connection, or a clock: the reads that latch onto the
/// right screenshot, the words they carry, and the relative age the overlay
/// stamps on what it shows.
public static class ScreenshotRules
{
    // ----- One reading ------------------------------------------------------

    private static readonly Dictionary<string, string> Actions = new(StringComparer.Ordinal)
    {
        ["capture"] = "Looked at the screen", ["screenshot"] = "Looked at the screen",
        ["click"] = "Clicked", ["left_click"] = "Clicked", ["double_click"] = "Double-clicked",
        ["right_click"] = "Right-clicked", ["middle_click"] = "Clicked",
        ["type"] = "Typed", ["key"] = "Pressed keys",
        ["hotkey"] = "Pressed keys", ["press_key"] = "Pressed keys",
        ["scroll"] = "Scrolled", ["drag"] = "Dragged",
        ["move"] = "Moved the pointer", ["mouse_move"] = "Moved the pointer",
        ["zoom"] = "Zoomed in", ["wait"] = "Waited",
    };

    /// <summary>
    /// A tool missing from this table is captioned "Used the browser".
    /// </summary>
    private static readonly Dictionary<string, string> Browser = new(StringComparer.Ordinal)
    {
        ["browser_vision"] = "Looked at the page", ["browser_screenshot"] = "Looked at the page",
        ["browser_click"] = "Clicked in the browser", ["browser_type"] = "Typed in the browser",
        ["browser_scroll"] = "Scrolled the page", ["browser_snapshot"] = "Read the page",
        ["browser_back"] = "Went back",
    };

    /// <summary>
    /// Arguments arrive either as an object or as JSON text. Anything else, or text that is not a
    /// JSON object, yields an empty object, so callers never get null.
    /// </summary>
    public static JsonObject Arguments(JsonNode? args) =>
        args as JsonObject
        ?? (ToolScreenshots.AsText(args) is { } text ? (ToolScreenshots.ParseJson(text) as JsonObject ?? new JsonObject()) : new JsonObject());

    public static string ShotCaption(string tool, JsonNode? args)
    {
        var parameters = Arguments(args);
        // A prefix match, so every tool whose name starts with computer_use is captioned from its
        // action.
        if (tool.StartsWith("computer_use", StringComparison.Ordinal))
        {
            // The action is lowercased before lookup. A missing or unknown action reads "Used the
            // computer".
            var action = (ToolScreenshots.AsText(J.Get(parameters, "action")) ?? "").ToLowerInvariant();
            var sentence = Actions.GetValueOrDefault(action) ?? "Used the computer";
            var app = ToolScreenshots.AsText(J.Get(parameters, "app"));
            return app is { Length: > 0 } ? $"{sentence} in {app}" : sentence;
        }
        if (tool == "browser_navigate")
        {
            var url = ToolScreenshots.AsText(J.Get(parameters, "url"));
            var host = url is null ? null : Host(url);
            if (host is not null) return $"Opened {host}";
            return "Opened a page";
        }
        return Browser.GetValueOrDefault(tool) ?? "Used the browser";
    }

    /// Just enough of a URL to make "Opened google.com" rather than "Opened a page".
    private static string? Host(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) || parsed.Scheme.Length == 0 || parsed.Host.Length == 0) return null;
        var i = url.IndexOf("://", StringComparison.Ordinal);
        if (i <= 0) return null;
        var rest = url[(i + 3)..];
        var cut = rest.IndexOfAny(new[] { '/', '?', '#' });
        if (cut >= 0) rest = rest[..cut];
        var at = rest.LastIndexOf('@'); // userinfo may itself contain a colon
        if (at >= 0) rest = rest[(at + 1)..];
        var colon = rest.LastIndexOf(':');
        string? port = null;
        // With no ']' the bracket index is -1 and any colon counts. In "[::1]:8080" only the colon
        // after the bracket starts a port.
        if (colon >= 0 && colon > rest.LastIndexOf(']'))   // an IPv6 literal's colons do not count
        {
            var digits = rest[(colon + 1)..];
            // Anything but ASCII digits after the colon means no port is shown.
            if (digits.Length > 0 && digits.All(char.IsAsciiDigit))
                port = int.Parse(digits, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture); // 05080 == 5080
        }
        var host = parsed.Host.ToLowerInvariant();
        return port is null ? host : host + ":" + port;
    }

    /// The tool calls in a session's transcript, keyed by id: a screenshot result
    /// names its call, but the call's arguments are what say WHERE it looked.
    public static Dictionary<string, JsonNode?> CallArgs(IReadOnlyList<JsonNode> rows)
    {
        // A repeated call id keeps the arguments of the last row that has it.
        var calls = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var row in rows)
            foreach (var call in J.Arr(row, "tool_calls") ?? new JsonArray())
            {
                var id = ToolScreenshots.AsText(J.Get(call, "id"));
                if (id is not { Length: > 0 }) continue;
                // A call without arguments, or with a JSON null there, is left out, and its result
                // then gets no arguments from here.
                if (J.Get(call, "function") is JsonObject fn && fn.ContainsKey("arguments") && fn["arguments"] is { } arguments)
                    calls[id] = arguments;
            }
        return calls;
    }

    /// The newest screenshot any tool result in this transcript holds. Only real
    /// tool results count: `role:"tool"` rows — and `IsScreenshotTool` narrows
    /// the rest to the tools that take a screenshot.
    public static ScreenShot? LatestShot(IReadOnlyList<JsonNode> rows)
    {
        var calls = CallArgs(rows);
        // Scans from the last row backwards and returns the first match, so the last qualifying
        // row in list order wins.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            var row = rows[i];
            if (ToolScreenshots.AsText(J.Get(row, "role")) != "tool") continue;
            // tool_name is preferred; name is the fallback, and "" when neither is text.
            var name = ToolScreenshots.AsText(J.Get(row, "tool_name")) is { Length: > 0 } n
                ? n
                : (ToolScreenshots.AsText(J.Get(row, "name")) ?? "");
            if (!ToolScreenshots.IsScreenshotTool(name)) continue;
            var src = ToolScreenshots.StoredScreenshot(J.Get(row, "content"));
            // A screenshot tool's row with no stored picture is skipped and the scan goes on to
            // earlier rows.
            if (src.Length == 0) continue;
            var stamp = ToolScreenshots.AsNumber(J.Get(row, "timestamp"));
            var fixedId = ToolScreenshots.AsText(J.Get(row, "tool_call_id")) is { Length: > 0 } cid ? cid : null;
            // Without a call id the shot is named by its tool and its timestamp, or by
            // its row when it has no timestamp at all.
            var id = fixedId ?? $"{name}-" + (stamp is { } at ? Stamp(at) : i.ToString(CultureInfo.InvariantCulture));
            // Arguments on the row itself win. A call's arguments can only be found through a call
            // id.
            var args = J.Get(row, "args") ?? (fixedId is not null && calls.TryGetValue(fixedId, out var call) ? call : null);
            return new ScreenShot(id, src, ShotCaption(name, args), stamp);
        }
        return null;
    }

    /// <summary>
    /// Whole values below 9e15 print as integers: 1715000000.0 gives "1715000000". Others use the
    /// round-trip form with a lowercase e: 1.5 gives "1.5" and 1e20 gives "1e+20". The bound keeps
    /// the long cast exact.
    /// </summary>
    private static string Stamp(double value) =>
        Math.Round(value, MidpointRounding.AwayFromZero) == value && Math.Abs(value) < 9e15
            ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString("R", CultureInfo.InvariantCulture).Replace('E', 'e');

    /// A live tool call on the session channel. `now` is the clock the feed reads its
    /// age labels against: an event carries no timestamp of its own.
    public static ScreenShot? LiveShot(JsonNode? payload, double now)
    {
        var name = ToolScreenshots.AsText(J.Get(payload, "name"));
        if (name is null || !ToolScreenshots.IsScreenshotTool(name)) return null;
        var src = ToolScreenshots.LiveSource(J.Get(payload, "result"), ToolScreenshots.AsText(J.Get(payload, "result_text")),
            ToolScreenshots.AsText(J.Get(payload, "summary")));
        if (src.Length == 0) return null;
        // Without a tool_id the id carries `now`, so two id-less events at different times never
        // collide.
        var toolId = ToolScreenshots.AsText(J.Get(payload, "tool_id"));
        return new ScreenShot(
            toolId is { Length: > 0 } ? toolId : name + "-" + Stamp(now),
            src, ShotCaption(name, J.Get(payload, "args")), now);
    }

    // ----- The age ----------------------------------------------------------

    /// "just now" / "12 s ago" / "3 min ago" / "2 h ago", then "May 14" for anything older.
    /// `culture` defaults to the current culture; `timeZone` defaults to the machine's.
    public static string ShotAge(double? at, double now, CultureInfo? culture = null, TimeZoneInfo? timeZone = null)
    {
        if (at is not { } t) return "";
        // A timestamp ahead of `now` clamps to 0 and reads "just now". Halves round away from
        // zero: 9.5 s is 10, giving "10 s ago".
        var seconds = (int)Math.Round(Math.Clamp(now - t, 0, 4_000_000_000d), MidpointRounding.AwayFromZero);
        if (seconds < 10) return "just now";
        if (seconds < 60) return $"{seconds} s ago";
        // Integer division floors: 119 s gives "1 min ago" and 7199 s gives "1 h ago".
        if (seconds < 3600) return $"{seconds / 60} min ago";
        if (seconds < 86_400) return $"{seconds / 3600} h ago";
        var culture0 = culture ?? CultureInfo.CurrentCulture;
        var zone = timeZone ?? TimeZoneInfo.Local;
        // The locale's own date SHAPE, with the month abbreviated and the year left out.
        var pattern = culture0.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM", StringComparison.Ordinal);
        // The shot's time is in seconds; the cast to milliseconds drops any fraction below a
        // millisecond.
        return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds((long)(t * 1000)), zone).ToString(pattern, culture0);
    }

    // ----- Whose machine this is --------------------------------------------

    private static readonly string[] MacRoots = { "/Users/", "/Volumes/", "/private/", "/Applications/", "/opt/homebrew/" };

    /// Whose machine a session ran on, judged from its paths: the first local path
    /// that says so decides. Null when none does.
    public static ScreenHostKind? HostKind(IEnumerable<string?> paths)
    {
        foreach (var raw in paths)
        {
            // Empty and remote paths decide nothing; the next path is consulted.
            if (string.IsNullOrEmpty(raw) || ToolScreenshots.IsRemote(raw)) continue;
            // A drive letter with either slash, e.g. "C:/x" or "C:\x". The ASCII check keeps
            // non-Latin letters out.
            var win = raw.Length >= 3 && char.IsAscii(raw[0]) && char.IsLetter(raw[0]) && raw[1] == ':' && (raw[2] == '/' || raw[2] == '\\');
            if (win) return ScreenHostKind.Windows;
            // A path with a backslash in it still means Windows.
            if (raw.Contains('\\')) return ScreenHostKind.Windows;
            // A Unix path outside these roots, e.g. "/home/x", decides nothing and the loop moves
            // on.
            if (MacRoots.Any(root => raw.StartsWith(root, StringComparison.Ordinal))) return ScreenHostKind.Mac;
        }
        return null;
    }

    // ----- The choice's own words -------------------------------------------

    /// The overlay's heading and standfirst for one way the screen can not be
    /// watched live. `name` is the bot's display name.
    public static (string Headline, string Standfirst) Heading(
        ScreenSession.Fallback reason, string name, ScreenHostKind? host, string blocker, bool managed = false)
    {
        // `managed` only changes the Unavailable wording; every other reason ignores it.
        if (managed && reason == ScreenSession.Fallback.Unavailable)
            return ("Screen isn’t on this Taltedex Cloud release yet",
                    $"Quavavan updates Taltedex on its agents. Meanwhile, {name}’s latest screenshot shows here.");
        // A non-empty blocker loses one trailing period before ". " is added: "Grant access."
        // becomes "Grant access. Meanwhile…". The last arm covers Unavailable when not managed.
        return reason switch
        {
            ScreenSession.Fallback.Unsupported => (
                host.GetValueOrDefault() == ScreenHostKind.Windows ? "Live screen sharing isn’t available on the computer running Taltedex" : "Screen sharing isn’t set up on the computer running Taltedex",
                $"Instead, {name}’s latest screenshot shows here and updates while the bot works."),
            ScreenSession.Fallback.Blocked => (
                "Screen sharing needs attention",
                (string.IsNullOrEmpty(blocker) ? "" : (blocker.EndsWith('.') ? blocker[..^1] : blocker) + ". ")
                + $"Meanwhile, {name}’s latest screenshot shows here."),
            _ => ("Screen needs a newer Taltedex",
                  $"Update Taltedex on {Taltedex.Core.Gateways.HostWord.UpdateTarget} to watch live. Meanwhile, {name}’s latest screenshot shows here."),
        };
    }

    /// The sessions a list read returned.
    public static List<RecentScreenSession> Sessions(string data)
    {
        var sessions = new List<RecentScreenSession>();
        foreach (var row in J.Arr(Parse(data), "sessions") ?? new JsonArray())
        {
            var id = ToolScreenshots.AsText(J.Get(row, "id"));
            if (id is not { Length: > 0 }) continue;
            // A missing last_active becomes 0, so that session sorts last.
            sessions.Add(new RecentScreenSession(id, ToolScreenshots.AsNumber(J.Get(row, "last_active")) ?? 0, ToolScreenshots.AsText(J.Get(row, "cwd"))));
        }
        // Recency, not creation: a bot taking a later turn must move its own chip to the
        // front. Stable, so the gateway's order survives on a tie.
        return sessions.OrderByDescending(s => s.Active).ToList();
    }

    /// <summary>
    /// A body without a messages array is an empty transcript; only a body that is not JSON throws.
    /// </summary>
    public static List<JsonNode> Rows(string data) => J.Arr(Parse(data), "messages")?.ToList() ?? new List<JsonNode>();

    /// Fails honestly: a body that does not even parse as JSON is the gateway
    /// being down (an error page, or nothing at all), not an empty transcript.
    /// The one legitimate null body is a bare `null`, which is equally nothing.
    private static JsonNode? Parse(string data)
    {
        var element = ToolScreenshots.ParseJson(data);
        // Whitespace around a bare null is tolerated.
        if (element is null && data.Trim() != "null") throw new FormatException("The gateway sent something that isn't JSON.");
        return element;
    }

    /// A session id as a single URL path segment: ASCII letters, digits and the
    /// characters below stay as they are; every other byte is percent-encoded.
    public static string EncodePathSegment(string s)
    {
        // '/' is not kept, so a slash in an id becomes %2F and cannot add a path segment.
        const string keep = "!$&'()*+,-.:;=@_~";
        var b = new StringBuilder();
        foreach (var raw in Encoding.UTF8.GetBytes(s))
        {
            // The cast only yields a meaningful character below 128, which the check requires.
            var ch = (char)raw;
            var safe = raw < 128 && (char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' or '_' or ':' || keep.Contains(ch));
            if (safe) b.Append(ch);
            else b.Append('%').Append(raw.ToString("X2", CultureInfo.InvariantCulture));
        }
        return b.ToString();
    }
}
