namespace Taltedex.Core.Coding;

/// <summary>
/// One group of sessions in the Coding pipeline — either one a pipeline stage collected, or a
/// catch-all section. Pure data; a view renders these as its section headers.
/// </summary>
/// <param name="Id">
/// A stable identifier for the section, suitable for tracking collapse state.
/// </param>
/// <param name="Title">The header text to render for the section.</param>
/// <param name="Stage">
/// The stage this section collects sessions for, or null for the catch-all section of sessions no
/// stage claimed.
/// </param>
/// <param name="Rows">The sessions that belong in this section, in their sorted display order.</param>
/// <param name="CollapsedByDefault">
/// True when a view should open this section collapsed.
/// </param>
public sealed record CodingPipelineSection(
    string Id,
    string Title,
    CodingPipelineStage? Stage,
    IReadOnlyList<CodingSessionRow> Rows,
    bool CollapsedByDefault = false);
