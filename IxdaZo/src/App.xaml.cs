/*
 * Starts the app and keeps crashes logged. The constructor logs the assembly version, applies the
 * startup theme and installs three exception loggers. Only the XAML handler can keep the app
 * alive, and only outside shutdown. OnLaunched registers features first. If registration throws
 * QuietWalkStopped, it runs the app shutdown and exits without creating a window. Otherwise it
 * creates the main window, stores it in Window, activates it, starts the hourly renewal of the saved
 * accounts' tokens and awaits its StartAsync.
 */
namespace IxdaZo;

using IxdaZo.Features.Gateways;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Shell;
using Microsoft.Windows.AppLifecycle;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System;
using System.Threading.Tasks;

/// <summary>Provides application-specific behavior to supplement the default Application class.</summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnLaunched creates the window, so before that the handler's closing check is
    /// false.
    /// </summary>
    public static MainWindow? Window { get; private set; }

    public App()
    {
        AppLog.Note("app", $"starting {typeof(App).Assembly.GetName().Version}");
        InitializeComponent();
        ThemeService.ApplyStartupTheme(this);
        UnhandledException += (_, e) =>
        {
            // During shutdown the exception is only logged through ShutdownPlan.Threw and Handled
            // stays false.
            if (AppShutdown.Started || (Window?.Lifetime.IsClosing ?? false))
            {
                AppLog.Note("unhandled", $"shutdown: {ShutdownPlan.Threw(e.Exception)}");
                return;
            }
            AppLog.Note("unhandled", $"{e.Exception?.GetType().Name ?? "Unknown"}: {e.Message}\n{e.Exception?.StackTrace}");
            // Outside shutdown, marking the exception handled after logging keeps the app running.
            e.Handled = true;
        };
        // The domain and unobserved-task hooks only log; they cannot stop termination.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Note("unhandled", $"domain{(e.IsTerminating ? " (terminating)" : "")}: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
            AppLog.Note("unhandled", $"unobserved task: {e.Exception}");
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppLog.Note("app", "launched");
        try
        {
            FeatureRegistry.RegisterAll();
        }
        catch (Taltedex.Core.Notifications.QuietWalkStopped stopped)
        {
            AppLog.Note("automation", "walk toasts: " + stopped.StopLine);
            // The window is never created on this path, so Window stays null.
            await AppShutdown.RunAsync("registration refused");
            Exit();
            return;
        }
        Features.Voice.VoiceMemosFeature.EnsureStarted();
        Window = new MainWindow();
        Window.Activate();
        _ = KeepSignInsFreshAsync();
        await Window.StartAsync();
    }

    /// <summary>The saved Quavavan accounts, current or parked, renew their tokens once they are due.</summary>
    static async Task KeepSignInsFreshAsync()
    {
        using var timer = new System.Threading.PeriodicTimer(TimeSpan.FromHours(1));
        do await Taltedex.Core.Auth.QuavavanSessionKeepAlive.RefreshDueAsync(AppState.Store);
        while (await timer.WaitForNextTickAsync());
    }
}
