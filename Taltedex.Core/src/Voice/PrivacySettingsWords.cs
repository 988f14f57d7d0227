namespace Taltedex.Core.Voice;

/// <summary>
/// The words that name where microphone privacy is set.
/// </summary>
public static class PrivacySettingsWords
{
    /// <summary>
    /// This is the only place the settings place is named. OpenTitle and the permission notice both
    /// build on it.
    /// </summary>
    public const string Place = "Settings";

    public static string OpenTitle => $"Open {Place}";
}
