/*
 * Turns voice requests into calls on the injected transfer interface and turns the replies into
 * typed results. Each public method builds an optional profile query, sends JSON or a plain GET,
 * decodes the UTF-8 reply and hands it to a parser or to local checks. The only state is the
 * transfer object set at construction. Failures found in a reply are raised as GatewayException
 * with a code or status that VoicePlainWords.Plain can classify, and speech replies may arrive as
 * raw audio or as JSON wrapping it.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Voice;

/// <summary>Voice operations over the gateway's HTTP API: transcribe, speak, live sessions.</summary>
public sealed class VoiceGateway : IVoiceGateway
{
    /// <summary>
    /// Every request in this class goes through this one transfer object; the second constructor
    /// just takes it from the client.
    /// </summary>
    private readonly IMemoTransfers _transfers;

    public VoiceGateway(IMemoTransfers transfers) => _transfers = transfers;

    /// <summary>Bootstrap convenience — sugar over <see cref="IMemoTransfers"/>.</summary>
    public VoiceGateway(TaltedexClient client) : this(client.MemoGateway) { }

    /// <summary>
    /// A blank or whitespace profile gives an empty list, so no profile parameter is sent; each
    /// call builds a fresh list.
    /// </summary>
    private static List<KeyValuePair<string, string>> ProfileQuery(string? profile)
        => !string.IsNullOrWhiteSpace(profile) ? new() { new("profile", profile!) } : new();

    public async Task<TalkConfig> ConfigAsync(string? profile, CancellationToken ct = default)
    {
        // Config uses a fixed 10-second limit passed as a TimeSpan, while the POST routes below
        // pass seconds as a double.
        byte[] bytes = await _transfers.ConfigDataAsync(ProfileQuery(profile), TimeSpan.FromSeconds(10), ct);
        return TalkConfig.Parse(J.Parse(Encoding.UTF8.GetString(bytes)));
    }

    public async Task<string> TranscribeAsync(byte[] audio, string mime, string? profile, CancellationToken ct = default)
    {
        // An empty or blank MIME falls back to audio/wav, and the same value goes into both the
        // data URL prefix and the mime_type field, e.g. "data:audio/wav;base64,...".
        string safeMime = string.IsNullOrWhiteSpace(mime) ? "audio/wav" : mime;
        string dataUrl = "data:" + safeMime + ";base64," + Convert.ToBase64String(audio);
        var body = new JsonObject { ["data_url"] = dataUrl, ["mime_type"] = safeMime };
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(body);
        // The time limit is computed from the UTF-8 byte length of the whole data URL, not of the
        // raw audio.
        double timeout = MemoUploader.TranscribeTimeout(Encoding.UTF8.GetByteCount(dataUrl));
        byte[] data = await _transfers.TransferAsync("POST", "/api/audio/transcribe",
            ProfileQuery(profile), payload, "application/json", timeout, ct);
        var result = J.Parse(Encoding.UTF8.GetString(data));
        // A reply whose ok reads false is raised with status 422 and the raw reply as body, so
        // VoicePlainWords can reread its detail field later.
        if (result != null && J.Bool(result, "ok") == false)
        {
            string detail = J.Str(result, "detail") ?? J.Str(result, "error") ?? "The gateway could not transcribe the audio.";
            throw new GatewayException("http", detail, 422, Encoding.UTF8.GetString(data));
        }
        // transcript wins over text; when neither is present, or the reply did not parse, the
        // result is an empty string after trimming.
        string raw = (result != null ? J.Str(result, "transcript") : null) ?? (result != null ? J.Str(result, "text") : null) ?? "";
        return VoiceMemo.TrimWhitespaceAndNewlines(raw);
    }

    public async Task<SpeechClip> SpeakAsync(string text, string? voice, string? profile, CancellationToken ct = default)
    {
        var body = new JsonObject { ["text"] = text };
        // A blank voice leaves the key out entirely rather than sending an empty string.
        if (!string.IsNullOrWhiteSpace(voice)) body["voice"] = voice;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(body);
        byte[] data = await _transfers.TransferAsync("POST", "/api/audio/speak",
            ProfileQuery(profile), payload, "application/json", VoiceWire.SpeakTimeout.TotalSeconds, ct);
        if (data.Length == 0)
            throw new GatewayException("http", "The gateway returned empty audio.", 204);
        // A JSON object instead of raw audio
        if (data[0] == (byte)'{')
        {
            // JSON replies are checked in order: ok false raises status 500, which Plain maps to a
            // server error; then a data_url field is decoded; then a base64 audio field, with
            // mime_type defaulting to audio/mpeg.
            var error = J.Parse(Encoding.UTF8.GetString(data));
            if (error != null && J.Bool(error, "ok") == false)
                throw new GatewayException("http",
                    J.Str(error, "detail") ?? J.Str(error, "error") ?? "Couldn’t synthesize speech.", 500);
            if (VoiceWire.DecodeDataUrl(error != null ? J.Str(error, "data_url") : null) is var (b, m))
                return new SpeechClip(b, m, text);
            if (error != null && J.Str(error, "audio") is { Length: > 0 } b64)
                return new SpeechClip(Convert.FromBase64String(b64), J.Str(error, "mime_type") ?? "audio/mpeg", text);
        }
        // Raw audio, and JSON that matched none of the cases above, gets its MIME from the leading
        // bytes.
        string mime = DetectAudioMime(data);
        return new SpeechClip(data, mime, text);
    }

    public async Task<LiveVoiceStatus> LiveStatusAsync(string? profile, CancellationToken ct = default)
    {
        byte[] bytes = await _transfers.RestAsync("GET", "/api/voice/live/status", ProfileQuery(profile), null, ct);
        return LiveVoiceStatus.Parse(J.Parse(Encoding.UTF8.GetString(bytes)));
    }

    public async Task<VoiceLease> LiveSessionAsync(string? profile, string? voice, CancellationToken ct = default)
    {
        var body = new JsonObject();
        // With no voice, the body is the empty object {} rather than no body.
        if (!string.IsNullOrWhiteSpace(voice)) body["voice"] = voice;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(body);
        byte[] bytes = await _transfers.TransferAsync("POST", "/api/voice/live/session",
            ProfileQuery(profile), payload, "application/json", 30, ct);
        // A reply without a usable token becomes a "not-taltedex" error instead of a null lease.
        return VoiceWire.ParseLease(J.Parse(Encoding.UTF8.GetString(bytes)))
            ?? throw new GatewayException("not-taltedex", "The gateway didn’t return a live voice session.");
    }

    public async Task<GrokLiveStatus> GrokStatusAsync(string? profile, CancellationToken ct = default)
    {
        byte[] bytes = await _transfers.RestAsync("GET", "/api/voice/grok/status", ProfileQuery(profile), null, ct);
        return GrokLiveStatus.Parse(J.Parse(Encoding.UTF8.GetString(bytes)));
    }

    /// <summary>
    /// Mirrors LiveSessionAsync for the second live route with its own parser; a null parse result
    /// also becomes a not-taltedex error.
    /// </summary>
    public async Task<GrokLiveSession> GrokSessionAsync(string? profile, string? voice, CancellationToken ct = default)
    {
        var body = new JsonObject();
        if (!string.IsNullOrWhiteSpace(voice)) body["voice"] = voice;
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(body);
        byte[] bytes = await _transfers.TransferAsync("POST", "/api/voice/grok/session",
            ProfileQuery(profile), payload, "application/json", 30, ct);
        return GrokLiveSession.Parse(J.Parse(Encoding.UTF8.GetString(bytes)))
            ?? throw new GatewayException("not-taltedex", "The gateway didn’t return a Grok Live session.");
    }

    /// <summary>
    /// Checks fixed byte signatures at offset 0, then a four-byte marker at offset 4 for MP4-style
    /// containers; anything shorter or unmatched, including an empty array, is reported as
    /// audio/mpeg.
    /// </summary>
    internal static string DetectAudioMime(byte[] bytes)
    {
        // RIFF
        if (bytes.Length >= 4 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46) return "audio/wav";
        // OggS
        if (bytes.Length >= 4 && bytes[0] == 0x4F && bytes[1] == 0x67 && bytes[2] == 0x67 && bytes[3] == 0x53) return "audio/ogg";
        // fLaC
        if (bytes.Length >= 4 && bytes[0] == 0x66 && bytes[1] == 0x4C && bytes[2] == 0x61 && bytes[3] == 0x43) return "audio/flac";
        // ....ftyp
        if (bytes.Length >= 8 && bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70) return "audio/mp4";
        return "audio/mpeg";
    }
}
