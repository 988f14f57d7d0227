/*
 * Defines a closed set of immutable input messages, each a nested sealed record carrying only its
 * own fields, so a consumer can match on the record type.
 */
namespace Taltedex.Core.Voice;

public abstract record MemoInput {
    /// <summary>
    /// The private constructor means only records nested here can derive, which keeps the set of
    /// cases fixed.
    /// </summary>
    private MemoInput() { }

    public sealed record Down(double At, double Width) : MemoInput;
    public sealed record A11yOpen(double At) : MemoInput;
    public sealed record Move(double DX, double DY) : MemoInput;
    public sealed record Up(double At) : MemoInput;
    public sealed record PointerCancel : MemoInput;
    public sealed record Started(double At) : MemoInput;
    /// <summary>
    /// Granted and Message stay null unless the caller supplies them.
    /// </summary>
    public sealed record BeginFailed(string Code, bool? Granted = null, string? Message = null) : MemoInput;
    public sealed record Tick(double Seconds) : MemoInput;
    public sealed record Stop : MemoInput;
    public sealed record Send : MemoInput;
    public sealed record Delete : MemoInput;
    public sealed record DeleteConfirmed : MemoInput;
    public sealed record DeleteKept : MemoInput;
    public sealed record Limit(double Seconds) : MemoInput;
    public sealed record NativeStopped : MemoInput;
    public sealed record Leave : MemoInput;
    /// <summary>
    /// Seconds stays null when omitted.
    /// </summary>
    public sealed record Ended(MemoEndAction Action, double? Seconds = null) : MemoInput;
    public sealed record Reset : MemoInput;
}
