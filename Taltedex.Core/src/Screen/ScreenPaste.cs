namespace Taltedex.Core.Screen;

/// <summary>
/// The viewer's paste. It is one of three things: nothing, the clipboard's contents as
/// messages, or text to be typed on the remote machine.
/// </summary>
public abstract record ScreenPaste
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so a paste is always one
    /// of these three.
    /// </summary>
    private ScreenPaste()
    {
    }

    /// <summary>Nothing to paste.</summary>
    public sealed record Empty : ScreenPaste;

    /// <summary>
    /// The clipboard's contents, as the messages that carry them. Two of these are equal when
    /// they hold the same number of messages and each message has the same bytes.
    /// </summary>
    public sealed record Clipboard(IReadOnlyList<byte[]> Messages) : ScreenPaste
    {
        /// <summary>
        /// This compares the messages' bytes one by one, where the record default would compare the
        /// list reference.
        /// </summary>
        public bool Equals(Clipboard? other) =>
            other is not null && Messages.Count == other.Messages.Count
            && Messages.Zip(other.Messages).All(pair => pair.First.AsSpan().SequenceEqual(pair.Second));

        /// <summary>
        /// The hash uses the count only. This matches Equals, because equal instances always hold
        /// the same number of messages.
        /// </summary>
        public override int GetHashCode() => Messages.Count;
    }

    /// <summary>Text to be typed.</summary>
    public sealed record Typed(string Text) : ScreenPaste;
}
