/*
 * Holds the window transparency preference and derives every shell, canvas and bar colour from it.
 * IsEnabled reads through the optional IPreferences store, keeps an in-memory copy for runs
 * without one, and raises Changed only when the value actually flips. The colour methods take a
 * ThemeSet and a dark flag: grouped system pages use fixed colours, while other themes start from
 * the theme's Page token, shifted by Adjusted and given a new alpha. Callers combine the
 * preference with the platform Reduce Transparency signal through IsEffective before choosing the
 * transparent or opaque colour path.
 */
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>
/// First-class window-transparency preference. When enabled, Windows uses
/// the Mica backdrop while the app paints a lighter veil over it.
/// </summary>
public static class WindowTransparency
{
    /// <summary>Preferences key (macOS <c>hqn.macWindowTransparency</c>).</summary>
    public const string PrefKey = "hqn.macWindowTransparency";

    /// <summary>Toggle row label.</summary>
    public const string Label = "Window Transparency";

    /// <summary>Scroll spy anchor id (macOS <c>settings.row.window-transparency</c>).</summary>
    public const string RowTarget = "row:window-transparency";

    /// <summary>UIA id for the toggle switch (macOS <c>settings.window-transparency</c>).</summary>
    public const string AutomationId = "settings.window-transparency";

    /// <summary>Shared note under the Appearance section (macOS copy).</summary>
    public const string Note = "Window Transparency lets your desktop show softly through the window.";

    /// <summary>
    /// Accessibility note shown when the user still has native glass enabled but
    /// Windows' Reduce Transparency setting forces the solid backdrop path.
    /// </summary>
    public const string ReduceTransparencyNote = "Window Transparency is off while Reduce Transparency is enabled in Windows Settings.";

    /// <summary>Canvas card inset from the window edges, in DIPs.</summary>
    public const double CanvasInset = 10;

    /// <summary>Canvas card corner radius, in DIPs.</summary>
    public const double CanvasCornerRadius = 15;

    /// <summary>The floating top-bar height, in DIPs (matches <c>Theme.TopBarHeight</c>).</summary>
    public const double TopBarHeight = 46;

    /// <summary>Backing store. Null (a run with no preferences seam) reads the
    /// in-memory default, which is enabled — the host always wires this.</summary>
    public static IPreferences? Store { get; set; }

    /// <summary>Fires after the enabled state changes.</summary>
    public static event Action? Changed;

    /// <summary>User toggle. Defaults on and stores only the off override.</summary>
    public static bool IsEnabled
    {
        // Read treats only the exact string "false" as off, so an absent key or any other value,
        // even "False", reads as enabled.
        get => Store is null ? _enabled : Read(Store);
        set
        {
            // Captured before writing so Changed fires only on a real flip; with a store attached,
            // the prior value comes from the store, not from _enabled.
            var before = IsEnabled;
            // Kept in step even when a store exists, so detaching the store later reads the last
            // value set.
            _enabled = value;
            if (Store is not null) Write(Store, value);
            if (before != value) Changed?.Invoke();
        }
    }

    /// <summary>
    /// Starts true to match Read's default when no store is wired.
    /// </summary>
    private static bool _enabled = true;

    /// <summary>Reads the preference; defaults to enabled.</summary>
    public static bool Read(IPreferences? prefs) => prefs?.Get(PrefKey) != "false";

    /// <summary>Writes the preference; clears the override when enabled (the
    /// absent value == default on). Null prefs are ignored.</summary>
    public static void Write(IPreferences? prefs, bool enabled) => prefs?.Set(PrefKey, enabled ? null : "false");

    /// <summary>
    /// The effective state: the user preference AND Windows' Reduce
    /// Transparency setting (an accessibility opt-out). Callers pass the
    /// platform accessibility signal.
    /// </summary>
    public static bool IsEffective(bool reduceTransparency) => IsEnabled && !reduceTransparency;

    /// <summary>Test/default hook — restores the enabled default.</summary>
    public static void Reset() => IsEnabled = true;

    /// <summary>
    /// Opaque app chrome behind the backdrop when transparency is off or Reduce
    /// Transparency is on. Grouped surfaces use the system background colors;
    /// custom app-page themes keep their hqn Page token.
    /// </summary>
    public static Rgba FallbackShellColor(ThemeSet set, bool dark)
    {
        if (set.GroupedPageIsSystem)
        {
            return dark
                ? new Rgba(0.100, 0.105, 0.120, 1)
                : new Rgba(0.915, 0.922, 0.938, 1);
        }

        // Darkens the theme Page colour by 0.040 in dark mode or 0.055 in light; a light channel
        // of 0.95 becomes 0.895, while one already at 0.03 clamps to 0.
        return Adjusted(set.Tokens(dark).Page, dark ? -0.040 : -0.055);
    }

