using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Browser;

/// <summary>The gateway as the browser pages use it: the plugin's JSON routes, its sockets, and the link's state.</summary>
public interface IBrowserGateway
{
    string AccountId { get; }

    /// <summary>The gateway's base address.</summary>
    Uri? BaseUrl { get; }

    /// <summary>Calls <paramref name="handler"/> with the current link state and every change after it, until disposed.</summary>
    IDisposable ConnectionStates(Action<ConnectionState> handler);

    /// <summary>One JSON request. A non-OK answer throws the gateway's error.</summary>
    Task<JsonNode> JsonAsync(string method, string path, IEnumerable<KeyValuePair<string, string>>? query = null,
        JsonNode? body = null, TimeSpan? timeout = null, CancellationToken ct = default);

    /// <summary>Opens a WebSocket on one of the plugin's routes, with a fresh ticket.</summary>
    Task<IBrowserSocket> PluginSocketAsync(string path, IEnumerable<KeyValuePair<string, string?>> query,
        int maxMessage, CancellationToken ct = default);
}
