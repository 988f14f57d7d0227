/*
 * Turns the saved backdrop choice for the app window or the conversation view into a XAML brush,
 * or into null when the caller should keep its own fill. CreateBrush reads both places'
 * preferences through the shared static Prefs, resolves the effective source and branches on it.
 * Photos become an ImageBrush, optionally over a blurred PNG that EnsureBlurredPhoto makes with
 * SkiaSharp and caches beside the file. Solid and preset sources become gradients whose stops
 * BlendVeil pulls toward the page color by the wash taken from Dim.
 */
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using Windows.Foundation;

namespace IxdaZo.Features.Settings;

/// Paints whatever backdrop the user chose — a full-bleed layer behind the surface the user picks.
/// Nothing is painted in the Desktop look or under system high contrast; the caller keeps its own fill.
public static class BackdropPainter {
    /// Each place's photo folder under AppData — the app-wide one and the transcript one are separate,
    /// so choosing a photo for one never silently changes the other.
    public static string PhotoFolder(BackdropPlace place) => Path.Combine(AppPaths.Root,
            place == BackdropPlace.App ? "app-background" : "chat-background");

    /// A brush covering the surface, or null when the chosen backdrop can't be drawn —
    /// no source chosen, a missing photo, an unknown preset, the Desktop look or a high-contrast
    /// theme. When the chosen backdrop can't be drawn the caller keeps the existing solid fill.
    public static Brush? CreateBrush(BackdropPlace place) {
        // Only draw where the app paints its own page fill. In Desktop look the window is drawn
        // transparently to reveal the wallpaper, so a photo or gradient here would only tint it.
        // Returning null here lets the caller's transparent fill through.
        if (ThemeService.State.DesktopLook || ThemeService.SystemHighContrast) return null;
        // The app's preferences are always loaded because a chat set to "Same as app" resolves
        // against them; for the app place the same object serves as both.
        var prefs = Prefs.Load(BackdropPlace.App);
        var thisPlace = place == BackdropPlace.App ? prefs : Prefs.Load(BackdropPlace.Chats);
        var source = thisPlace.EffectiveSource(prefs);                 // "Same as app" resolves to the app's
        // A null source means nothing was chosen, so no brush is built.
        if (source is null) return null;

        var tokens = ThemeService.Tokens;
        var dark = ThemeService.Dark;
        // `thisPlace.Dim` presses the art back toward the page color, capped at 80 % so the
        // backdrop never disappears entirely.
        var wash = double.Clamp(thisPlace.Dim / 100.0, 0, 0.8);        // fraction of the surface pressed over the art

        // Wash follows Dim: Dim 30 gives 0.3, Dim 95 is capped at 0.8, and a negative Dim gives 0.
        // Cases are tried in order: photo, then any source flagged IsSolid, then a preset the
        // catalog knows; anything else, such as an unknown preset id, reaches default.
        switch (source) {
            case BackdropSource.Photo p: {
                    // With blur on, paint the cached blurred derivative; with it off, the file as picked.
                    // A chat that inherits the app's photo ("Same as app") looks in the app's folder.
                    var folder = place == BackdropPlace.Chats && thisPlace.SameAsApp
                        ? PhotoFolder(BackdropPlace.App) : PhotoFolder(place);
                    var file = Path.Combine(folder, p.FileName);
                    // A deleted or moved photo yields null, so the caller keeps its fill instead
                    // of showing an empty image.
                    if (!File.Exists(file)) return null;
                    // If the blurred copy can't be produced, the sharp original is drawn instead.
                    var drawFile = thisPlace.Blur ? (EnsureBlurredPhoto(file) ?? file) : file;
                    // The photo is faded rather than color-blended, by half the wash: wash 0.8
                    // gives opacity 0.6, and wash 0 keeps it fully opaque.
                    return new ImageBrush {
                        ImageSource = new BitmapImage(new Uri(drawFile)),
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                        Opacity = 1 - wash * 0.5                // a photo keeps legibility with less veil
                    };
                }
            case { IsSolid: true }: {
                    // The solid base is resolved for the light or dark theme and rolled into a
                    // three-stop matte.
                    var matte = BackdropCatalog.StudioMatteStops(
                        BackdropCatalog.ResolveSolidBase(source, dark, tokens.Tint), dark);
                    // Each of the three stops is veiled separately with the same wash, so the
                    // matte keeps its shading while moving toward the page color.
                    matte = (BlendVeil(matte.Start, tokens.Page, wash), BlendVeil(matte.Mid, tokens.Page, wash),
                             BlendVeil(matte.End, tokens.Page, wash));
                    return new LinearGradientBrush {
                        StartPoint = new Point(0.5, 0),    // top-to-bottom: the matte rolls
                        EndPoint = new Point(0.5, 1),      // down rather than swinging diagonally
                        GradientStops = {
                            new GradientStop { Offset = 0, Color = ThemeService.ToColor(matte.Start) },
                            new GradientStop { Offset = 0.45, Color = ThemeService.ToColor(matte.Mid) },
                            new GradientStop { Offset = 1, Color = ThemeService.ToColor(matte.End) }
                        }
                    };
                }
            // The guard checks the catalog, so a preset id it doesn't know falls through to
            // default and returns null.
            case BackdropSource.Preset p when BackdropCatalog.Find(p.Id) is { } preset: {
                    // The "glow" preset adapts the palette's tint; the others use their catalog colors.
                    // Without a catalog accent the gradient ends on the base color.
                    var c = p.Id == "glow" ? OkLabSolidAdapt.Adapt(tokens.Tint, dark, isTint: true) : Rgba.Hex(dark ? preset.DarkHex : preset.LightHex, 1);
                    var accent = preset.LightAccent != 0 ? Rgba.Hex(dark ? preset.DarkAccent : preset.LightAccent, 1) : c;
                    // The veil is applied after the accent is chosen, so a missing accent and the
                    // base are veiled identically and the fill stays flat.
                    c = BlendVeil(c, tokens.Page, wash);
                    accent = BlendVeil(accent, tokens.Page, wash);
                    return new LinearGradientBrush {             // diagonal, like the preview
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(1, 1),
                        GradientStops = {
                            new GradientStop { Offset = 0, Color = ThemeService.ToColor(c) },
                            new GradientStop { Offset = 1, Color = ThemeService.ToColor(accent) }
                        }
                    };
                }
            default:
                return null;
        }
    }

