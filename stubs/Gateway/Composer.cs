// Stand-in for the gateway server's composer services: its few slash commands (their catalog, completion and
// output, computed from the session), the model list and the per-bot settings the model picker reads and writes.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    static readonly string[] Models = ["stand-in-echo", "stand-in-echo-large"];

    static readonly (string Name, string About)[] Commands =
    [
        ("help", "List the commands"), ("status", "Show this session"), ("echo", "Say the text back"),
    ];

    /// <summary>A bot's settings (model, reasoning, ...), as config.get and config.set see them.</summary>
    readonly Dictionary<string, JsonObject> _config = [];

    JsonObject ConfigOf(string profile) => _config.TryGetValue(profile, out var c) ? c : _config[profile] = new JsonObject { ["reasoning"] = "medium" };

    /// <summary>The bot a call is about: its live session's bot, else the profile it names.</summary>
    Profile CallProfile(JsonObject p) =>
        (Str(p, "session_id") is { } id && _runtimes.TryGetValue(id, out var rt) ? FindProfile(rt.S.Profile) : FindProfile(Str(p, "profile")))
        ?? throw new RpcError(4004, "No bot named " + Str(p, "profile"));

    string SlashOutput(JsonObject p, string command)
    {
        var parts = command.Trim().TrimStart('/').Split(' ', 2);
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0])
        {
            case "help": return string.Join("\n", Commands.Select(c => $"/{c.Name} - {c.About}"));
            case "echo": return arg;
            case "status":
                var rt = LiveRuntime(p);
                return $"{rt.S.Title ?? "Untitled"} ({rt.S.Profile}, {FindProfile(rt.S.Profile)?.Model}): {rt.S.Rows.Count(Visible)} messages, "
                    + (rt.Running != null ? "replying" : "idle");
            default: throw new RpcError(4000, $"Unknown command: /{parts[0]}");
        }
    }

    void MapComposer()
    {
        On("commands.catalog", _ => new JsonObject
        {
            ["pairs"] = new JsonArray([.. Commands.Select(c => new JsonArray(c.Name, c.About))]),
            ["commands"] = new JsonObject([.. Commands.Select(c => KeyValuePair.Create(c.Name,
                (JsonNode?)new JsonObject { ["argument_mode"] = c.Name == "echo" ? "free" : "none" }))]),
        });
        On("complete.slash", p =>
        {
            var typed = (Str(p, "text") ?? "").TrimStart('/');
            return new JsonObject
            {
                ["items"] = new JsonArray([.. Commands.Where(c => c.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                    .Select(c => new JsonObject { ["text"] = "/" + c.Name, ["display"] = "/" + c.Name, ["meta"] = c.About, ["kind"] = "command" })]),
                ["replace_from"] = 0,
            };
        });
        On("slash.exec", p => { lock (_gate) return new JsonObject { ["type"] = "exec", ["output"] = SlashOutput(p, Str(p, "command") ?? "") }; });
        On("command.dispatch", p =>
        {
            var name = Str(p, "name") ?? "";
            if (Commands.All(c => c.Name != name)) throw new RpcError(4000, $"/{name} is not a quick/plugin/skill command");
            lock (_gate) return new JsonObject { ["type"] = "exec", ["output"] = SlashOutput(p, $"{name} {Str(p, "arg")}") };
        });
        On("model.options", p =>
        {
            lock (_gate)
                return new JsonObject
                {
                    ["providers"] = new JsonArray(new JsonObject
                    {
                        ["slug"] = "stand-in", ["name"] = "Stand-in", ["authenticated"] = true,
                        ["models"] = new JsonArray([.. Models.Select(m => (JsonNode)m)]),
                        ["capabilities"] = new JsonObject([.. Models.Select(m => KeyValuePair.Create(m,
                            (JsonNode?)new JsonObject { ["fast"] = false, ["reasoning"] = true, ["can_disable_reasoning"] = true }))]),
                    }),
                    ["model"] = CallProfile(p).Model, ["provider"] = "stand-in",
                };
        });
        On("config.get", p =>
        {
            lock (_gate)
            {
                var profile = CallProfile(p);
                var key = Str(p, "key") ?? "";
                return new JsonObject { ["key"] = key, ["value"] = key == "model" ? profile.Model : ConfigOf(profile.Name)[key]?.DeepClone() };
            }
        });
        On("config.set", p =>
        {
            lock (_gate)
            {
                var profile = CallProfile(p);
                var key = Str(p, "key") ?? throw new RpcError(4000, "config.set needs a key.");
                if (key == "model")
                {
                    // "model --provider slug", as the picker sends it.
                    var model = (Str(p, "value") ?? "").Split(' ')[0];
                    profile.Model = Models.Contains(model) ? model : throw new RpcError(4000, "Unknown model: " + model);
                }
                else ConfigOf(profile.Name)[key] = p["value"]?.DeepClone();
                return new JsonObject { ["ok"] = true, ["key"] = key, ["value"] = p["value"]?.DeepClone() };
            }
        });
    }
}
