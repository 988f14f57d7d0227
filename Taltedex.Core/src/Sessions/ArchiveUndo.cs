using System.Threading.Tasks;

namespace Taltedex.Core.Sessions;

/// <summary>
/// Undoing an archive: restoring an archived chat issues a single unarchive write through
/// the store for the cleared chat, whose address is the transition's identity.
/// </summary>
public sealed class ArchiveUndo
{
    public const string FailureTitle = "Couldn’t Unarchive Chat";

    private readonly SessionStore _store;
    private readonly object _gate = new();
    private Task? _restore;

    public ArchiveUndo(SessionStore store, SessionSummary chat)
    {
        _store = store;
        // Chat is forced to Archived = true whatever the caller passed in.
        Chat = chat with { Archived = true };
    }

    /// <summary>The cleared, archived chat — its address is the transition's identity.</summary>
    public SessionSummary Chat { get; }

    /// <summary>How many writes this undo issued.</summary>
    public int Writes { get; private set; }

    /// <summary>True once the restore write succeeded.</summary>
    public bool Restored { get; private set; }

    /// <summary>
    /// The restore effect: issue the unarchive write, reusing a pending or completed one.
    /// Only a faulted or canceled restore is retried. A write error propagates; the caller
    /// owns the failure notice.
    /// </summary>
    public Task RestoreAsync()
    {
        lock (_gate)
        {
            // A pending or succeeded write is handed back, so repeated calls share one write. Only
            // a faulted or canceled one is replaced.
            if (_restore is { IsFaulted: false, IsCanceled: false })
            {
                return _restore;
            }
            // This counts attempts, including ones that later fail, and is incremented under the
            // lock.
            Writes++;
            return _restore = RunAsync();
        }
    }

    private async Task RunAsync()
    {
        await _store.SetArchivedAsync(Chat, false);
        // Restored is set only if the write completes without throwing. It is set outside the
        // lock.
        Restored = true;
    }
}
