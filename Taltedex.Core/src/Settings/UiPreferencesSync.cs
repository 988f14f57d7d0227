/*
 * Reconciles one account's model-picker preferences (favourites, collapsed providers, presets,
 * visible and known models) between the in-app stores and up to two preference channels. It keeps
 * a per-account base of the last remote values in a key-value store. Store change events and
 * LocalChanged arm a debounced timer that calls FlushNowAsync. Start runs a forced PullNowAsync
 * and, when there is a local channel, a poll loop that also calls PullNowAsync. Both paths pass
 * through one semaphore into ReconcileLockedAsync, which reads each channel, merges per key,
 * applies adopted values through ApplyMergedToHq, writes differing values back, and records the
 * new base. Visibility that arrives before the model catalog is cached is parked and replayed from
 * OnCatalogStored.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Models;

namespace Taltedex.Core.Settings;

/// <summary>
/// Two-way synchronization of a Taltedex account's UI preferences (model favorites, model
/// presets, model visibility, collapsed provider groups) with an optional HTTP channel (the gateway)
/// and an optional local-gateway channel.
/// </summary>
/// <remarks>
/// <para>
/// <b>Convergence.</b> Every reconcile merges each managed key against a <b>three-way base</b>: the
/// remote values recorded at the last successful read or write. Per key, in order:
/// neither side changed &rarr; keep remote; only local changed &rarr; keep local; only remote changed
/// &rarr; adopt remote; <c>local == remote</c> &rarr; keep remote; remote absent &rarr; keep local;
/// otherwise <b>rebase</b> through <see cref="UiPreferencesMerge.RebaseJsonString"/>. Merged values
/// that differ from the remote are written back once.
/// </para>
/// <para>
/// <b>First observation.</b> Before any base has been recorded the merge is <b>two-way</b>: a side
/// missing a key yields the other side's value, and only differing values on both sides roll through
/// <see cref="UiPreferencesMerge.RebaseJsonString"/> without a base. A channel with no preferences at
/// all is seeded wholesale from the local values.
/// </para>
/// <para>
/// Local changes are pushed after <see cref="Debounce"/>; the local-gateway channel is polled every
/// <see cref="PollInterval"/>, skipping the read when its file stat is unchanged.
/// </para>
/// </remarks>
public sealed class UiPreferencesSync : IDisposable
{
    private readonly string _accountId;
    private readonly ModelPrefs _modelPrefs;
    private readonly ProviderPrefsStore _providerPrefs;
    private readonly ModelCatalogCache _catalogCache;
    private readonly IKeyValueStore _baselineStore;
    private readonly IUiPreferencesChannel? _httpChannel;
    private readonly IUiPreferencesChannel? _localChannel;
    /// <summary>
    /// Admits one reconcile at a time, so polled pulls, forced pulls and flushes never read, merge
    /// or write a channel concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards swapping the push and poll cancellation sources; reconciles themselves are serialized
    /// by _gate instead.
    /// </summary>
    private readonly object _timerLock = new();
    private CancellationTokenSource? _pushCts;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Set while remote-merged values are written into the local stores, so LocalChanged ignores
    /// notifications raised during those writes.
    /// </summary>
    private bool _applyingRemote;
    /// <summary>
    /// Generation and revision of the snapshot behind the current base; -1 means no revision has
    /// been recorded yet.
    /// </summary>
    private string? _lastGeneration;
    private int _lastRevision = -1;
    /// <summary>
    /// File stat of the local channel at its last successful read or write; an unchanged stat lets
    /// a plain poll skip the read.
    /// </summary>
    private UiPreferencesFileStore.FileStat? _lastLocalStat;
    /// <summary>
    /// Remote value per managed key at the last successful read or write; it is the three-way merge
    /// base and the overlay for exported presets, loaded from and saved to _baselineStore.
    /// </summary>
    private Dictionary<string, string> _baselineValues;
    /// <summary>
    /// False until a base has been recorded; while false the merge is two-way and poll reads are
    /// never skipped.
    /// </summary>
    private bool _hasSyncedOnce;
    /// <summary>
    /// Set by a local change and cleared once a round has written back or found nothing to write; a
    /// failed write leaves it set, so the next pull passes pushLocal true.
    /// </summary>
    private bool _pendingPush;
    private bool _disposed;
    /// <summary>
    /// The visibility merged from the remote while the model catalog was not cached, held until it is.
    /// Cleared once applied, and whenever a merge runs with a cached catalog.
    /// </summary>
    private (HashSet<string> Visible, HashSet<string>? Known)? _pendingVisibility;

    public UiPreferencesSync(
        string accountId,
        ModelPrefs modelPrefs,
        ProviderPrefsStore providerPrefs,
        ModelCatalogCache catalogCache,
        IKeyValueStore baselineStore,
        IUiPreferencesChannel? httpChannel = null,
        IUiPreferencesChannel? localChannel = null)
    {
        _accountId = accountId;
        _modelPrefs = modelPrefs;
        _providerPrefs = providerPrefs;
        _catalogCache = catalogCache;
        _baselineStore = baselineStore;
        _httpChannel = httpChannel;
        _localChannel = localChannel;
        // The base must be in memory before any handler or reconcile runs, because both the merge
        // and the export consult it.
        _baselineValues = LoadBaseline();
        // RecordBaseline persists "1"; any other stored value, including none, restarts with a
        // two-way first observation.
        _hasSyncedOnce = _baselineStore.Get(SyncedFlagKey) == "1";
        // ModelPrefs.Changed is static and fires for every account, hence the account filter in
        // OnModelPrefsChanged and the unsubscribe in Dispose, without which this instance stays
        // reachable through the static event.
        ModelPrefs.Changed += OnModelPrefsChanged;
        _providerPrefs.Changed += OnProviderPrefsChanged;
        _catalogCache.CatalogStored += OnCatalogStored;
    }

    /// <summary>
    /// Whether the gateway channel supports UI preferences; once <c>false</c> the gateway is
    /// skipped silently; <c>null</c> until a read has actually spoken to the gateway endpoint.
    /// </summary>
    public bool? GatewaySupported { get; private set; }

    /// <summary>Whether the local-gateway channel is active for this sync.</summary>
    public bool HasLocalChannel => _localChannel is not null;

    /// <summary>Minimum delay between a change and the push it triggers. Overridable for tests.</summary>
    public TimeSpan Debounce { get; set; } = TimeSpan.FromMilliseconds(1200);

    /// <summary>How often the channels are polled for remote changes. Overridable for tests.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Raised, on a background thread, after a reconcile actually changed the local
    /// Taltedex model-picker state (favorites, presets, visible/used models), so the
    /// app can refresh its already-open picker menus, which only pick up changes on rebuild.
    /// </summary>
    public event Action? Adopted;

    /// <summary>
    /// Per-account keys in _baselineStore; Forget builds the same strings, so the two must change
    /// together.
    /// </summary>
    private string BaselineKey => "hq.uiPrefs.baseline|" + _accountId;
    private string SyncedFlagKey => "hq.uiPrefs.synced|" + _accountId;

    /// <summary>
    /// Start synchronization: an initial pull from each channel, then the local-gateway poll loop.
    /// </summary>
    public void Start()
    {
        if (_disposed) return;
        // Fire-and-forget forced pull: it reads every active channel, even when the local stat
        // looks unchanged.
        _ = PullNowAsync(force: true, CancellationToken.None);
        // The poll loop and this initial pull both go through _gate, so they never reconcile at
        // the same time.
        if (_localChannel is not null) StartPollLoop();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so background loops that check _disposed stop even when they have
        // already got past their token check.
        _disposed = true;
        ModelPrefs.Changed -= OnModelPrefsChanged;
        _providerPrefs.Changed -= OnProviderPrefsChanged;
        _catalogCache.CatalogStored -= OnCatalogStored;
        // Cancelling stops a waiting debounce and the poll loop's delay, and the cancellation
        // reaches any reconcile those loops started with the same token.
        lock (_timerLock)
        {
            _pushCts?.Cancel();
            _pushCts?.Dispose();
            _pushCts = null;
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        }
    }

    /// <summary>
    /// Forget an account's synchronized baseline (the remembered three-way base and first-observation flag),
    /// so a later sync for the account reconsiders its remote copy afresh.
    /// </summary>
    public static void Forget(string accountId, IKeyValueStore baselineStore)
    {
        // Only the persisted copy is cleared; a live instance for the account keeps its in-memory
        // base and flag.
        baselineStore.Set("hq.uiPrefs.baseline|" + accountId, null);
        baselineStore.Set("hq.uiPrefs.synced|" + accountId, null);
    }

    /// <summary>
    /// Record that this account's local UI preferences changed and a push should happen, so that a
    /// change origin that does not flow through a <see cref="ModelPrefs.Changed"/> notification
    /// nevertheless syncs the updated read.
    /// </summary>
    public void LocalChanged()
    {
        // Skipped while remote values are being applied, so adopting remote content does not
        // itself schedule a write back.
        if (_applyingRemote || _disposed) return;
        // Set before scheduling, so a poll that runs before the timer fires already reconciles
        // with pushLocal true.
        _pendingPush = true;
        SchedulePush();
    }

    private void OnModelPrefsChanged(string accountId)
    {
        if (accountId == _accountId) LocalChanged();
    }

    private void OnProviderPrefsChanged()
    {
        // Provider preferences carry no account id, so every change counts as a local change of
        // this account.
        LocalChanged();
    }

    /// <summary>
    /// Replay a visibility set parked because it arrived before the model catalog,
    /// now that this account's catalog has been cached.
    /// </summary>
    void OnCatalogStored(string accountId)
    {
        if (accountId != _accountId || _disposed) return;
        _ = Task.Run(async () =>
        {
            // Replayed under _gate, so it never interleaves with a reconcile.
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_disposed) return;
                // Nothing to do unless a merge parked visibility while the catalog was missing.
                if (_pendingVisibility is not (var visible, var known)) return;
                var providers = _catalogCache.RawProviders(_accountId);
                // An empty catalog keeps the parked value for a later store event.
                if (providers.Count == 0) return;
                _pendingVisibility = null;
                var prevVis = UiPreferencesMerge.DecodeVisibilitySet(
                    _baselineValues.GetValueOrDefault("taltedex.desktop.visible-models"));
                // Marks the update as remote-sourced, so LocalChanged ignores any provider-prefs
                // notification raised during it.
                _applyingRemote = true;
                try
                {
                    _providerPrefs.Update(prefs => DesktopModelVisibility.ApplyToProviderPrefs(
                        visible, known, prevVis, providers, prefs));
                }
                finally { _applyingRemote = false; }
                // Raised whenever parked visibility is replayed, because no before/after comparison is
                // made here.
                Adopted?.Invoke();
            }
            finally
            {
                _gate.Release();
            }
        });
    }

    #region Scheduling

    private void StartPollLoop()
    {
        CancellationToken ct;
        lock (_timerLock)
        {
            // Restarting replaces any earlier loop: its cancelled token ends it at its next delay
            // or check.
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = new CancellationTokenSource();
            ct = _pollCts.Token;
        }
        _ = Task.Run(async () =>
        {
            // Checks _disposed as well as the token, because Dispose sets the flag before it
            // cancels.
            while (!ct.IsCancellationRequested && !_disposed)
            {
                // The delay comes first, so the loop does not repeat Start's forced pull at once;
                // a cancelled delay ends the loop.
                try { await Task.Delay(PollInterval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested || _disposed) break;
                // A plain pull: no forced read, and pushLocal follows _pendingPush, so after the
                // first sync an unchanged local stat skips the local read.
                await PullNowAsync(force: false, ct).ConfigureAwait(false);
            }
        });
    }

    private void SchedulePush()
    {
        CancellationToken ct;
        lock (_timerLock)
        {
            // Each call cancels the previous timer, so only the last one survives its delay:
            // changes at 0 ms and 500 ms, with the 1200 ms debounce, leave one timer that reaches
            // FlushNowAsync at about 1700 ms.
            _pushCts?.Cancel();
            _pushCts?.Dispose();
            _pushCts = new CancellationTokenSource();
            ct = _pushCts.Token;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // A cancelled delay throws OperationCanceledException, which is caught below, so a
                // superseded or disposed timer ends quietly.
                await Task.Delay(Debounce, ct).ConfigureAwait(false);
                if (!ct.IsCancellationRequested && !_disposed) await FlushNowAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        });
    }

    #endregion

    #region Reconcile

    /// <summary>
    /// Pull from each channel, merge against the last known baseline, and write back any merged keys
    /// that differ from the remote. Skips the disk read when the file stat is unchanged since the last
    /// successful round, unless <paramref name="force"/> or a pending local change makes it necessary.
    /// Serialized, so the poll loop and explicit callers never interleave.
    /// </summary>
    public async Task PullNowAsync(bool force = false, CancellationToken ct = default)
    {
        if (_disposed) return;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Passes _pendingPush as pushLocal, so a pending local change both disables the stat
            // skip and allows merged values to be written back.
            await ReconcileLockedAsync(_pendingPush, force, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Cancel any pending push timer and reconcile immediately. Same serialized reconcile as a polled
    /// pull, but the re-read always happens and any pending local change is always written back.
    /// </summary>
    public async Task FlushNowAsync(CancellationToken ct = default)
    {
        if (_disposed) return;
        lock (_timerLock)
        {
            // Stops a scheduled push, so it does not follow this reconcile with another one; the
            // timer's own call keeps its source, so its token stays usable.
            if (_pushCts?.Token != ct)
            {
                _pushCts?.Cancel();
                _pushCts?.Dispose();
                _pushCts = null;
            }
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Forces both the read and the write-back, whatever the stat or _pendingPush.
            await ReconcileLockedAsync(pushLocal: true, forceRead: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private List<IUiPreferencesChannel> ActiveChannels()
    {
        var list = new List<IUiPreferencesChannel>(2);
        // The gateway is dropped only after it has reported Unsupported; null (not yet known) is
        // still tried. The gateway comes first, so the local channel merges against whatever the
        // gateway round adopted.
        if (_httpChannel is not null && GatewaySupported != false) list.Add(_httpChannel);
        if (_localChannel is not null) list.Add(_localChannel);
        return list;
    }

    private async Task ReconcileLockedAsync(bool pushLocal, bool forceRead, CancellationToken ct)
    {
        var channels = ActiveChannels();
        if (channels.Count == 0) return;
        foreach (var channel in channels)
        {
            // isHttp selects the stat bookkeeping and the Unsupported handling below.
            bool isHttp = channel == _httpChannel;
            // Quick-stat skip, local-gateway only: the gateway channel has nothing on disk.
            if (!forceRead && !pushLocal && !isHttp)
            {
                var stat = channel.QuickStat();
                // The skip applies only after a first sync; before that, every poll reads.
                if (stat == _lastLocalStat && _hasSyncedOnce) continue;
            }
            UiPreferencesSnapshot snap;
            try
            {
                snap = await channel.ReadAsync(ct).ConfigureAwait(false);
                // A successful read marks the gateway as supported or refreshes the local stat, so
                // the next plain poll can skip the read.
                if (isHttp) GatewaySupported = true; else _lastLocalStat = channel.QuickStat();
            }
            catch (UiPreferencesChannelException ex) when (ex.Kind == UiPreferencesChannelFailure.Unsupported && isHttp)
            {
                // Unsupported from the gateway lasts for this instance: ActiveChannels leaves it
                // out from now on.
                GatewaySupported = false;
                continue;
            }
            catch (Exception)
            {
                // Read failure: next pull retries; a pending write stays pending.
                continue;
            }

            // meta is true on first observation, for an absent snapshot, or when the generation or
            // revision differs from those recorded with the base.
            var meta = !_hasSyncedOnce || !snap.Exists || snap.Generation != _lastGeneration || snap.Revision != _lastRevision;
            // Exported inside the loop, so the second channel sees local state as the first
            // channel left it.
            var local = ExportLocalManagedValues();

            // An absent snapshot is seeded with all local values using overwrite, and the patch
            // result becomes the base. With nothing local, the empty snapshot becomes the base, so
            // later rounds merge three-way.
            if (!snap.Exists)
            {
                if (local.Count > 0)
                {
                    var dict = local.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                    try
                    {
                        // A failed seed records no base and leaves _pendingPush as it was, so the
                        // next pull tries again.
                        var afterEmpty = await channel.PatchAsync(dict, seed: true, ct).ConfigureAwait(false);
                        RecordBaseline(afterEmpty, isHttp ? null : channel.QuickStat());
                        _pendingPush = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    RecordBaseline(snap, isHttp ? null : channel.QuickStat());
                    _pendingPush = false;
                }
                continue;
            }

            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            var toPush = new Dictionary<string, string>(StringComparer.Ordinal);
            bool adopted = false;
            // Whether the catalog is cached decides whether the visibility keys can be merged at
            // all.
            var providersForMerge = _catalogCache.RawProviders(_accountId);

            foreach (var key in UiPreferencesKeys.ManagedModelKeys)
            {
                // Without a cached catalog the local side cannot export visibility, so visible and
                // known models take the remote value unmerged and are neither pushed nor counted
                // as adopted.
                bool unowned = providersForMerge.Count == 0 && key is "taltedex.desktop.visible-models" or "taltedex.desktop.known-models";
                if (unowned)
                {
                    if (snap.Values.TryGetValue(key, out var remoteV)) merged[key] = remoteV;
                    continue;
                }
                // The base counts only after a first sync; a base loaded while the synced flag is
                // unset is ignored.
                string? baseV = _hasSyncedOnce && _baselineValues.TryGetValue(key, out var bv) ? bv : null;
                local.TryGetValue(key, out var localV);
                snap.Values.TryGetValue(key, out var remoteVal);
                string final;
                if (!_hasSyncedOnce)
                {
                    // Two-way first observation. Local favourites [a] with no remote key give [a],
                    // which is pushed. A key absent on both sides gives null, which equals both
                    // sides, so it is neither adopted nor pushed.
                    if (localV is null) final = remoteVal;
                    else if (remoteVal is null) final = localV;
                    else if (localV == remoteVal) final = remoteVal;
                    else
                    {
                        // Differing values without a base are rebased with a null base.
                        final = UiPreferencesMerge.RebaseJsonString(null, localV, remoteVal);
                    }
                }
                else
                {
                    // A missing key on either side reads as null, so removing a key counts as a
                    // change. With base [a]: local [a,b] and remote [a] keep local and push it;
                    // local [a] and remote [a,c] adopt remote; local [a,b] and remote [a,c] go
                    // through RebaseJsonString.
                    bool localChanged = localV != baseV;
                    bool remoteChanged = remoteVal != baseV;
                    if (!localChanged && !remoteChanged) final = remoteVal;
                    else if (localChanged && !remoteChanged) final = localV;
                    else if (!localChanged && remoteChanged) final = remoteVal;
                    else if (localV == remoteVal) final = remoteVal;
                    else if (remoteVal is null)
                    {
                        // Both sides changed and the remote dropped the key: local wins and is
                        // written back.
                        final = localV;
                    }
                    else
                    {
                        final = UiPreferencesMerge.RebaseJsonString(baseV, localV, remoteVal);
                    }
                }
                merged[key] = final;
                // adopted means the local stores must change; toPush collects the keys whose
                // merged value the remote does not already hold.
                if (final != localV) adopted = true;
                if (final != remoteVal) toPush[key] = final;
            }

            // On first observation, merged values are applied even when none differ, so visibility
            // can still be parked or folded in.
            if (adopted || (meta && !_hasSyncedOnce)) ApplyMergedToHq(merged, snap.Values, providersForMerge);

            // Writes back when asked to, on first observation, or when something was adopted; only
            // the differing keys are patched without overwrite, and the patch result becomes the
            // base.
            if (toPush.Count > 0 && (pushLocal || !_hasSyncedOnce || adopted))
            {
                try
                {
                    var after = await channel.PatchAsync(toPush, seed: false, ct).ConfigureAwait(false);
                    RecordBaseline(after, isHttp ? null : channel.QuickStat());
                    _pendingPush = false;
                }
                catch (UiPreferencesChannelException ex) when (ex.Kind == UiPreferencesChannelFailure.Unsupported && isHttp)
                {
                    // The write reported Unsupported: the gateway is dropped for later rounds and
                    // no base is recorded this round.
                    GatewaySupported = false;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Nothing was written, so the snapshot just read becomes the new base.
                RecordBaseline(snap, isHttp ? null : channel.QuickStat());
                _pendingPush = false;
            }
        }
    }

    /// <summary>
    /// The currently-local value for each managed key that Taltedex itself synchronizes, omitting
    /// keys to which Taltedex has no local contribution.
    /// </summary>
    private Dictionary<string, string> ExportLocalManagedValues()
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);

        var favs = _modelPrefs.Favorites;
        // A key is exported when it has content or the base holds it. Clearing all favourites
        // after a sync therefore exports [] and reads as a local change. An empty list with no
        // base leaves the key out and lets the remote value through.
        if (favs.Count > 0 || _baselineValues.ContainsKey("taltedex.desktop.favorite-models"))
            dict["taltedex.desktop.favorite-models"] = UiPreferencesMerge.EncodeStringArray(favs);

        // Sorted ordinally, so the encoded string does not depend on set order and reordering
        // alone never reads as a change.
        var folded = _modelPrefs.FoldedProviders.OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (folded.Count > 0 || _baselineValues.ContainsKey("taltedex.desktop.collapsed-providers"))
            dict["taltedex.desktop.collapsed-providers"] = UiPreferencesMerge.EncodeStringArray(folded);

        // Presets (desktop `effort` + `fast`): write our slice, overlaid onto the last
        // remote object (baseline) so sibling keys the Desktop app wrote are not culled.
        var presets = _modelPrefs.AllPresets();
        // When the base presets decode to null, an empty map is used.
        var baselinePresets = UiPreferencesMerge.DecodeJsonObject(_baselineValues.GetValueOrDefault("taltedex.desktop.model-presets"))
            ?? new Dictionary<string, System.Text.Json.Nodes.JsonNode>();
        if (presets.Count > 0 || _baselineValues.ContainsKey("taltedex.desktop.model-presets"))
        {
            var map = new Dictionary<string, System.Text.Json.Nodes.JsonNode>(StringComparer.Ordinal);
            foreach (var (key, preset) in presets)
            {
                // Each preset starts from a deep clone of its base object so other fields survive;
                // then effort, fast and serviceTier are set or removed. Example: fast true writes
                // fast true and serviceTier priority, while fast null removes both.
                var obj = baselinePresets.TryGetValue(key, out var old) && old is System.Text.Json.Nodes.JsonObject existing
                    ? (System.Text.Json.Nodes.JsonObject)existing.DeepClone()
                    : new System.Text.Json.Nodes.JsonObject();
                if (preset.Effort is not null) obj["effort"] = preset.Effort;
                else obj.Remove("effort");
                if (preset.Fast is bool fast)
                {
                    obj["fast"] = fast;
                    obj["serviceTier"] = fast ? "priority" : "normal";
                }
                else
                {
                    obj.Remove("fast");
                    obj.Remove("serviceTier");
                }
                // An object left with no fields is dropped rather than written as {}; base presets
                // with no local entry are left out as well.
                if (obj.Count > 0) map[key] = obj;
            }
            dict["taltedex.desktop.model-presets"] = UiPreferencesMerge.EncodeJsonObject(map);
        }

        // Model visibility (`visible-models` + `known-models`): exported only when the model
        // catalog for this account is cached.
        var providers = _catalogCache.RawProviders(_accountId);
        // Visibility is exported only with a cached catalog; without one, both keys stay out of
        // the export and the merge takes the remote values.
        if (providers.Count > 0)
        {
            var prevVisible = UiPreferencesMerge.DecodeVisibilitySet(_baselineValues.GetValueOrDefault("taltedex.desktop.visible-models"));
            var prevKnown = UiPreferencesMerge.DecodeVisibilitySet(_baselineValues.GetValueOrDefault("taltedex.desktop.known-models"));
            var snapshot = _providerPrefs.Current;
            // The base visible and known sets are passed along with the current provider prefs; a
            // null result leaves that key out of the export.
            var (mVisible, mKnown) = DesktopModelVisibility.ExportFromProviderPrefs(snapshot, providers, prevVisible, prevKnown);
            if (mVisible is not null)
                dict["taltedex.desktop.visible-models"] = UiPreferencesMerge.EncodeStringArray(mVisible.OrderBy(x => x, StringComparer.Ordinal).ToList());
            if (mKnown is not null)
                dict["taltedex.desktop.known-models"] = UiPreferencesMerge.EncodeStringArray(mKnown.OrderBy(x => x, StringComparer.Ordinal).ToList());
        }

        return dict;
    }

    /// <summary>
    /// Write the merged managed values into HQ (<see cref="ModelPrefs"/> and
    /// <see cref="ProviderPrefsStore"/>), marked as remote-sourced so that <see cref="LocalChanged"/>
    /// does not push remote content straight back; raises <see cref="Adopted"/> when anything changed.
    /// </summary>
    /// <remarks>
    /// <paramref name="remoteValues"/> is the snapshot this round read; it supplies the remote
    /// visibility values for keys the merge left out.
    /// </remarks>
    private void ApplyMergedToHq(
        IReadOnlyDictionary<string, string> desired,
        IReadOnlyDictionary<string, string> remoteValues,
        IReadOnlyList<ModelProviderRow> providers)
    {
        bool changed = false;
        // The setters below use notify false; a single NotifyChanged and Adopted follow only if
        // something actually differed.
        _applyingRemote = true;
        try
        {
            if (desired.TryGetValue("taltedex.desktop.favorite-models", out var favKeyString))
            {
                // A null or undecodable favourites value becomes an empty list.
                var favKeyList = UiPreferencesMerge.DecodeStringArray(favKeyString) ?? [];
                // Favourite order matters (sequence compare), while collapsed providers compare as
                // sets.
                if (!_modelPrefs.Favorites.SequenceEqual(favKeyList, StringComparer.Ordinal))
                {
                    _modelPrefs.SetFavorites(favKeyList, notify: false);
                    changed = true;
                }
            }
            if (desired.TryGetValue("taltedex.desktop.collapsed-providers", out var fold))
            {
                var foldSet = new HashSet<string>(UiPreferencesMerge.DecodeStringArray(fold) ?? [], StringComparer.Ordinal);
                if (!_modelPrefs.FoldedProviders.SetEquals(foldSet))
                {
                    _modelPrefs.SetFoldedProviders(foldSet, notify: false);
                    changed = true;
                }
            }
            if (desired.TryGetValue("taltedex.desktop.model-presets", out var presetsString))
            {
                var presetsJson = UiPreferencesMerge.DecodeJsonObject(presetsString) ?? new Dictionary<string, System.Text.Json.Nodes.JsonNode>();
                var next = new Dictionary<string, ModelPreset>(StringComparer.Ordinal);
                foreach (var (key, node) in presetsJson)
                {
                    if (node is not System.Text.Json.Nodes.JsonObject obj) continue;
                    var effort = J.Str(obj, "effort");
                    // fast comes from the fast field, else from serviceTier: normal gives false,
                    // any other non-empty tier gives true, and a missing or empty tier gives null.
                    // Example: {serviceTier: priority} gives fast true.
                    var fast = J.Bool(obj, "fast")
                               ?? (J.Str(obj, "serviceTier") is { Length: > 0 } tier ? tier != "normal" : null);
                    // Entries with neither effort nor fast are dropped, matching the export.
                    if (effort is not null || fast is not null) next[key] = new ModelPreset(effort, fast);
                }

                var currentPresets = _modelPrefs.AllPresets();
                // Presets are replaced when the counts differ, or when any current entry is
                // missing from the decoded set or unequal to it.
                if (currentPresets.Count != next.Count
                    || currentPresets.Any(kv => !next.TryGetValue(kv.Key, out var nv) || nv != kv.Value))
                {
                    _modelPrefs.SetAllPresets(next, notify: false);
                    changed = true;
                }
            }

            // Model visibility folds into provider-prefs when the catalog is cached. Without one,
            // visibility is parked and replayed by OnCatalogStored once the catalog is cached.
            var visibleString = desired.GetValueOrDefault("taltedex.desktop.visible-models") ?? remoteValues.GetValueOrDefault("taltedex.desktop.visible-models");
            var knownString = desired.GetValueOrDefault("taltedex.desktop.known-models") ?? remoteValues.GetValueOrDefault("taltedex.desktop.known-models");
            var mergedVisible = UiPreferencesMerge.DecodeVisibilitySet(visibleString);
            var mergedKnown = UiPreferencesMerge.DecodeVisibilitySet(knownString);
            var prevVisible = UiPreferencesMerge.DecodeVisibilitySet(_baselineValues.GetValueOrDefault("taltedex.desktop.visible-models"));

            // With a catalog, visibility is applied to a clone, and the store is replaced only if
            // the clone differs; any parked value is discarded because this merge supersedes it.
            if (providers.Count > 0)
            {
                _pendingVisibility = null;
                var currentSnapshot = _providerPrefs.Current;
                var updated = currentSnapshot.Clone();
                DesktopModelVisibility.ApplyToProviderPrefs(mergedVisible, mergedKnown, prevVisible, providers, updated);

                if (!updated.Equals(currentSnapshot))
                {
                    _providerPrefs.Replace(updated, notifyLocalChange: false);
                    changed = true;
                }
            }
            else if (mergedVisible != null)
            {
                // Without a catalog, a decoded visible set is parked for OnCatalogStored; a later
                // parking overwrites an earlier one.
                _pendingVisibility = (mergedVisible, mergedKnown);
            }
        }
        finally { _applyingRemote = false; }
        if (changed)
        {
            ModelPrefs.NotifyChanged(_accountId);
            Adopted?.Invoke();
        }
    }

    private void RecordBaseline(UiPreferencesSnapshot snap, UiPreferencesFileStore.FileStat? localStat)
    {
        // Generation, revision and stat record which remote state the base came from; passing a
        // null stat, as the gateway does, keeps the previous stat.
        _lastGeneration = snap.Generation;
        _lastRevision = snap.Revision;
        if (localStat is not null) _lastLocalStat = localStat;
        _hasSyncedOnce = true;

        // Only managed keys from the snapshot are kept; a key absent remotely is absent from the
        // base and reads as null in the next merge.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in UiPreferencesKeys.ManagedModelKeys)
            if (snap.Values.TryGetValue(key, out var v)) values[key] = v;
        _baselineValues = values;

        var obj = new System.Text.Json.Nodes.JsonObject();
        foreach (var (k, v) in values) obj[k] = v;
        // Persisted as a JSON object of strings, followed by the flag, so a restart resumes
        // three-way merging.
        _baselineStore.Set(BaselineKey, obj.ToJsonString());
        _baselineStore.Set(SyncedFlagKey, "1");
    }

    private Dictionary<string, string> LoadBaseline()
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        var json = _baselineStore.Get(BaselineKey);
        // A missing or non-object stored value gives an empty base; entries that are not strings
        // are skipped.
        if (json is null || J.Parse(json) is not System.Text.Json.Nodes.JsonObject obj) return dict;
        foreach (var (k, node) in obj)
            if (J.AsString(node) is { } v) dict[k] = v;
        return dict;
    }

    #endregion
}
