using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Voice;

/// <summary>
/// The streaming endpoint speaking, as pure vocabulary.
///
/// Parsing and serialising these is what a device test cannot affordably
/// exercise — a handshake and a microphone every run — while it is exactly
/// where contract drift hides.
/// </summary>
public abstract record GatewayWordsFrame
{
    /// <summary>The endpoint is ready for audio.</summary>
    public sealed record Ready : GatewayWordsFrame;

    /// <summary>A revision of the cut in flight; supersedes the last.</summary>
    public sealed record Partial(string Text) : GatewayWordsFrame;

    /// <summary>Settled words; never revised once arrived.</summary>
    public sealed record Final(string Text) : GatewayWordsFrame;

    public sealed record Error(string Message) : GatewayWordsFrame;

    public sealed record Closed(string? Reason) : GatewayWordsFrame;
}

public static class GatewayWordsWire
{
    public const string SocketPath = "/api/audio/live-stt";

    /// <summary>
    /// True only when the bootstrap plainly *offers* streaming.
    ///
    /// Absence is no, and so is an explicitly disabled speech-to-text.
    /// </summary>
    public static bool Offered(JsonNode? config)
    {
        if (config is null) return false;
        var liveStt = J.Get(config, "stt");
        // An explicit disable wins over every streaming flag below, and when "stt" is absent this
        // test does not disable on its own.
        if (J.Bool(liveStt, "enabled") == false) return false;
        // Any one of the three flags suffices. With none of them set, streaming is not offered.
        return J.Bool(liveStt, "streaming") == true
            || J.Bool(liveStt, "live") == true
            || J.Bool(J.Get(config, "voice"), "live_stt") == true;
    }

    public static string StartFrame(int sampleRate = 16000, string? profile = null, string? language = null)
    {
        var frame = new JsonObject
        {
            ["type"] = "start",
            ["sample_rate"] = sampleRate,
            ["encoding"] = "pcm_s16le",
            ["channels"] = 1,
        };
        // An empty profile or language is left out of the frame rather than sent as an empty
        // string.
        if (!string.IsNullOrEmpty(profile)) frame["profile"] = profile;
        if (!string.IsNullOrEmpty(language)) frame["language"] = language;
        return frame.ToJsonString();
    }

    /// <summary>Base64, not a number array: half the bytes at 16 kHz.</summary>
    public static string AudioFrame(ReadOnlySpan<byte> pcmBytes)
        => new JsonObject { ["type"] = "audio", ["data"] = Convert.ToBase64String(pcmBytes) }.ToJsonString();

    public static string CommitFrame() => new JsonObject { ["type"] = "commit" }.ToJsonString();

    public static string StopFrame() => new JsonObject { ["type"] = "stop" }.ToJsonString();

    public static GatewayWordsFrame? ParseFrame(string json)
    {
        var node = J.Parse(json);
        if (node is null) return null;

        // A frame with no type matches no case and, like any unknown type, yields null so the
        // caller can skip it. Each kind accepts several spellings of its type.
        return (J.Str(node, "type") ?? "") switch
        {
            "ready" => new GatewayWordsFrame.Ready(),
            "partial" or "interim" or "transcript.delta" => new GatewayWordsFrame.Partial(
                J.Str(node, "text") ?? J.Str(node, "transcript") ?? ""),
            "final" or "transcript.final" or "transcript" => new GatewayWordsFrame.Final(
                J.Str(node, "text") ?? J.Str(node, "transcript") ?? ""),
            "error" => new GatewayWordsFrame.Error(
                J.Str(node, "message") ?? J.Str(node, "detail") ?? J.Str(node, "error")
                    ?? "Streaming transcription failed."),
            _ => null,
        };
    }

    /// <summary>
    /// Folds one final into the settled words.
    ///
    /// The server can re-cut a turn, re-sending words it has already
    /// returned. A later final that starts with the settled words replaces
    /// them, one whose opening repeats their ending is joined without the
    /// repeat, and a disjoint one is appended.
    /// </summary>
    public static string Merge(string settled, string segment)
    {
        var words = settled.Trim();
        var next = segment.Trim();
        if (words.Length == 0) return next;
        if (next.Length == 0) return words;
        // This compares characters, not words. With settled "hello the" and final "hello there",
        // the final replaces the settled words.
        if (next.StartsWith(words, StringComparison.OrdinalIgnoreCase)) return next;

        var settledWords = words.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var segmentWords = next.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Tries the longest overlap first, so the whole repeated run is dropped. With "we met at
        // noon" and "at noon today", k=2 matches, giving "we met at noon today".
        for (var k = Math.Min(settledWords.Length, segmentWords.Length); k >= 1; k--)
        {
            var overlaps = true;
            for (var i = 0; i < k; i++)
            {
                // Case is ignored, and the settled words keep their own casing across the overlap.
                if (!string.Equals(
                        settledWords[settledWords.Length - k + i],
                        segmentWords[i],
                        StringComparison.OrdinalIgnoreCase))
                {
                    overlaps = false;
                    break;
                }
            }
            if (overlaps)
            {
                var fresh = string.Join(" ", segmentWords.Skip(k));
                // A final that only repeats the settled tail leaves the settled words unchanged.
                return fresh.Length == 0 ? words : words + " " + fresh;
            }
        }
        // With no overlap, "good morning" after "hello" gives "hello good morning".
        return words + " " + next;
    }
}

/// <summary>
/// Whether each account's gateway supports live words, as learned by
/// speaking to it.
/// </summary>
public sealed class GatewayWordsMemory
{
    public static readonly GatewayWordsMemory Shared = new();

    private readonly object _gate = new();
    private readonly Dictionary<string, bool> _supported = new();

