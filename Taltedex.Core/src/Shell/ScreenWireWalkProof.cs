/*
 * Checks one screen-viewing walk: each check returns null on a pass, or a sentence naming the
 * first mismatch it finds. SetupCard, ControlNote, Fitted, Zoomed and TakeOver each test the
 * ScreenViewerState of one shot, while Pixel defines the expected picture and PixelAt compares a
 * drawn colour against it. The input checks read a JSON record: a caller takes Inputs as a mark
 * before an action, then Tap and Key look only at entries recorded after that mark. Lease reads
 * the record's rpc list and socket count instead. None of the methods keeps state between calls.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Screen;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Shell;

/// <summary>
/// The bot-screen walk's checks: each shot's viewer state, the picture's pixels,
/// and the input and display lease the stand-in recorded.
/// </summary>
public static class ScreenWireWalkProof
{
    public const string Walk = "bot-screen-wire";
    public const string Tag = "screen";
    public const string Bot = "otto";
    public const string BotName = "Otto";
    public const string Display = "This Mac";
    /// <summary>
    /// Width and Height fix the expected picture size, which Pixel's gradient, Fitted's size,
    /// subtitle and aspect checks all use.
    /// </summary>
    public const int Width = 640;
    public const int Height = 400;
    public const string StandIn = "/__fixture/screen";
    public const char KeyChar = 'h';
    public const uint KeySym = 0x68;

    /// <summary>
    /// The shot names in listed order; FinalShot reuses the same text as Walk.
    /// </summary>
    public static readonly IReadOnlyList<string> Shots = new[]
    {
        "bot-screen-setup-card",
        "bot-screen-control-sheet",
        "bot-screen-viewer",
        "bot-screen-zoomed",
        "bot-screen-take-over",
    };

    public const string FinalShot = "bot-screen-wire";

    /// <summary>
    /// Builds a one-property JSON body, so PhaseBody("zoomed") gives {"phase":"zoomed"}.
    /// </summary>
    public static string PhaseBody(string phase) =>
        new JsonObject { ["phase"] = phase }.ToJsonString();

    /// <summary>Gradient (120+x·100/640, 70+y·60/400, 40); panel rect (160,100,320,200), titlebar 24.</summary>
    public static (byte R, byte G, byte B) Pixel(int x, int y)
    {
        // Integer division truncates the gradient, so Pixel(0,0) is (120,70,40) and Pixel(639,399)
        // is (219,129,40). Inside the panel (x 160–479, y 100–299), rows 100–123 are the titlebar
        // colour and the rows below it are the light grey.
        const int px = 160, py = 100, pw = 320, ph = 200, title = 24;
        if (x >= px && x < px + pw && y >= py && y < py + ph)
            return y >= py + title
                ? ((byte)236, (byte)236, (byte)236)
                : ((byte)200, (byte)120, (byte)40);
        return ((byte)(120 + (x * 100) / Width), (byte)(70 + (y * 60) / Height), 40);
    }

    public static string? PixelAt((byte R, byte G, byte B) drawn, int x, int y)
    {
        // Sums the absolute channel differences. For example, drawn (122,70,40) against expected
        // (120,70,40) gives d=2 and passes, while (124,72,43) gives d=9 and fails.
        const int tolerance = 6;
        var v = Pixel(x, y);
        int d = Math.Abs(drawn.R - v.R) + Math.Abs(drawn.G - v.G) + Math.Abs(drawn.B - v.B);
        return d <= tolerance
            ? null
            : $"the picture at {x},{y} is #{drawn.R:x2}{drawn.G:x2}{drawn.B:x2}, not #{v.R:x2}{v.G:x2}{v.B:x2}";
    }

    /// <summary>setup-card: the bar disabled, the setup card filling the stage.</summary>
    public static string? SetupCard(ScreenViewerState s)
    {
        var f = s.Fallback;
        // The null and visibility test comes first, so the later lines can read f.Reason and
        // f.Managed without a null check.
        if (f is null || !f.Visible || !s.FallbackShown) return "setup: the screenshots page isn't shown";
        if (f.Reason != ScreenSession.Fallback.Unsupported) return $"setup: the reason is {f.Reason}";
        if (f.Managed) return "setup: the page is managed, so it has no setup card";
        if (!s.StageHidden || !s.BarHidden) return "setup: the picture or the bar shows";
        return null;
    }

    /// <summary>control-sheet: picture and bar shown, the control-needs-setup note and its
    /// Enable Control row, Take Control disabled.</summary>
    public static string? ControlNote(ScreenViewerState s)
    {
        if (s.StageHidden || s.BarHidden) return "control note: the picture or the bar is hidden";
        if (!s.Notes.Lines.Any(l => l.Id == "screen.note.control"))
            return "control note: no \"Control needs setup\" note";
        if (!s.Notes.EnableControl) return "control note: no Enable Control row";
        if (s.Bar.TakeEnabled) return "control note: Take Control is enabled before control is set up";
        return null;
    }

    /// <summary>viewer: fitted, undistorted, no panel over the picture.</summary>
    public static string? Fitted(ScreenViewerState s, bool hasPicture, (int W, int H) framebuffer,
        ScreenView view, ScreenRect drawn, ScreenSize stage)
    {
        if (!hasPicture) return "viewer: no picture";
        if (framebuffer != (Width, Height))
            return $"viewer: the picture is {framebuffer.W}×{framebuffer.H}, not {Width}×{Height}";
        if (!s.Panel.Hidden) return "viewer: the panel " + s.Panel.Id + " covers the picture";
        // The subtitle must match exactly: Display, a middle dot, then 640×400.
        if (s.Subtitle != $"{Display} · {Width}×{Height}")
            return "viewer: the subtitle is \"" + s.Subtitle + "\"";
        // A zoom of 1 counts as fitted, within 0.001.
        if (Math.Abs(view.Zoom - 1.0) > 1e-3) return $"viewer: the zoom is {view.Zoom:0.###}, not fitted";
        if (stage.Width <= 0 || stage.Height <= 0 || drawn.Width <= 0)
            return "viewer: the stage isn't laid out";
        // The drawn aspect must be within 0.01 of 640/400 = 1.6. For example, 800×500 passes,
        // while 800×600 (1.33) fails.
        if (Math.Abs(drawn.Width / drawn.Height - (double)Width / Height) > 0.01)
            return $"viewer: drawn at {drawn.Width:0}×{drawn.Height:0}, not the picture's aspect";
        // Each edge of the drawn rect may pass the stage edge by up to 0.75 in either direction.
        const double slack = 0.75;                    // the stage is whole pixels, the rect is not
        if (drawn.X < -slack || drawn.Y < -slack
            || drawn.X + drawn.Width > stage.Width + slack
            || drawn.Y + drawn.Height > stage.Height + slack)
            return $"viewer: drawn at {drawn} outside the stage {stage.Width:0}×{stage.Height:0}";
        // This fails only when both dimensions miss the stage. On an 800×600 stage, a rect drawn
        // at 800×500 passes because its width fills the stage.
        if (Math.Abs(drawn.Width - stage.Width) > slack && Math.Abs(drawn.Height - stage.Height) > slack)
            return "viewer: the picture doesn't fill the stage's width or height";
        return null;
    }

    /// <summary>zoomed: zoom at least 1.5, the picture bigger than the stage, the bar offers Fit.</summary>
    public static string? Zoomed(ScreenViewerState s, ScreenView view, ScreenRect drawn, ScreenSize stage)
    {
        if (view.Zoom < 1.5) return $"zoomed: the zoom is {view.Zoom:0.###}";
        // At least one dimension must exceed the stage by more than the same 0.75 slack that
        // Fitted allows.
        if (drawn.Width <= stage.Width + 0.75 && drawn.Height <= stage.Height + 0.75)
            return "zoomed: the picture is no bigger than the stage";
        if (!s.Bar.Fit) return "zoomed: the bar offers no Fit";
        return null;
    }

    /// <summary>take-over: the stage owns input, the bar offers giving control back.</summary>
    public static string? TakeOver(ScreenViewerState s)
    {
        if (!s.StageControl) return "take-over: the stage isn't in control";
        // Give must be offered, and Take must be absent (null), not just disabled.
        if (!s.Bar.Give || s.Bar.Take is not null) return "take-over: the bar doesn't offer giving control back";
        if (!s.Bar.Keyboard) return "take-over: no keyboard button";
        return null;
    }

    // ── the input proof, read off the bot's stand-in ────────────────────────

    public static int Inputs(JsonNode? record) =>
        record?["inputs"] is JsonArray a ? a.Count : 0;

    /// <summary>
    /// Skips the first mark entries before dropping any non-object entries, so mark counts
    /// positions the same way Inputs does. A missing or non-array "inputs" gives an empty list.
    /// </summary>
    static List<JsonObject> InputsAfter(JsonNode? record, int mark) =>
        record?["inputs"] is JsonArray a
            ? a.Skip(mark).OfType<JsonObject>().ToList()
            : [];

    /// <summary>
    /// Lowercase hex, so it matches the recorded "hex" strings character for character.
    /// </summary>
    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>One tap's pair, present and exact: press then release at (x, y) reached
    /// the stand-in, and every pointer message is RfbMessage's own PointerEvent.</summary>
    public static string? Tap(JsonNode? record, int mark, int x, int y)
    {
        var pointer = InputsAfter(record, mark)
            .Where(i => J.Str(i, "kind") == "pointer").ToList();
        // Takes the first press (mask 1) at exactly (x, y) among the pointer entries. Entries
        // recorded before the mark are never seen here.
        int press = pointer.FindIndex(i =>
            J.Int(i, "mask") == 1 && J.Int(i, "x") == x && J.Int(i, "y") == y);
        if (press < 0)
            return $"tap: no button-down at {x},{y} reached the stand-in ({string.Join(" ", pointer.Select(p => J.Str(p, "hex")))})";
        // The release (mask 0) at the same point counts only if it appears after that press.
        bool released = pointer.Skip(press + 1).Any(i =>
            J.Int(i, "mask") == 0 && J.Int(i, "x") == x && J.Int(i, "y") == y);
        if (!released) return $"tap: no button-up at {x},{y} after the press";
        // Every pointer entry after the mark, not just the tap's pair, is re-encoded by
        // RfbMessage.Pointer from its recorded mask, x and y (missing fields become 0). Each one
        // must equal its recorded hex.
        foreach (var p in pointer)
        {
            string want = Hex(RfbMessage.Pointer(
                (byte)(J.Int(p, "mask") ?? 0), (int)(J.Int(p, "x") ?? 0), (int)(J.Int(p, "y") ?? 0)));
            if (J.Str(p, "hex") != want)
                return $"tap: a pointer message isn't the Mac's PointerEvent ({J.Str(p, "hex")})";
        }
        return null;
    }

    /// <summary>A key (down then up) reached the stand-in, the key-down as the Mac's KeyEvent.</summary>
    public static string? Key(JsonNode? record, int mark, uint keysym)
    {
        var keys = InputsAfter(record, mark).Where(i => J.Str(i, "kind") == "key").ToList();
        // Finds the first key-down for this keysym; the release must appear later in the key
        // entries.
        int down = keys.FindIndex(i => J.Bool(i, "down") == true && J.Int(i, "keysym") == keysym);
        if (down < 0)
            return $"key: no key-down for {keysym:x} reached the stand-in ({string.Join(" ", keys.Select(k => J.Str(k, "hex")))})";
        bool released = keys.Skip(down + 1).Any(i => J.Bool(i, "down") == false && J.Int(i, "keysym") == keysym);
        if (!released) return $"key: no key-up for {keysym:x}";
        // Only the key-down's bytes are compared with RfbMessage.Key; the key-up is checked by its
        // fields alone.
        string want = Hex(RfbMessage.Key(keysym, true));
        if (J.Str(keys[down], "hex") != want)
            return "key: the key-down isn't the Mac's KeyEvent (" + J.Str(keys[down], "hex") + ")";
        return null;
    }

    /// <summary>The display lease was taken: acquire carries the bot's profile and a
    /// viewer id, `display.observe` was called, and the display socket was dialled.</summary>
    public static string? Lease(JsonNode? record)
    {
        var rpc = record?["rpc"] is JsonArray a
            ? a.OfType<JsonObject>().ToList()
            : [];
        // Uses the params of the last acquire call, so an earlier acquire with different params
        // does not count.
        var acquire = rpc.LastOrDefault(c => J.Str(c, "method") == "display.lease.acquire")
            ?["params"] as JsonObject;
        if (acquire is null) return "lease: no display.lease.acquire reached the stand-in";
        // Sorting with ordinal order makes the check ignore the order of the parameters. Any extra
        // or missing parameter fails the check.
        var keys = acquire.Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        if (!keys.SequenceEqual(new[] { "profile", "viewer_id" }))
            return "lease: acquire sent " + string.Join(", ", keys);
        if (J.Str(acquire, "profile") != Bot) return "lease: acquire named " + J.Str(acquire, "profile");
        // This counts any display.observe call whose params is a JSON object, wherever it appears
        // in the rpc list.
        if (rpc.Where(c => J.Str(c, "method") == "display.observe").Select(c => c["params"]).OfType<JsonObject>().ToList().Count == 0)
            return "lease: no display.observe before it";
        if (string.IsNullOrEmpty(J.Str(acquire, "viewer_id"))) return "lease: no viewer id";
        // A missing "sockets" field counts as zero.
        if ((J.Int(record, "sockets") ?? 0) < 1) return "lease: the display socket was never dialled";
        return null;
    }
}
