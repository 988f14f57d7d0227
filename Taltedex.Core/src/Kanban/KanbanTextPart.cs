/*
 * Five text parts of a task, with Result first at zero.
 */
namespace Taltedex.Core.Kanban;

public enum KanbanTextPart
{
    Result,
    Description,
    LatestUpdate,
    WorkingUpdate,
    Comment
}
