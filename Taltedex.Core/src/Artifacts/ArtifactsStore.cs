/*
 * Keeps a per-page list of artifact records that is limited to one bot scope, de-duplicated and
 * filtered by the hidden set. The list is painted first from a persisted index and then replaced
 * by background passes. A pass lists sessions from the source and hands them to the index, which
 * reads them and reports artifacts as it goes. Each pass captures a generation number, and
 * SetScope, RefreshAsync and Reset all bump that number and cancel the token, so a superseded pass
 * drops its results instead of overwriting newer state. Observers follow Changed, Notice and
 * SessionsRead.
 */
using System.Collections;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Artifacts;

public sealed class ArtifactsStore
{
    // ── Tunables ─────────────────────────────────────────────────────────────

    public const int WindowSize = 50;   // per bot
    /// <summary>
    /// Passed to Index.RunAsync on every pass as the aggregate retention limit.
    /// </summary>
    public const int Retain = 300;      // aggregate
    public const string All = "all";

    /// <summary>Fixed; not user settable.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(60);

    // ── Construction ─────────────────────────────────────────────────────────

    readonly IArtifactSource _source;

    /// <summary>
    /// The index is only constructed here; its contents are not loaded until Prepare runs. The
    /// Hidden subscription made here is removed again by Reset.
    /// </summary>
    public ArtifactsStore(IArtifactSource source, string indexFile, ArtifactHidden hidden, string scope = All)
    {
        _source = source;
        Hidden = hidden;
        Scope = scope;
        Index = new ArtifactIndex(indexFile);
        Hidden.Changed += HiddenChanged;
    }

    /// <summary>
    /// Re-filters the list already on screen, not the index, and raises Changed only when the count
    /// actually shrinks or grows.
    /// </summary>
    void HiddenChanged()
    {
        int before = Artifacts.Count;
        Artifacts = Hidden.Visible(Artifacts);
        if (Artifacts.Count != before) Changed?.Invoke();
    }

    // ── Observable state ─────────────────────────────────────────────────────

    public ArtifactIndex Index { get; }
    public ArtifactHidden Hidden { get; }
    public IArtifactSource Source => _source;
    /// <summary>
    /// Always replaced as a whole list and never mutated in place, so a reader holding the old
    /// reference sees a consistent snapshot.
    /// </summary>
    public IReadOnlyList<ArtifactRecord> Artifacts { get; private set; } = Array.Empty<ArtifactRecord>();
    public string Scope { get; private set; }
    /// <summary>
    /// Null means no count is known yet: either the index is not loaded, or it has no entries and
    /// no pass has shown anything.
    /// </summary>
    public int? Loaded { get; private set; }
    public bool Refreshing { get; private set; }
    public string? LoadError { get; private set; }
    public DateTime? LastPass { get; private set; }
    /// <summary>
    /// Cleared on every explicit refresh, so marks only last until the user asks to reload.
    /// </summary>
    public HashSet<string> Unavailable { get; } = new();

    /// <summary>Every local bot profile. Injected so the store never reads Taltedex host paths itself.</summary>
    public Func<IReadOnlyList<string>> ProfilesProvider { get; set; } = () => Array.Empty<string>();

    /// <summary>A bot’s Taltedex-UI display name for headers and toasts.</summary>
    public Func<string, string> DisplayName { get; set; } = p => p == "default" ? "Taltedex" : p;

    public event Action? Changed;
    public event Action<string, TimeSpan>? Notice;
    public event Action<IReadOnlyList<ArtifactSessionRow>>? SessionsRead;

    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    bool _prepared;
    /// <summary>
    /// Incremented by SetScope, RefreshAsync and Reset; a pass whose captured value no longer
    /// matches discards everything it finds.
    /// </summary>
    int _passGeneration;
    CancellationTokenSource? _pass;

    public void Prepare()
    {
        // Guards against repainting, so repeated PageShown calls load the index only once.
        if (_prepared) return;
        _prepared = true;
        Index.Prepare();
        PaintFromIndex();
    }

    /// <summary>
    /// A record with no profile counts as "default", matching how listing names empty profiles.
    /// </summary>
    bool InScope(ArtifactRecord record) => Scope == All || (record.Profile ?? "default") == Scope;

    void PaintFromIndex()
    {
        if (!Index.IsLoaded)
        {
            Artifacts = Array.Empty<ArtifactRecord>();
            Loaded = null;
            return;
        }
        var entries = Index.Entries;
        var all = entries.Values.SelectMany(e => e.Artifacts).Where(InScope);
        Artifacts = Hidden.Visible(ArtifactCollector.Unique(all));
        // An index with entries but nothing in scope reports 0, while an empty index reports null.
        Loaded = entries.Count == 0 ? null : Artifacts.Count;
    }

    // ── Page lifecycle ───────────────────────────────────────────────────────

