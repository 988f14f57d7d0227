/*
 * Hosts the app's screens in one Frame below a 32-pixel custom title bar, with an overlay layer
 * that shows one modal sheet at a time. At construction it restores the saved window frame, then
 * saves the frame on every move or resize through PersistWindowFrame, which skips writes whose
 * encoding has not changed. The glass backdrop is reapplied on the dispatcher whenever theme or
 * transparency changes. Closing and teardown go through the WindowShutdown in Lifetime, and most
 * handlers return early once AppShutdown.Stopping or Lifetime.IsClosing is set. StartAsync is
 * called after construction and Activate, and attaches the window to LaunchFlow.
 */
namespace IxdaZo;

using IxdaZo.Features.Gateways;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;
using IxdaZo.Services;
using Taltedex.Core.Artifacts;
using Taltedex.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using PointerRoutedEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Threading.Tasks;
using Windows.Graphics;

public sealed partial class MainWindow : Window
{
    /// <summary>The saved frame: x, y, width, height in screen units.</summary>
    public const string FramePrefKey = "HQMacMainWindowFrame";
    /// <summary>
    /// The default size is used when no frame is saved, under Automation, and when restoring fails.
    /// </summary>
    private const int DefaultWidth = 1180;
    private const int DefaultHeight = 800;
    /// <summary>
    /// The minimums are also a floor for saved frames: Decode receives them, and PersistWindowFrame
    /// refuses to store anything smaller.
    /// </summary>
    private const int MinWidth = 640;
    private const int MinHeight = 480;

    internal WindowShutdown Lifetime { get; } = new();
    /// <summary>
    /// Set in RestoreWindowFrame's finally block, so saving is allowed only after a restore has
    /// been attempted, even a failed one.
    /// </summary>
    private bool _keepsFrame;
    /// <summary>
    /// Guards the event subscriptions, because UnhookGlassBackdrop runs both from Closed and from
    /// DetachForQuit.
    /// </summary>
    private bool _backdropHooked;