    /// <summary>Whole-window veil over the Mica backdrop.</summary>
    public static Rgba GlassVeilColor(ThemeSet set, bool dark)
    {
        if (set.GroupedPageIsSystem)
        {
            return dark
                ? new Rgba(0.040, 0.048, 0.065, 0.40)
                : new Rgba(0.990, 0.994, 1.00, 0.34);
        }

        // Dark mode darkens Page by 0.020 before setting alpha 0.52; light mode keeps Page as is
        // at alpha 0.50.
        var page = set.Tokens(dark).Page;
        return dark
            ? Adjusted(page, -0.020).Alpha(0.52)
            : page.Alpha(0.50);
    }

    /// <summary>Opaque canvas behind the translucent top bar.</summary>
    public static Rgba CanvasBaseColor(ThemeSet set, bool dark)
    {
        var page = set.Tokens(dark).Page;
        if (set.GroupedPageIsSystem)
        {
            // Dark mode lifts Page slightly less when the theme state has DesktopLook set (0.010
            // versus 0.014); light mode is plain white whatever Page is.
            return dark
                ? Adjusted(page, set.State.DesktopLook ? 0.010 : 0.014)
                : Rgba.White;
        }

        return dark ? Adjusted(page, 0.010) : page;
    }

    /// <summary>Transparent canvas fill; opaque canvas fill when transparency is off.</summary>
    public static Rgba CanvasSurfaceColor(ThemeSet set, bool dark, bool transparent)
    {
        // Opaque mode returns Page itself, not CanvasBaseColor, so the dark-mode lift applies only
        // to the translucent fill.
        if (!transparent)
            return set.Tokens(dark).Page;

        var baseColor = CanvasBaseColor(set, dark);
        // Only the dark alpha differs between the two theme kinds, 0.76 versus 0.78; light is 0.84
        // for both.
        return set.GroupedPageIsSystem
            ? baseColor.Alpha(dark ? 0.76 : 0.84)
            : baseColor.Alpha(dark ? 0.78 : 0.84);
    }

    /// <summary>
    /// Uses the stored preference, not IsEffective, so Reduce Transparency is not taken into
    /// account by this overload.
    /// </summary>
    public static Rgba CanvasSurfaceColor(ThemeSet set, bool dark)
        => CanvasSurfaceColor(set, dark, IsEnabled);

    /// <summary>Top-bar veil sample over transparent canvas.</summary>
    public static Rgba CanvasBarVeilColor(ThemeSet set, bool dark, bool transparent)
    {
        // When opaque this returns Page at alpha 1.0, the same colour CanvasSurfaceColor gives for
        // the opaque canvas.
        var baseColor = transparent ? CanvasBaseColor(set, dark) : set.Tokens(dark).Page;
        return baseColor.Alpha(transparent ? 0.42 : 1.0);
    }

    public static Rgba CanvasBarVeilColor(ThemeSet set, bool dark)
        => CanvasBarVeilColor(set, dark, IsEnabled);

    /// <summary>Page-header veil inside transparent Settings content.</summary>
    public static Rgba CanvasPageBarVeilColor(ThemeSet set, bool dark)
    {
        var baseColor = CanvasBaseColor(set, dark);
        // Lightens the canvas base by 0.030 in dark mode or darkens it by 0.040 in light, then
        // sets alpha 0.94.
        return Adjusted(baseColor, dark ? 0.030 : -0.040).Alpha(0.94);
    }

    /// <summary>Canvas card border stroke.</summary>
    public static Rgba CanvasBorderColor(bool dark)
        => dark ? new Rgba(1, 1, 1, 0.115) : new Rgba(0, 0, 0, 0.080);

    /// <summary>
    /// Final shell fill for the window body. Transparent reads the inherited
    /// Mica material; opaque keeps the app atmosphere as a flat solid.
    /// </summary>
    public static Rgba ShellBackdropColor(ThemeSet set, bool dark, bool transparent)
    {
        // Opaque mode uses FallbackShellColor; transparent mode uses GlassVeilColor, the veil laid
        // over Mica.
        if (!transparent)
            return FallbackShellColor(set, dark);

        return GlassVeilColor(set, dark);
    }

    /// <summary>
    /// Shifts R, G and B by the same delta, clamping each to the 0–1 range, and keeps alpha; for
    /// example, (0.98, 0.5, 0.2) with +0.03 gives (1.0, 0.53, 0.23).
    /// </summary>
    private static Rgba Adjusted(Rgba color, double delta)
        => new(
            Math.Clamp(color.R + delta, 0.0, 1.0),
            Math.Clamp(color.G + delta, 0.0, 1.0),
            Math.Clamp(color.B + delta, 0.0, 1.0),
            color.A);
}
