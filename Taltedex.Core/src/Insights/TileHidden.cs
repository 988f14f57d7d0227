using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

// Tile keys the user hid, newest last.
public sealed class TileHidden
{
    public const int Limit = 5000;

    // What travels.
    public const int SyncedLimit = 400;

    readonly string _path;
    List<string> _order = [];
    HashSet<string> _keys = [];

    public TileHidden(string path)
    {
        _path = path;
        // A missing path or file starts empty, and entries that are not strings are dropped.
        if (path is not null && File.Exists(path) && J.Parse(File.ReadAllText(path)) is JsonArray keys)
            _order = keys.Select(J.AsString).OfType<string>().ToList();
        _keys = [.. _order];
    }

    public bool IsHidden(TilePin pin) => _keys.Contains(pin.Id);

    public IEnumerable<TilePin> Visible(IEnumerable<TilePin> pins)
        => _keys.Count == 0 ? pins : pins.Where(p => !_keys.Contains(p.Id));

    public event Action? Changed;

    public void Hide(string key, TilePinStore? pins = null)
    {
        // Unpinning runs even when the key was already hidden.
        pins?.Unpin(key);
        // Already hidden is not a change worth writing twice over.
        if (!_keys.Add(key)) return;
        _order.Add(key);
        Trim();
        Save();
    }

    // Keeps the newest entries.
    void Trim()
    {
        if (_order.Count <= Limit) return;
        // Keys leave the set before the list is cut, while Take still sees them. With 5003
        // entries, the first 3 go.
        foreach (var key in _order.Take(_order.Count - Limit)) _keys.Remove(key);
        _order.RemoveRange(0, _order.Count - Limit);
    }

    void Save()
    {
        if (_path is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, new JsonArray([.. _order.Select(k => (JsonNode)k)]).ToJsonString());
            }
            // The hide still applies for this run; only the next one loses it.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Raised even when the write failed, so listeners still see the change.
        Changed?.Invoke();
    }

    // The newest SyncedLimit keys.
    public JsonArray SyncValue()
        => new([.. _order.Skip(Math.Max(0, _order.Count - SyncedLimit)).Select(k => (JsonNode)k)]);

    public void AdoptSynced(JsonNode? value)
    {
        // Remote first: the local newest survives the cap, which keeps what was just hidden here.
        var remote = value is JsonArray a ? a : [];
        var fresh = remote.Select(J.AsString).OfType<string>().Where(k => !_keys.Contains(k)).ToList();
        // Adoption only ever adds keys. With nothing new there is no save and no Changed.
        if (fresh.Count == 0) return;
        _order = [.. fresh, .. _order];
        _keys.UnionWith(fresh);
        Trim();
        Save();
    }
}
