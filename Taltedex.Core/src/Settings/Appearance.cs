using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>Which light/dark dictionaries get drawn: System follows the operating system.</summary>
public enum AppearanceSetting { System, Light, Dark }

/// <summary>
/// The light/dark choice has its own key outside ThemeStore.Key.All, so ThemeStore.Reset leaves it
/// alone.
/// </summary>
public static class Appearance
{
    public const string Key = "hqn.appearance";

    /// <summary>
    /// Any value outside the named members is titled System.
    /// </summary>
    public static string Title(this AppearanceSetting a) => a switch
    {
        AppearanceSetting.Light => "Light",
        AppearanceSetting.Dark => "Dark",
        _ => "System",
    };

    /// <summary>Unset is System — a default, not an override.</summary>
    public static AppearanceSetting Read(IPreferences prefs) => prefs.Get(Key) switch
    {
        "light" => AppearanceSetting.Light, "dark" => AppearanceSetting.Dark, _ => AppearanceSetting.System,
    };

    /// <summary>
    /// The lower-cased names match what Read accepts. System is stored as no value, so it reads
    /// back as the default.
    /// </summary>
    public static void Write(IPreferences prefs, AppearanceSetting value) =>
        prefs.Set(Key, value == AppearanceSetting.System ? null : value.ToString().ToLowerInvariant());

    /// <summary>A skin with one look forces that look; a two-look skin yields null and the
    /// chosen setting applies.</summary>
    public static AppearanceSetting? ForcedBy(Skin skin) =>
        skin.HasOneLook ? (skin.Light.RendersDark ? AppearanceSetting.Dark : AppearanceSetting.Light) : null;

    /// <summary>Whether a window dresses in its dark mode.</summary>
    public static bool DrawsDark(Skin skin, AppearanceSetting chosen, bool systemDark) =>
        (ForcedBy(skin) ?? chosen) switch
        {
            AppearanceSetting.Light => false, AppearanceSetting.Dark => true, _ => systemDark
        };
}
