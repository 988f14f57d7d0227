/*
 * Turns appearance preferences into a ThemeState and back through a string key-value store. Load
 * reads each key and falls back to a default when the value is missing or can't be parsed. The
 * setters store null for a default value, so that key stays unset. The skin keys work together:
 * PickSkin sets Chosen, Migrate stops doing anything once Chosen exists, and SetDesktopLook saves
 * an "ios" skin in SkinBeforeLook and restores it later.
 */
using System;
using System.Globalization;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Settings;

/// <summary>Persists the appearance choices in Preferences; corrupt data falls to defaults.</summary>
public sealed class ThemeStore(IPreferences prefs)
{
    /// <summary>
    /// Only the exact text "true" counts as on, so "True" or "1" read as off; the setters write
    /// "true" or null.
    /// </summary>
    private bool Flag(string key) => prefs.Get(key) is "true";

    public const int DefaultScale = 100;

    /// <summary>
    /// The range check runs before rounding, in invariant culture: "112.5" gives 113, while "79.6",
    /// "170", "NaN", "abc" and null all give 100.
    /// </summary>
    public static int ClampedScale(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            && v >= 80 && v <= 160 ? (int)Math.Round(v, MidpointRounding.AwayFromZero) : DefaultScale;

    /// <summary>
    /// Rounds first and then checks the range 0..24: "24.4" gives 24, but "24.5" rounds to 25 and
    /// falls back to the standard passed in.
    /// </summary>
    public static int ClampedCorners(string? value, int standard) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            && Math.Round(v, MidpointRounding.AwayFromZero) is var r && double.IsFinite(r)
            && r >= ThemeState.MinCorners && r <= ThemeState.MaxCorners
            ? (int)r
            : standard;

    public ThemeState Load() => new()
    {
        SkinId = SkinCatalog.Resolved(prefs.Get("hqn.theme.skin")).Id,
        DesktopLook = Flag("hqn.theme.desktopLook"),
        HighContrast = Flag("hqn.theme.highContrast"),
        UiScalePercent = ClampedScale(prefs.Get("hqn.theme.uiScale")),
        BubbleCorners = ClampedCorners(prefs.Get("hqn.theme.bubbleCorners"), ThemeState.DefaultBubbleCorners),
        DesktopCorners = ClampedCorners(prefs.Get("hqn.theme.desktopCorners"), ThemeState.DefaultDesktopCorners),
        PlainReplies = Flag("hqn.theme.plainReplies"),
        Density = ListDensities.Parse(prefs.Get("hqn.theme.density")) ?? ListDensity.Standard,
        TopEdge = TopEdges.Parse(prefs.Get("hqn.theme.topEdge")) ?? TopEdge.Hard,
        BubbleStyle = BubbleStyles.Parse(prefs.Get("hqn.theme.bubbleStyle")) ?? BubbleStyle.Solid,
    };

    public void SetBubbleStyle(BubbleStyle style)
    {
        // Solid clears the style key. Glass clears the glass-bubbles key, and every other style
        // sets that key to "false". Load doesn't read the glass-bubbles key.
        prefs.Set(Key.BubbleStyle, style == BubbleStyle.Solid ? null : BubbleStyles.Raw(style));
        prefs.Set(Key.GlassBubbles, style == BubbleStyle.Glass ? null : "false");
    }

    public void SetDensity(ListDensity density) =>
        prefs.Set(Key.Density, density == ListDensity.Standard ? null : ListDensities.Raw(density));

    public void SetTopEdge(TopEdge edge) =>
        prefs.Set(Key.TopEdge, edge == TopEdge.Hard ? null : TopEdges.Raw(edge));

    /// <summary>Marks an unset or old-default skin as migrated, clearing it when the default
    /// has moved on. Does nothing once a choice has been recorded.</summary>
    public void Migrate(string defaultId = "quavavan", string oldDefaultId = "quavavan")
    {
        // Once the user has picked a skin, or the skin was already migrated, the stored skin is
        // left alone.
        if (prefs.Get(Key.Chosen) != null) return;
        var stored = prefs.Get(Key.Skin);
        if (stored == null || stored == oldDefaultId)
        {
            // When both defaults are the same, an old-default value stays stored; only Chosen is
            // written.
            if (defaultId != oldDefaultId) prefs.Set(Key.Skin, null);
            prefs.Set(Key.Chosen, "migrated");
        }
    }

    public void PickSkin(string id)
    {
        prefs.Set(Key.Skin, id);
        prefs.Set(Key.Chosen, "picked");
    }

    /// <summary>The desktop look swaps the "ios" skin for "quavavan" and restores it when turned off.</summary>
    public void SetDesktopLook(bool on)
    {
        // Compares the resolved id, so an unset or unknown stored skin counts as whatever
        // SkinCatalog resolves it to.
        var current = SkinCatalog.Resolved(prefs.Get(Key.Skin)).Id;
        if (on)
        {
            if (current == "ios")
            {
                prefs.Set(Key.SkinBeforeLook, "ios");
                prefs.Set(Key.Skin, "quavavan");
            }
            prefs.Set(Key.DesktopLook, "true");
            return;
        }
        // Restores ios only if the skin is still the swapped-in quavavan. A skin picked in the
        // meantime stays.
        if (prefs.Get(Key.SkinBeforeLook) == "ios" && current == "quavavan")
            prefs.Set(Key.Skin, "ios");
        // Both keys are cleared even when nothing was restored, so a later switch-on starts fresh.
        prefs.Set(Key.SkinBeforeLook, null);
        prefs.Set(Key.DesktopLook, null);
    }

    public void SetHighContrast(bool on) => prefs.Set(Key.HighContrast, on ? "true" : null);

    public void SetPlainReplies(bool plain) => prefs.Set(Key.PlainReplies, plain ? "true" : null);

    /// <summary>
    /// Stores any percent as given; ClampedScale limits it to 80..160 only when it is loaded.
    /// </summary>
    public void SetUiScale(int percent) =>
        prefs.Set(Key.UiScale, percent == DefaultScale ? null : percent.ToString(CultureInfo.InvariantCulture));

    public void SetBubbleCorners(int points, bool desktop = false)
    {
        // For example, 30 becomes 24 and is stored as "24"; 4 with desktop set equals that
        // standard and clears the key.
        points = Math.Clamp(points, ThemeState.MinCorners, ThemeState.MaxCorners);
        var key = desktop ? Key.DesktopCorners : Key.BubbleCorners;
        var standard = desktop ? ThemeState.DefaultDesktopCorners : ThemeState.DefaultBubbleCorners;
        prefs.Set(key, points == standard ? null : points.ToString(CultureInfo.InvariantCulture));
    }

    public void Reset()
    {
        foreach (var key in Key.All) prefs.Set(key, null);
    }

    /// <summary>The scale preset <paramref name="by"/> steps away from <paramref name="current"/>;
    /// zero steps back to the default, and null means there is no further preset.</summary>
    public static int? StepScale(int current, int by)
    {
        var presets = ThemeState.ScalePresets;
        // Zero always returns 100, whatever the current value is.
        if (by == 0) return DefaultScale;
        var index = Array.IndexOf(presets, current);
        // A value that isn't a preset steps from the nearest preset below it. For 115, index 2
        // (110) is used, so +1 gives 125 and -1 gives 100.
        if (index < 0) index = Array.FindLastIndex(presets, p => p < current);
        // With no preset below (for example 85), index 0 is used: +1 gives 100 and -1 gives null.
        if (index < 0) index = 0;
        var next = index + by;
        return next < 0 || next >= presets.Length ? null : presets[next];
    }

    public static class Key
    {
        public const string Skin = "hqn.theme.skin";
        public const string Chosen = "hqn.theme.chosen";
        public const string DesktopLook = "hqn.theme.desktopLook";
        public const string SkinBeforeLook = "hqn.theme.skinBeforeLook";
        public const string HighContrast = "hqn.theme.highContrast";
        public const string UiScale = "hqn.theme.uiScale";
        public const string BubbleCorners = "hqn.theme.bubbleCorners";
        public const string DesktopCorners = "hqn.theme.desktopCorners";
        public const string TopEdge = "hqn.theme.topEdge";
        public const string Density = "hqn.theme.density";
        public const string GlassBubbles = "hqn.theme.glassBubbles";
        public const string BubbleStyle = "hqn.theme.bubbleStyle";
        public const string DesktopComposer = "hqn.theme.desktopComposer";
        public const string MessageColour = "hqn.theme.messageColour";
        public const string PlainReplies = "hqn.theme.plainReplies";

        /// <summary>
        /// Reset clears every key listed here, including DesktopComposer and MessageColour, which
        /// no method of this class writes.
        /// </summary>
        public static readonly string[] All =
        {
            Skin, Chosen, DesktopLook, SkinBeforeLook, HighContrast, UiScale, BubbleCorners,
            GlassBubbles, BubbleStyle, TopEdge, DesktopCorners, DesktopComposer, Density,
            MessageColour, PlainReplies,
        };
    }
}
