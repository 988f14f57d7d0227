/*
 * Holds the direction, node shape and edge style values a parsed Mermaid flowchart is described
 * with.
 */
namespace Taltedex.Core.Transcripts;

/// <summary>
/// The parsed shape of one Mermaid flowchart -- plain records, no parsing or layout logic.
/// Only <c>graph</c>/<c>flowchart</c> variants are supported; every other Mermaid diagram
/// type (sequence, class, state, gantt, ...) falls back to its source text unchanged.
/// </summary>
public enum MermaidDirection
{
    /// <summary>
    /// The four directions cover both axes in both senses: top-down and bottom-up vertically,
    /// left-right and right-left horizontally.
    /// </summary>
    TopDown,
    BottomUp,
    LeftRight,
    RightLeft
}

/// <summary>The shapes covered -- anything else Mermaid supports falls back to a rectangle.</summary>
public enum MermaidNodeShape
{
    Rect,
    Rounded,
    Stadium,
    Diamond,
    Circle,
    Cylinder,
    Hexagon
}

/// <summary>The line styles covered.</summary>
public enum MermaidEdgeStyle
{
    Solid,
    Dashed,
    Thick,
    Open
}
