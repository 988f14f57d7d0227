using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Jobs;

/// <summary>
/// Holds one scope's jobs list, painted from the cache at once and refreshed by change events, a
/// backstop timer and due-run timers. It also tracks busy, in-flight and still-running marks per
/// job key.
/// </summary>
public sealed class JobsStore : IDisposable
{
    /// <summary>What the user is told when edits are off for this gateway.</summary>
    public const string ReadOnlyNotice = "Changes are off for this gateway.";

    public const int CacheLimit = 300000;
    public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Prefix lengths tried, longest first, when the list is written to the cache.</summary>
    public static readonly int[] JobPrefixes = { 500, 250, 125, 62, 31 };

    public JobsApi Api { get; }
    private readonly IJobsCache? _cache;

    public bool ReadOnlyGateway { get; set; }

    // === Read state =========================================================

    public string Scope { get; private set; }
    public bool HasList { get; private set; }
    public bool Loading { get; private set; }
    public string? LoadError { get; private set; }
    public bool ChangeEvents { get; private set; } = true;
    public IReadOnlyList<CronJob> Jobs { get; private set; } = Array.Empty<CronJob>();
    public IReadOnlyDictionary<string, string> Casing { get; private set; } = new Dictionary<string, string>();

    /// <summary>Change notices seen.</summary>
    public int ChangeTick { get; private set; }

    /// <summary>Clean reads of the whole list, for tests.</summary>
    public int ListReads { get; private set; }

    public event Action? Changed;
    public event Action<string>? RefreshFailed;
    public event Action<string>? JobRemoved;

    private void Notify() => Changed?.Invoke();

    public JobsStore(JobsApi api, IJobsCache? cache = null, string scope = "all", JobsStoreTiming? timing = null)
    {
        Api = api;
        _cache = cache;
        Scope = scope;
        Timing = timing ?? JobsStoreTiming.Standard;
        PaintFromCache();
    }

    // === Blueprints =========================================================

    public HashSet<string> DeletedHere { get; } = new();

    /// <summary>Blueprints for each profile asked of. The gateway remembers no profile, so each Create carries its own.</summary>
    public Dictionary<string, List<Blueprint>> BlueprintsByProfile { get; } = new();

    /// <summary>When each profile's blueprints were last asked for, so the list read asks at most once a minute.</summary>
    private readonly Dictionary<string, DateTimeOffset> _blueprintsReadAt = new();

    /// <summary>One read of runs per job, because several asks can arrive at the same moment and each would open its own read.</summary>
    private readonly Dictionary<string, (DateTimeOffset Started, Task<List<CronRun>> Read)> _runReads = new();

    private static string CacheName(string scope) => "jobs-" + scope;
    private static string BlueprintsName(string profile) => "blueprints-" + profile;

    /// <summary>Paint the last jobs list kept, so opening over it does not sit behind a spinner.</summary>
    private void PaintFromCache()
    {
        PaintBlueprintsFromCache();

        var raw = _cache?.Read(CacheName(Scope));
        if (raw is { })
        {
            var root = J.Parse(raw);
            if (root is { })
            {
                // Accepts either an object holding "value" or the list itself.
                SetJobs(CronJob.List(J.Get(root, "value") ?? root));
                HasList = true;
                return;
            }
        }
        // An unreadable or absent cache clears the list, so another scope's jobs are never left on
        // screen.
        Jobs = Array.Empty<CronJob>();
        HasList = false;
    }

    /// <summary>The biggest copy of the list that fits maxBytes, or null.</summary>
    public static string? FittingJobs(IReadOnlyList<CronJob> list, double at, int maxBytes)
    {
        var tried = new HashSet<int>();
        foreach (var limit in JobPrefixes)
        {
            // When the list is shorter than a prefix, several prefixes give the same count. For a
            // list of 100, the counts are 100, 100, 100, 62 and 31, and 100 is tried only once. An
            // empty list gives count 0 and always fits.
            var count = Math.Min(limit, list.Count);
            if (!tried.Add(count))
                continue;

            var jobs = new JsonArray(list.Take(count).Select(j => (JsonNode?)j.ToJson()).ToArray());
            // "at" is Unix milliseconds. PaintFromCache reads only "value", and also accepts a
            // bare array.
            var text = new JsonObject { ["at"] = at, ["value"] = jobs }.ToJsonString();
            if (text.Length <= maxBytes)
                return text;
        }
        return null;
    }

