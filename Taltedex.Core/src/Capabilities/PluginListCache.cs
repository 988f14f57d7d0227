namespace Taltedex.Core.Capabilities;

/// <summary>How long a profile's plugin list, once read, counts as fresh.</summary>
public static class PluginListCache
{
    public static readonly TimeSpan Keep = TimeSpan.FromHours(1);
}
