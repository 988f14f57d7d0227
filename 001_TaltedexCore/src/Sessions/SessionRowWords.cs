namespace Taltedex.Core.Sessions;

/// <summary>The words a chat row's second line shows for its status.</summary>
public static class SessionRowWords
{
    /// <summary>
    /// What a chat row says of its status, as painted (an ongoing state ends in an ellipsis): the
    /// step under way while it works, else "Working…". Null for a status the row says nothing
    /// about, which then shows its preview.
    /// </summary>
    public static string? StatusWords(SessionStatus status, string? step) => status switch
    {
        SessionStatus.Working => string.IsNullOrWhiteSpace(step) ? "Working…" : step,
        SessionStatus.Sending => "Sending…",
        SessionStatus.NeedsInput => "Needs Input",
        SessionStatus.Approval => "Needs Approval",
        SessionStatus.NeedsAttention => "Needs Attention",
        SessionStatus.WaitingToRespond => "Waiting to Respond…",
        _ => null,
    };
}
