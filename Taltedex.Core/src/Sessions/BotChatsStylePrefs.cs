/*
 * Stores which sidebar style draws chats nested under bots, as a lowercase string in the optional
 * IPreferences store with an in-memory fallback. Current reads and writes through Read and Write
 * and raises Changed only when the style actually changes. Parse and Raw convert between the
 * stored string and BotChatsStyleKind, Label supplies the display text, and MarksRows tells which
 * styles mark individual rows.
 */
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Sessions;

/// <summary>
/// Local Chats under Bots row-marker presentation. This is presentation state,
/// not workspace truth: switching styles never changes route membership,
/// expansion, selection, pins, or transcript/runtime state.
/// </summary>
public static class BotChatsStylePrefs
{
    /// <summary>Local preference key; raw values match the Mac label keys.</summary>
    public const string PrefKey = "hq.bots.chatsUnder.style";

    public static IPreferences? Store { get; set; }

    public static event Action? Changed;

    public static BotChatsStyleKind Current
    {
        get => Store is null ? _memory : Read(Store);
        set
        {
            // Read before writing so Changed fires only when the style really changes; the
            // in-memory copy is updated even when a store is attached.
            var before = Current;
            _memory = value;
            if (Store is not null) Write(Store, value);
            if (before != value) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Fixed order of all nine styles, with Branch first, matching the fallback default.
    /// </summary>
    public static IReadOnlyList<BotChatsStyleKind> All { get; } =
    [
        BotChatsStyleKind.Branch,
        BotChatsStyleKind.Arrows,
        BotChatsStyleKind.Splines,
        BotChatsStyleKind.Quill,
        BotChatsStyleKind.Dots,
        BotChatsStyleKind.Rail,
        BotChatsStyleKind.Line,
        BotChatsStyleKind.Dividers,
        BotChatsStyleKind.None,
    ];

    public static BotChatsStyleKind Read(IPreferences? prefs)
        => Parse(prefs?.Get(PrefKey));

    /// <summary>Returns true only when the durable raw value changed.</summary>
    public static bool Write(IPreferences? prefs, BotChatsStyleKind kind)
    {
        if (prefs is null) return false;
        var raw = Raw(kind);
        // Skips the store write when the stored string already matches, so setting the same style
        // again leaves the store untouched and returns false.
        if (prefs.Get(PrefKey) == raw) return false;
        prefs.Set(PrefKey, raw);
        return true;
    }

    /// <summary>
    /// Trims and lowercases before matching, so " Dots " reads as Dots; null, empty or unknown
    /// strings fall back to Branch.
    /// </summary>
    public static BotChatsStyleKind Parse(string? raw) =>
        raw?.Trim().ToLowerInvariant() switch
        {
            "branch" => BotChatsStyleKind.Branch,
            "arrows" => BotChatsStyleKind.Arrows,
            "splines" => BotChatsStyleKind.Splines,
            "quill" => BotChatsStyleKind.Quill,
            "dots" => BotChatsStyleKind.Dots,
            "rail" => BotChatsStyleKind.Rail,
            "line" => BotChatsStyleKind.Line,
            "dividers" => BotChatsStyleKind.Dividers,
            "none" => BotChatsStyleKind.None,
            _ => BotChatsStyleKind.Branch,
        };

    /// <summary>
    /// Uses the lowercased enum name, so Splines becomes "splines", which Parse maps back, and
    /// every kind round-trips.
    /// </summary>
    public static string Raw(BotChatsStyleKind kind) => kind.ToString().ToLowerInvariant();

    public static string Label(BotChatsStyleKind kind) => kind switch
    {
        BotChatsStyleKind.Branch => "Curved Elbows",
        BotChatsStyleKind.Arrows => "Swept Arrows",
        BotChatsStyleKind.Splines => "Spline Fan",
        BotChatsStyleKind.Quill => "Tapered Quill",
        BotChatsStyleKind.Dots => "Metro Track",
        BotChatsStyleKind.Rail => "Soft Rail",
        BotChatsStyleKind.Line => "Line",
        BotChatsStyleKind.Dividers => "Dividers",
        BotChatsStyleKind.None => "No Line",
        _ => "Curved Elbows",
    };

    /// <summary>
    /// Line, Dividers and None return false; the other six styles return true.
    /// </summary>
    public static bool MarksRows(BotChatsStyleKind kind) => kind is
        BotChatsStyleKind.Branch or
        BotChatsStyleKind.Arrows or
        BotChatsStyleKind.Splines or
        BotChatsStyleKind.Quill or
        BotChatsStyleKind.Dots or
        BotChatsStyleKind.Rail;

    /// <summary>
    /// Defaults to Branch, the same style Parse returns for a missing value.
    /// </summary>
    private static BotChatsStyleKind _memory = BotChatsStyleKind.Branch;
}
