/*
 * Five small session enums for list display and keyboard handling; each member's value follows
 * declaration order from zero.
 */
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Sessions;

public enum BotChatsMode
{
    Off,
    Active,
    Pinned,
    Recent
}

public enum NewChatKey
{
    Other,
    Space,
    Enter
}

public enum NewChatKeyAction
{
    None,
    Select,
    Start
}

public enum SessionStatus
{
    NeedsInput,
    Working,
    Unread,
    Draft,
    Idle
}

public enum SessionStatusChip
{
    New,
    Working
}
