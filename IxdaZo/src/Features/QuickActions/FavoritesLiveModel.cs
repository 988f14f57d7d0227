/*
 * Keeps a UI-thread view of live data for pinned home tiles. It reads shared hub and jobs stores
 * and creates its own per-account tasks and kanban stores. Start binds the stores, fetches only
 * what the pinned tile kinds need, and runs a 20-second poll loop that repeats that bind-and-fetch
 * on the UI thread; Stop and Dispose cancel the loop and unhook store events. Gateway status,
 * subagent counts and usage are fetched directly, throttled by staleness windows, and dropped if
 * the account changed meanwhile. Every change goes through Bump, which raises Changed; snapshot
 * methods turn the state into tile frames, an attention feed, badges and label maps.
 */
using Taltedex.Core.Bots;
using Taltedex.Core.Insights;
using Taltedex.Core.Jobs;
using Taltedex.Core.Kanban;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;

namespace IxdaZo.Features.QuickActions;

/// <summary>
/// UI projection of home tile data.
/// Reads shared domain stores (Lists hub, Jobs, Kanban, Tasks, cross-account status).
/// </summary>
internal sealed class FavoritesLiveModel : IDisposable
{
    /// <summary>
    /// The poll only triggers fetches; the staleness windows below decide which sources refetch.
    /// Status (25 s) is usually skipped on the poll 20 s after a fetch and refetched on the next
    /// one, about every 40 s. Subagents (15 s) refetch on every poll. Usage (240 s) refetches about
    /// every twelfth poll.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StatusStale = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan SubagentsStale = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan UsageStale = TimeSpan.FromSeconds(240);
    /// <summary>
    /// How long a tile's feedback message stays before ClearFeedbackLaterAsync removes it.
    /// </summary>
    private static readonly TimeSpan FeedbackDuration = TimeSpan.FromMilliseconds(3500);

    /// <summary>Assign on UI thread; <c>Changed</c> hops there too.</summary>
    public int Tick { get; private set; }

    /// <summary>
    /// Captured on the constructing thread and null if that thread has no dispatcher queue; when
    /// null, OnUi runs work inline and Bump never marshals.
    /// </summary>
    private readonly DispatcherQueue? _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// One pending clear per tile id, so a newer message can cancel the timer of the one it
    /// replaces.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _feedbackTimers = new();
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// The poll loop re-reads this every cycle, so lists passed to UpdateTiles or RefreshAllAsync
    /// take effect without restarting the loop.
    /// </summary>
    private IReadOnlyList<QuickTile> _activeTiles = Array.Empty<QuickTile>();
    /// <summary>
    /// The account that the per-account stores and cached results belong to; AttachStores compares
    /// it with AppState.Client to detect a switch, including to or from no client.
    /// </summary>
    private string? _accountId;
    private ListsHub? _hub;
    private JobsStore? _jobs;
    private TasksStore? _tasks;
    private KanbanStore? _kanban;
    /// <summary>
    /// Set when the first fetch is issued so later non-forced RefreshIfNeeded calls don't refetch
    /// on every poll; reset on account switch. Jobs uses the store's HasList instead.
    /// </summary>
    private bool _tasksPrimed;
    private bool _kanbanPrimed;
    private bool _disposed;

