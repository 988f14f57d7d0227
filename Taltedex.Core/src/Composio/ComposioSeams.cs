/*
 * Declares the failure kinds and the two seams that Composio setup runs on. The gateway transport
 * covers RPC calls, environment variables and MCP server registration, and the key store holds one
 * API key per account. Both are interfaces, so setup logic can run against fakes, and failures
 * come back as a kind so the caller can decide whether to offer a retry.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Capabilities;

namespace Taltedex.Core.Composio;

/// <summary>
/// What ultimately failed, so the caller can decide whether a retry is worth offering.
/// </summary>
public enum ComposioErrorKind
{
    BadKey,
    NotFound,
    RateLimited,
    Server,
    Rejected,
    NoKey,
    Network,
    /// <summary>This PC couldn't keep or read the key; nothing reached Composio.</summary>
    HostFailed
}

/// <summary>The gateway calls the Composio setup relies on, kept abstract so tests can drive it with a fake.</summary>
public interface IComposioGatewayTransport
{
    /// <summary>
    /// Nothing in the interface enforces this flag; each caller decides whether to skip the write
    /// members when it is set.
    /// </summary>
    bool ReadOnly { get; }
    /// <summary>
    /// This is the only member that takes an explicit timeout; the others rely on the cancellation
    /// token alone.
    /// </summary>
    Task<JsonNode> CallRpcAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default);
    Task<List<McpServer>> McpServersAsync(string profile, CancellationToken ct = default);
    Task SetEnvAsync(string key, string value, string profile, CancellationToken ct = default);
    Task DeleteEnvAsync(string key, string profile, CancellationToken ct = default);
    Task<string> RevealEnvAsync(string key, string profile, CancellationToken ct = default);
    Task McpAddAsync(string name, JsonObject config, string bearer, string profile, CancellationToken ct = default);
    Task McpRemoveAsync(string name, string profile, CancellationToken ct = default);
    Task ReloadMcpAsync(CancellationToken ct = default);
}

/// <summary>Where the Composio API key is kept, per account.</summary>
public interface IComposioKeyStore
{
    string ReadKey(string accountId);
    void SaveKey(string accountId, string apiKey);
    void DeleteKey(string accountId);
}
