/*
 * Builds the notices shown to users for voice problems, each with a kind, a title, a message, an
 * optional detail and an action. ActionTitle derives the button label from the action. Static
 * factories create fixed notices for common interruptions. FromFailure maps a VoiceFailure's kind
 * onto both a notice kind and an action, and takes the fatal flag as a separate argument.
 */
namespace Taltedex.Core.Voice;

public sealed record TalkNotice(
    TalkNoticeKind Kind,
    string Title,
    string Message,
    string? Detail = null,
    TalkNoticeAction Action = TalkNoticeAction.None,
    bool Fatal = false,
    // True when the notice's action restarts the conversation by itself, as after a failed start.
    bool AutoResume = false)
{
    /// <summary>
    /// None, and any action not listed, gives null, meaning no button label.
    /// </summary>
    public string? ActionTitle => Action switch
    {
        TalkNoticeAction.OpenSettings => PrivacySettingsWords.OpenTitle,
        TalkNoticeAction.Retry => "Try Again",
        TalkNoticeAction.Resume => "Resume",
        TalkNoticeAction.VoiceSettings => "Voice Settings…",
        TalkNoticeAction.SwitchToClassic => "Use Standard Voice",
        _ => null
    };

    /// <summary>
    /// False only when there is no detail and the action is OpenSettings. For example, MicDenied()
    /// gives false and Interrupted("x") gives true.
    /// </summary>
    public bool Copies => Detail != null || Action != TalkNoticeAction.OpenSettings;

    /// <summary>
    /// Fatal, and points to system settings; the message names the app.
    /// </summary>
    public static TalkNotice MicDenied() => new(
        TalkNoticeKind.MicDenied,
        "Microphone Access Is Off",
        $"Turn on Microphone for {MemoNotice.AppName} in Settings to start a voice conversation.",
        null,
        TalkNoticeAction.OpenSettings,
        Fatal: true);

    /// <summary>
    /// The pause notices here, Interrupted and RouteLost all offer Resume and are not fatal. No
    /// factory sets AutoResume.
    /// </summary>
    public static TalkNotice SilencePaused() => new(
        TalkNoticeKind.SilencePaused,
        "Voice Chat Paused",
        "Paused after a couple minutes of silence. Click Resume when you’re ready.",
        null,
        TalkNoticeAction.Resume);

    public static TalkNotice Interrupted(string? detail = null) => new(
        TalkNoticeKind.Interrupted,
        "Voice Chat Paused",
        "Another call or app took the microphone.",
        detail,
        TalkNoticeAction.Resume);

    public static TalkNotice RouteLost() => new(
        TalkNoticeKind.RouteLost,
        "Audio Device Disconnected",
        "Your headset or microphone disconnected.",
        null,
        TalkNoticeAction.Resume);

    /// <summary>
    /// Fatal, and sends the user to Voice Settings instead of system settings.
    /// </summary>
    public static TalkNotice SttOff() => new(
        TalkNoticeKind.SttOff,
        "Speech-to-Text Is Off",
        "Turn on Speech-to-Text in Voice Settings to talk out loud.",
        null,
        TalkNoticeAction.VoiceSettings,
        Fatal: true);

    /// <summary>
    /// Has no action, so ActionTitle is null and no button appears.
    /// </summary>
    public static TalkNotice LiveFallback(string? detail = null) => new(
        TalkNoticeKind.LiveFallback,
        "Switched to Standard Voice",
        "Live voice disconnected, so this conversation continued with standard voice.",
        detail,
        TalkNoticeAction.None);

    public static TalkNotice FromFailure(VoiceFailure failure, bool fatal = false)
    {
        // Settings actions take priority over Retryable. Other kinds get Retry only when
        // Retryable; for example, a retryable Timeout gets Retry.
        var action = failure.Kind switch
        {
            VoiceFailureKind.MicDenied => TalkNoticeAction.OpenSettings,
            VoiceFailureKind.TtsOff or VoiceFailureKind.SttOff => TalkNoticeAction.VoiceSettings,
            _ when failure.Retryable => TalkNoticeAction.Retry,
            _ => TalkNoticeAction.None
        };
        // Several failure kinds collapse: MicBusy and MicFailed both become MicFailed, Offline and
        // Timeout both become Offline, and unlisted kinds become Generic.
        var kind = failure.Kind switch
        {
            VoiceFailureKind.MicDenied => TalkNoticeKind.MicDenied,
            VoiceFailureKind.MicBusy or VoiceFailureKind.MicFailed => TalkNoticeKind.MicFailed,
            VoiceFailureKind.Offline or VoiceFailureKind.Timeout => TalkNoticeKind.Offline,
            VoiceFailureKind.SttOff => TalkNoticeKind.SttOff,
            VoiceFailureKind.TtsOff => TalkNoticeKind.TtsOff,
            VoiceFailureKind.SessionEnded => TalkNoticeKind.SessionEnded,
            _ => TalkNoticeKind.Generic
        };
        // Fatal comes from the argument, not from the failure.
        return new TalkNotice(kind, failure.Title, failure.Message, failure.Detail, action, fatal);
    }
}
