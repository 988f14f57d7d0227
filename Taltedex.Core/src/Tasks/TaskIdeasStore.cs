using System.Linq;
using Taltedex.Core.Kanban;

namespace Taltedex.Core.Tasks;

/// <summary>
/// Observable state for the Ideas tab.
///
/// Optimistic: the card leaves the deck before the daemon confirms, and comes back if it fails.
/// Each action carries a generation so a delayed failure can't undo a newer one.
/// </summary>
public sealed class TaskIdeasStore
{
    private readonly TasksApi _api;
    /// <summary>
    /// Ids hidden locally after an answer; RefreshAsync stops hiding one once the service no longer
    /// lists it.
    /// </summary>
    private readonly HashSet<string> _decided = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TaskIdea> _dismissedCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-id counter of optimistic actions; only the newest action on an id may roll its change
    /// back.
    /// </summary>
    private readonly Dictionary<string, int> _actionGen = new(StringComparer.Ordinal);

    public TaskIdeasStore(TasksApi api) { _api = api; Page = TaskIdeasPage.Empty; }

    /// <summary>With a folder, the last page read is kept there and shown at the next start.</summary>
    public TaskIdeasStore(TasksApi api, string? cacheDirectory) : this(api) => _cacheFile =
        cacheDirectory is null ? null : Path.Combine(cacheDirectory, "ideas.json");

    private readonly string? _cacheFile;
    private bool _forgotten;

    /// <summary>Shows the page saved by the last read, until a read replaces it.</summary>
    public void Prepare()
    {
        if (Loaded || _cacheFile is null || !File.Exists(_cacheFile)) return;
        try { Page = TaskIdeasPage.From(J.Parse(File.ReadAllText(_cacheFile))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The store is let go: later reads are neither shown nor saved.</summary>
    public void Forget() => _forgotten = true;

    /// <summary>A read now; without force, none while one is already out.</summary>
    public Task RefreshAsync(bool force) => !force && Loading ? Task.CompletedTask : RefreshAsync();

    /// <summary>What the sources picker can offer, remembered on the page for the next picker.</summary>
    public async Task<TaskIdeasAvailableSources> GetAvailableSourcesAsync(CancellationToken ct = default)
    {
        var available = await _api.GetIdeasSourcesAsync(ct);
        Page = Page with { AvailableSources = available };
        Changed?.Invoke();
        return available;
    }

    public TaskIdeasPage Page { get; private set; }
    public bool Loaded { get; private set; }
    public bool Loading { get; private set; }
    public bool Looking { get; private set; }
    public string? Error { get; private set; }

    public event Action? Changed;
    public event Action<string?>? Notice;

    /// <summary>Ideas still live in the deck, minus any we've already answered for.</summary>
    public IReadOnlyList<TaskIdea> VisibleIdeas
    {
        get
        {
            List<TaskIdea> result = [];
            result.AddRange(Page.Ideas.Where(i => !_decided.Contains(i.Id)));
            return result;
        }
    }

    public TaskIdea? LastDismissed(string id) => _dismissedCache.GetValueOrDefault(id);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        Loading = true; Changed?.Invoke();
        try
        {
            var node = await _api.GetIdeasJsonAsync(ct);
            if (_forgotten) return;
            var page = TaskIdeasPage.From(node);
            Page = page; Loaded = true; Error = null;
            if (_cacheFile is not null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_cacheFile)!);
                    File.WriteAllText(_cacheFile, node.ToJsonString());
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
            // If the file dropped an id we had hidden locally, stop hiding it — the deck says it has moved on.
            var liveIds = page.Ideas.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
            _decided.RemoveWhere(id => !liveIds.Contains(id));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Page and Loaded keep their last good values, so a failed refresh leaves the old deck
            // showing.
            Error = KanbanRest.Reason(ex);
        }
        finally { Loading = false; Changed?.Invoke(); }
    }

    public async Task<TodoTask?> AddAsync(TaskIdea idea, bool letBotStart = false, TasksStore? tasksStore = null, CancellationToken ct = default)
    {
        // Bumped before hiding. Example: add gets gen 1, then dismiss gets gen 2; if the add fails
        // afterwards, 1 ≠ 2 and the card stays hidden.
        var gen = BumpGen(idea.Id);
        _decided.Add(idea.Id); Changed?.Invoke();
        try
        {
            var t = await _api.AddIdeaAsync(idea.Id, letBotStart, ct);
            // Not awaited and its result is discarded, so a failed board refresh never turns a
            // successful add into a failure.
            _ = tasksStore?.RefreshAsync(true); // the board must show the new card too
            return t;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_actionGen.GetValueOrDefault(idea.Id) == gen) _decided.Remove(idea.Id);
            Notice?.Invoke("Couldn’t add idea. " + KanbanRest.Reason(ex));
            Changed?.Invoke();
            return null;
        }
    }

