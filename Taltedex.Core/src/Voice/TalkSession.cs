namespace Taltedex.Core.Voice;

/// <summary>One conversational turn for the transcript / memo.</summary>
public sealed record TalkTurn(string Role, string Text, System.DateTimeOffset At);

/// <summary>
/// A Talk conversation as the shell sees it: which window/profile, which engine the
/// current capability promoted, and when it started, with its configuration.
/// </summary>
public sealed record TalkSession(
    string Scope,
    string Profile,
    string BotName,
    TalkEngine Engine,
    System.DateTimeOffset StartedAt,
    TalkConfig Config);
