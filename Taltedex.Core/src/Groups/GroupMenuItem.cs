namespace Taltedex.Core.Groups;

using Taltedex.Core.Bots;

/// One action of a group chat's long-press menu.
public sealed record GroupMenuItem(string Id, string Title)
{
    /// <summary>
    /// Enabled defaults to true, so only disabled actions set it.
    /// </summary>
    public bool Destructive { get; init; }

    public bool Enabled { get; init; } = true;

    /// Why the action is disabled, shown beneath it.
    public string? Subtitle { get; init; }

    /// The mute durations offered, empty for any other action.
    public IReadOnlyList<MuteChoice> Durations { get; init; } = [];

    /// Whether the action is set apart from the rest of the menu.
    public bool Separated { get; init; }
}
