using Taltedex.Core.Capabilities;
using IxdaZo.Features.Settings;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// Resolves the live theme and builds the WebView2 theme stylesheet for plugin
/// pages, so plugin UIs match IxdaZo in both Dark and Light
/// instead of showing WebView2's built-in styling. Pure Taltedex.Core mapping plus
/// the app's <see cref="ThemeService"/> resource lookup.
/// </summary>
public static class PluginPageTheme
{
    /// <summary>The CSS custom-property stylesheet for the current theme.</summary>
    public static string CurrentCss() =>
        PluginPageBridge.BuildThemeCss(ThemeService.Tokens, ThemeService.State, ThemeService.Dark);
}
