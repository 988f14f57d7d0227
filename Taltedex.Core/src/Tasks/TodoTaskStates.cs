/*
 * Holds one immutable snapshot of reminder rows, read flags and reopened ids behind a single lock.
 * Every mutation builds a new snapshot from the current one through Update, which swaps it in and
 * raises Changed only when the content really differs. GetSnapshot hands out the current snapshot,
 * which is replaced and never edited in place. A separate memo of asked keys lets Want raise
 * Wanted once per id and at pair. Forget clears both the snapshot and the memo.
 */
namespace Taltedex.Core.Tasks;

/// <summary>
///     The client's live view of on-device reminder rows: whether each is done, the close offer riding it,
///     the read flags, and the ids heard reopened. Views that depend on it repaint from <see cref="Changed" />
///     instead of drawing once.
/// </summary>
public static class TodoTaskStates
{
    /// <summary>
    ///     A value snapshot of the registry: the task rows on device, the read state, and the set of ids
    ///     heard reopened.
    /// </summary>
    public sealed record Snapshot(
        IReadOnlyDictionary<string, Entry> Tasks,
        bool Read,
        bool ReadOnly,
        IReadOnlySet<string> Reopened)
    {
        /// <summary>
        /// Shared starting and reset value, used by Forget and as the initial snapshot.
        /// </summary>
        public static readonly Snapshot Empty =
            new(new Dictionary<string, Entry>(StringComparer.Ordinal), false, false,
                new HashSet<string>(StringComparer.Ordinal));

        /// <summary>
        ///     Content equality over the flags, the reopen set and every task row. The record's synthesised
        ///     Equals compares the collections by reference, so a freshly built but equal map would count as
        ///     a change. O(n), n = task count.
        /// </summary>
        public bool StructurallyEquals(Snapshot other)
        {
            if (Read != other.Read || ReadOnly != other.ReadOnly)
            {
                return false;
            }

            // Count checks come before the costlier set and row comparisons.
            if (Tasks.Count != other.Tasks.Count || Reopened.Count != other.Reopened.Count)
            {
                return false;
            }

            if (!Reopened.SetEquals(other.Reopened))
            {
                return false;
            }

            // Because the counts already match, finding every id of this map in the other one also
            // proves the two key sets are the same.
            foreach (var (id, entry) in Tasks)
            {
                if (!other.Tasks.TryGetValue(id, out var otherEntry) || entry != otherEntry)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    ///     One reminder row: whether it is done, plus the close offer riding it. Equality is content
    ///     equality, so a repeated list fetch with unchanged rows doesn't fire <see cref="Changed" />.
    /// </summary>
    public sealed record Entry(
        bool Done,
        TodoCloseOffer? Offer);

    /// <summary>
    /// Guards both _snapshot and Asked; every read or write of either goes through it.
    /// </summary>
    private static readonly Lock Gate = new();
    /// <summary>
    /// Holds composed id and at keys already raised through Wanted, and lives until Forget.
    /// </summary>
    private static readonly HashSet<string> Asked = new(StringComparer.Ordinal);
    private static Snapshot _snapshot = Snapshot.Empty;

    /// <summary>
    ///     Raised whenever the registry's effective state changes: the rows, the read flags or the reopen
    ///     set. It fires on the calling thread, after the lock is released.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Takes the lock so the caller sees the latest published snapshot; the returned object is
    /// never changed afterwards.
    /// </summary>
    public static Snapshot GetSnapshot()
    {
        using (Gate.EnterScope())
        {
            return _snapshot;
        }
    }

    /// <summary>Reconcile against a fresh fetch: each row's liveness plus any offer riding it.</summary>
    public static void Note(IReadOnlyList<TodoTask> tasks)
    {
        var next = new Dictionary<string, Entry>(tasks.Count, StringComparer.Ordinal);
        foreach (var task in tasks)
        {
            // TryAdd keeps the first row for a duplicate id and ignores later ones.
            next.TryAdd(task.Id, new Entry(task.IsDone, task.Offer));
        }

        // Replaces the whole row map, so ids missing from this fetch drop out. Read, ReadOnly and
        // Reopened carry over, and an empty list matches Empty structurally.
        Update(snapshot => snapshot with { Tasks = next });
    }

    /// <summary>
    ///     A close request was read. Flips nothing else — the open/done truth still comes from the real
    ///     list (<see cref="Note" />).
    /// </summary>
    public static void NoteRead()
    {
        Update(snapshot => snapshot with { Read = true });
    }

    /// <summary>The close request's read-only toggle crossed a live transition.</summary>
    public static void NoteReadOnly(bool readOnly)
    {
        Update(snapshot => snapshot with { ReadOnly = readOnly });
    }

    /// <summary>
    ///     A reminder reopen call was read. The id is kept in a separate set that a later list fetch
    ///     (<see cref="Note" />) leaves untouched.
    /// </summary>
    public static void NoteReopened(string? id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // Copies the set rather than adding in place, so snapshots already handed out keep their
        // old set. An id that is already present returns the same snapshot, and Update then skips
        // the notification.
        Update(snapshot => snapshot.Reopened.Contains(id)
            ? snapshot
            : snapshot with { Reopened = new HashSet<string>(snapshot.Reopened, StringComparer.Ordinal) { id } });
    }

    /// <summary>Teardown: drop every dedupe memo and reset the snapshot to empty for the next life.</summary>
    public static void Forget()
    {
        bool changed;
        using (Gate.EnterScope())
        {
            // Forget notifies only when the state was not already empty, so repeated teardowns
            // stay silent.
            changed = !_snapshot.StructurallyEquals(Snapshot.Empty);
            _snapshot = Snapshot.Empty;
            // Clears the Want memo without raising any event.
            Asked.Clear();
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    ///     Raise <see cref="Wanted" /> for a task id, once per id and <paramref name="at" /> pair until
    ///     <see cref="Forget" />; repeats are dropped.
    /// </summary>
    public static void Want(string? id, string? at = null)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        // A null at and an empty at both give "id|", so Want("a") followed by Want("a", "") raises
        // Wanted once.
        var key = $"{id}|{at}";
        var freshAsk = false;
        using (Gate.EnterScope())
        {
            // HashSet.Add returns false for a key already seen, which is how repeats are dropped.
            freshAsk = Asked.Add(key);
        }

        if (freshAsk)
        {
            // Raised outside the lock, with the bare id only; at is not passed on.
            Wanted?.Invoke(id);
        }
    }

    /// <summary>Subscribe point for requested reminder pages. Use <see cref="TodoTaskStates.Want" /> to emit.</summary>
    public static event Action<string>? Wanted;

    /// <summary>
    ///     The one locked read-modify-write behind every public mutation. The transition and swap happen
    ///     inside a single lock hold so two concurrent updates can't interleave and drop one. Raises
    ///     <see cref="Changed" /> strictly after the lock releases, so a subscriber may re-enter this API.
    ///     An unchanged result skips both the publish and the notification.
    /// </summary>
    private static void Update(Func<Snapshot, Snapshot> change)
    {
        bool changed;
        using (Gate.EnterScope())
        {
            // The change delegate runs while Gate is held, so other callers wait for it to finish.
            var next = change(_snapshot);
            // Structural comparison stops rebuilt but equal maps, such as an identical re-fetch in
            // Note, from counting as changes.
            changed = !next.StructurallyEquals(_snapshot);
            if (changed)
            {
                _snapshot = next;
            }
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }
}
