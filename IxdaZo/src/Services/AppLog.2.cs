using System.IO;

namespace IxdaZo.Services;

/// <summary>Tiny append log for key timings, so "how long did that take" is
/// answered from a file rather than guessed. Rotates at 2 MB so it can stay on.</summary>
public static class AppLog
{
    static readonly object Gate = new();
    static readonly string FilePath = Path.Combine(AppPaths.Root, "logs", "ixdazo.log");

    /// <summary>Every line that goes to the file also goes here, so it can be
    /// echoed elsewhere.</summary>
    public static event Action<string, string>? Noted;

    public static void Note(string area, string text)
    {
        // The echo runs first, and its handlers' exceptions are swallowed so the file write still
        // happens.
        try { Noted?.Invoke(area, text); } catch (Exception) { /* an echo never blocks the file */ }
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past 2,000,000 bytes the log moves to ".1", overwriting the older copy, so at
                // most two files exist. The size check comes before the append, so a file can pass
                // the limit by one line.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2_000_000)
                    File.Move(FilePath, FilePath + ".1", true);
                File.AppendAllText(FilePath,
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {text}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only the exception's type name and message are written, with no stack trace.
    /// </summary>
    public static void Error(string area, Exception e) => Note(area, e.GetType().Name + ": " + e.Message);
}
