/*
 * Builds the text sent for a memo: a MEDIA:"path" directive, a blank line, and a "Voice memo
 * transcript: " line, joined with the user's trimmed typed text. It also picks the speech line
 * shown in a sent bubble. Off and Failed references use VoiceMemo's markers, so VoiceMemo.Parse
 * reads them back as those transcript kinds.
 */
using System.Linq;

namespace Taltedex.Core.Voice;

// Memo reference and prompt text. Status markers mirror VoiceMemo.
public static class MemoText
{
    private const string TranscriptPrefix = "Voice memo transcript: ";

    public static string Reference(string path, MemoSaid said)
    {
        // Text that is only whitespace or newlines falls back to NoSpeech. For example, "  \n"
        // gives "(No speech detected)".
        var line = said.Kind switch
        {
            MemoSaidKind.Text => VoiceMemo.TrimWhitespaceAndNewlines(said.Text) is { Length: > 0 } words
                ? words
                : VoiceMemo.NoSpeech,
            MemoSaidKind.Empty => VoiceMemo.NoSpeech,
            MemoSaidKind.Off => VoiceMemo.OffMarker,
            _ => VoiceMemo.FailedMarker,
        };
        // Parse skips the blank line between the directive and the transcript line, then reads the
        // transcript line.
        return $"MEDIA:\"{path}\"\n\n{TranscriptPrefix}{line}";
    }

    public static string Prompt(string reference, string typed)
    {
        // Empty parts are dropped. For example, typed "  " trims to "", and the result is the
        // reference alone.
        var parts = new[] { reference, VoiceMemo.TrimWhitespaceAndNewlines(typed) }
            .Where(s => s.Length > 0);
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Sends the directive with no transcript line, which VoiceMemo.Parse reads as Pending.
    /// </summary>
    public static string Optimistic(string localPath, string typed)
        => Prompt($"MEDIA:\"{localPath}\"", typed);

    public static string? GatewayMemoPath(string path)
    {
        return VoiceMemo.IsMemoPath(path) ? path : null;
    }

    /// <summary>
    /// Only the Off and Failed markers count as missing. A NoSpeech reference does not.
    /// </summary>
    public static bool TranscriptMissing(string reference)
        => reference.EndsWith($"{TranscriptPrefix}{VoiceMemo.OffMarker}", System.StringComparison.Ordinal)
            || reference.EndsWith($"{TranscriptPrefix}{VoiceMemo.FailedMarker}", System.StringComparison.Ordinal);

    /// <summary>
    /// The sent bubble's speech line, exactly <see cref="VoiceMemo.TranscriptText"/>'s words:
    /// pending keeps its own wording and a failed/off record reads identically post-send.
    /// </summary>
    public static string BubbleWords(VoiceMemo memo, bool pending, bool failed) => memo.Transcript.Kind switch
    {
        MemoTranscriptKind.Text => memo.Transcript.Text,
        MemoTranscriptKind.Off => "No transcript: speech-to-text is off on your gateway.",
        MemoTranscriptKind.Failed => "No transcript",
        _ => failed
            ? "Transcription unavailable. Check the memo’s delivery status."
            : pending ? "Transcribing…" : "No transcript",
    };
}
