/*
 * Abstracts the live socket behind a Kanban event tail, so its reconnect and close-code handling
 * can run against a fake.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

/// <summary>
/// Thin seam over ClientWebSocket so the reconnect logic and the failure-code handling are
/// testable without a live socket. The receive buffer belongs to the implementation -- the
/// real one uses ArraySegment's implicit cast from byte[], the same idiom the rest of the
/// core's ClientWebSocket calls already use.
/// </summary>
public interface IKanbanEventsSocket
{
    /// <summary>
    /// Next complete text frame. Returns null only when the server cleanly closed the
    /// connection with a normal-class close code -- any other way this method can end is an
    /// exception (ConnectionClosedException carries a close whose code starts with 4, and the
    /// rest -- 1012, 1006, a protocol error -- are ClientWebSocket's own exception types), so a
    /// callback that finishes cleanly always reconnects, and only a 4xxx close code ever stops
    /// the tail altogether.
    /// </summary>
    Task<string> ReceiveAsync(CancellationToken ct);
    /// <summary>
    /// Synchronous and takes no token, so callers can invoke it without awaiting.
    /// </summary>
    void Close();
    /// <summary>
    /// Nullable close code; under the receive contract above, only a value in the 4xxx range ends
    /// the tail for good.
    /// </summary>
    int? CloseCode { get; }
    /// <summary>
    /// A nullable value kept separate from CloseCode, so a refused connection reads differently
    /// from a close.
    /// </summary>
    int? RefusedStatus { get; }
}
