/*
 * Hosts one viewer page and its controller in a top-level window, and keeps a static reference to
 * the newest window so the next scenario can close it. The constructor links the two sides: the
 * page's Loaded reports appearance, activation changes go to the controller, and the page's
 * dismiss request closes the window. Closed tears down in a fixed order: unsubscribe from theme
 * changes, report disappearance, close the controller, dispose the page, then clear the static
 * slot. The page copies the main window's theme now and again on every theme change.
 */
using Taltedex.Core.Browser;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using Windows.System;

namespace IxdaZo.Features.Browser;

/// <summary>Standalone visible-browser window for a capability run's viewer. One at a time —
/// a new browser scenario closes the open one (`CloseOpen`) rather than stacking windows.
/// Mirrors the shape of `Features.Logs.LogsWindow` (owner-singleton, theme-follows parent,
/// raise()-on-activate guard).</summary>
internal sealed class BrowserWindow : Window
{
    /// <summary>
    /// Newest constructed window. Closed clears it only while it still points at this instance, so
    /// an older window that closes late leaves a newer window's registration in place.
    /// </summary>
    private static BrowserWindow? _showing;
    /// <summary>
    /// Set first in Closed, so a dismiss request raised while the window is closing does not call
    /// Close a second time.
    /// </summary>
    private bool _closing;

    public static BrowserWindow? Showing => _showing;
    public BrowserViewerPage Page { get; }
    public BrowserViewerController Viewer { get; }

    /// <summary>Close the open browser window, if any — used when a new browser scenario starts
    /// (single-window invariant: never stack).</summary>
    public static void CloseOpen() => _showing?.Close();

    public BrowserWindow(BrowserViewerPage page, BrowserViewerController viewer)
    {
        Page = page;
        Viewer = viewer;
        _showing = this;
        Title = viewer.Title;
        Content = page;

        // Roomier than LogsWindow (1080x760) — two side-by-side columns want the width; the
        // activity panel can be dragged/collapsed down further by the user.
        try
        {
            // Sizes are logical units multiplied by the main window's rasterization scale, because
            // AppWindow.Resize takes physical pixels. At scale 1.5 the window opens at 1620x1140
            // with a minimum of 720x630. The scale is 1.0 when the main window or its XamlRoot is
            // absent.
            var scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            AppWindow.Resize(new Windows.Graphics.SizeInt32(
                (int)(1080 * scale), (int)(760 * scale)));
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
            {
                p.PreferredMinimumWidth = (int)(480 * scale);
                p.PreferredMinimumHeight = (int)(420 * scale);
            }
        }
        catch (Exception ex)
        {
            // A sizing failure is logged by exception type only, and construction goes on with the
            // default size.
            Services.AppLog.Note("browser", $"window sizing failed ({ex.GetType().Name})");
        }
        FollowTheme();
        Features.Settings.ThemeService.Changed += FollowTheme;

        page.OnDismiss = () => { if (!_closing) Close(); };

        page.KeyDown += OnPageKeyDown;

        page.Loaded += (_, _) => viewer.Appeared();

        Activated += (_, e) =>
        {
            // Activation is always forwarded. Deactivation is forwarded as false only while the
            // main window is visible and focus has left this process entirely, so switching to
            // another window of the app does not report the viewer as inactive.
            var active = e.WindowActivationState != WindowActivationState.Deactivated;
            if (active || (App.Window?.AppWindow.IsVisible == true && !AppIsForeground()))
                viewer.AppActiveChanged(active);
        };
        Closed += (_, _) =>
        {
            _closing = true;
            Features.Settings.ThemeService.Changed -= FollowTheme;
            viewer.Disappeared();
            viewer.Close(); // idempotent — run already going away if the close came from there
            page.Dispose();
            // A window closed after a newer one registered must not erase the newer one's slot.
            if (ReferenceEquals(_showing, this)) _showing = null;
            Services.AppLog.Note("browser", "window closed");
        };
        Services.AppLog.Note("browser", "window shown");
    }

    /// <summary>Window-level keystrokes that must not go to the agent — Escape cancels the run,
    /// Alt+Left/Right navigate (both documented in `HQ.BrowserNote`) — routed before they reach
    /// `AddressBox`/the address row's own KeyDown.</summary>
    private void OnPageKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                       .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        var alt = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu)
                      .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Only keys the page reports as handled are marked Handled. All other keys keep routing to
        // the focused element.
        if (Page.HandleWindowKey(e.Key, ctrl, alt))
            e.Handled = true;
    }

    private void FollowTheme()
    {
        if (App.Window?.Content is FrameworkElement hq) Page.RequestedTheme = hq.RequestedTheme;
    }

    // Same foreground guard LogsWindow/DetailsSheet use — a settled surface the user is typing
    // into elsewhere isn't the one to pause the browser viewer for.
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    private static bool AppIsForeground()
    {
        // The foreground window's owning process is compared with this process; pid stays 0 when
        // no window has focus, which counts as not foreground.
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        return pid == Environment.ProcessId;
    }
}
