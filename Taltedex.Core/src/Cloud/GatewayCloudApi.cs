/*
 * Every public method turns its trimmed, non-blank arguments into an optional query list or JSON
 * body and sends them through CallAsync. CallAsync applies one 30-second timeout and throws on any
 * answer that is not OK. The JSON that comes back goes to a record's static Read, which tries
 * alternative field names in turn and falls back to defaults. Agent ids are percent-escaped into
 * the path. No state is kept beyond the session passed in.
 */
using System.Text.Json.Nodes;

using Taltedex.Core.Net;

namespace Taltedex.Core.Cloud;

/// <summary>
/// Cloud calls answered by the gateway (<c>GET/POST /api/cloud/machines{,/refresh}</c>, <c>GET /api/cloud/agents</c>,
/// <c>POST /api/cloud/agents/{id}/start|connect|token</c>).
/// </summary>
/// <param name="session">Carries the bearer token the tenant API accepts.</param>
public sealed class GatewayCloudApi(GatewaySession session)
{
    /// <summary>
    /// Cloud endpoints get a longer request timeout (30 s).
    /// </summary>
    private async Task<JsonNode?> CallAsync(HttpMethod method, string path,
                                            IEnumerable<KeyValuePair<string, string>>? query = null,
                                            JsonNode? body = null, CancellationToken ct = default)
    {
        // Every public method goes through here, so this timeout and the throw below apply to all
        // cloud calls alike.
        var answer = await session.SendAsync(method, path, query, body,
            TimeSpan.FromSeconds(30), true, ct).ConfigureAwait(false);
        if (!answer.Ok)
        {
            // A failed call surfaces as an exception rather than a null result, so the Read
            // methods only ever parse answers from responses that were OK.
            throw GatewayCloudException.From(answer);
        }

        // This may still be null, and each Read copes with that through its own defaults.
        return answer.Json;
    }

    public async Task<CloudMachinesSnapshot> MachinesAsync(CancellationToken ct = default)
    {
        var answer = await CallAsync(HttpMethod.Get, "/api/cloud/machines", ct: ct).ConfigureAwait(false);
        return CloudMachinesSnapshot.Read(answer);
    }

    public async Task<CloudMachinesSnapshot> RefreshMachinesAsync(string? accountId = null,
                                                                  CancellationToken ct = default)
    {
        // With no usable account id the POST carries no body at all, and a blank or
        // whitespace-only id counts as none; " acc1 " is sent as "acc1".
        JsonObject? body = null;
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            body = new JsonObject { ["accountId"] = accountId.Trim() };
        }

