/*
 * Opens the board's event socket and turns its frames into whole text messages. ConnectAsync
 * performs the handshake with the cookie header and a 15-second limit, and returns either a live
 * socket or an object that only reports the refused HTTP status. ReceiveAsync joins fragments
 * until the end of a message and records the server's close code whenever the peer closes or a
 * read fails. Close aborts the socket and then disposes it, exactly once. KanbanEventsDialer
 * builds the connect function the loop calls and mints a fresh ticket for every attempt, so each
 * reconnect gets its own URL.
 */
using System.Net.WebSockets;
using Taltedex.Core.Net;

namespace Taltedex.Core.Kanban;

/// `ClientWebSocket`-backed production socket.
public sealed class ClientKanbanEventsSocket : IKanbanEventsSocket
{
    readonly ClientWebSocket _ws;
    /// <summary>
    /// Set to 1 by the first Close, so that repeated or concurrent calls dispose the socket only
    /// once.
    /// </summary>
    int _closed;

    ClientKanbanEventsSocket(ClientWebSocket ws) { _ws = ws; }

    /// <summary>
    /// Filled only by NoteClose from the server's close status, so it stays null while the socket
    /// is open or when it ended without a status.
    /// </summary>
    public int? CloseCode { get; private set; }
    public int? RefusedStatus { get; private set; }

    /// Connect and return once the handshake succeeds. `cookie` is sent as a header. A refused
    /// handshake returns a socket whose `RefusedStatus` carries the HTTP status, so the
    /// caller's loop terminates.
    public static async Task<IKanbanEventsSocket> ConnectAsync(Uri url, string? cookie, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        ws.Options.CollectHttpResponseDetails = true;   // see the status of a refused handshake
        if (cookie is not null) ws.Options.SetRequestHeader("Cookie", cookie);
        // The linked source lets either the caller's cancellation or the 15-second handshake limit
        // stop the connect, and it is disposed when the method returns.
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await ws.ConnectAsync(url, t.Token);
            return new ClientKanbanEventsSocket(ws);
        }
        catch (WebSocketException) when ((int)ws.HttpStatusCode is >= 300 and < 600)
        {
            // The handshake was answered (not a transport failure) — a refused upgrade.
            var refused = new RefusedSocket((int)ws.HttpStatusCode);
            // The status is read before disposal so that the returned object can carry it, e.g. a
            // 403 answer yields RefusedStatus 403.
            ws.Dispose();
            return refused;
        }
        catch
        {
            // Any other failure, including a timeout or cancellation, disposes the unused socket
            // and rethrows to the caller.
            ws.Dispose();
            throw;
        }
    }

    public async Task<string> ReceiveAsync(CancellationToken ct)
    {
        // The 16 KiB buffer is reused for every fragment, while ms accumulates the fragments of
        // one message.
        var buf = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r;
            // A cancellation is rethrown untouched, and any other read failure first captures
            // whatever close status the socket holds.
            try { r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct); }
            catch when (ct.IsCancellationRequested) { throw; }
            catch
            {
                NoteClose();
                throw;
            }
            if (r.MessageType == WebSocketMessageType.Close)
            {
                NoteClose();
                throw new WebSocketException("closed");
            }
            ms.Write(buf, 0, r.Count);
            // The cap is checked after each fragment, so a message is rejected as soon as its
            // running total passes MaxMessage.
            if (ms.Length > KanbanEventsWire.MaxMessage) throw new WebSocketException("message too large");
            if (r.EndOfMessage) break;
        }
        // The whole message is decoded as UTF-8 whatever the frame's message type.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    void NoteClose()
    {
        if (_ws.CloseStatus is { } code) CloseCode = (int)code;
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;   // idempotent
        // Abort unblocks a pending receive before Dispose.
        try { _ws.Abort(); } catch (Exception) { }   // already closed / invalid state / object torn down
        _ws.Dispose();
    }

    /// <summary>
    /// Answers every receive with an immediate failure so the caller's loop ends, and keeps
    /// CloseCode null so that EndingFor judges it by RefusedStatus alone.
    /// </summary>
    private sealed class RefusedSocket : IKanbanEventsSocket
    {
        private readonly int status;
        public RefusedSocket(int status) { this.status = status; }
        public Task<string> ReceiveAsync(CancellationToken ct) =>
            Task.FromException<string>(new WebSocketException($"HTTP {status}"));
        public void Close() { }
        public int? CloseCode => default;
        public int? RefusedStatus => status;
    }
}

/// Wires `KanbanEventsLoop` to the production socket: mint a one-shot WebSocket ticket,
/// build the URL with it in place of `token`, and send the gateway cookie.
public static class KanbanEventsDialer
{
    public static Func<IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task<IKanbanEventsSocket>> For(GatewaySession session) =>
        async (query, ct) =>
        {
            // A new ticket valid for ten seconds is minted for each connection, because SocketUrl
            // drops any ticket or token already in the query.
            var ticket = await session.MintTicketAsync(TimeSpan.FromSeconds(10), ct);
            var url = KanbanEventsWire.SocketUrl(session.Address.Base, session.Address.BasePath, query, ticket)
                ?? throw new GatewayException(
                    "invalid-url", "That doesn’t look like a gateway address.", 0, null, null, 0);
            return await ClientKanbanEventsSocket.ConnectAsync(url, session.CookieHeader(url), ct);
        };
}
