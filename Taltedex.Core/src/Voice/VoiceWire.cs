using System.Net.WebSockets;
using Taltedex.Core.Net;

namespace Taltedex.Core.Voice;

/// <summary>
/// Wire helpers for the gateway's voice routes: socket URLs, data URLs, speech stream frames and live sessions.
/// </summary>
public static class VoiceWire
{
    public static readonly TimeSpan PhoneVoiceAfter = TimeSpan.FromSeconds(20);

    /// <summary>How long a transcription request may take.</summary>
    public static readonly TimeSpan TranscribeTimeout = TimeSpan.FromSeconds(120);

    /// <summary>How long a speech request may take.</summary>
    public static readonly TimeSpan SpeakTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Audio MIME types accepted for playback. Anything else is not treated as playable audio.
    /// </summary>
    public static readonly IReadOnlySet<string> PlayableMimes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "audio/mpeg", "audio/mp3", "audio/wav", "audio/x-wav", "audio/wave", "audio/mp4", "audio/x-m4a", "audio/aac",
        "audio/ogg", "audio/opus", "audio/flac", "audio/pcm",
    };

    /// <summary>
    /// Compares only the media type, case-insensitively; a blank or null string is never playable.
    /// </summary>
    public static bool IsPlayableMime(string mime)
    {
        if (string.IsNullOrWhiteSpace(mime)) return false;
        // Drops parameters, so "audio/ogg; codecs=opus" is checked as "audio/ogg".
        string bare = mime.Split(';', 2)[0].Trim();
        return PlayableMimes.Contains(bare);
    }

    /// <summary>scheme = https → "wss" else "ws"; +ticket & optional profile.</summary>
    public static Uri SocketUrl(GatewayAddress address, string path, string ticket, string? profile = null)
    {
        var query = new List<KeyValuePair<string, string>>();
        // The profile goes before the ticket in the query; a blank profile is left out entirely.
        if (!string.IsNullOrWhiteSpace(profile)) query.Add(new KeyValuePair<string, string>("profile", profile));
        query.Add(new KeyValuePair<string, string>("ticket", ticket));
        var http = address.Endpoint(path, query);
        // Only an https endpoint becomes wss; every other scheme becomes ws.
        var builder = new UriBuilder(http) { Scheme = http.Scheme == "https" ? "wss" : "ws" };
        // Clear the port only when it's the http URL's default port.
        if (http.IsDefaultPort) builder.Port = -1;
        return builder.Uri;
    }

    /// <summary>
    /// Decodes <c>data:&lt;mime&gt;;base64,&lt;b64&gt;</c> into bytes + MIME, or null on anything else.
    /// </summary>
    public static (byte[] Bytes, string Mime)? DecodeDataUrl(string? dataUrl)
    {
        // Anything not starting with "data:" in any case is rejected, as are null and blank input.
        if (string.IsNullOrWhiteSpace(dataUrl) || !dataUrl.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        int comma = dataUrl.IndexOf(',');
        if (comma < 0) return null;
        // Index 5 skips "data:"; the header runs up to the first comma, e.g. "audio/wav;base64".
        string header = dataUrl[5..comma];
        string payload = dataUrl[(comma + 1)..];
        int semi = header.IndexOf(';');
        string mime = (semi >= 0 ? header[..semi] : header).Trim();
        // A header with no type, as in "data:;base64,...", falls back to audio/mpeg.
        if (mime.Length == 0) mime = "audio/mpeg";
        // Only base64 payloads are decoded; any other data URL yields null.
        if (!header.Contains("base64", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            byte[] bytes = Convert.FromBase64String(payload);
            // An empty decoded payload yields null, so callers never get zero-length audio;
            // malformed base64 also yields null instead of throwing.
            return bytes.Length == 0 ? null : (bytes, mime);
        }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// One speak-stream WebSocket text frame → <see cref="SpeakStreamEvent"/> (audio/chunk/done/error), or null.
    /// </summary>
    public static SpeakStreamEvent? ParseSpeakStreamFrame(string json)
    {
        System.Text.Json.Nodes.JsonNode? node = J.Parse(json);
        if (node == null) return null;
        // A frame without a type maps to "" and so to the default null; unknown types are dropped
        // the same way.
        string type = J.Str(node, "type") ?? "";
        switch (type)
        {
            case "audio":
            case "chunk":
            {
                // "data" wins over "audio" when both are present; a missing or blank value drops
                // the frame.
                string? b64 = J.Str(node, "data") ?? J.Str(node, "audio");
                if (string.IsNullOrWhiteSpace(b64)) return null;
                try
                {
                    byte[] bytes = Convert.FromBase64String(b64);
                    string mime = J.Str(node, "mime_type") ?? J.Str(node, "mime") ?? "audio/mpeg";
                    // Zero-length chunks are dropped, and bad base64 returns null rather than
                    // throwing.
                    return bytes.Length == 0 ? null : new SpeakStreamEvent.Audio(bytes, mime);
                }
                catch (FormatException) { return null; }
            }
            case "done":
            case "complete":
                return new SpeakStreamEvent.Done();
            case "error":
                return new SpeakStreamEvent.Error(J.Str(node, "message") ?? J.Str(node, "detail") ?? "Speech stream failed.");
            default:
                return null;
        }
    }

    /// <summary>live/session JSON → <see cref="VoiceLease"/>.</summary>
    public static VoiceLease? ParseLease(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node == null) return null;
        // client_secret may be a plain string or an object with a value; only when neither gives
        // text are token and then ephemeral_key tried.
        string? token = J.Text(node, "client_secret") is { } cs ? cs
            : (J.Get(node, "client_secret") is { } cso ? J.Text(cso, "value") : null)
              ?? J.Text(node, "token") ?? J.Text(node, "ephemeral_key");
        // No token means no lease, whatever else the payload carries.
        if (string.IsNullOrWhiteSpace(token)) return null;
        Uri? wsUrl = null;
        string? raw = J.Text(node, "ws_url") ?? J.Text(node, "url") ?? J.Text(node, "endpoint");
        // A relative or malformed URL leaves the socket URL null instead of failing the whole
        // parse.
        if (raw != null && Uri.TryCreate(raw, UriKind.Absolute, out var ws)) wsUrl = ws;
        string? model = J.Text(node, "model");
        string? voice = J.Text(node, "voice");
        // Top-level `expires_at`, else client_secret.expires_at
        DateTimeOffset? expires = J.UnixTime(node, "expires_at");
        if (expires == null && J.Get(node, "client_secret") is { } cso2) expires = J.UnixTime(cso2, "expires_at");
        // The token is known to be non-blank past the check above.
        return new VoiceLease(token!, wsUrl, model, voice, expires);
    }
}
