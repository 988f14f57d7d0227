/*
 * Four bot chat modes, valued from zero with Off first.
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
