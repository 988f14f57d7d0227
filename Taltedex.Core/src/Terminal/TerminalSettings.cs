using System.Globalization;
using System.Text.Json;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Terminal;

/// <summary>The terminal's knobs, in the shared preferences under hq.terminal. ALLOWED is
/// per-account (an owner grant doesn't follow someone to another account) and keyed on the
/// account; LOCK and FONTSIZE stay shared (a device preference, not a grant).</summary>
public sealed class TerminalSettings
{
    public const int MaxTabs = 8;
    public const double MinSize = 8, MaxSize = 32, DefaultSize = 16;

    /// <summary>Owner-only, stored per account.</summary>
    public bool Allowed(string account) => _prefs.Get($"hq.terminal.allowed.{account}") == "true";
    public void SetAllowed(bool on, string account) => _prefs.Set($"hq.terminal.allowed.{account}", on ? "true" : "false");
    /// <summary>Unlock to use (per device). A missing value defaults to on.</summary>
    public bool RequiresUnlock
    {
        // Only the exact string "false" turns the lock off. A missing or any other stored value
        // keeps it on.
        get => _prefs.Get("hq.terminal.lock") != "false";
        set => _prefs.Set("hq.terminal.lock", value ? "true" : "false");
    }
    public double FontSize
    {
        // A missing, unparseable or non-positive value reads as 16. A stored value outside 8–32 is
        // clamped on read, so "40" reads as 32. Invariant culture lets "12.5" round-trip on any
        // locale.
        get => double.TryParse(_prefs.Get("hq.terminal.fontSize"), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
            ? Math.Clamp(v, MinSize, MaxSize) : DefaultSize;
        set => _prefs.Set("hq.terminal.fontSize", Math.Clamp(value, MinSize, MaxSize).ToString(CultureInfo.InvariantCulture));
    }
    public enum Face { System, Menlo, Hack }
    /// <summary>The family name the typeface picker shows for a face.</summary>
    public static string Title(Face face) => face switch { Face.Menlo => "Consolas", Face.Hack => "Hack Nerd Font", _ => "Cascadia Mono" };
    /// <summary>
    /// A comma-separated fallback chain, tried in order, so a face whose font isn't installed still
    /// gets a monospace family.
    /// </summary>
    public static string Family(Face face) => face switch
    {
        Face.Menlo => "Consolas, Cascadia Mono",
        Face.Hack => "Hack Nerd Font Mono, Hack Nerd Font, Cascadia Mono, Consolas",
        _ => "Cascadia Mono, Consolas",
    };
    public Face FontFace
    {
        // An unknown or missing stored name reads as System.
        get => _prefs.Get("hq.terminal.font") switch { "menlo" => Face.Menlo, "hack" => Face.Hack, _ => Face.System };
        set => _prefs.Set("hq.terminal.font", value switch { Face.Menlo => "menlo", Face.Hack => "hack", _ => "system" });
    }

    /// <summary>Real sessions get 1…8 independent persistent shells; a missing list falls back to
    /// the pre-multi single SESSION (so an upgrade drops no one's shell).</summary>
    public List<string> Sessions(string account)
    {
        // Entries that fail IsSession are dropped and at most 8 are kept, so the list never
        // exceeds MaxTabs.
        var list = Strings($"hq.terminal.sessions.{account}").Where(TerminalWire.IsSession).Take(MaxTabs).ToList();
        // The single-session key is read only when the list gives nothing valid.
        if (list.Count == 0 && _prefs.Get($"hq.terminal.session.{account}") is { } old && TerminalWire.IsSession(old)) list.Add(old);
        // A freshly minted session is saved at once, so later reads return the same id instead of
        // a new shell each time.
        if (list.Count == 0)
        {
            list.Add(TerminalWire.NewSession());
            SetSessions(list, account);
        }
        return list;
    }
    public void SetSessions(IEnumerable<string> sessions, string account) => SetStrings($"hq.terminal.sessions.{account}", sessions);
    public List<string> TabNames(string account) => Strings($"hq.terminal.names.{account}");
    public void SetTabNames(IEnumerable<string> names, string account) => SetStrings($"hq.terminal.names.{account}", names);
    /// <summary>
    /// A missing or non-numeric value reads as the first tab (0).
    /// </summary>
    public int SelectedTab(string account) => int.TryParse(_prefs.Get($"hq.terminal.tab.{account}"), out var v) ? v : 0;
    public void SetSelectedTab(int index, string account) => _prefs.Set($"hq.terminal.tab.{account}", index.ToString());

    private List<string> Strings(string key)
    {
        var json = _prefs.Get(key);
        if (json is null) return [];
        // Malformed JSON or a JSON null both yield an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
        catch (JsonException) { return []; }
    }
    private void SetStrings(string key, IEnumerable<string> values) => _prefs.Set(key, JsonSerializer.Serialize(values.ToList()));

    /// <summary>A saved name wins; otherwise the slot number beside the current label, or
    /// "Shell n" when there is no label.</summary>
    public static List<string> TabTitles(IReadOnlyList<(string Saved, string Current)> tabs)
        => tabs.Select((t, i) => t.Saved is { Length: > 0 } s ? s
            : t.Current is { } current ? $"{i + 1} {current}" : $"Shell {i + 1}").ToList();

    public TerminalSettings(IPreferences prefs) => _prefs = prefs;
    private readonly IPreferences _prefs;
}
