/*
 * Shows a diagram in a modal dialog where the user can zoom and pan the rendered canvas, read or
 * copy its source, or save the current zoomed picture as a PNG. ShowAsync renders the canvas,
 * wraps it in a padded Grid whose size follows a ScaleTransform, and puts that Grid inside a
 * ScrollViewer. Local closures share the zoom and showsSource state. SetZoom updates the
 * transform, the host size and the label together. The toggle swaps the scroller for a read-only
 * source TextBox in the same Grid cell. Saving passes the scaled host to SavePngAsync, which
 * renders it to pixels and writes them through a FileSavePicker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Taltedex.Core.Transcripts;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using Windows.Graphics.Imaging;
namespace IxdaZo.Controls;
/// <summary>Zoomable dialog for agentic Mermaid flow-graphs — the code-viewer
/// "Maximize" counterpart for diagrams. Same-size artifacts give diagram agents
/// a pan/zoom feedback loop; PNG export closes the disk-persistence gap.</summary>
public static class MermaidDialog
{
    /// <summary>
    /// Zoom runs from 25% to 400% in quarter steps; the buttons move by ZoomStep and SetZoom
    /// clamps, so from 1.0 three Zoom Out clicks reach 0.25 and further clicks stay there.
    /// </summary>
    const double MinZoom = 0.25, MaxZoom = 4.0, ZoomStep = 0.25;

    public static async Task ShowAsync(XamlRoot root, MermaidDiagram diagram)
    {
        // The closures capture this local, so it is the single record of the current scale for the
        // buttons, the label and the host size.
        double zoom = 1.0;
        var scaleTransform = new ScaleTransform { ScaleX = zoom, ScaleY = zoom };

        // Rendered at its natural size; only the transform below scales it.
        var canvas = MermaidRenderer.RenderCanvas(diagram, true);
        // Floors the natural size at 120×80 so a tiny or empty canvas still gives a visible host;
        // a canvas 100 wide becomes 120.
        double naturalW = Math.Max(120, canvas.Width);
        double naturalH = Math.Max(80, canvas.Height);
        // A RenderTransform scales the drawing without changing its layout size, which is why
        // SetZoom also resizes scaledHost by hand.
        canvas.RenderTransform = scaleTransform;

        // The host's logical size tracks the zoom (LayoutTransformControl analog):
        // ScrollViewer scrolls exactly the zoomed extent, pan works both ways.
        var scaledHost = new Grid
        {
            Width = Math.Ceiling(naturalW) + 16, Height = Math.Ceiling(naturalH) + 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = ThemeBrushes.Get("HQCodeFillBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
        };
        scaledHost.Children.Add(canvas);

        // MaxHeight caps the dialog body at 520; a taller zoomed host scrolls instead of growing
        // the dialog.
        var scroller = new ScrollViewer
        {
            Content = scaledHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Auto,
            MinWidth = 520, MinHeight = 320, MaxHeight = 520,
        };

        // Falls back to Consolas when the CodeFont resource is missing or is not a FontFamily.
        var mono = Application.Current.Resources.TryGetValue("CodeFont", out var cf) && cf is FontFamily ff
            ? ff : new FontFamily("Consolas");
        // Uses the same size bounds as the scroller, since the two swap places in one cell.
        var sourceBox = new TextBox
        {
            AcceptsReturn = true, IsReadOnly = true, TextWrapping = TextWrapping.NoWrap,
            Text = diagram.Source, FontFamily = mono, FontSize = 13,
            MinWidth = 520, MinHeight = 320, MaxHeight = 520, Visibility = Visibility.Collapsed,
        };
        // These attached properties drive the TextBox's own scrolling, needed because NoWrap keeps
        // long source lines on one line.
        ScrollViewer.SetHorizontalScrollBarVisibility(sourceBox, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(sourceBox, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(sourceBox, "mermaid.source");

        var zoomLabel = new TextBlock { Text = "100%", FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, MinWidth = 42, TextAlignment = TextAlignment.Center };
        Button zoomOut = new() { Content = "−", MinWidth = 32, Padding = new Thickness(8, 4, 8, 4) };
        AutomationProperties.SetName(zoomOut, "Zoom Out");
        Button zoomIn = new() { Content = "+", MinWidth = 32, Padding = new Thickness(8, 4, 8, 4) };
        AutomationProperties.SetName(zoomIn, "Zoom In");
        Button zoomReset = new() { Content = "100%", Padding = new Thickness(8, 4, 8, 4) };
        AutomationProperties.SetName(zoomReset, "Reset Zoom");
        Button toggleSource = new() { Content = "Source", Padding = new Thickness(10, 4, 10, 4) };
        AutomationProperties.SetAutomationId(toggleSource, "mermaid.toggleSource");
        Button copyBtn = new() { Content = "Copy Source", Padding = new Thickness(10, 4, 10, 4) };
        AutomationProperties.SetAutomationId(copyBtn, "mermaid.copySource");
        Button saveBtn = new() { Content = "Save PNG", Padding = new Thickness(10, 4, 10, 4) };
        AutomationProperties.SetAutomationId(saveBtn, "mermaid.savePng");

        // True while the source text is shown instead of the diagram.
        bool showsSource = false;
        void SetZoom(double next)
        {
            // Rounds to two decimals before clamping, so repeated ±0.25 steps stay exact; 4.0 +
            // 0.25 gives 4.25, which clamps back to 4.0.
            zoom = Math.Clamp(Math.Round(next * 100.0) / 100.0, MinZoom, MaxZoom);
            scaleTransform.ScaleX = zoom;
            scaleTransform.ScaleY = zoom;
            // The host grows to the scaled size rounded up, plus 16 for the 8 px padding on each
            // side; naturalW 300 at zoom 1.5 gives 450 + 16 = 466.
            scaledHost.Width = Math.Ceiling(naturalW * zoom) + 16;
            scaledHost.Height = Math.Ceiling(naturalH * zoom) + 16;
            // Shows whole percent, so 0.75 becomes "75%".
            zoomLabel.Text = $"{(int)Math.Round(zoom * 100)}%";
        }
        zoomOut.Click += (_, _) => SetZoom(zoom - ZoomStep);
        zoomIn.Click += (_, _) => SetZoom(zoom + ZoomStep);
        zoomReset.Click += (_, _) => SetZoom(1.0);
        toggleSource.Click += (_, _) =>
        {
            showsSource = !showsSource;
            sourceBox.Visibility = showsSource ? Visibility.Visible : Visibility.Collapsed;
            scroller.Visibility = showsSource ? Visibility.Collapsed : Visibility.Visible;
            // The zoom buttons and Save PNG are disabled while the source shows; zoom keeps its
            // value, so the diagram returns at the same scale.
            zoomOut.IsEnabled = zoomIn.IsEnabled = zoomReset.IsEnabled = saveBtn.IsEnabled = !showsSource;
            toggleSource.Content = showsSource ? "Diagram" : "Source";
        };
        copyBtn.Click += async (_, _) =>
        {
            // If the clipboard write fails, the button label is left unchanged.
            if (!SafeClipboard.TrySetText(diagram.Source)) return;
            copyBtn.Content = "Copied";
            // Reverts the label after 1.5 s. Exceptions are swallowed because an async event
            // handler has no caller to receive them.
            try { await Task.Delay(1500); copyBtn.Content = "Copy Source"; }
            catch (Exception) { }
        };
        // Passes scaledHost rather than the canvas, so the PNG includes the current zoom, the
        // padding and the fill brush.
        saveBtn.Click += async (_, _) => await SavePngAsync(scaledHost, diagram.KindLabel, saveBtn);

        // Three columns: the zoom controls on the left, a star spacer, and the action buttons
        // pushed to the right.
        var toolbar = new Grid
        {
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 8),
        };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel zoomPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        zoomPanel.Children.Add(zoomOut);
        zoomPanel.Children.Add(zoomLabel);
        zoomPanel.Children.Add(zoomIn);
        zoomPanel.Children.Add(zoomReset);
        StackPanel actionsPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actionsPanel.Children.Add(toggleSource);
        actionsPanel.Children.Add(copyBtn);
        actionsPanel.Children.Add(saveBtn);
        Grid.SetColumn(zoomPanel, 0);
        Grid.SetColumn(actionsPanel, 2);
        toolbar.Children.Add(zoomPanel);
        toolbar.Children.Add(actionsPanel);

        // Both views sit in the same single cell; their Visibility decides which one is seen.
        Grid viewHost = new();
        viewHost.Children.Add(scroller);
        viewHost.Children.Add(sourceBox);
        StackPanel content = new() { Spacing = 4 };
        content.Children.Add(toolbar);
        content.Children.Add(viewHost);

        var dialog = new ContentDialog
        {
            Title = diagram.KindLabel,
            Content = content,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        // Overrides the dialog's width cap for this dialog only, so the 520-wide views and the
        // toolbar fit.
        dialog.Resources["ContentDialogMaxWidth"] = 920.0;
        AutomationProperties.SetAutomationId(dialog, "mermaid.sheet");
        await SafeDialog.ShowAsync(root, dialog);
    }

    // Render the zoomed host (diagram at ScaleX on its 8 px padding) to PNG and
    // hand it to the FileSavePicker.
    static async Task SavePngAsync(FrameworkElement visual, string kindLabel, Button button)
    {
        // The picker is tied to the main window's AppWindow.Id; with no window, nothing is saved
        // and no error is shown.
        var window = App.Window;
        if (window is null) return;
        try
        {
            var rtb = new RenderTargetBitmap();
            await rtb.RenderAsync(visual);
            // A zero-sized render returns before any save dialog opens.
            if (rtb.PixelWidth <= 0 || rtb.PixelHeight <= 0) return;
            // The pixels are captured before the picker opens, so the file holds the view as it
            // was at the moment of the click.
            var pixels = (await rtb.GetPixelsAsync()).ToArray();
            var picker = new FileSavePicker(window.AppWindow.Id)
            {
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                SuggestedFileName = $"mermaid-{kindLabel.ToLowerInvariant().Replace(' ', '-')}",
            };
            picker.FileTypeChoices.Add("PNG image", new List<string> { ".png" });
            var file = await picker.PickSaveFileAsync();
            // A cancelled picker returns null; a file with no path is also skipped.
            if (file is null || string.IsNullOrEmpty(file.Path)) return;

            // FileMode.Create truncates any existing file the user chose to overwrite.
            await using var fs = new FileStream(file.Path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 64 * 1024, useAsync: true);
            using var stream = fs.AsRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // Writes the pixels as premultiplied BGRA at 96 DPI, at the rendered pixel size.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)rtb.PixelWidth, (uint)rtb.PixelHeight, 96, 96, pixels);
            await encoder.FlushAsync();
            // Gives brief feedback on the button, the same way the copy action does.
            button.Content = "Saved";
            await Task.Delay(1500);
            button.Content = "Save PNG";
        }
        catch (Exception ex)
        {
            // Logs any failure in rendering, picking or writing under "mermaid" instead of letting
            // it escape the click handler.
            AppLog.Error("mermaid", ex);
        }
    }
}
