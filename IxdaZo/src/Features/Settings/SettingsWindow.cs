using Taltedex.Core.Artifacts;
using Taltedex.Core.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Settings;

/// Settings in its own window: one at a time, placed where it was left, following the theme.
internal sealed class SettingsWindow : Window
{
    /// The window's caption strip height.
    internal const double CaptionHeight = 32;

    /// <summary>
    /// Shared by every instance, which keeps it to one window at a time.
    /// </summary>
    private static readonly SettingsWindowRegistry<SettingsWindow> Registry = new();

    private readonly Grid _root = new();
    private readonly Frame _frame = new();
    private bool _keeps;

    private SettingsWindow(string? argument)
    {
        Title = "Settings";
        ExtendsContentIntoTitleBar = true;

        Place();

        var caption = new Grid { Height = CaptionHeight, Background = new SolidColorBrush(Colors.Transparent) };

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The frame spans both rows so the page also draws under the caption strip.
        Grid.SetRowSpan(_frame, 2);
        _root.Children.Add(_frame);
        _root.Children.Add(caption);                       // On top, so dragging it drags the window.
        AutomationProperties.SetAutomationId(_root, "settings.window");

        AddKeys();
        Content = _root;
        SetTitleBar(caption);

        FollowTheme();
        ThemeService.Changed += FollowTheme;
        _frame.Navigate(typeof(SettingsPage), new SettingsPage.WindowRoute(argument));
        FollowSystemPalette();

        // Keep every move and resize.
        AppWindow.Changed += (_, e) => { if (e.DidPositionChange || e.DidSizeChange) Keep(); };

        Closed += (_, _) =>
        {
            // The theme event is static, so it would otherwise keep this window alive and keep
            // calling FollowTheme.
            ThemeService.Changed -= FollowTheme;
            Page?.Leaving();
            Registry.Closed(this);
            AppLog.Note("mac", "settings window: closed");
        };
        AppLog.Note("mac", "settings window: shown");
    }

    /// The one that's open, if there is one; how many.
    internal static SettingsWindow? Showing => Registry.Open;
    internal static int OpenCount => Registry.Count;

    /// The page that's showing — null while the frame hasn't settled yet.
    internal SettingsPage? Page => _frame.Content as SettingsPage;

    /// <summary>Opens the Settings window, or brings the open one to the front; false if it couldn't.</summary>
    public static bool Open(string? argument)
    {
        var plan = SettingsWindowPlan.Open(Navigator.Listening && App.Window is not null && AppState.Client is not null,
            Registry.Open is not null, argument);
        // Without a main window the settings stay in its frame: no window is made or focused.
        if (plan.Outcome == SettingsWindowOutcome.InMainWindow) return false;
        var result = Registry.Show(() => new SettingsWindow(argument));
        switch (result.Outcome)
        {
            case FileWindowOutcome.Opened:
                AppLog.Note("mac", "settings window: open");
                result.Window.Activate();
                return true;
            case FileWindowOutcome.BroughtForward:                  // Asked for twice, it's one Settings, not two.
                AppLog.Note("mac", "settings window: to the front");
                var window = result.Window;
                // Only the already-open window needs the section applied here. A new window gets
                // the argument through its constructor.
                if (plan.Show is { } section) window.Page?.ShowAsAsked(section, plan.BackToIndex);
                // Shows it even if it was hidden, and activates it.
                window.AppWindow.Show(true);
                window.Activate();
                return true;
            default:
                AppLog.Note("mac", "settings window: couldn't open");
                return false;
        }
    }

    public static void CloseOpen() => Registry.Open?.Close();

    /// Takes the main window's light/dark theme, and the skin's font when the desktop look is on.
    private void FollowTheme()
    {
        // The current theme stays as it is when the main window's content isn't a
        // FrameworkElement.
        if (App.Window?.Content is FrameworkElement main) _root.RequestedTheme = main.RequestedTheme;
        if (ThemeService.State.DesktopLook && ThemeService.State.Skin.SansFamily is { } family)
        {
            _frame.FontFamily = new FontFamily(family);
            return;
        }
        // Clears the font instead of setting one, so the frame inherits the default again.
        _frame.ClearValue(Control.FontFamilyProperty);
    }

    /// Re-applies the window's palette when the system's theme or contrast colours change.
    private void FollowSystemPalette()
    {
        var theme = ThemeSettings.CreateForWindowId(AppWindow.Id);
        var colours = new UISettings();
        var queue = DispatcherQueue;
        bool open = true;
        // These events can arrive off the UI thread, so the work is queued to this window's
        // dispatcher.
        TypedEventHandler<ThemeSettings, object> onTheme = (_, _) => queue.TryEnqueue(reapply);
        TypedEventHandler<UISettings, object> onColour = (_, _) => queue.TryEnqueue(reapply);
        theme.Changed += onTheme;
        colours.ColorValuesChanged += onColour;
        // Unhooks the system events on close so they stop reaching a closed window.
        Closed += (_, _) => { open = false; theme.Changed -= onTheme; colours.ColorValuesChanged -= onColour; };
        reapply();

        void reapply()
        {
            // A queued reapply can still run after the window has closed.
            if (!open) return;
            ThemeService.RefreshContrastBrushes();
            _root.Background = Automation.Enabled
                ? Automation.ShotBackground()
                : Kit.B("HQGroupedBrush");
            Page?.ApplyWindowPalette();
        }
    }

