/*
 * Keeps the favorites lists in step with a copy stored in the default profile's ui_meta on the
 * gateway, inside a versioned envelope that carries a timestamp and author. SyncAsync reads the
 * profile, and Pull decides whether to adopt the remote value by comparing its timestamp against
 * the locally saved base and pending flag. Pull then merges the value into the key-value store
 * through AdoptSynced. SchedulePush debounces local edits into one later SyncAsync. All sync
 * bookkeeping lives in one JSON state object, which is written to disk on every change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Net;

namespace Taltedex.Core.QuickActions;

/// <summary>
/// Cross-device sync of the favorites: the tiles and pages live in the default profile's
/// <c>ui_meta</c> on the gateway, wrapped in a timestamped envelope.
/// </summary>
public sealed partial class FavoritesSync : IDisposable
{
    public const string KeyPrefix = "ixdazo-sync.";
    public const string SyncName = "favorites";
    /// <summary>
    /// Key under ui_meta that holds the envelope; Pull reads it from the profile row.
    /// </summary>
    public const string MetaKey = "ixdazo-sync.favorites";
    public const int MaxBytes = 60_000;
    public const string DeviceName = "Windows PC";

    public static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(1500);

    public sealed record Envelope(double At, string By, JsonNode Data)
    {
        /// <summary>
        /// Only an object with v equal to 1 and usable at and data members yields an envelope; a
        /// missing by becomes an empty string.
        /// </summary>
        public static Envelope? From(JsonNode? raw)
        {
            if (raw is not JsonObject)
                return null;
            if (J.Int(raw, "v") != 1 || J.Num(raw, "at") is not { } at)
                return null;
            if (J.Get(raw, "data") is not { } data)
                return null;
            return new Envelope(at, J.Str(raw, "by") ?? "", data);
        }

        /// <summary>
        /// Data is deep-cloned and the whole object reparsed through Wire, so the result is a
        /// detached tree that shares no nodes with this record.
        /// </summary>
        public JsonObject Json => (JsonObject)Wire(new JsonObject
        {
            ["v"] = 1,
            ["at"] = At,
            ["by"] = By,
            ["data"] = Data.DeepClone()
        })!;
    }

    public sealed record SyncedFavorites(IReadOnlyList<QuickTile> Tiles, IReadOnlyList<FavoritePage> Pages);

    /// <summary>The gateway RPC surface the sync needs.</summary>
    public delegate Task<JsonNode?> Rpc(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct);

    /// <summary>Raised when a sync adopted a change from the copy.</summary>
    public event Action? Adopted;

    /// <summary>
    /// While set, SyncAsync pulls but skips publishing; MarkLocalChanged clears it.
    /// </summary>
    public bool CantWrite { get; private set; }

    public int Writes { get; private set; }

    private readonly Rpc _rpc;
    private readonly IKeyValueStore _store;
    private readonly string? _statePath;
    /// <summary>
    /// Lets only one SyncAsync run at a time, so a pull and its publish never interleave with
    /// another sync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _debounceLock = new();
    /// <summary>
    /// Only one debounced push is outstanding; each SchedulePush cancels and replaces it.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// The SyncName entry holds base (the at of the last adopted envelope), pending (local edits
    /// not yet uploaded) and known (the last synced value, used as a merge base).
    /// </summary>
    private JsonObject _state;
    /// <summary>
    /// Set only while adopted lists are being saved, so MarkLocalChanged or SchedulePush calls made
    /// on the saving thread during that save are ignored.
    /// </summary>
    private bool _adopting;
    private int _adoptingThread;
    private readonly object _stateLock = new();
    private int _edits;
    private bool AdoptingHere => _adopting && _adoptingThread == Environment.CurrentManagedThreadId;
    private bool _disposed;

    public FavoritesSync(Rpc rpc, IKeyValueStore store, string? statePath = null)
    {
        _rpc = rpc;
        _store = store;
        _statePath = statePath;
        // A missing state file or content that isn't a JSON object leaves an empty state.
        _state = (statePath != null && File.Exists(statePath)
            ? J.Parse(File.ReadAllText(statePath)) as JsonObject : null) ?? new JsonObject();
        // Dropping the entry resets Base to 0, so the next Pull merges as first contact instead of
        // replacing.
        if (SyncStartedEmpty)
            _state.Remove(SyncName);
    }

    // No saved favorites yet: any stored sync state is dropped.
    public bool SyncStartedEmpty => _store.Get("hqn.quickActions") == null;

    /// <summary>The wire shape: both lists in one JSON object.</summary>
    public static JsonObject SyncValue(QuickTileList list)
    {
        var tiles = new JsonArray();
        foreach (var tile in list.Tiles)
            tiles.Add(tile.ToJson());
        var pages = new JsonArray();
        foreach (var page in list.Pages)
            pages.Add(page.ToJson());
        // Reparsing yields a detached tree, the same kind of node a value read back from the
        // gateway would be.
        return (JsonObject)Wire(new JsonObject { ["tiles"] = tiles, ["pages"] = pages })!;
    }

    /// <summary>What's synced, decoded tolerantly: unreadable tiles are kept as placeholders, unreadable pages drop.</summary>
    public static SyncedFavorites? DecodeSynced(JsonNode? value)
    {
        if (value is not JsonObject)
            return null;
        try
        {
            // Converted to a JsonDocument because the tile and page readers take JsonElement.
            using var doc = JsonDocument.Parse(value.ToJsonString());
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var root = QuickTileJson.Fields(doc.RootElement);
            var tiles = root.GetValueOrDefault("tiles");
            var pages = root.GetValueOrDefault("pages");
            // A missing tiles array rejects the whole value, while missing pages just give an
            // empty list.
            if (tiles.ValueKind != JsonValueKind.Array)
                return null;
            var decodedTiles = tiles.EnumerateArray()
                .Select(e => QuickTile.Read(e) ?? QuickTile.FromUnreadable(QuickTileJson.Value(e)))
                .ToList();
            var decodedPages = new List<FavoritePage>();
            if (pages.ValueKind == JsonValueKind.Array)
                foreach (var element in pages.EnumerateArray())
                    if (FavoritePage.Read(element) is { } page)
                        decodedPages.Add(page);
            return new SyncedFavorites(decodedTiles, decodedPages);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Pages with main going first and each id at most once — the list's own invariant.</summary>
    public static List<FavoritePage> NormalizedPages(IEnumerable<FavoritePage> pages)
    {
        var sequence = pages.ToList();
        if (sequence.Count == 0)
            return [];
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<FavoritePage>();
        // main comes first whether it was found in the input or taken from the default; later
        // pages keep their order, and repeated ids, including a second main, are skipped.
        var main = sequence.FirstOrDefault(p => p.Id == "main") ?? FavoritePage.Main;
        taken.Add(main.Id);
        kept.Add(main);
        foreach (var page in sequence)
            if (taken.Add(page.Id))
                kept.Add(page);
        // A result holding only the default main counts as no pages; for example [main, a, a]
        // gives [main, a], while [] or [Main] gives [].
        return kept.Count == 1 && kept[0] == FavoritePage.Main ? [] : kept;
    }

    /// <summary>
    /// The wire value as a tile list, combined with the local one per merge mode; on first contact
    /// an empty or unedited starter set is displaced. Null when the value isn't decodable.
    /// </summary>
    public static QuickTileList? AdoptSynced(QuickTileList local, JsonNode value, TileSyncMerge merge, JsonNode? baseValue = null)
    {
        if (DecodeSynced(value) is not { } decoded)
            return null;
        var pages = NormalizedPages(decoded.Pages);
        switch (merge)
        {
            // The remote lists win outright and local tiles are discarded.
            case TileSyncMerge.Replace:
                return new QuickTileList(decoded.Tiles.ToList(), true, pages);
            case TileSyncMerge.FirstContact:
                // An empty local list, or an untouched starter set facing a non-empty remote one,
                // is simply replaced.
                if (local.Tiles.Count == 0 || (QuickTileStore.IsUneditedStarter(local) && decoded.Tiles.Count > 0))
                    return new QuickTileList(decoded.Tiles.ToList(), true, pages);
                // Otherwise remote tiles come first, followed by local tiles whose ids the remote
                // lacks: remote [x, y] with local [y, z] gives [x, y, z]. Pages are combined the
                // same way.
                var remoteTileIds = decoded.Tiles.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
                var firstTiles = decoded.Tiles.Concat(local.Tiles.Where(t => !remoteTileIds.Contains(t.Id))).ToList();
                var remotePageIds = pages.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
                var firstPages = NormalizedPages(pages.Concat(local.Pages.Where(p => !remotePageIds.Contains(p.Id))));
                return new QuickTileList(firstTiles, true, firstPages);
            default:
                // A missing or undecodable base is treated as empty lists for the three-way merge.
                var baseFavorites = baseValue != null ? (DecodeSynced(baseValue) ?? new SyncedFavorites([], [])) : new SyncedFavorites([], []);
                var mergedTiles = TilePinStore.Merged(decoded.Tiles.ToList(), local.Tiles.ToList(), baseFavorites.Tiles.ToList(), t => t.Id);
                var mergedPages = NormalizedPages(TilePinStore.Merged(pages, local.Pages.ToList(), baseFavorites.Pages.ToList(), p => p.Id));
                return new QuickTileList(mergedTiles, true, mergedPages);
        }
    }

    /// <summary>A user edit since the last sync: mark the lists as pending upload.</summary>
    public void MarkLocalChanged()
    {
        if (AdoptingHere || _disposed)
            return;
        // A new edit allows the next sync to try publishing again.
        CantWrite = false;
        lock (_stateLock)
        {
            _edits++;
            SetState(pending: true);
        }
    }

    public void SchedulePush(TimeSpan? delay = null)
    {
        if (AdoptingHere || _disposed)
            return;
        // Marked pending right away, so the edit stays queued even if this push is later
        // cancelled.
        MarkLocalChanged();
        lock (_debounceLock)
        {
            // Restarts the timer: three calls 500 ms apart with the default delay produce one
            // sync, 1500 ms after the last call.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;
            var wait = delay ?? DefaultDebounce;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The same token is passed to SyncAsync, so a newer schedule or Dispose also
                    // ends a sync still waiting on the gate. Cancellation and gateway errors end
                    // quietly, leaving pending set for a later sync.
                    await Task.Delay(wait, token).ConfigureAwait(false);
                    if (!token.IsCancellationRequested && !_disposed)
                        await SyncAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (GatewayException) { }
            }, token);
        }
    }

    /// <summary>Pull the copy, then publish this PC's lists when local changes are pending.</summary>
    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With no default profile nothing is pulled or published, and the result is false.
            var profile = await ReadDefaultRowAsync(ct).ConfigureAwait(false);
            if (profile == null)
                return false;
            // Pulling first lets remote changes be merged before this PC's lists are published.
            var changed = Pull(profile);
            if (Pending && !CantWrite)
                await PublishAsync(profile, ct).ConfigureAwait(false);
            if (changed)
                Adopted?.Invoke();
            // True only when a remote value was adopted and saved.
            return changed;
        }
        finally
        {
            _gate.Release();
        }
    }

    private double Base => J.Num(J.Obj(_state, SyncName), "base") ?? 0;
    private bool Pending => J.Bool(J.Obj(_state, SyncName), "pending") == true;
    private JsonNode? Known => J.Obj(_state, SyncName) is { } sync ? J.Get(sync, "known") : null;

    /// <summary>
    /// Only the arguments that are given overwrite their fields, and every call persists the state.
    /// </summary>
    private void SetState(double? baseAt = null, bool? pending = null, JsonNode? known = null)
    {
        lock (_stateLock)
        {
            var sync = J.Obj(_state, SyncName) ?? new JsonObject();
            if (baseAt != null)
                sync["base"] = baseAt;
            if (pending != null)
                sync["pending"] = pending;
            // Cloned because the given node may already belong to another tree.
            if (known != null)
                sync["known"] = known.DeepClone();
            _state[SyncName] = sync;
            SaveState();
        }
    }

    private void SaveState()
    {
        // Without a path the state lives only in memory; write failures below are ignored in the
        // same way.
        if (_statePath == null)
            return;
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(_statePath, _state.ToJsonString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private JsonObject CurrentValue() => SyncValue(QuickTileStore.Load(_store));

    private bool ApplyAdoption(JsonNode data, TileSyncMerge merge)
    {
        var adopted = AdoptSynced(QuickTileStore.Load(_store), data, merge, Known);
        if (adopted == null)
            return false;
        _adoptingThread = Environment.CurrentManagedThreadId;
        _adopting = true;
        bool saved;
        try
        {
            // Adoption must never echo back as a local edit.
            saved = QuickTileStore.Save(adopted, _store, false);
        }
        finally
        {
            _adopting = false;
        }
        // After Replace, known records the list as it now reads locally, re-encoded; after a merge
        // it records the remote data.
        SetState(known: merge == TileSyncMerge.Replace ? CurrentValue() : data);
        return saved;
    }

    private bool Pull(JsonNode row)
    {
        int edits;
        lock (_stateLock)
            edits = _edits;
        var envelope = Envelope.From(J.Obj(row, "ui_meta") is { } meta ? J.Get(meta, MetaKey) : null);
        if (envelope == null)
        {
            // No envelope on the gateway yet, so this PC's lists are marked for upload.
            if (!Pending)
                SetState(pending: true);
            return false;
        }
        // Pending local edits win over the remote copy, and an envelope no newer than Base was
        // already seen: with Base 100, an envelope at 100 is skipped.
        if (envelope.At <= Base || Pending)
            return false;
        // Base 0 means this PC has never adopted an envelope, so the lists are merged rather than
        // replaced.
        var mode = Base == 0 ? TileSyncMerge.FirstContact : TileSyncMerge.Replace;
        var changed = ApplyAdoption(envelope.Data, mode);
        var local = CurrentValue();
        // Still pending if the merged local value differs from the remote one, as when first
        // contact appended local tiles, so the result gets uploaded.
        lock (_stateLock)
            SetState(baseAt: envelope.At, pending: _edits != edits || !JsonNode.DeepEquals(local, envelope.Data));
        return changed;
    }

    private async Task<JsonNode?> ReadDefaultRowAsync(CancellationToken ct)
    {
        var response = await _rpc("profiles.list", new JsonObject { ["include_sessions"] = false }, TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        var rows = J.Arr(response, "profiles")?.OfType<JsonNode>().ToList() ?? [];
        // A profile named default is preferred, with the is_default flag as the fallback; null
        // when neither matches.
        return rows.FirstOrDefault(r => J.Str(r, "name") == "default")
            ?? rows.FirstOrDefault(r => J.Bool(r, "is_default") == true);
    }

    /// <summary>
    /// Writes this PC's lists into the default profile's ui_meta as a fresh envelope, naming the
    /// revision the row was read at when the gateway keeps revisions. A gateway that can't keep
    /// ui_meta, or an envelope over <see cref="MaxBytes"/>, sets <see cref="CantWrite"/> until the
    /// next local edit; a write the gateway turned down stays pending for the next sync.
    /// </summary>
    private async Task PublishAsync(JsonNode row, CancellationToken ct)
    {
        int edits;
        lock (_stateLock)
            edits = _edits;
        var value = CurrentValue();
        var at = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var envelope = new Envelope(at, DeviceName, value).Json;
        if (System.Text.Encoding.UTF8.GetByteCount(envelope.ToJsonString()) > MaxBytes)
        {
            CantWrite = true;
            return;
        }
        var parameters = new JsonObject
        {
            ["name"] = J.Str(row, "name") ?? "default",
            ["ui_meta"] = new JsonObject { [MetaKey] = envelope },
        };
        if (J.Obj(row, "ui_meta_revisions") is { } revisions)
            parameters["ui_meta_expected_revisions"] = new JsonObject { [MetaKey] = J.Int(revisions, MetaKey) ?? 0 };
        var result = await _rpc("profiles.configure", parameters, TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
        if (result is null || J.Obj(result, "applied") is not { } applied)
        {
            CantWrite = true;
            return;
        }
        if (J.Bool(applied, "ui_meta") != true)
            return;
        Writes++;
        // What was written is the new base, so the next pull doesn't adopt this PC's own envelope.
        // An edit made while the write was in flight stays pending.
        lock (_stateLock)
            SetState(baseAt: at, pending: _edits != edits, known: value);
    }

    private static JsonNode? Wire(JsonNode node) => JsonNode.Parse(node.ToJsonString());

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancelling the debounce keeps a scheduled push from starting after disposal.
        lock (_debounceLock)
        {
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            _debounceCts = null;
        }
        _gate.Dispose();
    }
}
