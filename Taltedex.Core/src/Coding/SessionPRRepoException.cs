namespace Taltedex.Core.Coding;

/// <summary>
/// Failure while cloning, resolving or editing repo routing.
/// </summary>
public sealed class SessionPRRepoException : Exception
{
    public SessionPRRepoException(SessionPRRepoErrorKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    /// <summary>
    /// Lets callers branch on the failure without parsing the message.
    /// </summary>
    public SessionPRRepoErrorKind Kind { get; }
}
