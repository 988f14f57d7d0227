/*
 * Records holding parsed Mermaid flowchart, sequence and pie diagram data; being records, they
 * compare by value.
 */
namespace Taltedex.Core.Transcripts;

#region Flowchart

public sealed record MermaidFlowNode(
    string Id,
    string Label,
    MermaidNodeShape Shape,
    string? Subgraph = null);

/// <summary>
/// Label may be null, and Directed records whether the edge is drawn with an arrow.
/// </summary>
public sealed record MermaidFlowEdge(
    string From,
    string To,
    string? Label,
    MermaidEdgeStyle Style,
    bool Directed);

public sealed record MermaidFlowSubgraph(string Id, string Title);

#endregion

#region Sequence

public sealed record MermaidSequenceMessage(
    string From,
    string To,
    string Text,
    bool Dashed,
    bool OpenArrow);

#endregion

#region Pie

public sealed record MermaidPieSlice(string Label, double Value);

#endregion
