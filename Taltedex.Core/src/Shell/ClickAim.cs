namespace Taltedex.Core.Shell;

/// <summary>The window under a click's point: its handle, its process, its owners and its style.</summary>
public sealed record AimTarget(long Window, int ProcessId, IReadOnlyList<long> Owners, uint Style);

/// <summary>Whose window a click would land on.</summary>
public enum AimVerdict
{
    /// <summary>The main window — the press proceeds.</summary>
    Main,

    /// <summary>One of our own popups: owned by the main window, or a floating popup without a caption bar — the press proceeds.</summary>
    OwnPopup,

    /// <summary>Another of this process's windows.</summary>
    OtherAppWindow,

    /// <summary>No window, or a window of another process.</summary>
    Foreign,
}

/// <summary>The judgment of where a click would land — no platform call, so it runs everywhere and is deterministic.</summary>
public static class ClickAim
{
    /// <summary>WS_POPUP.</summary>
    public const uint WsPopup = 0x80000000;

    /// <summary>
    /// WS_CAPTION is two style bits. A window with only one of them set has no full caption bar.
    /// </summary>
    public const uint WsCaption = 0x00C00000;

    /// <summary>The main window first; then other processes or no window; then this process's windows outside a popup; then popups owned by the main window or floating without a caption bar.</summary>
    public static AimVerdict Judge(AimTarget under, long main, int ourProcess, bool inPopup)
    {
        // The main window is checked first, so it is accepted whatever the popup state.
        if (under.Window == main) return AimVerdict.Main;
        // Handle 0 means nothing is under the point. Any other process is foreign even if it owns
        // a popup over ours.
        if (under.Window == 0 || under.ProcessId != ourProcess) return AimVerdict.Foreign;
        // Outside a popup, any window of ours other than the main one is refused.
        if (!inPopup) return AimVerdict.OtherAppWindow;
        // It is enough for the main window to appear anywhere in the owner chain.
        if (under.Owners.Contains(main)) return AimVerdict.OwnPopup;
        // A floating popup with no caption bar counts as our own.
        if ((under.Style & WsPopup) != 0 && (under.Style & WsCaption) != WsCaption) return AimVerdict.OwnPopup;
        // A captioned or non-popup window of ours is refused even while a popup is open.
        return AimVerdict.OtherAppWindow;
    }

    /// <summary>A click proceeds only against the main window or one of our own popups.</summary>
    public static bool Accepts(AimVerdict v) => v is AimVerdict.Main or AimVerdict.OwnPopup;

    /// <summary>The refusal for the report, or <c>null</c> for a verdict that isn't refused.</summary>
    public static string Refusal(AimVerdict v, string id, int x, int y, long window)
        => v switch
        {
            AimVerdict.OtherAppWindow => $"the click on {id} at ({x},{y}) would land on another of the app's windows (0x{window:x})",
            AimVerdict.Foreign => $"the click on {id} at ({x},{y}) would land on another window (0x{window:x})",
            _ => null,
        };
}
