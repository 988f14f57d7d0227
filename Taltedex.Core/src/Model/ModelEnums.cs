/*
 * Message roles and tool states; these default to User and Running.
 */
namespace Taltedex.Core.Model;

public enum Role
{
    User,
    Assistant,
    System
}

public enum ToolState
{
    Running,
    Done,
    Failed
}