    public MainWindow()
    {
        InitializeComponent();
        // The content is drawn under the caption area, and the TitleBar grid becomes the drag
        // region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "IxdaZo.ico"));
        // The minimum size applies only when the presenter is overlapped.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = MinWidth;
            presenter.PreferredMinimumHeight = MinHeight;
        }
        // The restore runs before the Changed handler is attached, so its own move and resize are
        // not written back.
        RestoreWindowFrame();
        HookGlassBackdrop();
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidPositionChange || e.DidSizeChange)
                PersistWindowFrame();
        };

        AppWindow.Closing += async (_, args) =>
        {
            // force skips only the IsClosing check, so the frame is still saved after closing has
            // begun.
            PersistWindowFrame(force: true);
            // Lifetime receives a callback that cancels this close, and Close so it can finish the
            // close itself.
            await Lifetime.OnClosingAsync(() => args.Cancel = true, Close);
        };
        Closed += (_, _) =>
        {
            UnhookGlassBackdrop();
            Lifetime.OnClosed(LaunchFlow.Closed);
        };
        Activated += (_, args) =>
        {
            if (AppShutdown.Stopping || Lifetime.IsClosing) return;
            // Deactivating the window closes any open tooltips.
            if (args.WindowActivationState == WindowActivationState.Deactivated)
                DismissToolTips();
        };
        RootGrid.GotFocus += (_, e) =>
        {
            if (AppShutdown.Stopping || Lifetime.IsClosing) return;
            // Focus moving to an element that has no tooltip of its own closes any tooltip left
            // open.
            if (e.OriginalSource is DependencyObject fe && ToolTipService.GetToolTip(fe) == null)
                DismissToolTips();
        };
    }

    /// <summary>
    /// Holds the last encoded frame restored or written; an identical encoding skips the preference
    /// write.
    /// </summary>
    private string? _lastSavedFrame;

    /// <summary>Put the window back where the user left it, size clamped to a visible display.</summary>
    private void RestoreWindowFrame()
    {
        try
        {
            // Under Automation the saved frame is ignored, and PersistWindowFrame also returns
            // early, so automation runs never read or write the preference.
            if (Automation.Enabled)
            {
                AppWindow.Resize(new SizeInt32(DefaultWidth, DefaultHeight));
                return;
            }
            // Decode returns null when no usable frame is stored, which leads to the default size.
            var saved = SettingsWindowLayout.Decode(IxdaZo.Features.Transcript.FilePreferences.Shared.Get(FramePrefKey), MinWidth, MinHeight);
            if (saved is { } frame)
            {
                DisplayArea display;
                // The display is picked from the saved rectangle, falling back to the primary
                // display on no match or on an exception.
                try { display = DisplayArea.GetFromRect(
                    new RectInt32((int)Math.Round(frame.X), (int)Math.Round(frame.Y), (int)Math.Round(frame.Width), (int)Math.Round(frame.Height)),
                    DisplayAreaFallback.Primary); }
                catch { display = DisplayArea.Primary; }
                var work = display.WorkArea;
                // Inside fits the saved frame into the chosen display's work area.
                var safe = FileWindowPlacement.Inside(frame, new WindowFrame(work.X, work.Y, work.Width, work.Height));
                // The floor is MinWidth unless the display is narrower. A safe width of 500 on a
                // work area 1920 wide gives max(640, 500) = 640. On a work area 600 wide it gives
                // max(min(640, 600), 500) = 600.
                int width = (int)Math.Round(Math.Max(Math.Min(MinWidth, work.Width), safe.Width));
                int height = (int)Math.Round(Math.Max(Math.Min(MinHeight, work.Height), safe.Height));
                int x = (int)Math.Round(safe.X);
                int y = (int)Math.Round(safe.Y);
                AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
                // Seeds the last saved value with the frame actually applied, so a later Changed
                // event that reports the same bounds writes nothing.
                _lastSavedFrame = SettingsWindowLayout.Encode(new WindowFrame(x, y, width, height));
                AppLog.Note("mac", $"main window: as left, {width}×{height} at {x},{y}");
            }
            else
            {
                AppWindow.Resize(new SizeInt32(DefaultWidth, DefaultHeight));
            }
        }
        catch (Exception e)
        {
            // Any failure logs only the exception type and falls back to the default size.
            AppLog.Note("mac", "main window: frame restore failed (" + e.GetType().Name + ")");
            AppWindow.Resize(new SizeInt32(DefaultWidth, DefaultHeight));
        }
        finally { _keepsFrame = true; }
    }

    /// <summary>Save position and size as they change, so a quit between changes still keeps them.
    /// Skips unless the window is in its restored state.</summary>
    private void PersistWindowFrame(bool force = false)
    {
        if (!_keepsFrame || Automation.Enabled || AppShutdown.Stopping || (!force && Lifetime.IsClosing)) return;
        // Maximized or minimized bounds are not saved, so the stored frame stays the last restored
        // one.
        if (AppWindow.Presenter is OverlappedPresenter { State: not OverlappedPresenterState.Restored }) return;
        var frame = new WindowFrame(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height);
        // Frames below the minimums are dropped rather than stored.
        if (frame.Width < MinWidth || frame.Height < MinHeight) return;
        var encoded = SettingsWindowLayout.Encode(frame);
        if (encoded == _lastSavedFrame) return;
        _lastSavedFrame = encoded;
        IxdaZo.Features.Transcript.FilePreferences.Shared.Set(FramePrefKey, encoded);
    }

    private void HookGlassBackdrop()
    {
        if (_backdropHooked) return;
        _backdropHooked = true;
        WindowTransparency.Changed += OnBackdropChanged;
        ThemeService.Changed += OnBackdropChanged;
        // The initial apply is skipped under Automation, where StartAsync paints a plain
        // background instead.
        if (!Automation.Enabled) GlassShell.ApplyWindowBackdrop(this, RootGrid);
    }

    private void UnhookGlassBackdrop()
    {
        if (!_backdropHooked) return;
        _backdropHooked = false;
        WindowTransparency.Changed -= OnBackdropChanged;
        ThemeService.Changed -= OnBackdropChanged;
    }

    private void OnBackdropChanged()
    {
        if (AppShutdown.Stopping || Lifetime.IsClosing) return;
        // The change may be raised off the UI thread, so the backdrop is applied on the window's
        // dispatcher. The state is checked again inside because shutdown can start before the
        // queued work runs.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (AppShutdown.Stopping || Lifetime.IsClosing) return;
            GlassShell.ApplyWindowBackdrop(this, RootGrid);
        });
    }

    public Task StartAsync()
    {
        // A window that is already closing does not start the launch flow.
        if (Lifetime.IsClosing) return Task.CompletedTask;
        LaunchFlow.AttachWindow(this);
        if (Automation.Enabled)
        {
            RootGrid.Background = Automation.ShotBackground();
            return Automation.RunAsync(this);
        }
        GlassShell.ApplyWindowBackdrop(this, RootGrid);
        WindowsUpdateService.StartBackgroundCheckIfAllowed();
        return LaunchFlow.StartAsync();
    }

    public void ShowShell()
    {
        DismissToolTips();
        // The back stack is cleared so back navigation cannot return to the sign-in or gateway
        // screens.
        Root.Navigate(typeof(ShellPage), null, new DrillInNavigationTransitionInfo());
        Root.BackStack.Clear();
    }

    public void ShowSignIn(string? message = null) => LaunchFlow.ShowSignIn(null, message);

    public bool SheetShown => SheetLayer.Visibility == Visibility.Visible;

    /// <summary>
    /// Only one sheet exists at a time; presenting again replaces the previous content.
    /// </summary>
    public void PresentSheet(FrameworkElement content)
    {
        SheetHost.Content = content;
        SheetLayer.Visibility = Visibility.Visible;
    }

    public void DismissSheet()
    {
        SheetHost.Content = null;
        SheetLayer.Visibility = Visibility.Collapsed;
    }

    public void BringToFront()
    {
        // A minimized window is restored first so that Activate brings it into view.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    public void ShowRoot(UIElement content)
    {
        DismissSheet();
        DismissToolTips();
        // The cached control survives navigation, so gateway screens keep
        // their hosted composer and never repeat the XAML mount.
        if (Root.Content is RootHostPage cachedHost && cachedHost.Content == content)
            return;
        // Detach the content from the previous host before the new page
        // takes it, since an element can only have one parent.
        if (Root.Content is RootHostPage previousHost) previousHost.Content = null;
        // The content is passed to RootHostPage as the navigation parameter.
        Root.Navigate(typeof(RootHostPage), content, new SuppressNavigationTransitionInfo());
        Root.BackStack.Clear();
    }

    /// <summary>WinUI keeps ToolTip popups as XAML roots. Close any open ones
    /// before the app plane changes, so a screen is never covered by a tooltip
    /// left open from a sidebar row or command button.</summary>
    internal void DismissToolTips()
    {
        // Does nothing during shutdown, before RootGrid loads, or while the frame has no XamlRoot.
        if (AppShutdown.Stopping || Lifetime.IsClosing || !RootGrid.IsLoaded) return;
        var root = Root.XamlRoot;
        if (root is null) return;
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
        {
            // Only open tooltips are closed; other popups are left alone.
            if (popup.Child is ToolTip { IsOpen: true } tip)
                tip.IsOpen = false;
        }
    }

    /// <summary>Remove retained XAML so native teardown is not chasing a
    /// half-collected WinRT root while the app quits.</summary>
    internal void DetachForQuit()
    {
        // The frame is saved first while the window still has its bounds. Then the backdrop events
        // are unhooked, so a theme change cannot reapply a backdrop that is about to be cleared.
        PersistWindowFrame(force: true);
        UnhookGlassBackdrop();
        SystemBackdrop = null;
        DismissSheet();
        if (Root.Content is RootHostPage host) host.Content = null;
        // Navigates to EmptyPane only when something other than EmptyPane is showing.
        if (Root.Content is not null and not EmptyPane)
        {
            Root.Navigate(typeof(EmptyPane), null, new SuppressNavigationTransitionInfo());
            Root.BackStack.Clear();
        }
    }

    /// <summary>Whether the screen hosted in the root page has loaded.</summary>
    internal bool RootScreenLoaded =>
        Root.Content is Features.Gateways.RootHostPage { Content: FrameworkElement root } && root.IsLoaded;
}
