/*
 * Runs a modal editor that lets the user mark up one image and returns the flattened result only
 * when the user sends it to the chat. The single ShowAsync method builds every control in code.
 * Local functions and event lambdas share its captured state: the markup document, the active tool
 * and color, the stroke in progress, and the pin being edited. Pointer events build strokes and
 * pins, and every change goes through Redraw to rebuild the overlay and UpdateUi to sync the
 * buttons. On Send or Save Copy, the image grid with its overlay is rendered to a PNG in a fresh
 * temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Taltedex.Core.Attachments;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Attachments;

/// <summary>Markup tool + color palette + draw surface + notes over the image.</summary>
internal static class ImageMarkupDialog
{
    /// <summary>
    /// FlattenedPath points to a PNG inside a temporary folder created for that compose call,
    /// FileName is that file's name, and Prompt is the text built from the edit note and the pins.
    /// </summary>
    public sealed record Result(string FlattenedPath, string FileName, string Prompt);

    /// <summary>
    /// Returns null when the dialog is cancelled or closed after Save Copy, and returns the Result
    /// only when it closes through the primary button. With canSendToChat false the primary button
    /// is hidden, so the result is always null.
    /// </summary>
    public static async Task<Result?> ShowAsync(
        XamlRoot root, string imagePath, string imageName, Window? ownerWindow,
        bool canSendToChat = true)
    {
        // The document owns the committed strokes and pins and the undo history; the locals after
        // it hold transient pointer and selection state that every closure below reads and writes.
        var doc = new ImageMarkupDocument();
        ImageMarkupTool activeTool = ImageMarkupTool.Pen;
        ImageMarkupColor activeColor = ImageMarkupColor.Red;
        ImageMarkupStroke? activeStroke = null;
        // The same list object is handed to activeStroke, so points that PointerMoved appends show
        // up in the in-progress stroke without rebuilding it.
        List<ImageMarkupPoint>? activePoints = null;
        uint activePointerId = 0;
        bool pointerDown = false;

        // Falls back to 800 x 600 when the header can't be read; the decoded bitmap further down
        // replaces these values once it reports a positive size.
        var (imgW, imgH) = ImageHeader.PixelSizeOfFile(imagePath) ?? (800, 600);

        var photo = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        var overlay = new Canvas
        {
            Background = new SolidColorBrush(Colors.Transparent),
        };

        // The photo and the transparent overlay are stacked in one grid of identical size, so
        // canvas coordinates line up with the displayed image and the grid can be rendered as a
        // single flattened picture.
        var compositeGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.Black),
        };
        compositeGrid.Children.Add(photo);
        compositeGrid.Children.Add(overlay);

        var artboard = new Grid
        {
            Background = new SolidColorBrush(Colors.Black),
            MinWidth = 520,
            MinHeight = 320,
            MaxWidth = 760,
            MaxHeight = 460,
            CornerRadius = new CornerRadius(8),
        };
        artboard.Children.Add(compositeGrid);
        AutomationProperties.SetAutomationId(overlay, "markup.canvas");
        // Fits the image inside the artboard while keeping its aspect ratio, then gives the image,
        // overlay and grid that exact size. Example: a 1600 x 900 image in a 760 x 460 artboard
        // gives scale min(0.475, 0.511) = 0.475, so the box is 760 x 427.
        artboard.SizeChanged += (_, e) =>
        {
            var available = e.NewSize;
            // Early layout passes can report sizes near zero; this skip leaves the overlay without
            // a width, which Redraw and the pointer handlers then treat as not ready.
            if (available.Width <= 1 || available.Height <= 1 || imgW <= 0 || imgH <= 0) return;
            var scale = Math.Min(available.Width / imgW, available.Height / imgH);
            // Flooring keeps the box inside the artboard, and 40 is the smallest side the box can
            // get even for extreme aspect ratios.
            double w = Math.Max(40, Math.Floor(imgW * scale));
            double h = Math.Max(40, Math.Floor(imgH * scale));
            compositeGrid.Width = w;
            compositeGrid.Height = h;
            photo.Width = w;
            photo.Height = h;
            overlay.Width = w;
            overlay.Height = h;
            // Marks are redrawn at the new size, because their points are converted with the
            // overlay's current width and height on every draw.
            Redraw();
        };

        // pendingPinPoint is where the user last clicked with the pin tool, and editingPin is the
        // pin found near that click, or null when a new pin is being placed.
        ImageMarkupPoint? pendingPinPoint = null;
        ImageMarkupPin? editingPin = null;

        var pinBar = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
        var pinBarTitle = new TextBlock
        {
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var pinNoteInput = new TextBox
        {
            PlaceholderText = "e.g., Remove the background lamp",
            MinWidth = 220,
        };
        AutomationProperties.SetAutomationId(pinNoteInput, "markup.pin.field");
        var pinSaveBtn = new Button { Content = "Save Pin", Style = ThemeBrushes.Res<Style>("AccentButtonStyle") };
        var pinRemoveBtn = new Button { Content = "Remove Pin", Visibility = Visibility.Collapsed };
        var pinCancelBtn = new Button { Content = "Cancel" };
        var pinBarGrid = new Grid { ColumnSpacing = 8 };
        pinBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pinBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pinBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pinBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pinBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(pinBarTitle, 0);
        Grid.SetColumn(pinNoteInput, 1);
        Grid.SetColumn(pinSaveBtn, 2);
        Grid.SetColumn(pinRemoveBtn, 3);
        Grid.SetColumn(pinCancelBtn, 4);
        pinBarGrid.Children.Add(pinBarTitle);
        pinBarGrid.Children.Add(pinNoteInput);
        pinBarGrid.Children.Add(pinSaveBtn);
        pinBarGrid.Children.Add(pinRemoveBtn);
        pinBarGrid.Children.Add(pinCancelBtn);
        pinBar.Child = pinBarGrid;

        // ---------- Undo / Redo / Clear ----------
        var undoBtn = new Button { Content = new FontIcon { Glyph = "\uE7A7", FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6) };
        ToolTipService.SetToolTip(undoBtn, "Undo");
        AutomationProperties.SetName(undoBtn, "Undo");
        AutomationProperties.SetAutomationId(undoBtn, "markup.undo");
        var redoBtn = new Button { Content = new FontIcon { Glyph = "\uE7A6", FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6) };
        ToolTipService.SetToolTip(redoBtn, "Redo");
        AutomationProperties.SetName(redoBtn, "Redo");
        AutomationProperties.SetAutomationId(redoBtn, "markup.redo");
        var clearBtn = new Button { Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6) };
        ToolTipService.SetToolTip(clearBtn, "Clear Markup");
        AutomationProperties.SetName(clearBtn, "Clear Markup");
        AutomationProperties.SetAutomationId(clearBtn, "markup.clear");

        var statusText = new TextBlock
        {
            FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };

        var noteBox = new TextBox { PlaceholderText = "Add edit note (optional)…" };
        AutomationProperties.SetAutomationId(noteBox, "markup.note");

        var pinsBadge = new TextBlock
        {
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(pinsBadge, "markup.pinsBadge");

        // Stays null until the dialog is built further down, so UpdateUi skips the primary-button
        // rule on any call made before then.
        ContentDialog? dialog = null;
        var toolButtons = new Dictionary<ImageMarkupTool, ToggleButton>();
        var colorButtons = new Dictionary<ImageMarkupColor, Button>();

        // Discards every shape and rebuilds the overlay from scratch. Committed strokes go first,
        // then the stroke being dragged, then pins last so their badges sit on top. minSide sets
        // line widths and badge sizes, so marks scale with the smaller side of the displayed
        // image.
        void Redraw()
        {
            overlay.Children.Clear();
            double cw = overlay.Width, ch = overlay.Height;
            // Width is NaN until the first SizeChanged has sized the overlay, so nothing is drawn
            // before layout.
            if (double.IsNaN(cw) || double.IsNaN(ch) || cw <= 1 || ch <= 1) return;
            double minSide = Math.Min(cw, ch);

            foreach (var stroke in doc.Strokes)
                DrawStroke(overlay, stroke, cw, ch, minSide);
            if (activeStroke != null) DrawStroke(overlay, activeStroke, cw, ch, minSide);

            foreach (var pin in doc.Pins)
                DrawPin(overlay, pin, cw, ch, minSide);
        }

        // Clearing both fields matters, because Save reads them to choose between updating a pin
        // and adding one.
        void DismissPinBar()
        {
            pendingPinPoint = null;
            editingPin = null;
            pinBar.Visibility = Visibility.Collapsed;
        }

        // Called with existing set to a pin near the click, or null to add a new one. The bar
        // title, the prefilled note and the Remove button visibility all follow from that choice.
        void BeginPinEdit(ImageMarkupPoint pt, ImageMarkupPin? existing)
        {
            pendingPinPoint = pt;
            editingPin = existing;
            pinBarTitle.Text = existing != null ? $"Edit Pin {existing.Number}" : "Add Pin Note";
            pinNoteInput.Text = existing?.Note ?? "";
            pinRemoveBtn.Visibility = existing != null ? Visibility.Visible : Visibility.Collapsed;
            pinBar.Visibility = Visibility.Visible;
            pinNoteInput.Focus(FocusState.Programmatic);
        }

        // Derives all button states from the document and the selection, so each handler calls it
        // after changing either. Send is enabled only when there is markup or a non-blank note;
        // with sending disabled the primary button is left alone.
        void UpdateUi()
        {
            undoBtn.IsEnabled = doc.CanUndo;
            redoBtn.IsEnabled = doc.CanRedo;
            clearBtn.IsEnabled = !doc.IsEmpty;
            // Reapplies IsChecked on every tool button, because a ToggleButton flips itself when
            // clicked; clicking the active tool again would otherwise uncheck it.
            foreach (var kv in toolButtons) kv.Value.IsChecked = kv.Key == activeTool;
            foreach (var kv in colorButtons)
            {
                bool on = kv.Key == activeColor;
                kv.Value.BorderThickness = new Thickness(on ? 3 : 1);
                kv.Value.BorderBrush = new SolidColorBrush(on ? Colors.White : Windows.UI.Color.FromArgb(160, 200, 200, 200));
            }
            var count = doc.Pins.Count;
            pinsBadge.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Badge text example: 1 gives "1 pin" and 3 gives "3 pins"; at zero the badge is
            // hidden.
            pinsBadge.Text = count == 1 ? "1 pin" : $"{count} pins";
            if (dialog != null && canSendToChat)
                dialog.IsPrimaryButtonEnabled = !doc.IsEmpty || !string.IsNullOrWhiteSpace(noteBox.Text);
        }

        // Walks the pins from last to first, so when badges overlap the one drawn on top wins. The
        // hit radius is 24 canvas pixels from the pin centre: a click 10 px right and 20 px down
        // is 22.4 away and matches.
        static ImageMarkupPin? FindPinNear(IReadOnlyList<ImageMarkupPin> pins, Point location, double w, double h)
        {
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var (cx, cy) = pins[i].Point.ToCanvas(w, h);
                if (double.Hypot(location.X - cx, location.Y - cy) <= 24) return pins[i];
            }
            return null;
        }

        // Builds the shapes for one stroke in canvas coordinates. The color bytes include the
        // stroke's opacity, so highlighter strokes stay translucent. A stroke with no points draws
        // nothing.
        static void DrawStroke(Canvas canvas, ImageMarkupStroke stroke, double w, double h, double minSide)
        {
            if (stroke.Points.Count == 0) return;
            var (r, g, b, a) = ImageMarkupColors.Bytes(stroke.Color, stroke.Opacity);
            var brush = new SolidColorBrush(Windows.UI.Color.FromArgb(a, r, g, b));
            double lineWidth = ImageMarkupDocument.LineWidth(stroke.WidthRatio, minSide);

            switch (stroke.Tool)
            {
                case ImageMarkupTool.Pen:
                case ImageMarkupTool.Highlighter:
                    // A press-and-release with no movement leaves one point; it is drawn as a
                    // filled circle of the line width, centred on that point.
                    if (stroke.Points.Count == 1)
                    {
                        var (cx, cy) = stroke.Points[0].ToCanvas(w, h);
                        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = lineWidth, Height = lineWidth, Fill = brush };
                        Canvas.SetLeft(dot, cx - lineWidth / 2);
                        Canvas.SetTop(dot, cy - lineWidth / 2);
                        canvas.Children.Add(dot);
                        return;
                    }
                    var poly = new Microsoft.UI.Xaml.Shapes.Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = lineWidth,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Points = new PointCollection(),
                    };
                    foreach (var pt in stroke.Points)
                    {
                        var (cx, cy) = pt.ToCanvas(w, h);
                        poly.Points.Add(new Point(cx, cy));
                    }
                    canvas.Children.Add(poly);
                    break;
                // An arrow uses only the first and last points: a round-capped line plus a filled
                // triangular head.
                case ImageMarkupTool.Arrow:
                    if (stroke.Points.Count < 2) break;
                    var (sx, sy) = stroke.Points[0].ToCanvas(w, h);
                    var (ex, ey) = stroke.Points[^1].ToCanvas(w, h);
                    canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
                    {
                        X1 = sx, Y1 = sy, X2 = ex, Y2 = ey,
                        Stroke = brush,
                        StrokeThickness = lineWidth,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    });
                    // The head's wings sit at angle ± 30 degrees and reach back from the tip by
                    // head length. When lineWidth is 4, the head is max(12, 15.2) = 15.2 px.
                    double angle = Math.Atan2(ey - sy, ex - sx);
                    // No head is drawn for arrows 4 px or shorter, where the head would swamp the
                    // line.
                    if (double.Hypot(ex - sx, ey - sy) > 4)
                    {
                        double head = Math.Max(12, lineWidth * 3.8);
                        var p1 = new Point(ex - head * Math.Cos(angle - Math.PI / 6),
                                           ey - head * Math.Sin(angle - Math.PI / 6));
                        var p2 = new Point(ex - head * Math.Cos(angle + Math.PI / 6),
                                           ey - head * Math.Sin(angle + Math.PI / 6));
                        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Polygon
                        {
                            Fill = brush,
                            Points = new PointCollection { new Point(ex, ey), p1, p2 },
                        });
                    }
                    break;
                // Any two opposite corners work, because width and height are taken as absolute
                // values and the position as the smaller coordinates.
                case ImageMarkupTool.Box:
                    if (stroke.Points.Count < 2) break;
                    var (rx1, ry1) = stroke.Points[0].ToCanvas(w, h);
                    var (rx2, ry2) = stroke.Points[^1].ToCanvas(w, h);
                    double rw = Math.Abs(rx2 - rx1), rh = Math.Abs(ry2 - ry1);
                    // The corner radius is 15% of the shorter side, at most 10. A 200 x 40 box
                    // gets 6, and a 10 x 10 box gets 1.5.
                    double cornerRadius = Math.Min(10, Math.Min(rw, rh) * 0.15);
                    var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
                    {
                        Width = rw, Height = rh,
                        Stroke = brush,
                        StrokeThickness = lineWidth,
                        RadiusX = cornerRadius, RadiusY = cornerRadius,
                    };
                    Canvas.SetLeft(rect, Math.Min(rx1, rx2));
                    Canvas.SetTop(rect, Math.Min(ry1, ry2));
                    canvas.Children.Add(rect);
                    break;
            }
        }

        // Draws a numbered disc centred on the pin point, with its size taken from minSide. Yellow
        // and green discs get black digits for contrast, and all other colors get white.
        static void DrawPin(Canvas canvas, ImageMarkupPin pin, double w, double h, double minSide)
        {
            var (cx, cy) = pin.Point.ToCanvas(w, h);
            var diameter = ImageMarkupDocument.BadgeDiameter(minSide);
            var (r, g, b, _) = ImageMarkupColors.Bytes(pin.Color, 1);
            var dark = pin.Color is ImageMarkupColor.Yellow or ImageMarkupColor.Green;
            var foreground = dark ? Colors.Black : Colors.White;

            var badge = new Border
            {
                Width = diameter,
                Height = diameter,
                CornerRadius = new CornerRadius(diameter / 2),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b)),
                BorderBrush = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(Math.Max(1.5, diameter * 0.08)),
                Child = new TextBlock
                {
                    Text = pin.Number.ToString(),
                    FontSize = Math.Max(13, diameter * 0.54),
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(foreground),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            Canvas.SetLeft(badge, cx - diameter / 2);
            Canvas.SetTop(badge, cy - diameter / 2);
            canvas.Children.Add(badge);
        }

        // Editing changes only the note of the existing pin, which keeps its position and color. A
        // new pin takes the click point and the color active at save time.
        pinSaveBtn.Click += (_, _) =>
        {
            if (editingPin != null)
                doc.UpdatePin(editingPin.Id, pinNoteInput.Text);
            else if (pendingPinPoint is { } pt)
                doc.AddPin(pt, activeColor, pinNoteInput.Text);
            DismissPinBar();
            Redraw();
            UpdateUi();
        };
        pinRemoveBtn.Click += (_, _) =>
        {
            if (editingPin != null) doc.RemovePin(editingPin.Id);
            DismissPinBar();
            Redraw();
            UpdateUi();
        };
        // Cancel touches neither the document nor the drawing, so only the bar is hidden.
        pinCancelBtn.Click += (_, _) => DismissPinBar();

        // Redraws only when the document reports that something was undone. The pin bar is
        // dismissed because the pin being edited may no longer exist.
        undoBtn.Click += (_, _) =>
        {
            if (doc.Undo())
            {
                DismissPinBar();
                Redraw();
                UpdateUi();
            }
        };
        redoBtn.Click += (_, _) =>
        {
            if (doc.Redo())
            {
                DismissPinBar();
                Redraw();
                UpdateUi();
            }
        };
        clearBtn.Click += (_, _) =>
        {
            doc.Clear();
            DismissPinBar();
            Redraw();
            UpdateUi();
        };
        // Typing a note can enable or disable Send, since a note alone is enough to send.
        noteBox.TextChanged += (_, _) => UpdateUi();

        // ---------- Pointer events ----------
        overlay.PointerPressed += (_, e) =>
        {
            // The hit position is converted to a document point with the overlay's current size.
            // If layout hasn't sized the overlay yet, the press is ignored.
            var position = e.GetCurrentPoint(overlay).Position;
            double cw = overlay.Width, ch = overlay.Height;
            if (double.IsNaN(cw) || double.IsNaN(ch) || cw <= 1 || ch <= 1) return;
            var point = ImageMarkupPoint.FromCanvas(position.X, position.Y, cw, ch);

            // The pin tool never starts a stroke. A press near an existing pin opens it for
            // editing, and anywhere else opens the bar to add a pin at that point.
            if (activeTool == ImageMarkupTool.Pin)
            {
                var existing = FindPinNear(doc.Pins, position, cw, ch);
                BeginPinEdit(point, existing);
                e.Handled = true;
                return;
            }

            DismissPinBar();
            pointerDown = true;
            activePointerId = e.Pointer.PointerId;
            // Capturing the pointer keeps move and release events coming when the drag leaves the
            // canvas, so the stroke always ends through FinishStroke.
            overlay.CapturePointer(e.Pointer);
            activePoints = new List<ImageMarkupPoint> { point };
            // The stroke is drawn live from the first point; it reaches the document only when the
            // drag finishes.
            activeStroke = new ImageMarkupStroke(
                activeTool, activeColor,
                ImageMarkupTools.DefaultWidthRatio(activeTool),
                activePoints);
            Redraw();
            e.Handled = true;
        };

        overlay.PointerMoved += (_, e) =>
        {
            // Ignores moves without a press, and moves from any other pointer than the one that
            // started the stroke, such as a second finger.
            if (!pointerDown || e.Pointer.PointerId != activePointerId
                || activePoints == null || activeStroke == null) return;
            var position = e.GetCurrentPoint(overlay).Position;
            double cw = overlay.Width, ch = overlay.Height;
            if (double.IsNaN(cw) || double.IsNaN(ch) || cw <= 1 || ch <= 1) return;
            var point = ImageMarkupPoint.FromCanvas(position.X, position.Y, cw, ch);

            // Arrow and rectangle keep only their two defining points;
            // pen and highlighter keep every sampled point.
            if (activeStroke.Tool is ImageMarkupTool.Arrow or ImageMarkupTool.Box)
            {
                // The first move adds the end point; later moves overwrite it, so the shape
                // follows the pointer and never holds more than two points.
                if (activePoints.Count <= 1) activePoints.Add(point);
                else activePoints[1] = point;
            }
            else if (activePoints.Count < 4000 && activePoints[^1] != point)
            {
                // Pen strokes skip a point equal to the last one and stop growing at 4000 points;
                // further movement is then dropped.
                activePoints.Add(point);
            }
            Redraw();
            e.Handled = true;
        };

        // Shared by release, cancel and capture loss. The pointer check makes only the first of
        // these events for the active pointer take effect.
        void FinishStroke(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, bool cancel)
        {
            if (!pointerDown || e.Pointer.PointerId != activePointerId) return;
            // The flag is cleared before releasing capture, so the PointerCaptureLost that the
            // release can raise re-enters this method and returns at the guard.
            pointerDown = false;
            overlay.ReleasePointerCapture(e.Pointer);
            var stroke = activeStroke;
            var points = activePoints;
            activeStroke = null;
            activePoints = null;

            // A cancelled pointer throws the stroke away, while release and capture loss keep it.
            if (!cancel && stroke != null && points is { Count: > 0 })
            {
                bool commit = true;
                // A stroke that never moved past a few pixels is a stray graze, not a mark,
                // except for pen/highlighter dots which are intentional.
                if (stroke.Tool is ImageMarkupTool.Arrow or ImageMarkupTool.Box)
                {
                    if (points.Count < 2) commit = false;
                    else
                    {
                        var (ax, ay) = points[0].ToCanvas(overlay.Width, overlay.Height);
                        var (bx, by) = points[^1].ToCanvas(overlay.Width, overlay.Height);
                        // The two ends must be at least 6 canvas pixels apart. For example, ends
                        // at (10, 10) and (13, 14) are 5 apart, so the stroke is dropped.
                        commit = double.Hypot(bx - ax, by - ay) >= 6;
                    }
                }
                if (commit)
                    doc.AddStroke(stroke with { Points = [.. points] });
            }
            // Runs even when nothing was committed, so a discarded stroke disappears from the
            // overlay.
            Redraw();
            UpdateUi();
        }

        overlay.PointerReleased += (_, e) => FinishStroke(e, false);
        overlay.PointerCanceled += (_, e) => FinishStroke(e, true);
        overlay.PointerCaptureLost += (_, e) => FinishStroke(e, false);

        // ---------- Tool selector ----------
        var toolStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        foreach (var tool in ImageMarkupTools.All)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            label.Children.Add(new FontIcon { Glyph = ImageMarkupTools.Glyph(tool), FontSize = 13 });
            label.Children.Add(new TextBlock { Text = ImageMarkupTools.Title(tool), FontSize = 12 });
            var tb = new ToggleButton
            {
                Content = label,
                Padding = new Thickness(10, 5, 10, 5),
                CornerRadius = new CornerRadius(14),
            };
            AutomationProperties.SetName(tb, ImageMarkupTools.Title(tool));
            AutomationProperties.SetAutomationId(tb, "markup.tool." + ImageMarkupTools.Raw(tool));
            // Changing tools closes any open pin bar, so a pending pin can't be saved under a
            // different tool.
            tb.Click += (_, _) => { activeTool = tool; DismissPinBar(); UpdateUi(); };
            toolButtons[tool] = tb;
            toolStack.Children.Add(tb);
        }

        var colorStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        foreach (var color in ImageMarkupColors.All)
        {
            var (cr, cg, cb_, ca) = ImageMarkupColors.Bytes(color, 1);
            var swatch = new Button
            {
                Width = 26, Height = 26,
                MinWidth = 26, MinHeight = 26,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(ca, cr, cg, cb_)),
            };
            ToolTipService.SetToolTip(swatch, ImageMarkupColors.Title(color));
            AutomationProperties.SetName(swatch, ImageMarkupColors.Title(color));
            AutomationProperties.SetAutomationId(swatch, "markup.color." + ImageMarkupColors.Raw(color));
            // The chosen color applies to strokes started afterwards and to pins saved afterwards;
            // existing marks keep their color.
            swatch.Click += (_, _) => { activeColor = color; UpdateUi(); };
            colorButtons[color] = swatch;
            colorStack.Children.Add(swatch);
        }

        var toolbar = new Grid { ColumnSpacing = 8 };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(toolStack, 0);
        var historyPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        historyPanel.Children.Add(undoBtn);
        historyPanel.Children.Add(redoBtn);
        historyPanel.Children.Add(clearBtn);
        Grid.SetColumn(historyPanel, 1);
        toolbar.Children.Add(toolStack);
        toolbar.Children.Add(historyPanel);

        var belowRow = new Grid { ColumnSpacing = 12 };
        belowRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        belowRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        belowRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(colorStack, 0);
        Grid.SetColumn(statusText, 1);
        Grid.SetColumn(pinsBadge, 2);
        belowRow.Children.Add(colorStack);
        belowRow.Children.Add(statusText);
        belowRow.Children.Add(pinsBadge);

        // ---------- Body ----------
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(toolbar);
        body.Children.Add(artboard);
        body.Children.Add(pinBar);
        body.Children.Add(belowRow);
        body.Children.Add(noteBox);

        // Loaded after the controls are built but before the dialog opens. A failed load is logged
        // and leaves an empty image with the fallback size, so the markup can still be drawn on
        // black.
        try
        {
            var bitmap = await MediaActions.BitmapAsync(imagePath, 2048);
            if (bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0)
            {
                imgW = bitmap.PixelWidth;
                imgH = bitmap.PixelHeight;
            }
            photo.Source = bitmap;
        }
        catch (Exception ex)
        {
            AppLog.Error("attachments", ex);
        }

        Result? sentResult = null;
        dialog = new ContentDialog
        {
            Title = "Mark Up",
            Content = body,
            PrimaryButtonText = canSendToChat ? "Send to Chat" : "",
            SecondaryButtonText = "Save Copy",
            CloseButtonText = "Cancel",
            DefaultButton = canSendToChat ? ContentDialogButton.Primary : ContentDialogButton.Close,
        };
        dialog.Resources["ContentDialogMaxWidth"] = 840.0;
        AutomationProperties.SetAutomationId(dialog, "markup.editor");

        async Task<string?> ComposeFlattened()
        {
            string baseName = Path.GetFileNameWithoutExtension(
                string.IsNullOrWhiteSpace(imageName) ? imagePath : imageName);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "markup";
            // Each call writes to its own uniquely named folder under the temp path, so repeated
            // sends or saves never overwrite a file that was already returned. Example: an image
            // named "photo.jpg" becomes "photo-markup.png".
            var outDir = Path.Combine(Path.GetTempPath(), "HQNMarkup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            var outPath = Path.Combine(outDir, $"{baseName}-markup.png");

            try
            {
                // Renders the image-and-overlay grid at its on-screen size, so the PNG has the
                // displayed box's pixels, not the source image's full resolution.
                var render = new RenderTargetBitmap();
                await render.RenderAsync(compositeGrid);
                if (render.PixelWidth > 0 && render.PixelHeight > 0)
                {
                    var pixels = (await render.GetPixelsAsync()).ToArray();
                    await using var fs = new FileStream(outPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                                                        bufferSize: 65536, useAsync: true);
                    using var ras = fs.AsRandomAccessStream();
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ras);
                    // RenderTargetBitmap pixels are in BGRA8 with premultiplied alpha, so the
                    // encoder is told exactly that layout, at 96 DPI.
                    encoder.SetPixelData(
                        BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                        (uint)render.PixelWidth, (uint)render.PixelHeight,
                        96, 96,
                        pixels);
                    await encoder.FlushAsync();
                    return outPath;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("attachments", ex);
            }
            // When rendering fails or returns an empty bitmap, the original file is copied under
            // the .png name unchanged, so the result carries no markup.
            File.Copy(imagePath, outPath, overwrite: true);
            return outPath;
        }

        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // The deferral holds the dialog open until the PNG is written and sentResult is set,
            // so ShowAsync can't return Primary before the result exists.
            var deferral = args.GetDeferral();
            try
            {
                var flat = await ComposeFlattened();
                if (flat == null) return;
                // The last argument tells the prompt builder whether any strokes or pins exist
                // besides the note.
                var prompt = ImageMarkupPrompt.Compose(noteBox.Text, doc.Pins, !doc.IsEmpty);
                sentResult = new Result(flat, Path.GetFileName(flat), prompt);
            }
            finally
            {
                deferral.Complete();
            }
        };
        dialog.SecondaryButtonClick += async (sender, args) =>
        {
            // Cancelling keeps the dialog open after Save Copy, so the user can keep editing or
            // send afterwards.
            args.Cancel = true;
            var deferral = args.GetDeferral();
            try
            {
                var flat = await ComposeFlattened();
                var window = ownerWindow ?? App.Window;
                if (flat != null && window != null)
                {
                    // The picker is bound to the owner window's id, or to the app window when no
                    // owner is given; with neither, nothing is saved.
                    var picker = new FileSavePicker(window.AppWindow.Id)
                    {
                        SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                        SuggestedFileName = Path.GetFileNameWithoutExtension(flat),
                        FileTypeChoices = { { "PNG image", new List<string> { ".png" } } },
                    };
                    var file = await picker.PickSaveFileAsync();
                    if (file != null && !string.IsNullOrEmpty(file.Path))
                    {
                        // Copies the flattened temp PNG to the chosen location and shows a short
                        // status line. Any failure is only logged, and the dialog stays open.
                        File.Copy(flat, file.Path, overwrite: true);
                        statusText.Text = "Saved copy";
                        statusText.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("attachments", ex);
            }
            finally
            {
                deferral.Complete();
            }
        };

        // Sets the initial button states, including disabling Send while there is no markup and no
        // note.
        UpdateUi();
        // Only a Primary result returns sentResult. Cancel, Escape or any other close returns null
        // even after a copy was saved.
        var result = await SafeDialog.ShowAsync(root, dialog);
        return result == ContentDialogResult.Primary ? sentResult : null;
    }
}
