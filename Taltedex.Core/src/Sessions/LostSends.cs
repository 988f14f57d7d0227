/*
 * Keeps sends that failed to deliver in memory per account, keyed by profile and chat, and mirrors
 * each account to one JSON file under the base folder. An account's file is read the first time
 * Chats touches that account. Edits run under _gate, then Did queues a save and usually raises
 * Changed. Each save bumps a per-account generation, and a write whose generation is no longer
 * current returns, so a burst of edits ends in one write of the latest state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Voice;

namespace Taltedex.Core.Sessions;

/// <summary>The sends that did not deliver, kept per account and conversation so Escape can give the words back.</summary>
public sealed partial class LostSends(string baseFolder) {
    /// <summary>
    /// Caps per chat: at most 20 entries, with the newest kept, and at most 2000 UTF-16 characters
    /// of text per entry.
    /// </summary>
    public const int MaxEntries = 20;
    public const int MaxCharacters = 2000;
    /// <summary>
    /// _gate guards the dictionaries and the set; _writeGate serialises file writes and deletes.
    /// Where both are held, _writeGate is taken first.
    /// </summary>
    readonly object _gate = new(), _writeGate = new();
    readonly Dictionary<string, Dictionary<string, List<Entry>>> _accounts = new();
    /// <summary>
    /// Accounts whose file has been read or that were purged; an account in here is never loaded
    /// from disk again.
    /// </summary>
    readonly HashSet<string> _loaded = [];
    readonly Dictionary<string, int> _writeGeneration = [];
    readonly string _base = baseFolder;
    public event Action? Changed;

    /// <summary>
    /// The unit separator control character keeps, for ids without it, profile "a" with chat "bc"
    /// apart from profile "ab" with chat "c".
    /// </summary>
    public static string Key(string profile, string chatId) => profile + "\u001f" + chatId;

    public void Note(string accountId, string profile, string chatId, Entry entry) {
        var text = entry.Text.Trim();
        if (chatId.Length == 0 || text.Length == 0) return;
        lock (_gate) {
            var chats = Chats(accountId);
            var key = Key(profile, chatId);
            var kept = chats.TryGetValue(key, out var value) ? value : [];
            // An entry with the same id is replaced and moves to the end; when a 21st entry
            // arrives, RemoveRange drops the oldest one at index 0.
            kept.RemoveAll(e => e.Id == entry.Id);
            kept.Add(entry with { Text = Cut(text) });
            if (kept.Count > MaxEntries) kept.RemoveRange(0, kept.Count - MaxEntries);
            chats[key] = kept;
        }
        Did(accountId);
    }

    public void Clear(string accountId, string profile, string chatId, string id) {
        lock (_gate) {
            var chats = Chats(accountId);
            var key = Key(profile, chatId);
            // Nothing removed means nothing to save or announce. An emptied list drops its key, so
            // an account left with no entries has its file deleted on the next write.
            if (!chats.TryGetValue(key, out var kept) || kept.RemoveAll(e => e.Id == id) == 0) return;
            if (kept.Count == 0) chats.Remove(key);
        }
        Did(accountId);
    }

    public void Clear(string accountId, string profile, string chatId) {
        lock (_gate) if (!Chats(accountId).Remove(Key(profile, chatId))) return;
        Did(accountId);
    }

    public void Rekey(string accountId, string profile, string chatId, string from, string to) {
        lock (_gate) {
            if (!Chats(accountId).TryGetValue(Key(profile, chatId), out var kept)) return;
            var index = kept.FindIndex(e => e.Id == from);
            if (index < 0) return;
            kept[index] = kept[index] with { Id = to };
        }
        // A changed id is saved but not announced through Changed.
        Did(accountId, false);
    }

    public Entry? First(string accountId, string profile, string chatId) =>
        Entries(accountId, profile, chatId).FirstOrDefault();

    /// <summary>
    /// Returns a copy, so later edits don't change what the caller holds.
    /// </summary>
    public IReadOnlyList<Entry> Entries(string accountId, string profile, string chatId) {
        lock (_gate)
            return Chats(accountId).TryGetValue(Key(profile, chatId), out var kept) ? kept.ToArray() : [];
    }

    public int Count(string accountId) {
        lock (_gate) return Chats(accountId).Values.Sum(l => l.Count);
    }

    public void Purge(string accountId) {
        lock (_gate) {
            _accounts.Remove(accountId);
            // Marking the account loaded stops Chats from reading the file back, and the
            // generation bump makes any queued Write return.
            _loaded.Add(accountId);
            _writeGeneration[accountId] = _writeGeneration.GetValueOrDefault(accountId) + 1;
        }
        lock (_writeGate) try { File.Delete(FilePath(accountId, _base)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Changed?.Invoke();
    }

    public void Flush() {
        string[] accounts;
        lock (_gate) accounts = [.. _accounts.Keys];
        foreach (var account in accounts) Save(account, TimeSpan.Zero);
        // Taking and releasing the write lock waits for a write already running on a background
        // task.
        lock (_writeGate) { }
    }

    public sealed record Entry(string Id, string Text, DateTimeOffset At, long? After = null);

    public static string FilePath(string accountId, string baseFolder) =>
        Path.Combine(baseFolder, "lost-sends", MemoPaths.AccountKey(accountId) + ".json");

    /// <summary>
    /// A read or parse failure, a version other than 1, or a missing chats object gives an empty
    /// result. Items without a string id or with empty text are skipped; "at" is in seconds, so 1.5
    /// becomes 1500 ms, and a missing one becomes the Unix epoch.
    /// </summary>
    public static Dictionary<string, List<Entry>> Load(string accountId, string baseFolder) {
        var result = new Dictionary<string, List<Entry>>();
        JsonNode? root;
        try { root = JsonNode.Parse(File.ReadAllText(FilePath(accountId, baseFolder))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return result; }
        if (root is not JsonObject o || o["v"] is not JsonValue v || !v.TryGetValue(out int version) || version != 1
            || o["chats"] is not JsonObject chats) return result;
        foreach (var (key, node) in chats) {
            var kept = new List<Entry>();
            foreach (var item in node as JsonArray ?? []) if (item is JsonObject e && e["id"]?.GetValueKind() == JsonValueKind.String) {
                var text = e["text"]?.GetValueKind() == JsonValueKind.String ? e["text"]!.GetValue<string>() : "";
                if (text.Length == 0) continue;
                var at = (e["at"] as JsonValue)?.TryGetValue(out double time) == true ? time : 0;
                var after = (e["after"] as JsonValue)?.TryGetValue(out long fence) == true ? fence : (long?)null;
                kept.Add(new(e["id"]!.GetValue<string>(), Cut(text), DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(at * 1000)), after));
            }
            if (kept.Count > MaxEntries) kept.RemoveRange(0, kept.Count - MaxEntries);
            if (kept.Count > 0) result[key] = kept;
        }
        return result;
    }

    static string Cut(string text) => text.Length <= MaxCharacters ? text : text[..MaxCharacters];

    /// <summary>
    /// Callers hold _gate. On an account's first use the chats from its file are added, and keys
    /// already present are kept.
    /// </summary>
    Dictionary<string, List<Entry>> Chats(string accountId) {
        if (!_accounts.TryGetValue(accountId, out var chats)) _accounts[accountId] = chats = [];
        if (_loaded.Add(accountId)) foreach (var (key, value) in Load(accountId, _base)) chats.TryAdd(key, value);
        return chats;
    }

    void Did(string accountId, bool tell = true) {
        // The 300 ms delay lets several quick edits share one write.
        Save(accountId, TimeSpan.FromMilliseconds(300));
        if (tell) Changed?.Invoke();
    }

    /// <summary>
    /// Writes the account's file in the shape Load reads, unless a newer save was queued since:
    /// only the latest generation writes. An account left with nothing has its file deleted.
    /// </summary>
    void Write(string accountId, int generation) {
        lock (_writeGate) {
            JsonObject chats;
            lock (_gate) {
                // The JSON is built under _gate, while the disk work below holds only _writeGate,
                // so edits are not blocked by file I/O.
                if (_writeGeneration.GetValueOrDefault(accountId) != generation || !_accounts.TryGetValue(accountId, out var held)) return;
                chats = new JsonObject();
                foreach (var (key, kept) in held) {
                    var list = new JsonArray();
                    foreach (var e in kept) {
                        // Time goes out as seconds with a millisecond fraction, which Load
                        // multiplies back by 1000.
                        var o = new JsonObject { ["id"] = e.Id, ["text"] = e.Text, ["at"] = e.At.ToUnixTimeMilliseconds() / 1000.0 };
                        if (e.After is { } after) o["after"] = after;
                        list.Add(o);
                    }
                    chats[key] = list;
                }
            }
            var path = FilePath(accountId, _base);
            try {
                if (chats.Count == 0) { File.Delete(path); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing a temporary file and moving it over the target replaces the file whole
                // instead of leaving a half-written one.
                var temp = path + ".tmp";
                File.WriteAllText(temp, new JsonObject { ["v"] = 1, ["chats"] = chats }.ToJsonString());
                File.Move(temp, path, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    void Save(string accountId, TimeSpan delay) {
        int generation;
        // Every save takes a new generation, which makes any earlier queued save stale.
        lock (_gate) generation = _writeGeneration[accountId] = _writeGeneration.GetValueOrDefault(accountId) + 1;
        if (delay <= TimeSpan.Zero) { Write(accountId, generation); return; }
        // The task is not awaited; Write rechecks the generation after the delay.
        _ = Task.Run(async () => { await Task.Delay(delay); Write(accountId, generation); });
    }
}
