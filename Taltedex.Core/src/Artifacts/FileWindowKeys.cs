namespace Taltedex.Core.Artifacts;

/// <summary>Where a key press goes when a file window may be in front.</summary>
public enum FileWindowKeyAction
{
    /// <summary>The main window's own handling — the file window is not in front.</summary>
    MainWindow,
    /// <summary>The window's close.</summary>
    Close,
    /// <summary>Clear the window's search box — Escape while something is over the window.</summary>
    ClearSearch,
    /// <summary>Nothing — another key while something is over the window.</summary>
    None,
}

/// <summary>
/// The file window's key routing.
/// </summary>
public static class FileWindowKeys
{
    /// <summary>With the window behind, the main window's own rule. In front, Escape clears
    /// what is over the window, else closes it; another key does nothing while something is
    /// over the window, else closes it.</summary>
    public static FileWindowKeyAction Route(FileWindowKeyPress press, bool fileWindowInFront, bool somethingOver)
        => !fileWindowInFront
            ? FileWindowKeyAction.MainWindow
            : press == FileWindowKeyPress.Escape
                ? (somethingOver ? FileWindowKeyAction.ClearSearch : FileWindowKeyAction.Close)
                : (somethingOver ? FileWindowKeyAction.None : FileWindowKeyAction.Close);
}
