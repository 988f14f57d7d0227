/*
 * Converts ScreenKind values to and from wire strings and gives each kind its menu title and
 * symbol name. Live and Screenshots round-trip through Raw and FromRaw, and every other kind is
 * written as "unknown", which reads back as Unknown.
 */
namespace Taltedex.Core.Screen;

// The portable half of the native desktop vocabulary.
public static class ScreenKinds
{
    public static string Raw(this ScreenKind kind) => kind switch
    {
        ScreenKind.Live => "live",
        ScreenKind.Screenshots => "screenshots",
        _ => "unknown",
    };

    /// <summary>
    /// Unlike Raw, text it does not recognise returns null rather than Unknown, so callers can tell
    /// bad input from an explicit "unknown".
    /// </summary>
    public static ScreenKind? FromRaw(string raw) => raw switch
    {
        "unknown" => ScreenKind.Unknown,
        "live" => ScreenKind.Live,
        "screenshots" => ScreenKind.Screenshots,
        _ => null,
    };

    public static string MenuTitle(this ScreenKind kind) => kind switch
    {
        ScreenKind.Live => "Watch Screen",
        ScreenKind.Screenshots => "Latest Screenshots",
        _ => "View Screen",
    };

    public static string Symbol(this ScreenKind kind) => kind switch
    {
        ScreenKind.Screenshots => "photo.on.rectangle",
        _ => "display",
    };
}