    // Live domain data (read from the shared stores' Changed).
    public GatewayStatusReport? GatewayStatus { get; private set; }
    public bool StatusLoading { get; private set; }
    public int ActiveSubagents { get; private set; }
    private DateTimeOffset _statusAt = DateTimeOffset.MinValue; // assigned only on UI thread
    /// <summary>
    /// MinValue makes the first non-forced subagent check look stale, so it always fetches.
    /// </summary>
    private DateTimeOffset _subagentsAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Last successful usage fetch per window (7, 30 or 90 days), paired with UsageByDays.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> _usageAt = new();
    /// <summary>
    /// Task ids whose done-toggle is in flight; a second tap on the same id is ignored until the
    /// first finishes.
    /// </summary>
    public HashSet<string> TickingTasks { get; } = new(StringComparer.Ordinal);
    public HashSet<string> RunningTiles { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, TileFeedback> FeedbackByTile { get; } = new(StringComparer.Ordinal);
    public Dictionary<int, UsageReport> UsageByDays { get; } = new();
    /// <summary>
    /// Windows with a usage request in flight, so each window has at most one at a time.
    /// </summary>
    public HashSet<int> UsageLoadingDays { get; } = new();

    // ── Store access (hub keyed by active gateway account) ──────────

    public TasksStore? Tasks => _tasks;

    public KanbanStore? Kanban => _kanban;

    /// <summary>
    /// Falls back to the shared store when not attached (before Start or after Stop), so snapshots
    /// still read current jobs.
    /// </summary>
    public JobsStore? Jobs => _jobs ?? IxdaZo.Features.Jobs.JobsServices.Store;

    /// <summary>
    /// Same fallback as Jobs, for the shared hub.
    /// </summary>
    public ListsHub? Hub => _hub ?? ListsHub.Current;

    // ── Lifecycle ──────────────────────────────────────────────────

    public event Action? Changed;

    /// <summary>Ditch-free lifecycle hook — idempotent; safe from any page.</summary>
    public void Start(IReadOnlyList<QuickTile> tiles)
    {
        // Start after Dispose does nothing; otherwise it rebinds, fetches at once, then replaces
        // any previous poll loop.
        if (_disposed) return;
        _activeTiles = tiles;
        AttachStores();
        RefreshIfNeeded(tiles);

        // Cancelling the old token ends its loop's pending delay, so only one loop runs even when
        // Start is called repeatedly.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        // The loop keeps its own token, so it still sees its cancellation after _pollCts is
        // replaced or cleared.
        var cts = _pollCts = new CancellationTokenSource();
        _ = PollLoopAsync(cts.Token);
    }

    /// <summary>Pin set changed (edit mode) — refresh kinds without restarting the poll loop.</summary>
    public void UpdateTiles(IReadOnlyList<QuickTile> tiles)
    {
        // Only the tile list and fetches change; the running loop keeps going and uses this list
        // on its next cycle.
        _activeTiles = tiles;
        if (_disposed) return;
        AttachStores();
        RefreshIfNeeded(tiles);
    }

    /// <summary>Ditch-free lifecycle hook — idempotent; safe from any page.</summary>
    public void Stop()
    {
        // Stop unhooks only the hub and jobs store; per-account tasks and kanban stores and their
        // cached data stay until Dispose or an account switch, so a later Start resumes without
        // refetching what is primed.
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        DetachHubAndJobs();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so Bump, OnUi and the poll loop all stop acting before the teardown below.
        _disposed = true;
        Stop();
        DetachAccountStores();
        foreach (var cts in _feedbackTimers.Values)
        {
            cts.Cancel();
            cts.Dispose();
        }
        _feedbackTimers.Clear();
    }

    // ── Store wiring ────────────────────────────────────────────────

    /// <summary>Rebind to the hub for the active account; drop stale per-account data.</summary>
    private void AttachStores()
    {
        // Rebinding only when the reference differs keeps repeated calls from each poll idempotent
        // and moves the Changed subscription so it is never attached twice.
        var hub = ListsHub.Current;
        if (!ReferenceEquals(_hub, hub))
        {
            if (_hub != null) _hub.Changed -= OnSourceChanged;
            _hub = hub;
            if (_hub != null) _hub.Changed += OnSourceChanged;
        }
        var jobs = IxdaZo.Features.Jobs.JobsServices.Store;
        if (!ReferenceEquals(_jobs, jobs))
        {
            if (_jobs != null) _jobs.Changed -= OnSourceChanged;
            _jobs = jobs;
            if (_jobs != null) _jobs.Changed += OnSourceChanged;
        }

        var client = AppState.Client;
        var accountId = client?.AccountId;
        // Everything below runs only when the account id changes, including between a client and
        // none.
        if (_accountId == accountId) return;

        // A switch drops the old account's stores and every cached result, and resets timestamps
        // and primed flags so the next RefreshIfNeeded fetches everything again. Results still in
        // flight for the old account are discarded by their own account checks.
        DetachAccountStores();
        _accountId = accountId;
        GatewayStatus = null;
        UsageByDays.Clear();
        UsageLoadingDays.Clear();
        _usageAt.Clear();
        ActiveSubagents = 0;
        _statusAt = DateTimeOffset.MinValue;
        _subagentsAt = DateTimeOffset.MinValue;
        _tasksPrimed = false;
        _kanbanPrimed = false;

        // With no client, tasks and kanban stay null and the snapshots report loading.
        if (client == null) return;
        _tasks = new TasksStore(new TasksApi(new GatewaySessionRest(client.Session)));
        _tasks.Changed += OnSourceChanged;
        _kanban = new KanbanStore(
            api: new KanbanApi(new GatewaySessionRest(client.Session)),
            accountId: client.AccountId,
            prefs: new IxdaZo.Features.Kanban.FileKanbanPrefs());
        _kanban.Changed += OnSourceChanged;
    }

    private void DetachHubAndJobs()
    {
        if (_hub != null) { _hub.Changed -= OnSourceChanged; _hub = null; }
        if (_jobs != null) { _jobs.Changed -= OnSourceChanged; _jobs = null; }
    }

    private void DetachAccountStores()
    {
        if (_tasks != null) { _tasks.Changed -= OnSourceChanged; _tasks = null; }
        if (_kanban != null)
        {
            _kanban.Changed -= OnSourceChanged;
            // Kanban is stopped as well as unhooked; the tasks store is only unhooked.
            _kanban.Stop();
            _kanban = null;
        }
    }

    private void OnSourceChanged()
    {
        // All store events go through Bump, which moves to the UI thread if raised elsewhere.
        Bump();
    }

    private void Bump()
    {
        if (_disposed || AppShutdown.Stopping) return;
        // Off the UI thread Bump re-enqueues itself and returns, so Tick and Changed change only
        // on the UI thread whenever a queue exists.
        if (_ui is { HasThreadAccess: false } ui)
        {
            ui.TryEnqueue(Bump);
            return;
        }
        Tick++;
        Changed?.Invoke();
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        // The loop waits before each refresh because Start has already fetched once.
        while (!ct.IsCancellationRequested && !_disposed && !AppShutdown.Stopping)
        {
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { break; }
            // Rechecked after the delay because Dispose or shutdown can happen without cancelling
            // this token.
            if (ct.IsCancellationRequested || _disposed || AppShutdown.Stopping) return;
            // Store rebinding and fetch decisions touch UI-thread state, so they are queued there;
            // the loop does not wait for that work.
            OnUi(() =>
            {
                AttachStores();
                RefreshIfNeeded(_activeTiles);
            });
        }
    }

    private void OnUi(Action work)
    {
        if (_disposed || AppShutdown.Stopping) return;
        // Runs inline on the UI thread or when there is no queue; otherwise queues the work and
        // rechecks disposal when it runs, since state may change between queuing and running. If
        // TryEnqueue fails, the work is dropped.
        if (_ui is null || _ui.HasThreadAccess)
        {
            work();
            return;
        }
        _ = _ui.TryEnqueue(() =>
        {
            if (!_disposed && !AppShutdown.Stopping) work();
        });
    }

    /// <summary>Refresh every live source the given tiles need (pull-to-refresh).</summary>
    public async Task RefreshAllAsync(IReadOnlyList<QuickTile> tiles)
    {
        _activeTiles = tiles;
        AttachStores();
        // Pull-to-refresh reloads tasks, jobs and kanban whatever tiles are pinned, forces status
        // and subagents, and forces usage only for windows on usage tiles. Store failures are
        // swallowed by SafeAsync, and the Fetch methods catch their own, so WhenAll does not
        // throw.
        var work = new List<Task>();
        if (_tasks != null) work.Add(SafeAsync(() => _tasks.RefreshAsync(force: true)));
        var jobs = Jobs;
        if (jobs != null) work.Add(SafeAsync(() => jobs.RefreshAsync()));
        if (_kanban != null) work.Add(SafeAsync(() => _kanban.RefreshAsync()));
        // Even when forced, this returns at once if a status request is already in flight.
        work.Add(FetchGatewayStatusAsync(force: true));
        work.Add(FetchSubagentsAsync(force: true));
        foreach (var days in UsageDaysIn(tiles))
            work.Add(FetchUsageAsync(days, force: true));
        await Task.WhenAll(work);
        // One final Bump after every source has settled.
        Bump();
    }

    /// <summary>Fetch only sources the tile kinds need (cheap on re-render).</summary>
    public void RefreshIfNeeded(IReadOnlyList<QuickTile> tiles, bool force = false)
    {
        if (AppState.Client == null || _disposed || AppShutdown.Stopping) return;
        // OfType drops tiles whose Known has no value, leaving the set of recognised kinds.
        var kinds = tiles.Select(t => t.Known).OfType<QuickTileKind>().ToHashSet();
        // Page tiles add their page id, so a pinned link to the tasks, jobs, kanban or
        // command-center page also triggers that source.
        var pageIds = tiles.Where(t => t.Known == QuickTileKind.Page && !string.IsNullOrEmpty(t.Page))
            .Select(t => t.Page!).ToHashSet(StringComparer.Ordinal);

        // Needs You tiles need every source. Tasks are fetched once per account unless forced: the
        // flag is set before the async call, so re-renders while loading start no duplicates, and
        // a failed first fetch is not retried until forced or the account changes.
        if ((kinds.Contains(QuickTileKind.Tasks) || kinds.Contains(QuickTileKind.Goal)
             || kinds.Contains(QuickTileKind.NeedsYou) || pageIds.Contains("tasks"))
            && _tasks != null && (force || !_tasksPrimed))
        {
            _tasksPrimed = true;
            _ = SafeAsync(() => _tasks.RefreshAsync(force: force));
        }
        // Jobs are retried on every non-forced call until the store has a list.
        if ((kinds.Contains(QuickTileKind.JobCard) || kinds.Contains(QuickTileKind.Jobs)
             || kinds.Contains(QuickTileKind.NeedsYou) || pageIds.Contains("jobs"))
            && Jobs is { } jobs && (force || !jobs.HasList))
            _ = SafeAsync(() => jobs.RefreshAsync());
        // Kanban uses its own RefreshAll, called directly without SafeAsync.
        if ((kinds.Contains(QuickTileKind.KanbanQuick) || kinds.Contains(QuickTileKind.NeedsYou) || pageIds.Contains("kanban"))
            && _kanban != null && (force || !_kanbanPrimed))
        {
            _kanbanPrimed = true;
            _kanban.RefreshAll(force: force);
        }
        // Status is wanted by Gateway and Needs You tiles and the command-center page; subagents
        // only by Gateway and Needs You tiles. Both calls are throttled inside by their staleness
        // windows.
        if (kinds.Contains(QuickTileKind.GatewayStatus) || kinds.Contains(QuickTileKind.NeedsYou) || pageIds.Contains("command-center"))
            _ = FetchGatewayStatusAsync(force);
        if (kinds.Contains(QuickTileKind.NeedsYou) || kinds.Contains(QuickTileKind.GatewayStatus))
            _ = FetchSubagentsAsync(force);
        foreach (var days in UsageDaysIn(tiles))
            _ = FetchUsageAsync(days, force);
    }

    /// <summary>
    /// Usage tiles keep 30 or 90 days; any other value, including none, becomes 7. Distinct gives
    /// one fetch per window, so tiles with 30, none and 14 fetch 30 and 7.
    /// </summary>
    private static IEnumerable<int> UsageDaysIn(IReadOnlyList<QuickTile> tiles)
        => tiles.Where(t => t.Known == QuickTileKind.UsageWindow)
            .Select(t => t.Days is 30 or 90 ? t.Days!.Value : 7)
            .Distinct();

    // ── Cross-account fetches ───────────────────────────────────────

    private async Task FetchGatewayStatusAsync(bool force)
    {
        var client = AppState.Client;
        // StatusLoading allows one status request at a time. A non-forced call is skipped while a
        // report under 25 s old exists, but it fetches whenever no report is cached.
        if (client == null || StatusLoading) return;
        if (!force && GatewayStatus != null && DateTimeOffset.UtcNow - _statusAt < StatusStale) return;
        // Set and bumped before the request so tiles can show loading.
        StatusLoading = true;
        Bump();
        try
        {
            var report = await new CommandCenterApi(client.Session).StatusAsync();
            OnUi(() =>
            {
                // The client is captured before the await. If the account has changed since, the
                // report is discarded but the loading flag is still cleared, because an account
                // switch does not reset it.
                if (_accountId != client.AccountId) { StatusLoading = false; return; }
                GatewayStatus = report;
                _statusAt = DateTimeOffset.UtcNow;
                StatusLoading = false;
                Bump();
            });
        }
        catch (Exception)
        {
            // On failure the previous report and its timestamp stay, so the next poll retries.
            OnUi(() => { StatusLoading = false; Bump(); });
        }
    }

    private async Task FetchSubagentsAsync(bool force)
    {
        var client = AppState.Client;
        if (client == null) return;
        // The timestamp is set before fetching, so overlapping calls within 15 s are skipped while
        // the first is in flight, and a failed attempt also waits out the window.
        if (!force && DateTimeOffset.UtcNow - _subagentsAt < SubagentsStale) return;
        _subagentsAt = DateTimeOffset.UtcNow;
        try
        {
            // Queries up to the first six visible bots. With no hub or no visible bots it queries
            // a single "default" profile, sent as a null profile.
            var profiles = Hub?.Bots.Rows.Where(r => !r.Hidden).Select(r => r.Id).Take(6).ToList()
                ?? new List<string> { "default" };
            if (profiles.Count == 0) profiles = new List<string> { "default" };
            int active = 0;
            // Profiles are queried one after another; a failing one adds nothing and the rest
            // still count. Bots with 2, 0 and 1 running give 3.
            foreach (var profile in profiles)
            {
                try
                {
                    var status = await SpawnTreeApi.StatusAsync(client,
                        profile: profile == "default" ? null : profile);
                    active += status.Active.Count(a => a.Status == SpawnStatus.Running);
                }
                catch (Exception) { /* best-effort per bot */ }
            }
            OnUi(() =>
            {
                if (_accountId != client.AccountId) return;
                // The count is applied only for the same account, and it bumps only when the count
                // changed.
                if (ActiveSubagents != active) { ActiveSubagents = active; Bump(); }
            });
        }
        catch (Exception) { /* best-effort */ }
    }

    private async Task FetchUsageAsync(int days, bool force)
    {
        var client = AppState.Client;
        // One request per window at a time. A non-forced call is skipped when a cached report for
        // that window is under 240 s old.
        if (client == null || UsageLoadingDays.Contains(days)) return;
        if (!force && UsageByDays.ContainsKey(days)
            && _usageAt.TryGetValue(days, out var at)
            && DateTimeOffset.UtcNow - at < UsageStale) return;
        UsageLoadingDays.Add(days);
        Bump();
        try
        {
            var report = await new CommandCenterApi(client.Session).UsageAsync(days);
            OnUi(() =>
            {
                // Results for an account that is no longer active are dropped; the switch in
                // AttachStores already cleared that account's usage state.
                if (_accountId != client.AccountId) return;
                UsageByDays[days] = report;
                _usageAt[days] = DateTimeOffset.UtcNow;
                UsageLoadingDays.Remove(days);
                Bump();
            });
        }
        catch (Exception)
        {
            // On failure any earlier report and timestamp stay, so a later poll retries.
            OnUi(() =>
            {
                if (_accountId != client.AccountId) return;
                UsageLoadingDays.Remove(days);
                Bump();
            });
        }
    }

    private static async Task SafeAsync(Func<Task> work)
    {
        // Swallowing here keeps one failing store from faulting Task.WhenAll or leaving an
        // unobserved exception in a discarded task.
        try { await work(); } catch (Exception) { /* best-effort per source */ }
    }

    // ── Tile actions / display helpers ──────────────────────────────

    public void SetRunning(string tileId, bool running)
    {
        // The caller owns these marks; adding an existing id or removing an absent one changes
        // nothing but still bumps.
        if (running) RunningTiles.Add(tileId); else RunningTiles.Remove(tileId);
        Bump();
    }

    public void RecordFeedback(string tileId, bool ok, string message)
    {
        FeedbackByTile[tileId] = new TileFeedback(ok, message);
        // The replaced message's timer is cancelled so it cannot clear the new one early. Messages
        // at 0 s and 2 s clear at 5.5 s, not 3.5 s.
        if (_feedbackTimers.TryGetValue(tileId, out var old))
        {
            old.Cancel();
            old.Dispose();
        }
        var cts = new CancellationTokenSource();
        _feedbackTimers[tileId] = cts;
        Bump();
        _ = ClearFeedbackLaterAsync(tileId, cts.Token);
    }

    private async Task ClearFeedbackLaterAsync(string tileId, CancellationToken ct)
    {
        // A timer cancelled during the wait ends quietly.
        try { await Task.Delay(FeedbackDuration, ct); }
        catch (OperationCanceledException) { return; }
        OnUi(() =>
        {
            // This covers a replacement or Dispose that happens after the delay ends but before
            // the queued callback runs.
            if (ct.IsCancellationRequested) return;
            if (FeedbackByTile.Remove(tileId)) Bump();
        });
    }

    /// <summary>Done-toggle guarded against overlapping taps on the same task.</summary>
    public async Task ToggleTaskDoneAsync(string taskId)
    {
        if (_tasks is not { } store) return;
        // Returns if the task is unknown or a toggle for it is already running, since Add rejects
        // a duplicate id.
        if (store.Find(taskId) is not { } task || !TickingTasks.Add(taskId)) return;
        Bump();
        try
        {
            // Flips the done state read before the await; failures are swallowed and the store
            // keeps whatever it holds.
            await store.SetDoneAsync(taskId, !task.IsDone);
        }
        catch (Exception) { /* best-effort */ }
        finally
        {
            // Always releases the guard and bumps, even when the request fails.
            TickingTasks.Remove(taskId);
            Bump();
        }
    }

    public string BotName(string? profile)
    {
        // Empty profile means the default bot; roster bots use their display name; others fall
        // back to the kanban page helper.
        if (string.IsNullOrEmpty(profile)) return "Taltedex";
        if (Hub?.Bots.Bot(profile) is { } row) return row.Model.DisplayName;
        return IxdaZo.Features.Kanban.PageKit.BotName(profile);
    }

    public sealed record TasksFrame(string Title, int OpenCount, IReadOnlyList<TodoTask> Rows,
        int RemainingCount, bool Loading, string? EmptyNote);

    public TasksFrame TasksSnapshot(QuickTile tile, int maxRows)
    {
        // An empty or unknown view key falls back to Today. The title is the tile name, then the
        // view name, then "Today".
        var view = TodoView.FromKey(string.IsNullOrEmpty(tile.TaskView) ? "today" : tile.TaskView)
            ?? TodoView.Today;
        var title = string.IsNullOrWhiteSpace(tile.Name) ? tile.TaskViewName ?? "Today" : tile.Name;
        // Loading only while the first list is being fetched; once a list exists, refreshes show
        // the old data.
        if (_tasks == null || (!_tasks.HasList && _tasks.Loading))
            return new TasksFrame(title, 0, Array.Empty<TodoTask>(), 0, true, null);
        if (!_tasks.HasList)
            return new TasksFrame(title, 0, Array.Empty<TodoTask>(), 0, false,
                _tasks.NeedsAddOn ? "Tasks add-on required." : "Open Tasks to load.");
        var now = DateTimeOffset.Now;
        var zone = TimeZoneInfo.Local;
        var knownProfiles = Hub?.Bots.Rows.Select(r => r.Id).ToList() ?? new List<string>();
        // Groups the tasks for the view, drops Done groups and flattens the rest in group order.
        var all = TodoViews.Groups(_tasks.Tasks, view, _tasks.Sections, knownProfiles, now, zone, _tasks.Settings.Sort)
            .Where(g => g.Kind != TodoGroupKind.Done).SelectMany(g => g.Tasks).ToList();
        // At least one row is shown even when maxRows is zero or less. With 7 open tasks and
        // maxRows 5: 5 rows, OpenCount 7, RemainingCount 2.
        var shown = all.Take(Math.Max(1, maxRows)).ToList();
        var remaining = Math.Max(0, all.Count - shown.Count);
        // A view bound to a list names that list in the empty text; otherwise the tile's view name
        // is used.
        var sectionName = view.ListId is { } lid
            ? _tasks.Sections.FirstOrDefault(s => s.Id == lid)?.Name : null;
        return new TasksFrame(title, all.Count, shown, remaining, false,
            all.Count == 0 ? TodoViews.EmptyText(view, sectionName ?? tile.TaskViewName) : null);
    }

    public sealed record GoalSnapshot(Goal? Goal, double? Fraction, string Line,
        GoalPace? Pace, TodoTask? NextTask, bool Loading);

    public GoalSnapshot GoalData(QuickTile tile)
    {
        // Loading matches TasksSnapshot; a missing goal's text depends on whether the task list
        // has loaded.
        if (_tasks == null || (!_tasks.HasList && _tasks.Loading))
            return new GoalSnapshot(null, null, "Loading…", null, null, true);
        var goal = !string.IsNullOrEmpty(tile.GoalId) ? _tasks.FindGoal(tile.GoalId!) : null;
        if (goal == null)
            return new GoalSnapshot(null, null,
                _tasks.HasList ? "Goal not found on this gateway." : "Open Tasks to load goals.",
                null, null, false);
        var now = DateTimeOffset.Now;
        var zone = TimeZoneInfo.Local;
        var fraction = GoalViews.Fraction(goal, _tasks.Tasks);
        // Inactive goals show their status line (empty when there is none) and no next task; pace
        // is computed for every state.
        var line = goal.State != GoalState.Active
            ? GoalViews.StatusLine(goal, now, zone) ?? ""
            : GoalViews.Line(goal, _tasks.Tasks, now, zone);
        var pace = GoalViews.Pace(goal, _tasks.Tasks, now, zone);
        var next = goal.State == GoalState.Active ? GoalViews.NextTask(goal, _tasks.Tasks) : null;
        return new GoalSnapshot(goal, fraction, line, pace, next, false);
    }

    public sealed record JobSnapshot(CronJob? Job, string Title, string Subtitle, bool Running,
        bool Failed, bool Overdue, bool Paused, DateTimeOffset? NextRunAt);

    public JobSnapshot JobData(QuickTile tile)
    {
        // Placeholder when the list isn't loaded or the tile has no job key; "Open Jobs to load"
        // appears only when no store exists.
        if (Jobs is not { HasList: true } store || string.IsNullOrEmpty(tile.Job))
            return new JobSnapshot(null, tile.Name, Jobs == null ? "Open Jobs to load" : "Job unavailable",
                false, false, false, false, null);
        // Matched by Key; a job not found gives the tile's stored job name and a "Not on this
        // gateway" subtitle.
        var job = store.Jobs.FirstOrDefault(j => j.Key == tile.Job);
        if (job == null)
            return new JobSnapshot(null, tile.JobName ?? tile.Name, "Not on this gateway", false, false, false, false, null);
        var now = DateTimeOffset.Now;
        var running = JobWords.IsRunning(job);
        return new JobSnapshot(job,
            store.Title(job),
            JobWords.RowSubtitle(job, now, TimeZoneInfo.Local, running),
            running, JobWords.LastRunFailed(job),
            JobWords.NextRunOverdue(job, now) != null,
            JobWords.IsPaused(job),
            PagesDate.Parse(job.NextRunAt));
    }

    public IReadOnlyList<JobSnapshot> UpcomingJobs(int limit)
    {
        if (Jobs is not { HasList: true } store) return Array.Empty<JobSnapshot>();
        var now = DateTimeOffset.Now;
        var zone = TimeZoneInfo.Local;
        // Paused jobs are left out, so Paused is false. Order: running first, then failed or
        // overdue, then soonest next run, with no or unparsed next run last. At least one item is
        // returned.
        return store.Jobs.Where(j => !JobWords.IsPaused(j))
            .Select(j =>
            {
                var running = JobWords.IsRunning(j);
                return new JobSnapshot(j, store.Title(j),
                    JobWords.RowSubtitle(j, now, zone, running),
                    running, JobWords.LastRunFailed(j),
                    JobWords.NextRunOverdue(j, now) != null, false,
                    PagesDate.Parse(j.NextRunAt));
            })
            .OrderByDescending(s => s.Running)
            .ThenByDescending(s => s.Failed || s.Overdue)
            .ThenBy(s => s.NextRunAt ?? DateTimeOffset.MaxValue)
            .Take(Math.Max(1, limit))
            .ToList();
    }

    public sealed record KanbanSnapshot(string? BoardTitle, IReadOnlyList<(string Status, string Label, int Count)> Columns,
        IReadOnlyList<KanbanTask> TopCards, int TotalOpen, bool Loading);

    public KanbanSnapshot KanbanData(QuickTile tile, int maxCards)
    {
        // The loading and empty frames use the tile's board name or tile name; a loaded board
        // prefers the tile's board name, then the store's title.
        var title = tile.BoardName ?? tile.Name;
        if (_kanban == null || (_kanban.Board == null && _kanban.LoadingBoard))
            return new KanbanSnapshot(title, Array.Empty<(string, string, int)>(), Array.Empty<KanbanTask>(), 0, true);
        if (_kanban.Board is not { } board)
            return new KanbanSnapshot(title, Array.Empty<(string, string, int)>(), Array.Empty<KanbanTask>(), 0, false);
        var actualTitle = !string.IsNullOrEmpty(tile.BoardName) ? tile.BoardName : _kanban.BoardTitle;
        var counts = KanbanModel.StatusCounts(board);
        // Stage order comes from the board's own column names. A stage missing from the status
        // counts shows 0.
        var stageOrder = KanbanModel.ChipOrder(board.Columns.Select(c => c.Name));
        // Every board stage left → right, done omitted.
        var columns = new List<(string Status, string Label, int Count)>();
        foreach (var status in stageOrder)
        {
            if (status == "done") continue;
            columns.Add((status, KanbanModel.Label(status), counts.GetValueOrDefault(status)));
        }
        // The open total counts only the non-done stages listed.
        int openTotal = columns.Sum(c => c.Count);
        IEnumerable<KanbanTask> cards;
        if (!string.IsNullOrEmpty(tile.ColumnStatus))
            cards = board.Columns.FirstOrDefault(c => c.Name == tile.ColumnStatus)?.Tasks
                    ?? Array.Empty<KanbanTask>();
        else
            // Default: a "today" glance at the pipeline — newest across active stages (done omitted).
            cards = stageOrder.Where(s => s != "done")
                .SelectMany(s => board.Columns.FirstOrDefault(c => c.Name == s)?.Tasks ?? Array.Empty<KanbanTask>());
        // maxCards is floored at 0, so a negative value gives no cards rather than one.
        return new KanbanSnapshot(actualTitle, columns, cards.Take(Math.Max(0, maxCards)).ToList(), openTotal, false);
    }

    // ── Home feed (attention items / page badges) ────

    public enum AttentionTone { Critical, Warning, Accent, Working }

    /// <summary>
    /// Each target is a record, so callers can match on the destination; only BotChat carries data,
    /// the bot profile.
    /// </summary>
    public abstract record AttentionTarget
    {
        public sealed record BotChat(string Profile) : AttentionTarget;
        public sealed record Tasks : AttentionTarget;
        public sealed record Kanban : AttentionTarget;
        public sealed record Jobs : AttentionTarget;
        public sealed record Subagents : AttentionTarget;
        public sealed record CommandCenter : AttentionTarget;
    }

    public sealed record AttentionItem(string Id, string Title, string Subtitle, string Badge,
        AttentionTone Tone, AttentionTarget Target);

    public IReadOnlyList<AttentionItem> AttentionItems(int limit = 8)
    {
        // Items are added in priority order and the list is cut to the limit at the end, so later
        // groups are dropped first: approvals, bot attention, up to 3 tasks, 2 blocked cards, 2
        // overdue jobs, gateway, subagents, 2 working bots.
        var items = new List<AttentionItem>();

        var hub = Hub;
        if (hub != null)
        {
            foreach (var row in hub.Bots.Rows.Where(r => !r.Hidden && !string.IsNullOrEmpty(r.NeedsInput)))
                items.Add(new AttentionItem("bot-input-" + row.Id, row.Model.DisplayName, row.NeedsInput!,
                    "Approval", AttentionTone.Critical, new AttentionTarget.BotChat(row.Id)));
            // Bots that already have an approval item are skipped, so each bot shows at most one
            // of these two.
            foreach (var row in hub.Bots.Rows.Where(r => !r.Hidden && string.IsNullOrEmpty(r.NeedsInput) && !string.IsNullOrEmpty(r.Attention)))
                items.Add(new AttentionItem("bot-attn-" + row.Id, row.Model.DisplayName, row.Attention!,
                    "Attention", AttentionTone.Warning, new AttentionTarget.BotChat(row.Id)));
        }

        if (_tasks is { HasList: true })
        {
            foreach (var task in _tasks.Tasks.Where(t => !t.IsDone && TodoViews.WaitsOnYou(t)).Take(3))
            {
                // Names the helper bot if set, else "Task"; the subtitle depends on whether the
                // status is "needs_you".
                var who = !string.IsNullOrEmpty(task.Helper) ? BotName(task.Helper) : "Task";
                items.Add(new AttentionItem("task-" + task.Id,
                    string.IsNullOrWhiteSpace(task.Title) ? "Untitled Task" : task.Title,
                    task.Status == "needs_you" ? $"{who} has a question" : $"{who} finished its part",
                    "Task", AttentionTone.Warning, new AttentionTarget.Tasks()));
            }
        }

        if (_kanban?.Board is { } board)
        {
            // Only cards in the column named "blocked" are listed, at most two.
            foreach (var task in (board.Columns.FirstOrDefault(c => c.Name == "blocked")?.Tasks
                                  ?? Array.Empty<KanbanTask>()).Take(2))
                items.Add(new AttentionItem("kanban-" + task.Id, task.Title, "Blocked on Kanban",
                    "Blocked", AttentionTone.Critical, new AttentionTarget.Kanban()));
        }

        if (Jobs is { HasList: true } jobsStore)
        {
            var now = DateTimeOffset.Now;
            // Only jobs in the overdue section; the subtitle says whether the last run failed.
            foreach (var job in jobsStore.Jobs.Where(j => JobWords.Section(j, now) == JobSection.NeedsAttention).Take(2))
                items.Add(new AttentionItem("job-" + job.Key, jobsStore.Title(job),
                    JobWords.LastRunFailed(job) ? "Last run failed" : "Overdue",
                    "Job", AttentionTone.Critical, new AttentionTarget.Jobs()));
        }

        // A stopped gateway replaces the platform check, so at most one gateway item appears. One
        // down platform is named; three give "3 Platforms Down".
        if (GatewayStatus is { GatewayRunning: false })
            items.Add(new AttentionItem("gw-stopped", "Messaging Stopped", "Gateway messaging is not running",
                "Gateway", AttentionTone.Critical, new AttentionTarget.CommandCenter()));
        else if (GatewayStatus is { } status)
        {
            var down = status.Platforms.Where(p => p.IsDown).ToList();
            if (down.Count > 0)
                items.Add(new AttentionItem("gw-platforms", down.Count == 1 ? down[0].Name + " Down"
                        : $"{down.Count} Platforms Down", "Check Status & Maintenance",
                    "Gateway", AttentionTone.Warning, new AttentionTarget.CommandCenter()));
        }

        if (ActiveSubagents > 0)
            items.Add(new AttentionItem("subagents",
                ActiveSubagents == 1 ? "1 Subagent Running" : $"{ActiveSubagents} Subagents Running",
                "Inspect live activity in Spawn Tree", "Live",
                AttentionTone.Working, new AttentionTarget.Subagents()));

        // Working bots last, and never in place of an approval or attention item.
        if (hub != null)
        {
            // Bots needing input are left out, but a working bot with an attention item can appear
            // twice.
            foreach (var row in hub.Bots.Rows.Where(r => !r.Hidden && r.IsWorking && string.IsNullOrEmpty(r.NeedsInput)).Take(2))
                items.Add(new AttentionItem("bot-work-" + row.Id, row.Model.DisplayName,
                    !string.IsNullOrEmpty(row.Step) ? row.Step! : "Working…",
                    "Working", AttentionTone.Working, new AttentionTarget.BotChat(row.Id)));
        }

        // The limit is at least 1.
        return items.Take(Math.Max(1, limit)).ToList();
    }

    /// <summary>Default sidebar badge (big number, pulse?) — home page badges by kind.</summary>
    public (string Label, bool Pulse)? PageBadgeFor(string pageId)
    {
        // Returns a count label and whether it pulses; counts needing action pulse, informational
        // counts don't. Null means nothing to show or data not loaded.
        if (string.IsNullOrEmpty(pageId)) return null;
        switch (pageId)
        {
            case "tasks":
                if (_tasks is not { HasList: true }) return null;
                // Tasks waiting on you pulse; otherwise the badge shows the Today view's open
                // count.
                var needs = _tasks.Tasks.Count(t => !t.IsDone && TodoViews.WaitsOnYou(t));
                if (needs > 0) return (needs.ToString(), true);
                var open = TodoViews.OpenCount(_tasks.Tasks, TodoView.Today, _tasks.Sections,
                    DateTimeOffset.Now, TimeZoneInfo.Local);
                return open > 0 ? (open.ToString(), false) : null;
            case "bots":
                if (Hub is not { Bots.HasRoster: true }) return null;
                // Bots needing input or attention pulse; otherwise the unread count shows.
                var attention = Hub.Bots.Rows.Count(r => !r.Hidden && (!string.IsNullOrEmpty(r.NeedsInput)
                    || !string.IsNullOrEmpty(r.Attention)));
                if (attention > 0) return (attention.ToString(), true);
                var unread = Hub.Bots.Rows.Count(r => !r.Hidden && r.Unread);
                return unread > 0 ? (unread.ToString(), false) : null;
            case "jobs":
                if (Jobs is not { HasList: true } jobs) return null;
                var now = DateTimeOffset.Now;
                // Overdue jobs pulse; otherwise running jobs show.
                var overdue = jobs.Jobs.Count(j => JobWords.Section(j, now) == JobSection.NeedsAttention);
                if (overdue > 0) return (overdue.ToString(), true);
                var running = jobs.Jobs.Count(JobWords.IsRunning);
                return running > 0 ? (running.ToString(), false) : null;
            case "kanban":
                if (_kanban?.Board is not { } board) return null;
                var counts = KanbanModel.StatusCounts(board);
                // Blocked cards pulse; otherwise cards in the running stage show.
                var blocked = counts.GetValueOrDefault("blocked");
                if (blocked > 0) return (blocked.ToString(), true);
                var doing = counts.GetValueOrDefault("running");
                return doing > 0 ? (doing.ToString(), false) : null;
            case "command-center":
                if (GatewayStatus == null) return null;
                // A stopped gateway shows a pulsing "Off"; otherwise the badge pulses with the
                // number of down platforms.
                if (GatewayStatus.GatewayRunning == false) return ("Off", true);
                var down = GatewayStatus.Platforms.Count(p => p.IsDown);
                return down > 0 ? (down.ToString(), true) : null;
            default:
                return null;
        }
    }

    // ── Tile Studio browser world ──

    /// <summary>Layer the catalog's live-label maps onto a base world.
    /// Every non-null map is <b>authoritative</b> (empty = known-but-empty);
    /// the caller decides which maps are ready before passing it.</summary>
    public QuickTileWorld FillWorld(QuickTileWorld baseWorld, FavoriteTiles? dashboardTiles)
    {
        // A null map means not ready; a non-null map, even empty, is complete. Grouping by id
        // before ToDictionary keeps the first entry for a duplicate id instead of throwing. Rooms
        // are gated on the bot roster, sessions on loaded sessions.
        var rooms = Hub is { Bots.HasRoster: true }
            ? Hub.Groups.Rows().GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First().Name)
            : null;
        var sessions = Hub is { Sessions.Loaded: true }
            ? Hub.Sessions.LiveSummaries().GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First().Title)
            : null;
        IReadOnlyDictionary<string, string>? goals = null;
        IReadOnlyDictionary<string, string>? lists = null;
        bool? tasksEnabled = null;
        // Goals, lists and the enabled flag come only from a loaded task list; otherwise all three
        // stay null.
        if (_tasks is { HasList: true })
        {
            goals = _tasks.Goals.GroupBy(g => g.Id)
                .ToDictionary(g => g.Key, g => g.First().Shown);
            lists = _tasks.Sections.GroupBy(s => s.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
            tasksEnabled = _tasks.Settings.Enabled;
        }
        IReadOnlyDictionary<string, string>? boards = null;
        if (_kanban?.Boards is { } kanbanBoards)
            boards = kanbanBoards.Boards.GroupBy(b => b.Slug)
                .ToDictionary(g => g.Key,
                    g => KanbanModel.BoardTitle(g.First().Slug, g.First().Name));
        IReadOnlyDictionary<string, string>? pins = null;
        IReadOnlyDictionary<string, string>? pages = null;
        // Pin names come from the dashboard tiles' own naming, and pages from their names, only
        // once the dashboard reports ready.
        if (dashboardTiles is { Ready: true })
        {
            pins = dashboardTiles.VisiblePins.GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => dashboardTiles.Name(g.First()));
            pages = dashboardTiles.Pages.GroupBy(p => p.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);
        }
        // The with copy replaces every listed property of the base world, including with null when
        // a source isn't ready.
        return baseWorld with
        {
            Pins = pins,
            Rooms = rooms,
            Sessions = sessions,
            Goals = goals,
            TaskLists = lists,
            DashboardPages = pages,
            Boards = boards,
            TasksEnabled = tasksEnabled,
            CurrentGatewayId = AppState.Client?.AccountId,
        };
    }

    /// <summary>
    /// The result of a tile action, shown on the tile until its timer clears it.
    /// </summary>
    public sealed record TileFeedback(bool Ok, string Message);
}
