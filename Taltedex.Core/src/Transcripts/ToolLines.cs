using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>Verb-led tool-use lines — "Running cargo clippy …", "Browsing example.com". Pure view logic.</summary>
public static class ToolLines
{
    /// <summary>The glyph the Steps card renders ahead of a row's label.</summary>
    public static readonly IReadOnlyDictionary<string, string> Emoji = new Dictionary<string, string>
    {
        ["terminal"] = "💻",
        ["execute_code"] = "🐍",
        ["process_manage"] = "⚙️",
        ["read_terminal"] = "🖥️",
        ["close_terminal"] = "🖥️",
        ["read_file"] = "📖",
        ["write_file"] = "✍️",
        ["patch"] = "🔧",
        ["search_files"] = "🔎",
        ["web_search"] = "🔍",
        ["web_extract"] = "📄",
        ["x_search"] = "🐦",
        ["browser_navigate"] = "🌐",
        ["browser_snapshot"] = "📸",
        ["browser_click"] = "👆",
        ["browser_type"] = "⌨️",
        ["browser_press"] = "⌨️",
        ["browser_scroll"] = "📜",
        ["browser_back"] = "◀️",
        ["browser_get_images"] = "🖼️",
        ["browser_vision"] = "👁️",
        ["browser_console"] = "🖥️",
        ["browser_exec"] = "🌐",
        ["browser_cdp"] = "🧪",
        ["browser_dialog"] = "💬",
        ["image_generate"] = "🎨",
        ["video_generate"] = "🎬",
        ["video_analyze"] = "🎬",
        ["vision_analyze"] = "👁️",
        ["desktop_preview"] = "🖼️",
        ["skill_view"] = "📚",
        ["skills_list"] = "📚",
        ["skill_manage"] = "📝",
        ["delegate_task"] = "🔀",
        ["cronjob_manage"] = "⏰",
        ["clarify"] = "❓",
        ["memory"] = "🧠",
        ["todo_list"] = "📋",
        ["todo"] = "📋",
        ["react_to_message"] = "💛",
        ["message_agent"] = "💬",
        ["tool_describe"] = "📖",
        ["taltedex_tool_search"] = "🔎",
    };

    /// <summary>The running verb for a known tool.</summary>
    public static readonly IReadOnlyDictionary<string, string> Verb = new Dictionary<string, string>
    {
        ["web_search"] = "Searching the web",
        ["web_extract"] = "Reading",
        ["browser_navigate"] = "Browsing",
        ["browser_click"] = "Clicking",
        ["browser_type"] = "Typing",
        ["read_file"] = "Reading",
        ["write_file"] = "Writing",
        ["patch"] = "Editing",
        ["search_files"] = "Searching files",
        ["terminal"] = "Running",
        ["execute_code"] = "Running code",
        ["image_generate"] = "Generating image",
        ["video_generate"] = "Generating video",
        ["text_to_speech"] = "Generating speech",
        ["vision_analyze"] = "Looking at the image",
        ["session_search"] = "Searching past sessions",
        ["skill_view"] = "Reading skill",
        ["skills_list"] = "Listing skills",
        ["skill_manage"] = "Updating skill",
        ["delegate_task"] = "Delegating",
        ["cronjob_manage"] = "Scheduling",
        ["clarify"] = "Asking",
        ["memory"] = "Updating memory",
        ["todo_list"] = "Updating tasks",
        ["message_agent"] = "Messaging",
        ["tool_describe"] = "Checking tool instructions",
        ["taltedex_tool_search"] = "Finding the right tool",
    };

    /// <summary>Running verb → finished verb, for collapsed summaries and headers.</summary>
    public static readonly IReadOnlyDictionary<string, string> PastVerb = new Dictionary<string, string>
    {
        ["Searching the web"] = "Searched the web",
        ["Reading"] = "Read",
        ["Browsing"] = "Browsed",
        ["Clicking"] = "Clicked",
        ["Typing"] = "Typed",
        ["Writing"] = "Wrote",
        ["Editing"] = "Edited",
        ["Searching files"] = "Searched files",
        ["Running"] = "Ran",
        ["Running code"] = "Ran code",
        ["Generating image"] = "Generated image",
        ["Generating video"] = "Generated video",
        ["Generating speech"] = "Generated speech",
        ["Looking at the image"] = "Looked at the image",
        ["Searching past sessions"] = "Searched past sessions",
        ["Reading skill"] = "Read skill",
        ["Listing skills"] = "Listed skills",
        ["Updating skill"] = "Updated skill",
        ["Delegating"] = "Delegated",
        ["Scheduling"] = "Scheduled",
        ["Asking"] = "Asked",
        ["Updating memory"] = "Updated memory",
        ["Updating tasks"] = "Updated tasks",
        ["Messaging"] = "Messaged",
        ["Checking tool instructions"] = "Checked tool instructions",
        ["Finding the right tool"] = "Found the right tool",
    };

