/*
 * The gateway interfaces a live screen page talks through: RPC calls, plain REST calls, REST calls
 * with query pairs, and event and connection-state subscriptions. The combined gateway lets one
 * object serve all of them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Screen;

public interface IScreenRpc
{
    Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default);
}

public interface IScreenRest
{
    Task<string> RestAsync(string method, string path, CancellationToken ct = default);
}

public interface IScreenshotRest
{
    Task<string> RestAsync(string method, string path, IReadOnlyList<KeyValuePair<string, string>> query, CancellationToken ct = default);
}

/// <summary>
/// Joins all three call styles with an account id, so one object can serve RPC, REST and screenshot
/// requests.
/// </summary>
public interface IScreenGateway : IScreenRpc, IScreenRest, IScreenshotRest
{
    string AccountId { get; }
    /// <summary>
    /// Both subscriptions hand back an IDisposable handle that the caller owns.
    /// </summary>
    IDisposable Events(IReadOnlySet<string> types, Action<string, JsonNode> handler);
    IDisposable ConnectionStates(Action<ConnectionState> handler);
}

public interface IScreenshotGateway : IScreenshotRest
{
    IDisposable RpcEvents(IReadOnlySet<string> types, Action<RpcEvent> handler);
}
