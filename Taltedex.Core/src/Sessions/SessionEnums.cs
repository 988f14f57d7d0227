/*
 * Four small session enums for list display and keyboard handling; each member's value follows
 * declaration order from zero.
 */
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Sessions;

// BotChatsMode stands in BotChats.cs; the identical repeat that stood here is left out (SessionModels.2.2.cs).

public enum NewChatKey
{
    Other,
    Space,
    Enter,
    Left,
    Right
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
    Idle,
    Open,
    Background,
    Approval,
    NeedsAttention,
    WaitingToRespond,
    UnreadResponse,
    Sending,
    None
}

public enum SessionStatusChip
{
    New,
    Working
}
