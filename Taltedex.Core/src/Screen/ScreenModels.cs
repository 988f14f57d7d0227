using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Screen;

/// <summary>
/// The wire contract and pure presentational logic of <c>screen.*</c>.
/// </summary>
public static class ScreenWire
{
    public static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ObserveTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan LeaseTimeout = TimeSpan.FromSeconds(10);
    public const string DisplayPath = "/api/display/ws";

    /// <summary>The largest inbound text message we will parse.</summary>
    public const int MaxMessage = 4 * 1024 * 1024;

    /// <summary>Argument object carrying only the profile.</summary>
    public static JsonObject ProfileParams(string profile) =>
        new() { ["profile"] = profile };

    /// <summary>The <c>viewer_id</c> is left out when empty.</summary>
    public static JsonObject ObserveParams(string profile, string viewerId)
    {
        var args = new JsonObject { ["profile"] = profile };
        // AcquireParams, unlike this method, always sends viewer_id, even when it is empty.
        if (!string.IsNullOrEmpty(viewerId)) args["viewer_id"] = viewerId;
        return args;
    }

    public static JsonObject AcquireParams(string profile, string viewerId) =>
        new() { ["profile"] = profile, ["viewer_id"] = viewerId };

    /// <summary>The <c>viewer_id</c> is left out when empty; <c>force</c> only when set.</summary>
    public static JsonObject ReleaseParams(string profile, string viewerId, bool force)
    {
        var args = new JsonObject { ["profile"] = profile };
        if (!string.IsNullOrEmpty(viewerId)) args["viewer_id"] = viewerId;
        if (force) args["force"] = true;
        return args;
    }

    /// <summary>The gateway predates the feature (<c>Method not found</c>).</summary>
    public static bool IsUnavailable(Exception error)
    {
        if (error is not GatewayException g) return false;
        // -32601 is the JSON-RPC "Method not found" error code; the message text is checked as
        // well, for gateways that send a different code.
        if (g.RpcCode == -32601) return true;
        var m = g.Message.ToLowerInvariant();
        return m.Contains("method not found") || m.Contains("unknown method");
    }

