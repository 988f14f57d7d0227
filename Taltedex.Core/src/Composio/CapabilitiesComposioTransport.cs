using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Capabilities;

namespace Taltedex.Core.Composio;

/// <summary>
/// Composio transport backed by the session JSON-RPC client.
/// </summary>
/// <param name="api">The wrapped capabilities API.</param>
public sealed class CapabilitiesComposioTransport(CapabilitiesApi api) : IComposioGatewayTransport
{
    /// <inheritdoc />
    public bool ReadOnly => api.ReadOnly;

    /// <inheritdoc />
    public Task<JsonNode?> CallRpcAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default) =>
        api.Rpc.RequestAsync(method, parameters, timeout, ct);

    /// <inheritdoc />
    public Task<List<McpServer>> McpServersAsync(string profile, CancellationToken ct = default) =>
        (api.McpServersAsync(profile, ct));

    /// <inheritdoc />
    public Task SetEnvAsync(string key, string value, string profile, CancellationToken ct = default) =>
        api.SetEnvAsync(key, value, profile);

    /// <inheritdoc />
    public Task DeleteEnvAsync(string key, string profile, CancellationToken ct = default) =>
        api.DeleteEnvAsync(key, profile);

    /// <inheritdoc />
    public Task<string> RevealEnvAsync(string key, string profile, CancellationToken ct = default) =>
        api.RevealEnvAsync(key, profile, ct);

    /// <inheritdoc />
    public Task McpAddAsync(string name, JsonObject config, string? bearer, string profile, CancellationToken ct = default) =>
        api.McpAddAsync(name, config, bearer, profile);

    /// <inheritdoc />
    public Task McpRemoveAsync(string name, string profile, CancellationToken ct = default) =>
        api.McpRemoveAsync(name, profile);

    /// <inheritdoc />
    public async Task ReloadMcpAsync(CancellationToken ct = default) =>
        await api.ReloadMcpAsync().ConfigureAwait(false);
}
