using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

// Pushes TilePinStore and TileHidden through the default profile row's ui_meta, and pulls what
// other devices put there.
public sealed partial class TileSync
{
    public const string KeyPrefix = "ixdazo-sync.";

    public const int MaxBytes = 60_000;
    public const string DeviceName = "Windows PC";

    public delegate Task<JsonNode?> Rpc(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct);

    readonly Rpc _rpc;
    readonly TilePinStore _pins;
    readonly TileHidden _hidden;
    readonly string? _statePath;
    readonly SemaphoreSlim _gate = new(1, 1);

    JsonObject _state;
    bool _adopting;

    public bool CantWrite { get; private set; }

    // Writes performed against this profile row.
    public int Writes { get; private set; }

    public TileSync(Rpc rpc, TilePinStore pins, TileHidden hidden, string? statePath)
    {
        _rpc = rpc;
        _pins = pins;
        _hidden = hidden;
        _statePath = statePath;
        _state = statePath is not null && File.Exists(statePath) && J.Parse(File.ReadAllText(statePath)) is JsonObject o
            ? o : [];
        // A first sync with an empty store adopts whatever the other devices have.
        if (pins.StartedEmpty) _state.Remove("pins");

        // Offline edits have to outlive a restart.
        _pins.Changed += () => { if (!_adopting) MarkPending("pins"); };
        // Adopting raises Changed through Save. Without the guard, data just pulled would be
        // marked pending and sent back as if edited here.
        _hidden.Changed += () => { if (!_adopting) MarkPending("hidden"); };
    }

    // ── The open/edit/merge/save dance, per key ───────────────────────────────

    double Base(string name) => J.Num(J.Obj(_state, name), "base") ?? 0;
    bool Pending(string name) => J.Bool(J.Obj(_state, name), "pending") ?? false;

    // What we last saw or wrote: the baseline the merge needs.
    JsonNode? Known(string name) => J.Obj(_state, name) is { } o ? J.Get(o, "known") : null;

    void Set(string name, double? baseAt = null, bool? pending = null, JsonNode? known = null)
    {
        var entry = J.Obj(_state, name) ?? [];
        if (baseAt is { } b) entry["base"] = b;
        if (pending is { } p) entry["pending"] = p;
        // Cloned because a JsonNode can have only one parent, and the source may still be attached
        // or change later.
        if (known is not null) entry["known"] = known.DeepClone();
        _state[name] = entry;
        SaveState();
    }

    void MarkPending(string name)
    {
        // A fresh local edit clears CantWrite, so the next sync tries publishing again.
        CantWrite = false;
        Set(name, pending: true);
    }

