using System.Text.Json.Nodes;

namespace Taltedex.Core.Activity;

/// <summary>The Taltedex TODO tool's own list for the session, folded from its replacements in arrival order.</summary>
/// <remarks>
/// Mutable: the caller reports an arrival or the live sweep's tick and acts on the answer. There is no timer of its
/// own — a finished list records when it may be dropped, and <see cref="Expire"/> drops it once that time has passed.
/// <list type="bullet">
/// <item><description><c>Live</c> is the list currently shown; once it is finished it lingers until
/// <c>DropAt</c> and then drops back to null, while the Retained copy stays.</description></item>
/// <item><description><c>Retained</c> is the last list that arrived with a revision.</description></item>
/// <item><description><c>Revision</c> orders replacements: a list older than one already applied is ignored, for a
/// restore as well as for a live arrival.</description></item>
/// </list></remarks>
public sealed class TodoState
{
    /// <summary>
    /// All state sits in one record so that Set, Clear and Restore can compare the whole before and
    /// after with a single `!=`.
    /// </summary>
    private sealed record S(ValueList<TodoItem>? Live, ValueList<TodoItem> Retained, int? Revision, double? DropAt);
    private S _s = new(null, ValueList<TodoItem>.Empty, null, null);

    public ValueList<TodoItem>? Live => _s.Live;
    public ValueList<TodoItem> Retained => _s.Retained;
    public int? Revision => _s.Revision;
    public double? DropAt => _s.DropAt;

    /// <summary>True when nothing has been recorded — so expiring on the live tick doesn't keep signalling dirty.</summary>
    public bool IsEmpty => _s == new S(null, ValueList<TodoItem>.Empty, null, null);

    /// <summary>False and leaves everything untouched when <paramref name="revision"/> is older than one already applied.
    /// A missing revision is accepted and leaves the recorded one as it is.</summary>
    private bool Accept(int? revision)
    {
        // A missing revision neither blocks a list nor clears the recorded one.
        if (revision is null) return true;
        // Only a strictly older revision is refused. An equal one is applied again.
        if (revision is int r && _s.Revision is int current && r < current) return false;
        // The revision is recorded before the caller writes anything, so a refusal always happens
        // before any change.
        _s = _s with { Revision = revision };
        return true;
    }

    /// <summary>True when current state changed (caller repaints); false when <paramref name="revision"/>
    /// vetoed the replacement — vetoed, nothing is left half-applied (<see cref="Accept"/>).</summary>
    public bool Set(IReadOnlyList<TodoItem> todos, int? revision, double now)
    {
        // Taken before Accept, so a revision bump alone still reports a change.
        var before = _s;
        if (!Accept(revision)) return false;
        var snapshot = new ValueList<TodoItem>(todos);
        // Only a list carrying a revision becomes the retained copy.
        if (revision is not null) _s = _s with { Retained = snapshot };
        // A list with no open items, including an empty one, starts the linger: at now 10 it may
        // be dropped at 14. An active list clears any earlier DropAt.
        _s = _s with { Live = snapshot, DropAt = TodoRules.Active(todos) ? null : now + TodoRules.FinishedLinger };
        return _s != before;
    }

    /// <summary>Drops the live copy (the chip/popover keep showing Retained). False when the linger hasn't run out yet.</summary>
    public bool Expire(double now)
    {
        // The list expires at exactly DropAt, since only a time before it keeps the list.
        if (_s.DropAt is not { } at || now < at) return false;
        _s = _s with { Live = null, DropAt = null };
        return true;
    }

    /// <summary>The stop path: the agent is stopped, so nothing in the list is being worked on any more. Drops a live list
    /// that still has open items; false and untouched when there is none.</summary>
    public bool DropActive() => _s.Live is { } live && TodoRules.Active(live)
        ? (_s = _s with { Live = null, DropAt = null }, true).Item2 : false;

    /// <summary>
    /// True only when something had been recorded.
    /// </summary>
    public bool Clear()
    {
        var before = _s;
        _s = new S(null, ValueList<TodoItem>.Empty, null, null);
        return _s != before;
    }

    /// <summary>Restores the list a reloaded transcript carries. While the agent is running, or when a finished list
    /// arrives while a live one is showing, it is applied like a live replacement. Otherwise only the retained copy and
    /// revision follow it and the live list is dropped. The revision guard applies either way, and an empty list counts
    /// only when it carries a non-zero revision.</summary>
    /// <returns>True when the current list changed (caller repaints); false when parsing failed, or the guard
    /// vetoed an older list.</returns>
    public bool Restore(JsonNode? snapshot, bool running, double now)
    {
        if (TodoRules.ParseTodos(snapshot) is not { } list) return false;
        var revision = TodoRules.ParseRevision(snapshot);
        // An empty list with no revision, or with revision 0, is ignored, so a blank snapshot
        // cannot wipe the recorded list.
        if (list.Count == 0 && revision is null or 0) return false;
        // Otherwise, when the agent is not running, open items have no one working on them, and a
        // finished list has nothing live to replace. Neither is shown.
        if (running || (!TodoRules.Active(list) && _s.Live is not null)) return Set(list, revision, now);
        var before = _s;
        // This guard runs here as well, since this path does not go through Set.
        if (!Accept(revision)) return false;
        if (revision is not null) _s = _s with { Retained = new ValueList<TodoItem>(list) };
        _s = _s with { Live = null, DropAt = null };
        return _s != before;
    }
}
