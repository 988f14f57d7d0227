namespace Taltedex.Core.Voice;

/// <summary>
/// Side effects requested by the memo state machine; the host performs them.
/// A state transition returns the effects it needs this way instead of
/// performing them inline.
/// </summary>
public abstract record MemoEffect
{
    /// <summary>
    /// Private so only the nested records below can derive from it; the set of effects stays
    /// closed, and a host's switch over them can list every case.
    /// </summary>
    private MemoEffect()
    {
    }

    /// <summary>Start recording.</summary>
    public sealed record Begin : MemoEffect;

    /// <summary>
    /// The memo screen dismissed while a memo is still in flight, with the
    /// chosen <see cref="MemoEndAction"/>.
    /// </summary>
    public sealed record End(MemoEndAction Action) : MemoEffect;

    /// <summary>An accepted review was sent to chat — close the memo screen.</summary>
    public sealed record SendReviewed : MemoEffect;

    /// <summary>A rejected review was discarded — close the memo screen.</summary>
    public sealed record DiscardReviewed : MemoEffect;

    /// <summary>
    /// An accepted draft was sent to the prompt field — fill the chat box rather
    /// than post the cleaned text as its own message.
    /// </summary>
    public sealed record DraftReviewed : MemoEffect;

    /// <summary>Ask before deleting an in-flight memo.</summary>
    public sealed record ConfirmDelete(double Seconds, bool Recording) : MemoEffect;

    /// <summary>Fire a transient help tip.</summary>
    public sealed record Tip(MemoTip Value) : MemoEffect;

    /// <summary>
    /// Message may be left null, so the host has to handle a failure that carries only its code.
    /// </summary>
    public sealed record Failed(string Code, string? Message = null) : MemoEffect;
    public sealed record Haptic(MemoHaptic Value) : MemoEffect;

    public sealed record FocusStatus : MemoEffect;
}
