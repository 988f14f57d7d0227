/*
 * Decides whether window translucency is in effect and paints the window backdrop, root grid,
 * floating body canvas, sidebar and page bar to match. SystemReduceTransparency and
 * IsTransparencyEffective are computed fresh on every read from OS settings, high-contrast state,
 * the automation flag and the stored level, so callers re-run the Apply and Style methods when any
 * of those change rather than caching a result. High contrast turns translucency off and swaps in
 * theme brushes; otherwise colors come from the transparency settings for the current theme set
 * and dark mode. The three styling entry points return early once shutdown has begun.
 */
using System;
using System.Numerics;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Taltedex.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using ShapeRole = Taltedex.Core.Settings.ShapeRole;

namespace IxdaZo.Shell;

/// <summary>
/// Applies window backdrop + sidebar + canvas chrome from existing shell brush keys.
/// </summary>
public static class GlassShell
{
    /// <summary>
    /// True when the OS preference asks apps to dial back non-essential translucency — stacks with the
    /// app-level Transparency switch. Reads both doors without native calls: the Windows 11
    /// accessibility-options switch (<c>UISettings.AdvancedEffectsEnabled</c> false ⇔ reduce
    /// transparency) and the contrast palette. Unreadable reads as asking for nothing.
    /// </summary>
    public static bool SystemReduceTransparency
    {
        get
        {
            // High contrast answers true before UISettings is touched.
            if (ThemeService.SystemHighContrast)
            {
                return true;
            }

            try
            {
                // A new UISettings is built on every read.
                return !new UISettings().AdvancedEffectsEnabled;
            }
            catch
            {
                // A failure to construct or read the setting reports no reduction, matching the
                // summary's rule that an unreadable value asks for nothing.
                return false;
            }
        }
    }

    /// <summary>
    /// The one door every chrome element asks before it opens a hole: the setting's levels,
    /// hardware readiness, and the two standing kills — a harness run (<c>--automate</c>) and the
    /// OS red light — which suppress holes through the ask and never touch the stored level.
    /// </summary>
    public static bool IsTransparencyEffective
    {
        get
        {
            // All three must hold: automation mode or high contrast turns translucency off
            // whatever the stored level, and the stored level is judged with the OS
            // reduce-transparency request passed in.
            return !Automation.Enabled
                && !ThemeService.SystemHighContrast
                && WindowTransparency.IsEffective(SystemReduceTransparency);
        }
    }

    /// <summary>Applies backdrop to a Window.</summary>
    public static void ApplyWindowBackdrop(Window window, Panel? rootGrid = null)
    {
        // Subscriber stragglers (theme/platform/WU events) can land mid-close; the backdrop this
        // was about to settle would be torn down a frame later anyway.
        if (window == null || AppShutdown.Stopping) return;
        // Read once so the backdrop choice and the root-grid color below agree even if a setting
        // changes between them.
        bool translucency = GlassShell.IsTransparencyEffective;
        if (translucency)
        {
            // Acrylic first, Mica where acrylic is unsupported, no backdrop where neither is.
            if (DesktopAcrylicController.IsSupported())
            {
                // Assigned only when the type differs, so repeated calls from theme events keep
                // the existing backdrop object instead of replacing it each time.
                if (window.SystemBackdrop is not DesktopAcrylicBackdrop)
                {
                    window.SystemBackdrop = new DesktopAcrylicBackdrop();
                }
            }
            else if (MicaController.IsSupported())
            {
                if (window.SystemBackdrop is not MicaBackdrop)
                {
                    window.SystemBackdrop = new MicaBackdrop();
                }
            }
            else if (window.SystemBackdrop != null)
            {
                // Neither controller is supported: clear any backdrop left from an earlier call.
                window.SystemBackdrop = null;
            }
        }
        else if (window.SystemBackdrop != null)
        {
            // Translucency is off: drop whichever backdrop was set; a window with none is left
            // untouched.
            window.SystemBackdrop = null;
        }

        // The shell fills the root behind the sidebar, the body canvas, and the overlays alike, so
        // painting it is the app-wide area behind chrome. With translucency the veil color goes here;
        // where translucency is off it takes the fallback ground instead. High contrast: the
        // palette's base ground.
        if (rootGrid is not null && !Automation.Enabled)
        {
            // Reached only with a root grid and outside automation mode; high contrast takes the
            // palette's base fill brush from the theme.
            if (ThemeService.SystemHighContrast)
            {
                rootGrid.Background = ThemeBrushes.Get("SolidBackgroundFillColorBaseBrush");
            }
            else
            {
                // Backdrop off (Off level / unsupported platform): the body fallback, not the
                // veil's raised "glass" color — opaque chrome stays the body tone level by level.
                rootGrid.Background = new SolidColorBrush(translucency ? GlassVeilColor() : FallbackShellColor());
            }
        }
    }

