using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Taltedex.Core.Screen;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Screen;

/// <summary>The display surface the bot's screen lives on.</summary>
/// <remarks>
/// Frames are copied into a bitmap that the picture shows. Where the picture
/// sits follows the stage's rules, and view changes are animated on a transform.
///
/// The ring is the control notch. It has a position, so where it appears tells
/// the user where the bot is clicking.
/// </remarks>
internal sealed class ScreenStageView : Grid
{
    /// <summary>The rules this displays.</summary>
    private readonly ScreenStageState _stage;

    /// <summary>Pointer, wheel and keyboard, and where they land.</summary>
    private readonly ScreenStageInput _input;

    /// <summary>The canvas that holds the picture.</summary>
    private readonly Canvas _surface;

    /// <summary>The display. Its bounds are what is drawn.</summary>
    private readonly Image _picture;

    /// <summary>Where the view is on the card, and how large.</summary>
    private readonly CompositeTransform _move;

    /// <summary>Laid over the picture when dimmed.</summary>
    private readonly Border _dim;

    /// <summary>The control notch. A small filled and stroked circle.</summary>
    private readonly Ellipse _ring;

    /// <summary>The ring's own canvas — no clip and no transform.</summary>
    private readonly Canvas _ringLayer;

    /// <summary>Laid over everything, opaque.</summary>
    private readonly Border _cover;

    /// <summary>The last shown picture, kept for size queries.</summary>
    private WriteableBitmap? _bitmap;

    /// <summary>The current view transition, held so it can be interrupted.</summary>
    private Storyboard? _viewMotion;

    /// <summary>The current ring fade.</summary>
    private Storyboard? _ringFade;

    /// <summary>Where the picture sits, cached.</summary>
    private ScreenRect _placed = ScreenRect.Zero;

