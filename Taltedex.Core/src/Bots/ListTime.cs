using Taltedex.Core.Artifacts;

namespace Taltedex.Core.Bots;

/// <summary>The time a sidebar or list row shows, in the words of <see cref="ArtifactListWords.ListTime"/>;
/// empty when the row has no time.</summary>
public static class ListTime
{
    public static string Format(DateTimeOffset? at) =>
        at is { } t ? ArtifactListWords.ListTime(t.LocalDateTime, DateTime.Now) : "";

    /// <summary>The clock alone, as rows of the Yesterday group show it.</summary>
    public static string FormatClock(DateTimeOffset? at) =>
        at is { } t ? ArtifactListWords.Clock(t.LocalDateTime) : "";
}
