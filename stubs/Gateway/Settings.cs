// Stand-in for the gateway's settings routes: each bot's config file (/api/config, its defaults and the issues
// found in it), its environment keys, the credential pool, the model routes the model settings read (the main
// model is the bot's own, as config.get/config.set see it; the list carries per-model prices) and the app's
// window preferences (/api/ui-preferences: a generation, a revision and a string per key). All in memory.
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    readonly Dictionary<string, JsonObject> _files = [];
    readonly Dictionary<string, Dictionary<string, string>> _env = [];
    readonly Dictionary<string, List<JsonObject>> _pool = [];
    JsonObject _uiPrefs = new() { ["exists"] = false, ["generation"] = "", ["revision"] = 0, ["values"] = new JsonObject() };

    static readonly string[] AuxTasks = ["vision", "compression", "title_generation"];

    static JsonObject ConfigDefaults() => new()
    {
        ["model"] = new JsonObject { ["default"] = Models[0], ["provider"] = "stand-in" },
        ["agent"] = new JsonObject { ["reasoning_effort"] = "medium", ["max_turns"] = 60 },
        ["fallback_providers"] = new JsonArray(),
        ["auxiliary"] = new JsonObject([.. AuxTasks.Select(t => KeyValuePair.Create(t, (JsonNode?)new JsonObject { ["provider"] = "auto", ["model"] = "" }))]),
        ["moa"] = new JsonObject { ["presets"] = new JsonArray() },
        ["mcp_servers"] = new JsonObject(),
        ["sessions"] = new JsonObject { ["auto_archive_days"] = 0 },
    };

    /// <summary>A bot's config file (a profile the query names, else the default bot's).</summary>
    JsonObject FileConfig(string? profile)
    {
        var name = FindProfile(string.IsNullOrEmpty(profile) ? null : profile)?.Name ?? "default";
        return _files.TryGetValue(name, out var c) ? c : _files[name] = ConfigDefaults();
    }

    /// <summary>The file as the gateway reads it: the bot's model is the one it runs.</summary>
    JsonObject ConfigView(string? profile)
    {
        var c = (JsonObject)FileConfig(profile).DeepClone();
        ((JsonObject)c["model"]!)["default"] = FindProfile(string.IsNullOrEmpty(profile) ? null : profile)?.Model;
        return c;
    }

    /// <summary>Lays <paramref name="patch"/> over <paramref name="into"/>: objects merge, a null takes the key away.</summary>
    static void MergeInto(JsonObject into, JsonObject patch)
    {
        foreach (var (key, value) in patch)
            if (value is null) into.Remove(key);
            else if (value is JsonObject o && into[key] is JsonObject inner) MergeInto(inner, o);
            else into[key] = value.DeepClone();
    }

    static string Redacted(string value) => value.Length <= 4 ? "••••" : value[..2] + "••••" + value[^2..];

    JsonObject ModelOptions(string? profile) => new()
    {
        ["providers"] = new JsonArray(new JsonObject
        {
            ["slug"] = "stand-in", ["name"] = "Stand-in", ["authenticated"] = true, ["auth_type"] = "api_key",
            ["key_env"] = "STAND_IN_API_KEY", ["api_url"] = "http://127.0.0.1/stand-in", ["is_current"] = true,
            ["models"] = new JsonArray([.. Models.Select(m => (JsonNode)m)]),
            ["capabilities"] = new JsonObject([.. Models.Select(m => KeyValuePair.Create(m,
                (JsonNode?)new JsonObject { ["fast"] = false, ["reasoning"] = true, ["can_disable_reasoning"] = true }))]),
            // The small echo is free; the large one costs by the million tokens.
            ["pricing"] = new JsonObject { [Models[1]] = new JsonObject { ["input"] = "$3.00", ["output"] = "$15.00", ["cache"] = "$0.30" } },
        }),
        ["model"] = FindProfile(profile)?.Model, ["provider"] = "stand-in",
    };

    IResult PoolAnswer(string provider, bool ok = true) =>
        Json(new JsonObject { ["ok"] = ok, ["provider"] = provider, ["count"] = _pool.GetValueOrDefault(provider)?.Count ?? 0 });

    void MapSettings(WebApplication app)
    {
        app.MapGet("/api/config", (HttpRequest r) => { lock (_gate) return Json(ConfigView(r.Query["profile"])); });
        app.MapGet("/api/config/defaults", () => Json(ConfigDefaults()));
        app.MapPut("/api/config", async (HttpRequest r) =>
        {
            if ((await Body(r))["config"] is not JsonObject patch) return Detail(400, "Send {\"config\": {...}}.");
            lock (_gate)
            {
                var profile = FindProfile(string.IsNullOrEmpty(r.Query["profile"]) ? null : r.Query["profile"].ToString());
                if (patch["model"] is JsonObject m && Str(m, "default") is { } model)
                {
                    if (!Models.Contains(model)) return Json(new JsonObject { ["ok"] = false, ["detail"] = "Unknown model: " + model });
                    if (profile != null) profile.Model = model;
                }
                MergeInto(FileConfig(r.Query["profile"]), patch);
            }
            return Json(new JsonObject { ["ok"] = true });
        });
        app.MapGet("/api/config/issues", (HttpRequest r) =>
        {
            var issues = new JsonArray();
            lock (_gate)
            {
                var c = ConfigView(r.Query["profile"]);
                foreach (var f in FallbackNames(c["fallback_providers"]).Where(f => !Models.Contains(f)))
                    issues.Add(new JsonObject { ["severity"] = "warning", ["message"] = $"Fallback model {f} is not offered by any provider.", ["hint"] = "Pick it again in Fallback Models." });
                foreach (var (name, server) in c["mcp_servers"] as JsonObject ?? [])
                    if (Str(server, "command") is null && Str(server, "url") is null)
                        issues.Add(new JsonObject { ["severity"] = "error", ["message"] = $"Connector {name} has neither a command nor a url." });
            }
            return Json(new JsonObject { ["issues"] = issues });
        });

        app.MapGet("/api/env", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonObject { ["vars"] = new JsonArray([.. Env(r.Query["profile"]).OrderBy(e => e.Key).Select(e =>
                    new JsonObject { ["key"] = e.Key, ["is_set"] = e.Value.Length > 0, ["redacted"] = Redacted(e.Value) })]) });
        });
        app.MapPut("/api/env", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "key") is not { Length: > 0 } key) return Detail(400, "The key is missing.");
            lock (_gate) Env(r.Query["profile"])[key] = Str(body, "value") ?? "";
            return Json(new JsonObject { ["ok"] = true, ["key"] = key });
        });
        app.MapDelete("/api/env", async (HttpRequest r) =>
        {
            var key = Str(await Body(r), "key") ?? "";
            lock (_gate) return Env(r.Query["profile"]).Remove(key) ? Json(new JsonObject { ["ok"] = true }) : Detail(404, key + " is not set.");
        });
        app.MapPost("/api/env/reveal", async (HttpRequest r) =>
        {
            var key = Str(await Body(r), "key") ?? "";
            lock (_gate) return Env(r.Query["profile"]).TryGetValue(key, out var v) ? Json(new JsonObject { ["key"] = key, ["value"] = v }) : Detail(404, key + " is not set.");
        });

        app.MapGet("/api/credentials/pool", () =>
        {
            lock (_gate)
                return Json(new JsonObject { ["providers"] = new JsonArray([.. _pool.Select(p => new JsonObject
                {
                    ["provider"] = p.Key, ["entries"] = new JsonArray([.. p.Value.Select((e, i) => { var o = (JsonObject)e.DeepClone(); o["index"] = i + 1; o["priority"] = i; return o; })]),
                })]) });
        });
        app.MapPost("/api/credentials/pool", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "provider")?.Trim().ToLowerInvariant() is not { Length: > 0 } provider || Str(body, "api_key") is not { Length: > 0 } key)
                return Detail(400, "A provider and an API key are needed.");
            lock (_gate)
            {
                if (!_pool.TryGetValue(provider, out var entries)) _pool[provider] = entries = [];
                entries.Add(new JsonObject
                {
                    ["id"] = NewId(4), ["label"] = Str(body, "label") ?? $"{provider} #{entries.Count + 1}", ["auth_type"] = "api_key",
                    ["source"] = "manual", ["token_preview"] = Redacted(key), ["request_count"] = 0,
                });
                return PoolAnswer(provider);
            }
        });
        app.MapDelete("/api/credentials/pool/{provider}/{index:int}", (string provider, int index) =>
        {
            lock (_gate)
            {
                if (!_pool.TryGetValue(provider, out var entries) || index < 1 || index > entries.Count) return Detail(404, "No such credential.");
                entries.RemoveAt(index - 1);
                if (entries.Count == 0) _pool.Remove(provider);
                return PoolAnswer(provider);
            }
        });

        app.MapGet("/api/model/options", (HttpRequest r) => { lock (_gate) return Json(ModelOptions(r.Query["profile"])); });
        app.MapGet("/api/model/info", (HttpRequest r) =>
        {
            lock (_gate)
                return FindProfile(r.Query["profile"]) is { } p
                    ? Json(new JsonObject { ["provider"] = "stand-in", ["model"] = p.Model, ["fallbacks"] = FileConfig(p.Name)["fallback_providers"]?.DeepClone() })
                    : Detail(404, "No bot named " + r.Query["profile"]);
        });
        app.MapGet("/api/model/auxiliary", (HttpRequest r) =>
        {
            lock (_gate)
                return Json(new JsonObject { ["tasks"] = new JsonArray([.. (FileConfig(r.Query["profile"])["auxiliary"] as JsonObject ?? []).Select(t =>
                    new JsonObject { ["task"] = t.Key, ["provider"] = Str(t.Value, "provider"), ["model"] = Str(t.Value, "model"), ["base_url"] = Str(t.Value, "base_url") ?? "" })]) });
        });
        app.MapPost("/api/model/set", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var model = Str(body, "model") ?? "";
            if (!Models.Contains(model)) return Json(new JsonObject { ["ok"] = false, ["detail"] = "Unknown model: " + model });
            // The large model costs more: it is switched to only once confirmed.
            if (model == Models[1] && Bool(body, "confirm_expensive_model") != true)
                return Json(new JsonObject { ["confirm_required"] = true, ["confirm_message"] = $"{model} costs $3.00 in and $15.00 out per million tokens. Use it anyway?" });
            lock (_gate)
            {
                if (FindProfile(r.Query["profile"]) is not { } p) return Detail(404, "No bot named " + r.Query["profile"]);
                if (Str(body, "scope") == "auxiliary")
                {
                    if (FileConfig(p.Name)["auxiliary"] is not JsonObject aux || Str(body, "task") is not { } task || aux[task] is null) return Detail(400, "Unknown task.");
                    aux[task] = new JsonObject { ["provider"] = Str(body, "provider"), ["model"] = model, ["base_url"] = Str(body, "base_url") };
                }
                else p.Model = model;
                return Json(new JsonObject { ["ok"] = true, ["scope"] = Str(body, "scope"), ["model"] = model });
            }
        });
        app.MapGet("/api/model/moa", (HttpRequest r) => { lock (_gate) return Json(FileConfig(r.Query["profile"])["moa"]!.DeepClone()); });
        app.MapPut("/api/model/moa", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate) FileConfig(r.Query["profile"])["moa"] = body.DeepClone();
            return Json(new JsonObject { ["ok"] = true, ["moa"] = body });
        });

        app.MapGet("/api/ui-preferences", () => { lock (_gate) return Json(_uiPrefs.DeepClone()); });
        app.MapPatch("/api/ui-preferences", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                // A seed starts afresh with exactly these values under a new generation; otherwise they lie over
                // what is stored and a null takes its key away.
                var fresh = Bool(body, "seed") == true || Bool(_uiPrefs, "exists") != true;
                var values = fresh ? new JsonObject() : (JsonObject)_uiPrefs["values"]!.DeepClone();
                foreach (var (key, value) in body["values"] as JsonObject ?? [])
                    if (value is null) values.Remove(key);
                    else values[key] = value.DeepClone();
                _uiPrefs = new JsonObject
                {
                    ["exists"] = true, ["generation"] = fresh ? NewId(8) : Str(_uiPrefs, "generation"),
                    ["revision"] = (Long(_uiPrefs, "revision") ?? 0) + 1, ["values"] = values,
                };
                return Json(_uiPrefs.DeepClone());
            }
        });
    }

    Dictionary<string, string> Env(string? profile)
    {
        var name = FindProfile(string.IsNullOrEmpty(profile) ? null : profile)?.Name ?? "default";
        return _env.TryGetValue(name, out var e) ? e : _env[name] = [];
    }

    /// <summary>The models a fallback list names: "provider:model" strings or {provider, model} objects.</summary>
    static IEnumerable<string> FallbackNames(JsonNode? list) =>
        (list as JsonArray ?? []).Select(f => f is JsonValue v && v.TryGetValue<string>(out var s) ? s[(s.IndexOf(':') + 1)..] : Str(f, "model")).OfType<string>();
}
