/*
 * A two-member enum; an unset value reads as Bots.
 */
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Sessions;

public enum SessionPills
{
    Bots,
    Projects
}
