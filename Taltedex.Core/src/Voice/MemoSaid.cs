/*
 * Holds the result of on-device transcription for a memo: the words, no speech, transcription
 * turned off, or failure, with shared instances for the three kinds that carry no text.
 */
namespace Taltedex.Core.Voice;

// On-device transcript for the memo reference line.
public enum MemoSaidKind { Text, Empty, Off, Failed }

public sealed record MemoSaid(MemoSaidKind Kind, string Text = "")
{
    public static readonly MemoSaid Empty = new(MemoSaidKind.Empty);
    public static readonly MemoSaid Off = new(MemoSaidKind.Off);
    public static readonly MemoSaid Failed = new(MemoSaidKind.Failed);

    public static MemoSaid Words(string text) => new(MemoSaidKind.Text, text);
}
