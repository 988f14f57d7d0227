using System.Text.Json;

namespace Taltedex.Core.Voice;

/// <summary>
/// Ordered memo drafts per scope, the newest first, together with the composer
/// text each was opened with. A scope naming an account (<c>profile|</c>) is
/// claimed once by the first stream scope of that account. The store keeps
/// every draft until it is sent, deleted, or dismissed, and persists its state
/// to <c>drafts.json</c> in the account's memo folder.
/// </summary>
public sealed class MemoDraftStore
{
    private readonly MemoPaths _paths;
    private readonly string _file;
    private readonly Dictionary<string, List<MemoDraft>> _drafts;

    /// <summary>Fires with the scope whose state changed.</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Loads, rebases and prunes the saved drafts, saving only when that changed something.
    /// </summary>
    public MemoDraftStore(MemoPaths paths, string accountKey)
    {
        _paths = paths;
        _file = Path.Combine(paths.Memos(accountKey), "drafts.json");
        var loaded = Load(_file);

        // Stored paths may name another home folder: each entry is rebased onto
        // this one, entries whose file is gone are dropped, and the result is
        // saved once if anything changed.
        var kept = false;
        foreach (var scope in loaded.Keys.ToList())
        {
            var entries = loaded[scope];
            // Rebasing runs before the existence check, so a file that moved along with its home
            // folder is kept.
            var rebased = entries.Select(d => d with { Memo = d.Memo with { Path = paths.Rebase(d.Memo.Path) } })
                                 .Where(d => File.Exists(d.Memo.Path)).ToList();
            // A scope that comes back unchanged is skipped, so a clean load writes nothing.
            if (rebased.SequenceEqual(entries)) continue;
            kept = true;
            if (rebased.Count == 0) loaded.Remove(scope);
            else loaded[scope] = rebased;
        }

        _drafts = loaded;
        if (kept) Save();
    }

