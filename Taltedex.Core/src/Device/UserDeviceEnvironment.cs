/*
 * Builds an immutable snapshot of the current machine by reading the platform, processor
 * architecture, user folders and a POSIX shell location. Detect gathers each value and calls
 * DetectPosixShell, which is also public on its own. Both methods take a file-existence check as a
 * delegate, so shell detection can run against a fake file system.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Taltedex.Core.Device;

public sealed record UserDeviceEnvironment(
    string Os,
    string OsVersion,
    string Arch,
    string Hostname,
    string Username,
    string Home,
    string Shell,
    bool ShellAvailable,
    string Cwd,
    string TempDir,
    bool ComputerUse,
    string AppVersion)
{
    /// <summary>
    /// If no delegate is passed, File.Exists is used and shell detection checks the real disk.
    /// </summary>
    public static UserDeviceEnvironment Detect(string appVersion = "1.0.0", Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;

        // Any platform other than Windows or macOS is reported as "linux".
        var osName = OperatingSystem.IsWindows()
            ? "windows"
            : OperatingSystem.IsMacOS()
                ? "macos"
                : "linux";

        // Architectures not listed here fall back to their enum name in lowercase, for example
        // Architecture.Arm becomes "arm".
        var archSuffix = RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        };

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // When the profile folder cannot be resolved, the current directory is used so Home is not
        // left blank.
        if (string.IsNullOrEmpty(home))
        {
            home = Environment.CurrentDirectory;
        }

        var (shell, shellAvailable) = DetectPosixShell(osName, fileExists);

        // Cwd is set to the home folder rather than the process's current directory, and
        // ComputerUse is always false here.
        return new UserDeviceEnvironment(
            Os: osName,
            OsVersion: Environment.OSVersion.VersionString,
            Arch: archSuffix,
            Hostname: Environment.MachineName,
            Username: Environment.UserName,
            Home: home,
            Shell: shell,
            ShellAvailable: shellAvailable,
            Cwd: home,
            TempDir: Path.GetTempPath(),
            ComputerUse: false,
            AppVersion: appVersion);
    }

    /// <summary>
    /// Returns the first candidate that the delegate reports as existing. If none exists, it
    /// returns an empty path and false, so list order sets preference.
    /// </summary>
    public static (string Shell, bool Available) DetectPosixShell(string os, Func<string, bool> exists)
    {
        // Only the exact lowercase "windows" from Detect selects the Git Bash list. Any other
        // value takes the POSIX list.
        if (os == "windows")
        {
            // Common Git Bash install locations on Windows. Fall back to empty
            // only if none exist.
            var candidates = new[]
            {
                string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                    ? ""
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Git",
                        "bin",
                        "bash.exe"),
                string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                    ? ""
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Git",
                        "usr",
                        "bin",
                        "bash.exe"),
                string.IsNullOrEmpty(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                    ? ""
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Programs",
                        "Git",
                        "bin",
                        "bash.exe"),
                @"C:\Program Files\Git\bin\bash.exe",
                @"C:\Program Files\Git\usr\bin\bash.exe",
            };

            // The fixed C:\ paths come last, to cover a failed ProgramFiles lookup. Repeats only
            // cost one extra check.
            foreach (var candidate in candidates)
            {
                // Entries left empty by an unresolved special folder are skipped without calling
                // the delegate.
                if (!string.IsNullOrEmpty(candidate) && exists(candidate))
                {
                    return (candidate, true);
                }
            }
            return (string.Empty, false);
        }

        // Bash is preferred, so a system with only /bin/sh yields ("/bin/sh", true).
        var posixCandidates = new[] { "/bin/bash", "/usr/bin/bash", "/bin/sh" };
        foreach (var candidate in posixCandidates)
        {
            if (exists(candidate))
            {
                return (candidate, true);
            }
        }
        return (string.Empty, false);
    }
}
