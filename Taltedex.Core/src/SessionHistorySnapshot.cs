/*
 * Turns a session's JSON into a history snapshot of messages, count and fork point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core;

public sealed record SessionHistorySnapshot(int Count, IReadOnlyList<JsonNode> Messages, long? ForkAfterRowId)
{
    public static SessionHistorySnapshot Parse(JsonNode json)
    {
        var messages = J.Arr(json, "messages") ?? new JsonArray();
        var rows = messages.OfType<JsonNode>().ToList();
        var fork = J.Int(json, "fork_after_row_id");
        // Without a count, the row total is used; fork values of zero or less become null.
        return new(
            (int)(J.Int(json, "count") ?? rows.Count),
            rows,
            fork is > 0 ? fork : null);
    }
}