    private static Dictionary<string, List<MemoDraft>> Load(string file)
    {
        // Current shape first (scope → [{memo, text}]), then the older one
        // (scope → memo: a single staged slot, no text).
        var list = MemoDisk.Read<Dictionary<string, List<MemoDraft>>>(file);
        if (list != null)
            return list.Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value.Where(d => d?.Memo?.Path != null).ToList());
        var paths = MemoDisk.Read<Dictionary<string, MemoFile>>(file);
        // Each old single slot becomes a one-entry history with no text.
        if (paths != null) return paths.Where(p => p.Value?.Path != null).ToDictionary(p => p.Key, p => new List<MemoDraft> { new(p.Value, null) });
        return new();
    }

    /// <summary>The newest draft of the scope, or null.</summary>
    public MemoFile? Draft(string scope) => Entries(scope).FirstOrDefault()?.Memo;

    /// <summary>The composer text of the newest draft, or null when there is none or it is empty.</summary>
    public string? Text(string scope) =>
        Entries(scope).FirstOrDefault()?.Text is { Length: > 0 } text ? text : null;

    /// <summary>Every memo the store still names — its files are protected state.</summary>
    public IReadOnlySet<string> Paths => _drafts.Values.SelectMany(l => l.Select(d => d.Memo.Path)).ToHashSet();

    /// <summary>
    /// The scope's newest draft becomes <paramref name="memo"/> — pushed ahead
    /// of the displaced ones, keeping any text an entry for the same file had —
    /// or, for null, the newest draft leaves the history and its file is removed.
    /// Re-setting the current newest draft is a no-op.
    /// </summary>
    public void Set(MemoFile? memo, string scope)
    {
        // Copied so the stored list stays untouched until Store swaps it in.
        var list = Entries(scope).ToList();
        if (memo != null)
        {
            // Record equality, so an equal memo returns before saving or raising Changed.
            if (list.Count > 0 && list[0].Memo == memo) return;
            // The text is read before RemoveAll drops the entry that holds it.
            var carried = list.FirstOrDefault(d => d.Memo.Path == memo.Path)?.Text;
            list.RemoveAll(d => d.Memo.Path == memo.Path);
            list.Insert(0, new(memo, carried));
        }
        else
        {
            if (list.Count == 0) return;
            var dropped = list[0]; list.RemoveAt(0);
            // Only the null path deletes a file; a memo displaced by a new one keeps its file and
            // its place below.
            _paths.Remove(dropped.Memo.Path);
        }
        Store(list, scope);
    }

    /// <summary>
    /// Puts the given drafts back at the top of the scope's history. An existing
    /// entry with the same path as a restored one is dropped in the restore's favour.
    /// </summary>
    public void Restore(IReadOnlyList<MemoDraft> items, string scope)
    {
        if (items.Count == 0) return;
        var paths = items.Select(i => i.Memo.Path).ToHashSet();
        // Restored items keep their given order ahead of the survivors.
        var list = new List<MemoDraft>(items);
        list.AddRange(Entries(scope).Where(d => !paths.Contains(d.Memo.Path)));
        Store(list, scope);
    }

    /// <summary>
    /// Takes the scope's newest draft out of the store and returns it, or null.
    /// The memo's file is touched so its timestamp reads as recent, and the
    /// draft below it, if any, becomes the new newest.
    /// </summary>
    public MemoFile? Take(string scope)
    {
        var list = Entries(scope).ToList();
        if (list.Count == 0) return null;
        var memo = list[0].Memo; list.RemoveAt(0);
        try { File.SetLastWriteTimeUtc(memo.Path, DateTime.UtcNow); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Store(list, scope);
        return memo;
    }

    /// <summary>Drops the newest draft's composer text (a successful send) and saves, if there was any.</summary>
    public void ClearText(string scope)
    {
        var list = Entries(scope).ToList();
        // Nothing is saved when there is no text to clear.
        if (list.Count == 0 || list[0].Text is null) return;
        list[0] = list[0] with { Text = null };
        _drafts[scope] = list;
        Save();
    }

    /// <summary>
    /// Returns the stored list itself, so callers copy it before changing it.
    /// </summary>
    private List<MemoDraft> Entries(string scope)
    {
        if (_drafts.TryGetValue(scope, out var list) && list.Count > 0) return list;
        // The cutover: a scope naming an account (`profile|…`) claims the bare
        // account's drafts the first time it is read.
        var sep = scope.LastIndexOf('|');
        // A scope without '|', or ending in it, has no account to claim from; e.g. "profile|chat"
        // claims "profile|".
        if (sep < 0 || sep + 1 == scope.Length) return new();
        var account = scope[..(sep + 1)];
        if (!_drafts.TryGetValue(account, out list) || list.Count == 0) return new();
        // A read can write: the claim moves the list and saves it, without raising Changed.
        _drafts.Remove(account);
        _drafts[scope] = list;
        Save();
        return list;
    }

    private void Store(List<MemoDraft> list, string scope)
    {
        // Empty scopes are removed, so All, Paths and the file never carry empty lists.
        if (list.Count == 0) _drafts.Remove(scope);
        else _drafts[scope] = list;
        Save();
        Changed?.Invoke(scope);
    }

    /// <summary>Every non-empty scope's newest draft, keyed by scope.</summary>
    public IReadOnlyDictionary<string, MemoFile> All =>
        _drafts.Where(p => p.Value.Count > 0).ToDictionary(p => p.Key, p => p.Value[0].Memo);

    /// <summary>
    /// Saved drafts with the file on disk — read without opening the store;
    /// an unreadable file reads as none.
    /// </summary>
    public static int SavedCount(MemoPaths paths, string accountId)
    {
        var file = Path.Combine(paths.Memos(MemoPaths.AccountKey(accountId)), "drafts.json");
        // Counts across every scope and rebases each path, without claiming or saving.
        return Load(file).Values.SelectMany(l => l).Count(d => File.Exists(paths.Rebase(d.Memo.Path)));
    }

    /// <summary>
    /// Snapshots each list for the writer.
    /// </summary>
    private void Save() => MemoDisk.Write(_drafts.ToDictionary(p => p.Key, p => p.Value.ToList()), _file, _paths);
}
