using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;

namespace Taltedex.Core.Screen;

/// Who is holding the hands between visits, and who this window was asking for.
///
/// Three decisions are in here: the ownership map, what to release when you
/// step away, and whether a stored hold may be trusted.
public sealed class ScreenHolds
{
    private readonly IKeyValueStore _defaults;

    public const string RotateHintKey = "hq.screen.rotateHintSeen";

    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string, ScreenViewer> _session = new();

    public ScreenHolds(IKeyValueStore defaults, Func<DateTimeOffset>? now = null)
    {
        _defaults = defaults;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// True once the rotate hint has been seen on this computer.
    public bool RotateHintSeen
    {
        // Anything but the exact text "true", including a missing value, reads as not seen.
        get => _defaults.Get(RotateHintKey) == "true";
        set => _defaults.Set(RotateHintKey, value ? "true" : "false");
    }

    /// The viewers this window holds, keyed by account and profile.
    public IReadOnlyDictionary<string, ScreenViewer> Session => _session;

    public static string Key(string account, string profile) => account + "|" + profile;

    public static string HeldKey(string account, string profile) => $"hq.screen.held.{account}.{profile}";

    public static string KindKey(string account) => $"hq.screen.kind.{account}";

    /// Whether a human hold on the lease belongs to an earlier viewer of this
    /// window (the prior one or the one it owns) rather than the newly minted one.
    public static bool ShouldReclaim(ScreenViewer? prior, ScreenViewer minted, ScreenLease? lease, ScreenViewer? own)
    {
        var holder = lease is { Holder: ScreenHolder.Human } ? lease.ViewerHash : null;
        // A hold by the freshly minted viewer never counts as reclaimable, and neither does a
        // missing lease or a non-human holder.
        return holder is not null && holder != minted.Hash && (holder == prior?.Hash || holder == own?.Hash);
    }

    /// The saved hold, when the lease names it and the viewer this window holds
    /// on the line is not it.
    public static SavedHold? HeldBefore(SavedHold? saved, ScreenLease? lease, ScreenViewer? viewer)
    {
        // This is also null when the window's viewer already is the saved one, since nothing
        // earlier is then outstanding.
        return saved is null
            || lease?.Holder != ScreenHolder.Human
            || lease.ViewerHash != saved.Hash
            || viewer?.Hash == saved.Hash
                ? null
                : saved;
    }

    /// What to release when you step away from a computer. An open stream is
    /// closed first when holding; otherwise the held viewer, then the saved
    /// hold, is released.
    public static ScreenLeave Leave(
        bool holding,
        bool streamOpen,
        ScreenViewer? viewer,
        SavedHold? saved)
    {
        // The stream check comes first. Holding with no viewer falls through to the saved hold.
        if (holding && streamOpen) return new ScreenLeave.CloseHandsBack();
        if (holding && viewer is not null) return new ScreenLeave.Release(viewer.Id);
        if (saved is not null) return new ScreenLeave.Release(saved.Id);
        return new ScreenLeave.Nothing();
    }

    /// The viewer this window holds for the pair, or null.
    public ScreenViewer? Own(string account, string profile)
    {
        _session.TryGetValue(Key(account, profile), out var viewer);
        return viewer;
    }

    public void ClearOwn(string account, string profile) => _session.Remove(Key(account, profile));

    /// Records what the page is holding for this pair. A lease that cannot be
    /// read changes nothing. When nobody holds, or the lease names a viewer
    /// other than the saved one, the saved hold is forgotten; when nobody
    /// holds, the session entry is dropped too.
    public void Note(ScreenLease? lease, ScreenViewer? viewer, string account, string profile)
    {
        if (lease is null) return;

        if (ScreenWire.Holds(lease, viewer) && viewer is not null)
        {
            _session[Key(account, profile)] = viewer;
            // The hold is rewritten only when the viewer changes, so its saved time stays at the
            // first save and it still expires 24 hours after that.
            if (Saved(account, profile)?.Hash != viewer.Hash) Save(viewer, account, profile);
            return;
        }

        // A lease that names no viewer while someone holds leaves the saved hold alone.
        if (lease.Holder == ScreenHolder.None
            || lease.ViewerHash != null && lease.ViewerHash != Saved(account, profile)?.Hash)
        {
            Forget(account, profile);
            if (lease.Holder == ScreenHolder.None) _session.Remove(Key(account, profile));
        }
    }

    /// What this profile held between visits, or null. Anything that cannot be
    /// decoded, or that is too old, is erased and nothing.
    public SavedHold? Saved(string account, string profile)
    {
        var key = HeldKey(account, profile);
        var text = _defaults.Get(key);
        if (text is null) return null;

        var saved = Decode(text);
        // An empty id, or a hash that does not match the id, is dropped.
        if (saved is null || saved.Id.Length == 0 || saved.Hash != ScreenWire.ViewerHash(saved.Id))
        {
            // Erasing here means a bad record is read and rejected only once.
            _defaults.Set(key, null);
            return null;
        }

        // A negative age (clock stepped back) is not trusted either.
        var age = Seconds(_now()) - saved.At;
        // Written as negations so that a NaN age fails too. With MaxAge at 24 hours, a hold saved
        // 90,000 seconds ago is erased, since 90,000 is not below 86,400.
        if (!(age >= 0) || !(age < MaxAge.TotalSeconds))
        {
            _defaults.Set(key, null);
            return null;
        }

        return saved;
    }

    public void Save(ScreenViewer viewer, string account, string profile)
    {
        var json = new JsonObject
        {
            ["id"] = viewer.Id,
            ["hash"] = viewer.Hash,
            ["at"] = Seconds(_now()),
        };
        _defaults.Set(HeldKey(account, profile), json.ToJsonString());
    }

    public void Forget(string account, string profile) => _defaults.Set(HeldKey(account, profile), null);

    /// The last screen kind seen for `account`, or null. `Unknown` is never
    /// returned as a remembered value.
    public ScreenKind? RememberedKind(string account)
    {
        var kind = ScreenKinds.FromRaw(_defaults.Get(KindKey(account)));
        return kind is ScreenKind value && value != ScreenKind.Unknown ? value : null;
    }

    public void RememberKind(ScreenKind kind, string account)
    {
        // Unknown is never written, so an earlier known kind survives an Unknown report. An
        // unchanged kind skips the write.
        if (kind == ScreenKind.Unknown || RememberedKind(account) == kind) return;
        _defaults.Set(KindKey(account), ScreenKinds.Raw(kind));
    }

    /// <summary>
    /// Fractional seconds since the Unix epoch, the unit stored under "at".
    /// </summary>
    static double Seconds(DateTimeOffset date) => (date - DateTimeOffset.UnixEpoch).TotalSeconds;

    static SavedHold? Decode(string text)
    {
        // A record that will not parse is not a hold.
        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException) { return null; }

        // The stamp must be a JSON number. A quoted number makes the whole record undecodable.
        return node is not JsonObject entry
            || ScreenJson.AsString(entry["id"]) is not { } id
            || ScreenJson.AsString(entry["hash"]) is not { } hash
            || entry["at"] is not JsonValue stamp || stamp.GetValueKind() != JsonValueKind.Number
                ? null
                : new SavedHold(id, hash, stamp.GetValue<double>());
    }

    /// How long a saved hold stays trusted.
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
}
