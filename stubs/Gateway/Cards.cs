// Stand-in for the gateway server's card tools: a prompt line "TOOL {json}" (show_flights, show_hotels,
// draft_message, ask_to_act, a shopping tool, any tool name) makes the bot call that tool with that JSON
// object as its arguments, as the tool events of the turn and as tool rows in the session's history. The app
// draws its cards from those calls.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>Calls each tool a line of the prompt names with the JSON object that follows the name.</summary>
    async Task ToolLinesAsync(Runtime rt, string text, CancellationToken ct)
    {
        foreach (Match m in Regex.Matches(text, @"^([a-z][a-z0-9_]*)[ \t]+(\{.*\})[ \t]*$", RegexOptions.Multiline))
        {
            JsonObject? args;
            try { args = JsonNode.Parse(m.Groups[2].Value) as JsonObject; }
            catch (System.Text.Json.JsonException) { continue; }
            if (args is null) continue;
            var (id, name) = ("call_" + NewId(4), m.Groups[1].Value);
            Emit(rt, "tool.start", new JsonObject { ["tool_id"] = id, ["name"] = name, ["args"] = args.DeepClone() });
            await Task.Delay(ChunkDelay, ct);
            var result = $"{name} shown ({args.Count} field{(args.Count == 1 ? "" : "s")})";
            Emit(rt, "tool.complete", new JsonObject { ["tool_id"] = id, ["name"] = name, ["result_text"] = result, ["duration_s"] = ChunkDelay.TotalSeconds });
            lock (_gate)
            {
                AddRow(rt.S, "assistant", "", r => r["tool_calls"] = new JsonArray(new JsonObject
                    { ["id"] = id, ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args.ToJsonString() } }));
                AddRow(rt.S, "tool", result, r => { r["tool_call_id"] = id; r["tool_name"] = name; });
            }
        }
    }
}
