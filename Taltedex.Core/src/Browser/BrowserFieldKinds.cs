/*
 * Translates the daemon's field-kind strings into BrowserFieldKind values with a single switch
 * expression that recognizes ten strings.
 */
namespace Taltedex.Core.Browser;

/// <summary>
/// Matching is exact and case-sensitive, so "Password", " password" or a null raw value all fall
/// through to the default arm.
/// </summary>
public static class BrowserFieldKinds
{
    // The daemon's vocabulary; `null` for anything else, which the manager
    // turns into `unavailable`.
    public static BrowserFieldKind? Parse(string? raw) => raw switch
    {
        "password" => BrowserFieldKind.Password,
        "username" => BrowserFieldKind.Username,
        "code" => BrowserFieldKind.Code,
        "email" => BrowserFieldKind.Email,
        "tel" => BrowserFieldKind.Tel,
        "url" => BrowserFieldKind.Url,
        "number" => BrowserFieldKind.Number,
        "search" => BrowserFieldKind.Search,
        "text" => BrowserFieldKind.Text,
        "multiline" => BrowserFieldKind.Multiline,
        _ => null,
    };
}
