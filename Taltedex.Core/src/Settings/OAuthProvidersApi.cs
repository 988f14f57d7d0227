/*
 * Wraps the gateway's OAuth provider-linking routes as typed calls: each method builds an escaped
 * path and a query list from Query, sends them through one injected delegate, and parses the JSON
 * reply into a result type. Both constructors end in that delegate. The session-backed one
 * converts the query tuples to key-value pairs and passes each reply through
 * GatewaySession.Require. A login runs StartAsync, then PollAsync or SubmitAsync with the returned
 * session id, and CancelAsync can abandon it. The only shared state is the profile, fixed at
 * construction.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Settings;

/// <summary>
/// Typed wrappers over the gateway's OAuth provider-linking endpoints
/// (<c>/api/providers/oauth/*</c>). Narrow JSON parsing lives here so hosts
/// never touch <c>JsonNode</c> directly.
/// </summary>
public sealed class OAuthProvidersApi
{
    /// <summary>
    /// Every request goes through this delegate, which takes a method, a path, optional query
    /// pairs, an optional JSON body and a token, and returns the parsed reply.
    /// </summary>
    private readonly Func<HttpMethod, string, IReadOnlyList<(string, string)>?, JsonNode?, CancellationToken, Task<JsonNode>> _send;
    private readonly string? _profile;

    public OAuthProvidersApi(
        Func<HttpMethod, string, IReadOnlyList<(string, string)>?, JsonNode?, CancellationToken, Task<JsonNode>> send,
        string? profile = null)
    {
        _send = send;
        _profile = profile;
    }

    /// <summary>Drive the authenticated <c>/api</c> surface through a live gateway session.</summary>
    public OAuthProvidersApi(GatewaySession session, string? profile = null)
        : this(
            async (m, path, q, body, ct) => GatewaySession.Require(await session
                .SendAsync(m, path, q?.Select(kv => new KeyValuePair<string, string>(kv.Item1, kv.Item2)), body, ct: ct)
                .ConfigureAwait(false)),
            profile)
    {
    }

    // ── wire ─────────────────────────────────────────────────────────────

    private List<(string, string)> Query(params (string, string)[] extras)
    {
        var q = new List<(string, string)>();
        // A blank profile or exactly "default" adds no profile parameter, so the gateway receives
        // none; a profile of "work" adds profile=work to every call.
        if (!string.IsNullOrWhiteSpace(_profile) && _profile != "default")
        {
            q.Add(("profile", _profile!));
        }

        foreach (var (k, v) in extras)
        {
            // Blank values are dropped, so a null mode or sub passed to DisconnectAsync never
            // reaches the query.
            if (!string.IsNullOrWhiteSpace(v))
            {
                q.Add((k, v));
            }
        }

        return q;
    }

    /// <summary>List all OAuth-capable providers and their connection state.</summary>
    public async Task<IReadOnlyList<OAuthProviderRow>> ListAsync(CancellationToken ct = default)
    {
        var root = await _send(HttpMethod.Get, "/api/providers/oauth", Query(), null, ct).ConfigureAwait(false);
        var list = new List<OAuthProviderRow>();
        // A reply without a providers array gives an empty list, and OfType drops any row that
        // Parse turns into null.
        list.AddRange((J.Arr(root, "providers") ?? new JsonArray()).Select(OAuthProviderRow.Parse).OfType<OAuthProviderRow>());
        return list.AsReadOnly();
    }

    /// <summary>Start a PKCE / <c>external_process</c> login.</summary>
    public async Task<OAuthStartSession> StartAsync(string providerId, CancellationToken ct = default)
    {
        // Escaping keeps a provider id that contains slashes or spaces inside a single path
        // segment.
        var path = "/api/providers/oauth/" + Uri.EscapeDataString(providerId) + "/start";
        var root = await _send(HttpMethod.Post, path, Query(), new JsonObject(), ct).ConfigureAwait(false);
        // A null parse result becomes an exception, so a returned session is never null.
        return OAuthStartSession.Parse(root)
            ?? throw new InvalidOperationException("Gateway did not return an OAuth session id.");
    }

    /// <summary>Poll a pending session.</summary>
    public async Task<OAuthPollResult> PollAsync(string providerId, string sessionId, CancellationToken ct = default)
    {
        var path = "/api/providers/oauth/" + Uri.EscapeDataString(providerId)
            + "/poll/" + Uri.EscapeDataString(sessionId);
        var root = await _send(HttpMethod.Get, path, Query(), null, ct).ConfigureAwait(false);
        // Unlike StartAsync, the result is returned as parsed, with no null check here.
        return OAuthPollResult.Parse(root);
    }

    /// <summary>Submit the authorization code for a PKCE session.</summary>
    public async Task<OAuthPollResult> SubmitAsync(
        string providerId, string sessionId, string code, CancellationToken ct = default)
    {
        var path = "/api/providers/oauth/" + Uri.EscapeDataString(providerId) + "/submit";
        var body = new JsonObject { ["session_id"] = sessionId, ["code"] = code };
        var root = await _send(HttpMethod.Post, path, Query(), body, ct).ConfigureAwait(false);
        return OAuthPollResult.Parse(root);
    }

    /// <summary>Cancel a pending session. Errors are ignored.</summary>
    public async Task CancelAsync(string sessionId, CancellationToken ct = default)
    {
        var path = "/api/providers/oauth/sessions/" + Uri.EscapeDataString(sessionId);
        try
        {
            // The catch also swallows cancellation and transport failures, so this call always
            // completes normally.
            await _send(HttpMethod.Delete, path, Query(), null, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Disconnect a provider. Without a <paramref name="mode"/> the result
    /// reports the <c>disconnect</c> mode; an optional <paramref name="sub"/>
    /// is passed along to the gateway.
    /// </summary>
    public async Task<OAuthDisconnectResult> DisconnectAsync(
        string providerId, string? mode = null, string? sub = null, CancellationToken ct = default)
    {
        var path = "/api/providers/oauth/" + Uri.EscapeDataString(providerId);
        var query = Query(("mode", mode ?? string.Empty), ("sub", sub ?? string.Empty));
        var root = await _send(HttpMethod.Delete, path, query, null, ct).ConfigureAwait(false);
        // Only an ok value that J.Bool reports as false throws; otherwise the reply goes to Parse.
        if (J.Bool(root, "ok") == false)
        {
            throw new InvalidOperationException("Gateway refused disconnect.");
        }

        // The "disconnect" fallback only labels the result, because the empty mode was already
        // dropped from the query.
        return OAuthDisconnectResult.Parse(root, providerId, mode ?? "disconnect");
    }
}
