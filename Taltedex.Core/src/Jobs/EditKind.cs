/*
 * Three edit results; an unset result reads as Done, not Failed.
 */
namespace Taltedex.Core.Jobs;

public enum EditKind
{
    Done,
    Refused,
    Failed
}
