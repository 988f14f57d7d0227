using System;
using Taltedex.Core.Browser;
using IxdaZo.Services;
using IxdaZo.Features.Settings;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;
using Windows.Graphics;
using System.Runtime.InteropServices;

namespace IxdaZo.Features.Browser;

/// <summary>
/// The full-size window for a viewer session. The most recently opened one is tracked as the
/// <b>showing</b> window. Closing the window ends the session and disposes its page. It follows
/// the shared app theme.
/// </summary>
internal sealed class BrowserWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Holds the most recently constructed window. A newer window replaces it here without closing
    /// the older one.
    /// </summary>
    private static BrowserWindow? _showing;
    private bool _closing;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    /// <summary>The viewer window currently shown, if any.</summary>
    public static BrowserWindow? Showing => _showing;

    /// <summary>Close the open viewer if there is one.</summary>
    public static void CloseOpen() => _showing?.Close();

    public BrowserViewerPage Page { get; }
    public BrowserViewerController Viewer { get; }

    public BrowserWindow(BrowserViewerPage page, BrowserViewerController viewer)
    {
        Page = page;
        Viewer = viewer;
        _showing = this;

        Title = viewer.Title;
        Content = page;

        // Size it as its own window.
        try
        {
            // The new window has no XamlRoot yet, so the main window's scale is used, and Resize
            // takes physical pixels. At scale 1.5 the window becomes 1620 by 1140.
            double scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            AppWindow.Resize(new SizeInt32((int)(1080 * scale), (int)(760 * scale)));
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.PreferredMinimumWidth = (int)(480 * scale);
                presenter.PreferredMinimumHeight = (int)(420 * scale);
            }
        }
        catch (Exception ex) { AppLog.Note("browser", "window sizing failed (" + ex.GetType().Name + ")"); }

        // Follow the single app theme.
        FollowTheme();
        ThemeService.Changed += FollowTheme;

        // Closed sets _closing before disposing the page. A dismiss raised during teardown
        // therefore never calls Close a second time.
        page.OnDismiss = () => { if (!_closing) Close(); };
        page.KeyDown += OnPageKeyDown;

        page.Loaded += (_, _) => viewer.Appeared();
        // Report activation; report deactivation only while the main window is visible and the app is not in front.
        Activated += (_, e) =>
        {
            bool active = e.WindowActivationState != WindowActivationState.Deactivated;
            // && binds before ||. Activation is always reported. Deactivation is reported only
            // when the main window is visible and another process owns the foreground.
            if (active || (App.Window?.AppWindow.IsVisible == true) && !AppIsForeground())
                viewer.AppActiveChanged(active);
        };

        Closed += (_, _) =>
        {
            _closing = true;
            ThemeService.Changed -= FollowTheme;
            viewer.Disappeared();
            viewer.Close();
            page.Dispose();
            // Clear the slot only if no newer window has taken it since this one opened.
            if (_showing == this) _showing = null;
            AppLog.Note("browser", "window closed");
        };

        AppLog.Note("browser", "window shown");
    }

    private void OnPageKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Modifier state is read from the thread's keyboard at the moment the key event arrives.
        bool ctrl  = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        bool alt = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);
        if (Page.HandleWindowKey(e.Key, ctrl, alt)) e.Handled = true;
    }

    private void FollowTheme()
    {
        Microsoft.UI.Xaml.FrameworkElement? root = App.Window?.Content as Microsoft.UI.Xaml.FrameworkElement;
        if (root != null) Page.RequestedTheme = root.RequestedTheme;
    }

    private static bool AppIsForeground()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        // The app counts as foreground when the foreground window belongs to this process.
        return pid == (uint)Environment.ProcessId;
    }
}
