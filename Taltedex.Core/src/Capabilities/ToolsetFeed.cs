/*
 * Turns JSON nodes into immutable records: a tool category with its providers and their
 * environment variables, a provider's model list, terminal backends and plugin server states. Each
 * Read walks its arrays through the J helpers and skips entries that lack a name, key or id.
 * Absent text fields become empty strings or null, and absent flags become false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>Whether a tool category is in play, its providers, and the active search and extract backends.</summary>
public sealed record ToolsetConfig(
    bool HasCategory,
    IReadOnlyList<ToolProvider> Providers,
    string? SearchBackend,
    string? ExtractBackend)
{
    public static ToolsetConfig Read(JsonNode? v)
    {
        var providers = new List<ToolProvider>();
        foreach (var p in J.Arr(v, "providers") ?? new JsonArray())
        {
            var name = J.Text(p, "name");
            // A provider without a name is dropped along with all of its env vars.
            if (name is null) continue;
            var env = new List<ToolEnvVar>();
            foreach (var e in J.Arr(p, "env_vars") ?? new JsonArray())
            {
                var key = J.Text(e, "key");
                if (key is null) continue;
                // Only https links are kept.
                var url = J.Text(e, "url") is { } u && u.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ? u : null;
                // A default is kept only when McpEntryMask.Phone.Text returns it unchanged; any
                // other default becomes null.
                var stock = J.Text(e, "default") is { } d && McpEntryMask.Phone.Text(d) == d
                    ? d : null;
                // The prompt falls back to the key itself, so every kept variable has a label.
                env.Add(new(key, J.Text(e, "prompt") ?? key, url, stock, J.Bool(e, "is_set") ?? false));
            }
            providers.Add(new(
                name,
                J.Str(p, "badge") ?? "",
                J.Str(p, "tag") ?? "",
                J.Bool(p, "is_active") ?? false,
                J.Text(p, "status"),
                J.Text(p, "post_setup"),
                env,
                J.Text(p, "web_backend"),
                new ValueList<string>((J.Arr(p, "capabilities") ?? new JsonArray()).Select(J.AsString).OfType<string>().ToList())));
        }
        return new(
            J.Bool(v, "has_category") ?? false,
            providers,
            J.Text(v, "active_search_backend"),
            J.Text(v, "active_extract_backend"));
    }
}

/// <summary>The models a provider offers, with the current and the default one.</summary>
public sealed record ToolModels(string Provider, string? Current, string? Fallback, IReadOnlyList<ToolModel> Models)
{
    public static ToolModels? Read(JsonNode? v)
    {
        // A missing has_models counts the same as false, and both return null.
        if (J.Bool(v, "has_models") != true) return null;
        var rows = new List<ToolModel>();
        foreach (var m in J.Arr(v, "models") ?? new JsonArray())
        {
            if (J.Text(m, "id") is not { } id) continue;
            // Missing parts are filtered out before joining, so speed "fast" and price "low" with
            // no strengths give "fast · low". If all three are missing, the caption is empty.
            var caption = string.Join(" · ", new[] { "speed", "strengths", "price" }
                .Select(k => J.Text(m, k)!).Where(s => s != null));
            rows.Add(new(id, J.Text(m, "display") ?? id, caption));
        }
        // If no model had an id, the result is null, exactly as when has_models is false.
        return rows.Count > 0 ? new(J.Str(v, "provider") ?? "", J.Text(v, "current"), J.Text(v, "default"), rows) : null;
    }
}

/// <summary>One model row: its id, display name and caption.</summary>
public sealed record ToolModel(string Id, string Display, string Caption);

/// <summary>One backend where a command runs.</summary>
public sealed record TerminalBackend(
    string Name,
    string Label,
    string Description,
    bool Active,
    string Status,
    string? Detail)
{
    /// <summary>
    /// This is an exact, case-sensitive match on "ready".
    /// </summary>
    public bool IsReady => Status == "ready";
}

/// <summary>One plugin server's connection state, with the words shown while it is not connected.</summary>
public sealed record PluginServerState(string Name, string State, string Sentence)
{
    public string? Words
    {
        get
        {
            // A connected server shows no words at all.
            if (State == "connected") return null;
            // A non-empty Sentence takes precedence over the stock phrase for the state, and any
            // unlisted state reads "Status unknown".
            if (Sentence.Length > 0) return Sentence;
            return State switch
            {
                "app_not_running" => "App not running",
                "taltedex_not_connected" => "Connection missing",
                "endpoint_unavailable" => "Not reachable",
                "no_interactive_session" => "No session",
                "version_too_old" => "Version too old",
                "missing_app" => "App missing",
                "unsupported_gpu" => "This computer’s graphics can’t run it",
                _ => "Status unknown",
            };
        }
    }
}
