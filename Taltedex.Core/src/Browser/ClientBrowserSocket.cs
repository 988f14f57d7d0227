using System.Net.WebSockets;
using System.Text;

namespace Taltedex.Core.Browser;

/// <summary>The browser plugin's WebSocket over <see cref="ClientWebSocket"/>: text messages, one send at a time.</summary>
public sealed class ClientBrowserSocket : IBrowserSocket
{
    public static readonly TimeSpan DialTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(20);
    /// <summary>How long a close waits for its last message and the peer's answer before aborting.</summary>
    public static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(1);

    private readonly ClientWebSocket _ws;
    private readonly int _maxMessage;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private int _closed;

    private ClientBrowserSocket(ClientWebSocket ws, int maxMessage)
    {
        _ws = ws;
        _maxMessage = maxMessage;
    }

    public static async Task<IBrowserSocket> ConnectAsync(Uri url, string? cookie, int maxMessage, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = PingEvery;
        if (cookie is not null) ws.Options.SetRequestHeader("Cookie", cookie);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(DialTimeout);
        try
        {
            await ws.ConnectAsync(url, limit.Token).ConfigureAwait(false);
        }
        catch (WebSocketException) when ((int)ws.HttpStatusCode is >= 400 and < 600 and var status)
        {
            // The upgrade was refused with an HTTP status: it is reported as the gateway's error, so
            // a 404 reads as a missing plugin.
            ws.Dispose();
            throw new Taltedex.Core.Net.GatewayException("http", $"The gateway answered {status}.", status);
        }
        catch
        {
            ws.Dispose();
            throw;
        }
        return new ClientBrowserSocket(ws, maxMessage);
    }

    public int CloseCode { get; private set; } = 1006;

    public async Task<string?> ReceiveTextAsync(CancellationToken ct = default)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
            {
                // A dropped link reads as a close.
                NoteClose();
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                NoteClose();
                Close(1000);
                return null;
            }
            message.Write(buffer, 0, result.Count);
            if (message.Length > _maxMessage)
            {
                // 1009: the message is too big to take.
                Close(1009);
                return null;
            }
            if (!result.EndOfMessage) continue;
            // Only text carries the plugin's messages; anything else is passed over.
            if (result.MessageType == WebSocketMessageType.Text)
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
        }
    }

    private void NoteClose()
    {
        try
        {
            if (_ws.CloseStatus is { } status && status != WebSocketCloseStatus.Empty) CloseCode = (int)status;
        }
        catch (ObjectDisposedException) { }
    }

    public async Task SendTextAsync(string text)
    {
        if (Volatile.Read(ref _closed) != 0) return;
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sending.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_ws.State == WebSocketState.Open)
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                    .ConfigureAwait(false);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
            // A send on a socket that is going is dropped; its receive reports the close.
        }
        finally
        {
            _sending.Release();
        }
    }

    public void Close(int code) => CloseWith(null, code, null);

    public void CloseAfter(string text, Action? closed) => CloseWith(text, 1000, closed);

    private void CloseWith(string? last, int code, Action? closed)
    {
        // Only the first close does anything.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        var ws = _ws;
        var sending = _sending;
        // The close runs in the background so the caller never waits; the last message, the close
        // frame and the peer's answer share one budget, then the socket is let go.
        _ = Task.Run(async () =>
        {
            using var limit = new CancellationTokenSource(CloseWait);
            try
            {
                await sending.WaitAsync(limit.Token).ConfigureAwait(false);
                try
                {
                    if (last is not null && ws.State == WebSocketState.Open)
                        await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(last)),
                            WebSocketMessageType.Text, true, limit.Token).ConfigureAwait(false);
                    if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync((WebSocketCloseStatus)code, null, limit.Token).ConfigureAwait(false);
                }
                finally
                {
                    sending.Release();
                }
            }
            catch (Exception)
            {
                // The budget ran out or the link was already gone; the abort below still runs.
            }
            try { ws.Abort(); } catch (Exception) { }
            ws.Dispose();
            closed?.Invoke();
        });
    }
}
