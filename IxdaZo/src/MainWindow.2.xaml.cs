/*
 * Main window with two layers: a frame named Root that shows either ShellPage or a single element
 * wrapped in RootHostPage, and a sheet overlay drawn above it. Closing requests go through the
 * WindowShutdown in Lifetime. The closed event is passed on to LaunchFlow. Tooltip dismissal and
 * the activation and focus handlers do nothing once the app or the window is stopping. StartAsync
 * is called after construction; it attaches the window to LaunchFlow and then runs either
 * automation or the normal launch flow. DetachForQuit empties the hosted content and parks the
 * frame on EmptyPane.
 */
using Taltedex.Core.Settings;
using IxdaZo.Features.Gateways;
using IxdaZo.Pages;
using IxdaZo.Services;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.IO;
using System.Threading.Tasks;
using WinRT.Interop;

namespace IxdaZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// App's unhandled-exception handler and the guards in this class read IsClosing.
    /// </summary>
    internal WindowShutdown Lifetime { get; } = new();
    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "IxdaZo.ico"));
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1180, 800));
        // The 640×480 minimum is set only when the presenter is an OverlappedPresenter.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.PreferredMinimumWidth = 640;
            p.PreferredMinimumHeight = 480;
        }
        // Lifetime chooses the outcome: deny sets Cancel to keep the window open, and proceed
        // calls Close.
        AppWindow.Closing += async (_, args) => await Lifetime.OnClosingAsync(
            deny: () => args.Cancel = true, proceed: Close);
        Closed += (_, _) => Lifetime.OnClosed(LaunchFlow.Closed);
        Activated += (_, args) =>
        {
            if (AppShutdown.Stopping || Lifetime.IsClosing) return;
            // Losing activation closes any tooltips that are still open.
            if (args.WindowActivationState == WindowActivationState.Deactivated) DismissToolTips();
        };
        RootGrid.GotFocus += (_, e) =>
        {
            if (AppShutdown.Stopping || Lifetime.IsClosing) return;
            // Focus landing on an element with no tooltip of its own closes any tooltips that are
            // open.
            if (e.OriginalSource is DependencyObject d && ToolTipService.GetToolTip(d) is null) DismissToolTips();
        };
    }

    public Task StartAsync()
    {
        // A window that is already closing starts neither automation nor the launch flow.
        if (Lifetime.IsClosing) return Task.CompletedTask;
        LaunchFlow.AttachWindow(this);
        if (Automation.Enabled)
        {
            RootGrid.Background = Automation.ShotBackground();
            return Automation.RunAsync(this);
        }
        return LaunchFlow.StartAsync();
    }

    public void ShowShell()
    {
        DismissToolTips();
        Root.Navigate(typeof(ShellPage), null, new DrillInNavigationTransitionInfo());
        // Clearing the back stack leaves no earlier screen reachable through the frame's history.
        Root.BackStack.Clear();
    }

    public void ShowSignIn(string? message = null) => LaunchFlow.ShowSignIn(null, message);

    public void ShowRoot(UIElement content)
    {
        DismissSheet();
        DismissToolTips();
        // Re-showing the element that is already hosted returns early, without navigating again.
        if (Root.Content is RootHostPage current && current.Content == content) return;
        // The old host releases its element first, because a XAML element can have only one parent
        // and the element may be hosted again.
        if (Root.Content is RootHostPage stale) stale.Content = null;
        Root.Navigate(typeof(RootHostPage), content, new SuppressNavigationTransitionInfo());
        Root.BackStack.Clear();
    }

    internal void DismissToolTips()
    {
        // A close or quit re-enters mid-close while the tree is tearing down;
        // walking its popups then faults.
        if (AppShutdown.Stopping || Lifetime.IsClosing || !RootGrid.IsLoaded) return;
        // Without a XamlRoot there are no popups to walk.
        if (Root.XamlRoot is not { } root) return;
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
            if (popup.Child is ToolTip tip && tip.IsOpen) tip.IsOpen = false;
    }

    internal void DetachForQuit()
    {
        SystemBackdrop = null;
        DismissSheet();
        if (Root.Content is RootHostPage host) host.Content = null;
        // The frame moves to EmptyPane only if it holds a page that is not already EmptyPane.
        if (Root.Content is not null and not EmptyPane)
        {
            Root.Navigate(typeof(EmptyPane), null, new SuppressNavigationTransitionInfo());
            Root.BackStack.Clear();
        }
    }

    internal bool RootScreenLoaded =>
        Root.Content is RootHostPage { Content: FrameworkElement page } && page.IsLoaded;

    public bool SheetShown => SheetLayer.Visibility == Visibility.Visible;

    /// <summary>
    /// Any sheet already shown is replaced; SheetShown reads only the layer's visibility.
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
        // Only a minimized window is restored before activation.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p)
            p.Restore();
        Activate();
    }

}
