/*
 * Wraps the gateway's config endpoints: read the whole config, read the defaults, and save a
 * patch. The profile travels as a query parameter on reads and saves only when one is given.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>
/// Reads and writes the whole gateway config over the API server.
/// </summary>
public sealed class GatewayConfigApi(GatewaySession session, string profile = null) : IGatewayConfigApi
{
    IEnumerable<KeyValuePair<string, string>> Query =>
        string.IsNullOrEmpty(profile) ? null : [new("profile", profile)];

    public Task<JsonNode> ConfigAsync(CancellationToken ct = default) =>
        session.GetJsonAsync("/api/config", Query, ct: ct);

    public async Task<JsonNode> DefaultsAsync(CancellationToken ct = default)
    {
        HttpAnswer answer = await session.SendAsync(HttpMethod.Get, "/api/config/defaults", ct: ct);
        // A successful reply with an empty body counts as an empty config rather than a parse
        // failure.
        if (answer.Ok && answer.Body.Length == 0) return new JsonObject();
        return GatewaySession.Require(answer);
    }

    public async Task SaveConfigAsync(JsonObject patch, CancellationToken ct = default)
    {
        HttpAnswer answer = await session.SendAsync(
            HttpMethod.Put, "/api/config", Query, new JsonObject { ["config"] = patch.DeepClone() }, ct: ct);
        JsonNode body = answer.Ok && answer.Body.Length == 0 ? new JsonObject() : GatewaySession.Require(answer);
        // Only an explicit false in the reply's ok field refuses the save; a missing ok passes.
        if (body is JsonObject o && o["ok"] is JsonValue v && v.TryGetValue(out bool ok) && !ok)
            throw new SettingsSaveRefused();
    }
}