    /// A blurred rendition of `sourcePath`, scaled down to at most 640 px on its longer side and
    /// cached as PNG beside the original so a repaint does no work. null when it can't be produced —
    /// the caller draws the sharp photo rather than nothing.
    static string? EnsureBlurredPhoto(string sourcePath) {
        // The cache sits beside the original with a suffix, so "beach.jpg" is cached as
        // "beach.jpg.blur.png".
        var cache = sourcePath + ".blur.png";
        try {
            // The cache is reused only when it is no newer-than-source-failing: a photo replaced
            // under the same name is newer than its cache and gets re-blurred.
            if (File.Exists(cache) && File.GetLastWriteTimeUtc(cache) >= File.GetLastWriteTimeUtc(sourcePath))
                return cache;
            using var decoded = SKBitmap.Decode(sourcePath);
            if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0) return null;
            // Only downscaling happens: a 4000×3000 photo gives scale 0.16 and 640×480, while a
            // 300×200 photo keeps scale 1.
            var scale = double.Min(1, 640.0 / double.Max(decoded.Width, decoded.Height));
            // The floor of 1 keeps thin images drawable: 10000×5 gives a height of 0.32, which
            // rounds to 0 and becomes 1.
            var width = int.Max(1, (int)double.Round(decoded.Width * scale));
            var height = int.Max(1, (int)double.Round(decoded.Height * scale));

            using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            // Surface creation can fail for the given size, and that case also falls back to the
            // sharp photo.
            if (surface is null) return null;
            // Blurring happens at the reduced size, and Clamp repeats edge pixels so the borders
            // don't fade to transparent.
            using var paint = new SKPaint {
                IsAntialias = true,
                FilterQuality = SKFilterQuality.Medium,
                ImageFilter = SKImageFilter.CreateBlur(18f, 18f, SKShaderTileMode.Clamp)
            };
            // Drawing into the target rectangle scales and blurs in one pass.
            surface.Canvas.DrawBitmap(decoded, new SKRect(0, 0, width, height), paint);

            using var image = surface.Snapshot();
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 90);
            if (encoded is null) return null;
            // Writing to a temporary file and then moving it means a later read never meets a
            // half-written cache, and overwrite replaces a stale one.
            var temp = cache + ".tmp";                                  // write aside, then swap in
            using (var stream = File.Create(temp)) encoded.SaveTo(stream);
            File.Move(temp, cache, overwrite: true);
            return cache;
        }
        catch (Exception) {
            // Any decode or file error gives null, and the caller then draws the sharp photo.
            return null;
        }
    }

    /// The wash over the art: `wash` of the page color over `1 − wash` of the art.
    static Rgba BlendVeil(Rgba color, Rgba page, double wash) =>
        wash <= 0 ? color : page.Alpha(wash).Over(color);

    /// <summary>
    /// A single preferences object over the shared file store serves every call, created once when
    /// the class is first used.
    /// </summary>
    static readonly BackdropPrefs _prefs = new(FilePreferences.Shared);
    public static BackdropPrefs Prefs => _prefs;
}