    /// <summary>null until this account has been answered at least once.</summary>
    public bool? Known(string accountId)
    {
        // Reads and writes take the same lock, so the memory can be shared across threads.
        lock (_gate) return _supported.TryGetValue(accountId, out var supported) ? supported : null;
    }

    public void Remember(string accountId, bool supported)
    {
        lock (_gate) _supported[accountId] = supported;
    }

    public void Forget(string accountId)
    {
        lock (_gate) _supported.Remove(accountId);
    }

    public void Clear()
    {
        lock (_gate) _supported.Clear();
    }
}

/// <summary>
/// Live words through the gateway's own streaming endpoint.
///
/// Audio is sent while the long press is still held, rather than
/// uploaded afterwards as one WAV: the words are already on screen when
/// the finger lifts.
///
/// Always returns text or nothing. A failed audio send is dropped quietly.
/// </summary>
public sealed class GatewayLiveWords : ILiveWordsListening
{
    private readonly Func<CancellationToken, Task<(Uri uri, string token, string account)>> _resolveEndpoint;
    private readonly Func<IGatewayWordsSocket> _socketFactory;
    private readonly string? _profile;
    private readonly int _sampleRate;

    private IGatewayWordsSocket? _socket;
    private bool _active;
    private string _settled = "";
    private string _pending = "";

    /// <param name="resolveEndpoint">Signed-in account → endpoint.</param>
    public GatewayLiveWords(
        Func<CancellationToken, Task<(Uri uri, string token, string account)>> resolveEndpoint,
        Func<IGatewayWordsSocket> socketFactory,
        string? profile = null,
        int sampleRate = 16_000)
    {
        _resolveEndpoint = resolveEndpoint;
        _socketFactory = socketFactory;
        _profile = profile;
        _sampleRate = sampleRate;
    }

    public LiveWordsSource Source => LiveWordsSource.Gateway;

    public bool IsAvailable => true;

    public event Action<LiveWordsText>? Changed;

    public async Task<bool> StartAsync(CancellationToken ct = default)
    {
        // Drops any earlier socket and its handler first, so its late frames cannot write into
        // this dictation's words.
        Cancel();
        _settled = "";
        _pending = "";

        IGatewayWordsSocket? socket = null;
        try
        {
            var (uri, token, account) = await _resolveEndpoint(ct);
            socket = _socketFactory();
            // Subscribed before connecting, so no frame sent during or right after the handshake
            // is missed.
            socket.FrameReceived += OnFrame;
            await socket.ConnectAsync(uri, token, account, ct);

            await socket.SendTextAsync(
                GatewayWordsWire.StartFrame(_sampleRate, _profile), ct);
            // Published only after the start frame is sent, so FeedPcm never sends audio ahead of
            // it.
            _socket = socket;
            _active = true;
            return true;
        }
        catch (Exception)
        {
            // Any failure in resolving, connecting or sending the start frame reports false
            // instead of throwing.
            if (socket is not null)
            {
                socket.FrameReceived -= OnFrame;
                _ = socket.DisposeAsync();
            }
            Cancel();
            return false;
        }
    }

    public void FeedPcm(ReadOnlySpan<short> pcm, int sampleRate)
    {
        var socket = _socket;
        if (!_active || socket is null || pcm.IsEmpty) return;
        // Two bytes per 16-bit sample: 320 samples, 20 ms at 16 kHz, become 640 bytes.
        var bytes = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm.ToArray(), 0, bytes, 0, bytes.Length);
        // Not awaited, so the audio callback never waits on the network.
        _ = SendAudioQuietly(socket, bytes);
    }

    private static async Task SendAudioQuietly(IGatewayWordsSocket socket, byte[] bytes)
    {
        try { await socket.SendBinaryAsync(bytes, default); }
        catch (Exception) { /* best effort */ }
    }

    public async Task<string> FinishAsync(CancellationToken ct = default)
    {
        // Cleared first so FeedPcm stops sending while the commit is in flight.
        _active = false;
        var socket = _socket;
        if (socket is not null)
        {
            // Taken out before any await, so a Cancel or a second Finish meanwhile cannot dispose
            // it twice.
            _socket = null;
            try
            {
                try
                {
                    // The commit goes before the close so the server can settle the cut in flight.
                    // Finals that arrive before the unsubscribe still merge in.
                    await socket.SendTextAsync(GatewayWordsWire.CommitFrame(), ct);
                    await socket.CloseAsync(ct);
                }
                catch (Exception) { /* best effort */ }
            }
            finally
            {
                // Runs even when the commit or close fails, so the handler never outlives the
                // socket.
                socket.FrameReceived -= OnFrame;
                await socket.DisposeAsync();
            }
        }
        // Built after unsubscribing, so no further frame can change the result.
        return new LiveWordsText(_settled, _pending).Text;
    }

    public void Cancel()
    {
        _active = false;
        var socket = _socket;
        if (socket is not null)
        {
            _socket = null;
            // Unsubscribed before the unawaited dispose, so nothing from it reaches the cleared
            // words.
            socket.FrameReceived -= OnFrame;
            _ = socket.DisposeAsync();
        }
        _settled = "";
        _pending = "";
    }

    private void OnFrame(GatewayWordsFrame frame)
    {
        switch (frame)
        {
            case GatewayWordsFrame.Partial p:
                // A partial replaces the pending words outright and never merges.
                _pending = p.Text;
                Changed?.Invoke(new LiveWordsText(_settled, _pending));
                break;
            case GatewayWordsFrame.Final f:
                _settled = GatewayWordsWire.Merge(_settled, f.Text);
                // The final absorbs the cut in flight, so the pending words go. Ready, Error and
                // Closed leave the words untouched.
                _pending = "";
                Changed?.Invoke(new LiveWordsText(_settled, _pending));
                break;
        }
    }
}
