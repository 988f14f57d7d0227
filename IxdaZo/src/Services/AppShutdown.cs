/*
 * Builds one cleanup plan at type load and runs it when the app quits, reporting each step to the
 * log under "shutdown". Each step carries a stage tag, and the tags encode the ordering rules in
 * the comment below. Timers stop first, then the gateway connection closes, then media stops and
 * secondary windows close. After that the main window's web views close, toast registration is
 * dropped and the UI thread gets a short pause. Stopping turns true as soon as new work is
 * refused, while Started and Finished follow the plan itself.
 */
using System;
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
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

// End-of-life cleanup, as an ordered plan whose shape lives in Taltedex.Core.
//
// Ordering rules:
//   * every timer that touches a window or the socket stops before the socket closes, so nothing polls dead transport;
//   * the gateway socket closes before the WebView2s die, so a half-drawn reply lands nowhere rather than in a dying control;
//   * the app's other windows close before the main window's web views are closed.
internal static class AppShutdown
{
    /// <summary>
    /// This is set by the close gesture, possibly before the plan starts. It is volatile so that
    /// other threads reading Stopping see the write without a lock.
    /// </summary>
    private static volatile bool _stopRequested;

    // The plan is fixed once it is built.
    private static readonly Taltedex.Core.Shell.ShutdownPlan Plan = Build();

    /// <summary>True once the cleanup plan has started.</summary>
    internal static bool Started => Plan.Started;

    /// <summary>True once the close gesture has run, whether or not the plan has started.</summary>
    internal static bool Stopping => _stopRequested || Started;

    /// <summary>Accepts nothing new while the app leaves.</summary>
    internal static void StopNewWork() => _stopRequested = true;

    /// <summary>
    /// Whether the plan has run to its end (lets a test wait on the cleanup rather than sleep).
    /// </summary>
    internal static bool Finished { get; private set; }

    /// <summary>Runs the plan, then marks the cleanup finished.</summary>
    public static async Task RunAsync(string why)
    {
        await Plan.RunAsync(why, line => AppLog.Note("shutdown", line));
        // Set only after the plan's task completes; if the plan throws, Finished stays false.
        Finished = true;
    }

    /// <summary>
    /// Every call returns a fresh plan with the same steps in the same registration order; the
    /// static Plan field holds the one used at quit.
    /// </summary>
    internal static Taltedex.Core.Shell.ShutdownPlan Build()
    {
        var plan = new Taltedex.Core.Shell.ShutdownPlan();

        // An open chat first: its features' timers stop and its view model ends before anything else closes.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Timers, "open chat (its features' timers, its view model)", () => ChatPage.Current?.EndForQuitAsync() ?? Task.CompletedTask);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Timers, "shell, lists and row steps", ShellPage.StopForQuit);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Timers, "launch flow timers", LaunchFlow.StopTimersForQuit);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Timers, "gateway news timer", GatewaysFeature.StopNewsForQuit);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Timers, "jobs badge timer", JobsSidebarBadge.StopTimerForQuit);
        // This step also closes the browser and phone call windows and flushes the composer before
        // the client is disposed; see CloseGatewayForQuitAsync.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Gateway, "gateway socket", AppState.CloseGatewayForQuitAsync);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Media, "read aloud", () => ReadAloudFeature.Center.Stop());
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Media, "memo player", IxdaZo.Features.Voice.VoiceMemosFeature.StopForQuit);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Media, "completion cue player", CompletionCue.StopForQuit);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "settings window", SettingsWindow.CloseOpen);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "screen window", ScreenWindow.CloseOpen);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "browser window", BrowserWindow.CloseOpen);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "preview tab window", PreviewTabWindow.CloseOpen);
        // The phone call window was already told to close by the gateway socket step; this entry
        // reaches it again in the window stage.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "phone call window", PhoneCallsFeature.CloseForQuit);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "image viewer window", ArtifactImageWindow.CloseOpen);
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "chat photo viewer", MediaViewerWindow.CloseOpen);
        // The value returned by CloseAllForQuit is only written to the log.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Windows, "file and page windows", () => AppLog.Note("shutdown", $"file and page windows closed: {ArtifactFileWindow.CloseAllForQuit()}"));

        // The main window's web views close after the other windows, so no msedgewebview2.exe worker
        // outlives the app.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.WebViews, "main window's web views", CloseWebViews);

        // Likewise the unregister result is only logged, turned into text by the concatenation.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Notifications, "toast registration", () => AppLog.Note("shutdown", "toast registration: " + NotificationsFeature.UnregisterForQuit()));

        // A beat of the UI thread after the close callbacks - lets WinUI finish tearing down native-side.
        plan.Add(Taltedex.Core.Shell.ShutdownStage.Drain, "let the UI thread settle", () => Task.Delay(300));

        return plan;
    }

    // ===== web views =====================================================================================

    /// <summary>
    /// Closes every WebView2 in the main window - including ones hosted inside an open Popup, which is a
    /// separate visual root the window's own tree walk cannot reach.
    /// </summary>
    static void CloseWebViews()
    {
        // App.Window is read at call time; with no window or no content there is nothing to close
        // and nothing is logged.
        var window = App.Window;
        if (window?.Content is not { } root)
        {
            return;
        }

        // Progress rings are deactivated before the tree walk, in the main tree here and in each
        // popup below.
        UiTree.DeactivateProgressRings(root);

        var found = new List<WebView2>();
        Collect(root, found);

        // Without a XamlRoot the popup list is empty and only the window's own tree is searched.
        var openPopups = window.Content.XamlRoot is { } xamlRoot ? VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot) : [];
        foreach (var popup in openPopups)
        {
            if (popup.Child is { } child)
            {
                UiTree.DeactivateProgressRings(child);
                Collect(child, found);
            }
        }

        // CloseEach calls Close on every collected view, and its result is logged as the count of
        // web views closed.
        var closed = Taltedex.Core.Shell.ShutdownPlan.CloseEach(found, view => view.Close());
        AppLog.Note("shutdown", $"web views closed: {closed}");
    }

    // Visual children, not the logical tree.
    static void Collect(DependencyObject node, List<WebView2> found)
    {
        // A WebView2 is collected without walking into its children, so the walk stops at each web
        // view.
        if (node is WebView2 web)
        {
            found.Add(web);
            return;
        }

        // Recurses depth first through visual children, e.g. a Grid holding a Border holding a
        // WebView2 yields that view two levels down.
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            Collect(VisualTreeHelper.GetChild(node, i), found);
        }
    }
}
