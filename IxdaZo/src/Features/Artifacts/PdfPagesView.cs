/*
 * Shows a PDF file as a vertical, zoomable stack of page images that Windows.Data.Pdf renders to
 * bitmaps. The constructor places a scroll viewer over a shared stack panel, with a progress ring
 * on top. Pages are rendered only on the first Loaded event. On an error, an error view is added,
 * and the ring is hidden in both cases.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Artifacts;

// Renders a PDF with the OS's own PDF renderer (Windows.Data.Pdf).
internal sealed class PdfPagesView : Grid
{
    /// <summary>
    /// Each rendered page is appended here in page order; the panel is the scroll viewer's content.
    /// </summary>
    private readonly StackPanel _pages = new()
    {
        Spacing = 12,
        HorizontalAlignment = HorizontalAlignment.Center,
        Padding = new Thickness(16),
    };

    public PdfPagesView(string file)
    {
        Background = Look.Brush("SolidBackgroundFillColorSecondaryBrush");
        var scroll = new ScrollViewer
        {
            Content = _pages,
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = 0.5f,
            MaxZoomFactor = 5f,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
        };
        AutomationProperties.SetAutomationId(scroll, "artifact.pdf");
        Children.Add(scroll);
        var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28 };
        Children.Add(ring);

        var started = false; // Loaded can fire again after a reparent
        Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            try
            {
                var pdf = await PdfDocument.LoadFromFileAsync(await StorageFile.GetFileFromPathAsync(file));
                for (uint i = 0; i < pdf.PageCount; i++)
                using (var page = pdf.GetPage(i))
                using (var stream = new InMemoryRandomAccessStream())
                {
                    // Render wide enough to stay crisp when the user zooms in.
                    var width = (uint)Math.Clamp(page.Size.Width * 2, 600, 1800);
                    // Example: a page 612 wide renders 1224 pixels wide, while widths of 200 and
                    // 1000 clamp to 600 and 1800.
                    await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = width });
                    var image = new BitmapImage();
                    await image.SetSourceAsync(stream);
                    // Display width depends only on the page size, not on the bitmap width, so
                    // Stretch.Uniform scales the bitmap to fit; a 612-wide page shows about 814
                    // wide.
                    var grass = new Image { Source = image, Width = page.Size.Width * 1.33, Stretch = Stretch.Uniform };
                    // The zero-based index is shifted to one-based, so index 0 reads "Page 1 of
                    // 3".
                    AutomationProperties.SetName(grass, $"Page {i + 1} of {pdf.PageCount}");
                    _pages.Children.Add(new Border
                    {
                        Child = grass,
                        Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                        BorderBrush = Look.Brush("CardStrokeColorDefaultBrush"),
                        BorderThickness = new Thickness(1),
                    });
                }
            }
            catch (Exception ex)
            {
                // Pages rendered before the failure stay in the panel beneath the added error
                // view.
                ArtifactActions.Log($"pdf failed: {ex.GetType().Name}");
                Children.Add(Look.State("\uE9CE", "Couldn’t Open This File", "This PDF couldn’t be read."));
            }
            ring.IsActive = false;
            ring.Visibility = Visibility.Collapsed;
        };
    }
}
