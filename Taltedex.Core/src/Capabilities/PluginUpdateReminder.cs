/*
 * Tracks, for one signed-in account at a time, the plugin updates each profile reported, when each
 * profile was last read, and which name and version pairs this computer cannot update to. All of
 * this state sits behind the Gate lock. Report, KeepProfiles, NoteNeedsComputer and SignOut change
 * it, save it as camelCase JSON under a per-account key, and compare the derived sorted name list
 * before and after. Changed is raised after the lock is released, and only when that list or the
 * automatic-check switch really moved. The badge, title, footer and spoken text all come from that
 * list. CheckStaleAsync drives background work: it loads the account, prunes unknown profiles, and
 * then asks the API for each profile's plugin listing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Notifications;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// Remembers which plugin updates each Taltedex profile reports for the current
/// account, and whether automatic update checks are on.
/// </summary>
public static class PluginUpdateReminder
{
    /// <summary>Settings.Set JSON when automatic checks are off globally or for one account.</summary>
    public const string AutoCheckOffKey = "plugins.updateCheck.autoOff";

    /// <summary>Explains the automatic check switch.</summary>
    public static string AutoCheckFooter =>
        "Checks your bots for plugin updates after launch. Turn off on slow gateways to check only when you ask or open Plugins.";

    /// <summary>Add-ons that never count as plugin updates.</summary>
    public static readonly IReadOnlySet<string> OwnAddOns = new HashSet<string>(StringComparer.Ordinal) { "ixdazo-push", "ixdazo-browser", "dispatch-push", "dispatch-browser" };

    /// <summary>Does this plugin count as an available update?</summary>
    public static bool Counts(PluginInfo plugin) => plugin.UpdateAvailable && !OwnAddOns.Contains(plugin.Name);

    /// <summary>How long a check stays fresh.</summary>
    public static readonly TimeSpan Keep = PluginListCache.Keep;
    /// <summary>
    /// Raised outside Gate, and only when the visible names or the automatic switch actually
    /// changed.
    /// </summary>
    public static event Action? Changed;

    static IKeyValueStore? _store;

    /// <summary>Where plugin updates are remembered between runs.</summary>
    public static IKeyValueStore? Store
    {
        get { lock (Gate) return _store; }
        // Clearing the loaded flag makes the next switch read come from the new store; saved
        // updates are reloaded only when an account is already in use.
        set
        {
            lock (Gate)
            {
                _store = value;
                _autoOffLoaded = false;
                if (_account.Length > 0) _saved = LoadStateLocked(_account);
            }
        }
    }

    /// <summary>
    /// Replaced by ResetForTests so freshness can be traced against a fixed clock.
    /// </summary>
    static Func<DateTimeOffset> _now = () => DateTimeOffset.UtcNow;
    /// <summary>
    /// Saved keys come out as items, readMs and computer, so the stored JSON must use those names.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static readonly object Gate = new();
    /// <summary>
    /// An empty string means no account is loaded, and nothing is read or saved for it.
    /// </summary>
    static string _account = "";
    sealed class SavedState // camelCase JSON.
    {
        /// <summary>
        /// Keyed by profile; a profile with no counted updates is removed rather than kept with an
        /// empty list.
        /// </summary>
        public Dictionary<string, List<Item>> Items { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Unix milliseconds of each profile's last Report, read by IsFresh; it survives even when
        /// that profile's Items entry is removed.
        /// </summary>
        public Dictionary<string, long> ReadMs { get; set; } = new(StringComparer.Ordinal);
        // Plugin names and the versions this computer cannot update them to;
        // those updates are not counted.
        public Dictionary<string, string> Computer { get; set; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// Always belongs to _account; every method that switches the account reloads it first.
    /// </summary>
    static SavedState _saved = new();
    static bool _globalAutoOff;
    static bool _autoOffLoaded;
    /// <summary>
    /// Only true values are ever stored, so an entry can turn one account off but never turn it on
    /// against the global flag.
    /// </summary>
    static Dictionary<string, bool> _autoOffByAccount = new(StringComparer.Ordinal);

    /// <summary>Want automatic plugin-update checks on this computer?</summary>
    public static bool IsAutomatic
    {
        get
        {
            lock (Gate)
            {
                EnsureAutoOffLoadedLocked();
                // An account entry wins when present; otherwise the global flag decides, and with
                // no account only the global flag counts.
                return _account.Length > 0 && _autoOffByAccount.TryGetValue(_account, out var off) ? !off : !_globalAutoOff;
            }
        }
        set
        {
            bool changed;
            lock (Gate)
            {
                EnsureAutoOffLoadedLocked();
                var before = _account.Length > 0 && _autoOffByAccount.TryGetValue(_account, out var off) ? !off : !_globalAutoOff;
                // With an account in use, only that account's entry changes; the global flag
                // changes only when no account is loaded.
                if (_account.Length > 0)
                {
                    if (value) _autoOffByAccount.Remove(_account);
                    else _autoOffByAccount[_account] = true;
                }
                else _globalAutoOff = !value;
                // Saved on every set, even when the value did not change.
                SaveAutoOffLocked();
                changed = before != value;
            }
            if (changed) Changed?.Invoke();
        }
    }

    /// <summary>Automatic plugin-update checks for one Taltedex account.</summary>
    public static bool IsAutomaticFor(string account)
    {
        lock (Gate)
        {
            EnsureAutoOffLoadedLocked();
            // An empty account falls through to the global flag.
            return !string.IsNullOrEmpty(account) && _autoOffByAccount.TryGetValue(account, out var off) ? !off : !_globalAutoOff;
        }
    }

    /// <summary>Switch automatic plugin-update checks for one account.</summary>
    public static void SetAutomaticFor(bool on, string account)
    {
        // Delegating to IsAutomatic means the switch lands on the loaded account if there is one,
        // else on the global flag.
        if (string.IsNullOrEmpty(account))
        {
            IsAutomatic = on;
            return;
        }
        bool changed;
        lock (Gate)
        {
            EnsureAutoOffLoadedLocked();
            var before = _autoOffByAccount.TryGetValue(account, out var off) ? !off : !_globalAutoOff;
            if (on) _autoOffByAccount.Remove(account);
            else _autoOffByAccount[account] = true;
            SaveAutoOffLocked();
            changed = before != on;
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Plugins the last Archive check reported.</summary>
    public static IReadOnlyList<string> Names { get { lock (Gate) return ComputeNamesLocked(_saved); } }

    /// <summary>How many we can see.</summary>
    public static int AvailableCount { get { lock (Gate) return ComputeNamesLocked(_saved).Count; } }

    /// <summary>Short child text for Settings-style switches. Hidden at zero.</summary>
    public static string? BadgeLabel => AvailableCount is var n and > 0 ? n == 1 ? "1 Update" : $"{n} Updates" : null;

    /// <summary>The visible idea, only while there is something to maybe do.</summary>
    public static string? Title => AvailableCount is var n and > 0 ? n == 1 ? "Plugin Update Available" : $"{n} Plugin Updates Available" : null;

    /// <summary>Names the plugins that have newer versions.</summary>
    public static string? Footer
    {
        get
        {
            // Names takes its own lock and returns a copy, so the display titles are built outside
            // Gate.
            var names = Names.Select(Notifications.AddOnChanges.DisplayTitle).ToList();
            return names.Count > 0
                ? names.Count == 1 ? $"{names[0]} has a newer version." : $"{AddOnReminder.Names(names)} have newer versions."
                : null;
        }
    }

    /// <summary>What a screen reader acknowledges when the badge appears.</summary>
    public static string? Spoken => AvailableCount is var n and > 0 ? n == 1 ? "Plugin update available" : $"{n} plugin updates available" : null;

    /// <summary>Switches to another account's remembered updates.</summary>
    public static void Use(string account)
    {
        bool changed;
        lock (Gate)
        {
            // Returning early keeps the in-memory state as it is, with no reload and no event.
            if (account == _account) return;
            var before = ComputeNamesLocked(_saved);
            _account = account;
            // An empty account gets a blank state that is never saved under any key.
            _saved = account.Length == 0 ? new SavedState() : LoadStateLocked(account);
            // Because both lists are sorted the same way, switching between two accounts that both
            // show only a plugin named x raises no event.
            changed = !before.SequenceEqual(ComputeNamesLocked(_saved), StringComparer.Ordinal);
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Record what a fresh plugin listing says for this Taltedex profile.
    /// </summary>
    public static void Report(string account, string profile, IEnumerable<PluginInfo> list)
    {
        // Reports without an account or profile are dropped.
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(profile)) return;
        // The list is filtered and copied before taking the lock, so the caller's enumeration
        // never runs under Gate.
        var updates = list.Where(Counts).Select(p => new Item(p.Name, p.Version, p.NewVersion)).ToList();
        bool changed;
        lock (Gate)
        {
            // A report for another account silently makes it current; before is taken afterwards,
            // so the comparison is against the newly loaded account.
            if (account != _account) { _account = account; _saved = LoadStateLocked(account); }
            var before = ComputeNamesLocked(_saved);
            // With no counted updates, the profile's entry is removed instead of storing an empty
            // list.
            if (updates.Count == 0) _saved.Items.Remove(profile); else _saved.Items[profile] = updates;
            // Stamped even when nothing counted, so IsFresh treats the profile as checked.
            _saved.ReadMs[profile] = _now().ToUnixTimeMilliseconds();
            SaveStateLocked(account, _saved);
            changed = !before.SequenceEqual(ComputeNamesLocked(_saved), StringComparer.Ordinal);
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Drop this account's observations for Taltedex that no longer exist.</summary>
    public static void KeepProfiles(string account, IEnumerable<string> profiles)
    {
        if (string.IsNullOrEmpty(account)) return;
        var known = profiles.ToHashSet(StringComparer.Ordinal);
        bool changed;
        lock (Gate)
        {
            // Only the loaded account is pruned; others stay untouched until they are loaded.
            if (account != _account) return;
            var before = ComputeNamesLocked(_saved);
            var removed = false;
            // Keys are snapshotted with ToList because removing while enumerating a dictionary's
            // keys throws.
            foreach (var k in _saved.Items.Keys.Where(k => !known.Contains(k)).ToList()) { _saved.Items.Remove(k); removed = true; }
            foreach (var k in _saved.ReadMs.Keys.Where(k => !known.Contains(k)).ToList()) { _saved.ReadMs.Remove(k); removed = true; }
            // Nothing removed means no write and no event.
            if (!removed) return;
            SaveStateLocked(account, _saved);
            changed = !before.SequenceEqual(ComputeNamesLocked(_saved), StringComparer.Ordinal);
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Remember that this computer cannot update a plugin to this
    /// version, so that update stops being counted.</summary>
    public static void NoteNeedsComputer(string account, string name, string to)
    {
        if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(name)) return;
        bool changed;
        lock (Gate)
        {
            if (account != _account) { _account = account; _saved = LoadStateLocked(account); }
            var before = ComputeNamesLocked(_saved);
            // A null version is stored as "", matching how NeedsComputer and ComputeNamesLocked
            // read it. For example, after noting x with 2.0, a report of x going to 2.0 is hidden,
            // but one going to 2.1 counts again.
            _saved.Computer[name] = to ?? "";
            SaveStateLocked(account, _saved);
            changed = !before.SequenceEqual(ComputeNamesLocked(_saved), StringComparer.Ordinal);
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Is this exact computer-path decision still on file?</summary>
    public static bool NeedsComputer(string name, string to)
    {
        // Looks only at the loaded account's notes.
        lock (Gate) return _saved.Computer.TryGetValue(name, out var v) && string.Equals(v, to ?? "", StringComparison.Ordinal);
    }

    /// <summary>Was this Taltedex' Archive checked just now (or during the last few
    /// minutes), so Settings does not need to reach again?</summary>
    public static bool IsFresh(string profile)
    {
        lock (Gate)
        {
            if (!_saved.ReadMs.TryGetValue(profile, out var when)) return false;
            var age = _now().ToUnixTimeMilliseconds() - when;
            // Strictly less than Keep, so a read at 1000 ms is stale exactly at 1000 plus Keep's
            // milliseconds. A negative age from a clock moved backwards also counts as stale.
            return age >= 0 && age < (long)Keep.TotalMilliseconds;
        }
    }

    /// <summary>Plugins Taltedex currently sees updates for.</summary>
    public static IReadOnlyList<Item> ItemsFor(string profile)
    {
        lock (Gate)
        {
            if (!_saved.Items.TryGetValue(profile, out var stored)) return Array.Empty<Item>();
            // The copy is taken under the lock, so the caller holds a snapshot that later Reports
            // cannot alter.
            IReadOnlyList<Item> copy = [.. stored];
            return copy;
        }
    }

    /// <summary>Forget the remembered observation for an account that signed out.</summary>
    public static void SignOut(string account)
    {
        if (string.IsNullOrEmpty(account)) return;
        bool cleared;
        lock (Gate)
        {
            // Deletes the stored state for any account, but clears memory only for the loaded one;
            // _account stays set, so a later Report saves again.
            _store?.Set(StateKey(account), null);
            // Clearing also drops the computer notes; the event fires only if some names were
            // visible.
            if (account == _account) { var before = ComputeNamesLocked(_saved); _saved = new(); cleared = before.Count > 0; }
            else cleared = false;
        }
        if (cleared) Changed?.Invoke();
    }

    /// <summary>Checks every supplied Taltedex now, even when automatic checks are
    /// off. See <see cref="CheckStaleAsync"/> for automatic background checks.</summary>
    public static Task CheckNowAsync(TaltedexClient client, IEnumerable<string> profiles, CancellationToken ct = default) =>
        CheckStaleAsync(new CapabilitiesApi(client.Session, client.Rpc), client.AccountId, profiles, automatic: false, ct: ct);

    /// <summary>Plugin check for callers with a constructed API (tests).</summary>
    public static Task<int> CheckNowAsync(CapabilitiesApi api, string account, IEnumerable<string> profiles, CancellationToken ct = default) =>
        CheckStaleAsync(api, account, profiles, automatic: false, ct: ct);

    /// <summary>Stale plugin listings for every known Taltedex. A recent timeout
    /// becomes "check later" for automatic work; checking on request tries
    /// every profile again.</summary>
    public static async Task<int> CheckStaleAsync(CapabilitiesApi api, string account, IEnumerable<string> profiles,
        bool automatic = true, Func<bool>? isConnected = null, CancellationToken ct = default)
    {
        // Nothing is checked without an account or through a read-only API.
        if (string.IsNullOrEmpty(account) || api.ReadOnly) return 0;
        if (automatic && !IsAutomaticFor(account)) return 0;
        // Blank profile names are dropped before the list is used for pruning and checking.
        var knownProfiles = PluginUpdateWords.Distinct(profiles.Where(p => !string.IsNullOrWhiteSpace(p)));
        // Use must come before KeepProfiles, because KeepProfiles prunes only the loaded account.
        Use(account);
        KeepProfiles(account, knownProfiles);
        // A recent timeout postpones only automatic runs; a run on request still tries every
        // profile.
        if (automatic && api.PluginListTimedOutRecently())
            return 0;

        // Automatic runs skip profiles read within Keep; runs on request check them all.
        var toCheck = automatic ? knownProfiles.Where(p => !IsFresh(p)).ToList() : knownProfiles;
        if (toCheck.Count == 0) return 0;

        int checkedCount = 0;
        foreach (var profile in toCheck)
        {
            // These are tested before every profile, so cancellation, a lost connection or the
            // switch turned off mid-run stop the remaining profiles.
            if (ct.IsCancellationRequested) return checkedCount;
            if (isConnected is not null && !isConnected()) return checkedCount;
            if (automatic && !IsAutomaticFor(account)) return checkedCount;
            // Counted before the call, so a profile that fails or times out still counts as
            // attempted.
            checkedCount++;
            // A timeout ends the run, other failures move on to the next profile, and a
            // cancellation through ct returns quietly with the count so far.
            try
            {
                await api.PluginsAsync(profile, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return checkedCount; }
            catch (Exception ex) { if (CapabilitiesApi.IsTimeout(ex)) return checkedCount; /* next time */ }
        }
        return checkedCount;
    }

    /// <summary>
    /// Also restores the real clock and forces the switch to reload from the given store.
    /// </summary>
    internal static void ResetForTests(IKeyValueStore? store = null, Func<DateTimeOffset>? now = null)
    {
        lock (Gate)
        {
            _store = store;
            _now = now ?? (() => DateTimeOffset.UtcNow);
            _account = "";
            _saved = new SavedState();
            _globalAutoOff = false;
            _autoOffByAccount = new(StringComparer.Ordinal);
            _autoOffLoaded = false;
        }
    }

    /// <summary>One plugin update a Taltedex reported.</summary>
    public sealed record Item(string Name, string From, string To);

    /// <summary>
    /// One key per account; SignOut deletes it by setting it to null.
    /// </summary>
    static string StateKey(string account) => "plugins.updateReminder." + account;
    /// <summary>
    /// Takes the union across profiles and drops exact name and version pairs noted as needing the
    /// computer. For example, profile a with Zeta and profile b with alpha and Zeta give alpha,
    /// Zeta.
    /// </summary>
    static List<string> ComputeNamesLocked(SavedState state)
    {
        var all = new HashSet<string>(StringComparer.Ordinal);
        foreach (var list in state.Items.Values)
            foreach (var item in list)
            {
                // Skip updates this computer has noted it cannot finish.
                if (state.Computer.TryGetValue(item.Name, out var onComputer) &&
                    string.Equals(onComputer, item.To ?? "", StringComparison.Ordinal)) continue;
                all.Add(item.Name);
            }
        // Case-insensitive order keeps display and change comparisons stable, while the ordinal
        // set still keeps two names that differ only in case.
        return all.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }
    static SavedState LoadStateLocked(string account)
    {
        var stored = _store?.Get(StateKey(account));
        // No store, or no saved value, gives an empty state.
        if (stored is null || stored.Length == 0) return new();
        try
        {
            if (JsonSerializer.Deserialize<SavedState>(stored, JsonOptions) is { } s)
            {
                // A JSON null for a property would leave a null dictionary; each one is replaced
                // with an empty ordinal one.
                s.Items ??= new(StringComparer.Ordinal);
                s.ReadMs ??= new(StringComparer.Ordinal);
                s.Computer ??= new(StringComparer.Ordinal);
                return s;
            }
        }
        catch { }
        // Malformed JSON falls back to an empty state without an error.
        return new();
    }
    /// <summary>
    /// Write failures are ignored, so memory can run ahead of the store.
    /// </summary>
    static void SaveStateLocked(string account, SavedState state) { if (_store is null) return; try { _store.Set(StateKey(account), JsonSerializer.Serialize(state, JsonOptions)); } catch { } }

    static void EnsureAutoOffLoadedLocked()
    {
        if (_autoOffLoaded) return;
        // Set before reading, so a missing or unreadable value is not retried until Store is set
        // again.
        _autoOffLoaded = true;
        var stored = _store?.Get(AutoCheckOffKey);
        if (stored is null || stored.Length == 0) return;
        if (J.Parse(stored) is not JsonObject json) return;
        foreach (var (key, node) in json)
            if (node is JsonValue v && v.TryGetValue<bool>(out var off) && off)
            {
                // The "*" key holds the global flag; only true values are read, matching what
                // SaveAutoOffLocked writes.
                if (key == "*") _globalAutoOff = true;
                else _autoOffByAccount[key] = true;
            }
    }

    static void SaveAutoOffLocked()
    {
        if (_store is null) return;
        var json = new JsonObject();
        if (_globalAutoOff) json["*"] = true;
        foreach (var (account, off) in _autoOffByAccount)
            if (off) json[account] = true;
        // With nothing turned off, the key is cleared instead of storing an empty object.
        _store.Set(AutoCheckOffKey, json.Count == 0 ? null : json.ToJsonString());
    }
}
