using System.IO;
using System.Net;
using System.Net.WebSockets;

namespace Taltedex.Core.Screen;

public abstract record ScreenSocketFrame
{
    public sealed record Text : ScreenSocketFrame;
    public sealed record Binary(byte[] Data) : ScreenSocketFrame;
}

public sealed class ClientScreenSocket : IScreenSocket
{
    public static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15);
    // how often the lib pings a quiet socket, and how long a pong may take;
    // the two together are how it notices a link gone unrouted (block B4)
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan HandBackWait = TimeSpan.FromSeconds(1);

    private readonly ClientWebSocket _ws;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private int _closed;

    private ClientScreenSocket(ClientWebSocket ws) { _ws = ws; }

    public static async Task<IScreenSocket> ConnectAsync(Uri url, string? cookie, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = PingEvery;
        ws.Options.KeepAliveTimeout = PingTimeout;
        if (cookie is not null)
        {
            ws.Options.SetRequestHeader("Cookie", cookie);
        }
        // Either the caller's token or the 15s dial deadline cancels the connect.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(DialTimeout);
        try
        {
            await ws.ConnectAsync(url, limit.Token);
        }
        catch
        {
            // A failed connect is disposed here because the caller never gets the socket.
            ws.Dispose();
            throw;
        }
        return new ClientScreenSocket(ws);
    }

    public int? CloseCode { get; private set; }
    public string? CloseReason { get; private set; }

    public async Task<ScreenSocketFrame> ReceiveAsync(CancellationToken ct)
    {
        // Reads arrive in 64 KB chunks and are joined until EndOfMessage.
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            }
            catch
            {
                // Records the peer's close status before rethrowing, so CloseCode is readable
                // after a failed receive.
                NoteClose();
                throw;
            }
            // A close frame never comes back as a frame. It always surfaces as an exception, with
            // the peer's code noted first.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                NoteClose();
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "closed");
            }
            message.Write(buffer, 0, result.Count);
            // a frame is ~320x180 RGBA (230 KB); anything several times that is a
            // peer streaming garbage, not a frame to buffer forever
            if (message.Length > 4L * 1024 * 1024)
            {
                // Aborts rather than handing back, so a peer sending too much is not waited on.
                Close(false);
                throw new WebSocketException(WebSocketError.Faulted, "message too large");
            }
            if (result.EndOfMessage)
            {
                // Text messages carry no payload onward; only binary data is kept.
                return result.MessageType == WebSocketMessageType.Binary
                    ? new ScreenSocketFrame.Binary(message.ToArray())
                    : new ScreenSocketFrame.Text();
            }
        }
    }

    private void NoteClose()
    {
        try
        {
            var status = _ws.CloseStatus;
            // An Empty status has no code to report, so CloseCode stays null.
            if (status is { } value && value != WebSocketCloseStatus.Empty)
            {
                CloseCode = (int)value;
                CloseReason = _ws.CloseStatusDescription;
            }
        }
        catch (ObjectDisposedException)
        {
            // raced a close; nothing to record
        }
    }

    public async Task SendAsync(byte[] data, CancellationToken ct)
    {
        // Only one send may be in flight on a ClientWebSocket. Close(true) takes this same lock,
        // so its close frame never interleaves with a send.
        await _sending.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, ct);
        }
        finally
        {
            _sending.Release();
        }
    }

    // the upstream pings with a 10s timeout to notice a link gone unrouted
    // (block B4). this transport has no application-level ping to time out:
    // any receive error already means the link is gone, so the keepalive
    // config above is what surfaces one; answer from socket state without
    // blocking the poller behind a stuck send.
    public Task<bool> PingAsync(TimeSpan timeout)
    {
        return Task.FromResult(Volatile.Read(ref _closed) == 0 && _ws.State == WebSocketState.Open);
    }

    public void Close(bool handBack)
    {
        // Only the first Close does anything; later calls return at once whatever handBack is.
        if (Interlocked.Exchange(ref _closed, 1) == 1)
        {
            return;
        }
        var ws = _ws;
        if (!handBack)
        {
            try { ws.Abort(); } catch (Exception) { /* dead socket */ }
            ws.Dispose();
            return;
        }
        var sending = _sending;
        // The hand-back runs in the background so the caller never waits. The lock, the close
        // frame and the wait for the peer share one 1s budget.
        _ = Task.Run(async () =>
        {
            using var limit = new CancellationTokenSource(HandBackWait);
            try
            {
                await sending.WaitAsync(limit.Token);
                try
                {
                    if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, limit.Token);
                    }
                }
                finally
                {
                    sending.Release();
                }
                // Waits out the rest of the budget for the peer's close to move the state past
                // CloseSent.
                while (ws.State == WebSocketState.CloseSent && !limit.IsCancellationRequested)
                {
                    await Task.Delay(10, limit.Token);
                }
            }
            catch (Exception)
            {
                // the 1s budget ran out; fall through to the abort
            }
            // Abort and dispose run whether the handshake finished or the budget ran out.
            try { ws.Abort(); } catch (Exception) { /* dead socket */ }
            ws.Dispose();
        });
    }
}
