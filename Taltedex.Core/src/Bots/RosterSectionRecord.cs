namespace Taltedex.Core.Bots;

/// A custom (bot-agnostic) roster section. Membership ids
/// (<see cref="BotRow.HomeSectionId"/>) reference these. Distinct from the pinned section, which
/// is a presentation concept driven by <see cref="BotRow.Pinned"/>.
public sealed record RosterSectionRecord(string Id, string Name);