    public void SetScope(string next)
    {
        if (next == Scope) return;
        Scope = next;
        // The generation is bumped before cancelling so the running pass fails its generation
        // checks even if it finishes before observing cancellation.
        _passGeneration++;
        _pass?.Cancel();
        Refreshing = false;
        LoadError = null;
        // Clearing LastPass makes the next PageShown refresh immediately rather than waiting out
        // StaleAfter.
        LastPass = null;
        PaintFromIndex();
        Changed?.Invoke();
    }

    public void PageShown()
    {
        Prepare();
        if (Refreshing) return;
        // With a pass ending at 12:00:00, a page shown at 12:00:45 is 45 s old and skips; one
        // shown at 12:01:05 is 65 s old and starts a new pass.
        if (LastPass is { } last && DateTime.UtcNow - last < StaleAfter) return;
        _ = RefreshAsync(false);
    }

    public Task RefreshAsync(bool explicit_)
    {
        if (explicit_) Unavailable.Clear();
        // An implicit refresh yields to a running pass, but an explicit one cancels it and starts
        // over.
        if (Refreshing && !explicit_) return Task.CompletedTask;
        _pass?.Cancel();
        var pass = _pass = new CancellationTokenSource();
        int generation = ++_passGeneration;
        Refreshing = true;
        Changed?.Invoke();
        return RunPassAsync(generation, pass.Token);
    }

    async Task RunPassAsync(int generation, CancellationToken ct)
    {
        // Captured once so both listing attempts use the same scope even if Scope changes
        // mid-pass.
        string scope = Scope;
        try
        {
            Listing listing;
            try { listing = await ListSessionsAsync(scope, ct); }
            catch (Exception e) when (ShouldRetry(e))
            {
                // Only one retry is made after the delay; a second failure falls through to the
                // outer catch.
                await Task.Delay(RetryDelay, ct);
                listing = await ListSessionsAsync(scope, ct);
            }
            if (generation != _passGeneration) return;
            if (listing.FailedNames.Count > 0) Notice?.Invoke(ArtifactPageWords.ListingFailed(listing.FailedNames), TimeSpan.FromSeconds(10));

            var source = _source;
            // The callback paints partial results while the index is still reading, but only while
            // this pass is current. The window is applied only to per-profile listings and is 0
            // otherwise.
            var run = await Index.RunAsync(
                listing.Sessions,
                (s, c) => ArtifactReads.SessionAsync(source, s, c),
                listing.Listed,
                listing.Failed,
                Retain,
                listing.PerProfile ? WindowSize : 0,
                found => { if (generation == _passGeneration) Show(found); },
                null,
                ct);

            if (generation != _passGeneration) return;
            Show(run.Artifacts);
            Loaded = Artifacts.Count;
            LoadError = null;
            if (run.Read.Count > 0) SessionsRead?.Invoke(run.Read);
            if (run.Failures.Count > 0)
                Notice?.Invoke(ArtifactPageWords.Skipped(run.Failures.Count, listing.Sessions.Count), TimeSpan.FromSeconds(10));
        }
        catch (Exception e)
        {
            // Cancellation of this pass, or any error from a superseded pass, ends silently
            // without touching LoadError.
            if (generation != _passGeneration || e is OperationCanceledException && ct.IsCancellationRequested) return;
            LoadError = ArtifactFiles.Reason(e);
            if (Artifacts.Count > 0) Notice?.Invoke("Couldn’t refresh. Showing what was saved.", TimeSpan.FromSeconds(3));
        }

        // A superseded pass leaves Refreshing and LastPass to the pass that replaced it.
        if (generation != _passGeneration) return;
        Refreshing = false;
        LastPass = DateTime.UtcNow;
        Changed?.Invoke();
    }

    /// <summary>
    /// Retries only timeouts, offline errors and HTTP 502, 503 or 504 gateway failures;
    /// cancellation is never retried.
    /// </summary>
    static bool ShouldRetry(Exception e) =>
        e is not OperationCanceledException
        && (e is GatewayException { Code: "timeout" or "offline" }
            || e is GatewayException { Code: "http" } http && http.Status is 502 or 503 or 504);

    void Show(IEnumerable<ArtifactRecord> found)
    {
        Artifacts = Hidden.Visible(ArtifactCollector.Unique(found.Where(InScope)));
        // Sets Loaded only the first time results appear; after that, the final count is set at
        // the end of the pass.
        if (Loaded is null && Artifacts.Count > 0) Loaded = Artifacts.Count;
        Changed?.Invoke();
    }

    // ── Listing ──────────────────────────────────────────────────────────────

    public sealed record Listing(
        IReadOnlyList<ArtifactSessionRow> Sessions,
        IReadOnlyList<string> Listed,
        IReadOnlyList<string> Failed,
        IReadOnlyList<string> FailedNames,
        bool PerProfile);

