using System;

namespace Taltedex.Core.Transcripts;

/// Where one URL found in a message points.
public sealed record LinkTarget(LinkTargetKind Kind, Uri? Url = null, string? Path = null)
{
    /// <summary>
    /// Record equality is by value, so an equal new instance also matches these.
    /// </summary>
    public static readonly LinkTarget Loopback = new(LinkTargetKind.Loopback);
    public static readonly LinkTarget Refused = new(LinkTargetKind.Refused);
}
