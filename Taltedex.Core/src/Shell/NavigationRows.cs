/*
 * Refresh targets and archive steps, each None by default.
 */
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Shell;

public enum RefreshTarget
{
    None,
    Page,
    Lists
}

public enum ArchiveStep
{
    None,
    Archive,
    Unarchive
}
