using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>"Completion chimes" preference — its own persisted flag for the completion sound.
/// <c>hqn.completionSoundOn</c> absent/anything but <c>"false"</c> ⇒ ON (default-on); literal <c>"false"</c> ⇒ OFF.</summary>
public sealed class CompletionSoundPrefs
{
    private IPreferences _prefs;

    public const string Key = "hqn.completionSoundOn";

    /// <summary>The chosen <see cref="CompletionSoundSynth.Preset"/> id — a single app-level pref.
    /// Absent/unreadable/not-an-existing-id ⇒ 1.</summary>
    public const string VariantKey = "hqn.completionSoundVariant";

    /// <summary>Per-agent same-burst dedupe window: two cue candidates for the SAME agent within this window coalesce to one ding.
    /// A distinct agent is unaffected (per-key timestamps). 2 s.</summary>
    public static readonly TimeSpan DedupeWindow = TimeSpan.FromSeconds(2);

    public CompletionSoundPrefs(IPreferences prefs) => _prefs = prefs;

    /// <summary>Default-ON: absent ⇒ true. Writing true clears the key (absent ⇒ on).
    /// False ⇒ the exact literal "false".</summary>
    public bool IsOn
    {
        // The comparison is case-sensitive, so "False" reads as on.
        get => _prefs.Get(Key) != "false";
        set => _prefs.Set(Key, value ? null : "false");
    }

    /// <summary>The chosen preset id: absent / unreadable / an id that no longer exists in
    /// <see cref="CompletionSoundSynth.Presets"/> ⇒ 1. Writing 1 clears the key.</summary>
    public int Variant
    {
        get
        {
            if (!int.TryParse(_prefs.Get(VariantKey), out var id) ||
                !CompletionSoundSynth.Presets.Any(p => p.Id == id)) return 1;
            return id;
        }
        // An id missing from Presets is still stored, but it reads back as 1.
        set => _prefs.Set(VariantKey, value == 1 ? null : value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

/// <summary>The pure playback core of the completion-sound cue: the per-agent dedupe gate + the on/off check.</summary>
public sealed class CompletionCueGate
{
    private readonly Dictionary<string, DateTimeOffset> _last = new();

    /// <summary>May this candidate ding? <paramref name="on"/> = <see cref="CompletionSoundPrefs.IsOn"/>. Coalesces per session key:
    /// a candidate within <see cref="CompletionSoundPrefs.DedupeWindow"/> of that key's last played ding returns false. A rejected candidate does NOT
    /// advance the stamp. The map is bounded — entries older than the window are evicted on insert.</summary>
    public bool ShouldPlay(string sessionKey, DateTimeOffset now, bool on)
    {
        if (!on) return false;                                  // OFF ⇒ silent — and OFF candidates never advance the stamp
        // A gap of exactly 2 s plays. If now is earlier than the stored stamp, the gap is negative
        // and the candidate is rejected.
        if (_last.TryGetValue(sessionKey, out var previous) && now - previous < CompletionSoundPrefs.DedupeWindow) return false;
        _last[sessionKey] = now;
        // Eviction runs only above 64 keys and drops only stamps at least a window old, so many
        // keys active within 2 s can keep the map above 64. The key just stamped has age zero and
        // always stays. ToList is needed because the dictionary cannot be modified while it is
        // being enumerated.
        if (_last.Count > 64)                                   // bounded: drop everything already outside the window
            foreach (var stale in _last.Where(kv => now - kv.Value >= CompletionSoundPrefs.DedupeWindow).Select(kv => kv.Key).ToList())
                _last.Remove(stale);
        return true;
    }
}
