/*
 * Turns a JSON object of env-var entries, keyed by variable name, into a list of immutable records
 * sorted by key. List walks each property of the response object, passes its name and value to
 * FromJson, and orders the results by key using ordinal comparison. FromJson fills every field
 * from a snake_case property, falling back to an empty string for missing text and false for
 * missing flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;

namespace Taltedex.Core.Settings;

/// <summary>
/// One env-var entry as surfaced by <c>GET /api/env</c> on the dashboard
/// backend. Mirrors <c>EnvVarInfo</c> in <c>web_server.py</c>.
///
/// Three states for an entry (in order of "what does it mean to users"):
///
/// <code>
///   IsSet=true,  ChannelManaged=false   → Set up
///   IsSet=false, ChannelManaged=false   → Needs setup (toggle disabled;
///                                          field shows a Set up link)
///   IsSet=false, ChannelManaged=true    → Channel-managed (toggle disabled
///                                          because the gateway sets it
///                                          automatically once the
///                                          corresponding channel is
///                                          connected — TELEGRAM_HOME_CHANNEL,
///                                          SLACK_HOME_CHANNEL, DISCORD_*, …)
/// </code>
///
/// The dashboard frontend's <c>EnvPage.tsx</c> reads the same three booleans
/// and drives the toggle, the Set up link, and the Applies automatically
/// note from them.
/// </summary>
public sealed record EnvVarInfo(
    string Key,
    string Description = "",
    string Category = "",
    bool IsPassword = false,
    bool IsSet = false,
    bool Advanced = false,
    bool ChannelManaged = false,
    string? Provider = null,
    string? ProviderLabel = null,
    string? RedactedValue = null,
    string? Url = null,
    IReadOnlyList<string>? Tools = null,
    bool ProviderPrimary = false)
{
    /// <summary>
    /// Lets callers enumerate tools without a null check, since a record built with Tools set to
    /// null reports an empty list here.
    /// </summary>
    public IReadOnlyList<string> ToolList => Tools ?? Array.Empty<string>();

    public static EnvVarInfo FromJson(string key, JsonNode? value)
    {
        // A missing tools array becomes an empty list, and items for which J.AsString returns null
        // are dropped, so records built here never carry null tools.
        var tools = (J.Arr(value, "tools") ?? new JsonArray())
            .Select(J.AsString)
            .Where(s => s is not null)
            .Cast<string>()
            .ToList();
        // Description and Category fall back to "" and the flags to false, while RedactedValue
        // stays null when absent; Provider, ProviderLabel and Url go through RosterText.Trimmed
        // rather than J.Str.
        return new EnvVarInfo(
            Key: key,
            Description: J.Str(value, "description") ?? "",
            Category: J.Str(value, "category") ?? "",
            IsPassword: J.Bool(value, "is_password") ?? false,
            IsSet: J.Bool(value, "is_set") ?? false,
            Advanced: J.Bool(value, "advanced") ?? false,
            ChannelManaged: J.Bool(value, "channel_managed") ?? false,
            Provider: RosterText.Trimmed(J.Get(value, "provider")),
            ProviderLabel: RosterText.Trimmed(J.Get(value, "provider_label")),
            RedactedValue: J.Str(value, "redacted_value"),
            Url: RosterText.Trimmed(J.Get(value, "url")),
            Tools: tools,
            ProviderPrimary: J.Bool(value, "provider_primary") ?? false);
    }

    public static List<EnvVarInfo> List(JsonNode? response)
    {
        // A null, array or scalar response gives an empty list instead of throwing.
        if (response is not JsonObject obj) return new List<EnvVarInfo>();
        // Ordinal ordering compares code units regardless of culture, so "Z_KEY" sorts before
        // "a_key".
        return obj
            .Select(kv => FromJson(kv.Key, kv.Value))
            .OrderBy(v => v.Key, StringComparer.Ordinal)
            .ToList();
    }
}
