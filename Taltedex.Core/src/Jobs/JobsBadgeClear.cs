/*
 * When a badge clears; the zero default is WhenFixed.
 */
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Jobs;

public enum JobsBadgeClear
{
    WhenFixed,
    WhenSeen
}
