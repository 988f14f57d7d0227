/*
 * Keeps five model-preference keys and the provider settings of one account in step with two
 * documents stored under "ui_meta" on the gateway's default profile. Local edits bump per-key
 * millisecond stamps and mark a document pending; SchedulePush then runs SyncAsync after a
 * debounce. Inside the _gate semaphore, SyncAsync reads the profile row, and Pull adopts any
 * remote document newer than the stored base by a first-contact union or a three-way rebase. If a
 * document is still pending, it publishes. Stamps, bases, pending flags and the last adopted
 * remote data ("known") live in one JSON object that is rewritten to disk after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Models;
using Taltedex.Core.Insights;
using static Taltedex.Core.Insights.TileSync;

namespace Taltedex.Core.Settings;

public sealed partial class ModelPrefsGatewaySync : IDisposable
{
    /// <summary>
    /// Document names double as the top-level keys of _state, where each holds "base", "pending"
    /// and "known".
    /// </summary>
    public const string SettingsDoc = "settings";
    public const string ProvidersDoc = "providers";
    /// <summary>
    /// Appended literally to every synced key by SyncedKey; no account id is put in its place here.
    /// </summary>
    public const string AccountToken = "{account}";

    private readonly TileSync.Rpc _rpc;
    private readonly string _accountId;
    private readonly ModelPrefs _modelPrefs;
    private readonly ProviderPrefsStore _providerPrefs;
    private readonly string? _statePath;
    /// <summary>
    /// Allows only one sync cycle at a time, whether it comes from the debounce task or from a
    /// direct SyncAsync or FlushNowAsync call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _debounceCts, and also _stamps, _lastLocal and _state with its file, which change
    /// events and sync cycles write from different threads.
    /// </summary>
    private readonly object _debounceLock = new();
    /// <summary>
    /// Only the newest scheduled push keeps a live token; each reschedule cancels the previous one.
    /// Guarded by _debounceLock.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Persisted sync state: one object per document plus a "stamps" object mirroring _stamps.
    /// </summary>
    private JsonObject _state;
    /// <summary>
    /// Last local-change time in ms for each synced key, compared against the remote entry's "at"
    /// when merging.
    /// </summary>
    private Dictionary<string, double> _stamps;
    /// <summary>
    /// Encoded values from the last scan or adoption. ScanLocalSettings compares against it to spot
    /// real local edits.
    /// </summary>
    private Dictionary<string, JsonNode?> _lastLocal;
    /// <summary>
    /// Set while remote values are written into the stores, so the Changed handlers ignore the
    /// writes this class makes itself.
    /// </summary>
    private bool _adopting;
    private bool _disposed;

    /// <summary>
    /// Clock used for every stamp; it can be replaced to make stamps predictable.
    /// </summary>
    public Func<double> NowMs { get; set; } = static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public TimeSpan Debounce { get; set; } = TimeSpan.FromSeconds(1.0);

    /// <summary>
    /// Every local-change trigger clears this, so a fresh edit tries publishing again. While it is
    /// true, SyncAsync skips publishing but still pulls.
    /// </summary>
    public bool CantWrite { get; private set; }

    public int Writes { get; private set; }

    public event Action? Adopted;

    /// <summary>
    /// Picks up the saved state (bases, pending flags, known data and stamps) for this account and
    /// starts listening for local edits. The local values as they stand now are the baseline a
    /// later scan compares with.
    /// </summary>
    public ModelPrefsGatewaySync(TileSync.Rpc rpc, string accountId, ModelPrefs modelPrefs,
        ProviderPrefsStore providerPrefs, string? statePath = null)
    {
        _rpc = rpc;
        _accountId = accountId;
        _modelPrefs = modelPrefs;
        _providerPrefs = providerPrefs;
        _statePath = statePath;
        // A missing or unreadable state file starts from nothing: first contact for both documents.
        _state = (statePath is not null && System.IO.File.Exists(statePath)
            ? J.Parse(System.IO.File.ReadAllText(statePath)) as JsonObject : null) ?? new JsonObject();
        _stamps = ReadStamps(J.Obj(_state, "stamps"));
        _lastLocal = SnapshotLocalEncoded();
        ModelPrefs.Changed += OnModelPrefsChanged;
        _providerPrefs.Changed += OnProviderPrefsChanged;
    }

    /// <summary>
    /// Unsubscribes and cancels any waiting debounce. A sync already past its delay is not awaited;
    /// it sees _disposed only at its own checks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ModelPrefs.Changed -= OnModelPrefsChanged;
        _providerPrefs.Changed -= OnProviderPrefsChanged;
        lock (_debounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
    }

    public static void ForgetState(string? statePath)
    {
        // File.Exists returns false for a null or missing path, so nothing is deleted then. Any
        // I/O or permission failure is ignored.
        try { if (System.IO.File.Exists(statePath)) System.IO.File.Delete(statePath); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ------------------------------------------------------------------ triggers

    private void OnModelPrefsChanged(string accountId)
    {
        // The change event carries an account id, and edits for other accounts are ignored.
        if (_adopting || _disposed) return;
        if (accountId != _accountId) return;
        ScanLocalSettingsAndSchedule();
    }

    private void OnProviderPrefsChanged()
    {
        if (_adopting || _disposed) return;
        // Provider edits skip the key scan and mark the providers document pending straight away.
        CantWrite = false;
        SetDoc(ProvidersDoc, pending: true);
        SchedulePush();
    }

    /// <summary>Mark local edits explicitly (normally the ModelPrefs.Changed events do this).</summary>
    public void MarkLocalChanged()
    {
        if (_adopting || _disposed) return;
        // Both documents are marked pending even when the scan finds no change, which forces a
        // publish on the next cycle.
        ScanLocalSettings();
        CantWrite = false;
        SetDoc(SettingsDoc, pending: true);
        SetDoc(ProvidersDoc, pending: true);
        SchedulePush();
    }

    private void ScanLocalSettingsAndSchedule()
    {
        // A Changed event that leaves every encoded value the same schedules nothing.
        if (ScanLocalSettings())
        {
            CantWrite = false;
            SetDoc(SettingsDoc, pending: true);
            SchedulePush();
        }
    }

    /// <summary>Returns true when any synced model key's encoded value changed locally.</summary>
    private bool ScanLocalSettings()
    {
        lock (_debounceLock)
        {
            var now = NowMs();
            var encoded = SnapshotLocalEncoded();
            var changed = false;
            foreach (var (key, node) in encoded)
            {
                _lastLocal.TryGetValue(key, out var last);
                // Deep equality on the encoded form means that rewriting an identical list bumps no
                // stamp.
                if (JsonNode.DeepEquals(node, last)) continue;
                _stamps.TryGetValue(key, out var prev);
                // Stamps rise strictly, even within one millisecond: with now=1000 and a previous
                // stamp of 1000, the new stamp is 1001.
                _stamps[key] = Math.Max(now, prev + 1);
                changed = true;
            }
            if (changed)
            {
                // The whole snapshot is replaced only when something changed; otherwise the old one
                // still matches.
                _lastLocal = encoded;
                PersistStamps();
            }
            return changed;
        }
    }

    public void SchedulePush(TimeSpan? delay = null)
    {
        if (_adopting || _disposed) return;
        CancellationToken token;
        lock (_debounceLock)
        {
            // Cancelling the previous token makes a burst of edits collapse into one sync, run one
            // debounce after the last edit.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            token = _debounceCts.Token;
        }
        var wait = delay ?? Debounce;
        // Fire-and-forget. Every exception, including transport failures inside SyncAsync, is
        // dropped here, so nothing reports a failed background push.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(wait, token).ConfigureAwait(false);
                // Checked again after the delay because Dispose or a newer schedule may have
                // cancelled it during the wait.
                if (token.IsCancellationRequested || _disposed) return;
                await SyncAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
        });
    }

    // ------------------------------------------------------------------ cycle

    /// <summary>Pull → adopt → push if pending. Returns true when local prefs changed.</summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        if (_disposed) return false;
        // Runs before taking the gate so that edits made since the last event are stamped before
        // merging.
        ScanLocalSettings();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var row = await ReadDefaultRowAsync(ct).ConfigureAwait(false);
            if (row is null) return false; // never strand pending flags on a transport miss

            // Pull runs first so that a publish builds on already merged data, not on stale local
            // values.
            bool adopted;
            lock (_debounceLock) adopted = Pull(row);

            if (Pending(SettingsDoc) || Pending(ProvidersDoc))
            {
                // A pending flag set during Pull, for example when the merged value differs from
                // the remote one, is published in this same cycle.
                if (!CantWrite) await PublishAsync(row, ct).ConfigureAwait(false);
            }

            // Raised while _gate is still held. A handler that awaits SyncAsync on this path would
            // wait on the gate it is already inside.
            if (adopted) Adopted?.Invoke();
            return adopted;
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task FlushNowAsync(CancellationToken ct = default) => SyncAsync(ct);

    private async Task<JsonNode?> ReadDefaultRowAsync(CancellationToken ct)
    {
        // Each read has a 20-second limit and honours the caller's token; a timeout or transport
        // error propagates to the caller.
        var profilesArray = J.Arr(await _rpc.Invoke("profiles.list",
            new JsonObject { ["include_sessions"] = false },
            TimeSpan.FromSeconds(20), ct).ConfigureAwait(false), "profiles");
        var profiles = profilesArray?.OfType<JsonNode>().ToList() ?? new List<JsonNode?>();
        // A profile literally named "default" wins over one flagged is_default. With neither, the
        // result is null and the cycle ends without changes.
        return profiles.FirstOrDefault(r => J.Str(r, "name") == "default") ??
               profiles.FirstOrDefault(r => J.Bool(r, "is_default") == true);
    }

    /// <summary>Adopt gateway docs that are newer than what we last applied. Must hold _gate.</summary>
    private bool Pull(JsonNode row)
    {
        var changed = false;
        // A row without ui_meta is handled like one where both documents are absent.
        var meta = J.Obj(row, "ui_meta");

        // settings doc
        var settings = Envelope.From(meta is null ? null : J.Get(meta, "ixdazo-sync.settings"));
        if (settings is null)
        {
            // Absent upstream doc is not a peer reset: push what we hold instead of adopting emptiness.
            if (_lastLocal.Values.Any(v => v is not null) && !Pending(SettingsDoc)) SetDoc(SettingsDoc, pending: true);
        }
        else if (settings.At > Base(SettingsDoc) && !Pending(SettingsDoc))
        {
            // A base of 0 means this client has never adopted the document, so there is no common
            // ancestor and a union is used in place of a rebase.
            var merge = Base(SettingsDoc) == 0 ? TileSyncMerge.FirstContact : TileSyncMerge.Rebase;
            var (didAdopt, mergedDiffers) = AdoptSettings(settings.Data, merge, Known(SettingsDoc));
            changed |= didAdopt;
            // The remote data becomes the new "known" base for the next three-way merge. Pending
            // is set only when the merge kept something the remote lacks.
            SetDoc(SettingsDoc, baseAt: settings.At, pending: mergedDiffers, known: settings.Data);
        }

        // providers doc
        var providers = Envelope.From(meta is null ? null : J.Get(meta, "ixdazo-sync.providers"));
        if (providers is null)
        {
            // Same rule as for settings: a missing remote providers document is filled from local
            // data, not adopted as empty.
            if (!_providerPrefs.Current.IsEmpty && !Pending(ProvidersDoc)) SetDoc(ProvidersDoc, pending: true);
        }
        else if (providers.At > Base(ProvidersDoc) && !Pending(ProvidersDoc))
        {
            var merge = Base(ProvidersDoc) == 0 ? TileSyncMerge.FirstContact : TileSyncMerge.Rebase;
            // The provider store raises its own Changed event when it adopts. Without this flag,
            // that event would mark the document pending again.
            _adopting = true;
            bool didAdopt;
            try { didAdopt = _providerPrefs.AdoptSynced(providers.Data, merge, Known(ProvidersDoc)); }
            finally { _adopting = false; }
            changed |= didAdopt;
            var localNow = _providerPrefs.SyncValue();
            SetDoc(ProvidersDoc, baseAt: providers.At,
                pending: !JsonNode.DeepEquals(localNow, providers.Data), known: providers.Data);
        }

        return changed;
    }

    /// <summary>
    /// Example: "hq.favorite-commands" becomes "hq.favorite-commands|{account}".
    /// </summary>
    private static string SyncedKey(string webKey) => $"{webKey}|{AccountToken}";

    // ------------------------------------------------------------------ encoding

    private static readonly (string Key, bool AsData)[] SyncedModelKeys =
    [
        ("taltedex.desktop.favorite-models", true),
        ("taltedex.desktop.model-presets", true),
        ("dispatch.chat.recentModels", true),
        ("hq.models.folded-providers", false),
        ("hq.favorite-commands", false),
    ];

    /// <summary>
    /// Every synced key is always present, with a null value when the store has nothing for it, so
    /// callers can tell an emptied key apart from one that is missing.
    /// </summary>
    private Dictionary<string, JsonNode?> SnapshotLocalEncoded()
    {
        var d = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var (key, asData) in SyncedModelKeys)
            d[SyncedKey(key)] = EncodeLocalModelKey(key, asData);
        return d;
    }

    /// <summary>Encode one local model key as the upstream envelope value,
    /// or null when the local store has no value for it.</summary>
    private JsonNode? EncodeLocalModelKey(string webKey, bool asData)
    {
        switch (webKey)
        {
            case "taltedex.desktop.favorite-models":
                var favorites = _modelPrefs.Favorites;
                // An empty list encodes as null, so clearing favorites looks the same as never
                // having set them.
                return favorites.Count > 0 ? EncodeDataBox(UiPreferencesMerge.EncodeStringArray(favorites)) : null;
            case "taltedex.desktop.model-presets":
                var presets = _modelPrefs.AllPresets();
                if (presets.Count == 0) return null;
                var presetObj = new JsonObject();
                // Ordinal key order makes the JSON text repeatable, so the same presets always
                // encode to an equal box and no stamp is bumped spuriously.
                foreach (var (key, p) in presets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                {
                    var o = new JsonObject();
                    if (p.Effort is { } e) o["effort"] = e;
                    if (p.Fast is { } f) o["fast"] = f;
                    // Presets with neither effort nor fast are left out; if every preset is
                    // dropped, the key encodes as null.
                    if (o.Count > 0) presetObj[key] = o;
                }
                return presetObj.Count > 0 ? EncodeDataBox(presetObj.ToJsonString()) : null;
            case "dispatch.chat.recentModels":
                var recents = _modelPrefs.Recents;
                if (recents.Count == 0) return null;
                var arr = new JsonArray();
                foreach (var c in recents)
                {
                    var o = new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["provider"] = c.Provider };
                    // providerName is written only when present, matching how ApplyEncodedModelKey
                    // reads it as optional.
                    if (c.ProviderName is not null) o["providerName"] = c.ProviderName;
                    arr.Add(o);
                }
                return EncodeDataBox(arr.ToJsonString());
            case "hq.models.folded-providers":
                // Sorted so that a reordered but equal fold set does not count as a change.
                // Favorite commands keep store order, so reordering them does.
                var folded = _modelPrefs.FoldedProviders.OrderBy(p => p, StringComparer.Ordinal).ToList();
                return folded.Count > 0 ? EncodeStringArrayBox(folded) : null;
            case "hq.favorite-commands":
                var cmds = _modelPrefs.FavoriteCommands;
                return cmds.Count > 0 ? EncodeStringArrayBox(cmds) : null;
        }
        return null;
    }

    // boxes

    private static JsonObject EncodeDataBox(string jsonText) => new()
    {
        ["d"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonText)),
    };

    private static string? DecodeDataBox(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Invalid base64 yields null, which callers treat as no value, not as an error.
        if (J.Str(o, "d") is { } d)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(d)); }
            catch (FormatException) { return null; }
        }
        // Without "d", a plain string under "s" is accepted as the text.
        return J.Str(o, "s");
    }

    private static JsonObject EncodeStringArrayBox(IEnumerable<string> values)
    {
        var arr = new JsonArray();
        // Each value becomes {"s": value} inside an "a" array.
        foreach (var v in values) arr.Add(new JsonObject { ["s"] = v });
        return new JsonObject { ["a"] = arr };
    }

    private static List<string>? DecodeStringArrayBox(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        if (J.Arr(o, "a") is not { } arr) return null;
        var outp = new List<string>(arr.Count);
        foreach (var item in arr)
        {
            // Non-object items and missing or empty strings are dropped silently.
            if (item is JsonObject jo && J.Str(jo, "s") is { Length: > 0 } s) outp.Add(s);
        }
        return outp;
    }

    private JsonObject BuildSettingsPayload(JsonObject? remoteSettings)
    {
        // Starts from a clone of the remote settings, so keys this client does not sync are
        // carried through unchanged.
        var payload = remoteSettings is not null
        ? (JsonObject)remoteSettings.DeepClone()
        : new JsonObject();
        var extra = SnapshotLocalEncoded();
        foreach (var (k, v) in extra)
        {
            // A key with no local value and no stamp is left as the remote has it. A stamped null
            // is written as {at, v: null}, which records a local deletion.
            if (v is null && !_stamps.ContainsKey(k)) continue;
            payload[k] = new JsonObject { ["at"] = _stamps.GetValueOrDefault(k), ["v"] = v?.DeepClone() };
        }

        return payload;
    }

    // ------------------------------------------------------------------ adoption

    private (bool Changed, bool MergedDiffers) AdoptSettings(JsonNode? remoteNode, TileSyncMerge merge, JsonNode? baseNode)
    {
        // Anything other than an object means there is nothing to merge, and nothing is marked
        // pending.
        if (remoteNode is not JsonObject remote) return (false, false);
        var baseContainer = baseNode as JsonObject;
        var changed = false;
        var mergedDiffers = false;
        var now = NowMs();

        _adopting = true;
        try
        {
            foreach (var (key, asData) in SyncedModelKeys)
            {
                var skey = SyncedKey(key);
                // Keys the remote lacks are left alone; local values for them reach the gateway
                // only through a later publish.
                if (J.Obj(remote, skey) is not { } rv) continue;
                var rAt = J.Num(rv, "at") ?? 0;
                var rData = J.Get(rv, "v");
                var lAt = _stamps.GetValueOrDefault(skey);
                _lastLocal.TryGetValue(skey, out var lData);
                // Only a base object that has this key supplies a base value. Otherwise the base
                // value is null, which ThreeWay treats as empty.
                var bData = baseContainer is not null && J.Obj(baseContainer, skey) is { } bv ? J.Get(bv, "v") : null;

                var (newData, newAt) = MergeModelSetting(key, asData, merge, baseContainer is not null,
                    bData, lData, lAt, rData, rAt, now);
                if (newAt is null) continue; // keep local

                // The stamp is updated even when the value ends up equal to the local one, so
                // later comparisons see the adopted time.
                _stamps[skey] = newAt.Value;
                // A merged value that differs from the remote one means this client holds data the
                // gateway lacks, and Pull turns that into a pending push.
                if (!JsonNode.DeepEquals(newData, rData)) mergedDiffers = true;
                if (JsonNode.DeepEquals(newData, lData)) continue;

                ApplyEncodedModelKey(key, newData);
                changed = true;
            }
        }
        finally
        {
            _adopting = false;
        }

        // Re-snapshotting after the writes makes the NotifyChanged below, whose event reaches
        // OnModelPrefsChanged once _adopting is false, find no difference and schedule nothing.
        _lastLocal = SnapshotLocalEncoded();
        PersistStamps();
        if (changed) ModelPrefs.NotifyChanged(_accountId!);
        return (changed, mergedDiffers);
    }

    /// <summary>Apply the merge rule to one model key.
    /// Returns (mergedValue, newStamp); newStamp null means keep-local.</summary>
    private static (JsonNode? Value, double? At) MergeModelSetting(
        string webKey, bool asData, TileSyncMerge merge,
        bool hasBase, JsonNode? baseVal, JsonNode? localVal, double localAt, JsonNode? remoteVal, double remoteAt, double now)
    {
        switch (merge)
        {
            case TileSyncMerge.Replace:
            {
                // Local still equals the base while remote moved away from it, so the remote edit
                // is adopted even if its stamp is older.
                var localAdvanced = hasBase && JsonNode.DeepEquals(localVal, baseVal) && !JsonNode.DeepEquals(remoteVal, baseVal);
                // Remote also wins when the local stamp is 0 or 1, meaning no real local edit, and
                // the remote stamp is at least as large. Otherwise local is kept.
                if (!(remoteAt > localAt || (localAt <= 1 && remoteAt >= localAt) || localAdvanced)) return (null, null);
                return (remoteVal?.DeepClone(), Math.Max(remoteAt, localAdvanced ? localAt : remoteAt));
            }
            case TileSyncMerge.FirstContact:
            {
                // Only one side has a value: that side is taken whole. Both null gives keep-local.
                if (localVal is null)
                    return remoteVal is not null ? (remoteVal.DeepClone(), remoteAt) : (null, null);
                if (remoteVal is null)
                    return (localVal.DeepClone(), Math.Max(now, Math.Max(remoteAt + 1, localAt)));
                if (JsonNode.DeepEquals(localVal, remoteVal)) return (remoteVal.DeepClone(), Math.Max(remoteAt, localAt));
                var unionVal = UnionModelValue(webKey, asData, localVal, remoteVal);
                // Example: remoteAt=500, localAt=800, now=1000, and the union differs from remote.
                // The stamp is max(1000, max(501, 801)) = 1000, newer than both sides, so the
                // union is pushed and wins elsewhere.
                var unionAt = JsonNode.DeepEquals(unionVal, remoteVal) ? Math.Max(remoteAt, localAt) : Math.Max(now, Math.Max(remoteAt + 1, localAt + 1));
                return (unionVal, unionAt);
            }
            default: // ThreeWay
            {
                var localChanged = !JsonNode.DeepEquals(localVal, baseVal);
                var remoteChanged = !JsonNode.DeepEquals(remoteVal, baseVal);
                // Only remote moved away from the base, so take it. The stamp never moves
                // backwards, as it keeps at least localAt.
                if (!localChanged && remoteChanged) return (remoteVal?.DeepClone(), Math.Max(remoteAt, localAt));
                // Example: base [a], local [a,b], remote [a]. Local alone changed, so [a,b] is
                // kept with a stamp above remoteAt.
                if (localChanged && !remoteChanged) return (localVal?.DeepClone(), Math.Max(now, Math.Max(remoteAt + 1, localAt)));
                // Neither side moved, so there is nothing to do and local is kept.
                if (!localChanged && !remoteChanged) return (null, null);
                var rebaseVal = RebaseModelValue(webKey, asData, baseVal, localVal, remoteVal);
                // If the rebase reproduces the remote value, no fresh stamp is needed. Otherwise
                // it is stamped past both sides, as in first contact.
                var rebaseAt = JsonNode.DeepEquals(rebaseVal, remoteVal) ? Math.Max(remoteAt, localAt) : Math.Max(now, Math.Max(remoteAt + 1, localAt + 1));
                return (rebaseVal, rebaseAt);
            }
        }
    }

    /// <summary>First-contact union: favorites and string lists unioned, presets key-merged,
    /// recents merged by provider and id (capped at 3).</summary>
    private static JsonNode? UnionModelValue(string webKey, bool asData, JsonNode? localVal, JsonNode? remoteVal)
    {
        switch (webKey)
        {
            case "taltedex.desktop.favorite-models":
            {
                var lf = UiPreferencesMerge.DecodeStringArray(DecodeDataBox(localVal)) ?? new List<string>();
                var rf = UiPreferencesMerge.DecodeStringArray(DecodeDataBox(remoteVal)) ?? new List<string>();
                var u = UiPreferencesMerge.UnionList(rf, lf);
                return u.Count > 0 ? EncodeDataBox(UiPreferencesMerge.EncodeStringArray(u)) : null;
            }
            case "taltedex.desktop.model-presets":
            {
                var l = UiPreferencesMerge.DecodeJsonObject(DecodeDataBox(localVal)) ?? new Dictionary<string, JsonNode?>();
                var r = UiPreferencesMerge.DecodeJsonObject(DecodeDataBox(remoteVal)) ?? new Dictionary<string, JsonNode?>();
                // An empty base turns the record rebase into a key-level merge of both sides.
                var u = UiPreferencesMerge.RebaseRecord(new Dictionary<string, JsonNode?>(), l, r);
                return u.Count > 0 ? EncodeDataBox(UiPreferencesMerge.EncodeJsonObject(u)) : null;
            }
            case "dispatch.chat.recentModels":
                return MergeRecentsBoxes(localVal, remoteVal); // provider:id identity + ≤3 anchor
            default:
            {
                if (!asData)
                {
                    var l = DecodeStringArrayBox(localVal) ?? new List<string>();
                    var r = DecodeStringArrayBox(remoteVal) ?? new List<string>();
                    var u = UiPreferencesMerge.UnionList(r, l);
                    return u.Count > 0 ? EncodeStringArrayBox(u) : null;
                }
                // Data-box keys with no dedicated merge rule take the remote value on first
                // contact.
                return remoteVal?.DeepClone();
            }
        }
    }

    /// <summary>Three-way rebase: favorites and string lists rebased against base,
    /// presets key-rebased, recents merged.</summary>
    private static JsonNode? RebaseModelValue(string webKey, bool asData, JsonNode? baseVal, JsonNode? localVal, JsonNode? remoteVal)
    {
        switch (webKey)
        {
            case "taltedex.desktop.favorite-models":
            {
                var b = UiPreferencesMerge.DecodeStringArray(DecodeDataBox(baseVal)) ?? new List<string>();
                var l = UiPreferencesMerge.DecodeStringArray(DecodeDataBox(localVal)) ?? new List<string>();
                var r = UiPreferencesMerge.DecodeStringArray(DecodeDataBox(remoteVal)) ?? new List<string>();
                var u = UiPreferencesMerge.RebaseList(b, l, r);
                return u.Count > 0 ? EncodeDataBox(UiPreferencesMerge.EncodeStringArray(u)) : null;
            }
            case "taltedex.desktop.model-presets":
            {
                var b = UiPreferencesMerge.DecodeJsonObject(DecodeDataBox(baseVal)) ?? new Dictionary<string, JsonNode?>();
                var l = UiPreferencesMerge.DecodeJsonObject(DecodeDataBox(localVal)) ?? new Dictionary<string, JsonNode?>();
                var r = UiPreferencesMerge.DecodeJsonObject(DecodeDataBox(remoteVal)) ?? new Dictionary<string, JsonNode?>();
                var u = UiPreferencesMerge.RebaseRecord(b, l, r);
                return u.Count > 0 ? EncodeDataBox(UiPreferencesMerge.EncodeJsonObject(u)) : null;
            }
            case "dispatch.chat.recentModels":
                return MergeRecentsBoxes(localVal, remoteVal);
            default:
            {
                if (!asData)
                {
                    var b = DecodeStringArrayBox(baseVal) ?? new List<string>();
                    var l = DecodeStringArrayBox(localVal) ?? new List<string>();
                    var r = DecodeStringArrayBox(remoteVal) ?? new List<string>();
                    var u = UiPreferencesMerge.RebaseList(b, l, r);
                    return u.Count > 0 ? EncodeStringArrayBox(u) : null;
                }
                // Data-box keys with no dedicated rebase rule prefer local and fall back to remote
                // when local is null.
                return localVal?.DeepClone() ?? remoteVal?.DeepClone();
            }
        }
    }

    /// <summary>Union by provider and id, local entries first; cap 3.</summary>
    private static JsonNode? MergeRecentsBoxes(JsonNode? localVal, JsonNode? remoteVal)
    {
        var chosen = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Local entries come first, so on a duplicate the local copy is kept. Example: local
        // [x,y], remote [y,z,w] gives [x,y,z].
        foreach (var o in ReadRecentsBox(localVal).Concat(ReadRecentsBox(remoteVal)))
        {
            var id = J.Str(o, "id"); var provider = J.Str(o, "provider");
            // Entries without both id and provider cannot be identified and are dropped.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(provider)) continue;
            if (!seen.Add($"{provider}::{id}")) continue;
            chosen.Add(o.DeepClone());
            // At most three entries are kept; anything later, including all remaining remote
            // entries, is discarded.
            if (chosen.Count >= 3) break;
        }
        return chosen.Count > 0 ? EncodeDataBox(chosen.ToJsonString()) : null;
    }

    internal static List<JsonObject> ReadRecentsBox(JsonNode? box)
    {
        var text = DecodeDataBox(box);
        // Text that does not parse as an array yields an empty list, which MergeRecentsBoxes
        // treats as an empty side.
        if (text is not null && J.Parse(text) is JsonArray arr) return arr.OfType<JsonObject>().ToList();
        return new List<JsonObject>();
    }

    /// <summary>Write one encoded envelope value into the local store through the same
    /// SDK paths user edits use (suppressed, non-notifying).</summary>
    private void ApplyEncodedModelKey(string webKey, JsonNode? encoded)
    {
        switch (webKey)
        {
            case "taltedex.desktop.favorite-models":
                // A null or undecodable box clears the favorites; it does not leave them
                // unchanged.
                _modelPrefs.SetFavorites(UiPreferencesMerge.DecodeStringArray(DecodeDataBox(encoded)) ?? new List<string>(), notify: false);
                break;
            case "taltedex.desktop.model-presets":
            {
                var text = DecodeDataBox(encoded);
                var dict = new Dictionary<string, ModelPreset>(StringComparer.Ordinal);
                if (text is not null && J.Parse(text) is JsonObject root)
                    foreach (var (key, val) in root)
                    {
                        if (val is not JsonObject o) continue;
                        // An explicit "fast" wins. Otherwise a non-empty serviceTier other than
                        // "normal" counts as fast, and with neither present fast stays null.
                        var fast = J.Bool(o, "fast") ?? (J.Str(o, "serviceTier") is { Length: > 0 } st ? st != "normal" : null);
                        dict[key] = new ModelPreset(J.Str(o, "effort"), fast);
                    }
                _modelPrefs.SetAllPresets(dict, notify: false);
                break;
            }
            case "dispatch.chat.recentModels":
            {
                // Require id, name and provider; never fabricate "".
                var text = DecodeDataBox(encoded);
                var list = new List<ModelChoice>();
                if (text is not null && J.Parse(text) is JsonArray arr)
                    foreach (var o in arr.OfType<JsonObject>())
                    {
                        // Entries missing any required field are skipped one by one; the rest of
                        // the list is still applied.
                        var id = J.Str(o, "id"); if (id is null) continue;
                        var name = J.Str(o, "name"); if (name is null) continue;
                        var provider = J.Str(o, "provider"); if (provider is null) continue;
                        list.Add(new ModelChoice(id, name, provider, J.Str(o, "providerName")));
                    }
                _modelPrefs.SetRecents(list, notify: false);
                break;
            }
            case "hq.models.folded-providers":
                // As with favorites, a null box clears the folded set.
                _modelPrefs.SetFoldedProviders(DecodeStringArrayBox(encoded) ?? new List<string>(), notify: false);
                break;
            case "hq.favorite-commands":
            {
                var list = DecodeStringArrayBox(encoded) ?? new List<string>();
                ApplyCommandFavorites(list);
                break;
            }
        }
    }

    /// <summary>Replace the local command-favorites set via the public toggle API,
    /// keeping the store's invariant private (not exposed).</summary>
    private void ApplyCommandFavorites(IReadOnlyList<string> cmds)
    {
        var current = _modelPrefs.FavoriteCommands;
        // Equal sequences in the same order mean no toggles are needed.
        if (current.SequenceEqual(cmds, StringComparer.Ordinal)) return;
        // The ToList snapshot is needed because toggling changes FavoriteCommands while it is
        // being enumerated.
        foreach (var c in current.Where(c => !cmds.Contains(c, StringComparer.Ordinal)).ToList())
            _modelPrefs.ToggleFavoriteCommand(c);
        // Reads FavoriteCommands again after the removals, so only commands still missing are
        // toggled on.
        foreach (var c in cmds.Where(c => !_modelPrefs.FavoriteCommands.Contains(c, StringComparer.Ordinal)))
            _modelPrefs.ToggleFavoriteCommand(c);
    }

    /// <summary>
    /// Writes each pending document into the default row's ui_meta as a fresh envelope, in one
    /// call, naming the revisions the row was read at when the gateway keeps them. The settings
    /// document is laid over the remote one, so keys this client doesn't sync ride along. A
    /// gateway that can't keep ui_meta, or an envelope over MaxBytes, sets CantWrite until the next
    /// local edit; a write the gateway turned down stays pending. Must hold _gate.
    /// </summary>
    private async Task PublishAsync(JsonNode row, CancellationToken ct)
    {
        var meta = J.Obj(row, "ui_meta");
        var revisions = J.Obj(row, "ui_meta_revisions");
        var at = NowMs();
        var written = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        if (Pending(SettingsDoc))
            written[SettingsDoc] = BuildSettingsPayload(
                Envelope.From(meta is null ? null : J.Get(meta, KeyPrefix + SettingsDoc))?.Data as JsonObject);
        if (Pending(ProvidersDoc))
            written[ProvidersDoc] = _providerPrefs.SyncValue();
        if (written.Count == 0) return;
        var update = new JsonObject();
        var expected = new JsonObject();
        foreach (var (doc, value) in written)
        {
            var envelope = new Envelope(at, DeviceName, value).Json;
            if (Encoding.UTF8.GetByteCount(envelope.ToJsonString()) > MaxBytes) { CantWrite = true; return; }
            update[KeyPrefix + doc] = envelope;
            expected[KeyPrefix + doc] = J.Int(revisions, KeyPrefix + doc) ?? 0;
        }
        var parameters = new JsonObject { ["name"] = J.Str(row, "name") ?? "default", ["ui_meta"] = update };
        if (revisions is not null) parameters["ui_meta_expected_revisions"] = expected;
        var result = await _rpc("profiles.configure", parameters, TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        if (result is null || J.Obj(result, "applied") is not { } applied) { CantWrite = true; return; }
        if (J.Bool(applied, "ui_meta") != true) return;
        Writes++;
        // What was written is each document's new base, so the next pull doesn't adopt it back.
        foreach (var (doc, value) in written) SetDoc(doc, baseAt: at, pending: false, known: value);
    }

    // ------------------------------------------------------------------ state persistence

    private double Base(string doc) => J.Num(J.Obj(_state, doc), "base") ?? 0;

    /// <summary>
    /// Missing state reads as defaults: base 0, which means first contact, pending false and known
    /// null.
    /// </summary>
    private bool Pending(string doc) => J.Bool(J.Obj(_state, doc), "pending") ?? false;

    private JsonNode? Known(string doc) => J.Obj(_state, doc) is { } d ? J.Get(d, "known") : null;

    /// <summary>
    /// Only the arguments supplied are written, so a null known never erases the stored base data.
    /// Every call saves to disk.
    /// </summary>
    private void SetDoc(string doc, double? baseAt = null, bool? pending = null, JsonNode? known = null)
    {
        lock (_debounceLock)
        {
            // The write goes back into _state with the same key, so the object read here is updated
            // there.
            var s = J.Obj(_state, doc) ?? new JsonObject();
            if (baseAt.HasValue) s["base"] = baseAt;
            if (pending.HasValue) s["pending"] = pending;
            if (known is not null) s["known"] = known.DeepClone();
            _state[doc] = s;
            SaveState();
        }
    }

    private void PersistStamps()
    {
        var o = new JsonObject();
        // The stamps object is rebuilt from the whole dictionary each time, not patched.
        foreach (var (k, v) in _stamps) o[k] = v;
        _state["stamps"] = o;
        SaveState();
    }

    private static Dictionary<string, double> ReadStamps(JsonObject? obj)
    {
        var d = new Dictionary<string, double>(StringComparer.Ordinal);
        if (obj is null) return d;
        // Non-numeric entries are skipped, so a damaged stamp file loses those keys and nothing
        // else.
        foreach (var (k, _) in obj)
            if (J.Num(obj, k) is { } v) d[k] = v;
        return d;
    }

    private void SaveState()
    {
        // With no path, state lives only in memory and is lost with the instance.
        if (_statePath is null) return;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_statePath)!);
            var tmp = _statePath + ".tmp";
            System.IO.File.WriteAllText(tmp, _state.ToJsonString());
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous file whole. I/O and permission errors are ignored, and the
            // in-memory state remains.
            System.IO.File.Move(tmp, _statePath, true);
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
