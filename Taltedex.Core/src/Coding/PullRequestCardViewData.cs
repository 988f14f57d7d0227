namespace Taltedex.Core.Coding;

/// <summary>The card's focus — the lead PR, or one of <see cref="SessionPRStatus.Items"/>.</summary>
public abstract record PullRequestCardFocus
{
    /// <summary>The lead PR.</summary>
    public sealed record Lead : PullRequestCardFocus;

    /// <summary>
    /// Index is a position in SessionPRStatus.Items; the lead PR is Lead, not an Item.
    /// </summary>
    public sealed record Item(int Index) : PullRequestCardFocus;
}

/// <summary>
/// One row of the card's action menu.
/// </summary>
public sealed record PullRequestActionItem(
    PullRequestQuickAction Kind,
    string Label,
    bool Primary = false,
    bool Destructive = false,
    string? ConfirmationTitle = null,
    string? ConfirmationMessage = null,
    string? BotPrompt = null);

/// <summary>
/// One row of the card's Checks section. A row with no runs is not drillable.
/// </summary>
public sealed record PullRequestChecksRow(
    string Summary,
    SessionPRCheckState State,
    IReadOnlyList<SessionPRCheckRun> Runs)
{
    /// <summary>
    /// Drill-in is offered only when at least one run exists.
    /// </summary>
    public bool CanDrillIn => Runs.Count > 0;
}
