using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Voice;

/// <summary>The one-time prompts, and the app preference that turns all of them off.</summary>
public static class MemoTips
{
    /// <summary>A plain key and value in the preferences that turns all tips off.</summary>
    public const string InAppTipsKey = "hqn.inAppTips";

    /// <summary>
    /// Any tip other than the two hold tips shares the talk key, so finishing one of those marks
    /// all of them done.
    /// </summary>
    public static string Key(MemoTip tip) => tip switch
    {
        MemoTip.NowHold => "hq.voice.tip.nowHold",
        MemoTip.HoldToRecord => "hq.voice.tip.holdToRecord",
        _ => "hq.voice.tip.talk",
    };

    /// <summary>On until somebody turns it off.</summary>
    public static bool TipsOn(IPreferences prefs) => prefs.Get(InAppTipsKey) != "false";

    /// <summary>Finished means seen, or off.</summary>
    public static bool IsDone(IPreferences prefs, MemoTip tip) => !TipsOn(prefs) || prefs.Get(Key(tip)) == "true";
    /// <summary>
    /// Writes only the tip's own key. A missing preference or any value but exactly "false" keeps
    /// tips on, so turning tips back on shows only unseen tips again.
    /// </summary>
    public static void Finish(IPreferences prefs, MemoTip tip) => prefs.Set(Key(tip), "true");

    /// <summary>
    /// Anything other than the two hold tips gets the talk wording here and in Message, matching
    /// Key's fallback.
    /// </summary>
    public static string Title(MemoTip tip) => tip switch
    {
        MemoTip.NowHold => "Now Click and Hold to Record",
        MemoTip.HoldToRecord => "Click and Hold to Record",
        _ => $"Talk with {TalkName}",
    };

    public static string Message(MemoTip tip) => tip switch
    {
        MemoTip.NowHold => "Click and hold the mic and talk, then let go to send.",
        MemoTip.HoldToRecord => "Next time, click and hold the mic and let go to send.",
        _ => "Click the waveform to talk out loud. Click and hold the mic for a voice memo.",
    };

    /// <summary>The name the talk tip gives the voice; the host sets it.</summary>
    public static string TalkName { get; set; } = "Taltedex";
}
