/*
 * Opens and runs the terminal's websocket. ConnectAsync bounds the handshake to 15 seconds and
 * turns an HTTP 300–599 refusal into a RefusedSocket; any other result wraps the live socket,
 * whose constructor starts a background send loop. Send queues frames on an unbounded channel that
 * only that loop drains, so callers never wait on the network. ReceiveAsync joins fragments into
 * one frame and records the close status. Close runs once: it completes the channel, cancels the
 * loop and aborts the socket.
 */
using System.Net;
using System.Net.WebSockets;
using Taltedex.Core.Net;

namespace Taltedex.Core.Terminal;

/// <summary>The terminal's own websocket, separate from the gateway's agent socket. URL and
/// frame decoding live in TerminalWire.</summary>
public sealed class ClientTerminalSocket : ITerminalSocket
{
    /// <summary>
    /// Cap on a joined message, 4 MiB. It is checked after each chunk is appended, so the receive
    /// fails on the chunk that crosses it.
    /// </summary>
    private const long MaxTerminalMessage = 4194304;

    public int? CloseCode { get; private set; }
    public string? CloseReason { get; private set; }
    public int? RefusedStatus { get; private set; }

    /// <summary>Opens the socket. A refused upgrade (HTTP 300–599) comes back as a socket whose
    /// receive fails with that status; other connect failures throw.</summary>
    public static async Task<ITerminalSocket> ConnectAsync(Uri url, string? cookie, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.Zero; // gateway pong IS the keepalive
        ws.Options.CollectHttpResponseDetails = true; // HttpStatusCode on a refused upgrade
        if (cookie is not null) ws.Options.SetRequestHeader("Cookie", cookie);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));  // bounds the handshake, not the stream
        // The filter reads the status that CollectHttpResponseDetails captured. A 401 refusal
        // yields RefusedSocket(401). A failure with no HTTP response has status 0, so it takes the
        // rethrow branch, which disposes the socket first.
        try { await ws.ConnectAsync(url, timeout.Token); }
        catch (WebSocketException) when (((int)ws.HttpStatusCode) is >= 300 and < 600 and var status)
        {
            ws.Dispose();
            return new RefusedSocket(status);
        }
        catch { ws.Dispose(); throw; }
        return new ClientTerminalSocket(ws);
    }

    public async Task<TerminalFrame> ReceiveAsync(CancellationToken ct)
    {
        // Each call reads into a fresh 64 KiB buffer and copies every fragment into the stream.
        var chunk = new byte[65536];
        using var message = new MemoryStream();
        WebSocketReceiveResult r;
        while (true)
        {
            try { r = await _ws.ReceiveAsync(new ArraySegment<byte>(chunk), ct); }
            catch when (!ct.IsCancellationRequested) { NoteClose(); throw; }
            // A close frame also records the code and reason, then fails like a dropped
            // connection, so the consumer handles both the same way.
            if (r.MessageType == WebSocketMessageType.Close) { NoteClose(); throw new WebSocketException("closed"); }
            message.Write(chunk, 0, r.Count);
            if (message.Length > MaxTerminalMessage) throw new WebSocketException("message too large");
            if (r.EndOfMessage) break;
        }
        var data = message.ToArray();
        // The frame type comes from the last fragment. Text is decoded only after all fragments
        // are joined, so a UTF-8 character split across fragments still decodes intact.
        return r.MessageType == WebSocketMessageType.Binary
            ? new TerminalFrame.Binary(data) : new TerminalFrame.Text(System.Text.Encoding.UTF8.GetString(data));
    }

    private void NoteClose()
    {
        if (_ws.CloseStatus is { } status) { CloseCode = (int)status; CloseReason = _ws.CloseStatusDescription; }
    }

    public void Send(TerminalFrame frame)
    {
        // After Close, frames are dropped silently. TryWrite on an unbounded channel fails only
        // once the writer is completed.
        if (Volatile.Read(ref _closed) != 0) return;
        _out.Writer.TryWrite(frame);
    }

    private async Task SendLoopAsync()
    {
        try
        {
            // A single reader serialises sends, since ClientWebSocket allows only one send in
            // flight at a time.
            await foreach (var frame in _out.Reader.ReadAllAsync(_life.Token))
            {
                switch (frame)
                {
                    case TerminalFrame.Binary(var data):
                        await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, _life.Token);
                        break;
                    case TerminalFrame.Text(var value):
                        await _ws.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(value)), WebSocketMessageType.Text, true, _life.Token);
                        break;
                }
            }
        }
        catch (Exception) { /* socket gone — the consumer's receive loop sees it next */ }
    }

    public void Close()
    {
        // Only the first caller gets past this, so a second Close does nothing.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        _out.Writer.TryComplete();
        // Cancelling before the abort ends the loop's pending read or send, instead of leaving it
        // on a disposed socket.
        _life.Cancel();
        try { _ws.Abort(); } catch (Exception) { } // no close frame
        _ws.Dispose();
    }

    /// <summary>A refused upgrade as a ReceiveAsync failure, carrying the handshake status.</summary>
    private sealed class RefusedSocket : ITerminalSocket
    {
        private readonly int _status;
        public RefusedSocket(int status) => _status = status;
        public Task<TerminalFrame> ReceiveAsync(CancellationToken ct) =>
            Task.FromException<TerminalFrame>(new WebSocketException($"HTTP {_status}"));
        public void Send(TerminalFrame frame) { }
        public void Close() { }
        public int? CloseCode => null;
        public string? CloseReason => null;
        public int? RefusedStatus => _status;
    }

    private ClientTerminalSocket(ClientWebSocket ws)
    {
        _ws = ws;
        // The loop is not awaited; it catches its own errors, so a send failure shows up through
        // the next receive.
        _ = Task.Run(SendLoopAsync);
    }

    private readonly ClientWebSocket _ws;
    private readonly System.Threading.Channels.Channel<TerminalFrame> _out =
        System.Threading.Channels.Channel.CreateUnbounded<TerminalFrame>(new() { SingleReader = true });
    private readonly CancellationTokenSource _life = new();
    private int _closed;
}

/// <summary>How the terminal is opened: mint a ticket, build the socket URL from the query,
/// then connect with the session's cookie.</summary>
public static class TerminalDialer
{
    public static Func<IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task<ITerminalSocket>> For(GatewaySession session) =>
        async (query, ct) =>
        {
            var ticket = await session.MintTicketAsync(TimeSpan.FromSeconds(10), ct);
            // A null URL from SocketUrl becomes a GatewayException before any connect is tried.
            var url = TerminalWire.SocketUrl(session.Address.Base, session.Address.BasePath, query, ticket)
                ?? throw new GatewayException("invalid-url", "That doesn't look like a gateway address.");
            return await ClientTerminalSocket.ConnectAsync(url, session.CookieHeader(url), ct);
        };
}
