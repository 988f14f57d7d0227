namespace Taltedex.Core.Voice;

/// <summary>
/// Label, persistence key and parsing for the engine that drives Talk.
/// "Live" is one connection that listens AND speaks on its own, so it
/// replaces both halves of the classic engine rather than adding a third.
/// Two live engines exist: <see cref="TalkEngine.GptLive"/> (OpenAI) and
/// <see cref="TalkEngine.GrokLive"/> (xAI).
/// </summary>
public static class TalkEngineInfo
{
    /// <summary>
    /// The fallback arm covers Classic and any value not listed above.
    /// </summary>
    public static string Label(this TalkEngine engine) => engine switch
    {
        // "GPT", not "OpenAI": the name has to say what is actually speaking.
        TalkEngine.GptLive => "GPT Live",
        TalkEngine.GrokLive => "Grok Live",
        _ => "Standard Voice",
    };

    /// <summary>Persistence key for the engine choice (Preferences).</summary>
    public static string Key(this TalkEngine engine) => engine switch
    {
        TalkEngine.GptLive => "gpt-live",
        TalkEngine.GrokLive => "grok-live",
        _ => "classic",
    };

    /// <summary>
    /// Trimmed and lower-cased before matching, so " GPT-Live " parses. Unknown, empty or null
    /// input gives Classic, which is also how a missing stored choice reads back.
    /// </summary>
    public static TalkEngine Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "gpt-live" or "gpt_live" or "openai-live" or "live" => TalkEngine.GptLive,
        "xai-live" or "grok-live" or "grok_live" => TalkEngine.GrokLive,
        _ => TalkEngine.Classic,
    };

    /// <summary>True for the WebSocket realtime engines (GPT and Grok).</summary>
    public static bool IsLive(this TalkEngine engine)
        => engine is TalkEngine.GptLive or TalkEngine.GrokLive;
}