        var answer = await CallAsync(HttpMethod.Post, "/api/cloud/machines/refresh", body: body, ct: ct)
            .ConfigureAwait(false);
        return CloudMachinesSnapshot.Read(answer);
    }

    /// <summary>
    /// The agents of the enrolled (or scoped) organization.
    /// </summary>
    public async Task<List<CloudMachineAgent>> DiscoverAgentsAsync(string? org = null, string? account = null,
                                                                    CancellationToken ct = default)
    {
        // Each filter is added only when it is non-blank, so with both null the session gets an
        // empty list rather than null.
        var query = new List<KeyValuePair<string, string>>();
        if (!string.IsNullOrWhiteSpace(org))
        {
            query.Add(new KeyValuePair<string, string>("org", org!.Trim()));
        }
        if (!string.IsNullOrWhiteSpace(account))
        {
            query.Add(new KeyValuePair<string, string>("account", account!.Trim()));
        }

        var answer = await CallAsync(HttpMethod.Get, "/api/cloud/agents", query, ct: ct).ConfigureAwait(false);
        // Three answer shapes are accepted, in this order: an object's "agents" array, then its
        // "machines" array, then a bare top-level array. Anything else yields an empty list
        // instead of an error.
        var list = J.Arr(answer, "agents") ?? J.Arr(answer, "machines") ?? answer as JsonArray ?? [];
        // Entries that CloudMachineAgent.Read rejects with null are dropped, so the result can be
        // shorter than the array the gateway sent.
        return list.Select(CloudMachineAgent.Read).OfType<CloudMachineAgent>().ToList();
    }

    public async Task<CloudAgentConnectResult> StartAgentAsync(string agentId, string? account = null,
                                                               CancellationToken ct = default)
    {
        // The account goes out as a query parameter only when it is non-blank; start, connect and
        // token all build it the same way.
        KeyValuePair<string, string>[]? query = string.IsNullOrWhiteSpace(account)
            ? null
            : [KeyValuePair.Create("account", account!.Trim())];
        // Escaping keeps an id that contains "/" or "?" within one path segment, so "a/b" becomes
        // "a%2Fb".
        var answer = await CallAsync(HttpMethod.Post, $"/api/cloud/agents/{Uri.EscapeDataString(agentId)}/start",
            query, ct: ct).ConfigureAwait(false);
        return CloudAgentConnectResult.Read(answer);
    }

    public async Task<CloudAgentConnectResult> ConnectAgentAsync(string agentId, string? account = null,
                                                                 CancellationToken ct = default)
    {
        KeyValuePair<string, string>[]? query = string.IsNullOrWhiteSpace(account)
            ? null
            : [KeyValuePair.Create("account", account!.Trim())];
        var answer = await CallAsync(HttpMethod.Post, $"/api/cloud/agents/{Uri.EscapeDataString(agentId)}/connect",
            query, ct: ct).ConfigureAwait(false);
        return CloudAgentConnectResult.Read(answer);
    }

    /// <summary>
    /// Mint the management token plus gateway URL for an agent: <paramref name="account"/> travels as the
    /// <c>account</c> query parameter, and <paramref name="rejectedToken"/> is sent in the body as
    /// <c>rejectedToken</c>.
    /// </summary>
    public async Task<CloudAgentMachineToken?> MintAgentTokenAsync(string agentId, string? account = null,
                                                                   string? rejectedToken = null,
                                                                   CancellationToken ct = default)
    {
        KeyValuePair<string, string>[]? query = string.IsNullOrWhiteSpace(account)
            ? null
            : [KeyValuePair.Create("account", account!.Trim())];

        // With neither an account nor a rejected token, this is a bare POST with no query and no
        // body.
        var body = string.IsNullOrWhiteSpace(rejectedToken)
            ? null
            : new JsonObject { ["rejectedToken"] = rejectedToken!.Trim() };

        var answer = await CallAsync(HttpMethod.Post, $"/api/cloud/agents/{Uri.EscapeDataString(agentId)}/token",
            query, body, ct).ConfigureAwait(false);
        // A null result means the answer held no token under either name, not that the call
        // failed, because failures have already thrown.
        return CloudAgentMachineToken.Read(answer);
    }
}

/// <summary>
/// <c>POST /api/cloud/agents/{id}/start|connect</c>'s answer.
/// </summary>
public sealed record CloudAgentConnectResult(string Status, string? Url, bool Ready)
{
    public static CloudAgentConnectResult Read(JsonNode? node)
    {
        // Status falls back from "status" to "state" and then to "ok".
        var status = J.Text(node, "status") ?? J.Text(node, "state") ?? "ok";
        var url = J.Text(node, "url") ?? J.Text(node, "gateway_url");
        // An explicit "ready" value always wins, and only when it is absent does the status
        // decide. For example, {"status":"starting"} gives Ready false, and {"state":"running"}
        // gives Ready true.
        var ready = J.Bool(node, "ready") ??
                    status is "running" or "connected" or "ok"; // already connected == connectable now
        return new CloudAgentConnectResult(status, url, ready);
    }
}

/// <summary>
/// <c>POST /api/cloud/agents/{id}/token</c>: the machine's management token, its expiry and its gateway URL.
/// </summary>
public sealed record CloudAgentMachineToken(string Token, double? ExpiresAt, string? Url)
{
    public static CloudAgentMachineToken? Read(JsonNode? node)
    {
        // An empty token is treated the same as a missing one and yields null. The expiry and URL
        // each try the snake_case name first, then the alternative.
        var token = J.Text(node, "token") ?? J.Text(node, "access_token");
        return string.IsNullOrEmpty(token)
            ? null
            : new CloudAgentMachineToken(token!, J.Num(node, "expires_at") ?? J.Num(node, "expiresAt"),
                J.Text(node, "url") ?? J.Text(node, "gateway_url"));
    }
}
