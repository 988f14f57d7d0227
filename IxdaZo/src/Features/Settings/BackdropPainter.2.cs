using System;

using Taltedex.Core.Settings;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;

using Windows.Foundation;

namespace IxdaZo.Features.Settings;

/// Paints a `BackdropPrefs` choice behind a pane.
public static class BackdropPainter
{
    // One instance for the app, read by every pane.
    public static BackdropPrefs Prefs { get; } = new(FilePreferences.Shared);

    /// The brush for a place's backdrop, or `null` when there is nothing to paint: Desktop Look
    /// or system high contrast is on, no source is chosen, the photo file is missing, or the
    /// preset is unknown. The dim veils any backdrop with the page tone.
    public static Brush CreateBrush(BackdropPlace place)
    {
        // Checked before any prefs are loaded, so these modes never paint a backdrop, whatever is
        // stored.
        if (ThemeService.State.DesktopLook || ThemeService.SystemHighContrast)
            return null;
        // The effective source is resolved against the app prefs, so they are loaded even for the
        // chat place.
        var app = Prefs.Load(BackdropPlace.App);
        var applied = place == BackdropPlace.App ? app : Prefs.Load(BackdropPlace.Chat);
        var source = applied.EffectiveSource(app);
        if (source is null) return null;

        var tokens = ThemeService.Tokens;
        var dark = ThemeService.Dark;
        // Dim is a percent. 50 gives 0.5, 100 or more is capped at 0.8, and a negative value gives
        // 0.
        var dim = System.Math.Clamp(applied.Dim / 100.0, 0, 0.8);

        switch (source)
        {
            case BackdropSource.Photo photo:
                // A chat that follows the app reads its photo from the app folder.
                var name = place == BackdropPlace.Chat && applied.SameAsApp
                    ? PhotoFolder(BackdropPlace.App) : PhotoFolder(place);
                var file = System.IO.Path.Combine(name, photo.FileName);
                // A missing photo paints nothing rather than an empty image brush.
                if (!System.IO.File.Exists(file)) return null;
                var photoBrush = new ImageBrush
                {
                    ImageSource = new BitmapImage(new Uri(file)),
                    Stretch = Stretch.UniformToFill
                };
                // Photos dim through opacity at half strength, so a dim of 0.8 gives opacity 0.6.
                // What lies behind shows through, not the page tone.
                photoBrush.Opacity = 1 - dim * 0.5;
                return photoBrush;

            // Checked before the preset case, so any source marked solid takes this path.
            case { IsSolid: true }:
                var stops = BackdropCatalog.StudioMatteStops(
                    BackdropCatalog.ResolveSolidBase(source, dark, tokens.Tint), dark);
                var a = stops.Item1;
                var b = stops.Item2;
                var c = stops.Item3;
                a = BlendVeil(a, tokens.Page, dim);
                b = BlendVeil(b, tokens.Page, dim);
                c = BlendVeil(c, tokens.Page, dim);
                // Top-to-bottom gradient, with the middle stop a little above centre.
                var solid = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
                solid.GradientStops.Add(new GradientStop { Offset = 0, Color = ThemeService.ToColor(a) });
                solid.GradientStops.Add(new GradientStop { Offset = 0.45, Color = ThemeService.ToColor(b) });
                solid.GradientStops.Add(new GradientStop { Offset = 1, Color = ThemeService.ToColor(c) });
                return solid;

            case BackdropSource.Preset preset:
                var catalog = BackdropCatalog.Find(preset.Id);
                if (catalog is null) return null;
                var tone = preset.Id == "glow"
                    // The adaptive preset follows the theme tint.
                    ? OkLabSolidAdapt.Adapt(tokens.Tint, dark, true)
                    : Rgba.Hex(dark ? catalog.DarkHex : catalog.LightHex);
                // Presets without an accent fall back to the tone.
                var accent = catalog.LightAccent == 0
                    ? tone
                    : Rgba.Hex(dark ? catalog.DarkAccent : catalog.LightAccent);
                // The veil comes after the accent fallback, so a borrowed tone is veiled once, not
                // twice.
                tone = BlendVeil(tone, tokens.Page, dim);
                accent = BlendVeil(accent, tokens.Page, dim);
                var preBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
                preBrush.GradientStops.Add(new GradientStop { Offset = 0, Color = ThemeService.ToColor(tone) });
                preBrush.GradientStops.Add(new GradientStop { Offset = 1, Color = ThemeService.ToColor(accent) });
                return preBrush;
        }

        // Reached for a source that is none of photo, solid or preset.
        return null;
    }

    // Veils a color with the page tone at the dim strength.
    static Rgba BlendVeil(Rgba color, Rgba page, double dim) =>
        dim <= 0 ? color : page.Alpha(dim).Over(color);

    /// The photo place's folder: chat photos get their own folder, so importing one never
    /// touches the app's.
    public static string PhotoFolder(BackdropPlace place) =>
        System.IO.Path.Combine(AppPaths.Root, place == BackdropPlace.App ? "app-background" : "chat-background");
}
