using Taltedex.Core.Transcripts;
using Taltedex.Typeset;
using IxdaZo.Features.Settings;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI;

namespace IxdaZo.Controls;

/// <summary>
/// Renders transcript maths as ordinary images beside ordinary text.
///
/// A run becomes an <see cref="Image"/> in an
/// <see cref="InlineUIContainer"/>, so the paragraph flows around it.
///
/// <para>
/// The identity (a <see cref="Shown"/> record per image) is kept per
/// image, and the bitmap is cached per ink and scale.
/// </para>
/// </summary>
public static class MathPictures
{
    /// <summary>
    /// Entries live only as long as their Image, so nothing has to remove them.
    /// </summary>
    private static readonly ConditionalWeakTable<Image, Shown> Pictures = new();

    /// <summary>
    /// The image's identity, keyed by the <see cref="Image"/> itself.
    /// An <see cref="Image"/> is not a <see cref="TextElement"/>, so the
    /// text header's element storage cannot carry this.
    /// </summary>
    /// <param name="Run">The run this image shows.</param>
    /// <param name="Image">The image itself.</param>
    public sealed record Shown(MathRun Run, Image Image)
    {
        /// <summary>The scale the bitmap was drawn at.</summary>
        public double Scale { get; internal set; }

        /// <summary>
        /// The typeset behind the bitmap, when this image drew it.
        /// </summary>
        public MathPicture? Picture { get; internal set; }

        /// <summary>
        /// The ink the bitmap was drawn in.
        /// </summary>
        public MathColor Ink { get; internal set; }

        /// <summary>
        /// The run's own container, once the image is placed inline;
        /// null for a bare image.
        /// </summary>
        public InlineUIContainer? Container { get; internal set; }
    }

    /// <summary>The <see cref="Shown"/> record of an image, or null.</summary>
    /// <param name="image">The image.</param>
    public static Shown? Of(Image image) =>
        Pictures.TryGetValue(image, out var shown) ? shown : null;

    /// <summary>
    /// The ink a maths image is drawn in: its run's own text colour,
    /// else the nearest text or control foreground above it, else the
    /// theme's primary text colour.
    /// </summary>
    /// <param name="element">The element.</param>
    /// <returns>The colour a <see cref="MathPicture"/> is drawn in there.</returns>
    internal static MathColor InkOf(FrameworkElement element)
    {
        // A run knows its own colour. Asking the tree is the fallback.
        if (element is Image { } image && Of(image) is { Container: { } container } &&
            TextInk(container) is { } own)
            return Colour(own);

        // The walk starts at the element itself.
        for (DependencyObject? up = element; up is not null; up = VisualTreeHelper.GetParent(up))
        {
            var brush = up switch
            {
                RichTextBlock text => text.Foreground,
                TextBlock text => text.Foreground,
                Control control => control.Foreground,
                _ => null,
            };
            // Only a solid brush gives one colour, so any other brush is passed over for the next
            // ancestor.
            if (brush is SolidColorBrush set)
                return Colour(set);
        }

        // No text above it: what the resources say the ink is then.
        if (ThemeBrushes.Get("TextFillColorPrimaryBrush") is SolidColorBrush primary)
            return Colour(primary);

        return element.ActualTheme == ElementTheme.Dark
            ? new MathColor(255, 255, 255, 255)
            : new MathColor(0, 0, 0, 228);
    }

    /// <summary>
    /// The colour a run will be read in: its own ink, where the widget
    /// sets one, or the colour the run's text inherits down the chain
    /// its paragraph sits in, up to the surface's own. Null where the
    /// answer is "whatever the theme's text ink is", which
    /// <see cref="InkOf"/> then asks of the resources.
    /// </summary>
    /// <param name="element">A run, or the tiles drawn from one.</param>
    public static SolidColorBrush? TextInk(TextElement? element)
    {
        var cursor = element as DependencyObject;
        // The depth limit bounds the walk even if parents never end in a RichTextBlock.
        for (var depth = 0; cursor is TextElement text && depth < 16; depth++)
        {
            // Only a locally set brush counts here. An inherited one is found by walking up to the
            // parents.
            if (text.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush own)
                return own;

            // An unparented run points at itself.
            var parent = text.ElementStart?.Parent;
            // Without this break the walk would keep visiting the same run until the depth limit.
            if (ReferenceEquals(parent, text))
                break;
            cursor = parent;
        }

        // Otherwise the surface the walk reached, or the one the
        // content sits in.
        return ((cursor as RichTextBlock)
            ?? (element!.ContentStart?.VisualParent as RichTextBlock))
            ?.Foreground as SolidColorBrush;
    }

