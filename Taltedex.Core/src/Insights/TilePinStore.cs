using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>
/// The user's pinned tiles, in custom order, with the pages they live on.
/// Persisted as its own file.
///
/// One file per Taltedex account, keyed by a hash of the account id: switching
/// accounts switches tile loadouts entirely, and nothing of one account's
/// pins ever reaches another's file. Hash rather than the raw id — the id is
/// a user@domain and its upn shape doesn't belong in a path.
///
/// The file is an object with pins + pages + current.
/// </summary>
public sealed class TilePinStore
{
    public const int Limit = 120;

    private readonly string? _path;
    private List<TilePin> _pins = new();
    private List<TilePage> _pages = new() { TilePage.Main };
    private string _current = "main";

    /// <summary>Keys of any root-object JSON this build doesn't know yet —
    /// a store written by a newer build stays whole through an edit here.
    /// See TileExtraJson.</summary>
    private string? _extraRootJson;
    // Null until the next read: names resolve per render and the clash set
    // is a pass over every pin, so it's built once per store state.
    private HashSet<string>? _clashes;

    public TilePinStore(string? path)
    {
        _path = path;
        if (path is not null && File.Exists(path) &&
            J.Parse(File.ReadAllText(path)) is { } node)
            Load(node);
        // Computed after Load, so a missing or unparseable file counts as empty.
        StartedEmpty = _pins.Count == 0;
    }

    /// <summary>True when this instance began with no pins. A caller that seeds
    /// defaults can use it to seed only once.</summary>
    public bool StartedEmpty { get; }

