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

    /// <summary>The detail line of a full row: its preview when Preview is shown; null when
    /// there is nothing to say.</summary>
    public static string? DetailText(SessionSummary s, IReadOnlySet<SessionRowDetail> shown) =>
        shown.Contains(SessionRowDetail.Preview) && s.Preview.Trim().Length > 0 ? s.Preview.Trim() : null;

    /// <summary>What stands at the row's end, in the order the details are listed: the time,
    /// the tokens used and the cost, each only when shown and known.</summary>
    public static string? Trailing(SessionSummary s, IReadOnlySet<SessionRowDetail> shown, string stamp)
    {
        var parts = new List<string>();
        if (shown.Contains(SessionRowDetail.Time) && stamp.Length > 0) parts.Add(stamp);
        if (shown.Contains(SessionRowDetail.Tokens) && s.Tokens > 0)
            parts.Add(Taltedex.Core.Insights.UsageFormat.Compact(s.Tokens) + " tokens");
        if (shown.Contains(SessionRowDetail.Cost) && s.Cost > 0)
            parts.Add(s.Cost.ToString("$0.00", System.Globalization.CultureInfo.InvariantCulture));
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The "more" row's button: how many chats it opens, or Show Less once opened.</summary>
    public static string ShowMoreLabel(int more) => more <= 0 ? "Show Less" : $"Show {more} More";

    /// <summary>A chat row as a screen reader reads it: title, owner, status or detail, the
    /// trailing words, and the unread, pinned, archived and muted marks.</summary>
    public static string AccessibilityLabel(string title, SessionSummary s, string owner,
        IReadOnlySet<SessionRowDetail> shown, string stamp, bool muted)
    {
        var parts = new List<string> { title, owner };
        if ((StatusWords(s.Status, s.Step) ?? DetailText(s, shown)) is { } detail) parts.Add(detail);
        if (Trailing(s, shown, stamp) is { } trailing) parts.Add(trailing);
        if (s.Unread) parts.Add("unread");
        if (s.Pinned) parts.Add("pinned");
        if (s.Archived) parts.Add("archived");
        if (muted) parts.Add("muted");
        return string.Join(", ", parts.Where(p => p.Length > 0));
    }
}
