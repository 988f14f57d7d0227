using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Artifacts;

/// <summary>Holds the artifact keys the person removed, per profile and URL.</summary>
public sealed class ArtifactHidden
{
    /// <summary>
    /// Once more than this many keys are hidden, the oldest are dropped first.
    /// </summary>
    public const int Limit = 5000;
    private readonly List<string> _order;
    private readonly HashSet<string> _keys;
    private readonly object _gate = new();
    private readonly object _write = new();

    /// <summary>Creates a store, reading any keys the file already holds.</summary>
    public ArtifactHidden(string? filePath)
    {
        FilePath = filePath;
        _order = [];
        // A missing file, a read error reported as IOException, or JSON that is not an array all
        // leave the store empty. Non-string entries are dropped.
        if (filePath is not null && File.Exists(filePath))
        {
            try
            {
                if (J.Parse(File.ReadAllText(filePath)) is JsonArray array)
                    _order.AddRange(array.Select(ArtifactSessionRow.Str).OfType<string>());
            }
            catch (IOException) { }
        }
        var keys = new HashSet<string>();
        foreach (var key in _order) keys.Add(key);
        _keys = keys;
    }

    /// <summary>Raised after a new key is hidden and journaled.</summary>
    public event Action? Changed;

    /// <summary>Where the state is kept, stable for an accountId.</summary>
    public static string FileOf(string accountId, string root)
    {
        // Only 16 hex characters of the hash name the file, so the account id itself never appears
        // on disk.
        var account = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)))[..16];
        return Path.Combine(root, "hidden", account + ".json");
    }

    /// <summary>The account's store, one instance per file inside the process.</summary>
    public static ArtifactHidden Of(string accountId, string root)
    {
        // One instance per file keeps two callers for the same account from overwriting each
        // other's saved list.
        lock (Stores)
        {
            var file = FileOf(accountId, root);
            if (Stores.TryGetValue(file, out var existing)) return existing;
            return Stores[file] = new ArtifactHidden(file);
        }
    }
    static readonly Dictionary<string, ArtifactHidden> Stores = [];

    /// <summary>The file backing the state, or null when it never saves.</summary>
    public string? FilePath { get; }

    /// <summary>The key a hidden file keeps: its session scope and URL.</summary>
    public static string Key(string? profile, string value)
    {
        var scope = (profile ?? "").Trim();
        // The 0x1F separator keeps scope and value apart. A null, empty or blank profile maps to
        // "default", the same key as an explicit "default" profile.
        return (scope.Length == 0 ? "default" : scope) + "\x1F" + value;
    }

    /// <summary>True when no artifact is hidden, the common case to fast path.</summary>
    public bool IsEmpty { get { lock (_gate) return _keys.Count == 0; } }

    /// <summary>Whether a file stays hidden for the account.</summary>
    public bool IsHidden(string? profile, string value)
    {
        lock (_gate) return _keys.Contains(Key(profile, value));
    }

    /// <summary>Whether a record stays hidden.</summary>
    public bool IsHidden(ArtifactRecord record) => IsHidden(record.Profile, record.Value);

    /// <summary>Marks an artifact hidden, journaling the change to disk.</summary>
    public void Hide(string? profile, string value)
    {
        var key = Key(profile, value);
        string[] order;
        lock (_gate)
        {
            // Hiding a key that is already hidden writes nothing and raises no Changed.
            if (!_keys.Add(key)) return;
            _order.Add(key);
            if (_order.Count > Limit)
            {
                // Keys evicted from the order are also removed from the set, so they show again.
                foreach (var evicted in _order.Take(_order.Count - Limit)) _keys.Remove(evicted);
                _order.RemoveRange(0, _order.Count - Limit);
            }
        }
        if (FilePath is not null)
        {
            // The snapshot is taken under the write lock, so the last write holds the newest
            // order; the disk write stays outside _gate.
            lock (_write)
            {
                lock (_gate) order = _order.ToArray();
                try
                {
                    // Write failures are swallowed. The key stays hidden in memory and Changed still
                    // fires.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, new JsonArray(order.Select(k => (JsonNode)k).ToArray()).ToJsonString());
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Marks an artifact record hidden.</summary>
    public void Hide(ArtifactRecord record) => Hide(record.Profile, record.Value);

    /// <summary>Returns the records with the hidden ones removed.</summary>
    public List<ArtifactRecord> Visible(IEnumerable<ArtifactRecord> records)
    {
        lock (_gate)
            return _keys.Count == 0 ? [.. records] : records.Where(r => !_keys.Contains(Key(r.Profile, r.Value))).ToList();
    }
}
