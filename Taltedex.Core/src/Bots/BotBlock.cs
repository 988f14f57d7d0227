namespace Taltedex.Core.Bots;

/// <summary>The kind of band a <see cref="BotListSection"/> is. Its lower-cased name keys the
/// section's open/closed state, so a name stays once given.</summary>
public enum BotBlock
{
    /// <summary>Working members tiled at the top.</summary>
    Tiles,
    Pinned,
    /// <summary>A section the user made.</summary>
    User,
    /// <summary>The list model's own, ungrouped rooms.</summary>
    Groups,
    /// <summary>Rooms filed under a section.</summary>
    GroupSection,
    Unassigned,
    Hidden,
    /// <summary>The flat list: no heading.</summary>
    Everything
}
