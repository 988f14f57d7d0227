using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Activity;

/// <summary>
/// What a running tool call is doing, as the words after "… is": "reading main.rs", "searching
/// the web for rust async", "running npm test". A wrapper call reads as the tool it wraps, and a
/// connector call as its app.
/// </summary>
public static class ToolNow
{
    /// <summary>How long a name in a phrase may run before it is cut.</summary>
    public const int ShortMax = 40;

    /// <summary>Calls that run another tool, named in their arguments.</summary>
    private static readonly HashSet<string> Wrappers = ["taltedex_tool_call", "tool_call", "call_tool", "use_tool", "run_tool"];

    private const string ComposioPrefix = "mcp_composio_";

    /// <summary>A JSON string's text; null for anything else.</summary>
    public static string? Str(JsonNode? value) =>
        value is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>The text on one line, cut to <see cref="ShortMax"/> characters with an ellipsis.</summary>
    public static string Short(string text)
    {
        var one = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return one.Length <= ShortMax ? one : one[..(ShortMax - 1)].TrimEnd() + "…";
    }

    /// <summary>The phrase for a recorded call.</summary>
    public static string Phrase(ToolCall call) => Phrase(call.Name, ToolArgs.Of(call));

    /// <summary>The phrase for a call by name and decoded arguments.</summary>
    public static string Phrase(string name, IReadOnlyDictionary<string, JsonNode?> args)
    {
        var tool = name.StartsWith("functions.", StringComparison.Ordinal) ? name["functions.".Length..] : name;
        if (Unwrap(tool, args) is (var wrapped, var inner)) return Phrase(wrapped, inner);
        if (tool.StartsWith("mcp_", StringComparison.Ordinal))
            return "using " + (Mcp(tool, args) is { Length: > 0 } app ? char.ToUpperInvariant(app[0]) + app[1..] : HumanName(tool));
        if (tool == "terminal" && Str(args.GetValueOrDefault("command"))?.Trim() is { Length: > 0 } command)
            return "running " + Short(RunSummary.SummarizeShellCommand(command));
        var line = ToolLines.Line(tool, args).Text;
        // A tool without a verb of its own reads as being used.
        if (!ToolLines.Verb.ContainsKey(tool)) return "using " + HumanName(tool);
        return line.Length == 0 ? "working" : char.ToLowerInvariant(line[0]) + line[1..];
    }

    /// <summary>The tool a wrapper call runs and that tool's arguments; null for any other call.</summary>
    public static (string Name, IReadOnlyDictionary<string, JsonNode?> Args)? Unwrap(string name, IReadOnlyDictionary<string, JsonNode?> args)
    {
        if (!Wrappers.Contains(name)) return null;
        var inner = Str(args.GetValueOrDefault("tool_name")) ?? Str(args.GetValueOrDefault("tool")) ?? Str(args.GetValueOrDefault("name"));
        if (string.IsNullOrWhiteSpace(inner) || Wrappers.Contains(inner.Trim())) return null;
        var raw = args.GetValueOrDefault("arguments") ?? args.GetValueOrDefault("args") ?? args.GetValueOrDefault("input");
        IReadOnlyDictionary<string, JsonNode?> decoded = raw switch
        {
            JsonObject o => o.ToDictionary(kv => kv.Key, kv => kv.Value),
            _ when Str(raw) is { } text => ToolArgs.Parse(text),
            _ => new Dictionary<string, JsonNode?>(),
        };
        return (inner.Trim(), decoded);
    }

    /// <summary>A tool's name as words: without its "mcp_" mark, separators as spaces, the first
    /// letter raised. "mcp_composio_gmail_send" reads "Composio gmail send".</summary>
    public static string HumanName(string name)
    {
        var bare = name.StartsWith("mcp_", StringComparison.Ordinal) ? name[4..] : name;
        var words = string.Join(' ', bare.Split(['_', '-', '.'], StringSplitOptions.RemoveEmptyEntries));
        return words.Length == 0 ? name : char.ToUpperInvariant(words[0]) + words[1..];
    }

    /// <summary>
    /// The app a connector call works in, lower case: the app a call names in its arguments
    /// (toolkit, app or the first word of a tool slug), else the first word of the tool after the
    /// connector's mark. Null when neither names one; the connector's own tools name none.
    /// </summary>
    public static string? Mcp(string name, IReadOnlyDictionary<string, JsonNode?> args)
    {
        var named = Str(args.GetValueOrDefault("toolkit")) ?? Str(args.GetValueOrDefault("app"))
            ?? FirstWord(Str(args.GetValueOrDefault("tool_slug")));
        if (named is null && args.GetValueOrDefault("tools") is JsonArray tools && tools.Count > 0)
            named = FirstWord(Str(J.Get(tools[0]!, "tool_slug")));
        if (!string.IsNullOrWhiteSpace(named) && !IsComposio(named)) return named.Trim().ToLowerInvariant();
        if (!name.StartsWith(ComposioPrefix, StringComparison.OrdinalIgnoreCase)) return null;
        var own = FirstWord(name[ComposioPrefix.Length..]);
        return own is null || IsComposio(own) ? null : own.ToLowerInvariant();

        static string? FirstWord(string? slug) =>
            slug?.Split('_', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        static bool IsComposio(string word) => word.Trim().Equals("composio", StringComparison.OrdinalIgnoreCase);
    }
}