    /// <summary>One file per account, named by a hash of the account's upn —
    /// filesystem-safe, one-way, and stable across runs.</summary>
    public static string FileFor(string directory, string accountId)
    {
        // Only the first 16 hex characters (8 bytes of the hash) form the name, lowercased, e.g.
        // "0123456789abcdef.json".
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(accountId));
        string stem = Convert.ToHexString(hash)[..16].ToLowerInvariant();
        return Path.Combine(directory, $"{stem}.json");
    }

    public IReadOnlyList<TilePin> Pins => _pins;
    public IReadOnlyList<TilePage> Pages => _pages;
    public bool IsFull => _pins.Count >= Limit;

    /// <summary>The page the dashboard is showing — remembered as the user
    /// switches, so the next launch opens where they left off.</summary>
    public string CurrentPage
    {
        get => _current;
        set
        {
            // An unknown page id is treated as Main; an unchanged value neither saves nor fires
            // Changed.
            string page = _pages.Any(p => p.Id == value) ? value : "main";
            if (page == _current) return;
            _current = page;
            Save();
        }
    }

    /// <summary>Fires after every change, so the grid can redraw.</summary>
    public event Action? Changed;

    /// <summary>Root keys this build reads, so a sync blob from a FUTURE build
    /// arrives through AdoptSynced with its unknown keys intact.</summary>
    private static readonly HashSet<string> KnownRootKeys =
        new() { "pins", "pages", "current" };
    /// <summary>Keys the sync blob carries — the root keys minus the device-local
    /// current.</summary>
    private static readonly HashSet<string> KnownSyncKeys =
        new() { "pins", "pages" };

    private void Load(JsonNode root)
    {
        _pins = (J.Arr(root, "pins") ?? new JsonArray())
            .Select(TilePin.FromJson).OfType<TilePin>().ToList();
        var pages = (J.Arr(root, "pages") ?? new JsonArray())
            .Select(TilePage.FromJson).OfType<TilePage>().ToList();
        _pages = Normalized(pages);
        string? current = J.Str(root, "current");
        // A current page that isn't in the page list opens Main instead.
        _current = current is not null && _pages.Any(p => p.Id == current)
            ? current : "main";
        _extraRootJson = TileExtraJson.Capture(root, KnownRootKeys);
        _clashes = null;
    }

    /// <summary>Main is always there, always first.</summary>
    private static List<TilePage> Normalized(List<TilePage> pages)
    {
        var main = pages.FirstOrDefault(p => p.Id == "main") ?? TilePage.Main;
        var result = new List<TilePage> { main };
        result.AddRange(pages.Where(p => p.Id != "main"));
        return result;
    }

    private void Save()
    {
        _clashes = null;
        if (_path is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var o = new JsonObject();
                // Extras go in first so the known keys below overwrite any same-named extra.
                TileExtraJson.ApplyTo(o, _extraRootJson);
                o["pins"] = new JsonArray(_pins.Select(p => (JsonNode?)p.ToJson()).ToArray());
                o["pages"] = new JsonArray(_pages.Select(p => (JsonNode?)p.ToJson()).ToArray());
                o["current"] = _current;
                File.WriteAllText(_path, o.ToJsonString());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Changed?.Invoke();
    }

    /// <summary>A pin's displayed name — its handle, or its label when two
    /// tiles would otherwise show the same words.</summary>
    public string Name(TilePin pin)
    {
        _clashes ??= TileNames.Clashing(_pins.Select(p => (p.Id, p.Name, p.NamedByFile)));
        return _clashes.Contains(pin.Id) ? TileNames.Pretty(pin.Label, true) : pin.Name;
    }

    /// <summary>The page a pin lives on — tolerant of a page that's gone.</summary>
    public string PageId(TilePin pin) =>
        pin.Page is { } p && _pages.Any(x => x.Id == p) ? p : "main";

    /// <summary>The pins on one page, in its own order.</summary>
    public IEnumerable<TilePin> OnPage(string page) => _pins.Where(p => PageId(p) == page);

    public bool IsPinned(string profile, string value) =>
        _pins.Any(p => p.Id == TilePin.Key(profile, value));

    /// <summary>Pin into the CURRENT page — a new tile lands where the user
    /// is standing, on top, so what they just did is what they see.</summary>
    public bool Pin(TilePin pin)
    {
        // Already pinned counts as success; only a full grid returns false.
        if (_pins.Any(p => p.Id == pin.Id)) return true;
        if (IsFull) return false;
        // On Main the page stays null, which is how Main pins are stored.
        if (pin.Page is null && _current != "main")
            pin = pin with { Page = _current };
        _pins.Insert(0, pin);
        Save();
        return true;
    }

    /// <summary>Put a pin back where it was — undo of an unpin. A no-op if
    /// it's already back, and capacity-safe: the user may have filled the
    /// grid since removing it.</summary>
    public void Restore(TilePin pin, int index)
    {
        if (_pins.Any(p => p.Id == pin.Id) || IsFull) return;
        // The list may have shrunk since the unpin, so the old index is clamped.
        _pins.Insert(Math.Clamp(index, 0, _pins.Count), pin);
        Save();
    }

    public void Unpin(string id)
    {
        if (_pins.RemoveAll(p => p.Id == id) > 0) Save();
    }

    public int IndexOf(string id) => _pins.FindIndex(p => p.Id == id);

    public void Move(string id, string target)
    {
        // After the removal, inserting at the target's old index puts the pin after the target
        // when moving down and before it when moving up. Example: [A,B,C], move A to C gives
        // [B,C,A].
        int from = IndexOf(id), to = IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;
        var moved = _pins[from];
        _pins.RemoveAt(from);
        _pins.Insert(Math.Clamp(to, 0, _pins.Count), moved);
        Save();
    }

    private void Update(string id, Func<TilePin, TilePin> change)
    {
        int i = IndexOf(id);
        if (i < 0) return;
        var next = change(_pins[i]);
        // An unchanged record skips the save, so Changed doesn't fire.
        if (next == _pins[i]) return;
        _pins[i] = next;
        Save();
    }

    public void SetSize(TileSize size, string id) =>
        Update(id, p => p.TileSize == size && p.RawSize is null
            ? p : p with { Size = size, RawSize = null });

    public void Rename(string id, string name)
    {
        // A null separator splits on whitespace: "  a   b " becomes "a b". A blank name clears the
        // title.
        string words = string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        Update(id, p => p with { Title = words.Length == 0 ? null : words });
    }

    /// <summary>Record the page title and job id this pin's file came from,
    /// so the tile can show where it lives.</summary>
    public void NotePage(string id, TileNames.Head head) =>
        Update(id, p => p.PageTitle == head.Title && p.JobId == head.JobId
            ? p
            : p with { PageTitle = head.Title, JobId = head.JobId });

    /// <summary>Record which version this pin's file currently holds.</summary>
    public void NoteVersion(string id, int number) =>
        Update(id, p => p.Version == number ? p : p with { Version = number });

    /// <summary>Create a page and go to it. A blank name becomes
    /// "Page n".</summary>
    public TilePage AddPage(string name, string? symbol = null)
    {
        string trimmed = name.Trim();
        string? icon = string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim();
        var page = new TilePage(
            Guid.NewGuid().ToString().ToUpperInvariant(),
            trimmed.Length == 0 ? $"Page {_pages.Count + 1}" : trimmed, icon);
        _pages.Add(page);
        _current = page.Id;
        Save();
        return page;
    }

    public void RenamePage(string id, string name)
    {
        string trimmed = name.Trim();
        int i = _pages.FindIndex(p => p.Id == id);
        if (trimmed.Length == 0 || i < 0 || _pages[i].Name == trimmed) return;
        _pages[i] = _pages[i] with { Name = trimmed };
        Save();
    }

    public void SetPageSymbol(string id, string? symbol)
    {
        string? icon = string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim();
        int i = _pages.FindIndex(p => p.Id == id);
        if (i < 0 || _pages[i].Symbol == icon) return;
        _pages[i] = _pages[i] with { Symbol = icon };
        Save();
    }

    /// <summary>Main is pinned first, always.</summary>
    public void MovePage(string id, int step)
    {
        int i = _pages.FindIndex(p => p.Id == id);
        // Index 0 is Main and -1 is missing; neither moves.
        if (i < 1) return;
        int j = i + step;
        // j stays at 1 or above, so nothing swaps into Main's slot.
        if (j < 1 || j >= _pages.Count) return;
        (_pages[i], _pages[j]) = (_pages[j], _pages[i]);
        Save();
    }

    /// <summary>Drag-reorder landed on its cell: the page takes the slot,
    /// not just the page next door. Main is pinned first.</summary>
    public void ReorderPage(string id, string targetId)
    {
        if (id == "main" || targetId == "main" || id == targetId) return;
        int from = _pages.FindIndex(p => p.Id == id);
        int to = _pages.FindIndex(p => p.Id == targetId);
        // The insertion below is clamped to 1, so Main keeps index 0.
        if (from < 1 || to < 1) return;
        var moved = _pages[from];
        _pages.RemoveAt(from);
        _pages.Insert(Math.Clamp(to, 1, _pages.Count), moved);
        Save();
    }

    /// <summary>The pins go back to Main rather than vanishing.</summary>
    public void DeletePage(string id)
    {
        int i = _pages.FindIndex(p => p.Id == id);
        if (id == "main" || i < 0) return;
        _pages.RemoveAt(i);
        for (int p = 0; p < _pins.Count; p++)
            if (_pins[p].Page == id) _pins[p] = _pins[p] with { Page = null };
        // i is at least 1 here, so the page before it exists, Main at worst.
        if (_current == id) _current = _pages[Math.Max(0, i - 1)].Id;
        Save();
    }

    /// <summary>Send a pin to another page, appended to the end of it.</summary>
    public void SetPage(string page, string id)
    {
        int i = IndexOf(id);
        if (i < 0 || PageId(_pins[i]) == page || !_pages.Any(p => p.Id == page)) return;
        // Main pins are stored with a null page.
        var pin = _pins[i] with { Page = page == "main" ? null : page };
        _pins.RemoveAt(i);
        int end = _pins.FindLastIndex(p => PageId(p) == page);
        // Lands right after the last pin already on that page, or at the very end if the page has
        // none.
        _pins.Insert(end < 0 ? _pins.Count : end + 1, pin);
        Save();
    }

    /// <summary>What the account-sync blob is built from — this device's full
    /// pin/page set plus any unknown root keys, minus the device-local current
    /// page: { pins: [...], pages: [...] }.</summary>
    public JsonObject SyncValue()
    {
        var o = new JsonObject();
        TileExtraJson.ApplyTo(o, _extraRootJson);
        o["pins"] = new JsonArray(_pins.Select(p => (JsonNode?)p.ToJson()).ToArray());
        o["pages"] = new JsonArray(_pages.Select(p => (JsonNode?)p.ToJson()).ToArray());
        // Drops a current key that extra JSON may have carried in from a synced blob.
        o.Remove("current");
        return o;
    }

    /// <summary>Take the synced value. The current page stays as it is unless
    /// the page list no longer has it, in which case it drops back to Main.
    ///   replace: the blob IS the set.
    ///   firstContact: incoming pins and pages land first, ours after them.
    ///   otherwise: a three-way merge against baseValue, the last-synced
    ///   pins/pages object (see Merged).</summary>
    public void AdoptSynced(JsonNode value, TileSyncMerge merge, JsonNode? baseValue)
    {
        if (value is not JsonObject) return;
        var incomingPins = (J.Arr(value, "pins") ?? new JsonArray())
            .Select(TilePin.FromJson).OfType<TilePin>().ToList();
        var incomingPages = Normalized((J.Arr(value, "pages") ?? new JsonArray())
            .Select(TilePage.FromJson).OfType<TilePage>().ToList());
        // The device-local current is excluded here too, so a blob carrying it keeps it only as
        // opaque extra JSON, which Save then overwrites.
        string? incomingExtra = TileExtraJson.Capture(value, KnownSyncKeys);
        switch (merge)
        {
            case TileSyncMerge.Replace:
                _pins = incomingPins;
                _pages = incomingPages;
                _extraRootJson = incomingExtra;
                break;
            case TileSyncMerge.FirstContact:
            {
                var ids = incomingPins.Select(p => p.Id).ToHashSet();
                // Incoming pins come first, so Take(Limit) drops local extras before any incoming
                // pin.
                _pins = incomingPins.Concat(_pins.Where(p => !ids.Contains(p.Id)))
                    .Take(Limit).ToList();
                var pageIds = incomingPages.Select(p => p.Id).ToHashSet();
                _pages = [.. incomingPages, .. _pages.Where(p => !pageIds.Contains(p.Id)), ];
                if (incomingExtra is not null) _extraRootJson = incomingExtra;
                break;
            }
            default:
            {
                var basePins = (J.Arr(baseValue, "pins") ?? new JsonArray())
                    .Select(TilePin.FromJson).OfType<TilePin>().ToList();
                var basePages = (J.Arr(baseValue, "pages") ?? new JsonArray())
                    .Select(TilePage.FromJson).OfType<TilePage>().ToList();
                _pins = Merged(incomingPins, _pins, basePins, p => p.Id);
                _pages = Merged(incomingPages, _pages, basePages, p => p.Id);
                // Local-only entries sit at the front of the merge, so trimming to Limit cuts from
                // the tail of the remote order.
                if (_pins.Count > Limit) _pins.RemoveRange(Limit, _pins.Count - Limit);
                if (incomingExtra is not null) _extraRootJson = incomingExtra;
                break;
            }
        }
        // Merged doesn't keep Main first, and the FirstContact concat can put it after local
        // pages; this restores Main at index 0.
        _pages = Normalized(_pages);
        if (!_pages.Any(p => p.Id == _current)) _current = "main";
        Save();
    }

    /// <summary>Three-way merge against a base (the blob as last synced).
    /// Local entries absent from both base and remote are kept. An entry I
    /// removed since the base stays removed. For each remote entry, my copy
    /// wins if I changed it since the base; otherwise the remote copy is
    /// taken. With no base, remote entries win and local-only entries are
    /// kept.</summary>
    public static List<T> Merged<T>(List<T> remote, List<T> local,
                                    List<T> baseList, Func<T, string> id)
    {
        var baseById = new Dictionary<string, T>();
        // TryAdd keeps the first entry of a duplicated id; later duplicates don't affect the
        // lookup.
        foreach (var p in baseList) baseById.TryAdd(id(p), p);
        var localById = new Dictionary<string, T>();
        foreach (var p in local) localById.TryAdd(id(p), p);
        var remoteIds = remote.Select(id).ToHashSet();

        // An id in the base that has no local copy was removed here. The remote copy is then
        // skipped, even if it was edited remotely.
        var iRemoved = baseById.Keys.Where(k => !localById.ContainsKey(k)).ToHashSet();
        // Result order: local-only entries first, then the remote list in remote order. Example:
        // base {A,B}, local {A',C}, remote {A,B',D} gives [C, A', D]. B is dropped because it was
        // removed here, and C is kept as new here.
        var result = local.Where(l => !baseById.ContainsKey(id(l)) && !remoteIds.Contains(id(l))).ToList();
        foreach (var r in remote)
        {
            string key = id(r);
            if (iRemoved.Contains(key)) continue;
            // Value equality of the record decides whether it was edited here. An id that is in
            // the base and local but absent remotely never reaches the result, edited or not.
            if (localById.TryGetValue(key, out var l) && baseById.TryGetValue(key, out var b)
                && !EqualityComparer<T>.Default.Equals(l, b))
                result.Add(l); // I edited; theirs yields
            else
                result.Add(r);
        }
        return result;
    }
}