    private void PaintBlueprintsFromCache()
    {
        var profile = ListProfile;
        // Memory wins over the cache, so a fresher read is never replaced by an older cached copy.
        if (!BlueprintsByProfile.ContainsKey(profile)
            && _cache?.Read(BlueprintsName(profile)) is { } raw
            && J.Parse(raw) is { } root)
        {
            BlueprintsByProfile[profile] = Blueprint.List(root);
        }
    }

    /// <summary>Jobs ordered by the name a person reads, with numbers compared as numbers.</summary>
    private void SetJobs(IEnumerable<CronJob> list)
    {
        // Working marks are joined by key on every set, so a list from the gateway or from the
        // cache carries the latest marks.
        var withBot = list.Select(j => j with { BotWorking = _botWorking.GetValueOrDefault(j.Key) }).ToList();
        var casing = JobWords.KnownWordCasing(withBot.Select(JobWords.JobTitle));
        Casing = casing;

        var ordered = new List<CronJob>();
        ordered.AddRange(withBot
            .Select(j => (Job: j, Title: JobWords.HumanJobTitle(JobWords.JobTitle(j), casing)))
            .OrderBy(x => x.Title, NaturalComparer.Instance)
            .Select(x => x.Job));
        Jobs = new ValueList<CronJob>(ordered);
    }

    /// <summary>"User requests", not "job 1270" — unless the bot actually named it that.
    /// Resolved here, where the list and its casing live, so a sheet never has to be handed either.</summary>
    public string Title(CronJob job) => JobWords.HumanJobTitle(JobWords.JobTitle(job), Casing);

    public CronJob? Job(string key) => Jobs.FirstOrDefault(j => j.Key == key);

    /// <summary>
    /// The "all" scope takes its blueprints from the "default" profile.
    /// </summary>
    public string ListProfile => Scope == "all" ? "default" : Scope;

    /// <summary>What the picker would offer for the scope being read. Never another profile's list.</summary>
    public List<Blueprint> Blueprints =>
        BlueprintsByProfile.GetValueOrDefault(ListProfile) ?? new List<Blueprint>();

    // === Visibility and refreshing ==========================================

    public void SetScope(string next)
    {
        if (next == Scope)
            return;

        Scope = next;
        // Bumped so a read still out for the old scope is dropped. That read also checks scope.
        Interlocked.Increment(ref _readGeneration);
        LoadError = null;

        // The new scope's own cache, not the last one's, so the old scope's jobs are not shown
        // under the new one until the read comes back.
        PaintFromCache();
        Notify();
        RefreshAsync();
    }

    /// <summary>Something opened on screen. A settle burst of appear/disappear is one observation.</summary>
    public void NoteAppear()
    {
        // Only the change from nothing showing to something showing acts. Nested appears just
        // count.
        if (Interlocked.Increment(ref _showing) != 1)
            return;

        Notify();

        // A read that landed in the last 30 s is reused. None at all forces one.
        if (_lastRead is not { } last || DateTimeOffset.Now - last > TimeSpan.FromSeconds(30))
            RefreshAsync();

        StartBackstop();
        ArmDueRead();
    }

    public void NoteDisappear()
    {
        if (Interlocked.Decrement(ref _showing) > 0)
            return;

        // Clamps at zero, so an unmatched disappear cannot leave the count negative and hide the
        // next appear.
        _showing = 0;
        Notify();
        // Both timers are restarted because their gaps depend on whether anything is showing.
        StartBackstop();
        ArmDueRead();
    }

    /// <summary>Someone is looking.</summary>
    public bool IsShowing => Volatile.Read(ref _showing) > 0;

