namespace Taltedex.Core.Transcripts;

/// <summary>The result of classifying source Mermaid text into a <see cref="MermaidKind"/>.</summary>
/// <param name="Source">The raw Mermaid source the diagram was classified from.</param>
/// <param name="Kind">The structured interpretation of <paramref name="Source"/>.</param>
public sealed record MermaidDiagram(string Source, MermaidKind Kind)
{
    /// <summary>
    /// A human-readable label for the diagram kind — <c>"Flowchart"</c>,
    /// <c>"Sequence Diagram"</c>, <c>"State Diagram"</c>, <c>"Pie Chart"</c>, the
    /// diagram's declared <see cref="MermaidKind.Generic.Title"/> (used verbatim,
    /// e.g. <c>gantt</c>), or the generic <c>"Mermaid Diagram"</c> when a generic
    /// block declared no type.
    /// </summary>
    public string KindLabel => Kind switch
    {
        MermaidKind.Flowchart => "Flowchart",
        MermaidKind.Sequence => "Sequence Diagram",
        MermaidKind.State => "State Diagram",
        MermaidKind.Pie => "Pie Chart",
        MermaidKind.Generic g => string.IsNullOrEmpty(g.Title) ? "Mermaid Diagram" : g.Title!,
        _ => "Mermaid Diagram",
    };
}
