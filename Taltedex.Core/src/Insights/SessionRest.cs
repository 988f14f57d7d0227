using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>The session-backed seam: the session token plus cookie through <c>SendAsync</c>.</summary>
public sealed class SessionRest : IGatewayRest
{
    GatewaySession session;

    public SessionRest(GatewaySession session) => this.session = session;

    /// <inheritdoc />
    public async Task<JsonNode> JsonAsync(
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>> query,
        JsonNode body,
        TimeSpan timeout,
        CancellationToken ct = default
    )
    {
        var reply = await session.SendAsync(method, path, query, body, timeout, refreshOn401: true, ct);
        // A non-success status throws before the body is looked at.
        if (!reply.Ok) throw GatewaySession.HttpError(reply);
        // An empty or whitespace-only body yields null rather than an error, so callers must
        // handle a null node.
        if (reply.Body.Trim().Length == 0) return null;
        // A non-empty body that fails to parse throws "not-taltedex", carrying the HTTP status.
        return reply.Json ?? throw new GatewayException("not-taltedex", "The gateway sent something that isn't JSON.", reply.Status);
    }
}
