/*
 * Holds one account's preferences in memory under a lock, writes every change to a JSON file named
 * for that account, and pushes each new value to ProviderPrefs.SetActive. Load selects the account
 * and reads its file. Update, Replace and AdoptSynced change the value, save it, and raise events
 * only after the lock is released. Forget deletes an account's file and resets the value when that
 * account is the active one. Load has to run before changes are saved, because nothing is written
 * while the account id is empty.
 */
namespace Taltedex.Core.Composer;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Insights;

/// <summary>The active account's model-provider preferences, persisted per account and
/// mirrored onto a static through <c>ProviderPrefs.SetActive</c>.</summary>
public sealed class ProviderPrefsStore
{
    private readonly object _lock = new();
    private readonly string _directory;
    private string _accountId = "";
    private ProviderPrefs _current = new();
    /// <summary>
    /// Stays true only while the value came from no file or from one that failed to read; any
    /// change through Update, Replace or AdoptSynced clears it.
    /// </summary>
    private bool _startedEmpty = true;

    /// <summary>Fires with the account id whenever the active preferences are loaded,
    /// changed or forgotten.</summary>
    public static event Action<string>? ActiveChanged;
    /// <summary>Fires on every genuine local change.</summary>
    public event Action? Changed;

    public ProviderPrefsStore(string directory) => _directory = directory;

    public string AccountId { get { lock (_lock) { return _accountId; } } }
    public bool StartedEmpty { get { lock (_lock) { return _startedEmpty; } } }
    public ProviderPrefs Current { get { lock (_lock) { return _current.Clone(); } } }

    public void Load(string accountId)
    {
        lock (_lock)
        {
            _accountId = accountId;
            ProviderPrefs loaded;
            bool empty;
            var path = FilePath(accountId);
            // An empty account id or a missing file yields default preferences marked empty. IO
            // and access errors while reading do the same instead of throwing.
            if (!string.IsNullOrEmpty(accountId) && File.Exists(path))
            {
                try { loaded = ProviderPrefs.FromJson(J.Parse(File.ReadAllText(path))); empty = false; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { loaded = new ProviderPrefs(); empty = true; }
            }
            else { loaded = new ProviderPrefs(); empty = true; }
            _current = loaded;
            _startedEmpty = empty;
            ProviderPrefs.SetActive(loaded);
        }
        // The event is raised after the lock is released, so handlers run without holding _lock
        // and do not block other threads that use the store.
        ActiveChanged?.Invoke(accountId);
    }

    public void Update(Action<ProviderPrefs> mutate)
    {
        string account;
        lock (_lock)
        {
            // The mutation runs on the value returned by Clone, so an unchanged result can be
            // found by Equals and skipped with no save and no events.
            var next = _current.Clone();
            mutate(next);
            if (next.Equals(_current)) return; // unchanged
            _current = next;
            _startedEmpty = false;
            account = _accountId;
            ProviderPrefs.SetActive(next);
            SaveLocked(account, next);
        }
        // Changed marks a local edit, while ActiveChanged goes out for every new active value.
        Changed?.Invoke();
        ActiveChanged?.Invoke(account);
    }

    public void Replace(ProviderPrefs next, bool notifyLocalChange = true)
    {
        string account;
        lock (_lock)
        {
            if (next.Equals(_current)) return; // unchanged
            _current = next.Clone();
            _startedEmpty = false;
            account = _accountId;
            ProviderPrefs.SetActive(_current);
            SaveLocked(account, _current);
        }
        // Passing false installs and saves the value without raising Changed; ActiveChanged still
        // fires.
        if (notifyLocalChange) Changed?.Invoke();
        ActiveChanged?.Invoke(account);
    }

    public JsonObject SyncValue() { lock (_lock) { return _current.ToJson(); } }

    /// <summary>Three-way-merge a remotely-synced value in, persist it for the account and
    /// adopt it as active.</summary>
    public bool AdoptSynced(JsonNode remoteJson, TileSyncMerge merge, JsonNode? baseJson = null)
    {
        var incoming = ProviderPrefs.FromJson(remoteJson);
        var ancestor = baseJson is null ? null : ProviderPrefs.FromJson(baseJson);
        string account;
        bool changed;
        lock (_lock)
        {
            // Unlike Update and Replace, the merged value is activated and saved even when it
            // equals the current one. Only the event and the return value depend on changed.
            var merged = ProviderPrefs.Merged(_current, incoming, ancestor, merge);
            changed = !merged.Equals(_current);
            _current = merged;
            _startedEmpty = false;
            account = _accountId;
            ProviderPrefs.SetActive(_current);
            SaveLocked(account, _current);
        }
        if (changed) ActiveChanged?.Invoke(account);
        return changed;
    }

    public void Forget(string accountId)
    {
        // The file is deleted whether or not the account is active. A failed deletion is ignored,
        // and the in-memory reset still happens.
        var path = FilePath(accountId);
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        bool wasActive;
        lock (_lock)
        {
            wasActive = _accountId == accountId;
            if (wasActive)
            {
                _current = new ProviderPrefs();
                _startedEmpty = true;
                ProviderPrefs.SetActive(_current);
            }
        }
        if (wasActive) ActiveChanged?.Invoke(accountId);
    }

    // ---- persistence ---------------------------------------------------------------

    /// <summary>Per-account file name — sha256 of the account key, truncated. Keeps
    /// arbitrary account ids filename-safe.</summary>
    private string FilePath(string accountId)
    {
        // The 64 hex digits of the SHA-256 are lowercased and cut to the first 16, so every
        // account id, of any length or character set, maps to a 16-character stem.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(accountId));
        var stem = Convert.ToHexString(hash).ToLowerInvariant()[..16];
        return Path.Combine(_directory, $"{stem}.json");
    }

    private void SaveLocked(string accountId, ProviderPrefs prefs)
    {
        // With no account loaded nothing is written, and changes stay in memory only.
        if (string.IsNullOrEmpty(accountId)) return;
        try
        {
            Directory.CreateDirectory(_directory);
            var path = FilePath(accountId);
            // The full text goes to a .tmp file first and is then moved over the target, so the
            // target is replaced in one step. IO and access failures leave the old file in place
            // and are ignored.
            var temp = path + ".tmp";
            File.WriteAllText(temp, prefs.ToJson().ToJsonString());
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
