using Taltedex.Core.Screen;

namespace Taltedex.Core.Shell;

/// <summary>What the viewer's screen walk proves about what it drew, as a pure function
/// of the viewer's state: the step writes the same state and shots as before, and asks.</summary>
public static class ScreenWalkProof
{
    public const string Walk = "bot-screen";
    public const string Bot = "otto";
    public const string BotName = "Otto";
    public const string Display = "Bot Desktop";

    /// <summary>
    /// The four shots in walk order, one per check below.
    /// </summary>
    public static readonly IReadOnlyList<string> Shots =
        ["bot-screen-connecting", "bot-screen-live", "bot-screen-held", "bot-screen-fallback"];

    /// <summary>The stand-in's fixed frame.</summary>
    public const int Width = 320, Height = 200;

    /// <summary>The first shot: connected to a display, no frame here yet.</summary>
    public static string? Connecting(ScreenViewerState s)
    {
        if (s.Panel.Hidden || s.Panel.Id != "screen.connecting")
            return $"connecting: the panel is {(s.Panel.Hidden ? "hidden" : s.Panel.Id)}";
        if (!s.Panel.Spinner || s.Panel.Body != "Connecting to the screen…")
            return "connecting: no spinner or the wrong words";
        if (!s.BarHidden) return "connecting: the control bar shows";
        // The title uses a typographic apostrophe (’). A straight quote fails.
        if (s.Title != $"{BotName}’s Screen") return $"connecting: the title is \"{s.Title}\"";
        return null;
    }

    /// <summary>The second shot: the drawn frame, the control bar, and Take Control.</summary>
    public static string? Live(ScreenViewerState s, bool hasPicture, (int W, int H) framebuffer)
    {
        if (!hasPicture) return "live: no picture";
        if (framebuffer != (Width, Height))
            return $"live: the picture is {framebuffer.W}×{framebuffer.H}, not {Width}×{Height}";
        if (!s.Panel.Hidden) return $"live: the panel {s.Panel.Id} covers the picture";
        if (s.StageHidden || s.BarHidden) return "live: the stage or the bar is hidden";
        var drawn = $"{Display} · {Width}×{Height}";
        // The stage label must match the subtitle as well, e.g. "Bot Desktop · 320×200" for both.
        if (s.Subtitle != drawn || s.StageLabel != s.Subtitle)
            return $"live: the subtitle is \"{s.Subtitle}\"";
        if (s.Bar.Take != "Take Control" || !s.Bar.TakeEnabled) return "live: no Take Control";
        if (!s.KeepAwake) return "live: the display isn't kept on";
        return null;
    }

    /// <summary>The third shot: the same frame, a note that another viewer holds the
    /// input, and the bar offering to end their control.</summary>
    public static string? Held(ScreenViewerState s)
    {
        if (s.StageHidden || s.BarHidden) return "held: the picture or the bar went away";
        const string note = "Another viewer has control. End Their Control gives it back to the bot.";
        if (!s.Notes.Lines.Any(l => l.Id == "screen.note.other" && l.Text == note))
            return "held: no \"Another viewer has control\" note";
        if (!s.Bar.Force) return "held: no End Their Control";
        return null;
    }

    /// <summary>The fourth shot: the latest shared screenshots instead of the display.</summary>
    public static string? Fallback(ScreenViewerState s)
    {
        var f = s.Fallback;
        if (f is null || !f.Visible || !s.FallbackShown)
            return "fallback: the latest-screenshots page isn't shown";
        if (f.Reason != ScreenSession.Fallback.Unsupported)
            return $"fallback: the reason is {f.Reason}";
        if (!s.StageHidden || !s.BarHidden)
            return "fallback: the picture or the bar still shows";
        if (s.Subtitle is not null) return "fallback: a subtitle shows over the screenshots page";
        // The reverse of Live: once the fallback page shows, the display must no longer be kept
        // on.
        if (s.KeepAwake) return "fallback: the display is still kept on";
        return null;
    }

    /// <summary>The drawn frame's middle against the stand-in's reference, within a small
    /// colour budget.</summary>
    public static string? Pixel((byte B, byte G, byte R) drawn)
    {
        // The centre pixel, (160, 100) for the 320×200 frame.
        var expected = ScreenStandIn.Pixel(Width / 2, Height / 2);
        var delta = Math.Abs(drawn.B - expected.B) + Math.Abs(drawn.G - expected.G) + Math.Abs(drawn.R - expected.R);
        // The budget is the summed absolute difference across the three channels. Drawn (B 10, G
        // 20, R 30) against expected (12, 18, 31) gives 2+2+1 = 5, which is within 6. The hex in
        // the message is ordered R, G, B even though the tuple is B, G, R.
        return delta > 6
            ? $"the picture's middle is #{drawn.R:x2}{drawn.G:x2}{drawn.B:x2}, not #{expected.R:x2}{expected.G:x2}{expected.B:x2}"
            : null;
    }
}