    /// <summary>A change is not a read request but a sign one is due: the file changed and the
    /// gateway has not said anything about it yet. A burst is one read, no sooner than
    /// Timing.ChangeGap after the last one.</summary>
    public void CronChanged()
    {
        ChangeTick++;

        CancellationToken token;
        lock (_lock)
        {
            // While one delayed read is pending, later changes in the burst only bump ChangeTick
            // and return here, before Notify.
            if (_throttle is { } || _life.IsCancellationRequested)
                return;

            _throttle = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            token = _throttle.Token;
        }

        // With no read yet, wait starts at ChangeGap and becomes zero, so the first change reads
        // at once. Say ChangeGap is 10 s and the last read was 4 s ago: the read waits 6 s.
        var wait = _lastRead is { } last ? DateTimeOffset.Now - last : Timing.ChangeGap;
        wait = wait >= Timing.ChangeGap ? TimeSpan.Zero : Timing.ChangeGap - wait;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(wait, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }

            // Cleared before the read starts, so a change during the read schedules one more read
            // instead of being lost.
            lock (_lock) _throttle = null;
            await RefreshAsync().ConfigureAwait(false);
        });

        Notify();
    }

    /// <summary>The gateway is there. It may have come back with events the watcher missed, so the
    /// copy here is read again now rather than whenever the next backstop happens to fire.</summary>
    public void GatewayReady(bool changeEvents)
    {
        ChangeEvents = changeEvents;
        // A ready gateway may have marks again, so they are asked for on the next read.
        _botWorkingMissing = false;
        StartBackstop();
        // A read started within 5 s is taken as already covering this.
        if (_lastStart is { } last && DateTimeOffset.Now - last < TimeSpan.FromSeconds(5))
            return;
        RefreshAsync();
    }

    public JobsStoreTiming Timing { get; }

    public static TimeSpan BackstopGap(bool changeEvents, bool runOut, bool onScreen, JobsStoreTiming? timing = null)
    {
        var t = timing ?? JobsStoreTiming.Standard;
        if (!changeEvents)
            return t.BackstopWithoutEvents;
        if (runOut)
            return onScreen ? t.BackstopWithoutEvents : t.BackstopWorkOutOffScreen;
        return t.Backstop;
    }

    public void StartBackstop()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            _backstop?.Cancel();
            if (_life.IsCancellationRequested)
                return;
            cts = _backstop = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        }

        // The gap is fixed when the loop starts. A change to ChangeEvents, _runOut or showing only
        // takes effect through another StartBackstop.
        var gap = BackstopGap(ChangeEvents, _runOut, _showing > 0, Timing);
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try { await Task.Delay(gap, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                await RefreshAsync().ConfigureAwait(false);
            }
        });
    }

    /// <summary>Seconds until a read is needed for a run that is due: a little after its date, or, for one
    /// already late, after a breathing gap that grows with how late it is, and not at all once that would fall
    /// outside Timing.DueWindow. Off screen the gap is at least Timing.DueRecheckOffScreen. Null when nothing is due.</summary>
    public static double? NextDueRead(IEnumerable<CronJob> jobs, DateTimeOffset now, JobsStoreTiming? timing = null, bool onScreen = true)
    {
        var t = timing ?? JobsStoreTiming.Standard;
        var recheck = onScreen ? t.DueRecheck : Math.Max(t.DueRecheck, t.DueRecheckOffScreen);

        double? soonest = null;
        foreach (var j in jobs)
        {
            // Only Enabled == false skips. A null Enabled counts as enabled. A NextRunAt that does
            // not parse is skipped below.
            if (j.Enabled == false
                || JobWords.WorkIsOut(j)
                || JobWords.JobState(j) is "paused" or "completed" or "disabled")
                continue;

            if (PagesDate.Parse(j.NextRunAt, null) is not { } next)
                continue;

            var away = (next - now).TotalSeconds;
            double wait;
            // Not yet due, or less than DueLead past due: read DueLead after the due time. With
            // DueLead 5, a run due in 30 s reads in 35 s, and one due 2 s ago reads in 3 s.
            if (away > -t.DueLead)
            {
                wait = away + t.DueLead;
            }
            else
            {
                // Late runs wait at least as long as they are late, so rechecks space out. With
                // recheck 30 and DueWindow 600, a run 100 s late waits 100 s because 200 <= 600. A
                // run 400 s late is dropped because 800 > 600.
                var late = -away;
                var breathe = Math.Max(recheck, late);
                if (late + breathe > t.DueWindow)
                    continue;
                wait = breathe;
            }

            soonest = Math.Min(soonest ?? wait, wait);
        }
        return soonest;
    }

    /// <summary>Called where the book changes, not from the backstop: a steady tick would re-read the
    /// whole book on every lap through the day while nothing had moved, and would only land the read
    /// at the end of its own gap.</summary>
    private void ArmDueRead()
    {
        CancellationTokenSource cts;
        double s;
        lock (_lock)
        {
            _due?.Cancel();
            _due?.Dispose();
            _due = null;
            if (_life.IsCancellationRequested || NextDueRead(Jobs, DateTimeOffset.Now, Timing, _showing > 0) is not { } d)
                return;

            s = d;
            cts = _due = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        }

        _ = Task.Run(async () =>
        {
            // Capped at a day. A clean read at that point arms the next due read again.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(s, 86_400)), cts.Token).ConfigureAwait(false); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            await RefreshAsync().ConfigureAwait(false);
        });
    }

    public void Stop()
    {
        lock (_lock)
        {
            _backstop?.Cancel();
            _due?.Cancel();
            _throttle?.Cancel();
            _throttle = null;
        }
    }

    public void Dispose()
    {
        Stop();
        // After _life is cancelled, every timer start returns early, and callers waiting on the
        // read gate leave.
        _life.Cancel();
    }

    /// <summary>Wall time of the last clean read. Null until one lands.</summary>
    private DateTimeOffset? _lastRead;

    /// <summary>One read at a time, and a caller that arrives while one is running waits for it and
    /// leaves when that read already covered its ask.</summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _backstop;
    private CancellationTokenSource? _due;
    private CancellationTokenSource? _throttle;
    private long _asked;
    private long _served;

    /// <summary>A reset or a delete supersedes whatever read was already on its way back.</summary>
    private int _readGeneration;

    public async Task RefreshAsync()
    {
        // Each call takes a ticket, and a read covers every ticket issued before it started. Say A
        // takes 1 and starts reading. B takes 2 and C takes 3 while it runs. When A finishes,
        // _served is 1. B then enters with 1 < 2 and reads once for tickets up to 3. C enters,
        // sees 3 >= 3 and leaves without reading.
        var asked = Interlocked.Increment(ref _asked);

        try { await _readGate.WaitAsync(_life.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        try
        {
            // A read that began after this ticket was issued has already answered it.
            if (Interlocked.Read(ref _served) >= asked)
                return;

            // Count up to here, not past it, so a caller arriving during this read still gets one.
            var covers = Interlocked.Read(ref _asked);
            await PerformRefreshAsync().ConfigureAwait(false);
            // Only set once the read returns normally. A read that throws leaves _served where it
            // was, so the next caller still reads.
            Interlocked.Exchange(ref _served, covers);
        }
        finally { _readGate.Release(); }
    }

    private async Task PerformRefreshAsync()
    {
        // Taking a fresh generation here means a later SetScope, Reset or SupersedeListRead bumps
        // past it, and this read's answer is then dropped.
        var generation = Interlocked.Increment(ref _readGeneration);
        _lastStart = DateTimeOffset.Now;

        var scope = Scope;
        // The blueprints are read with the list, rate-limited and in the background: opening a job
        // needs them and must not wait for them.
        _ = LoadBlueprintsIfStaleAsync(ListProfile);

        Loading = true;
        Notify();

        try
        {
            var askWorking = !_botWorkingMissing;
            var working = askWorking ? BotWorkingAnswer() : Task.FromResult<(bool Known, Dictionary<string, string>? Marked)>((true, null));

            // A 500 while the gateway restarts is answered by the same read a moment later.
            // Retry that once, and only that — a slow answer is not retried.
            var list = await ReadWithRetryAsync(() => Api.ListAsync(scope)).ConfigureAwait(false);
            var (workKnown, marked) = await working.ConfigureAwait(false);

            // Checked after both awaits. A superseded read must not overwrite the list, the marks,
            // the timers or the cache for the current scope.
            if (generation != _readGeneration || scope != Scope)
                return;

            // The marks are swapped under the lock together with SetJobs, because SetJobs overlays
            // them onto each job.
            lock (_lock)
            {
                if (!askWorking)
                    _botWorking = new Dictionary<string, string>();
                else if (workKnown && marked is null)
                {
                    // The gateway answered but has no marks to give; stop asking until it is ready again.
                    _botWorkingMissing = true;
                    _botWorking = new Dictionary<string, string>();
                }
                else if (workKnown)
                {
                    _botWorking = marked!;
                    _botWorkingFailed = false;
                }
                else
                {
                    // One failed read keeps the last marks; a second in a row drops them.
                    if (_botWorkingFailed)
                        _botWorking = new Dictionary<string, string>();
                    _botWorkingFailed = true;
                }
                SetJobs(list);
            }

            var runOut = Jobs.Any(JobWords.WorkIsOut);
            // The backstop gap depends on whether any work is out, so the timer restarts only when
            // that flips.
            if (runOut != _runOut)
            {
                _runOut = runOut;
                StartBackstop();
            }

            HasList = true;
            LoadError = null;
            _lastRead = DateTimeOffset.Now;
            SettleStillRunning();
            ListReads++;

            ArmDueRead();

            if (_cache is { })
            {
                // The biggest prefix of the list that fits is kept. A list too big for any of them
                // is not written at all: no copy is a blank that one answer fills, where a wrong
                // copy stays put.
                var fitted = FittingJobs(list, DateTimeOffset.Now.ToUnixTimeMilliseconds(), CacheLimit);
                // The cache name uses the scope captured at the start, so the write goes to the
                // scope that was read.
                if (fitted is not null)
                    _cache.Write(CacheName(scope), fitted);
                else
                    _cache.Delete(CacheName(scope));
            }
        }
        catch (GatewayException ex)
        {
            if (generation != _readGeneration || scope != Scope)
                return;

            var reason = JobErrors.Reason(ex);
            LoadError = reason;
            if (HasList)
                RefreshFailed?.Invoke(reason);
        }
        finally
        {
            // A superseded read leaves Loading to whoever holds the current generation.
            if (generation == _readGeneration)
                Loading = false;
            Notify();
        }
    }

    private static async Task<T> ReadWithRetryAsync<T>(Func<Task<T>> read)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (GatewayException ex) when (ex.Code == "http" && ex.Status >= 500 && !JobErrors.IsSlowAnswer(ex))
        {
            await Task.Delay(500).ConfigureAwait(false);
            return await read().ConfigureAwait(false);
        }
    }

    /// <summary>Reads one job again. Known is false when the gateway could not say.</summary>
    public async Task<(bool Known, CronJob? Job)> ReloadAsync(CronJob job)
    {
        try
        {
            var node = await Api.JobAsync(job.Id, job.Owner).ConfigureAwait(false);
            var fresh = CronJob.Parse(node);
            if (fresh is null)
            {
                // 200 with no value is the gateway not knowing, not the job going away, so the row stays.
                return (false, null);
            }

            Replace(fresh);
            return (true, fresh);
        }
        catch (GatewayException ex)
        {
            // 404 means the job is gone: the row goes and JobRemoved fires. Other errors say
            // nothing, and the row stays.
            if (JobErrors.Status(ex) == 404)
            {
                Remove(job.Key);
                JobRemoved?.Invoke(job.Key);
                return (true, null);
            }
            return (false, null);
        }
    }

    /// <summary>Reads a job's runs. An ask made within 250 ms of a read still on its way shares that read.</summary>
    public Task<List<CronRun>> LoadRunsAsync(CronJob job)
    {
        lock (_lock)
        {
            // An older read still running past 250 ms is not shared. A new read replaces its
            // entry.
            if (_runReads.TryGetValue(job.Key, out var recent)
                && !recent.Read.IsCompleted
                && DateTimeOffset.Now - recent.Started <= TimeSpan.FromMilliseconds(250))
                return recent.Read;

            var read = Api.RunsAsync(job.Id, job.Owner);
            _runReads[job.Key] = (DateTimeOffset.Now, read);
            return read;
        }
    }

    /// <summary>Markers keep their generation so a long call and a short one on the same job do not clear each other.</summary>
    private readonly Dictionary<string, int> _busy = new();
    private int _nextToken;

    /// <summary>Runs started here whose call has not come back.</summary>
    private readonly HashSet<string> _runInFlight = new();

    /// <summary>A run the gateway has not answered for, keyed to the last run time it started from.</summary>
    private readonly Dictionary<string, string> _stillRunning = new();

    /// <summary>When each still-running mark was set.</summary>
    private readonly Dictionary<string, DateTimeOffset> _stillRunningSince = new();

    /// <summary>Keys the book has since shown running.</summary>
    private readonly HashSet<string> _stillRunningSeenOut = new();

    private readonly object _lock = new();
    private int _showing;
    private bool _runOut;

    // === Still-running and busy bits. ======================================

    private Dictionary<string, string> _botWorking = new();
    private bool _botWorkingMissing;
    private bool _botWorkingFailed;
    public int WorkingCount => Jobs.Count(j => ShowsRunning(j) || JobWords.IsRunning(j));

    /// <summary>The bot's working marks. Known is false when the gateway did not answer.</summary>
    private async Task<(bool Known, Dictionary<string, string>? Marked)> BotWorkingAnswer()
    {
        try
        {
            var marked = await Api.BotWorkingAsync().ConfigureAwait(false);
            return (true, marked);
        }
        catch (GatewayException)
        {
            return (false, null);
        }
    }

    // === Busy bits ======================================================

    private int Mark(string key)
    {
        // Say a pause marks token 4 and a run then marks 5 on the same job. When the pause ends,
        // Clear(key, 4) finds 5 and leaves the marker, so the job stays busy until the run clears
        // it.
        int token;
        lock (_lock) _busy[key] = token = ++_nextToken;
        Notify();
        return token;
    }

    private void Clear(string key, int token)
    {
        bool cleared;
        lock (_lock)
        {
            cleared = _busy.TryGetValue(key, out var current) && current == token;
            if (cleared)
                _busy.Remove(key);
        }
        if (cleared)
            Notify();
    }

    public bool IsBusy(CronJob job)
    {
        lock (_lock) return _busy.ContainsKey(job.Key);
    }

    public bool IsStillRunning(CronJob job)
    {
        lock (_lock) return _stillRunning.ContainsKey(job.Key);
    }

    public bool ShowsRunning(CronJob job)
    {
        lock (_lock) return _runInFlight.Contains(job.Key) || _stillRunning.ContainsKey(job.Key);
    }

    public void SupersedeListRead()
    {
        // Only an in-flight list read can carry data from before the write. Bumping the generation
        // makes that read a no-op, and the write's own RefreshAsync then reads fresh.
        if (!Loading)
            return;

        Interlocked.Increment(ref _readGeneration);
        Loading = false;
    }

    public void Replace(CronJob job)
    {
        lock (_lock)
        {
            var list = Jobs.ToList();
            var index = list.FindIndex(j => j.Key == job.Key);
            // An unknown key is ignored, so a write answer for a job outside this list never adds
            // a row.
            if (index < 0)
                return;

            list[index] = job;
            SetJobs(list);
        }
        Notify();
    }

    public void Remove(string key)
    {
        lock (_lock)
        {
            // Removing keeps the sorted order, so no re-sort is needed.
            var next = new List<CronJob>();
            next.AddRange(Jobs.Where(j => j.Key != key));
            Jobs = new ValueList<CronJob>(next);
        }
        Notify();
    }

    private DateTimeOffset? _lastStart;

    // === Writes. ===========================================================

    public async Task<WriteResult> SetPausedAsync(CronJob job, bool pause)
    {
        if (ReadOnlyGateway)
            return new WriteResult(WriteKind.Refused);

        var token = Mark(job.Key);
        try
        {
            var node = await Api.PauseAsync(job.Id, job.Owner, pause).ConfigureAwait(false);
            if (CronJob.Parse(node) is { } changed)
            {
                if (changed.Profile is null) changed.Profile = job.Profile;
                SupersedeListRead();
                Replace(changed);
            }
            _ = RefreshAsync();
            return new WriteResult(WriteKind.Done, null);
        }
        catch (GatewayException ex)
        {
            return new WriteResult(WriteKind.Failed, JobErrors.Reason(ex));
        }
        finally { Clear(job.Key, token); }
    }

    public async Task<WriteResult> DeleteAsync(CronJob job)
    {
        if (ReadOnlyGateway)
            return new WriteResult(WriteKind.Refused);

        var token = Mark(job.Key);
        try
        {
            await Api.DeleteAsync(job.Id, job.Owner).ConfigureAwait(false);
            lock (_lock) DeletedHere.Add(job.Key);
            SupersedeListRead();
            Remove(job.Key);
            _ = RefreshAsync();
            return new WriteResult(WriteKind.Done, null);
        }
        catch (GatewayException ex)
        {
            // No JobRemoved and no refresh here. The row is simply dropped.
            if (JobErrors.Status(ex) == 404)
            {
                // Already gone is the goal, not a failure to show.
                Remove(job.Key);
                return new WriteResult(WriteKind.Done, null);
            }
            return new WriteResult(WriteKind.Failed, JobErrors.Reason(ex));
        }
        finally { Clear(job.Key, token); }
    }

    public async Task<RunResult> RunNowAsync(CronJob job)
    {
        if (ReadOnlyGateway)
            return new RunResult(RunKind.Refused);

        // Any busy marker, including a pause or delete in progress, blocks a run here.
        if (IsBusy(job))
            return new RunResult(RunKind.AlreadyRunning, "Job is already running or was claimed by another scheduler");

        var token = Mark(job.Key);
        lock (_lock) _runInFlight.Add(job.Key);
        try
        {
            var changed = await Api.RunOnceAsync(job.Id, job.Owner, Timing.RunTimeout).ConfigureAwait(false);
            if (changed is not null)
            {
                if (changed.Profile is null) changed.Profile = job.Profile;
                SupersedeListRead();
                Replace(changed);
            }
            _ = RefreshAsync();
            return new RunResult(RunKind.Started, null);
        }
        catch (RestorePauseException)
        {
            _ = RefreshAsync();
            return new RunResult(RunKind.RestorePauseFailed);
        }
        catch (GatewayException ex)
        {
            if (JobErrors.IsSlowAnswer(ex))
            {
                lock (_lock)
                {
                    // Keyed to the LastRunAt from before the run, so SettleStillRunning can tell
                    // when a newer run has landed.
                    _stillRunning[job.Key] = job.LastRunAt;
                    _stillRunningSince[job.Key] = DateTimeOffset.Now;
                    _stillRunningSeenOut.Remove(job.Key);
                }
                Notify();

                // A long run is looked at again after the recheck gap: the job itself, then the list.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(Timing.StillRunningRecheck).ConfigureAwait(false);
                    await ReloadAsync(job).ConfigureAwait(false);
                    await RefreshAsync().ConfigureAwait(false);
                });
                return new RunResult(RunKind.StillRunning);
            }

            // 409 comes from the gateway, the check above comes from this store. Both are reported
            // as AlreadyRunning.
            if (JobErrors.Status(ex) == 409)
                return new RunResult(RunKind.AlreadyRunning, JobErrors.Reason(ex));

            return new RunResult(RunKind.Failed, JobErrors.Reason(ex));
        }
        finally
        {
            lock (_lock) _runInFlight.Remove(job.Key);
            Clear(job.Key, token);
        }
    }

    /// <summary>Release runs the book now says are over: the job is gone or has a newer run, or the book showed it
    /// running and now does not. One the book never showed running is released once Timing.StillRunningGiveUp has passed.</summary>
    public void SettleStillRunning(DateTimeOffset? now = null)
    {
        var wall = now ?? DateTimeOffset.Now;
        lock (_lock)
        {
            // Copied with ToList because entries are removed inside the loop. The second value is
            // the LastRunAt recorded when the run began, not a time.
            foreach (var (key, since) in _stillRunning.ToList())
            {
                var job = Job(key);
                // A job that is gone, or whose LastRunAt has moved on to a newer run, falls
                // through and is released.
                if (job is not null && job.LastRunAt == since)
                {
                    if (JobWords.IsRunning(job))
                    {
                        _stillRunningSeenOut.Add(key);
                        continue;
                    }

                    // A missing start time defaults to wall, which gives an age of zero, so the
                    // mark is kept.
                    if (!_stillRunningSeenOut.Contains(key)
                        && wall - _stillRunningSince.GetValueOrDefault(key, wall) < Timing.StillRunningGiveUp)
                        continue;
                }

                _stillRunning.Remove(key);
                _stillRunningSince.Remove(key);
                _stillRunningSeenOut.Remove(key);
            }
        }
    }

    private JobEditResult EditFailure(GatewayException ex) =>
        new(EditKind.Failed, null, JobErrors.EditReason(ex), JobErrors.Status(ex), JobErrors.IsSlowAnswer(ex));

    public async Task<JobEditResult> CreateAsync(JsonNode body, string? profile)
    {
        if (ReadOnlyGateway)
            return new JobEditResult(EditKind.Refused);

        try
        {
            var node = await Api.CreateAsync(body, profile).ConfigureAwait(false);
            var made = CronJob.Parse(node);
            if (made is not null && made.Profile is null) made.Profile = profile;
            // Awaited, because Replace ignores keys not already in the list. A new job only
            // appears through this read.
            await RefreshAsync().ConfigureAwait(false);
            return new JobEditResult(EditKind.Done, made);
        }
        catch (GatewayException ex)
        {
            // A slow answer leaves it open whether the job was made, so the list is read again.
            if (JobErrors.IsSlowAnswer(ex))
                _ = RefreshAsync();
            return EditFailure(ex);
        }
    }

    public async Task<JobEditResult> UpdateAsync(CronJob job, JsonNode updates)
    {
        if (ReadOnlyGateway)
            return new JobEditResult(EditKind.Refused);

        try
        {
            var node = await Api.UpdateAsync(job.Id, job.Owner, updates).ConfigureAwait(false);
            var changed = CronJob.Parse(node);
            if (changed is not null && changed.Profile is null) changed.Profile = job.Profile;
            SupersedeListRead();
            if (changed is not null)
                Replace(changed);
            _ = RefreshAsync();
            return new JobEditResult(EditKind.Done, changed);
        }
        catch (GatewayException ex)
        {
            if (JobErrors.Status(ex) == 404)
            {
                // The job is gone: drop it here and say so.
                SupersedeListRead();
                Remove(job.Key);
                JobRemoved?.Invoke(job.Key);
                _ = RefreshAsync();
                return new JobEditResult(EditKind.Failed, null, "This job no longer exists.", 404);
            }

            if (JobErrors.IsSlowAnswer(ex))
                _ = RefreshAsync();
            return EditFailure(ex);
        }
    }

    public async Task<JobEditResult> InstantiateAsync(string key, IReadOnlyDictionary<string, string> values, string? profile)
    {
        if (ReadOnlyGateway)
            return new JobEditResult(EditKind.Refused);

        try
        {
            var node = await Api.InstantiateAsync(key, values, profile).ConfigureAwait(false);
            var made = CronJob.Parse(node);
            if (made is not null && made.Profile is null) made.Profile = profile;
            await RefreshAsync().ConfigureAwait(false);
            return new JobEditResult(EditKind.Done, made);
        }
        catch (GatewayException ex)
        {
            if (JobErrors.Status(ex) == 404)
            {
                // A missing blueprint means the picker's list is stale, so that profile is read
                // again.
                _ = LoadBlueprintsAsync(profile);
                return new JobEditResult(EditKind.Failed, null, "This blueprint is no longer available.", 404);
            }
            if (JobErrors.IsSlowAnswer(ex))
                _ = RefreshAsync();
            return EditFailure(ex);
        }
    }

    /// <summary>The profile's delivery platforms, read when the editor opens.</summary>
    public Task<List<DeliveryTarget>> DeliveryTargetsAsync(string? profile) => Api.DeliveryTargetsAsync(profile);

    /// <summary>The providers the box can reach for a model override.</summary>
    public Task<List<JobModelProvider>?> ModelProvidersAsync(string? profile) => Api.ModelProvidersAsync(profile);

    public async Task LoadBlueprintsIfStaleAsync(string? profile)
    {
        lock (_lock)
        {
            if (_blueprintsReadAt.TryGetValue(profile!, out var read) && DateTimeOffset.Now - read < TimeSpan.FromSeconds(60))
                return;
        }
        await LoadBlueprintsAsync(profile).ConfigureAwait(false);
    }

    public async Task<bool> LoadBlueprintsAsync(string? profile)
    {
        // Stamped before the call, so asks in the next minute do not stack up, and a failed read
        // also waits out the minute.
        lock (_lock) _blueprintsReadAt[profile!] = DateTimeOffset.Now;
        try
        {
            var found = await Api.BlueprintsAsync(profile).ConfigureAwait(false);
            bool changed;
            lock (_lock)
            {
                changed = !BlueprintsByProfile.TryGetValue(profile!, out var previous)
                    || !previous.SequenceEqual(found);
                // Notify only on a real change. The cache is still rewritten below.
                if (changed) BlueprintsByProfile[profile!] = found;
            }
            if (changed)
                Notify();
            _cache?.Write(BlueprintsName(profile!), new JsonObject { ["blueprints"] = BlueprintsJson(found) }.ToJsonString());
            return true;
        }
        catch (GatewayException)
        {
            return false;
        }
    }

    private static JsonArray BlueprintsJson(IEnumerable<Blueprint> list) => new(
        list.Select(b => (JsonNode?)new JsonObject
        {
            ["key"] = b.Key, ["title"] = b.Title, ["description"] = b.Description, ["category"] = b.Category,
            ["fields"] = new JsonArray(b.Fields.Select(f => (JsonNode?)new JsonObject
            {
                ["name"] = f.Name, ["type"] = f.Type, ["label"] = f.Label, ["default"] = f.DefaultValue,
                ["options"] = new JsonArray(f.Choices.Select(o => JsonValue.Create(o)).ToArray()),
                ["optional"] = f.Optional, ["strict"] = f.Strict, ["help"] = f.Help
            }).ToArray())
        }).ToArray());

    /// <summary>A bumped generation turns any read that was already on its way back into a no-op,
    /// and a cleared list keeps an old profile's answer off the screen before the new one comes back.</summary>
    public void Reset()
    {
        // This does not restart the timers. The next appear or GatewayReady does.
        Stop();
        Interlocked.Increment(ref _readGeneration);
        Jobs = Array.Empty<CronJob>();
        lock (_lock) _botWorking = new Dictionary<string, string>();
        HasList = false;
    }
}
