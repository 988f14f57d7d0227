using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

/// A daemon-sent event. It is incoming, never sent.
public sealed record RpcEvent(
    string Type,
    string? SessionId,
    JsonNode? Payload,
    long? Seq = null)
{
    /// Event generation claimed by the connection that delivered this event.
    public long? Generation { get; init; }
}
