/*
 * Keeps the scheduled job behind each pinned page tile running its chosen model by turning a
 * stored plan into a job update and sending it to the gateway through an injected or default
 * writer. One shared instance holds the in-process state behind this: writes in flight, the last
 * plan attempted per account and job, and two ten-minute memos that feed the model picker.
 * ReconcileAsync handles a single job, and ReconcileAllAsync walks the page pins and raises
 * Changed once per batch. BotModelAsync and ShortListAsync are the picker's reads, and each falls
 * back to the network only when its memo has no fresh entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Insights;

/// <summary>
/// Keeps a pinned Insight's cron job running the model the user picked for it. The last model
/// applied per job is recorded in the account's settings store, so reconciliation is idempotent.
/// </summary>
public sealed class TileModelSync
{
    /// <summary>
    /// A single shared instance, so every caller sees the same in-flight set, plan memo and picker
    /// caches, and the same Changed subscribers.
    /// </summary>
    public static TileModelSync Shared { get; } = new();

    /// <summary>Raised when jobs this sync has touched change, so surfaces can re-read their job.
    /// Carries the account id.</summary>
    public event Action<string>? Changed;
    /// <summary>
    /// Subscribers run synchronously on the caller's thread, and nothing is raised when no handler
    /// is attached.
    /// </summary>
    public void NotifyChanged(string accountId) => Changed?.Invoke(accountId);

    /// <summary>Result of a reconcile: nothing changed, the job was written, or the write failed.</summary>
    public enum OutcomeKind { Unchanged, Changed, Failed }

    /// <summary>
    /// Reason is set only through Failed; the Unchanged and Changed values carry null.
    /// </summary>
    public readonly record struct Outcome(OutcomeKind Kind, string? Reason = null)
    {
        public static readonly Outcome Unchanged = new(OutcomeKind.Unchanged);
        public static readonly Outcome Changed = new(OutcomeKind.Changed);
        public static Outcome Failed(string reason) => new(OutcomeKind.Failed, reason);
    }

    /// <summary>Result of the injected job write. A refusal (403) is kept apart so a read-only
    /// gateway reads as "gateway is read-only" rather than a transport error.</summary>
    public enum WriteKind { Done, Refused, Failed }

    /// <summary>
    /// Refused carries a ready-made message, so ReconcileAsync can surface it without a fallback
    /// string.
    /// </summary>
    public readonly record struct WriteResult(WriteKind Kind, string? Reason = null)
    {
        public static readonly WriteResult Done = new(WriteKind.Done);
        public static readonly WriteResult Refused = new(WriteKind.Refused, "This gateway is read-only.");
        public static WriteResult Failed(string reason) => new(WriteKind.Failed, reason);
    }

    /// <summary>Writes currently in flight, keyed by account + job.</summary>
    private readonly HashSet<string> _inFlight = new(StringComparer.Ordinal);

    /// <summary>Plans a reconcile already ran against the gateway, keyed by account + job, so the
    /// same plan isn't written again unless forced. The entry is dropped once the job has no plan.</summary>
    private readonly Dictionary<string, TileModels.Plan> _tried = new(StringComparer.Ordinal);

    /// <summary>In-memory memo for the resolved <c>/api/model/info</c> default model, keyed by
    /// account + profile, with a 10-minute TTL. Negative answers (no model configured or a failed
    /// read) are cached too, so an unconfigured profile doesn't cost a network call per picker open.</summary>
    private readonly Dictionary<string, (string? Model, DateTimeOffset Stamp)> _botModels = new(StringComparer.Ordinal);

    /// <summary>In-memory memo of the live provider catalog's short list, keyed by account + profile,
    /// with a 10-minute TTL so the picker opens without a gateway round-trip when reopened.</summary>
    private readonly Dictionary<string, (List<TileModelPick> Short, DateTimeOffset Stamp)> _catalogs = new(StringComparer.Ordinal);

    /// <summary>
    /// Guards all four collections. It is taken only for short synchronous steps and is never held
    /// across an await.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Reconcile one pickable job against its plan through <paramref name="writeJob"/>. The
    /// write is issued only when the gateway is writable, the plan is new (or <paramref name="force"/>
    /// is set), and no write for the same job is in flight.</summary>
    public async Task<Outcome> ReconcileAsync(
        TileCronJob job, string accountId, IKeyValueStore store,
        Func<TileCronJob, JsonObject, CancellationToken, Task<WriteResult>> writeJob,
        bool readOnlyGateway = false, bool force = false,
        IReadOnlyList<TileModelPick>? carriedFallbacks = null,
        CancellationToken ct = default)
    {
        var settings = new TileModelSettings(accountId, store);
        var key = accountId + "|" + job.Key;
        // A null plan means this job has nothing to apply. carriedFallbacks is passed through to
        // the plan builder unchanged.
        var plan = settings.Plan(job, carriedFallbacks);
        if (plan is null)
        {
            // Nothing to apply; forget the memo so a later plan on this job is written again.
            lock (_lock) _tried.Remove(key);
            return Outcome.Unchanged;
        }
        // A read-only gateway is checked after the null-plan branch, so the memo is still cleared
        // for a job that no longer has a plan.
        if (readOnlyGateway) return Outcome.Unchanged;
        lock (_lock)
        {
            // The check and the claim happen under one lock, so two concurrent reconciles of the
            // same account and job cannot both write; the later one returns Unchanged.
            if (_inFlight.Contains(key)) return Outcome.Unchanged;
            if (!force && _tried.TryGetValue(key, out var previous) && previous == plan) return Outcome.Unchanged;
            _inFlight.Add(key);
            // The plan is recorded before the write. A failed or refused write is therefore not
            // retried with the same plan unless force is set.
            _tried[key] = plan;
        }
        try
        {
            var result = await writeJob(job, plan.Updates(), ct).ConfigureAwait(false);
            switch (result.Kind)
            {
                case WriteKind.Done:
                    // The applied plan is persisted to the settings store only on success, which
                    // is what lets a later Plan call recognise the job as already up to date.
                    settings.Wrote(plan, job.Key);
                    return Outcome.Changed;
                case WriteKind.Refused:
                    return Outcome.Failed(result.Reason ?? "This gateway is read-only.");
                default:
                    return Outcome.Failed(result.Reason ?? "Couldn’t update the job’s model.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets OperationCanceledException escape only when this token was
            // cancelled. A cancellation from any other source, and every other exception, becomes
            // Failed with the exception's message. The finally block always releases the in-flight
            // claim.
            return Outcome.Failed(ex.Message);
        }
        finally { lock (_lock) _inFlight.Remove(key); }
    }

    /// <summary>Convenience overload that writes through <see cref="TileUpdates"/>.</summary>
    public Task<Outcome> ReconcileAsync(TileCronJob job, string accountId, IKeyValueStore store,
        TileUpdates updates, bool readOnlyGateway = false, bool force = false, CancellationToken ct = default)
    {
        // Only a GatewayException is translated here: status 403 becomes Refused and any other
        // status becomes Failed. Other exceptions reach the catch in ReconcileAsync.
        async Task<WriteResult> write(TileCronJob j, JsonObject body, CancellationToken token)
        {
            try { await updates.UpdateJobAsync(j, body, token).ConfigureAwait(false); return WriteResult.Done; }
            catch (GatewayException g) { return g.Status == 403 ? WriteResult.Refused : WriteResult.Failed(g.Message); }
        }
        // This path supplies no carried fallbacks.
        return ReconcileAsync(job, accountId, store, write, readOnlyGateway, force, null, ct);
    }

    /// <summary>Reconciles every page pin's job once; returns how many the gateway accepted and the
    /// failure reasons. A batch with any change or failure raises <see cref="Changed"/> once.</summary>
    public async Task<(int Changed, List<string> Failed)> ReconcileAllAsync(
        IEnumerable<TilePin> pins, string accountId, IKeyValueStore store,
        Func<TilePin, CancellationToken, Task<TileCronJob?>> lookupJob,
        Func<TileCronJob, JsonObject, CancellationToken, Task<WriteResult>> writeJob,
        bool readOnlyGateway = false, CancellationToken ct = default)
    {
        // Several pins can resolve to the same job. Only the first one reconciles it, so a job is
        // written at most once per batch.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var changed = 0;
        var failed = new List<string>();
        foreach (var pin in pins.Where(p => p.IsPage))
        {
            TileCronJob? job;
            try { job = await lookupJob(pin, ct).ConfigureAwait(false); }
            catch (Exception) { if (changed > 0 || failed.Count > 0) NotifyChanged(accountId); throw; }
            if (job is null || !seen.Add(job.Key)) continue;
            // force bypasses the plan memo so a batch re-applies plans already tried. A job that
            // already has a write in flight is still skipped.
            var outcome = await ReconcileAsync(job, accountId, store, writeJob, readOnlyGateway, force: true, ct: ct).ConfigureAwait(false);
            if (outcome.Kind == OutcomeKind.Changed) changed++;
            else if (outcome.Kind == OutcomeKind.Failed && outcome.Reason is { } r) failed.Add(r);
        }
        // Raised once for the whole batch, and only when something was written or failed; a fully
        // unchanged batch stays silent.
        if (changed > 0 || failed.Count > 0) NotifyChanged(accountId);
        return (changed, failed);
    }

    /// <summary>
    /// Builds the delegate-based batch from TileUpdates: it prefetches for the page pins' profiles,
    /// looks each job up with TileUpdates.Fresh, and maps GatewayException status 403 to Refused as
    /// the single-job overload does.
    /// </summary>
    public async Task<(int Changed, List<string> Failed)> ReconcileAllAsync(
        IEnumerable<TilePin> pins, string accountId, IKeyValueStore store,
        TileUpdates updates, bool readOnlyGateway = false, CancellationToken ct = default)
    {
        var pages = pins.Where(p => p.IsPage).ToList();
        // With no page pins, nothing is prefetched and no job is looked up.
        if (pages.Count == 0) return (0, []);
        await updates.PrefetchAsync(pages.Select(p => p.Profile), 4, ct).ConfigureAwait(false);
        return await ReconcileAllAsync(pages, accountId, store,
            async (pin, token) => (await updates.LookupAsync(pin, TileUpdates.Fresh, token).ConfigureAwait(false)).Job,
            async (j, body, token) =>
            {
                try { await updates.UpdateJobAsync(j, body, token).ConfigureAwait(false); return WriteResult.Done; }
                catch (GatewayException g) { return g.Status == 403 ? WriteResult.Refused : WriteResult.Failed(g.Message); }
            }, readOnlyGateway, ct).ConfigureAwait(false);
    }

    // MARK: - Picker-only network reads on the profile gateway

    /// <summary>Resolves the profile's current default model (display-cased). Returns the known
    /// value trimmed when one is present, otherwise consults <c>/api/model/info</c>, memoizing per
    /// account + profile for a short window. Failures cache as a negative result so an unconfigured
    /// or unreachable profile doesn't re-ask per picker open.</summary>
    public async Task<string?> BotModelAsync(string? profile, string? known, string accountId, GatewaySession? session, CancellationToken ct = default)
    {
        // A non-blank known value wins outright and never touches the memo.
        if (!string.IsNullOrWhiteSpace(known)) return known!.Trim();
        // A null profile produces the key "account|", which is separate from "default".
        var key = accountId + "|" + profile;
        lock (_lock)
            if (_botModels.TryGetValue(key, out var hit) && DateTimeOffset.UtcNow - hit.Stamp < TimeSpan.FromMinutes(10))
                return hit.Model;
        // Without a session the method returns null and caches nothing, so a later call that has a
        // session still asks the gateway.
        if (session is null) return null;
        try
        {
            // The profile name "default" is sent as a null profile.
            var settings = new ModelSettingsApi(session, profile == "default" ? null : profile);
            var info = await settings.GetModelInfoAsync(ct).ConfigureAwait(false);
            // A blank model from the gateway is cached as null, the same negative entry a failed
            // read leaves.
            var display = string.IsNullOrWhiteSpace(info.Model) ? null : ModelNames.DisplayModelName(info.Model);
            lock (_lock) _botModels[key] = (display, DateTimeOffset.UtcNow);
            return display;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { lock (_lock) _botModels[key] = (null, DateTimeOffset.UtcNow); return null; }
    }

    /// <summary>What the picker opens to — up to 6 provider+model combos built from favorites,
    /// recents and, when both are empty, the top of the live catalog for the current provider. The
    /// only network call is that catalog fetch, bounded to the current profile.</summary>
    public async Task<List<TileModelPick>> ShortListAsync(string accountId, string? profile, IKeyValueStore prefsStore, GatewaySession? session, TileModelPick? keep, CancellationToken ct = default)
    {
        var prefs = new ModelPrefs(accountId, prefsStore);
        var favs = prefs.Favorites;
        var recents = prefs.Recents.Select(r => new TileModelPick(r.Provider, r.Id)).ToList();
        var catalog = new List<TileModelPick>();
        // The catalog is consulted only when favorites and recents are both empty and a session
        // exists; otherwise catalog stays empty.
        if (favs.Count == 0 && recents.Count == 0 && session is not null)
        {
            var key = accountId + "|" + profile;
            // The freshness test and the read on the next line take the lock separately, so the
            // entry is read again rather than taken from the test.
            bool had; lock (_lock) had = _catalogs.TryGetValue(key, out var hit) && DateTimeOffset.UtcNow - hit.Stamp < TimeSpan.FromMinutes(10);
            if (had) { lock (_lock) catalog = _catalogs[key].Short; }
            else
            {
                // A failed fetch is swallowed without writing the memo, so catalog stays empty and
                // the next open tries again.
                try
                {
                    var settings = new ModelSettingsApi(session, profile == "default" ? null : profile);
                    var rows = (await settings.GetModelOptionsAsync(ct).ConfigureAwait(false)).Where(r => r.IsReady).ToList();
                    // Only ready providers count. The current one is preferred, otherwise the
                    // first ready one, and each of its first six models is paired with that
                    // provider's slug.
                    var pick = rows.FirstOrDefault(r => r.IsCurrent) ?? rows.FirstOrDefault();
                    if (pick is not null) catalog = pick.Models.Take(6).Select(m => new TileModelPick(pick.Slug, m)).ToList();
                    // An empty result is cached too, so a provider with no models is not asked
                    // again for ten minutes.
                    lock (_lock) _catalogs[key] = (catalog, DateTimeOffset.UtcNow);
                }
                catch (Exception) { }
            }
        }
        // The final merge of favorites, recents, catalog and the pick to keep is done by
        // TileModels.ShortList, capped at six entries.
        return TileModels.ShortList(favs, recents, catalog, keep, 6);
    }
}