    private static MathColor Colour(SolidColorBrush solid)
    {
        // The brush's Opacity multiplies the colour's own alpha.
        var color = solid.Color;
        // The brush's Opacity is clamped to 0..1 first. For example, A 200 with Opacity 0.5 gives
        // alpha 100.
        var alpha = (byte)Math.Round(
            color.A * Math.Clamp(solid.Opacity, 0d, 1d));
        return new MathColor(color.R, color.G, color.B, alpha);
    }

    /// <summary>
    /// The image wrapped in its inline container.
    /// </summary>
    /// <param name="run">The run.</param>
    public static InlineUIContainer Inline(MathRun run)
    {
        var image = Create(run);
        var container = new InlineUIContainer { Child = image };
        if (Of(image) is { } shown)
            shown.Container = container;
        return container;
    }

    /// <summary>
    /// The image itself, drawn when it loads and redrawn when the theme
    /// or the rasterisation scale changes.
    /// </summary>
    /// <param name="run">The run.</param>
    /// <returns>The image.</returns>
    public static Image Create(MathRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var image = new Image
        {
            Width = run.Width,
            Height = run.Height,
            Stretch = Stretch.Fill,
            Margin = run.Block
                ? new Thickness(0)
                : new Thickness(0, 0, 0, -run.BaselineDrop),
            IsHitTestVisible = false,
        };
        // Screen readers announce the run's source text.
        AutomationProperties.SetName(image, run.Source);

        var shown = new Shown(run, image);
        Pictures.AddOrUpdate(image, shown);

        // Each image gets its own cache, so going back to an earlier ink or scale reuses that
        // image's bitmap without drawing again.
        var cache = new MathInkCache<WriteableBitmap>();
        XamlRoot? watched = null;

        void Draw()
        {
            // Without a root or a fit nothing is drawn, and the next Loaded tries again.
            if (image.XamlRoot is not { } root || run.Fit is not { } fit)
                return;
            // A scale of zero or below falls back to 1.
            var scale = root.RasterizationScale > 0 ? root.RasterizationScale : 1;
            var ink = InkOf(image);
            var key = MathInkCache<WriteableBitmap>.Key(
                ink.R, ink.G, ink.B, ink.A, scale);
            try
            {
                // The typeset is only drawn when the bitmap for this ink
                // and scale is not already cached.
                MathPicture? drawn = null;
                // The factory runs only on a cache miss, so drawn stays null when the bitmap came
                // from the cache.
                var bitmap = cache.Get(key, () =>
                {
                    drawn = MathEngine.Draw(fit, ink, scale);
                    return drawn is null ? null : Bitmap(drawn);
                });
                // When the engine draws nothing, the previous Source stays in place.
                if (bitmap is null)
                    return;
                image.Source = bitmap;
                shown.Scale = scale;
                shown.Ink = ink;
                // On a cache hit, Picture keeps the typeset from the last real draw.
                if (drawn is not null)
                    shown.Picture = drawn;
            }
            catch (Exception ex)
            {
                // A failed draw is logged, and the image keeps whatever Source it had.
                IxdaZo.Services.AppLog.Error("math", ex);
            }
        }

        // Subscriptions are dropped on unload and taken again on load.
        image.Loaded += (_, _) =>
        {
            // Removing before adding keeps repeated Loaded events from subscribing Draw twice.
            ThemeService.Changed -= Draw;
            ThemeService.Changed += Draw;
            // The image may load under a different XamlRoot than before, so the old root's handler
            // is dropped first.
            if (watched != image.XamlRoot)
            {
                if (watched != null)
                    watched.Changed -= OnRootChanged;
                watched = image.XamlRoot;
                if (watched != null)
                    watched.Changed += OnRootChanged;
            }
            Draw();
        };
        image.Unloaded += (_, _) =>
        {
            ThemeService.Changed -= Draw;
            if (watched != null)
                watched.Changed -= OnRootChanged;
            watched = null;
        };
        void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
        {
            // Only a scale change needs a new bitmap.
            if (sender.RasterizationScale != shown.Scale)
                Draw();
        }
        image.ActualThemeChanged += (_, _) => Draw();
        return image;
    }

    /// <summary>
    /// The typeset's pixels as a <see cref="WriteableBitmap"/>, copied
    /// row by row.
    /// </summary>
    /// <param name="picture">The picture.</param>
    private static WriteableBitmap Bitmap(MathPicture picture)
    {
        var bitmap = new WriteableBitmap(picture.Width, picture.Height);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            var row = picture.Width * 4;
            // Stride can be wider than Width*4, so only the pixel bytes of each row are copied.
            // For example, Width 10 with Stride 48 copies 40 bytes per row and skips 8 bytes of
            // padding.
            for (var y = 0; y < picture.Height; y++)
                stream.Write(picture.Bgra, y * picture.Stride, row);
        }
        // Without Invalidate the image keeps showing the bitmap's earlier contents.
        bitmap.Invalidate();
        return bitmap;
    }
}
