using System.Globalization;
using Taltedex.Core.Artifacts;

namespace Taltedex.Core.Settings;

/// <summary>Sizing and placement for the standalone settings window, and
/// the text form its frame is kept in.</summary>
public static class SettingsWindowLayout
{
    public const string Title = "Settings";

    /// <summary>The designed size at a scale of one.</summary>
    public const double Width = 860;
    public const double Height = 640;

    public const double MinimumWidth = 693;
    public const double MinimumHeight = 462;

    public const string FrameKey = "hqn.settings.windowFrame";

    /// <summary>The kept frame if there is one; otherwise offset from the main
    /// window, or centred in the visible area, or at the origin. The result is
    /// then kept inside the visible area.</summary>
    public static WindowFrame Frame(WindowFrame? kept, WindowFrame? main, WindowFrame? visible, double scale = 1d)
    {
        // The designed size grows with scale, so a scale of 1.5 gives 1290 by 960. A kept frame is
        // used as stored and is not rescaled.
        var width = Width * scale;
        var height = Height * scale;
        // An empty visible area is not used for centring.
        WindowFrame? available = visible is { IsEmpty: false } v ? v : null;
        // The offset from the main window is 60 by 40 at scale one and grows with scale. When
        // centring at scale one in a visible area of 0,0,1920,1080, the frame lands at 530,220.
        var frame = kept
            ?? (main is { } m ? new WindowFrame(m.X + 60 * scale, m.Y + 40 * scale, width, height)
                : available is { } a
                    ? new WindowFrame(Math.Round(a.X + a.Width / 2 - width / 2), Math.Round(a.Y + a.Height / 2 - height / 2), width, height)
                    : new WindowFrame(0, 0, width, height));
        // Every branch, including the kept frame, passes through this clamp.
        return FileWindowPlacement.Inside(frame, visible);
    }

    /// <summary>
    /// Each value is rounded to a whole number, halves away from zero, and written with invariant
    /// digits, so no decimal separator clashes with the commas. For example, 10.5,-3.5,860,640
    /// becomes "11,-4,860,640".
    /// </summary>
    public static string Encode(WindowFrame f) => string.Join(",",
        new[] { f.X, f.Y, f.Width, f.Height }.Select(n =>
            ((long)Math.Round(n, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Returns null for null text, for anything other than four comma-separated numbers, or for a
    /// width or height under the minimums. X and Y are not checked and may be negative.
    /// </summary>
    public static WindowFrame? Decode(string? text, double minimumWidth = 320, double minimumHeight = 240)
    {
        var parts = text?.Split(',');
        if (parts is not { Length: 4 }) return null;
        var numbers = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i])) return null;
        if (numbers[2] < minimumWidth || numbers[3] < minimumHeight) return null;
        return new WindowFrame(numbers[0], numbers[1], numbers[2], numbers[3]);
    }
}

/// <summary>One settings window at most, kept under its own key.</summary>
public sealed class SettingsWindowRegistry<T> where T : class
{
    /// <summary>
    /// The one fixed key keeps this to a single settings window.
    /// </summary>
    private const string Key = "settings";
    private readonly FileWindowRegistry<T> _one = new();
    public T? Open => _one.Find(Key);
    public int Count => _one.Count;
    public FileWindowResult<T> Show(Func<T> make) => _one.OpenPage(Key, SettingsWindowLayout.Title, _ => make());
    public void Closed(T window) => _one.Closed(window);
}

// SettingsWindowOutcome stands in SettingsWindow.cs (same members); the repeat that stood here is left out (SettingsWindowLayout.2.cs).

/// <summary>
/// Show carries the requested target unchanged. BackToIndex is true only when an already open
/// window is brought forward with a target.
/// </summary>
public sealed record SettingsWindowStep(SettingsWindowOutcome Outcome, string? Show, bool BackToIndex);

/// <summary>What it should do when it is asked to open.</summary>
public static class SettingsWindowPlan
{
    /// <summary>With no window of its own the settings live where they always
    /// did; otherwise it comes forward, to wherever it was, or to a search
    /// result being asked for afresh rather than to the whole district.</summary>
    public static SettingsWindowStep Open(bool hasMainWindow, bool isOpen, string? argument)
    {
        if (!hasMainWindow) return new(SettingsWindowOutcome.InMainWindow, argument, BackToIndex: false);
        // When asked again while open, the window returns to the index only if a target is named,
        // so that target shows afresh. With no target it stays where it was.
        if (isOpen) return new(SettingsWindowOutcome.BroughtForward, argument, BackToIndex: argument is not null);
        return new(SettingsWindowOutcome.Opened, argument, BackToIndex: false);
    }

