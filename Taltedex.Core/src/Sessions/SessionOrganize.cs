/*
 * Option sets for sorting, grouping, row detail and filter-menu actions, as plain enums numbered
 * from zero in declaration order, so inserting a member renumbers every later one.
 */
namespace Taltedex.Core.Sessions;

public enum SessionFilterActionKind
{
    Sort,
    Group,
    Detail,
    Status,
    Project,
    NewProject,
    AllBots,
    Runs,
    Archived,
    BotFaces,
    ProjectChatsInRecent,
    ShowProjects,
    Clear,
    ReadAll
}

public enum SessionGroupBy
{
    Date,
    Project,
    Bot,
    Status
}

public enum SessionRowDetail
{
    Time,
    Preview,
    Tokens,
    Cost
}

public enum SessionSortBy
{
    Updated,
    Created,
    Status,
    Tokens,
    Cost
}
