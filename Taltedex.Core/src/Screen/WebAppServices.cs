using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Screen
{
    /// <summary>One fresh capture. <paramref name="At"/> is the single freshness witness —
    /// attach and the receipt both read it, never a second definition.</summary>
    public sealed record ScreenShot(string Id, string Src, string? Caption, double? At);

    /// <summary>A restorable session the gateway says ITS scope holds — bone not body.
    /// <paramref name="Cwd"/> survives only where it really exists on disk (shell contract),
    /// so the cross-scope wire (no scope to probe) offers directories blind and the launch's
    /// 422 says "that folder is gone".</summary>
    public sealed record RecentScreenSession(string Id, double Active, string? Cwd = null);
}
