using System;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace IxdaZo.Features.Screen;

/// <summary>
/// The window a screen viewer lives in; at most one is showing. Closing it leaves the screen
/// session and stops the screenshot feed; it follows the shared app theme.
/// </summary>
internal sealed class ScreenWindow : Window
{
    private static ScreenWindow? _showing;
    private bool _closing;

    /// <summary>The screen window currently shown, if any.</summary>
    public static ScreenWindow? Showing => _showing;

    /// <summary>Close the open screen window if there is one.</summary>
    public static void CloseOpen() => _showing?.Close();

    public ScreenViewerPage Page { get; }

    public ScreenWindow(ScreenViewerPage page)
    {
        Page = page;
        _showing = this;
        Title = page.Viewer.Title;
        Content = page;
        try
        {
            double scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            AppWindow.Resize(new SizeInt32((int)(1080 * scale), (int)(760 * scale)));
        }
        catch (Exception ex) { AppLog.Note("screen", "window sizing failed (" + ex.GetType().Name + ")"); }
        FollowTheme();
        ThemeService.Changed += FollowTheme;
        // A dismiss raised during teardown never closes the window a second time.
        page.OnDismiss = () => { if (!_closing) Close(); };
        page.Loaded += (_, _) => page.Viewer.Appeared();
        Activated += (_, e) =>
            page.Viewer.AppChanged(e.WindowActivationState != WindowActivationState.Deactivated, false);
        Closed += (_, _) =>
        {
            _closing = true;
            ThemeService.Changed -= FollowTheme;
            ScreenSetupSheet.CloseOpen();
            page.Viewer.Left();
            page.KeepAwake(false);
            page.Fallback?.Stop();
            if (_showing == this) _showing = null;
            AppLog.Note("screen", "window closed");
        };
    }

    private void FollowTheme()
    {
        if (App.Window?.Content is FrameworkElement root) Page.RequestedTheme = root.RequestedTheme;
    }
}
