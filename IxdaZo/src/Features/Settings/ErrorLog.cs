using Taltedex.Core.Settings;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The observed errors Diagnostics lists and copies: bounded, newest
/// last, fed by the AppLog lines that look like errors.
/// </summary>
internal static class ErrorLog
{
    /// <summary>
    /// Keeps a line when it comes from an unhandled exception or its
    /// text mentions a failure; the newest 200 are kept.
    /// </summary>
    public static void Note(string area, string text)
    {
        // "failed" and "couldn't" match in any case, but "Exception" must match exactly, so a
        // lowercase "exception" alone is not kept.
        if (area != "unhandled"
            && !text.Contains("failed", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("Exception", StringComparison.Ordinal)
            && !text.Contains("couldn't",
                StringComparison.OrdinalIgnoreCase))
            return;
        lock (Entries)
        {
            Entries.Add(("[" + area + "] " + text, DateTimeOffset.Now));
            // This drops the oldest entries first: at 201 entries, the first one is removed.
            if (Entries.Count > 200)
                Entries.RemoveRange(0, Entries.Count - 200);
        }
    }

    /// <summary>
    /// The recent errors grouped for Diagnostics, newest 20.
    /// </summary>
    public static IReadOnlyList<DiagnosticsReport.ErrorGroup> Recent()
    {
        // The list is copied under the lock, so RecentErrors works on a snapshot that Note cannot
        // change.
        lock (Entries) return DiagnosticsReport.RecentErrors(Entries.ToList(), 20);
    }

    private static readonly List<(string, DateTimeOffset?)> Entries = new();
}