    /// <summary>Tools too quiet to excerpt at all — a memory write or a list read — so the row
    /// shows just the verb instead of guessing its heaviest argument.</summary>
    public static readonly IReadOnlySet<string> NoPreview = new HashSet<string>(
        ["skills_list", "session_search", "memory", "todo_list", "tool_describe", "taltedex_tool_search"]);

    /// <summary>Tools whose preview follows the verb with "for".</summary>
    public static readonly IReadOnlySet<string> ForConnector = new HashSet<string>(["web_search", "search_files"]);

    /// <summary>Each tool's single most identifying argument.</summary>
    private static readonly IReadOnlyDictionary<string, string> Primary = new Dictionary<string, string>
    {
        ["terminal"] = "command",
        ["web_search"] = "query",
        ["web_extract"] = "urls",
        ["read_file"] = "path",
        ["write_file"] = "path",
        ["patch"] = "path",
        ["search_files"] = "pattern",
        ["browser_navigate"] = "url",
        ["browser_click"] = "ref",
        ["browser_type"] = "text",
        ["image_generate"] = "prompt",
        ["text_to_speech"] = "text",
        ["vision_analyze"] = "question",
        ["skill_view"] = "name",
        ["skills_list"] = "category",
        ["cronjob_manage"] = "action",
        ["execute_code"] = "code",
        ["browser_exec"] = "code",
        ["delegate_task"] = "goal",
        ["skill_manage"] = "name",
        ["message_agent"] = "target",
    };

    /// <summary>The first-populated fallback for tools without a primary argument.</summary>
    private static readonly string[] FallbackKeys =
        ["query", "text", "command", "path", "name", "prompt", "code", "goal"];

    /// <summary>A finished step's summary with its leading verb moved into past tense. Longest
    /// prefix wins, so "Reading skill" tenses as a whole rather than as "Reading". Only whole-word
    /// matches.</summary>
    public static string Done(string text)
    {
        // Two keys of equal length can only both prefix the same text if they are identical, so
        // ties in this ordering never change the result.
        foreach (var key in PastVerb.Keys.OrderByDescending(k => k.Length))
        {
            // The match is ordinal and case-sensitive, so "reading" or "READING" is left as it is.
            if (!text.StartsWith(key, StringComparison.Ordinal)) continue;
            var rest = text[key.Length..];
            if (rest.Length > 0 && rest[0] != ' ') continue; // "Writingly" is not "Writing" plus "ly"
            return PastVerb[key] + rest;
        }
        // Text with no known running verb, such as an unknown tool's "name…" line, is returned
        // unchanged.
        return text;
    }

