/*
 * Six run outcomes; an unset outcome reads as Started.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Questions;

namespace Taltedex.Core.Jobs;

public enum RunKind
{
    Started,
    StillRunning,
    Refused,
    AlreadyRunning,
    RestorePauseFailed,
    Failed
}
