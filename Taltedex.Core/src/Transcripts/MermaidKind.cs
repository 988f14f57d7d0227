using System.Collections.Generic;

namespace Taltedex.Core.Transcripts;

/// <summary>The categories a fenced ```mermaid block can contain.</summary>
/// <remarks>Diagrams interpreted structurally are <see cref="Flowchart"/>, <see cref="Sequence"/>,
/// <see cref="State"/>, and <see cref="Pie"/>. Anything else falls back to <see cref="Generic"/>,
/// which keeps only the declared diagram type and the diagram's raw lines.</remarks>
public abstract record MermaidKind
{
    /// <summary>A flowchart: a set of shaped nodes joined by (possibly labelled) edges, possibly grouped into subgraphs.</summary>
    /// <param name="Direction">The <c>flowchart</c>/<c>graph</c> layout direction.</param>
    /// <param name="Nodes">Every node, keyed by id.</param>
    /// <param name="Edges">Every edge, in source order.</param>
    /// <param name="Subgraphs">Subgraph groupings, in source order.</param>
    public sealed record Flowchart(
        MermaidDirection Direction,
        IReadOnlyList<MermaidFlowNode> Nodes,
        IReadOnlyList<MermaidFlowEdge> Edges,
        IReadOnlyList<MermaidFlowSubgraph> Subgraphs) : MermaidKind;

    /// <summary>A sequence diagram: the participants (in first-mention order) and the messages between them.</summary>
    /// <param name="Participants">Participants in first-mention order.</param>
    /// <param name="Messages">Messages in source order.</param>
    public sealed record Sequence(
        IReadOnlyList<string> Participants,
        IReadOnlyList<MermaidSequenceMessage> Messages) : MermaidKind;

    /// <summary>A state diagram: the states (in first-mention order) and the transitions between them.</summary>
    /// <param name="Nodes">State nodes in first-mention order.</param>
    /// <param name="Edges">Transitions, in source order.</param>
    public sealed record State(
        IReadOnlyList<MermaidFlowNode> Nodes,
        IReadOnlyList<MermaidFlowEdge> Edges) : MermaidKind;

    /// <summary>A pie chart: the optional title, whether label values are shown, and the slices.</summary>
    /// <param name="Title">The chart title, or <see langword="null"/> if none was declared.</param>
    /// <param name="ShowData">Whether the <c>showData</c> keyword was present after the header.</param>
    /// <param name="Slices">Slices in source order.</param>
    public sealed record Pie(
        string? Title,
        bool ShowData,
        IReadOnlyList<MermaidPieSlice> Slices) : MermaidKind;

    /// <summary>Any other (or unrecognised) Mermaid diagram kind.</summary>
    /// <remarks>Keeps the declared diagram type and the diagram's raw body lines, enough for a
    /// generic renderer to show the diagram as text.</remarks>
    /// <param name="Title">The declared diagram type word, or <see langword="null"/> if the block has none.</param>
    /// <param name="Lines">The raw source lines, in source order.</param>
    public sealed record Generic(
        string? Title,
        IReadOnlyList<string> Lines) : MermaidKind;
}