    /// <summary>A card for a bot's screen, fed by the viewer's state.</summary>
    /// <param name="viewer">The bot's viewer state.</param>
    /// <param name="botName">Whose screen this draws, for accessibility.</param>
    public ScreenStageView(ScreenViewerController viewer, string botName)
    {
        _stage = viewer.Stage;
        _input = new ScreenStageInput(_stage);

        _surface = new Canvas();
        _picture = new Image { Stretch = Stretch.Fill };
        _move = new CompositeTransform();
        _dim = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
            Visibility = Visibility.Collapsed,
        };
        // The ring takes no hits, so the pointer acts on the card beneath it.
        _ring = new Ellipse { Width = 14, Height = 14, Opacity = 0, IsHitTestVisible = false };
        _ring.Fill = new SolidColorBrush(Colors.White);
        _ring.Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0x00, 0x00, 0x00));
        _ringLayer = new Canvas { IsHitTestVisible = false };
        _cover = new Border
        {
            Background = new SolidColorBrush(Colors.Black),
            Visibility = Visibility.Collapsed,
        };

        Background = new SolidColorBrush(Colors.Black);
        AutomationProperties.SetAutomationId(this, "screen.stage");
        // An empty name falls back to a generic label.
        AutomationProperties.SetName(this, botName.Length == 0
            ? "The bot’s screen"
            : botName + "’s screen");

        _picture.RenderTransform = _move;
        _surface.Children.Add(_picture);
        _ringLayer.Children.Add(_ring);
        // Adding order sets the stacking: picture, then dim, then ring, then cover. The dim never
        // darkens the ring, and the cover hides it.
        Children.Add(_surface);
        Children.Add(_dim);
        Children.Add(_ringLayer);
        Children.Add(_cover);

        // Gesture recognition is off, so raw pointer events reach the input rules without being
        // turned into taps or manipulations.
        IsHoldingEnabled = false;
        IsRightTapEnabled = false;
        IsDoubleTapEnabled = false;
        ManipulationMode = ManipulationModes.None;

        SizeChanged += OnSized;
        _stage.OnView = (view, committed) =>
        {
            // The picture is placed before listeners hear of the change, so Placed already holds
            // the new rectangle.
            Place();
            ViewChanged?.Invoke(view, committed);
        };
        _stage.OnRing = ShowRing;

        PointerPressed += OnPressed;
        // Every pointer event re-places the ring, because the input rules may move the ring point.
        PointerMoved += (_, e) => { _input.Moved(Args(e)); PlaceRing(); };
        PointerReleased += OnReleased;
        PointerCanceled += (_, e) => { _input.Lost(Args(e)); PlaceRing(); };
        PointerCaptureLost += (_, e) => { _input.Lost(Args(e)); PlaceRing(); };
        PointerWheelChanged += OnWheel;
        // Running boards are stopped so no animation outlives the card.
        Unloaded += (_, _) => { _viewMotion?.Stop(); _ringFade?.Stop(); };
    }

    /// <summary>What is shown now.</summary>
    public ScreenView View => _stage.View;

    /// <summary>The last shown frame's size.</summary>
    public (int Width, int Height) Size => _bitmap is { } b
        ? (b.PixelWidth, b.PixelHeight) : (0, 0);

    /// <summary>Whether the dim layer is on.</summary>
    public bool Dimmed => _dim.Visibility == Visibility.Visible;

    /// <summary>Whether the cover is on.</summary>
    public bool Covered => _cover.Visibility == Visibility.Visible;

    /// <summary>Whether there is a picture at all.</summary>
    public bool HasPicture => _bitmap is not null && _picture.Source is not null;

    /// <summary>Whether the control notch is up.</summary>
    public bool RingShown => _stage.Ring;

    /// <summary>Where the picture is drawn, card-local and unscaled.</summary>
    public ScreenRect Placed => _placed;

    /// <summary>Raised when the view changes.</summary>
    public Action<ScreenView, bool>? ViewChanged { get; set; }

    /// <summary>Draws a frame of the bot's screen.</summary>
    public void Show(byte[] bgrx, int width, int height)
    {
        // Frames with no area, or with fewer bytes than four per pixel, are dropped and the last
        // picture stays.
        if (width <= 0 || height <= 0 || bgrx.Length < width * height * 4)
        {
            return;
        }

        // A bitmap is made only when the frame size changes. Same-size frames reuse it and leave
        // the placement alone.
        var sized = _bitmap is null
            || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height;
        if (sized)
        {
            _bitmap = new WriteableBitmap(width, height);
            _picture.Source = _bitmap;
        }

        // The frame goes through a copy so the caller's array is never changed. Bytes past width ×
        // height × 4 are ignored.
        var bgra = new byte[width * height * 4];
        Buffer.BlockCopy(bgrx, 0, bgra, 0, bgra.Length);
        // The fourth byte of every pixel is forced to 0xFF, so whatever the X byte held, the
        // picture is fully opaque.
        for (var at = 3; at < bgra.Length; at += 4)
        {
            bgra[at] = 0xFF;
        }

        using (var pixels = _bitmap!.PixelBuffer.AsStream())
        {
            pixels.Write(bgra, 0, bgra.Length);
        }

        // Without this, the image keeps showing the earlier pixels.
        _bitmap.Invalidate();
        if (sized)
        {
            Place();
        }
    }

    /// <summary>Reads the shown pixel back, as blue, green, red.</summary>
    public (byte Blue, byte Green, byte Red)? PixelAt(int x, int y)
    {
        var bitmap = _bitmap;
        if (bitmap is null || x < 0 || y < 0
            || x >= bitmap.PixelWidth || y >= bitmap.PixelHeight)
        {
            return null;
        }

        // Rows are packed at four bytes per pixel. For example, width 100, x 3, y 2 gives (2 × 100
        // + 3) × 4 = 812.
        var at = (y * bitmap.PixelWidth + x) * 4;
        var rgba = new byte[4];
        using (var pixels = bitmap.PixelBuffer.AsStream())
        {
            pixels.Seek(at, SeekOrigin.Begin);
            pixels.ReadExactly(rgba, 0, 4);
        }

        // The buffer is in B, G, R, A order, so the first three bytes are blue, green and red.
        return (rgba[0], rgba[1], rgba[2]);
    }

    /// <summary>Draws everything but the picture and the view.</summary>
    public void Draw(ScreenViewerState state)
    {
        Visibility = state.StageHidden ? Visibility.Collapsed : Visibility.Visible;
        _dim.Visibility = state.StageDimmed ? Visibility.Visible : Visibility.Collapsed;
        _cover.Visibility = state.StageCovered ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetItemStatus(
            this, state.StageControl ? "control" : "watching");
    }

    /// <summary>Clips to the new size, lays the stage out and places the picture.</summary>
    private void OnSized(object sender, SizeChangedEventArgs e)
    {
        // The clip keeps a zoomed picture, scaled by the transform, inside the card's bounds.
        Clip = new RectangleGeometry
        {
            Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
        };
        // Layout must come first, because Place reads the stage's drawn rectangle.
        _stage.Layout(new ScreenSize(e.NewSize.Width, e.NewSize.Height));
        Place();
    }

    /// <summary>Where the view sits on the card.</summary>
    private void Place()
    {
        var drawn = _stage.Drawn;
        _placed = drawn;
        Canvas.SetLeft(_picture, drawn.X);
        Canvas.SetTop(_picture, drawn.Y);
        // A negative drawn size becomes zero, since element sizes must not be negative.
        _picture.Width = Math.Max(0, drawn.Width);
        _picture.Height = Math.Max(0, drawn.Height);
        PlaceRing();
    }

    /// <summary>Puts the ring at the stage's ring point.</summary>
    private void PlaceRing()
    {
        var point = ScreenStageMotion.RingOrigin(_stage.RingPoint);
        Canvas.SetLeft(_ring, point.X);
        Canvas.SetTop(_ring, point.Y);
    }

    /// <summary>
    /// Puts the view somewhere, animating the change over the current view.
    /// </summary>
    public void SetView(ScreenView view, bool animated)
        => Animate(animated, () => { _stage.SetView(view); Place(); return true; });

    /// <summary>Scales about the middle by a factor, animated.</summary>
    public bool ZoomBy(double factor) => Animate(true, () => _stage.ZoomBy(factor));

    /// <summary>Show it all, animated.</summary>
    public bool Fit() => Animate(true, _stage.FitView);

    /// <summary>
    /// Runs a view change and animates it when it moved the view and the OS
    /// wants that. A jump is the state as it stays; the motion is over it.
    /// </summary>
    private bool Animate(bool animated, Func<bool> change)
    {
        // This is taken before the change, because the change re-places the picture through the
        // stage's view callback or directly.
        var from = _placed;
        var moved = change();
        // Nothing animates when the change moved nothing, when the OS or caller turns motion off,
        // or when the placement came out the same. In each of these cases the new state simply
        // shows.
        if (!moved || !ScreenStageMotion.Animates(animated, AnimationsEnabled()) || from == _placed)
        {
            return moved;
        }

        // The state is already final. The transform starts at values that make the new placement
        // look like the old one, then eases to identity.
        var (scaleX, scaleY, translateX, translateY) =
            ScreenStageMotion.From(from, _placed);
        // Only one motion may drive the transform at a time. Stopping it returns the transform to
        // identity, so the next start is measured from the pre-change placement, not from a midway
        // frame.
        _viewMotion?.Stop();
        var board = new Storyboard();
        var time = new Duration(TimeSpan.FromSeconds(0.22));
        foreach (var (property, start, end) in new[]
        {
            ("ScaleX", scaleX, 1.0),
            ("ScaleY", scaleY, 1.0),
            ("TranslateX", translateX, 0.0),
            ("TranslateY", translateY, 0.0),
        })
        {
            var track = new DoubleAnimation { From = start, To = end, Duration = time };
            Storyboard.SetTarget(track, _move);
            Storyboard.SetTargetProperty(track, property);
            board.Children.Add(track);
        }

        _viewMotion = board;
        board.Begin();
        return true;
    }

    /// <summary>The control notch, fading in and out.</summary>
    private void ShowRing(bool on)
    {
        // Stopping the old fade returns Opacity to its set value. That value is the old fade's
        // target, so the new fade starts from there.
        _ringFade?.Stop();
        _ringFade = null;
        PlaceRing();
        // Without a XamlRoot, the scale is taken as 1.
        _ring.StrokeThickness = ScreenStageMotion.Hairline(XamlRoot?.RasterizationScale ?? 1);
        var (opacity, duration) = ScreenStageMotion.Ring(on, AnimationsEnabled());
        var from = _ring.Opacity;
        // The target is set as the local value before the fade runs, so the ring stays at it once
        // the fade ends or is stopped.
        _ring.Opacity = opacity;
        if (duration <= 0)
        {
            return;
        }

        var fade = new DoubleAnimation
        {
            From = from,
            To = opacity,
            Duration = new Duration(TimeSpan.FromSeconds(duration)),
        };
        Storyboard.SetTarget(fade, _ring);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var board = new Storyboard();
        board.Children.Add(fade);
        _ringFade = board;
        board.Begin();
    }

    /// <summary>The user's animation setting.</summary>
    private static bool AnimationsEnabled()
    {
        try
        {
            // UISettings can throw; motion is then assumed on.
            return new UISettings().AnimationsEnabled;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>One pointer event as the core's.</summary>
    private ScreenPointerArgs Args(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        var properties = point.Properties;
        var keys = e.KeyModifiers;
        // Only Control and Shift are passed on. The position is card-local.
        return new ScreenPointerArgs(
            e.Pointer.PointerId, (int)e.Pointer.PointerDeviceType,
            new ScreenPoint(point.Position.X, point.Position.Y),
            properties.IsLeftButtonPressed, properties.IsRightButtonPressed,
            properties.IsMiddleButtonPressed, properties.IsBarrelButtonPressed,
            properties.MouseWheelDelta, properties.IsHorizontalMouseWheel,
            keys.HasFlag(VirtualKeyModifiers.Control),
            keys.HasFlag(VirtualKeyModifiers.Shift));
    }

    private void OnPressed(object sender, PointerRoutedEventArgs e)
    {
        // A press the input rules decline is neither captured nor handled, so it goes on to the
        // parent.
        if (!_input.Pressed(Args(e)))
        {
            return;
        }

        // Capture keeps moves and the release coming to this card after the pointer leaves it.
        CapturePointer(e.Pointer);
        PlaceRing();
        e.Handled = true;
    }

    private void OnReleased(object sender, PointerRoutedEventArgs e)
    {
        _input.Released(Args(e));
        PlaceRing();
        // Capture is released and the event handled even when the press was declined.
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        _input.Wheel(Args(e));
        PlaceRing();
        e.Handled = true;
    }

    /// <summary>One control, automatable as one thing.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>One control, automatable as one thing.</summary>
    private sealed class Peer : FrameworkElementAutomationPeer,
        IInvokeProvider, IScrollProvider, ITransformProvider2, ITransformProvider
    {
        /// <summary>The view this peer speaks for.</summary>
        private ScreenStageView _owner;

        public Peer(ScreenStageView owner)
            : base(owner)
        {
            _owner = owner;
        }

        /// <summary>Whose rules the provider routes through.</summary>
        private ScreenStageState State => _owner._stage;

        /// <inheritdoc />
        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface switch
            {
                PatternInterface.Invoke
                    when ScreenStageAccess.Offers(State, ScreenStageAccess.Invoke) => this,
                PatternInterface.Scroll
                    when ScreenStageAccess.Offers(State, ScreenStageAct.ScrollDown) => this,
                PatternInterface.Transform or PatternInterface.Transform2 => this,
                _ => base.GetPatternCore(patternInterface),
            };

        /// <inheritdoc />
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            State.Control ? AutomationControlType.Pane : AutomationControlType.Image;

        /// <inheritdoc />
        protected override string GetHelpTextCore() =>
            string.Join(", ", State.Acts.Select(ScreenStageState.ActName));

        public void Invoke() =>
            ScreenStageAccess.Run(State, ScreenStageAccess.Invoke);

        public void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount) =>
            ScreenStageAccess.Run(State, ScreenStageAccess.Scroll((int)verticalAmount));

        public void SetScrollPercent(double horizontalPercent, double verticalPercent)
        {
        }

        public bool HorizontallyScrollable => false;

        public double HorizontalScrollPercent => ScrollPatternIdentifiers.NoScroll;

        public double HorizontalViewSize => 100;

        public bool VerticallyScrollable => true;

        public double VerticalScrollPercent => ScrollPatternIdentifiers.NoScroll;

        public double VerticalViewSize => 100;

        public bool CanMove => false;

        public bool CanResize => false;

        public bool CanRotate => false;

        public void Move(double x, double y)
        {
        }

        public void Resize(double width, double height)
        {
        }

        public void Rotate(double degrees)
        {
        }

        /// <summary>
        /// Zoom is unavailable until a framebuffer with width exists.
        /// </summary>
        public bool CanZoom => State.Framebuffer.Item1 > 0;

        /// <summary>The current zoom factor.</summary>
        public double ZoomLevel => State.View.Zoom;

        public double MinZoom => 1;

        public double MaxZoom => 5;

        public void Zoom(double zoom) => RunZoom(ScreenStageAccess.ZoomTo(zoom, State.View.Zoom));

        public void ZoomByUnit(ZoomUnit zoomUnit) => RunZoom(ScreenStageAccess.ZoomUnit((int)zoomUnit));

        private void RunZoom(ScreenStageAct? act)
        {
            // Whatever act the access rules pick, only ZoomIn, ZoomOut and Fit do anything here. A
            // requested level is reached one 1.5 step at a time, and 1.5 then 1/1.5 returns to the
            // same scale.
            switch (act)
            {
                case ScreenStageAct.ZoomIn:
                    _owner.ZoomBy(1.5);
                    break;
                case ScreenStageAct.ZoomOut:
                    _owner.ZoomBy(1 / 1.5);
                    break;
                case ScreenStageAct.Fit:
                    _owner.Fit();
                    break;
            }
        }
    }
}
