/*
 * Opens one WebSocket per session to a realtime voice service, sends a session setup message,
 * streams PCM audio as JSON append messages, and raises EventReceived for each parsed server event
 * from a background receive loop. ConnectAsync closes any earlier socket first and stores the
 * engine, which then picks the codec for every send and parse until the next connect. Sends from
 * SendAudioAsync and SendControlAsync pass through a one-slot semaphore, so their frames never
 * interleave on the socket. CloseAsync cancels the loop and closes the socket, and DisposeAsync
 * also releases the semaphore.
 */
using System.Net.WebSockets;
using System.Text;
using Taltedex.Core.Voice;

namespace IxdaZo.Features.Voice;

// GPT Realtime and direct Grok Realtime share one transport shape; the engine
// selects the wire codec and endpoint.
internal sealed class WindowsLiveVoiceTransport : ILiveVoiceTransport, IAsyncDisposable
{
    /// <summary>
    /// Defaults to GptLive until the first connect, and is read by SendAudioAsync and the receive
    /// loop to pick the wire format.
    /// </summary>
    TalkEngine _engine = TalkEngine.GptLive;
    ClientWebSocket? _ws;
    CancellationTokenSource? _rxCts;
    /// <summary>
    /// ClientWebSocket allows only one outstanding send at a time, so audio chunks and control
    /// messages from other callers wait here in turn.
    /// </summary>
    readonly SemaphoreSlim _sendGate = new(1, 1);

    public event Action<LiveServerEvent>? EventReceived;

    public async Task ConnectAsync(TalkEngine engine, VoiceLease? gptLease, GrokLiveSession? grokSession, string instructions, CancellationToken ct = default)
    {
        // Calling ConnectAsync again tears down the previous socket and receive loop first, so
        // only one connection is held at a time.
        await CloseAsync(ct);
        _engine = engine;

        var ws = new ClientWebSocket();
        Uri url;
        string voice;
        if (engine == TalkEngine.GrokLive)
        {
            if (grokSession is null)
                throw new LiveVoiceException("Missing Grok Live session.", fatal: true);
            url = grokSession.WebSocketUrl;
            voice = grokSession.Voice;
            ws.Options.SetRequestHeader("Authorization", "Bearer " + grokSession.ClientSecret);
        }
        else
        {
            if (gptLease is null)
                throw new LiveVoiceException("Missing GPT Live lease.", fatal: true);
            // A lease Endpoint wins; otherwise the model name is escaped into the default URL's
            // query string.
            url = gptLease.Endpoint ?? new Uri("wss://api.openai.com/v1/realtime?model=" + Uri.EscapeDataString(gptLease.Model ?? "gpt-4o-realtime-preview"));
            voice = gptLease.Voice ?? "alloy";
            ws.Options.SetRequestHeader("Authorization", "Bearer " + gptLease.Token);
            ws.Options.SetRequestHeader("OpenAI-Beta", "realtime=v1");
        }

        // If the connect fails, the new socket is disposed and _ws stays null from the earlier
        // CloseAsync, so later sends are dropped.
        try { await ws.ConnectAsync(url, ct); }
        catch { ws.Dispose(); throw; }
        _ws = ws;
        _rxCts = new CancellationTokenSource();

        // The first control message: voice and instructions (GPT's frame carries barge-in itself).
        var first = engine == TalkEngine.GrokLive
            ? GrokLiveWire.SessionUpdate(voice, instructions)
            : LiveVoiceWire.SessionUpdate(voice, instructions);
        await SendControlAsync(first, ct);
        // The loop runs unawaited and reports its end through EventReceived. It receives the
        // socket as an argument, so it keeps reading that socket even after _ws is replaced.
        _ = ReceiveLoopAsync(ws, _rxCts.Token);
    }

    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm24k, CancellationToken ct = default)
    {
        if (pcm24k.IsEmpty) return;
        // ChunkPcm splits the audio into pieces of up to chunkBytes, and each piece is sent as its
        // own append message through the send gate.
        foreach (var chunk in LiveVoiceWire.ChunkPcm(pcm24k.Span, chunkBytes: 4800))
        {
            var j = _engine == TalkEngine.GrokLive
                ? GrokLiveWire.AudioAppend(chunk)
                : LiveVoiceWire.AudioAppend(chunk);
            await SendControlAsync(j, ct);
        }
    }

    public async Task SendControlAsync(string json, CancellationToken ct = default)
    {
        var ws = _ws;
        // Sends made before connecting or after closing return without error.
        if (ws is null || ws.State != WebSocketState.Open) return;
        await _sendGate.WaitAsync(ct);
        try
        {
            // State is checked again after the wait, because the socket may have closed while
            // another send held the gate.
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally { _sendGate.Release(); }
    }

    async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Reassemble a full message before parsing: events can exceed the
                // 64 KB buffer, and parsing per fragment would drop them.
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A close frame ends the loop after reporting Closed with the server's
                    // description; the socket itself is closed and disposed later by CloseAsync.
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        EventReceived?.Invoke(new LiveServerEvent.Closed(r.CloseStatusDescription));
                        return;
                    }
                    ms.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);

                // Only text messages are parsed; binary ones are skipped, and events that
                // ParseEvent returns as null are dropped.
                if (r.MessageType != WebSocketMessageType.Text) continue;
                var json = Encoding.UTF8.GetString(ms.ToArray());
                var ev = _engine == TalkEngine.GrokLive
                    ? GrokLiveWire.ParseEvent(json)
                    : LiveVoiceWire.ParseEvent(json);
                if (ev != null) EventReceived?.Invoke(ev);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Cancellation from CloseAsync ends the loop quietly; any other failure is reported as
            // Closed with its message passed through VoiceReport.Scrub.
            EventReceived?.Invoke(new LiveServerEvent.Closed(VoiceReport.Scrub(e.Message)));
        }
    }

    public async Task CloseAsync(CancellationToken ct = default)
    {
        // The receive loop is cancelled before the socket closes. Nulling both fields makes later
        // sends no-ops and makes a second CloseAsync return early.
        _rxCts?.Cancel();
        _rxCts?.Dispose();
        _rxCts = null;
        var ws = _ws;
        _ws = null;
        if (ws is null) return;
        try
        {
            // Errors while closing are swallowed, so teardown always reaches Dispose.
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", ct);
        }
        catch (Exception) { }
        finally { ws.Dispose(); }
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _sendGate.Dispose();
    }
}
