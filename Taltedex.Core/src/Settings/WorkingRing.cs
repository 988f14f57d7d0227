using System;
using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>
/// The working ring is a user preference that never changes what a surface means: it
/// only says whether the moving contour around a bot or chat drops out while the runtime
/// keeps working. It has no effect on dots or an explicit triage/alert state.
/// </summary>
public static class WorkingRing
{
    public const string Key = "hqn.workingRing";
    public const string Label = "Working Ring";
    public const string Note = "Working Ring is the moving line around a bot or chat while it works. Off, its working dots and “Working…” still show.";
    public const string SectionTitle = "Bots & Sessions";
    public const string AutomationId = "theme.workingRing";
    public const string RowTarget = "row:working-ring";

    /// <summary>One lap of the ring, in seconds.</summary>
    public const double LapSeconds = 2.23;

    /// <summary>The ring's line width on a row.</summary>
    public const double RowLine = 1.25;

    /// <summary>Desktop rows keep their compact 2dp circuit; glass rows keep the 14 radius.</summary>
    public static double RowCorner(bool desktopLook) => desktopLook ? 2 : 14;

    /// <summary>
    /// While Store is null, IsOn reads off, writes do nothing, and Changed never fires.
    /// </summary>
    public static IPreferences? Store { get; set; }

    public static event Action? Changed;

    /// <summary>`hqn.workingRing` is ON only for the exact stored string "true"; missing or any else is OFF.</summary>
    public static bool Read(IPreferences? prefs) => prefs?.Get(Key) == "true";

    /// <summary>Stores "true"/"false" and returns true only on an actual change.</summary>
    public static bool Write(IPreferences? prefs, bool on)
    {
        // Comparing first avoids a redundant Set and a spurious Changed. A stored value other than
        // "true" reads as off, so writing false over it returns false and leaves that value in
        // place.
        if (prefs == null || Read(prefs) == on)
        {
            return false;
        }
        prefs.Set(Key, on ? "true" : "false");
        return true;
    }

    /// <summary>The live toggle. Setter raises Changed only when the stored value changes.</summary>
    public static bool IsOn
    {
        get => Read(Store);
        // Changed is raised synchronously on the setter's thread, after the store is updated.
        set { if (Write(Store, value)) { Changed?.Invoke(); } }
    }

    /// <summary>The full bot predicate: Working && NeedsInput == null && ringOn.</summary>
    public static bool ShowsBotRing(BotRow bot, bool ringOn) => ringOn && bot.IsWorking && bot.NeedsInput == null;

    /// <summary>The full chat predicate: Status == Working && ringOn.</summary>
    public static bool ShowsChatRing(SessionSummary chat, bool ringOn) => ringOn && chat.Status == SessionStatus.Working;

    /// <summary>When animations are off, a visible ring stays static (no travel).</summary>
    public static bool Travels(bool animationsEnabled) => animationsEnabled;

    /// <summary>
    /// The chat's spoken name: its title plus its status in words, without the trailing
    /// ellipsis the painted line carries; just the title when there are no status words.
    /// </summary>
    public static string ChatSpokenName(SessionSummary chat)
    {
        var words = SessionRowWords.StatusWords(chat.Status, chat.Step);
        // Every ellipsis in the status words is removed, not only a trailing one. For example,
        // title "Build" with "Working…" gives "Build, Working".
        return words == null ? chat.Title : chat.Title + ", " + words.Replace("…", "");
    }
}
