namespace Taltedex.Core.Capabilities;

/// <summary>
/// One row of the issue ledger.
///
/// <para>
/// The stamps are deliberately separate fields rather than one timestamp: <see cref="SeenAt"/> is a
/// human reading (it leads the sentence the person sees), <see cref="LastSeen"/> is the machine's
/// reading (it gates resolving).</para>
/// </summary>
public sealed record ServerIssue(
    string Profile,
    string Name,
    IssueKind Kind,
    DateTimeOffset SeenAt,
    DateTimeOffset? ConfirmedAt = null)
{
    /// <summary>When resolution is judged: the later of the two readings, so a manual Recheck
    /// confirms the same way a scheduled poll does.</summary>
    public DateTimeOffset LastSeen =>
        ConfirmedAt is { } c && c > SeenAt ? c : SeenAt;

    /// <summary>The same entry, confirmed at <paramref name="time"/> once at least
    /// <see cref="ServerIssues.ConfirmStep"/> has passed since it was last seen.</summary>
    public ServerIssue Confirmed(DateTimeOffset time) =>
        time - LastSeen >= ServerIssues.ConfirmStep ? this with { ConfirmedAt = time } : this;
}