    /// <summary>Applies glass stack + edge border + optional system shadow receiver.</summary>
    public static void StyleCanvas(Border canvas, Brush? appBackdrop = null, UIElement? shadowReceiver = null)
    {
        // Stragglers from subscribers (theme/platform events) land mid-close.
        if (AppShutdown.Stopping) return;
        // The canvas sits 10 units in from the left, right and bottom edges, with no top margin.
        const double ChromeInset = 10;
        // The body slot floats as a window-shaped panel; its radius comes from the theme's panel shape, 15 by default.
        canvas.Margin = new Thickness(ChromeInset, 0, ChromeInset, ChromeInset);
        canvas.CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(ShapeRole.Sheet, 15));
        canvas.BorderThickness = new Thickness(1);
        // High contrast uses the theme's card stroke brush; otherwise a fresh brush of the canvas
        // border color for the current dark setting.
        canvas.BorderBrush = ThemeService.SystemHighContrast
            ? ThemeBrushes.Get("CardStrokeColorDefaultBrush")
            : new SolidColorBrush(CanvasBorderColor());
        // A caller-supplied backdrop brush takes precedence over the computed surface brush.
        canvas.Background = appBackdrop ?? CanvasSurfaceBrush();

        // A shadow is added only when a receiver is given and high contrast is off; otherwise any
        // earlier shadow is removed in the else branch.
        if (shadowReceiver != null && !ThemeService.SystemHighContrast)
        {
            // The floating canvas casts a system shadow onto the receiver behind it.
            try
            {
                // An existing ThemeShadow is reused; any other shadow type casts to null and is
                // replaced.
                var shadow = canvas.Shadow as ThemeShadow;
                if (shadow == null)
                {
                    shadow = new ThemeShadow();
                    canvas.Shadow = shadow;
                }

                // The Contains check keeps repeated calls from adding the same receiver twice.
                if (!shadow.Receivers.Contains(shadowReceiver))
                {
                    shadow.Receivers.Add(shadowReceiver);
                }

                // Lifting the canvas 16 units on Z gives the ThemeShadow the depth it casts from.
                canvas.Translation = new Vector3(0, 0, 16);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, and styling carries on without a shadow.
                AppLog.Note("shell", "canvas shadow skipped: " + ex.GetType().Name);
            }
        }
        else if (canvas.Shadow != null)
        {
            canvas.Shadow = null;
            // Removing the shadow also resets the Z lift, so the canvas returns to the plane of
            // its receiver.
            canvas.Translation = Vector3.Zero;
        }
    }

    /// <summary>Thinner vertical chrome on the context sidebar.</summary>
    public static void StyleSidebar(Panel sidebar)
    {
        if (AppShutdown.Stopping) return; // see StyleCanvas — straggler landing mid-close
        // With translucency the sidebar is fully transparent so the window backdrop shows through;
        // otherwise it gets the theme's sidebar brush.
        sidebar.Background = GlassShell.IsTransparencyEffective
            ? new SolidColorBrush(Colors.Transparent)
            : ThemeBrushes.Get("HQSidebarPanelBrush");
    }

    /// <summary>Canvas fill — per-level translucent paint while translucency is effective, body for everything else.</summary>
    public static Brush CanvasSurfaceBrush()
    {
        if (ThemeService.SystemHighContrast)
        {
            return ThemeBrushes.Get("HQPageBrush");
        }

        // High contrast and opaque modes both end on the page brush; only the translucent case
        // builds a new color brush, for the current theme set and dark mode.
        if (GlassShell.IsTransparencyEffective)
        {
            return new SolidColorBrush(ThemeService.ToColor(WindowTransparency.CanvasSurfaceColor(
                ThemeService.Set, ThemeService.Dark, transparent: true)));
        }

        return ThemeBrushes.Get("HQPageBrush");
    }

    /// <summary>Per-level page-bar veil carrier for the theater brush; opaque tints provide no carrier.</summary>
    public static Brush PageBarVeilBrush()
    {
        if (ThemeService.SystemHighContrast)
        {
            return ThemeBrushes.Get("HQPageBrush");
        }

        // Same three-way choice as CanvasSurfaceBrush, using the page-bar veil color in the
        // translucent case.
        if (GlassShell.IsTransparencyEffective)
        {
            return new SolidColorBrush(ThemeService.ToColor(
                WindowTransparency.CanvasPageBarVeilColor(ThemeService.Set, ThemeService.Dark)));
        }

        return ThemeBrushes.Get("HQPageBrush");
    }

    /// <summary>Window-backdrop fallback ground when acrylic is unsupported or disabled.</summary>
    public static Windows.UI.Color FallbackShellColor() => ThemeService.ToColor(WindowTransparency.FallbackShellColor(
        ThemeService.Set, ThemeService.Dark));

    /// <summary>Root Grid backfill while acrylic is supported (translucent veil behind chrome).</summary>
    public static Windows.UI.Color GlassVeilColor() => ThemeService.ToColor(WindowTransparency.GlassVeilColor(
        ThemeService.Set, ThemeService.Dark));

    /// <summary>1px rim on the floating body silo (shows against both full-bleed glass and the opaque docked board).</summary>
    public static Windows.UI.Color CanvasBorderColor() => ThemeService.ToColor(WindowTransparency.CanvasBorderColor(ThemeService.Dark));
}
