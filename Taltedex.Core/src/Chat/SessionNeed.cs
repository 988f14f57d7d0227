namespace Taltedex.Core.Chat;

/// <summary>
/// What a session call needs when the chat has no gateway runtime yet: nothing (Optional, the
/// call goes without a session_id), a runtime or a refusal (Required), or a resume first
/// (ResumeFirst).
/// </summary>
public enum SessionNeed
{
    Optional,
    Required,
    ResumeFirst
}
