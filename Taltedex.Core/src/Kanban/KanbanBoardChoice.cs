/*
 * Holds one picker entry; MenuText adds the subtitle after a dot separator when there is one.
 */
namespace Taltedex.Core.Kanban;

public sealed record KanbanBoardChoice(string Slug, string Title, string? Subtitle, bool IsCurrent)
{
    public string MenuText => Subtitle is { } subtitle ? Title + "  ·  " + subtitle : Title;
}
