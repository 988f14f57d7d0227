namespace Taltedex.Core.Voice;

/// <summary>
/// The voice presets each agent offers, as data the settings panel and voice UI read
/// rather than hard-coded lists.
/// <para>
/// These are the assistant voices offered for the GPT and Grok realtime sessions. This
/// lives apart from TalkBotVoice, which is each bot's fixed custom voice.
/// </para>
/// </summary>
public static class LiveVoices
{
    /// <summary>
    /// GPT voice ids are lowercase while Grok's are capitalized; Find compares ids ignoring case,
    /// so a stored id resolves whichever casing it was saved with.
    /// </summary>
    public static readonly IReadOnlyList<LiveVoice> Gpt =
    [
        new("alloy", "Alloy", "Balanced and clear", TalkEngine.GptLive),
        new("ash", "Ash", "Warm and steady", TalkEngine.GptLive),
        new("ballad", "Ballad", "Expressive and smooth", TalkEngine.GptLive),
        new("coral", "Coral", "Friendly and crisp", TalkEngine.GptLive),
        new("echo", "Echo", "Calm and resonant", TalkEngine.GptLive),
        new("sage", "Sage", "Composed and direct", TalkEngine.GptLive),
        new("shimmer", "Shimmer", "Bright and light", TalkEngine.GptLive),
        new("verse", "Verse", "Natural and upbeat", TalkEngine.GptLive),
    ];

    public static readonly IReadOnlyList<LiveVoice> Grok =
    [
        new("Ara", "Ara", "Warm and conversational", TalkEngine.GrokLive),
        new("Rex", "Rex", "Confident and clear", TalkEngine.GrokLive),
        new("Sal", "Sal", "Smooth and balanced", TalkEngine.GrokLive),
        new("Eve", "Eve", "Energetic and bright", TalkEngine.GrokLive),
        new("Leo", "Leo", "Steady and authoritative", TalkEngine.GrokLive),
    ];

    /// <summary>
    /// The preset set an official agent offers. Empty for every other engine, which has
    /// no fixed narrator voice to choose from.
    /// </summary>
    public static IReadOnlyList<LiveVoice> For(TalkEngine engine) => engine switch
    {
        TalkEngine.GptLive => Gpt,
        TalkEngine.GrokLive => Grok,
        _ => [],
    };

    /// <summary>The default voice for each service.</summary>
    public const string DefaultGptVoice = "alloy";
    /// <summary>
    /// Both defaults match an Id in their preset list, so Find returns a preset for them.
    /// </summary>
    public const string DefaultGrokVoice = "Ara";

    /// <summary>Look a preset up by the wire id a caller stored.</summary>
    public static LiveVoice? Find(TalkEngine engine, string? id)
    {
        // A null, empty or whitespace id returns null without searching. An engine other than
        // GptLive or GrokLive also yields null, because For gives it an empty list.
        return string.IsNullOrWhiteSpace(id)
            ? null
            : For(engine).FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