    /// <summary>The district a reopened window returns to: the one the user
    /// last visited, otherwise the default district.</summary>
    public static SettingsCategory OpeningCategory(string? last) =>
        SettingsCategories.Parse(last).GetValueOrDefault();
}

// SettingsWindowKeyPress and SettingsWindowKeyAction stand in SettingsWindow.cs (GoBack, the name the app
// handles, for the Back that stood here); the second copies that stood here are left out (SettingsWindowLayout.2.cs).

public static class SettingsWindowKeys
{
    /// <summary>Ctrl+W closes the window at once, Escape backs out one step
    /// at a time: out of whatever is over the window, then out of a search,
    /// then back to the index, then out of the window.</summary>
    public static SettingsWindowKeyAction Route(SettingsWindowKeyPress press,
        bool somethingOver, bool searching, bool canGoBack) => press switch
        {
            SettingsWindowKeyPress.Escape when somethingOver => SettingsWindowKeyAction.LeaveToWhatIsOver,
            SettingsWindowKeyPress.Escape when searching => SettingsWindowKeyAction.ClearSearch,
            SettingsWindowKeyPress.Escape => canGoBack ? SettingsWindowKeyAction.GoBack : SettingsWindowKeyAction.CloseWindow,
            _ when somethingOver => SettingsWindowKeyAction.Nothing,
            SettingsWindowKeyPress.CtrlW => SettingsWindowKeyAction.CloseWindow,
            _ => SettingsWindowKeyAction.BringForward,
        };
}

/// <summary>The districts of the settings window, and the key under which
/// the last one visited is kept.</summary>
public static class SettingsCategories
{
    /// <summary>
    /// Holds the Key() form of a district, such as "appearance".
    /// </summary>
    public const string LastCategoryKey = "hqn.settings.lastCategory";

    /// <summary>
    /// Parse looks only in this array, so a district left out of it is never restored.
    /// </summary>
    public static readonly SettingsCategory[] All =
    [
        SettingsCategory.General, SettingsCategory.Appearance, SettingsCategory.Chat,
        SettingsCategory.Sounds, SettingsCategory.Gateway, SettingsCategory.Account, SettingsCategory.Tools,
        SettingsCategory.About,
    ];

    /// <summary>The heading shown for a district.</summary>
    public static string Title(this SettingsCategory c) => c switch
    {
        SettingsCategory.General => "General",
        SettingsCategory.Appearance => "Appearance",
        SettingsCategory.Chat => "Chat",
        SettingsCategory.Sounds => "Sounds",
        SettingsCategory.Gateway => "Taltedex",
        SettingsCategory.Account => "Accounts",
        SettingsCategory.Tools => "Tools",
        _ => "About",
    };

    /// <summary>
    /// This is the lowercased enum name. Renaming a member changes its stored key, and a previously
    /// stored value then stops parsing.
    /// </summary>
    public static string Key(this SettingsCategory c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// The match is exact and case-sensitive. A null or unknown key gives null, which
    /// OpeningCategory turns into the enum's zero value. The cast to nullable makes a miss yield
    /// null rather than a member.
    /// </summary>
    public static SettingsCategory? Parse(string? key) =>
        All.Cast<SettingsCategory?>().FirstOrDefault(c => c!.Value.Key() == key);
}
