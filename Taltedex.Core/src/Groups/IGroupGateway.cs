using System.Text.Json.Nodes;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Groups;

/// <summary>The gateway as group rooms use it: RPC calls and the event stream that tells when a
/// member's turn ends. <see cref="ClientGroupGateway"/> is the client's.</summary>
public interface IGroupGateway
{
    Task<JsonNode> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default);

    event Action<RpcEvent> Event;
}
