namespace Taltedex.Core.Voice;

/// <summary>
/// One signed-in account's memo stores. Activating an account opens its
/// draft, shape and playback stores and sweeps leftover files in the
/// background. The keep set is this account's drafts plus any queued
/// memo paths, so another account's orphans don't survive the age rule.
/// </summary>
public sealed class MemoAccountStores(
    MemoPaths paths,
    Func<string, IEnumerable<string>>? queuedMemoPaths = null)
{
    public MemoPaths Paths { get; } = paths;
    public string? AccountId { get; private set; }
    public string? Key { get; private set; }
    public MemoDraftStore? Drafts { get; private set; }
    public MemoShapeStore? Shapes { get; private set; }
    public MemoPlaybackCache? Cache { get; private set; }

    /// Bumped on every Activate and Deactivate, so work captured under an
    /// older generation can tell it is stale.
    public int Generation { get; private set; }

    /// The background sweep started by Activate. Exposed so tests can
    /// await it.
    public Task? SweepTask { get; private set; }

    public void Activate(string accountId)
    {
        // Re-activating the current account is a no-op: no generation bump, no new stores and no
        // second sweep.
        if (accountId == AccountId) return;
        Generation++;
        AccountId = accountId;
        var key = MemoPaths.AccountKey(accountId);
        Key = key;
        var drafts = new MemoDraftStore(Paths, key);
        Drafts = drafts;
        Shapes = new MemoShapeStore(Paths, key);
        Cache = new MemoPlaybackCache(Paths, key);

        // The keep set, key and queued-path source are captured as locals, so a later Activate or
        // Deactivate cannot change what this sweep uses.
        var keep = drafts.Paths.ToHashSet();
        var queued = queuedMemoPaths;
        SweepTask = Task.Run(() =>
        {
            // Cheap; re-applied on every activation.
            Paths.ExcludeFromBackup(Paths.MemosRoot);
            Paths.ExcludeFromBackup(Paths.Memos(key));
            if (queued is not null) keep.UnionWith(queued(accountId));
            Paths.Sweep(key, keep);
        });
    }

    public void Deactivate(bool purge)
    {
        Generation++;
        // With no active account there is nothing to purge, but the generation still advances.
        if (purge && AccountId is { } id)
        {
            // Flush pending writes first so nothing recreates the
            // directory during the delete.
            MemoDisk.Flush();
            Paths.Purge(id);
        }
        // Clearing AccountId lets a later Activate of the same account reopen its stores.
        AccountId = Key = null;
        Drafts = null;
        Shapes = null;
        Cache = null;
    }
}
