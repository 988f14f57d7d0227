using System.Text.Json.Nodes;

namespace Taltedex.Core.Voice;

/// <summary>
/// What the workspace configuration <i>offers</i> Talk, read from its
/// <c>stt</c>, <c>tts</c> and <c>voice</c> sections.
///
/// The STT and TTS halves stay on unless their <c>enabled</c> key is
/// explicitly false; the live engines stay off unless one of their switches
/// is explicitly true.
/// </summary>
public sealed record TalkConfig(
    bool SttEnabled,
    bool TtsEnabled,
    bool LiveOffered,
    bool GrokOffered,
    string? VoiceName = null,
    string? Provider = null,
    bool AutoSpeak = true,
    string? Language = null)
{
    /// <summary>
    /// Both halves on and the live engines off — the value the parser
    /// returns when there is no config at all.
    /// </summary>
    public static readonly TalkConfig Default = new(true, true, false, false);

    /// <summary>
    /// Comparing with != false keeps a setting on for any result except false. Comparing with ==
    /// true keeps a live engine off for any result except true.
    /// </summary>
    public static TalkConfig Parse(JsonNode? config)
    {
        // No config at all returns the shared Default instance.
        if (config is null) return Default;
        var stt = J.Get(config, "stt");
        var tts = J.Get(config, "tts");
        var voice = J.Get(config, "voice");
        // For voice name, provider and language, the stt or tts section wins and the voice block
        // only fills gaps. AutoSpeak stays on unless explicitly false.
        return new TalkConfig(
            SttEnabled: J.Bool(stt, "enabled") != false,
            TtsEnabled: J.Bool(tts, "enabled") != false,
            // The voice block, `live_voice` or `realtime` may switch it on —
            // any one of them is enough.
            LiveOffered: J.Bool(voice, "live_enabled") == true
                || J.Bool(J.Get(config, "live_voice"), "enabled") == true
                || J.Bool(J.Get(config, "realtime"), "enabled") == true,
            GrokOffered: J.Bool(voice, "grok_live_enabled") == true
                || J.Bool(J.Get(config, "grok_live"), "enabled") == true,
            // The TTS voice, from the tts section first, then the voice block.
            VoiceName: J.Text(tts, "voice") ?? J.Text(voice, "voice"),
            Provider: J.Text(tts, "provider") ?? J.Text(voice, "provider"),
            AutoSpeak: J.Bool(voice, "auto_speak") != false,
            Language: J.Text(stt, "language") ?? J.Text(voice, "language"));
    }
}