    /// <summary>
    /// One profile: list it alone (a failure is a failure). All + several profiles: list each
    /// independently with bounded concurrency and keep what succeeded.
    /// A stale installation whose endpoint 404s simply lands in Failed.
    /// </summary>
    public async Task<Listing> ListSessionsAsync(string scope, CancellationToken ct = default)
    {
        // Empty names become "default", and the list is de-duplicated and ordinally sorted so
        // profile order is deterministic.
        var profiles = ProfilesProvider()
            .Select(p => p.Length == 0 ? "default" : p)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        // A single request covers a named scope, or "all" when fewer than two profiles exist. In
        // the "all" case rows get no listed profile and PerProfile is false.
        if (scope != All || profiles.Count < 2)
        {
            var user = await _source.ListSessionsAsync(scope, WindowSize, ct).ConfigureAwait(false);
            var listed = scope == All ? null : scope;
            // Accepts either an object with a "sessions" array or a bare array; rows that FromJson
            // cannot parse are dropped by OfType.
            var rows1 = (J.Arr(user, "sessions") ?? user as JsonArray ?? new JsonArray())
                .Select(r => ArtifactSessionRow.FromJson(r, listed)).OfType<ArtifactSessionRow>().ToList();
            return new Listing(
                rows1,
                Listed: scope == All ? profiles : new List<string> { scope },
                Failed: Array.Empty<string>(), FailedNames: Array.Empty<string>(),
                PerProfile: scope != All);
        }

        var pages = new Dictionary<string, List<ArtifactSessionRow>>();
        var errors = new List<Exception>();
        // Caps concurrent listing requests at three.
        using var gate = new SemaphoreSlim(3);
        async Task<(string, List<ArtifactSessionRow>?, Exception?)> Fetch(string name)
        {
            // The wait sits outside the try, so cancellation while queued propagates out of
            // WhenAll instead of being recorded as a profile failure.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string n = name;
                var body = await _source.ListSessionsAsync(name, WindowSize, ct).ConfigureAwait(false);
                var listed = n == All ? null : n;
                var rows = (J.Arr(body, "sessions") ?? body as JsonArray ?? new JsonArray())
                    .Select(r => ArtifactSessionRow.FromJson(r, listed)).OfType<ArtifactSessionRow>().ToList();
                return (n, rows, null);
            }
            catch (Exception e) { return (name, null, e); }
            finally { gate.Release(); }
        }

        foreach (var (n, rows, err) in await Task.WhenAll(profiles.Select(Fetch).ToList()))
        {
            if (rows is not null) pages[n] = rows; else errors.Add(err!);
        }
        // Partial success is accepted; only when every profile failed does the first error get
        // thrown.
        if (pages.Count == 0) throw errors.FirstOrDefault() ?? new ArtifactReadException("No bot’s chats could be listed.");

        var seen = new HashSet<string>();
        var ordered = new List<ArtifactSessionRow>();
        foreach (var profile in profiles)
        {
            foreach (var r in pages.GetValueOrDefault(profile) ?? new List<ArtifactSessionRow>())
            {
                // Rows without a profile are stamped with the profile they were listed under.
                // Duplicates by index key keep the first occurrence in ordinal profile order.
                var withProfile = string.IsNullOrWhiteSpace(r.Profile) ? r with { Profile = profile } : r;
                if (seen.Add(ArtifactIndex.Key(withProfile))) ordered.Add(withProfile);
            }
        }
        // Sorts newest first, using the original position as a tie-break so equal recency keeps
        // profile order.
        var sessions = ordered
            .Select((r, i) => (r, i))
            .OrderByDescending(x => x.r.Recency)
            .ThenBy(x => x.i)
            .Select(x => x.r)
            .ToList();

        // Failed carries raw profile names, while FailedNames carries their display names for the
        // notice.
        var missing = profiles.Where(p => !pages.ContainsKey(p)).ToList();
        var listedProfiles = new List<string>();
        listedProfiles.AddRange(profiles.Where(pages.ContainsKey));
        var failedNames = new List<string>();
        failedNames.AddRange(missing.Select(DisplayName));
        return new Listing(sessions, listedProfiles.AsReadOnly(), missing, failedNames.AsReadOnly(), PerProfile: true);
    }

    // ── Lifecycle ────────────────────────────────────────────────────────────

    public void MarkUnavailable(string id)
    {
        // Raises Changed only when the mark is new.
        if (Unavailable.Add(id)) Changed?.Invoke();
    }

    public void MarkAvailable(string id)
    {
        if (Unavailable.Remove(id)) Changed?.Invoke();
    }

    /// <summary>
    /// After Reset, hidden-set changes no longer reach this store. _prepared stays true, so a later
    /// Prepare does not repaint from the index.
    /// </summary>
    public void Reset()
    {
        _passGeneration++;
        _pass?.Cancel();
        Index.Cancel();
        Hidden.Changed -= HiddenChanged;
        Artifacts = Array.Empty<ArtifactRecord>();
        Refreshing = false;
    }
}