    /// <summary>First 12 hex chars of SHA-256 of the viewer's UTF-8 — comparable against the
    /// lease's <c>viewer_hash</c>.</summary>
    public static string ViewerHash(string id) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)))
            .ToLowerInvariant()[..12];

    /// <summary>True exactly when this display is held by a human AND that human is this app.</summary>
    public static bool Holds(ScreenLease lease, ScreenViewer viewer) =>
        lease is not null && viewer is not null
        && lease.Holder == ScreenHolder.Human
        && lease.ViewerHash == viewer.Hash;

    public static ScreenTone Tone(bool unavailable, ScreenStatus status, ScreenViewer viewer)
    {
        if (unavailable) return ScreenTone.Unavailable;
        if (status is null) return ScreenTone.Unknown;
        if (!status.Supported) return ScreenTone.Unsupported;
        if (!status.Installed) return ScreenTone.Missing;
        if (!status.Running) return ScreenTone.Off;
        // Tone is decided by the first check that applies; a human lease gives Human only when
        // this viewer holds it, and Other when someone else does.
        if (status.Lease?.Holder == ScreenHolder.Human) return Holds(status.Lease, viewer) ? ScreenTone.Human : ScreenTone.Other;
        return ScreenTone.Live;
    }

    /// <summary>The mode a tone starts on and the mode to remember: a live display keeps the
    /// remembered mode; a person at the display means screenshots.</summary>
    public static (ScreenKind Mode, ScreenKind? Remember) Kind(ScreenTone tone, ScreenKind? remembered) => tone switch
    {
        ScreenTone.Live => (remembered ?? ScreenKind.Live, null),
        ScreenTone.Human or ScreenTone.Other => (ScreenKind.Screenshots, ScreenKind.Screenshots),
        _ => (ScreenKind.Live, ScreenKind.Live),
    };

    /// <summary>The display name and a "W×H" geometry joined by " · "; a bare display number
    /// such as <c>:0</c> is left out.</summary>
    public static string ScreenLabel(ScreenStatus status)
    {
        if (status is null) return "";
        var geometry = status.Geometry ?? "";
        var parts = geometry.Split('x');
        // Only a lowercase 'x' splitting two non-empty digit runs is rewritten: "1920x1080"
        // becomes "1920×1080", while "1920x" is kept as given.
        if (parts.Length == 2 && parts.All(s => s.Length > 0 && s.All(char.IsAsciiDigit)))
        {
            geometry = parts[0] + "×" + parts[1];
        }

        // `:` followed only by digits and dots is a bare display number.
        var display = TrimSpaces(status.Display ?? "");
        // ":0" and ":0.0" are dropped; a lone ":" or "host:0" is kept.
        if (display.Length > 1 && display[0] == ':')
        {
            var tail = display[1..];
            if (tail.All(c => char.IsAsciiDigit(c) || c == '.')) display = "";
        }

        // Empty parts are skipped, so a lone geometry shows without a separator, and a null status
        // or two empty parts give "".
        return string.Join(" · ", new[] { display, geometry }.Where(s => s.Length > 0));
    }

    public static (int Width, int Height)? Size(string geometry)
    {
        // Empty pieces are removed, so "x1080" has one part and gives null; "-5x10" parses but
        // fails the positive check. "1920x1080" gives (1920, 1080).
        var parts = geometry?.Split('x', StringSplitOptions.RemoveEmptyEntries);
        if (parts == null || parts.Length != 2
            || !SwiftInt(parts[0], out var width) || !SwiftInt(parts[1], out var height)
            || width <= 0 || height <= 0) return null;
        return (width, height);
    }

    /// <summary>Derive <c>ws(s)://host[:port]{path}?display_ticket=…</c> precisely from the configured
    /// HTTP base, even when the base has a path prefix, default port, or no trailing slash.</summary>
    public static Uri? DisplaySocketUrl(Uri @base, string path, string ticket)
    {
        // Any other path, an empty ticket or a relative base gives null instead of a URL.
        if (path != DisplayPath || string.IsNullOrEmpty(ticket) || !@base.IsAbsoluteUri) return null;
        var scheme = @base.Scheme.ToLowerInvariant() switch
        {
            "https" => "wss",
            "http" => "ws",
            _ => null,
        };
        if (scheme is null) return null;
        var prefix = @base.AbsolutePath.EndsWith('/') ? @base.AbsolutePath[..^1] : @base.AbsolutePath;
        var builder = new UriBuilder(@base)
        {
            Scheme = scheme,
            Port = @base.IsDefaultPort ? -1 : @base.Port,
            UserName = "",
            Password = "",
            Path = prefix + path,
            Query = $"display_ticket={Uri.EscapeDataString(ticket)}",
            Fragment = "",
        };
        return builder.Uri;
    }

    /// <summary>Replaces the helper's old name with the user-facing one.</summary>
    public static string Plain(string text)
    {
        // Order matters: the longer names go first, otherwise "dispatch screen" would become
        // "IxdaZo screen" and "dispatch-screen" would become "IxdaZo-screen".
        var t = OldHelper.Replace(text, "IxdaZo Screen");
        t = OldPlugin.Replace(t, "ixdazo-screen");
        t = OldName.Replace(t, "IxdaZo");
        return t.Trim();
    }

    public static string Message(Exception error) => error switch
    {
        GatewayException { Code: "timeout" } => "The gateway took too long to answer.",
        GatewayException { Code: "offline" } => "The connection to the gateway was lost.",
        GatewayException { Code: "rpc" } g when Plain(g.Message) is { Length: > 0 } text => text,
        GatewayException { Code: "rpc" } => "The gateway refused the request.",
        GatewayException g when g.Message.Length > 0 => g.Message,
        OperationCanceledException => "The request was cancelled.",
        _ => Plain(error.Message),
    };

    /// <summary>The trimmed text ending in exactly one period. Display only: the stored note keeps
    /// its exact content.</summary>
    public static string Sentence(string text) => text.Trim().TrimEnd('.') + ".";

    /// <summary>Trims tabs and Unicode space separators from both ends — not <c>string.Trim()</c>,
    /// which also removes line breaks and other whitespace.</summary>
    private static string TrimSpaces(string text)
    {
        static bool Space(char c) => c is ' ' or '\t'
            || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;
        int start = 0, end = text.Length;
        while (start < end && Space(text[start])) start++;
        while (end > start && Space(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>Optional leading sign, then digits only — no whitespace, no thousands separators.</summary>
    private static bool SwiftInt(string text, out int value) =>
        int.TryParse(text, global::System.Globalization.NumberStyles.AllowLeadingSign,
            global::System.Globalization.CultureInfo.InvariantCulture, out value);

    // The helper's old names, case-insensitive; the first allows an ASCII or no-break space.
    private static readonly System.Text.RegularExpressions.Regex OldHelper =
        new(@"dispatch[ \u00A0]screen", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex OldPlugin =
        new("dispatch-screen", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex OldName =
        new("dispatch", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Close codes of the display connection.</summary>
    public static class Close
    {
        /// <summary>
        /// Codes 4000 to 4999 are reserved for application use in WebSocket, and 1003 is the
        /// standard code for unacceptable data.
        /// </summary>
        public const int ControlTaken = 4000;
        public const int NotRunning = 4001;
        public const int Ticket = 4401;
        public const int NotAllowed = 4403;
        public const int ProtocolError = 1003;
    }
}

internal static class ScreenJson
{
    public static string? AsString(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static string? Str(JsonNode? node, string key) =>
        node is JsonObject o && o.TryGetPropertyValue(key, out var value) ? AsString(value) : null;

    public static bool? Bool(JsonNode? node, string key)
    {
        // Only JSON true or false count; the string "true" gives null.
        if (node is not JsonObject o || !o.TryGetPropertyValue(key, out var value) || value is not JsonValue v) return null;
        return v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>A JSON number, or a string parsed as an invariant floating-point number; anything
    /// else is null.</summary>
    public static double? Double(JsonNode? node, string key)
    {
        if (node is not JsonObject o || !o.TryGetPropertyValue(key, out var value) ||
            value is not JsonValue v) return null;
        switch (v.GetValueKind())
        {
            case JsonValueKind.String:
                // A numeric string such as "1e3" or " 42 " is accepted under Float styles; Int
                // drops any non-finite result.
                return double.TryParse(v.GetValue<string>(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            case JsonValueKind.Number: return v.GetValue<double>();
            default: return null;
        }
    }

    /// <summary>The <see cref="Double"/> value truncated, when finite and within range.</summary>
    public static long? Int(JsonNode? node, string key) =>
        Double(node, key) is { } d && double.IsFinite(d) && Math.Abs(d) < 9.2e18 ? (long)d : null;
}

/// <summary>A step's screenshot: a file reference, or the inline data URL the multimodal tool
/// result carries.</summary>
public readonly record struct ToolScreenshot(string Source, bool Expired = false, double? CapturedAt = null)
{
    public bool IsInline => ToolScreenshots.IsInline(Source);
    public string FileName => ToolScreenshots.FileName(Source);
}

public static class ToolScreenshots
{
    public const string ExpiredNote =
        "This screenshot has expired: the gateway keeps only its 20 most recent screenshots.";

    /// <summary>The largest inline data URL kept for a step, in UTF-8 bytes.</summary>
    public const int MaxInlineStep = 4 * 1024 * 1024;

    /// <summary>
    /// The prefixes are case-sensitive, so "Computer_use" is not a screenshot tool.
    /// </summary>
    public static bool IsScreenshotTool(string? name) =>
        name != null && (name.StartsWith("computer_use", StringComparison.Ordinal)
                         || name.StartsWith("browser_", StringComparison.Ordinal));

    public static bool IsRemote(string source) =>
        source.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
        || source.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
        || source.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
        || source.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

    public static bool IsInline(string source) =>
        source.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase);

    public static string FileName(string source)
    {
        if (IsRemote(source)) return "screenshot";
        // "a/b\\c.png" gives "c.png", and a source with no separator is returned whole.
        var slash = source.LastIndexOfAny(new[] { '/', '\\' });
        return source[(slash + 1)..];
    }

    private static readonly System.Text.RegularExpressions.Regex Saved =
        new(@"screenshot (?:saved to|path:)\s*(\S+\.(?:png|jpe?g|webp))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>The image path named after "screenshot saved to" or "screenshot path:", else empty.</summary>
    public static string SavedScreenshot(string text)
    {
        // Only the first match counts; the path cannot contain spaces, and "Screenshot saved to
        // /tmp/a.PNG." gives "/tmp/a.PNG".
        var m = Saved.Match(text);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>The inline data URL of a stored multimodal result, else the saved file path.</summary>
    public static string MultimodalToolImage(JsonNode? result) => result switch
    {
        JsonValue v when v.GetValueKind() == JsonValueKind.String => SavedScreenshot(v.GetValue<string>()),
        JsonArray items => items.Select(AsText)
            .FirstOrDefault(text => text is not null && SavedScreenshot(text).Length > 0)
            is { } entry ? SavedScreenshot(entry) : "",
        JsonObject o => MultimodalObject(o),
        _ => "",
    };

    private static string MultimodalObject(JsonObject o)
    {
        // content is an array of part objects; wrong shape ⇒ no image from content.
        foreach (var part in J.Arr(o, "content") ?? new JsonArray())
        {
            // image_url may be a plain string or an object holding url.
            var url = AsText(J.Get(part, "image_url")) ?? AsText(J.Get(J.Get(part, "image_url"), "url"));
            // Only data:image/ URLs count here; an http image in content is skipped.
            if (url is { Length: > 0 } && IsInline(url)) return url;
        }
        // meta.screenshot_path.
        if (AsText(J.Get(J.Get(o, "meta"), "screenshot_path")) is { Length: > 0 } meta) return meta;
        // Top-level screenshot_path.
        if (AsText(J.Get(o, "screenshot_path")) is { } top) return top;
        // Any top-level string that names a saved screenshot, keys in ordinal order.
        foreach (var key in o.Select(p => p.Key).Order(StringComparer.Ordinal))
        {
            if (AsText(o[key]) is { } value && SavedScreenshot(value) is { Length: > 0 } file)
                return file;
        }
        return "";
    }

    /// <summary>The screenshot in a stored result: its text when it is a string, else the
    /// multimodal lookup.</summary>
    public static string StoredScreenshot(JsonNode? result) =>
        AsText(result) is { } text ? StoredScreenshot(text) : MultimodalToolImage(result);

    /// <summary>Text that holds a JSON object or array is searched as a multimodal result;
    /// any other text for a saved file path.</summary>
    public static string StoredScreenshot(string text)
    {
        var trimmed = text.TrimStart(' ', '\n', '\t', '\r');
        // Only text that starts with a bracket or brace after leading blanks is parsed; text that
        // fails to parse falls back to the saved-path search.
        if (trimmed.Length > 0 && trimmed[0] is '[' or '{'
            && ParseJson(text) is { } node && node is JsonObject or JsonArray)
            return MultimodalToolImage(node);
        return SavedScreenshot(text);
    }

    /// <summary>The screenshot source from the parsed result, else from the stored result text,
    /// else from the summary.</summary>
    public static string LiveSource(JsonNode? result, string? resultText, string? summary)
    {
        var source = MultimodalToolImage(result);
        if (source.Length > 0) return source;
        // The stored text is tried before the summary, and the first non-empty source wins.
        if (resultText is not null && StoredScreenshot(resultText) is { Length: > 0 } stored) return stored;
        if (summary is not null && StoredScreenshot(summary) is { Length: > 0 } detail) return detail;
        return "";
    }

    /// <summary>A step's screenshot, stamped with the time it was taken.</summary>
    public static ToolScreenshot? StepScreenshot(JsonNode? result, string? resultText, string? summary, double? at = null) =>
        StepSource(result, resultText, summary) is { } shot ? shot with { CapturedAt = at } : null;

    /// <summary>A file reference is preferred over an inline image; an inline image over the
    /// size bound is dropped.</summary>
    private static ToolScreenshot? StepSource(JsonNode? result, string? resultText, string? summary)
    {
        // An object stored back as escaped JSON text.
        if (result is JsonValue v)
        {
            var text = AsText(v);
            if (text is not null && text.FirstOrDefault(c => !char.IsWhiteSpace(c)) == '{')
            {
                // The result is replaced only when the text parses to an object; text that parses
                // to an array or fails to parse leaves the original value.
                if (ParseJson(text) is JsonObject o) result = o;
            }
        }
        if (LiveSource(result, resultText, summary) is not { Length: > 0 } source) return null;
        // A file reference is used as found, with no size bound.
        if (!IsInline(source)) return new ToolScreenshot(source);
        // Look for a file reference outside content[], then in the stored texts.
        string recovered = "";
        if (result is JsonObject full)
        {
            // The node is cloned before removing content, so the caller's result keeps its parts;
            // with content gone, the lookup can only reach meta, screenshot_path or a saved-path
            // string.
            var auxiliary = (JsonObject)full.DeepClone();
            auxiliary.Remove("content");
            recovered = MultimodalToolImage(auxiliary);
        }
        if (recovered.Length == 0 && resultText is not null)
            recovered = StoredScreenshot(resultText);
        if (recovered.Length == 0 && summary is not null)
            recovered = StoredScreenshot(summary);
        // A recovered value that is itself inline is ignored, so the content image found first
        // stays the candidate.
        if (recovered.Length > 0 && !IsInline(recovered))
            return new ToolScreenshot(recovered);
        // The size bound counts UTF-8 bytes of the whole data URL, not decoded image bytes; an
        // inline image over 4 MiB with no file reference found yields no screenshot at all.
        return Encoding.UTF8.GetByteCount(source) > MaxInlineStep ? null : new ToolScreenshot(source);
    }

    /// <summary>A stored step's screenshot — only for a screenshot tool.</summary>
    public static string Restored(string? tool, JsonNode? result) =>
        IsScreenshotTool(tool) ? StoredScreenshot(result) : "";

    /// <summary>The expiry note, followed by the stored output when there is one.</summary>
    public static string ExpiredOutput(string? stored) =>
        !string.IsNullOrEmpty(stored) ? ExpiredNote + "\n\n" + stored : ExpiredNote;

    /// <summary>The entry names of a directory listing, or null when it is malformed or reports
    /// an error.</summary>
    public static IReadOnlySet<string>? NamesInListing(string data)
    {
        if (ParseJson(data) is not { } listing) return null;
        // An error of JSON false or an empty string counts as no error; any other value, including
        // true or a number, rejects the listing.
        if (J.Get(listing, "error") is { } e)
        {
            if (e is JsonValue v && v.GetValueKind() == JsonValueKind.False) { }
            else if (AsText(e) != "") return null;
        }
        if (J.Arr(listing, "entries") is not { } entries) return null;
        // Entries without a string name map to "", and duplicate names collapse into one.
        return entries.Select(e => AsText(J.Get(e, "name")) ?? "").ToHashSet(StringComparer.Ordinal);
    }

    internal static string? AsText(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    internal static double? AsNumber(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            ? double.Parse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>The parsed JSON, or null when the text is malformed.</summary>
    internal static JsonNode? ParseJson(string text)
    {
        try
        {
            // Touch every element so malformed container children throw inside this guard,
            // not at a later access in the walk.
            var node = JsonNode.Parse(text);
            Touch(node);
            return node;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Walks the whole tree so every node is materialized.</summary>
    private static void Touch(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var p in o) Touch(p.Value);
                break;
            case JsonArray a:
                foreach (var n in a) Touch(n);
                break;
        }
    }
}
