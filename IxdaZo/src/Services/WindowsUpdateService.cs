/*
 * Tracks the app's update lifecycle as shared static state that the interface reads after each
 * Changed event. A check runs once in the background after a delay, or on request, and overlapping
 * callers share one task through a lock; its result moves State to Available, UpToDate or Failed.
 * Installing takes the release found by the last check, downloads and stages it while mapping
 * progress to status text, writes and launches a PowerShell swap script, then queues shutdown on
 * the UI dispatcher.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using Taltedex.Core.Updates;
using IxdaZo.Features.Settings;
using Microsoft.UI.Dispatching;

namespace IxdaZo.Services;

public enum WindowsUpdateUiState
{
    Idle,
    Checking,
    Available,
    UpToDate,
    Downloading,
    Applying,
    Failed,
}

/// <summary>
/// App update orchestration — GitHub checks, download, verification, and swap handoff
/// (<see cref="WindowsAppUpdater"/>).
/// </summary>
public static class WindowsUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };
    /// <summary>
    /// Guards _backgroundStarted and _activeCheck only; the state properties are written outside
    /// it.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _backgroundStarted;
    private static Task<UpdateCheckResult>? _activeCheck;

    public static event Action? Changed;

    public static WindowsUpdateUiState State { get; private set; } = WindowsUpdateUiState.Idle;
    public static WindowsReleaseInfo? AvailableRelease { get; private set; }
    public static double Progress { get; private set; }
    public static string? StatusDetail { get; private set; }

    public static Version CurrentVersion => WindowsAppUpdater.ParseVersion(SettingsFeature.AppVersion);

    public static string InstallDirectory => AppContext.BaseDirectory;

    public static string UpdatesRoot => Path.Combine(AppPaths.Root, "updates");

    /// <summary>Never runs during UI automation smoke mode or shutdown.</summary>
    public static void StartBackgroundCheckIfAllowed()
    {
        if (Automation.Enabled || AppShutdown.Stopping) return;

        // The flag is set under the lock and never reset, so the background check starts at most
        // once per process even if callers race.
        lock (Gate)
        {
            if (_backgroundStarted) return;
            _backgroundStarted = true;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(6));
                // Both conditions are tested again because shutdown may have begun during the
                // six-second wait.
                if (AppShutdown.Stopping || Automation.Enabled)
                    return;
                await CheckAsync(silent: true);
            }
            catch (Exception ex) { AppLog.Error("update", ex); }
        });
    }

    public static Task<UpdateCheckResult> CheckAsync(bool silent = false)
    {
        lock (Gate)
        {
            // A check still in flight is returned as is, so a manual request during a background
            // check gets that task and its silent handling.
            if (_activeCheck is { IsCompleted: false })
                return _activeCheck;
            // RunCheckAsync runs up to its first await inside the lock, so a non-silent call
            // raises Changed while Gate is held.
            _activeCheck = RunCheckAsync(silent);
            return _activeCheck;
        }
    }

    private static async Task<UpdateCheckResult> RunCheckAsync(bool silent)
    {
        if (!silent && State is not (WindowsUpdateUiState.Downloading or WindowsUpdateUiState.Applying))
            SetState(WindowsUpdateUiState.Checking, AvailableRelease, 0d, "Checking GitHub Releases…");

        var current = CurrentVersion;
        var arch = RuntimeInformation.ProcessArchitecture;
        var result = await WindowsAppUpdater.CheckForUpdateAsync(Http, current, arch);

        // An install that is downloading or applying keeps its state and release.
        if (State is WindowsUpdateUiState.Downloading or WindowsUpdateUiState.Applying)
            return result;

        switch (result.Status)
        {
            case UpdateStatus.UpdateAvailable when result.Release is not null:
                AppLog.Note("update", $"update available: {result.Release.Tag} (current {current.ToString(3)})");
                // Storing the release here is what lets InstallAvailableAsync find it later.
                SetState(WindowsUpdateUiState.Available, result.Release, 0d,
                    $"Version {result.Release.Version.ToString(3)} is available.");
                break;

            case UpdateStatus.UpToDate:
                AppLog.Note("update", $"up to date on {current.ToString(3)}");
                // A silent up-to-date result leaves an existing Available state untouched;
                // otherwise the state becomes UpToDate and the stored release is cleared to null.
                if (!silent || State != WindowsUpdateUiState.Available)
                    SetState(WindowsUpdateUiState.UpToDate, null, 0d, $"You’re up to date ({current.ToString(3)}).");
                break;

            default:
                AppLog.Note("update", $"check failed: {result.ErrorMessage ?? "unknown error"}");
                // A silent failure is only logged, and the previous state and release stay as they
                // were.
                if (!silent)
                    SetState(WindowsUpdateUiState.Failed, AvailableRelease, 0d,
                        result.ErrorMessage ?? "Couldn’t check for updates.");
                break;
        }

        return result;
    }

    public static async Task<(bool Ok, string? Error)> InstallAvailableAsync()
    {
        // Taken once so the whole install works on one release even if a later check replaces
        // AvailableRelease.
        var release = AvailableRelease;
        if (release is null)
            return (false, "No update is currently available.");

        var installDir = InstallDirectory;
        // Tested before downloading so nothing is fetched for a folder that can't be replaced.
        if (!WindowsAppUpdater.IsDirectoryWritable(installDir))
        {
            SetState(WindowsUpdateUiState.Failed, release, 0d,
                "This install folder isn’t writable without administrator rights. Use Open Release Page to download it manually.");
            return (false, "This install folder isn’t writable without administrator rights. Use Open Release Page to download it manually.");
        }

        try
        {
            SetState(WindowsUpdateUiState.Downloading, release, 0d, $"Downloading {release.Version.ToString(3)}…");

            var progress = new Progress<double>(p =>
            {
                // For example, p = 0.5 shows "50%" with download text, p = 0.93 shows the checksum
                // text and p = 0.97 shows extracting; Progress itself stores p unclamped.
                var pct = (int)Math.Round(Math.Clamp(p, 0, 1) * 100);
                var detail = p < 0.91
                    ? $"Downloading {release.Version.ToString(3)}… {pct}%"
                    : p < 0.95
                        ? "Verifying SHA-256 checksum…"
                        : "Extracting update…";
                SetState(WindowsUpdateUiState.Downloading, release, p, detail);
            });

            var staged = await WindowsAppUpdater.DownloadAndStageAsync(Http, release, UpdatesRoot, progress);

            // Applying is set before the script starts, so the interface shows it while shutdown
            // proceeds.
            SetState(WindowsUpdateUiState.Applying, release, 1d, "Restarting to finish update…");

            var scriptPath = Path.Combine(staged.StagingDir, "apply-update.ps1");
            // The script gets this process's id, the staged content, the target folder, the
            // staging folder and the executable name, and it is written into the staging folder.
            var script = WindowsAppUpdater.BuildApplyScript(
                Environment.ProcessId,
                staged.ContentDir,
                installDir,
                staged.StagingDir,
                "IxdaZo.exe");
            await File.WriteAllTextAsync(scriptPath, script, Encoding.UTF8);

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = staged.StagingDir,
            };
            Process.Start(psi);

            AppLog.Note("update", $"launched updater script for {release.Tag}; shutting down");

            // Shutdown cleanup and exit run on the UI thread; the method reports success once the
            // script is launched and this work is queued.
            App.Window?.DispatcherQueue.TryEnqueue(async () =>
            {
                await AppShutdown.RunAsync("app update");
                Microsoft.UI.Xaml.Application.Current.Exit();
            });

            return (true, null);
        }
        catch (Exception ex)
        {
            AppLog.Error("update", ex);
            // InvalidDataException messages are shown as they are; any other error gets the
            // generic text.
            var message = ex is InvalidDataException
                ? ex.Message
                : "Update download failed. Try again or download from GitHub.";
            SetState(WindowsUpdateUiState.Failed, release, 0d, message);
            return (false, message);
        }
    }

    /// <summary>
    /// Every property is overwritten together, so callers pass AvailableRelease to keep it and null
    /// to clear it; Changed is raised on whichever thread calls.
    /// </summary>
    private static void SetState(WindowsUpdateUiState state, WindowsReleaseInfo? release, double progress, string? detail)
    {
        State = state;
        AvailableRelease = release;
        Progress = progress;
        StatusDetail = detail;
        Changed?.Invoke();
    }
}
