/*
 * Adapts the question transport onto an RPC connection for calls, replies and failures, and onto a
 * gateway session for reading config. Most members forward straight to the connection, and
 * connection status is read from its state.
 */
namespace Taltedex.Core.Questions;

using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Taltedex.Core.Net;
using Taltedex.Core.Rpc;

/// <summary>The real transport over RpcConnection and GatewaySession.</summary>
public sealed class RpcQuestionTransport : IQuestionTransport
{
    private readonly RpcConnection rpc;
    private readonly GatewaySession session;

    public RpcQuestionTransport(RpcConnection rpc, GatewaySession session)
    {
        this.rpc = rpc;
        this.session = session;
    }

    public Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout)
        => rpc.RequestAsync(method, parameters, timeout);

    public Task<int> RespondAsync(string id, JsonNode? result) => rpc.RespondAsync(id, result);

    public Task<int> FailAsync(string id, int code, string message) => rpc.FailAsync(id, code, message);

    public bool DeclinesNotShown => rpc.DeclinesNotShown;

    /// <summary>
    /// Only the Open state counts as connected; every other state reads as disconnected.
    /// </summary>
    public bool Connected => rpc.State == ConnectionState.Open;

    /// <summary>A gateway failure reads as no config.</summary>
    public async Task<JsonNode?> ConfigAsync(string? profile)
    {
        // With no profile no query is sent; otherwise the profile goes as a single query pair.
        var query = profile == null
            ? null
            : new[] { new System.Collections.Generic.KeyValuePair<string, string>("profile", profile) };
        try
        {
            return await session.GetJsonAsync("/api/config", query);
        }
        catch (GatewayException)
        {
            // Only GatewayException becomes null; any other exception still reaches the caller.
            return null;
        }
    }

    public void ReconnectNow() => rpc.ReconnectNow();
}
