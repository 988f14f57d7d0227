namespace Taltedex.Core.Shell;

/// <summary>
/// What the Settings window walks check: one window titled Settings, the category it shows, and a
/// main window that opening Settings left as it was. Each check returns what went wrong, or null.
/// </summary>
public static class SettingsWindowWalkProof
{
    /// <summary>The Settings window's own title.</summary>
    public const string Title = "Settings";

    /// <summary>Exactly one Settings window is open, under its own title.</summary>
    public static string? OneWindow(int openCount, string? title)
    {
        if (openCount != 1) return $"{openCount} Settings windows are open, not 1";
        return title == Title ? null : $"the Settings window is titled {title ?? "nothing"}, not {Title}";
    }

    /// <summary>The page shows the category titled <paramref name="title"/>, and the category column
    /// marks the same one.</summary>
    public static string? ShowsCategory(string title, string? pageTitle, string? marked)
    {
        if (pageTitle != title) return $"Settings shows {pageTitle ?? "nothing"}, not {title}";
        return marked == title ? null : $"the category column marks {marked ?? "nothing"}, not {title}";
    }

    /// <summary>Opening Settings left the main window showing what it showed before, with no
    /// Settings page inside it.</summary>
    public static string? MainUnchanged(WalkFacts before, WalkFacts after, bool settingsInMain)
    {
        if (settingsInMain) return "Settings opened inside the main window";
        return before.Pane == after.Pane && before.Profile == after.Profile && before.StoredId == after.StoredId
               && before.PlaceId == after.PlaceId && before.FromSessions == after.FromSessions
            ? null
            : $"the main window went from {WalkProof.Showing(before)} to {WalkProof.Showing(after)}";
    }
}
