/*
 * Board face and picker style enums, defaulting to Status and Menu.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

public enum KanbanBoardFace
{
    Status,
    Columns,
    NoTasksYet,
    NoResults
}

public enum KanbanBoardPickerStyle
{
    Menu,
    List
}
