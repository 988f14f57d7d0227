using Taltedex.Core.Sessions;

namespace Taltedex.Core.Coding;

/// <summary>
/// One session's place in the Coding pipeline. A display type: every field is already resolved —
/// the live PR state folded down, the pipeline stage worked out, the sort moment picked — so a view
/// binds straight across and renders, with no logic of its own.
/// </summary>
/// <param name="Session">The underlying session, passed through untouched.</param>
/// <param name="PrStatus">The live PR state the pipeline was grouped against, folded down.</param>
/// <param name="Stage">Where in the pipeline the session currently sits.</param>
/// <param name="Verdict">The bot's review verdict, when there is one.</param>
/// <param name="Branch">
/// The live head branch, falling back to the persisted one when nothing live is known — or null
/// when neither exists.
/// </param>
/// <param name="SortMoment">The moment the row sorts by, in either direction, newest or oldest.</param>
public sealed record CodingSessionRow(
    SessionSummary Session,
    SessionPRStatus PrStatus,
    CodingPipelineStage Stage,
    PRVerdict Verdict,
    string? Branch,
    DateTimeOffset SortMoment)
{
    /// <summary>True when the session sits in the needs-attention stage.</summary>
    public bool NeedsAttention => Stage == CodingPipelineStage.NeedsAttention;

    /// <summary>True when the session sits in the ready-to-merge stage.</summary>
    public bool IsReadyToMerge => Stage == CodingPipelineStage.ReadyToMerge;

    /// <summary>True when the session is over and there is nothing left to act on.</summary>
    public bool IsFinished =>
        Stage is CodingPipelineStage.Merged or CodingPipelineStage.Closed;
}
