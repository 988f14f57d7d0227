/*
 * Draws an interactive, zoomable map of stars grouped into clustered galaxies, with links between
 * stars, and lets the user pan, zoom, tap stars and frame galaxies. Show stores a layout, and
 * Resized applies it once the canvas has a real size. From then on, every input handler and each
 * animation frame changes _camera and calls Redraw, which turns only the stars and edges on screen
 * into geometry. Two cameras are kept: _camera is what is drawn right now, and _settled is where
 * the view rests or is headed. The invisible cluster buttons are placed from _settled, and only
 * Move, Settle and Resized update them. Animations run through CompositionTarget.Rendering, which
 * is subscribed only while a move or the intro is in progress.
 */
using Taltedex.Core.Insights;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace IxdaZo.Features.Insights
{
    /// <summary>A map of everything Taltedex knows: one node per remembered thing, a galaxy per category.</summary>
    public sealed class StarMapCanvas : Grid
    {
        /// <summary>
        /// Length of an animated camera move started by Move. The intro flight uses AppearSeconds
        /// instead.
        /// </summary>
        const double MoveSeconds = 0.3;
        const double AppearSeconds = 0.7;
        /// <summary>
        /// At most this many star labels are drawn per frame, with the most used stars first.
        /// </summary>
        const int LabelLimit = 60;
        const int EdgeLimit = 1500;
        /// <summary>
        /// When more stars than this are on screen, no halos are drawn at all, which saves one
        /// extra ellipse per used star.
        /// </summary>
        const int HaloLimit = 500;
        /// <summary>
        /// Matched in Key together with the keypad Add and Subtract keys.
        /// </summary>
        const VirtualKey PlusKey = (VirtualKey)187;
        const VirtualKey MinusKey = (VirtualKey)189;

        /// <summary>
        /// A transparent background, unlike none, makes the whole canvas receive pointer input and
        /// not just its drawn shapes. IsTabStop lets it take focus for the keyboard zoom keys.
        /// </summary>
        readonly Canvas _canvas = new()
        {
            Background = new SolidColorBrush(Colors.Transparent), IsTabStop = true
        };
        readonly Path _edges = new() { StrokeThickness = 1, IsHitTestVisible = false };
        /// <summary>
        /// There is one halo Path and one dot Path per palette hue, so each frame sets one merged
        /// geometry per colour and never creates one element per star.
        /// </summary>
        readonly Path[] _halos = new Path[StarMapPalette.Hues.Length];
        readonly Path[] _dots = new Path[StarMapPalette.Hues.Length];
        readonly Path _rings = new() { StrokeThickness = 1, IsHitTestVisible = false };
        readonly List<TextBlock> _clusterLabels = new();
        readonly List<TextBlock> _starLabels = new();
        readonly Action<string> _onStar;

        readonly Canvas _clusterLayer;
        /// <summary>
        /// Cluster buttons keyed by category, so each refresh reuses a button while its category is
        /// still listed.
        /// </summary>
        readonly Dictionary<string, Button> _clusterButtons = new();

        StarMapLayout _layout = new();
        StarMapCamera _camera = new();
        /// <summary>
        /// Where the camera rests or is headed. Cluster buttons are laid out from this and not from
        /// the camera in mid flight.
        /// </summary>
        StarMapCamera _settled = new();
        /// <summary>
        /// Generation of the layout last applied. A pending layout whose generation equals this is
        /// not reframed, so plain resizes keep the user's view.
        /// </summary>
        int _framed = -1;
        bool _flewIn;
        /// <summary>
        /// _appear is the intro progress from 0 to 1. _fit is the whole-map scale that Floor
        /// derives the minimum zoom from.
        /// </summary>
        double _appear = 1, _fit = 1;
        int _pendingGeneration = -1;
        StarMapLayout? _pendingLayout;

        /// <summary>
        /// Start and end cameras of the current animated move, which Frame interpolates between.
        /// </summary>
        StarMapCamera _from, _to;
        DateTime _moveStart, _appearStart;
        bool _moving, _appearing, _rendering;

        /// <summary>
        /// Pointer id of the mouse or pen drag in progress, or null when nothing is being dragged.
        /// </summary>
        uint? _dragPointer;
        Point _dragLast;
        /// <summary>
        /// Pending single-tap timer. Cancelling it turns two taps into one double-tap.
        /// </summary>
        DispatcherQueueTimerHandle? _tapTimer;

        /// <summary>Current magnification.</summary>
        public double Zoom => _camera.Scale;

        /// <summary>How many stars are being drawn right now.</summary>
        public int DrawnStars { get; private set; }
        /// <summary>
        /// Number of edges added in the last Redraw, capped at EdgeLimit.
        /// </summary>
        public int DrawnEdges { get; private set; }

        /// <summary>True once the intro flight has finished or was skipped.</summary>
        public bool Settled => !_appearing;

        public StarMapCanvas(Action<string> onStar)
        {
            _onStar = onStar;
            // Builds one halo path and one dot path per hue. Halos use the same colour at low
            // opacity.
            for (var c = 0; c < _dots.Length; c++)
            {
                var color = StarMapPalette.Color(c);
                _halos[c] = new Path
                {
                    Fill = new SolidColorBrush(color) { Opacity = 0.16 }, IsHitTestVisible = false
                };
                _dots[c] = new Path { Fill = new SolidColorBrush(color), IsHitTestVisible = false };
            }
            // Child order sets paint order: edges at the back, then halos, dots and pin rings.
            // Labels are added later by Label, so they sit above all of these.
            _canvas.Children.Add(_edges);
            foreach (var h in _halos) _canvas.Children.Add(h);
            foreach (var d in _dots) _canvas.Children.Add(d);
            _canvas.Children.Add(_rings);
            Children.Add(_canvas);

            // Pointer hits skip this layer, so presses reach the map underneath. Its buttons can
            // still be reached with Tab, and Local keeps Tab cycling inside it.
            _clusterLayer = new Canvas { IsHitTestVisible = false, TabFocusNavigation = KeyboardNavigationMode.Local };
            Children.Add(_clusterLayer);

            Children.Add(ZoomButtons());

            AutomationProperties.SetName(_canvas, "Star Map");
            AutomationProperties.SetAutomationId(_canvas, "starmap.canvas");
            AutomationProperties.SetHelpText(_canvas, "Zooms in and out. The List shows every skill.");

            // The clip keeps geometry that is drawn past the edges from painting outside the
            // control. Resizing may also be the first moment a pending layout can be shown.
            _canvas.SizeChanged += (_, _) => { ClipCanvas(); Resized(); };
            _canvas.PointerPressed += Pressed;
            _canvas.PointerMoved += Moved;
            _canvas.PointerReleased += Released;
            _canvas.PointerCanceled += Released;
            _canvas.PointerCaptureLost += Released;
            _canvas.PointerWheelChanged += Wheel;
            _canvas.Tapped += OnTapped;
            _canvas.DoubleTapped += OnDoubleTapped;
            _canvas.KeyDown += Key;
            _canvas.ManipulationMode = ManipulationModes.Scale | ManipulationModes.TranslateX | ManipulationModes.TranslateY;
            _canvas.ManipulationDelta += Manipulated;
            // A pinch or touch pan ends here, and only then are the cluster buttons moved to the
            // new view.
            _canvas.ManipulationCompleted += (_, _) => Settle();
            _clusterLayer.KeyDown += Key;
            // Redraw reads its colours from theme brushes, so a theme change needs a fresh draw.
            ActualThemeChanged += (_, _) => Redraw();
            // Unsubscribing from Rendering on unload stops a detached control from being kept
            // drawing. Loaded resumes any flight or intro that was cut off.
            Unloaded += (_, _) => StopRendering();
            Loaded += (_, _) => { if (_moving || _appearing) StartRendering(); };
        }

        void ClipCanvas() => _canvas.Clip = new RectangleGeometry { Rect = new Rect(0, 0, _canvas.ActualWidth, _canvas.ActualHeight) };

        double W => _canvas.ActualWidth;
        double H => _canvas.ActualHeight;
        /// <summary>
        /// Lowest allowed zoom, derived from the whole-map fit. Every Zoom call and Resized use it.
        /// </summary>
        double Floor => StarMapCamera.Floor(_fit);

        /// <summary>Supply the map to show. It appears when there is a real size to show it in.</summary>
        public void Show(StarMapLayout layout, int generation)
        {
            // Only stored here. Resized decides whether the layout is applied, because a zero-size
            // canvas cannot be framed.
            _pendingLayout = layout;
            _pendingGeneration = generation;
            Resized();
        }

        void Resized()
        {
            // Before layout the canvas is 0×0 or 1 pixel wide. Framing then would divide by
            // nothing useful, so everything waits for a real size.
            if (W <= 1 || H <= 1) return;
            // A new generation replaces the layout and reframes the whole map. Otherwise this is
            // only a resize, and the current camera is kept.
            if (_pendingLayout is { } pending && _pendingGeneration != _framed)
            {
                _framed = _pendingGeneration;
                _layout = pending;
                _fit = _layout.Whole(W, H, 8).Scale;
                // Drops any flight in progress, because its target belonged to the old layout.
                _moving = false;
                _camera = _layout.Whole(W, H, 0.77);
                _settled = _camera;
                // The intro plays once for the life of the control and only for a non-empty map.
                // Later layouts appear at once.
                if (!_flewIn && _layout.Stars.Count > 0)
                {
                    _flewIn = true;
                    // With system animations off, _appear stays at 1 and the stars appear in place
                    // at once.
                    if (new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
                    {
                        _appear = 0;
                        _appearing = true;
                        _appearStart = DateTime.UtcNow;
                        StartRendering();
                    }
                }
            }
            else
            {
                // On a resize the minimum zoom changes with the size, so a camera now below it is
                // raised to it.
                _fit = _layout.Whole(W, H, 8).Scale;
                _camera.Scale = Math.Max(Floor, _camera.Scale);
                _settled = _camera;
            }
            Redraw();
            RefreshClusters();
        }

        /// <summary>
        /// Zooms in or out by 1.5 about the canvas centre. Zooming in and then out returns to the
        /// same scale unless Floor clamped it.
        /// </summary>
        public void ZoomIn() => ZoomBy(1.5);
        public void ZoomOut() => ZoomBy(1.0 / 1.5);
        public void WholeMap() => Move(_layout.Whole(W, H, 0.77));

        void ZoomBy(double factor)
        {
            // Zoom is applied to next, and Move then animates from the current camera to it.
            var next = _camera;
            next.Zoom(factor, new Pt(W / 2, H / 2), W, H, Floor);
            Move(next);
        }

        StarMapCamera Framing(int cluster)
        {
            return StarMapClusterTargets.Framing(_layout, cluster, W, H, Floor);
        }

        /// <summary>Frame one galaxy, for the buttons that name it.</summary>
        public void ZoomToCluster(string category)
        {
            // Does nothing before layout, or when the category is not in the current layout.
            if (W <= 1 || H <= 1) return;
            if (StarMapClusterTargets.IndexOf(_layout, category) is not { } index) return;
            Move(Framing(index));
        }

        void Move(StarMapCamera next)
        {
            // Updating _settled before the animation lets the cluster buttons jump to their final
            // places, so keyboard and automation users never see them in mid flight.
            _settled = next;
            RefreshClusters();
            // Honours the system animation setting by jumping straight to the target.
            if (!new Windows.UI.ViewManagement.UISettings().AnimationsEnabled)
            {
                _camera = next;
                _moving = false;
                Redraw();
                return;
            }
            _from = _camera;
            _to = next;
            _moveStart = DateTime.UtcNow;
            _moving = true;
            StartRendering();
        }

        /// <summary>Redraw only while the map is actually changing.</summary>
        void StartRendering()
        {
            // Guards against subscribing twice, which would step and draw each frame twice.
            if (_rendering) return;
            _rendering = true;
            CompositionTarget.Rendering += Frame;
        }

        void StopRendering()
        {
            if (!_rendering) return;
            _rendering = false;
            CompositionTarget.Rendering -= Frame;
        }

        void Frame(object? sender, object e)
        {
            var now = DateTime.UtcNow;
            if (_moving)
            {
                // t runs from 0 to 1 over MoveSeconds. The ease is quadratic in and out: t of 0.25
                // gives 0.125, t of 0.5 gives 0.5, and t of 0.75 gives 1 − 0.5²/2 = 0.875.
                var t = Math.Min(1, (now - _moveStart).TotalSeconds / MoveSeconds);
                var ease = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
                _camera = new StarMapCamera(
                    _from.Scale + (_to.Scale - _from.Scale) * ease,
                    new Pt(
                        _from.Center.X + (_to.Center.X - _from.Center.X) * ease,
                        _from.Center.Y + (_to.Center.Y - _from.Center.Y) * ease));
                // Snaps exactly onto the target, so rounding cannot leave the camera slightly off
                // _settled.
                if (t >= 1) { _camera = _to; _moving = false; }
            }
            if (_appearing)
            {
                var t = Math.Min(1, (now - _appearStart).TotalSeconds / AppearSeconds);
                // Cubic ease-out, which is fast at first and then slows. Halfway through, t of 0.5
                // gives 1 − 0.5³ = 0.875.
                _appear = 1 - Math.Pow(1 - t, 3);
                if (t >= 1) { _appear = 1; _appearing = false; }
            }
            // The frame that completes both animations still draws, and then the handler is
            // removed.
            if (!_moving && !_appearing) StopRendering();
            Redraw();
        }

        void Pressed(object sender, PointerRoutedEventArgs e)
        {
            // Taking focus on press means the keyboard zoom keys work after the map is clicked.
            _canvas.Focus(FocusState.Pointer);
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Touch) return; // touch pans through manipulation
            // Only a left-button press starts a drag. Other buttons still reach Tapped and the
            // other handlers.
            if (!e.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed) return;
            _dragPointer = e.Pointer.PointerId;
            _dragLast = e.GetCurrentPoint(_canvas).Position;
            // Capture keeps move and release events coming even when the pointer leaves the canvas
            // mid drag.
            _canvas.CapturePointer(e.Pointer);
        }

        void Moved(object sender, PointerRoutedEventArgs e)
        {
            // Ignores moves from any pointer that is not dragging, including a mouse merely
            // hovering.
            if (_dragPointer != e.Pointer.PointerId) return;
            var point = e.GetCurrentPoint(_canvas).Position;
            // Grabbing the map cancels any animated move, so the flight cannot snap the view back
            // on its next frame.
            _moving = false;
            _camera.Pan(point.X - _dragLast.X, point.Y - _dragLast.Y);
            // Keeps the camera within the layout bounds after each step of the pan.
            _camera.Clamp(_layout.Bounds);
            _dragLast = point;
            Redraw();
        }

        void Released(object sender, PointerRoutedEventArgs e)
        {
            if (_dragPointer != e.Pointer.PointerId) return;
            _dragPointer = null;
            _canvas.ReleasePointerCapture(e.Pointer);
            Settle();
        }

        void Settle()
        {
            // The cluster buttons are rebuilt only when the view really changed since it last came
            // to rest.
            if (_settled == _camera) return;
            _settled = _camera;
            RefreshClusters();
        }

        void Wheel(object sender, PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(_canvas);
            var delta = point.Properties.MouseWheelDelta;
            _moving = false;
            // A horizontal wheel, or Shift with a vertical wheel, pans sideways. Each 120-unit
            // notch moves 40 pixels, so a delta of 120 pans by −40.
            if (point.Properties.IsHorizontalMouseWheel || e.KeyModifiers.HasFlag(VirtualKeyModifiers.Shift))
                _camera.Pan(-delta / 120.0 * 40, 0);
            else
            {
                // Zooms about the pointer position, so the point under the cursor stays put.
                var factor = StarMapCamera.ScrollFactor(delta / 12.0, true);
                if (factor != 1) _camera.Zoom(factor, new Pt(point.Position.X, point.Position.Y), W, H, Floor);
            }
            _camera.Clamp(_layout.Bounds);
            Redraw();
            Settle();
            e.Handled = true;
        }

        /// <summary>
        /// Handles touch only. Mouse and pen drags go through the pointer handlers, and touch
        /// presses are ignored there.
        /// </summary>
        void Manipulated(object _, ManipulationDeltaRoutedEventArgs e)
        {
            if (e.PointerDeviceType != PointerDeviceType.Touch) return;
            _moving = false;
            var delta = e.Delta;
            _camera.Pan(delta.Translation.X, delta.Translation.Y);
            // Skips scale values that are zero, negative, infinite or NaN, and skips a scale of
            // exactly 1, which is a plain pan.
            if (delta.Scale > 0 && double.IsFinite(delta.Scale) && delta.Scale != 1)
                _camera.Zoom(delta.Scale, new Pt(e.Position.X, e.Position.Y), W, H, Floor);
            _camera.Clamp(_layout.Bounds);
            Redraw();
        }

        void OnTapped(object sender, TappedRoutedEventArgs e)
        {
            var point = e.GetPosition(_canvas);
            // Wait briefly: a second tap is a double-tap, which frames a galaxy instead of opening a star.
            _tapTimer?.Stop();
            // Opens the star only after 260 ms without a second tap. OnDoubleTapped stops this
            // timer to cancel the open.
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(260);
            timer.IsRepeating = false;
            timer.Tick += (_, _) =>
            {
                _tapTimer = null;
                // The tap position is kept in screen pixels and turned into world units only when
                // the timer fires, using the camera as it is then.
                var world = _camera.World(new Pt(point.X, point.Y), W, H);
                // The hit radius of 22 divided by the scale keeps it at 22 screen pixels at every
                // zoom. For example, at a scale of 2 it searches 11 world units around the point.
                if (_layout.Hit(world, 22 / _camera.Scale) is { } star) _onStar(_layout.Stars[star].Id);
            };
            _tapTimer = new DispatcherQueueTimerHandle(timer);
            timer.Start();
        }

        void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            _tapTimer?.Stop();
            _tapTimer = null;
            var point = e.GetPosition(_canvas);
            // The fallback is the whole-map view, so a double-tap on empty space zooms back out.
            var whole = _layout.Whole(W, H, 0.77);
            // A galaxy counts as hit within 30 screen pixels of its area, converted to world units
            // the same way as the tap radius.
            if (_layout.ClusterAt(_camera.World(new Pt(point.X, point.Y), W, H), 30 / _camera.Scale) is { } cluster)
            {
                var galaxy = Framing(cluster);
                // m is the distance between the galaxy framing centre and the current centre,
                // converted to screen pixels.
                var m = Math.Sqrt(Math.Pow(galaxy.Center.X - _camera.Center.X, 2) + Math.Pow(galaxy.Center.Y - _camera.Center.Y, 2)) * _camera.Scale;
                // Double-tapping a galaxy that is already framed zooms out to the whole map. For
                // example, at a scale of 2 with a target scale of 2.05 and centres 10 world units
                // apart, the scale gap of 0.05 is within 0.1 and m is 20 pixels, which is within
                // 24, so the view goes to the whole map.
                if (Math.Abs(galaxy.Scale - _camera.Scale) > 0.05 * _camera.Scale || m > 24) whole = galaxy;
            }
            Move(whole);
            e.Handled = true;
        }

        /// <summary>
        /// Only the listed keys are marked handled, so any other key keeps bubbling to parent
        /// controls.
        /// </summary>
        void Key(object sender, KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case VirtualKey.Add or PlusKey: ZoomIn(); break;
                case VirtualKey.Subtract or MinusKey: ZoomOut(); break;
                case VirtualKey.Number0 or VirtualKey.NumberPad0: WholeMap(); break;
                default: return;
            }
            e.Handled = true;
        }

        FrameworkElement ZoomButtons()
        {
            // Builds one borderless 40-pixel icon button with the same text for its tooltip and
            // its automation name.
            Button B(string glyph, string label, string id, Action run)
            {
                var button = new Button
                {
                    Content = new FontIcon { Glyph = glyph, FontSize = 15 },
                    Width = 40, Height = 40,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(0)
                };
                ToolTipService.SetToolTip(button, label);
                AutomationProperties.SetName(button, label);
                AutomationProperties.SetAutomationId(button, id);
                button.Click += (_, _) => run();
                return button;
            }
            Border Rule() => new()
            {
                Height = 1, Width = 28,
                Background = Kit.Brush("DividerStrokeColorDefaultBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Stacks the three buttons in a rounded pill at the top right, with thin dividers
            // between them.
            var stack = new StackPanel
            {
                Children =
                {
                    B("\uE8A3", "Zoom In", "starmap.zoomIn", ZoomIn),
                    Rule(),
                    B("\uE71F", "Zoom Out", "starmap.zoomOut", ZoomOut),
                    Rule(),
                    B("\uE740", "Whole Map", "starmap.whole", WholeMap)
                }
            };
            return new Border
            {
                Child = stack,
                CornerRadius = new CornerRadius(20),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 12, 20, 0),
                Background = Kit.Brush("AcrylicInAppFillColorDefaultBrush"),
                BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1)
            };
        }

        /// <summary>
        /// Keeps one invisible, focusable button over each galaxy that StarMapClusterTargets
        /// returns for the _settled view. Buttons for categories no longer listed are removed, and
        /// the rest are reused.
        /// </summary>
        void RefreshClusters()
        {
            var targets = StarMapClusterTargets.Make(_layout, _settled, W, H);
            var keep = new HashSet<string>(targets.Select(t => t.Category));
            // The ToList copies the keys first, because the dictionary cannot be changed while it
            // is being enumerated.
            foreach (var stale in _clusterButtons.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _clusterLayer.Children.Remove(_clusterButtons[stale]);
                _clusterButtons.Remove(stale);
            }
            for (var i = 0; i < targets.Count; i++)
            {
                var entry = targets[i];
                if (!_clusterButtons.TryGetValue(entry.Category, out var button))
                {
                    // The category is copied into a local, so each click handler keeps its own
                    // value.
                    var category = entry.Category;
                    button = new Button
                    {
                        Padding = new Thickness(0), BorderThickness = new Thickness(0),
                        MinWidth = 0, MinHeight = 0,
                        Background = new SolidColorBrush(Colors.Transparent),
                        BorderBrush = new SolidColorBrush(Colors.Transparent)
                    };
                    AutomationProperties.SetHelpText(button, "Zooms to this group");
                    button.Click += (_, _) => ZoomToCluster(category);
                    _clusterButtons[category] = button;
                    _clusterLayer.Children.Add(button);
                }
                // Name, id, position in the set and tab order are updated on every refresh,
                // because the order and the count of targets can change between views.
                AutomationProperties.SetName(button, entry.Spoken);
                AutomationProperties.SetAutomationId(button, entry.AutomationId);
                AutomationProperties.SetPositionInSet(button, i + 1);
                AutomationProperties.SetSizeOfSet(button, targets.Count);
                button.TabIndex = i;
                button.Width = entry.Frame.Width;
                button.Height = entry.Frame.Height;
                Canvas.SetLeft(button, entry.Frame.X);
                Canvas.SetTop(button, entry.Frame.Y);
            }
            // Clips the layer to the canvas, so buttons for galaxies partly off screen do not
            // spill outside.
            _clusterLayer.Clip = new RectangleGeometry { Rect = new Rect(0, 0, Math.Max(0, W), Math.Max(0, H)) };
        }

        /// <summary>Where a star sits right now, during the accordion or at rest.</summary>
        Pt Place(StarMapLayout.Star s)
        {
            // During the intro, stars slide out from their galaxy centre. At _appear 0 every star
            // sits on the centre, and at 0.5 a star at (10, 4) around a centre at (0, 0) is drawn
            // at (5, 2).
            if (_appear >= 1) return _camera.Screen(s.Point, W, H);
            var center = _layout.Clusters[s.Cluster].Center;
            return _camera.Screen(new Pt(
                center.X + (s.Point.X - center.X) * _appear,
                center.Y + (s.Point.Y - center.Y) * _appear), W, H);
        }

        void Redraw()
        {
            // Theme brushes are read on each draw. The fallbacks cover a missing brush, or one
            // that is not a solid colour.
            var secondary = Kit.Brush("TextFillColorSecondaryBrush") as SolidColorBrush;
            var primary = Kit.Brush("TextFillColorPrimaryBrush") as SolidColorBrush;
            var line = secondary?.Color ?? Colors.Gray;
            var ink = primary?.Color ?? Colors.White;

            var a = Math.Clamp(_appear, 0, 1);
            // Every pooled label starts hidden. The placement passes show only the labels they use
            // this frame.
            foreach (var label in _clusterLabels) label.Visibility = Visibility.Collapsed;
            foreach (var label in _starLabels) label.Visibility = Visibility.Collapsed;
            // An empty map or an unsized canvas clears all geometry and counts, so nothing old
            // stays on screen.
            if (_layout.Stars.Count == 0 || W <= 1 || H <= 1)
            {
                _edges.Data = null;
                _rings.Data = null;
                DrawnStars = DrawnEdges = 0;
                foreach (var dot in _dots) dot.Data = null;
                foreach (var halo in _halos) halo.Data = null;
                return;
            }

            // Only what is on screen becomes geometry, so big maps stay fluent.
            var world = _camera.Visible(W, H, 28);

            var edges = new GeometryGroup();
            var edgeDrawn = 0;
            foreach (var edge in _layout.Edges)
            {
                // An edge is culled only when the bounding box of its two ends lies wholly outside
                // the visible rectangle. A long line crossing the view is still drawn.
                var a1 = _layout.Stars[edge.A];
                var b1 = _layout.Stars[edge.B];
                if (Math.Max(a1.Point.X, b1.Point.X) < world.MinX || Math.Min(a1.Point.X, b1.Point.X) > world.MaxX) continue;
                if (Math.Max(a1.Point.Y, b1.Point.Y) < world.MinY || Math.Min(a1.Point.Y, b1.Point.Y) > world.MaxY) continue;
                var p = Place(a1);
                var q = Place(b1);
                edges.Children.Add(new LineGeometry { StartPoint = new Point(p.X, p.Y), EndPoint = new Point(q.X, q.Y) });
                if (++edgeDrawn >= EdgeLimit) break;   // bounded so a huge map cannot stall a frame
            }
            // Thinner when there are many, so the links never blur into a carpet.
            var density = edgeDrawn <= 250 ? 1 : Math.Max(MoveSeconds, Math.Sqrt(250.0 / edgeDrawn));
            _edges.Data = edgeDrawn > 0 ? edges : null;
            _edges.Stroke = new SolidColorBrush(line) { Opacity = 0.25 * density * a };

            // Dots and halos are gathered into one geometry group per hue, so each hue's Path gets
            // a single Data value.
            var onScreen = _layout.StarsIn(world);
            var palette = StarMapPalette.Hues.Length;
            var dots = new GeometryGroup[palette];
            var halos = new GeometryGroup[palette];
            for (var c = 0; c < palette; c++)
            {
                dots[c] = new GeometryGroup();
                halos[c] = new GeometryGroup();
            }
            var rings = new GeometryGroup();
            var withHalos = onScreen.Count <= HaloLimit;
            foreach (var index in onScreen)
            {
                var star = _layout.Stars[index];
                var p = Place(star);
                var r = _camera.StarRadius(star.Radius);
                // The double modulo maps negative colour indices into range. With 6 hues, −1
                // becomes (−1 + 6) % 6 = 5.
                var hue = ((_layout.Clusters[star.Cluster].Color % palette) + palette) % palette;
                if (r < 1.1)
                    // A square, not an ellipse: the same hit, far cheaper to flatten.
                    dots[hue].Children.Add(new RectangleGeometry { Rect = new Rect(p.X - r, p.Y - r, r * 2, r * 2) });
                else
                    dots[hue].Children.Add(new EllipseGeometry { Center = new Point(p.X, p.Y), RadiusX = r, RadiusY = r });
                // Halos are drawn only for stars that have been used, and only while few enough
                // stars are on screen.
                if (withHalos && star.UseCount > 0)
                    halos[hue].Children.Add(new EllipseGeometry { Center = new Point(p.X, p.Y), RadiusX = r * 1.9, RadiusY = r * 1.9 });
                // Pinned stars get an outline ring, but only once they are at least 2 pixels in
                // radius, so tiny dots stay readable.
                if (star.Pinned && r >= 2)
                    rings.Children.Add(new EllipseGeometry { Center = new Point(p.X, p.Y), RadiusX = r + 2.5, RadiusY = r + 2.5 });
            }
            for (var c = 0; c < palette; c++)
            {
                // Data is set to null for an empty group, so a hue with no visible stars draws
                // nothing.
                _dots[c].Data = dots[c].Children.Count > 0 ? dots[c] : null;
                _dots[c].Opacity = a;
                _halos[c].Data = halos[c].Children.Count > 0 ? halos[c] : null;
                _halos[c].Opacity = a;
            }
            _rings.Data = rings.Children.Count > 0 ? rings : null;
            _rings.Stroke = new SolidColorBrush(ink) { Opacity = AppearSeconds * a };
            DrawnStars = onScreen.Count;
            DrawnEdges = edgeDrawn;

            // The cluster label boxes are passed on, so star labels avoid overlapping the galaxy
            // names.
            var labelled = PlaceClusterLabels(line, a);
            // Star labels show only when zoomed past a scale of 1.6 and once the intro has
            // finished.
            if (_camera.Scale > 1.6 && a >= 1) PlaceStarLabels(onScreen, ink, labelled);
        }

        /// <summary>
        /// Places one title per galaxy just outside its rim, on the galaxy's label side. It returns
        /// the boxes used, so later labels can avoid them.
        /// </summary>
        List<Box> PlaceClusterLabels(Color line, double a)
        {
            var pool = _clusterLabels;
            var drawn = new List<Box>();
            var index = 0;
            // The gap from the rim is 8 pixels, shrinking with zoom to no less than 6.16 pixels,
            // which is 8 × 0.77.
            var step = 8 * Math.Min(1, Math.Max(0.77, _camera.Scale));
            foreach (var cluster in _layout.Clusters)
            {
                var center = _camera.Screen(new Pt(
                    cluster.Center.X + cluster.LabelSide.X * cluster.Radius,
                    cluster.Center.Y + cluster.LabelSide.Y * cluster.Radius), W, H);
                var x = center.X + cluster.LabelSide.X * step;
                var y = center.Y + cluster.LabelSide.Y * step;
                // Skips titles well off screen. The wider horizontal margin allows for long titles
                // that can still reach into view.
                if (x < -120 || x > W + 120 || y < -30 || y > H + 30) continue;
                var label = Label(pool, index++, cluster.Title, 11, FontWeights.SemiBold, line, a: a);
                var size = label.DesiredSize;
                var anchor = cluster.LabelAnchor;
                var box = new Box(x - size.Width * anchor.X, y - size.Height * anchor.Y, size.Width, size.Height);
                // A title that overlaps one already placed is pushed outward in 8-pixel steps.
                // After 6 tries it is placed anyway, even if it still overlaps.
                for (var nudge = 0; nudge < 6 && drawn.Any(o => o.Intersects(box.Inset(-2, 0))); nudge++)
                {
                    x += cluster.LabelSide.X * 8;
                    y += cluster.LabelSide.Y * 8;
                    box = new Box(x - size.Width * anchor.X, y - size.Height * anchor.Y, size.Width, size.Height);
                }
                drawn.Add(box);
                Canvas.SetLeft(label, box.X);
                Canvas.SetTop(label, box.Y);
            }
            return drawn;
        }

        /// <summary>
        /// Labels up to LabelLimit visible stars, with the most used first and ties broken by index
        /// so the choice is stable between frames. A label is centred under its dot.
        /// </summary>
        void PlaceStarLabels(List<int> onScreen, Color ink, List<Box> drawn)
        {
            var pool = _starLabels;
            var shown = onScreen.OrderByDescending(i => _layout.Stars[i].UseCount).ThenBy(i => i).Take(LabelLimit);
            var index = 0;
            foreach (var i in shown)
            {
                var star = _layout.Stars[i];
                var p = _camera.Screen(star.Point, W, H);
                // Fades the labels in as the scale goes from 1.6 to 1.85. For example, a scale of
                // 1.7 gives 0.4, which makes the opacity 0.36.
                var on = _camera.Scale > 1.6 ? Math.Min(1, (_camera.Scale - 1.6) / 0.25) : 0;
                // Labels longer than 24 characters are cut to 23 characters plus an ellipsis, so
                // the result is 24 characters long.
                var text = star.Label.Length > 24 ? star.Label[..23] + "…" : star.Label;
                var label = Label(pool, index, text, 11, FontWeights.Normal, ink, a: 0.9 * on);
                var size = label.DesiredSize;
                var top = p.Y + _camera.StarRadius(star.Radius) + 3;
                var box = new Box(p.X - size.Width / 2, top, size.Width, size.Height);
                // A label that would collide is hidden, and its pool slot is not advanced, so the
                // next star reuses the same TextBlock.
                if (drawn.Any(o => o.Intersects(box.Inset(-4, -1))))
                {
                    label.Visibility = Visibility.Collapsed;
                    continue;
                }
                drawn.Add(box);
                index++;
                Canvas.SetLeft(label, box.X);
                Canvas.SetTop(label, box.Y);
            }
        }

        /// <summary>
        /// Hands out the pooled TextBlock at the given index, adding more to the pool and the
        /// canvas as needed. The pool never shrinks, and unused labels are simply kept hidden.
        /// </summary>
        TextBlock Label(List<TextBlock> pool, int index, string text, double size, Windows.UI.Text.FontWeight weight, Color color, double a)
        {
            while (pool.Count <= index)
            {
                var label = new TextBlock { IsHitTestVisible = false, TextWrapping = TextWrapping.NoWrap };
                pool.Add(label);
                _canvas.Children.Add(label);
            }
            var result = pool[index];
            result.Text = text;
            result.FontSize = size;
            result.FontWeight = weight;
            result.Foreground = new SolidColorBrush(color);
            result.Opacity = a;
            result.Visibility = Visibility.Visible;
            // Measuring here fills DesiredSize at once, so callers can place and check collisions
            // before the layout pass. Text is limited to 260 by 60 pixels.
            result.Measure(new Size(260, 60));
            return result;
        }

        /// <summary>
        /// Wraps the tap timer, so the pending tap can only be stopped through this field.
        /// </summary>
        sealed class DispatcherQueueTimerHandle
        {
            readonly DispatcherQueueTimer t;
            public DispatcherQueueTimerHandle(DispatcherQueueTimer timer) { t = timer; }
            public void Stop() => t.Stop();
        }
    }
}
