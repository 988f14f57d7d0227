/*
 * Each note first goes to any Noted subscribers, then is appended as one timestamped line to a log
 * file under AppPaths.Root. Each step has its own guard, so a failure in either never reaches the
 * caller. File writes are serialized by one lock, and the file is rotated once it grows past about
 * two megabytes.
 */
using System;
using System.IO;

namespace IxdaZo.Services;

/// <summary>
/// Small diagnostic trail. Keep log lines terse and ASCII - they land in a file on someone else's computer.
/// A subscribable trail, not a bare file sink: a test has to be able to read what was decided.
/// The event rides alongside the file - same text, same moment, one place.
/// </summary>
public static class AppLog
{
    public static event Action<string, string>? Noted;

    static readonly object Gate = new();
    static readonly string FilePath = Path.Combine(AppPaths.Root, "logs", "ixdazo.log");

    public static void Note(string area, string text)
    {
        try
        {
            Noted?.Invoke(area, text);
        }
        catch
        {
            // A broken watcher never silences the file.
        }

        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past 2,000,000 bytes the file is renamed to ixdazo.log.1, replacing any
                // earlier copy, so at most two files remain.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2_000_000)
                {
                    File.Move(FilePath, FilePath + ".1", overwrite: true);
                }

                File.AppendAllText(FilePath, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging never takes the app down.
        }
    }

    public static void Error(string area, Exception e) => Note(area, $"{e.GetType().Name}: {e.Message}");
}
