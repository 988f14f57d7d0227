namespace Taltedex.Core.Bots;

/// <summary>A section taken off the list while its Undo is offered: the record and the place it
/// held, the bots it held, and whether Undo put it back.</summary>
public sealed class SectionDeletion(RosterSectionRecord record, int index, IReadOnlyList<string> members)
{
    public RosterSectionRecord Record { get; } = record;
    public int Index { get; } = index;
    public IReadOnlyList<string> Members { get; } = members;
    private volatile bool _undone;
    public bool Undone { get => _undone; set => _undone = value; }
}
