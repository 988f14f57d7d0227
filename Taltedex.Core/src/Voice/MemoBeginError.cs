namespace Taltedex.Core.Voice;

/// <summary>
/// Closed set of reasons a voice memo can be refused before a session
/// exists. Each case carries its small payload: a pending permission's
/// answer, a start failure's words —
/// nullability becomes “the payload isn’t there”, and branching is an
/// exhaustive switch with no default arm.
/// </summary>
/// <seealso cref="MemoInput.BeginFailed"/>
public abstract record MemoBeginError
{
    /// <summary>
    /// The constructor is private so the nested records below stay the set of cases. Code maps any
    /// case it does not name to "canceled", so a new case must get its own arm there, or it will
    /// report that code. Message and Granted likewise return null for any case they do not name. A
    /// new case therefore needs matching arms in all three, or Input will carry the wrong code with
    /// no message.
    /// </summary>
    private MemoBeginError()
    {
    }

    /// <summary>A session is already running.</summary>
    public sealed record Busy : MemoBeginError;

    /// <summary>The app is in the background.</summary>
    public sealed record Background : MemoBeginError;

    /// <summary>The microphone permission request is still pending.</summary>
    /// <param name="Answer">The value reported as <see cref="Granted"/>.</param>
    public sealed record PermissionPending(bool Answer) : MemoBeginError;

    /// <summary>The microphone permission has been refused.</summary>
    public sealed record PermissionDenied : MemoBeginError;

    /// <summary>The attachment size limit is too small for a voice
    /// memo.</summary>
    public sealed record TooSmall : MemoBeginError;

    /// <summary>The voice memo couldn't start;
    /// <paramref name="Words"/> names what went wrong.</summary>
    /// <param name="Words">What stopped it.</param>
    public sealed record StartFailed(string Words) : MemoBeginError;

    /// <summary>The memo was canceled before it started.</summary>
    public sealed record Canceled : MemoBeginError;

    /// <summary>The stable code: "busy" |
    /// "background" | "permission-pending" |
    /// "permission-denied" | "too-small" | "start-failed" |
    /// "canceled".</summary>
    public string Code => this switch
    {
        Busy => "busy",
        Background => "background",
        PermissionPending => "permission-pending",
        PermissionDenied => "permission-denied",
        TooSmall => "too-small",
        StartFailed => "start-failed",
        _ => "canceled",
    };

    /// <summary>The <see cref="PermissionPending"/> case’s
    /// answer; null for every other case.</summary>
    public bool? Granted => (this as PermissionPending)?.Answer;

    /// <summary>User-facing words for <see cref="TooSmall"/> and the
    /// <see cref="StartFailed"/> case’s words in user-facing form; null
    /// for every other case.</summary>
    public string? Message => this switch
    {
        TooSmall => "The attachment size limit is too small for a voice memo.",
        StartFailed startFailed => "Couldn’t start the voice memo: " + startFailed.Words + ".",
        _ => null,
    };

    /// <summary>Projects this case onto the input refusal the host
    /// renders.</summary>
    /// <returns>The case code, <see cref="Granted"/> and
    /// <see cref="Message"/>.</returns>
    public MemoInput.BeginFailed Input => new(Code, Granted, Message);
}
