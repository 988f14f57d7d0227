/*
 * A four-value enum; NeedsYou is zero, so it is the default.
 */
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using Taltedex.Core.Screen;

namespace Taltedex.Core.Sessions;

public enum SessionProjectState
{
    NeedsYou,
    Ready,
    Working,
    Quiet
}
