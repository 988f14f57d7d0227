using IxdaZo.Pages;

namespace IxdaZo.Shell;

/// <summary>
/// Opens Settings: a registered handler first, otherwise the settings place.
/// </summary>
public static class SettingsWindows
{
    public static Func<string?, bool>? Open { get; set; }
    public static void Show(string? argument = null)
    {
        // When no handler is set, or the handler returns false, the settings place opens instead.
        if (Open?.Invoke(argument) == true) return;
        Navigator.Open("settings",argument);
    }
}
