/*
 * Boots the application and keeps unexpected faults from ending it silently. The constructor logs
 * the assembly version, applies the startup theme and routes three exception sources into AppLog.
 * OnLaunched then registers features, starts MemoApp, and creates, activates and starts the window
 * kept in the static Window. If registration throws QuietWalkStopped, shutdown runs and the app
 * exits before any window is created.
 */
using Taltedex.Core.Notifications;
using Taltedex.Core.Shell;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Gateways;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using System;
using System.Threading.Tasks;

namespace IxdaZo;

public partial class App : Application
{
    public static MainWindow? Window { get; private set; }

    public App()
    {
        AppLog.Note("app", $"starting {typeof(App).Assembly.GetName().Version}");
        InitializeComponent();
        ThemeService.ApplyStartupTheme(this);
        // XAML faults outside a quit are logged with their stack trace; during a quit they are
        // logged through ShutdownPlan and left unhandled.
        UnhandledException += (_, e) =>
        {
            // A fault during a deliberate quit is the pump draining, not the app failing.
            if (AppShutdown.Started || Window?.Lifetime.IsClosing == true)
            {
                AppLog.Note("unhandled", "shutdown: " + ShutdownPlan.Threw(e.Exception));
                return;
            }
            AppLog.Note("unhandled", $"{e.Exception.GetType().Name}: {e.Message}\n{e.Exception.StackTrace}");
            // Marking the fault handled keeps the app running after it is logged.
            e.Handled = true;
        };
        // Domain-level and unobserved task faults are only logged here; neither handler changes
        // how the fault is treated.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Note("unhandled", $"domain{(e.IsTerminating ? " (terminating)" : "")}: {e.ExceptionObject}");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            AppLog.Note("unhandled", $"unobserved task: {e.Exception}");
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppLog.Note("app", "launched");
        try
        {
            FeatureRegistry.RegisterAll();
        }
        catch (QuietWalkStopped stop)
        {
            AppLog.Note("automation", "walk toasts: " + stop.StopLine);
            // Window is still null at this point, so the shutdown runs with no window to close.
            await AppShutdown.RunAsync("registration refused");
            Exit();
            return;
        }
        // MemoApp starts before the window exists.
        MemoApp.Start();
        Window = new MainWindow();
        Window.Activate();
        await Window.StartAsync();
    }
}
