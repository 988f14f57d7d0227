using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Taltedex.Core.Browser;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Features.Browser;

/// <summary>
/// The bot's live view. The layout logic lives in Taltedex.Core (the stage state); this is the thin
/// drawing surface. It fills the tab, paints the agent's frames, draws the bot's cursor, drag ring and
/// click bloom, covers the page while the human touches it, and hands pointer and wheel input to the stage.
/// </summary>
internal sealed class BrowserStageView : Grid
{
    private readonly BrowserStageState _stage;
    private readonly Canvas _surface = new();
    private readonly Image _picture = new() { Stretch = Stretch.Fill };
    /// <summary>
    /// The overlay and the cover take no hits, so pointer input still reaches this view.
    /// </summary>
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    private readonly Ellipse _dragRing;
    private readonly Ellipse _clickRing;
    /// <summary>
    /// The scale centre is half the 28-pixel ring, so the bloom grows around the click point.
    /// </summary>
    private readonly CompositeTransform _clickTransform = new() { CenterX = 14, CenterY = 14 };
    private readonly Polygon _cursor;
    private readonly Border _cover = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Black), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private WriteableBitmap? _bitmap;
    private Storyboard? _clickFlash;

    /// <summary>Raised after the view's size changed and the stage bounds were updated.</summary>
    public Action? OnLayoutChanged { get; set; }

    /// <summary>True once a real frame has been drawn.</summary>
    public bool HasPicture => _bitmap is not null && _picture.Source is not null;

    /// <summary>The client area geometry for the most recent layout, for the device-pixel math.</summary>
    public (double WidthDip, double HeightDip, double Scale) Metrics =>
        (ActualWidth, ActualHeight, XamlRoot?.RasterizationScale ?? 1.0);

    public BrowserStageView(BrowserStageState stage, string botName)
    {
        _stage = stage;
        // A Grid with no background is not hit-tested where it is empty, so the fill lets the
        // whole view take pointer input.
        Background = new SolidColorBrush(Microsoft.UI.Colors.Black);
        AutomationProperties.SetAutomationId(this, "browser.stage");
        // An empty bot name falls back to a generic label.
        AutomationProperties.SetName(this, botName.Length == 0 ? "The bot’s browser" : botName + "’s browser");

        var accent = ResolveAccentColor();
        // The ring that shows during a button hold (the agent's drag session), tinted with the accent.
        _dragRing = new Ellipse
        {
            Width = 28,
            Height = 28,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(51, accent.R, accent.G, accent.B)),
            Stroke = new SolidColorBrush(accent),
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        // The little bloom every ordinary click leaves, fading as it grows.
        _clickRing = new Ellipse
        {
            Width = 28,
            Height = 28,
            Fill = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Stroke = new SolidColorBrush(accent),
            StrokeThickness = 2,
            Opacity = 0,
            RenderTransform = _clickTransform,
            IsHitTestVisible = false,
        };
        _cursor = new Polygon
        {
            Fill = new SolidColorBrush(Microsoft.UI.Colors.White),
            Stroke = new SolidColorBrush(Microsoft.UI.Colors.Black),
            StrokeThickness = 1.4,
            StrokeLineJoin = PenLineJoin.Round,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Points = new PointCollection { new(2, 2), new(2, 20), new(6.8, 15.6), new(10.1, 22), new(12.8, 20.7), new(9.5, 14.5), new(15.5, 14.2) },
        };

        // Order of adding sets the stacking: picture first, then the rings and the cursor above
        // it.
        _surface.Children.Add(_picture);
        _overlay.Children.Add(_dragRing);
        _overlay.Children.Add(_clickRing);
        _overlay.Children.Add(_cursor);
        Children.Add(_surface);
        Children.Add(_overlay);
        Children.Add(_cover); // the human's wall, above the picture and the overlay alike

        // WinUI's own hold/double-tap/right-tap synthesis and manipulations are switched off; the stage
        // interprets the raw pointer events itself.
        IsHoldingEnabled = false;
        IsRightTapEnabled = false;
        IsDoubleTapEnabled = false;
        ManipulationMode = ManipulationModes.None;

        SizeChanged += (_, e) =>
        {
            // Clip the surface so an oversize frame can never paint outside the tab.
            Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
            // Bounds go to the stage before Place, which reads the layout worked out from them.
            _stage.SetBounds(new BrowserSize(e.NewSize.Width, e.NewSize.Height));
            Place();
            OnLayoutChanged?.Invoke();
        };
        _stage.OnVisualChanged = Place;
        _stage.OnClickFlash = FlashClick;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerCanceled += OnPointerLost;
        PointerCaptureLost += OnPointerLost;
        PointerWheelChanged += OnPointerWheelChanged;
        // Stops a bloom still running when the view leaves the tree.
        Unloaded += (_, _) =>
        {
            _clickFlash?.Stop();
            _clickRing.Opacity = 0;
        };
    }

    /// <summary>
    /// Draws a captured frame and tells the stage the page size it was taken at. Re-allocates the
    /// bitmap only when the frame geometry changes, then writes the BGRA bytes straight into its buffer.
    /// </summary>
    public void Show(BrowserDecodedImage image, BrowserSize pageSize)
    {
        var width = image.Width;
        var height = image.Height;
        // BGRA is four bytes per pixel, so a 1280×720 frame needs at least 3,686,400 bytes; a
        // shorter buffer is skipped rather than half drawn.
        if (width <= 0 || height <= 0 || image.Bgra.Length < width * height * 4)
        {
            return; // a blank, absent, or torn frame: the previous one stays up
        }

        // A new bitmap is needed only when the frame size changes; the Image must then be pointed
        // at it.
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height);
            _picture.Source = _bitmap;
        }

        using (var stream = _bitmap.PixelBuffer.AsStream())
        {
            // Exactly width × height × 4 bytes are copied; any trailing bytes in the source are
            // ignored.
            stream.Write(image.Bgra, 0, width * height * 4);
        }

        // Writing the pixel buffer does not repaint the image on its own; Invalidate makes the new
        // pixels show.
        _bitmap.Invalidate();
        // The stage learns the page size only after the pixels are in, so the Place that follows
        // sizes the picture for this frame.
        _stage.ShowFrame(pageSize);
        Place();
    }

    /// <summary>The tab is going away: drop the bitmap and the frame, so nothing of the old page shows.</summary>
    public void Clear()
    {
        _bitmap = null;
        _picture.Source = null;
        _stage.Clear();
        Place();
    }

    /// <summary>
    /// Position the picture and the overlay from the stage state alone. Cheap and idempotent: called on
    /// every layout change and every stage update.
    /// </summary>
    public void Place()
    {
        var drawn = _stage.Drawn;
        Canvas.SetLeft(_picture, drawn.X);
        Canvas.SetTop(_picture, drawn.Y);
        // An element's Width and Height may not be negative, so an empty drawn rect clamps to
        // zero.
        _picture.Width = Math.Max(0, drawn.DrawnSize.Width);
        _picture.Height = Math.Max(0, drawn.DrawnSize.Height);

        var tip = _stage.CursorPoint;
        // The cursor's tip is drawn at (2, 2) in its own shape, so this offset puts the tip on the
        // stage point.
        Canvas.SetLeft(_cursor, tip.X - 2);
        Canvas.SetTop(_cursor, tip.Y - 2);
        _cursor.Visibility = _stage.CursorVisible ? Visibility.Visible : Visibility.Collapsed;

        // The rings are 28 wide, so subtracting 14 centres them on the tip.
        Canvas.SetLeft(_dragRing, tip.X - 14);
        Canvas.SetTop(_dragRing, tip.Y - 14);
        _dragRing.Visibility = _stage.DragRingVisible ? Visibility.Visible : Visibility.Collapsed;
        _cover.Visibility = _stage.Covered ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FlashClick(BrowserPoint tip)
    {
        // A new click restarts the bloom instead of leaving two storyboards driving the same
        // transform and opacity.
        _clickFlash?.Stop();
        _clickFlash = null;
        _clickRing.Opacity = 0;

        // Reduce-motion: no bloom.
        if (!AnimationsEnabled())
        {
            return;
        }

        Canvas.SetLeft(_clickRing, tip.X - 14);
        Canvas.SetTop(_clickRing, tip.Y - 14);
        // Start values are set before Begin so the ring does not show at its old scale or opacity
        // first.
        _clickTransform.ScaleX = 0.5;
        _clickTransform.ScaleY = 0.5;
        _clickRing.Opacity = 0.85;
        var duration = new Duration(TimeSpan.FromMilliseconds(260));
        var grow = new DoubleAnimation { From = 0.5, To = 1.25, Duration = duration };
        // Each animation drives one property, so each axis needs its own.
        var growY = new DoubleAnimation { From = 0.5, To = 1.25, Duration = duration };
        var fade = new DoubleAnimation { From = 0.85, To = 0.0, Duration = duration };
        Storyboard.SetTarget(grow, _clickTransform);
        Storyboard.SetTargetProperty(grow, "ScaleX");
        Storyboard.SetTarget(growY, _clickTransform);
        Storyboard.SetTargetProperty(growY, "ScaleY");
        Storyboard.SetTarget(fade, _clickRing);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var board = new Storyboard();
        board.Children.Add(grow);
        board.Children.Add(growY);
        board.Children.Add(fade);
        _clickFlash = board;
        board.Begin();
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        // Left-button clicks only from a mouse; touch and pen press straight away.
        if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Only touch counts as not-mouse, so pen is reported to the stage as a mouse.
        var isMouse = e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Touch;
        _stage.TouchBegan(e.Pointer.PointerId, new BrowserPoint(point.Position.X, point.Position.Y), isMouse);
        // Capture keeps moves and the release arriving while the pointer is outside the view.
        CapturePointer(e.Pointer);
        Place();
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves arrive with or without a press, hover included, and are left unhandled; the stage
        // decides what a move means.
        var point = e.GetCurrentPoint(this);
        _stage.TouchMoved(e.Pointer.PointerId, new BrowserPoint(point.Position.X, point.Position.Y));
        Place();
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _stage.TouchEnded(e.Pointer.PointerId);
        // TouchEnded is reported before the capture goes, because releasing capture raises
        // PointerCaptureLost, which sends this pointer to TouchCancelled as well.
        ReleasePointerCapture(e.Pointer);
        Place();
        e.Handled = true;
    }

    private void OnPointerLost(object sender, PointerRoutedEventArgs e)
    {
        _stage.TouchCancelled(e.Pointer.PointerId);
        Place();
    }

    /// <summary>
    /// Wheel over the tab goes to the stage, with the pointer position and whether Ctrl was held.
    /// Horizontal wheel input is inverted; the raw delta is divided by 40.
    /// </summary>
    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        var delta = point.Properties.MouseWheelDelta;
        if (delta == 0)
        {
            return;
        }

        var horizontal = point.Properties.IsHorizontalMouseWheel;
        var zoom = e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Control);
        // With the usual 120 per notch, one notch becomes 3, and horizontal wheel input goes out
        // negated.
        var clicks = delta / 40.0;
        _stage.Wheel(
            horizontal ? -clicks : 0,
            horizontal ? 0 : clicks,
            true,
            new BrowserPoint(point.Position.X, point.Position.Y),
            zoom);
        Place();
        e.Handled = true;
    }

    /// <summary>The app's accent colour, used for the drag ring and the click bloom.</summary>
    private static Windows.UI.Color ResolveAccentColor()
    {
        try
        {
            if (IxdaZo.Features.Capabilities.Kit.Accent is SolidColorBrush brush)
            {
                return brush.Color;
            }
        }
        catch (Exception)
        {
            // Theme resolution can fail; fall back to a fixed blue.
        }

        // Used when the accent brush is missing or not a solid colour.
        return Windows.UI.Color.FromArgb(255, 0, 120, 212);
    }

    private static bool AnimationsEnabled()
    {
        try
        {
            return new Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
        }
        catch (Exception)
        {
            return true; // cosmetic only
        }
    }
}
