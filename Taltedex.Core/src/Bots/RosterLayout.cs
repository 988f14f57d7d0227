namespace Taltedex.Core.Bots;

/// Where each bar sits on the dashboard: tiles, named sections, unassigned bars and hidden bars.
/// Data only — no IO, pixels, or UI types (the shell binds it to things).
public sealed class RosterLayout
{
    /// <see cref="IsPinned"/> is true for the fixed id of the pinned section.
    public sealed record Section(string Id, string Name, List<BotRow> Bots)
    {
        /// <summary>
        /// Only this exact id marks the pinned section; the name plays no part.
        /// </summary>
        public bool IsPinned => Id == "ixdazo-pinned";
    }

    public List<BotRow> Tiles { get; } = [];
    public List<Section> Sections { get; } = [];
    public List<BotRow> Unassigned { get; } = [];
    public List<BotRow> Hidden { get; } = [];

    /// <summary>
    /// Lazy, in display order: tiles, section bars in section order, unassigned, hidden.
    /// </summary>
    public IEnumerable<BotRow> Flat => Tiles.Concat(Sections.SelectMany(s => s.Bots)).Concat(Unassigned).Concat(Hidden);
}
