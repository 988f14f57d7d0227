namespace Taltedex.Core.Voice;

/// <summary>
/// An inline notice about a voice memo: its tone, words, optional details and button.
///
/// <para>This type holds the notice copy; the name of the privacy settings place comes from
/// <see cref="PrivacySettingsWords"/>.</para>
/// </summary>
public sealed record MemoNotice(
    MemoNoticeTone Tone,
    string Title,
    string Message,
    string? Detail = null,
    MemoNoticeAction? Action = null,
    bool Draft = false)
{
    /// <summary>
    /// Interpolated into Why and Failure, so changing it rewords those notices.
    /// </summary>
    public static string AppName => "IxdaZo";

    /// <summary>Whether the notice offers its text for copying: every notice but a Settings prompt
    /// without details.</summary>
    public bool Copies => Detail is not null || Action != MemoNoticeAction.OpenSettings;

    /// <summary>The button's words.</summary>
    public string? ActionTitle => Action switch
    {
        MemoNoticeAction.OpenSettings => PrivacySettingsWords.OpenTitle,
        MemoNoticeAction.Retry or MemoNoticeAction.RetryTalk or MemoNoticeAction.RetryDictation => "Try Again",
        MemoNoticeAction.VoiceSettings => "Voice Settings…",
        _ => null,
    };

    // ---- Why a recording stopped without a finger ---------------------------------

    public static string Why(MemoStopReason reason) => reason switch
    {
        MemoStopReason.Interrupted => "A call or Siri took the microphone.",
        MemoStopReason.Background => $"{AppName} left the screen.",
        MemoStopReason.RouteLost => "The headset or microphone disconnected.",
        MemoStopReason.Reset => "Windows reset its audio.",
        _ => "The recording stopped unexpectedly.",
    };

    // ---- The notices ---------------------------------------------------------------

    /// <summary>The send did not land, so the memo is waiting in the draft box.</summary>
    public static MemoNotice SavedAsDraft(string bot, string? detail = null) => new(
        MemoNoticeTone.Warning,
        "Memo Saved as a Draft",
        $"It didn’t send. It’s waiting in the message field of your chat with {bot}.",
        detail,
        Draft: true);

    /// <summary>Transcription failed; the memo arrived anyway, playing in the chat, though nothing
    /// but the memo reaches the bot.</summary>
    public static MemoNotice NoTranscript(string bot, string? detail) => new(
        MemoNoticeTone.Warning,
        "No Transcript for This Voice Memo",
        $"Transcription failed. The memo is still attached and plays in the chat; {bot} gets it without the text.",
        detail);

    /// <summary>A start failure. The permission case has the Settings button and the privacy copy.</summary>
    public static MemoNotice Failure(string code, string message) => code switch
    {
        "permission-denied" => new(
            MemoNoticeTone.Warning,
            "Microphone Access Is Off",
            $"Turn on Microphone for {AppName} in {PrivacySettingsWords.Place} to record voice memos.",
            Action: MemoNoticeAction.OpenSettings),
        "background" => new(
            MemoNoticeTone.Info,
            "Couldn’t Record",
            $"Voice memos record while {AppName} is on screen."),
        _ => new(MemoNoticeTone.Error,
            "Couldn’t Record",
            message ?? "The microphone didn’t start. Try again.",
            Action: MemoNoticeAction.Retry),
    };

    /// <summary>The memo reached the PC and still would not save. A refused microphone is none of
    /// this: that never opens a file.</summary>
    public static MemoNotice CouldNotSave(string reason) => new(
        MemoNoticeTone.Error,
        "Couldn’t Save the Memo",
        reason.Length == 0
            ? "The recording couldn’t be saved on this PC."
            : $"The recording couldn’t be saved: {reason}.");

    /// <summary>The microphone went away mid-recording and nothing was saved.</summary>
    public static MemoNotice StoppedUnsaved(MemoStopReason reason, double seconds, string error) => new(
        MemoNoticeTone.Error,
        "Couldn’t Save the Memo",
        Why(reason) +
        $" The {MemoPolicy.Total(seconds)} recording couldn’t be saved" +
        (error.Length == 0 ? " on this PC." : $": {error}."));

    /// <summary>The microphone went away mid-recording and the memo was kept as a draft.</summary>
    public static MemoNotice StoppedAsDraft(MemoStopReason reason, double seconds) => new(
        MemoNoticeTone.Info,
        "Recording Stopped",
        Why(reason) + $" Your {MemoPolicy.Total(seconds)} memo is waiting in the message field.");
}

/// <summary>
/// The presentation model an inline notice card binds to: one message, an optional button and a
/// copy control.
/// </summary>
public static class MemoNoticeCard
{
    // Identifiers of the card and its parts.
    public const string Id = "memo.notice";
    /// <summary>
    /// Each part's id extends Id with a dot and the part's name.
    /// </summary>
    public const string TitleId = "memo.notice.title";
    public const string MessageId = "memo.notice.message";
    public const string ActionId = "memo.notice.action";
    public const string CopyId = "memo.notice.copy";
    public const string CloseId = "memo.notice.close";

    // The copy control's words.
    public const string CopyTitle = "Copy Details";

    public const string CloseLabel = "Close";

    /// <summary>
    /// Both conditions must hold. A warning without detail shows no copy control, and a Settings
    /// prompt without detail never shows one.
    /// </summary>
    public static bool ShowsCopy(MemoNotice notice) =>
        notice.Copies && (notice.Detail is not null || notice.Tone == MemoNoticeTone.Error);

    /// <summary>What the copy control puts on the clipboard: the title, the sentence and whatever detail came with it.</summary>
    public static string CopyText(MemoNotice notice) => notice is null
        ? ""
        : string.Join("\n", new[] { notice.Title, notice.Message, notice.Detail }
            .Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>The symbol name each tone wears.</summary>
    public static string Glyph(MemoNoticeTone tone) => tone switch
    {
        MemoNoticeTone.Warning => "exclamationmark.triangle.fill",
        MemoNoticeTone.Error => "xmark.octagon.fill",
        _ => "info.circle.fill",
    };
}
