/*
 * Represents one step of a task and converts it between a JSON node and a record: From reads a
 * node, and Wire writes one back.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks
{
    /// <summary>
    /// One step inside a task.
    /// </summary>
    public sealed record TodoStep(string Id, string Title, string Who, bool Done)
    {
        public static TodoStep From(JsonNode? n) => new(
            Id: J.Str(n, "id") ?? TodoIds.Make(),
            Title: J.Str(n, "title") ?? "",
            Who: J.Str(n, "who") ?? "me",
            Done: J.Bool(n, "done") ?? false);

        /// <summary>
        /// Always writes all four fields, including any id that From made.
        /// </summary>
        public JsonObject Wire() => new()
        {
            ["id"] = Id,
            ["title"] = Title,
            ["who"] = Who,
            ["done"] = Done,
        };
    }
}
