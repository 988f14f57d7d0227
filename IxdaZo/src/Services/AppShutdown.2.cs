using System.Collections.Generic;
using System.Threading.Tasks;

using IxdaZo.Features.Artifacts;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Browser;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Gateways;
using IxdaZo.Features.Jobs;
using IxdaZo.Features.Notifications;
using IxdaZo.Features.PhoneCalls;
using IxdaZo.Features.Screen;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Voice;
using IxdaZo.Pages;

using Taltedex.Core.Shell;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace IxdaZo.Services;

/// <summary>The app's shutdown plan: the ordered teardown of all the app's own live
/// resources, run once when the process ends, with the main window's WebView2s closed
/// near the end.</summary>
internal static class AppShutdown
{
    /// <summary>The one plan, built once: every feature's own shutdown node first, then the
    /// connection, playback, the off-window panes, the main window's WebView2s, the toast
    /// registration, and a last short pause for the UI thread.</summary>
    static readonly Taltedex.Core.Shell.ShutdownPlan Plan = Build();

    /// <summary>Whether a stop has been asked for. Read where a feature checks before it
    /// starts new work.</summary>
    static volatile bool _stopRequested;

    /// <summary>Whether the stop procedure has started.</summary>
    internal static bool Started => Plan.Started;

    /// <summary>Whether the app is on its way out: a stop has been asked for, or is under way.</summary>
    internal static bool Stopping => _stopRequested || Started;

    /// <summary>Remembers the stop has been asked for, before the procedure's own first step.</summary>
    internal static void StopNewWork() => _stopRequested = true;

    /// <summary>Whether the stop procedure has run to its end.</summary>
    internal static bool Finished { get; private set; }

    /// <summary>Runs the plan, logging each line it reports, and marks the stop finished.</summary>
    public static async System.Threading.Tasks.Task RunAsync(string why)
    {
        // Finished is set only when the plan returns normally; if RunAsync throws, it stays false.
        await Plan.RunAsync(why, line => AppLog.Note("shutdown", line));
        Finished = true;
    }

    /// <summary>Builds the one plan: the head (every feature's own shutdown node: the chat
    /// view's own end first, then the shell and the lists, the timers; the gateway's news
    /// timer in its own step), the connection middle, and the later stages.</summary>
    internal static Taltedex.Core.Shell.ShutdownPlan Build()
    {
        // The stage given to each step, not the order of these calls, places it in the run; the
        // stages run in the order the file lists them.
        var plan = new Taltedex.Core.Shell.ShutdownPlan();

        // Head: every feature's own shutdown node. The chat view's own end: its features'
        // timers and its view model, ahead of the shell and the chat list. The action
        // re-reads the singleton at run time and does nothing when no chat view is open.
        plan.Add(ShutdownStage.Head, "open chat (its features' timers, its view model)",
                 () => ChatPage.Current?.EndForQuitAsync() ?? Task.CompletedTask);
        plan.Add(ShutdownStage.Head, "shell, lists and row steps", ShellPage.StopForQuit);
        plan.Add(ShutdownStage.Head, "launch flow timers", LaunchFlow.StopTimersForQuit);
        plan.Add(ShutdownStage.Head, "gateway news timer", GatewaysFeature.StopNewsForQuit);
        plan.Add(ShutdownStage.Head, "jobs badge timer", JobsSidebarBadge.StopTimerForQuit);

        // Middle: the connection.
        plan.Add(ShutdownStage.Middle, "gateway socket", AppState.CloseGatewayForQuitAsync);

        // Playback: the ones that end playback or recordings.
        plan.Add(ShutdownStage.Playback, "read aloud", () => ReadAloudFeature.Center.Stop());
        plan.Add(ShutdownStage.Playback, "memo player", MemoApp.StopForQuit);
        plan.Add(ShutdownStage.Playback, "completion cue player", CompletionCue.StopForQuit);

        // The off-window panes.
        plan.Add(ShutdownStage.Windows, "settings window", SettingsWindow.CloseOpen);
        plan.Add(ShutdownStage.Windows, "screen window", ScreenWindow.CloseOpen);
        plan.Add(ShutdownStage.Windows, "image viewer window", ArtifactImageWindow.CloseOpen);
        plan.Add(ShutdownStage.Windows, "chat photo viewer", MediaViewerWindow.CloseOpen);
        // The log line records whatever CloseAllForQuit reports, so a quit leaves a trace of how
        // many windows it closed.
        plan.Add(ShutdownStage.Windows, "file and page windows",
                 () => AppLog.Note("shutdown", $"file and page windows closed: {ArtifactFileWindow.CloseAllForQuit()}"));

        // The main window's WebView2s, synchronous, while the window and dispatcher
        // are still running.
        plan.Add(ShutdownStage.WebViews, "main window's web views", CloseWebViews);

        // Registration's own cleanup, so an exit moments after a send doesn't leave a
        // toast showing past the app.
        plan.Add(ShutdownStage.Toasts, "toast registration",
                 () => AppLog.Note("shutdown", "toast registration: " + NotificationsFeature.UnregisterForQuit()));

        // A last short pause so the UI thread settles.
        plan.Add(ShutdownStage.Settle, "let the UI thread settle", () => Task.Delay(300));

        return plan;
    }

    /// <summary>Closes every live WebView2 reachable from the main window's visual root and
    /// from its open popups: the main view, an open components page, and anything else a
    /// future feature puts there.</summary>
    static void CloseWebViews()
    {
        // With no window or no content there is nothing to walk, and the step does nothing.
        var root = App.Window?.Content;
        if (root is null) return;
        var found = new List<WebView2>();
        Collect(root, found);
        // Open popups' content isn't part of the window's own visual tree; walk it too.
        var popupRoot = App.Window!.Content.XamlRoot;
        if (popupRoot is not null)
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(popupRoot))
                if (popup.Child is { } child) Collect(child, found);
        // The count is logged so the log shows how many views were found and closed.
        int closed = Taltedex.Core.Shell.ShutdownPlan.CloseEach(found, view => view.Close());
        AppLog.Note("shutdown", $"web views closed: {closed}");
    }

    /// <summary>Depth-first walk through VisualTreeHelper's children, collecting each
    /// WebView2 without descending into it.</summary>
    static void Collect(DependencyObject node, List<WebView2> found)
    {
        // The walk stops at a WebView2, so its inner parts are never searched and each view is
        // added once.
        if (node is WebView2 view) { found.Add(view); return; }

        // The child count is read once per node, before its children are walked.
        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
            Collect(VisualTreeHelper.GetChild(node, i), found);
    }
}
