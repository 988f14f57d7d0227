using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Voice;

/// <summary>
/// The switch that has every completed reply read aloud: its titles, notices, accessibility ids
/// and the placement of its menu row.
/// </summary>
public static class ReadRepliesAloud
{
    public const string MenuTitle = "Read Replies Aloud";
    public const string IsOn = "Read Replies Aloud is on";
    public const string IsOff = "Read Replies Aloud is off";
    public const string IndicatorTitle = "Replies are read aloud";
    public const string StopTitle = "Stop Reading Replies Aloud";
    /// <summary>The assistive-technology name of the indicator while the switch is on.</summary>
    public const string IndicatorName = "Read Replies Aloud is on";
    /// <summary>The accessibility id of the menu row.</summary>
    public const string MenuId = "chat.menu.read-replies";
    public const string IndicatorId = "chat.readAloud";
    public const string StopId = "chat.readAloud.off";

    /// <summary>The notice posted on flipping the switch.</summary>
    public static string Notice(bool on) => on ? IsOn : IsOff;

    /// <summary>Flip the switch and return the notice it posts — the menu command.</summary>
    public static string Toggle(IPreferences prefs)
    {
        // The notice reports the new state, so it is built from the flipped value rather than the
        // stored one.
        var on = !VoicePrefs.ReadsRepliesAloud(prefs);
        VoicePrefs.SetReadsRepliesAloud(prefs, on);
        return Notice(on);
    }

    /// <summary>Switch the read-aloud off and return the "off" notice, also when it was already
    /// off.</summary>
    public static string TurnOff(IPreferences prefs)
    {
        VoicePrefs.SetReadsRepliesAloud(prefs, false);
        return IsOff;
    }

    /// <summary>The toolbar's indicator — shown when it is offered and the switch is on.</summary>
    public static bool ShowsIndicator(bool offered, bool switchOn) => offered && switchOn;

    /// <summary>How long the machine's notices (<see cref="Notice"/>) stay on screen before
    /// clearing.</summary>
    public static readonly TimeSpan NoticeDuration = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Where a row is placed among a menu's <paramref name="titles"/> (a null title is a
    /// separator): at the slot of <paramref name="toolsFirst"/>, with a separator before it unless
    /// the title in front already is one. When <paramref name="toolsFirst"/> is absent the row goes
    /// last, separated when the last title is not a separator, and
    /// <see cref="Placement.SeparatorAfter"/> is false; it is true whenever the action was found.
    /// </summary>
    public static Placement Place(IReadOnlyList<string> titles, string toolsFirst)
    {
        var action = -1;
        for (var i = 0; i < titles.Count; i++)
            if (titles[i] == toolsFirst) { action = i; break; }
        if (action < 0)
            return new(titles.Count, titles.Count > 0 && titles[titles.Count - 1] != null, false);
        var followsSeparator = action > 0 && titles[action - 1] == null;
        // If the action is found, the row takes its slot and pushes it down, so a separator always
        // follows. One goes before only when the row is not first and the title in front is not a
        // separator. For example, ["Copy", null, "Tools"] with "Tools" gives (2, false, true).
        return new(action, !followsSeparator && action > 0, true);
    }

    public sealed record Placement(int Index, bool SeparatorBefore, bool SeparatorAfter);
}
