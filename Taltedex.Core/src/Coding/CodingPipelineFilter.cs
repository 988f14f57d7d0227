using Taltedex.Core.Sessions;

namespace Taltedex.Core.Coding;

/// <summary>
/// The display filter the Coding screen offers over its pipeline. By default drafts are visible,
/// merged and closed rows are hidden, and there is no bot, state, chip or search restriction.
/// </summary>
public sealed record CodingPipelineFilter
{
    /// <summary>True adds <see cref="CodingPipelineStage.Merged"/> rows back in.</summary>
    public bool ShowMerged { get; init; }

    /// <summary>True keeps <see cref="CodingPipelineStage.Drafting"/> rows in.</summary>
    public bool ShowDrafts { get; init; } = true;

    /// <summary>True adds <see cref="CodingPipelineStage.Closed"/> rows back in.</summary>
    public bool ShowClosed { get; init; }

    /// <summary>
    /// A bot name to restrict the list to, or null for every bot's sessions.
    /// </summary>
    public string? FilterByBot { get; init; }

    /// <summary>
    /// The exact <see cref="SessionPRState"/> to restrict to, or null for any state.
    /// </summary>
    public SessionPRState? SelectedPRState { get; init; }

    /// <summary>
    /// The status chip to restrict to, or null for any status.
    /// </summary>
    public SessionStatusChip? StatusChip { get; init; }

    /// <summary>
    /// The pipeline bucket to restrict to, or null for every bucket.
    /// </summary>
    public CodingPipelineBucket? SelectedBucket { get; init; }

    /// <summary>
    /// Free text to search the list with; empty for no search.
    /// </summary>
    public string SearchQuery { get; init; } = "";
}