    /// <summary>
    /// A null separator splits on any whitespace, so runs of spaces, tabs and newlines collapse to
    /// one space and the ends are trimmed: "ls\n  -la " becomes "ls -la".
    /// </summary>
    private static string OneLine(string v) => string.Join(" ", v.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Backslashes count as separators and a trailing slash is ignored, so "C:\src\app\" gives
    /// "app". A path made only of slashes has no segment and comes back unchanged.
    /// </summary>
    private static string Basename(string path) =>
        path.Replace('\\', '/').TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? path;

    private static readonly Regex Scheme = new(@"^https?://(?:www\.)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string BareUrl(string url)
    {
        var bare = Scheme.Replace(url, "", 1);
        return bare.EndsWith('/') ? bare[..^1] : bare;
    }

    /// <summary>A scalar argument as text: strings as-is, whole numbers without a fraction, other
    /// numbers round-trippable, booleans as true/false. Null for anything else.</summary>
    private static string? Scalar(JsonNode? v) => v switch
    {
        JsonValue jv when jv.TryGetValue<string>(out var s) => s,
        JsonValue jv when jv.TryGetValue<bool>(out var b) => b ? "true" : "false",
        JsonValue jv when jv.TryGetValue<double>(out var d) => d == Math.Floor(d) && Math.Abs(d) < 1e15
            ? ((long)d).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        _ => null,
    };

    /// <summary>The most identifying scalar for <paramref name="tool"/>, or "" when none exists.</summary>
    public static string Preview(string tool, IReadOnlyDictionary<string, JsonNode?> args)
    {
        // A fan-out names what it actually ran: the goal when it was one task, the count when it was
        // several.
        if (tool == "delegate_task" && args.TryGetValue("tasks", out var first) && first is JsonArray tasks && tasks.Count > 0)
            return tasks.Count == 1
                ? OneLine(Scalar(J.Get(tasks[0], "goal")) ?? "")
                : $"{tasks.Count} tasks";

        // A tool listed in Primary never falls back: if its primary argument is missing, the
        // preview is empty. Only unlisted tools take the first FallbackKeys entry that is present
        // and non-null, in that order.
        var key = Primary.TryGetValue(tool, out var p) ? p : FallbackKeys.FirstOrDefault(f => args.ContainsKey(f) && args[f] is not null);
        if (key is null || !args.TryGetValue(key, out var val) || val is null) return "";
        if (val is JsonArray arr) { if (arr.Count == 0) return ""; val = arr[0]; }
        var scalar = Scalar(val);
        // Objects and nested arrays are not scalars and give no preview.
        if (scalar is null) return "";
        var one = OneLine(scalar);

        // Path tools show only the file name, and URL tools a bare host and path. This runs after
        // OneLine, so whitespace is already collapsed.
        if (PathTools.Contains(tool)) return Basename(one);
        if (UrlTools.Contains(tool)) return BareUrl(one);
        return one;
    }

    private static readonly HashSet<string> PathTools = ["read_file", "write_file", "patch"];
    private static readonly HashSet<string> UrlTools = ["browser_navigate", "web_extract"];

    /// <summary>The line for <paramref name="toolName"/> given its (already JSON-decoded) arguments.
    /// <see cref="Line(Model.ToolCall)"/> is the convenience that parses a call.</summary>
    public static ToolLine Line(string toolName, IReadOnlyDictionary<string, JsonNode?> values)
    {
        // A wrapper call names what it is actually doing: the line reads as the wrapped tool.
        // Unwrapping happens before every other branch so a wrapped `terminal` or
        // `execute_code` shows the inner command or code, and before the `mcp_*` check so a wrapped
        // MCP tool gets its own verb instead of the connector's.
        var name = toolName.StartsWith("functions.", StringComparison.Ordinal) ? toolName["functions.".Length..] : toolName;
        // The recursive call runs the "functions." strip and every branch below again, with the
        // wrapped name and its inner arguments.
        if (Taltedex.Core.Activity.ToolNow.Unwrap(name, values) is (var wrapped, var inner))
            return Line(wrapped, inner);

        // A Composio connector names its app, provided the app name actually resolves.
        if (name.StartsWith("mcp_", StringComparison.Ordinal)
            && Taltedex.Core.Activity.ToolNow.HumanName(name).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant() == "composio")
        {
            var app = Taltedex.Core.Activity.ToolNow.Mcp(name, values);
            // An empty or null app name falls through to the generic line below.
            if (app is { Length: > 0 })
            {
                var mcpEmoji = Emoji.TryGetValue(name, out var em) ? em : "⚙️";
                // Only the first letter is raised, so "gmail" reads "Gmail" and the rest keeps its
                // case. The null third part means no code preview.
                return new(mcpEmoji, char.ToUpperInvariant(app[0]) + app[1..], null);
            }
        }

        // Tools without a glyph of their own share the gear.
        var emoji = Emoji.TryGetValue(name, out var e) ? e : "⚙️";

        if (name is "terminal" or "execute_code")
        {
            // Terminal reads "command" and execute_code reads "code"; a blank value falls through
            // to the ordinary verb line. StepWords.Words checks for the text "terminal" to word
            // the command generically, so it has to stay the literal tool name.
            var code = (Scalar(values.GetValueOrDefault(name == "terminal" ? "command" : "code")) ?? "").Trim();
            if (code.Length > 0)
                return new(emoji, name == "terminal" ? "terminal" : "Running code", code);
        }

        // NoPreview tools skip the argument scan entirely, so even a populated argument is never
        // shown.
        var preview = NoPreview.Contains(name) ? "" : Preview(name, values);
        if (!Verb.TryGetValue(name, out var verb))
            return new(emoji, preview.Length == 0 ? name + "…" : name + ": “" + preview + "”", null);
        // For example, web_search with query "rust async" gives "Searching the web for rust
        // async", and read_file with path "src/main.rs" gives "Reading main.rs".
        return new(emoji, preview.Length == 0 ? verb
            : verb + (ForConnector.Contains(name) ? " for " : " ") + preview, null);
    }

    /// <summary>The line for a recorded step, keeping its arguments over its live result.</summary>
    public static ToolLine Line(Model.ToolCall call) => Line(call.Name, ToolArgs.Of(call));
}
