namespace Taltedex.Core.Artifacts;

/// <summary>
/// The words a file's own window shows: its alerts and its button labels.
/// </summary>
public static class FileWindowWords
{
    /// <summary>The title of the alert for a file that could not be opened.</summary>
    public const string CouldntOpenTitle = "Couldn’t Open File";
    /// <summary>A window's close button's label.</summary>
    public const string CloseWindow = "Close Window";
    /// <summary>The short label for a window's close.</summary>
    public const string Close = "Close";

    /// <summary>A file that moved or was deleted, or whose copy was cleaned up
    /// (<see cref="FileWindowOutcome.Gone"/>).</summary>
    public static string Gone(string name) => $"“{name}” is no longer on this PC. Click it again to download it.";

    /// <summary>A window that would not open — a copy that would not write to disk, or a
    /// viewer that would not start (<see cref="FileWindowOutcome.Failed"/>).</summary>
    public static string DidntOpen(string name) => $"“{name}” didn’t open in a window of its own. Click it again to try once more.";

    /// <summary>The "Open in …" button's label: the program by name, or "Default App" when
    /// there is no name.</summary>
    public static string OpenIn(string app) => string.IsNullOrWhiteSpace(app) ? "Open in Default App" : $"Open in {app.Trim()}";

    /// <summary>What the alert says when the other app did not open the file: the app by name,
    /// or "The app" when there is no name, and the Share… and Save As… that remain.</summary>
    public static string AppDidntOpen(string app)
        => $"{(string.IsNullOrWhiteSpace(app) ? "The app" : app.Trim())} didn’t open it. Share… or Save As… still can.";
}
