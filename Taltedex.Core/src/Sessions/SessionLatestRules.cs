/*
 * Holds one shared integer constant, 400, for session code.
 */
using Taltedex.Core.Model;

namespace Taltedex.Core.Sessions;

public static class SessionLatestRules
{
    public const int Keep = 400;
}
