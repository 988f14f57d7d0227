using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Voice;

/// <summary>Talk memory over <see cref="IPreferences"/> strings, so the
/// parsing (and the defaults) are testable without a UI.</summary>
public static class TalkPrefs
{
    /// <summary>
    /// These strings are what gets stored. Renaming one loses the saved value, and readers fall
    /// back to their defaults.
    /// </summary>
    public const string IntroSeenKey = "hq.voice.introSeen";
    public const string EngineKey = "hq.voice.engine";
    public const string LiveVoiceKey = "hq.voice.liveVoice";
    public const string GrokVoiceKey = "hq.voice.grokVoice";
    public const string SpeakRepliesKey = "hq.voice.talkSpeakReplies";

    /// <summary>
    /// Only the exact string "true" counts as seen. Anything else, or nothing stored, reads as not
    /// seen.
    /// </summary>
    public static bool IntroSeen(IPreferences prefs) => prefs.Get(IntroSeenKey) == "true";
    public static void MarkIntroSeen(IPreferences prefs) => prefs.Set(IntroSeenKey, "true");

    /// <summary>
    /// Missing or unrecognised stored text reads as Classic.
    /// </summary>
    public static TalkEngine Engine(IPreferences prefs)
        => TalkEngineInfo.Parse(prefs.Get(EngineKey));

    /// <summary>
    /// Stores Key(), which Parse accepts, so the choice round-trips.
    /// </summary>
    public static void SetEngine(IPreferences prefs, TalkEngine engine)
        => prefs.Set(EngineKey, engine.Key());

    // ── Live-voice personality ───────────────────────────────────────────
    // One stored choice PER ENGINE — each provider has its own voices;
    // a shared key would let the two sets collide.

    /// <summary>True unless speaking replies was explicitly switched off.</summary>
    public static bool SpeakReplies(IPreferences prefs) => prefs.Get(SpeakRepliesKey) != "false";

    /// <summary>
    /// Off is written as "false", the one value SpeakReplies reads as off.
    /// </summary>
    public static void SetSpeakReplies(IPreferences prefs, bool on)
        => prefs.Set(SpeakRepliesKey, on ? "true" : "false");

    /// <summary>
    /// A missing or empty stored id falls back to the engine's default voice. Every engine except
    /// GrokLive, Classic included, uses LiveVoiceKey and "alloy".
    /// </summary>
    public static string LiveVoice(IPreferences prefs, TalkEngine engine)
        => engine == TalkEngine.GrokLive
            ? prefs.Get(GrokVoiceKey) is { Length: > 0 } g ? g : "Ara"
            : prefs.Get(LiveVoiceKey) is { Length: > 0 } v ? v : "alloy";

    public static void SetLiveVoice(IPreferences prefs, TalkEngine engine, string voiceId)
    {
        // Same split as LiveVoice: GrokLive writes its own key, and every other engine writes
        // LiveVoiceKey. An empty id is stored as given but reads back as the default.
        if (engine == TalkEngine.GrokLive) { prefs.Set(GrokVoiceKey, voiceId); return; }
        prefs.Set(LiveVoiceKey, voiceId);
    }
}

/// <summary>
/// A live-voice personality choice for the Talk window.
/// </summary>
/// <param name="Id">The realtime model's <c>voice</c> value.</param>
/// <param name="Name">The name the Voice picker shows.</param>
/// <param name="Description">What the Voice picker shows as a tooltip.</param>
/// <param name="Engine">Which live engine speaks this voice — OpenAI and
/// xAI voices are not interchangeable.</param>
public sealed record LiveVoice(
    string Id,
    string Name,
    string Description,
    TalkEngine Engine);
