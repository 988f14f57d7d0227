/*
 * Holds the transcript state read back from a memo reference: the words, speech-to-text off,
 * failed, or still pending, with shared instances for the kinds that carry no text.
 */
namespace Taltedex.Core.Voice;

public enum MemoTranscriptKind { Text, Off, Failed, Pending }

public sealed record MemoTranscript(MemoTranscriptKind Kind, string Text = "")
{
    public static readonly MemoTranscript Off = new(MemoTranscriptKind.Off);
    public static readonly MemoTranscript Failed = new(MemoTranscriptKind.Failed);
    public static readonly MemoTranscript Pending = new(MemoTranscriptKind.Pending);

    public static MemoTranscript Words(string text) => new(MemoTranscriptKind.Text, text);
}
