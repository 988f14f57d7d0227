/*
 * Turns the active_work array of an update response into rows and a count. Each element may be a
 * bare string or an object, and elements with no usable label are dropped. Count comes from the
 * response when present, otherwise from the number of rows.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>One entry of active work that holds back an update. A bare string becomes a row labelled by itself.</summary>
public sealed record TaltedexUpdateActiveWorkItem(
    string Id, string? Profile, string Label, string? Kind, string? SessionId, string? Detail)
{
    public static TaltedexUpdateActiveWorkItem? Parse(JsonNode? json)
    {
        if (json is JsonValue value && value.TryGetValue<string>(out var text))
        {
            var trimmed = text.Trim();
            // A blank string yields null, which OfType later discards.
            return trimmed.Length == 0 ? null : new TaltedexUpdateActiveWorkItem(trimmed, null, trimmed, null, null, null);
        }
        if (json is not JsonObject) return null;
        var profile = J.Text(json, "profile");
        var session = J.Text(json, "session_id");
        var kind = J.Text(json, "kind");
        var detail = J.Text(json, "detail") ?? J.Text(json, "summary") ?? J.Text(json, "description");
        // The label takes the first non-null of label, title, detail, profile, session and kind,
        // so an object with none of these is dropped.
        var label = J.Text(json, "label") ?? J.Text(json, "title") ?? detail ?? profile ?? session ?? kind;
        if (string.IsNullOrWhiteSpace(label)) return null;
        // Without an id, the non-empty parts are joined in order. For example, profile p1, no
        // kind, session s9 and label Build give p1:s9:Build.
        var id = J.Text(json, "id") ?? string.Join(":",
            new[] { profile, kind, session, label }.Where(x => !string.IsNullOrEmpty(x)));
        return new TaltedexUpdateActiveWorkItem(id, profile, label, kind, session, detail);
    }
}

public sealed record TaltedexUpdateActiveWork(IReadOnlyList<TaltedexUpdateActiveWorkItem> Items, int Count)
{
    public static readonly TaltedexUpdateActiveWork Empty = new(Array.Empty<TaltedexUpdateActiveWorkItem>(), 0);
    /// <summary>
    /// Busy when either the reported count or the parsed rows are non-zero.
    /// </summary>
    public bool IsBusy => Count > 0 || Items.Count > 0;

    public static TaltedexUpdateActiveWork Parse(JsonNode? json)
    {
        var rows = J.Arr(json, "active_work") ?? new JsonArray();
        var items = rows.Select(TaltedexUpdateActiveWorkItem.Parse).OfType<TaltedexUpdateActiveWorkItem>().ToList();
        // A count in the response wins over the parsed rows, so Count can differ from Items.Count.
        var count = J.Int(json, "count") is { } n ? (int)n : items.Count;
        return new TaltedexUpdateActiveWork(items, count);
    }
}
