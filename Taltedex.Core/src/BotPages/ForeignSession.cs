/*
 * Turns one JSON object describing a third-party session into a record, or into null when the
 * object has no usable string id. Optional fields that are missing or blank get defaults.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>One third-party session, projected beside native rows.</summary>
public sealed record ForeignSession(string Id, string Source, string Label, string Title, string? Cwd, DateTimeOffset? Modified, int TurnCount, string Excerpt)
{
    /// <summary>Unknown shapes fail soft to null; unset optionals get defaults.</summary>
    public static ForeignSession? From(JsonNode? json)
    {
        if (json is not JsonObject || J.Get(json, "id") is not JsonValue v || !v.TryGetValue(out string? rawId))
        {
            return null;
        }

        // Only the id is trimmed before the emptiness check, so an id made only of spaces is
        // rejected. The title and excerpt keep their whitespace as given.
        string id = rawId.Trim();
        if (id.Length == 0)
        {
            return null;
        }

        string source = J.Str(json, "source") ?? "";
        string label = J.Str(json, "label")?.Trim() ?? "";
        string? cwd = J.Str(json, "cwd");
        // A blank label falls back to a name derived from the source. A whitespace-only cwd
        // becomes null. A negative turn_count is clamped, so -3 gives 0.
        return new ForeignSession(
            id,
            source,
            label.Length == 0 ? ForeignWords.SourceName(source) : label,
            J.Str(json, "title") ?? "",
            string.IsNullOrWhiteSpace(cwd) ? null : cwd,
            J.UnixTime(json, "mtime"),
            (int)Math.Max(0, J.Int(json, "turn_count") ?? 0),
            J.Str(json, "excerpt") ?? "");
    }
}