    /// Places the window where it was left, else by the main window; `_keeps` lets Keep save only once this has run.
    private void Place()
    {
        try
        {
            // Falls back to 1.0 when there is no main window. The minimum sizes below scale with
            // it: at 1.5, 693×462 becomes 1039×693 pixels, because the cast truncates.
            double scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            var wanted = SettingsWindowLayout.Decode(FilePreferences.Shared.Get("hqn.settings.windowFrame"), 320, 240);
            var owner = App.Window;
            var parent = owner is null ? (WindowFrame?)null
                : new WindowFrame(owner.AppWindow.Position.X, owner.AppWindow.Position.Y, owner.AppWindow.Size.Width, owner.AppWindow.Size.Height);

            // The work area of the screen it wants to be on: the one it was left on, or the main window's (or the primary).
            var display = owner is not null ? DisplayArea.GetFromWindowId(owner.AppWindow.Id, DisplayAreaFallback.Nearest) : DisplayArea.Primary;
            // A saved frame picks the screen it was left on, or the nearest one if that screen is
            // gone.
            if (wanted is { } w) display = DisplayArea.GetFromRect(new RectInt32((int)w.X, (int)w.Y, (int)w.Width, (int)w.Height), DisplayAreaFallback.Nearest);
            var work = display.WorkArea;
            var screen = new WindowFrame(work.X, work.Y, work.Width, work.Height);

            var frame = SettingsWindowLayout.Frame(wanted, parent, screen, scale);
            AppLog.Note("mac", $"settings window: {(wanted is null ? "" : "as left, ")}{(int)frame.Width}×{(int)frame.Height}");
            AppWindow.MoveAndResize(new RectInt32((int)frame.X, (int)frame.Y, (int)frame.Width, (int)frame.Height));
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.PreferredMinimumWidth = (int)(693 * scale);
                op.PreferredMinimumHeight = (int)(462 * scale);
            }
        }
        catch (Exception ex) { AppLog.Note("mac", $"settings window: placing failed ({ex.GetType().Name})"); }
        // Set even when placing threw, so later moves and resizes are still saved.
        _keeps = true;
    }

    private void Keep()
    {
        // A minimized window's position and size aren't where it comes back to, so they aren't
        // kept and the last normal frame stays saved.
        if (!_keeps || AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized }) return;
        var frame = new WindowFrame(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
        // An empty frame is never saved.
        if (!frame.IsEmpty) FilePreferences.Shared.Set("hqn.settings.windowFrame", SettingsWindowLayout.Encode(frame));
    }

    private void AddKeys()
    {
        void add(VirtualKey key, VirtualKeyModifiers mods, TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> handler)
        { var a = new KeyboardAccelerator { Key = key }; if (mods != VirtualKeyModifiers.None) a.Modifiers = mods; a.Invoked += handler; _root.KeyboardAccelerators.Add(a); }
        add(VirtualKey.Escape, VirtualKeyModifiers.None, (_, e) => OnKey(SettingsWindowKeyPress.Escape, e));
        add(VirtualKey.W, VirtualKeyModifiers.Control, (_, e) => OnKey(SettingsWindowKeyPress.CtrlW, e));
        // Ctrl with this key asks for Settings again, which only brings this window forward.
        add((VirtualKey)188, VirtualKeyModifiers.Control, (_, e) => OnKey(SettingsWindowKeyPress.CtrlComma, e));
        // Hidden, so the shortcuts aren't shown in tooltips.
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    private void OnKey(SettingsWindowKeyPress press, KeyboardAcceleratorInvokedEventArgs e)
    {
        var page = Page;
        // Whether a dialog is open over the window.
        var popup = _root.XamlRoot is { } root && VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Any(p => p.Child is ContentDialog);
        switch (SettingsWindowKeys.Route(press, popup, page?.Searching ?? false, page?.CanGoBack ?? false))
        {
            case SettingsWindowKeyAction.CloseWindow: e.Handled = true; AppLog.Note("keys", "close window (settings)"); Close(); break;
            case SettingsWindowKeyAction.ClearSearch: e.Handled = true; page!.ClearSearch(); break;
            case SettingsWindowKeyAction.GoBack: e.Handled = true; page!.Back(); break;
            case SettingsWindowKeyAction.BringForward: e.Handled = true; Open(null); break;
            // An ignored Escape stays unhandled so it passes on. Other ignored keys are swallowed
            // here.
            case SettingsWindowKeyAction.Nothing: e.Handled = press != SettingsWindowKeyPress.Escape; break;
            default: e.Handled = false; break;
        }
    }
}
