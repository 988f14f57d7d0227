/*
 * Availability states; an unset value reads as On.
 */
namespace Taltedex.Core.Kanban;

public enum KanbanAvailability
{
    On,
    Unused,
    Absent
}
