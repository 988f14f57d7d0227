namespace Taltedex.Core.Kanban;

/// <summary>
/// What the recovery surface can offer for a card.
/// </summary>
/// <param name="Kind">The kind of action.</param>
/// <param name="Label">What to show.</param>
/// <param name="Command">The command to run, or <c>null</c>.</param>
public sealed record KanbanDiagnosticAction(string Kind, string Label, string? Command);
