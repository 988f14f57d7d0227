// Stand-in for the gateway server's audio routes: transcription and speech. There is no speech engine here:
// a transcript reports what it was sent (the audio's length and format; a silent WAV has no words), and
// speech is a short generated tone as a WAV whose length follows the text.
using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>How long the spoken tone lasts per character of text.</summary>
    const double SpeechPerChar = 0.05;

    void MapVoice(WebApplication app)
    {
        // {data_url, mime_type}: the words are a report of the audio itself.
        app.MapPost("/api/audio/transcribe", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var url = Str(body, "data_url") ?? "";
            var comma = url.IndexOf(',');
            byte[] audio;
            try { audio = url.StartsWith("data:") && comma > 0 ? Convert.FromBase64String(url[(comma + 1)..]) : []; }
            catch (FormatException) { audio = []; }
            if (audio.Length == 0) return Json(new JsonObject { ["ok"] = false, ["detail"] = "No audio in the request." });
            var mime = Str(body, "mime_type") ?? url[5..url.IndexOfAny([';', ','])];
            return Json(new JsonObject { ["ok"] = true, ["transcript"] = Transcript(audio, mime) });
        });
        // {text, voice?}: a 16 kHz mono tone, its pitch picked by the voice's name.
        app.MapPost("/api/audio/speak", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var text = Str(body, "text")?.Trim() ?? "";
            if (text.Length == 0) return Detail(400, "Nothing to say.");
            var pitch = 220 + (Str(body, "voice") ?? "").Sum(c => c) % 220;
            return Results.Bytes(Wav(Math.Max(0.2, text.Length * SpeechPerChar), pitch), "audio/wav");
        });
    }

    /// <summary>"Voice memo of 1.5 seconds (audio/wav, 16000 Hz, 1 channel, 48044 bytes)"; "" for silent PCM.</summary>
    static string Transcript(byte[] audio, string mime)
    {
        if (audio.Length < 44 || audio[0] != 'R' || audio[1] != 'I' || audio[8] != 'W')
            return $"Voice memo of {audio.Length} bytes ({mime})";
        int channels = BinaryPrimitives.ReadInt16LittleEndian(audio.AsSpan(22)), rate = BinaryPrimitives.ReadInt32LittleEndian(audio.AsSpan(24));
        int bytesPerSecond = BinaryPrimitives.ReadInt32LittleEndian(audio.AsSpan(28));
        if (audio.Skip(44).All(b => b == 0)) return "";
        var seconds = (audio.Length - 44) / (double)Math.Max(1, bytesPerSecond);
        return $"Voice memo of {seconds:0.0} seconds ({mime}, {rate} Hz, {channels} channel{(channels == 1 ? "" : "s")}, {audio.Length} bytes)";
    }

    /// <summary>A 16-bit 16 kHz mono WAV of a sine tone.</summary>
    static byte[] Wav(double seconds, int hz)
    {
        const int rate = 16000;
        var samples = (int)(seconds * rate);
        var wav = new byte[44 + samples * 2];
        var s = wav.AsSpan();
        "RIFF"u8.CopyTo(s); BinaryPrimitives.WriteInt32LittleEndian(s[4..], wav.Length - 8); "WAVEfmt "u8.CopyTo(s[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[16..], 16); BinaryPrimitives.WriteInt16LittleEndian(s[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(s[22..], 1); BinaryPrimitives.WriteInt32LittleEndian(s[24..], rate);
        BinaryPrimitives.WriteInt32LittleEndian(s[28..], rate * 2); BinaryPrimitives.WriteInt16LittleEndian(s[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(s[34..], 16); "data"u8.CopyTo(s[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(s[40..], samples * 2);
        for (var i = 0; i < samples; i++)
            BinaryPrimitives.WriteInt16LittleEndian(s[(44 + i * 2)..], (short)(8000 * Math.Sin(2 * Math.PI * hz * i / rate)));
        return wav;
    }
}