    void SaveState()
    {
        if (_statePath is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, _state.ToJsonString());
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Local values go through Wire so they compare with envelope data parsed from the row on equal
    /// terms.
    /// </summary>
    JsonNode? Value(string name) => Wire(name == "pins"
        ? _pins.SyncValue()
        : _hidden.SyncValue());

    // Normalised through a serialise-and-parse round trip.
    static JsonNode Wire(JsonNode node) => JsonNode.Parse(node.ToJsonString())!;

    void Adopt(string name, JsonNode? data, TileSyncMerge merge)
    {
        _adopting = true;
        try
        {
            // TileHidden ignores the merge mode: it only adds keys it lacks.
            if (name == "pins") _pins.AdoptSynced(data, merge, Known(name));
            else _hidden.AdoptSynced(data);
        }
        finally { _adopting = false; }
        // The store normalises whatever arrived; what we hold has to be what it produced, or the
        // differs-from-baseline test below owes a write back for its own spelling differences.
        Set(name, known: merge == TileSyncMerge.Replace ? Value(name) : data);
    }

    // The profile named default, else whichever row says it is the default.
    static JsonNode? DefaultRow(JsonNode? list)
    {
        var rows = J.Arr(list, "profiles")?.OfType<JsonNode>().ToList() ?? [];
        // A row named default is preferred over one that only carries the is_default flag.
        return rows.FirstOrDefault(r => J.Str(r, "name") == "default") ?? rows.FirstOrDefault(r => J.Bool(r, "is_default") == true);
    }

    async Task<JsonNode?> ReadRowAsync(CancellationToken ct)
        => DefaultRow(await _rpc("profiles.list", new JsonObject { ["include_sessions"] = false },
            TimeSpan.FromSeconds(20), ct));

    // ── Reading ───────────────────────────────────────────────────────────────

    public async Task<bool> SyncAsync(CancellationToken ct = default)
    {
        // One sync at a time, because Pull and publishing both read and rewrite _state.
        await _gate.WaitAsync(ct);
        try
        {
            // One read for the row.
            if (await ReadRowAsync(ct) is not { } row) return false;
            var changed = Pull(row);
            if (Pending("pins") || Pending("hidden"))
                if (!CantWrite) await PublishAsync(row, ct);
            return changed;
        }
        finally { _gate.Release(); }
    }

    bool Pull(JsonNode row)
    {
        // Per key:
        //   no envelope yet        -> ours is marked for publishing;
        //   nothing newer, or a local edit pending -> nothing to do;
        //   a newer envelope       -> adopted, merged with what is here on the first sync.
        var pull = false;
        foreach (var name in new[] { "hidden", "pins" })
        {
            // The stored key is KeyPrefix plus the name, for example ixdazo-sync.hidden.
            var envelope = Envelope.From(J.Obj(J.Obj(row, "ui_meta"), KeyPrefix + name));
            if (envelope is null)
            {
                if (!Pending(name)) Set(name, pending: true);
                continue;
            }
            // An envelope at or below the baseline was already seen. A pending local edit keeps
            // its value, and the newer remote one is not adopted.
            if (envelope.At <= Base(name) || Pending(name)) continue;

            // A zero baseline means this device never took an envelope for the key, so remote and
            // local are unioned.
            Adopt(name, envelope.Data, Base(name) == 0 ? TileSyncMerge.FirstContact : TileSyncMerge.Replace);
            // Publish back only if the merge left something the envelope lacks.
            Set(name, baseAt: envelope.At, pending: !JsonNode.DeepEquals(Value(name), envelope.Data));
            // Only a pins change is reported to the caller.
            pull |= name == "pins";
        }
        return pull;
    }

    // ── Writing ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Writes each pending key into the default row's ui_meta as a fresh envelope, in one call,
    /// naming the revisions the row was read at when the gateway keeps them. A gateway that can't
    /// keep ui_meta, or an envelope over MaxBytes, sets CantWrite until the next local edit; a write
    /// the gateway turned down stays pending for the next sync.
    /// </summary>
    async Task PublishAsync(JsonNode row, CancellationToken ct)
    {
        var at = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var meta = new JsonObject();
        var expected = new JsonObject();
        var written = new Dictionary<string, JsonNode?>();
        foreach (var name in new[] { "hidden", "pins" }.Where(Pending))
        {
            var value = Value(name);
            var envelope = new Envelope(at, DeviceName, value ?? new JsonObject()).Json;
            if (System.Text.Encoding.UTF8.GetByteCount(envelope.ToJsonString()) > MaxBytes) { CantWrite = true; return; }
            meta[KeyPrefix + name] = envelope;
            expected[KeyPrefix + name] = J.Int(J.Obj(row, "ui_meta_revisions"), KeyPrefix + name) ?? 0;
            written[name] = value;
        }
        if (written.Count == 0) return;
        var parameters = new JsonObject { ["name"] = J.Str(row, "name") ?? "default", ["ui_meta"] = meta };
        if (J.Obj(row, "ui_meta_revisions") is not null) parameters["ui_meta_expected_revisions"] = expected;
        var result = await _rpc("profiles.configure", parameters, TimeSpan.FromSeconds(20), ct);
        if (result is null || J.Obj(result, "applied") is not { } applied) { CantWrite = true; return; }
        if (J.Bool(applied, "ui_meta") != true) return;
        Writes++;
        // What was written is each key's new base, so the next pull doesn't adopt this PC's own envelope.
        foreach (var (name, value) in written) Set(name, baseAt: at, pending: false, known: value);
    }

    // The shape both keys wrap their data in. Readers check `at` against the value they last saw.
    public sealed record Envelope(double At, string By, JsonNode Data)
    {
        /// <summary>
        /// Only version 1 with a numeric at and a data member is accepted. A missing by becomes an
        /// empty string.
        /// </summary>
        public static Envelope? From(JsonNode? raw)
            => raw is JsonObject && J.Int(raw, "v") == 1 && J.Num(raw, "at") is { } at
               && J.Get(raw, "data") is { } data
                ? new Envelope(at, J.Str(raw, "by") ?? "", data)
                : null;
        public JsonObject Json => (JsonObject)Wire(new JsonObject { ["v"] = 1, ["at"] = At, ["by"] = By, ["data"] = Data.DeepClone() })!;
    }
}
