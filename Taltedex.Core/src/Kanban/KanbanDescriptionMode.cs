/*
 * Three description modes; an unset mode reads as Markdown.
 */
namespace Taltedex.Core.Kanban;

public enum KanbanDescriptionMode
{
    Markdown,
    Editing,
    Add
}