    /// <summary>Caches the whole card so it can be restored later.</summary>
    public async Task<bool> DismissAsync(TaskIdea idea, CancellationToken ct = default)
    {
        var gen = BumpGen(idea.Id);
        // The cache keeps the full card so it can be restored after a refresh has dropped it from
        // Page.
        _decided.Add(idea.Id); _dismissedCache[idea.Id] = idea; Changed?.Invoke();
        try { await _api.DismissIdeaAsync(idea.Id, ct); return true; }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_actionGen.GetValueOrDefault(idea.Id) == gen) _decided.Remove(idea.Id);
            Notice?.Invoke("Couldn’t dismiss idea. " + KanbanRest.Reason(ex));
            Changed?.Invoke();
            return false;
        }
    }

    /// <summary>Restores a dismissed idea.</summary>
    public async Task<bool> RestoreAsync(TaskIdea idea, CancellationToken ct = default)
    {
        var gen = BumpGen(idea.Id);
        _decided.Remove(idea.Id);
        // Put it back at the head of the deck.
        if (!Page.Ideas.Any(i => i.Id == idea.Id))
            Page = Page with { Ideas = new[] { idea }.Concat(Page.Ideas).ToList() };
        Changed?.Invoke();
        try
        {
            await _api.RestoreIdeaAsync(idea.Id, ct);
            // Cleared only on success, so LastDismissed still returns the card for a retry after a
            // failed restore.
            _dismissedCache.Remove(idea.Id);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Rolls back by hiding the card again; the copy inserted into Page stays until the
            // next refresh replaces Page.
            if (_actionGen.GetValueOrDefault(idea.Id) == gen) _decided.Add(idea.Id);
            Notice?.Invoke("Couldn’t restore idea. " + KanbanRest.Reason(ex));
            Changed?.Invoke();
            return false;
        }
    }

    /// <summary>A deliberate scan, single-flight for every caller.</summary>
    public async Task<bool> LookNowAsync(CancellationToken ct = default)
    {
        // Looking is set before the first await, so an overlapping call returns false without
        // calling the service.
        if (Looking) return false;
        Looking = true;
        Changed?.Invoke();
        try
        {
            await _api.LookForIdeasAsync(ct);
            // Re-read now, or the user stares at the old queue until something else triggers a refresh.
            await RefreshAsync(ct);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Notice?.Invoke("Couldn’t look for ideas. " + KanbanRest.Reason(ex));
            return false;
        }
        finally { Looking = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// The switch. A successful save also refreshes the page.
    /// </summary>
    public async Task<bool> SetOnAsync(bool on, TasksStore tasksStore, CancellationToken ct = default)
    {
        var ok = await tasksStore.SaveSettingsAsync(tasksStore.Settings with { Ideas = on });
        // A failed save skips the refresh and leaves Page unchanged.
        if (ok) await RefreshAsync(ct);
        return ok;
    }

    private int BumpGen(string id)
    {
        // The first action on an id gets 1.
        var next = _actionGen.GetValueOrDefault(id) + 1;
        _actionGen[id] = next;
        return next;
    }
}
