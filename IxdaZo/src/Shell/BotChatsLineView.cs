/*
 * Draws a non-interactive connector graphic for one row of a vertical list. It runs a stem down a
 * column at _lineX and, at the row's vertical middle, reaches right towards _lineX + _reach. The
 * constructor stores all inputs, then Redraw rebuilds every shape from scratch into one inner
 * Canvas on Loaded and SizeChanged, and whenever SetEmphasized or UpdateStyle changes state.
 * Redraw works out shared geometry (row height, content height without the last row's tail,
 * midline, fade length) and hands it to one Draw method per style; those methods share helpers for
 * paths, circles, gradient brushes and opacity layers. First rows fade their stem in from
 * transparent at the top, last rows stop the stem near the midline, and rows flagged _more draw a
 * lighter continuation mark in place of a status marker.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;
using Windows.UI;
using Taltedex.Core.Sessions;
using IxdaZo.Features.Settings;

namespace IxdaZo.Shell;

/// <summary>
/// A Grid whose only child is _canvas; every visible shape is rebuilt from the fields below on each
/// redraw, so no shape outlives a Redraw call.
/// </summary>
public sealed class BotChatsLineView : Grid
{
    public const double DefaultStrokeWidth = 1.5;
    /// <summary>
    /// Horizontal distance from the stem to the far end of the connector; Redraw computes endX as
    /// _lineX + _reach, 15.5 with the defaults.
    /// </summary>
    public const double DefaultReach = 10.5;
    public const double DefaultLineX = 5.0;
    /// <summary>
    /// Bottom space of a last row that is left out of the content height, so the last connector
    /// centres on the remaining area.
    /// </summary>
    public const double DefaultTail = 3.0;

    /// <summary>
    /// _first makes the stem fade in from the top, _last stops it near the midline, and _more swaps
    /// the status marker for a continuation mark; only the constructor sets these.
    /// </summary>
    private bool _first;
    private bool _last;
    private bool _more;
    private BotChatsStyleKind _style;
    private BotChatNodeStatus _status;
    private bool _emphasized;
    private Color _tint;
    private double _lineX = DefaultLineX;
    private double _reach = DefaultReach;
    private double _tail = DefaultTail;
    /// <summary>
    /// Every shape and opacity layer goes into this canvas; hit testing is off so the drawing never
    /// takes pointer input.
    /// </summary>
    private readonly Canvas _canvas = new() { IsHitTestVisible = false };

    public BotChatsLineView(
        bool first,
        bool last,
        bool more,
        BotChatsStyleKind style,
        BotChatNodeStatus status,
        Color tint,
        double lineX = DefaultLineX,
        double reach = DefaultReach,
        double tail = DefaultTail)
    {
        _first = first;
        _last = last;
        _more = more;
        _style = style;
        _status = status;
        _tint = tint;
        _lineX = lineX;
        _reach = reach;
        _tail = tail;
        // The view is decoration only: it takes no pointer input, and the Raw accessibility view
        // keeps it out of the automation control and content views.
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Children.Add(_canvas);
        // Both events redraw, because ActualHeight is zero before the first layout, and the
        // midline has to follow the real row height.
        SizeChanged += (_, _) => Redraw();
        Loaded += (_, _) => Redraw();
    }

    /// <summary>
    /// Order sets priority: a Waiting session reports Waiting even if it is also running or unread,
    /// and a running or Busy session reports Working even if unread.
    /// </summary>
    public static BotChatNodeStatus StatusOf(SessionSummary session)
    {
        if (session.Status is SessionStatus.NeedsInput or SessionStatus.Approval) return BotChatNodeStatus.Waiting;
        if (session.IsRunning || session.Status == SessionStatus.Working)
            return BotChatNodeStatus.Working;
        if (session.Unread) return BotChatNodeStatus.Unread;
        return BotChatNodeStatus.Quiet;
    }

    /// <summary>
    /// Default and Pink head colours map to theme label tokens; every other colour uses its accent
    /// RGB with alpha forced to 255, so the tint starts fully opaque. A null bot passes a null
    /// HeadRaw to Resolve together with profile.
    /// </summary>
    public static Color BotTintColor(Taltedex.Core.Model.Bot? bot, string profile)
    {
        var head = Taltedex.Core.Heads.Head.Resolve(bot?.HeadRaw, profile);
        if (head is null || head.Color == Taltedex.Core.Heads.HeadColor.Ink)
            return ThemeService.ToColor(ThemeService.Tokens.Label);
        if (head.Color == Taltedex.Core.Heads.HeadColor.Pink)
            return ThemeService.ToColor(ThemeService.Tokens.Label2);
        var accent = Taltedex.Core.Heads.HeadTones.Accent(head.Color);
        return Color.FromArgb(255, accent.R, accent.G, accent.B);
    }

    public void SetEmphasized(bool emphasized)
    {
        // Returning early on an unchanged value avoids rebuilding every shape when callers repeat
        // the same state.
        if (_emphasized == emphasized) return;
        _emphasized = emphasized;
        Redraw();
    }

    public void UpdateStyle(BotChatsStyleKind style)
    {
        if (_style == style) return;
        _style = style;
        Redraw();
    }

    private void Redraw()
    {
        // Clearing first keeps shapes from piling up across redraws; the Off style therefore
        // leaves an empty canvas.
        _canvas.Children.Clear();
        if (_style == BotChatsStyleKind.None) return;
        // Before layout ActualHeight is 0, so a 26-pixel row is assumed and the graphic is not
        // collapsed.
        var h = ActualHeight > 1 ? ActualHeight : 26.0;
        // For h 26 on a last row with tail 3, content is 23 and mid 11.5; on other rows mid is 13.
        // Math.Max keeps content at least 1.
        var content = Math.Max(1.0, h - (_last ? _tail : 0));
        var mid = content / 2.0;
        var endX = _lineX + _reach;
        // Length of the top fade used by first rows: mid 13 gives min(7, 7.15) = 7, while a short
        // row with mid 5 gives 2.75.
        var fadeTop = Math.Min(7.0, mid * 0.55);
        var waiting = ThemeService.ToColor(ThemeService.Tokens.Orange);

        switch (_style)
        {
            case BotChatsStyleKind.Branch:
                DrawBranch(h, mid, endX, fadeTop);
                break;
            case BotChatsStyleKind.Arrows:
                DrawArrows(h, mid, endX, fadeTop);
                break;
            case BotChatsStyleKind.Splines:
                DrawSplines(h, mid, endX, fadeTop, waiting);
                break;
            case BotChatsStyleKind.Quill:
                DrawQuill(h, mid, endX, fadeTop);
                break;
            case BotChatsStyleKind.Dots:
                DrawDots(h, mid, fadeTop, waiting);
                break;
            case BotChatsStyleKind.Rail:
                DrawRail(h, content, mid);
                break;
            // Any style not matched above, including the plain line, gets the single vertical
            // stroke.
            default:
                DrawPlainLine(h, content, fadeTop);
                break;
        }
    }

    private void DrawBranch(double h, double mid, double endX, double fadeTop)
    {
        // With reach 10.5 and mid 13 this is min(8.5, 7.56, 12) = 7.56; the Math.Max(2, …) term
        // keeps a minimum curve on very short rows.
        var curveHeight = Math.Min(8.5, Math.Min(_reach * 0.72, Math.Max(2, mid - 1)));
        var lineEndX = _more ? endX - 2 : endX;
        var stem = UnifiedLayer(_emphasized ? 0.94 : 0.64);
        var brush = TopFadeBrush(h, fadeTop);
        // A last row's stem stops where the elbow starts, so nothing runs below the branch.
        var verticalEnd = _last ? Math.Max(0, mid - curveHeight) : h;
        // Stem and elbow share one layer: its Opacity sets their translucency, and the brush only
        // carries the first-row fade.
        if (verticalEnd > 0)
            stem.Children.Add(StrokePath(LineFigure(_lineX, 0, _lineX, verticalEnd),
                brush, DefaultStrokeWidth));

        // horizontalSpan equals curveHeight unless vertexY was clamped to 0, so the quadratic
        // elbow, with its control point at the corner (_lineX, mid), bends as far across as it
        // drops. For mid 13: vertex 5.44, elbow ends at x 12.56, then a straight run to 15.5, or
        // 13.5 with _more.
        var vertexY = Math.Max(0, mid - curveHeight);
        var horizontalSpan = mid - vertexY;
        var path = new PathFigure
        {
            StartPoint = new Point(_lineX, vertexY),
            IsClosed = false,
            IsFilled = false
        };
        path.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(_lineX, mid),
            Point2 = new Point(_lineX + horizontalSpan, mid)
        });
        path.Segments.Add(new LineSegment { Point = new Point(lineEndX, mid) });
        stem.Children.Add(StrokePath(path, brush, DefaultStrokeWidth,
            PenLineCap.Round, PenLineCap.Round));
    }

    private void DrawArrows(double h, double mid, double endX, double fadeTop)
    {
        // Same elbow as the branch style with a 0.66 reach factor: 6.93 for reach 10.5.
        var curveHeight = Math.Min(8.5, Math.Min(_reach * 0.66, Math.Max(2, mid - 1)));
        var lineEndX = _more ? endX - 2.5 : endX;
        var strokeWidth = _emphasized ? 1.6 : 1.4;
        var stem = UnifiedLayer(_emphasized ? 0.92 : 0.56);
        var brush = TopFadeBrush(h, fadeTop);
        var verticalEnd = _last ? Math.Max(0, mid - curveHeight) : h;
        if (verticalEnd > 0)
            stem.Children.Add(StrokePath(LineFigure(_lineX, 0, _lineX, verticalEnd),
                brush, strokeWidth));

        var vertexY = Math.Max(0, mid - curveHeight);
        var horizontalSpan = mid - vertexY;
        var spine = new PathFigure
        {
            StartPoint = new Point(_lineX, vertexY),
            IsClosed = false,
            IsFilled = false
        };
        spine.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(_lineX, mid),
            Point2 = new Point(_lineX + horizontalSpan, mid)
        });
        spine.Segments.Add(new LineSegment { Point = new Point(lineEndX, mid) });
        stem.Children.Add(StrokePath(spine, brush, strokeWidth,
            PenLineCap.Round, PenLineCap.Round));

        // Rows with more entries after them end with the shortened spine and no arrowhead.
        if (_more) return;
        // Chevron whose tip sits on the spine's end, with arms 3.4 back and 2.9 above and below;
        // it goes straight onto _canvas, so its opacity comes only from its brush.
        var head = new PathFigure
        {
            StartPoint = new Point(lineEndX - 3.4, mid - 2.9),
            IsClosed = false,
            IsFilled = false
        };
        head.Segments.Add(new LineSegment { Point = new Point(lineEndX, mid) });
        head.Segments.Add(new LineSegment { Point = new Point(lineEndX - 3.4, mid + 2.9) });
        _canvas.Children.Add(StrokePath(head,
            Solid(_tint, _emphasized ? 1 : 0.88),
            _emphasized ? 1.7 : 1.45, PenLineCap.Round, PenLineCap.Round));
    }

    private void DrawSplines(double h, double mid, double endX, double fadeTop,
        Color waitingColor)
    {
        // The curve starts one pixel below the top while mid is at most 13 (mid 13 gives 13 − 12 =
        // 1); on taller rows it starts 12 above mid.
        var curveTop = Math.Max(0, mid - Math.Min(12, mid - 1));
        var endpointX = endX - 2;
        var verticalEnd = _last ? curveTop : h;
        if (verticalEnd > 0)
            _canvas.Children.Add(StrokePath(LineFigure(_lineX, 0, _lineX, verticalEnd),
                TopFadeBrush(h, fadeTop, 0.4), 1.3));

        var path = new PathFigure
        {
            StartPoint = new Point(_lineX, curveTop),
            IsClosed = false,
            IsFilled = false
        };
        // Cubic curve leaving the stem vertically (first control at 72% of the drop) and entering
        // the midline horizontally (second control at 22% of the run), ending 2 short of endX.
        path.Segments.Add(new BezierSegment
        {
            Point1 = new Point(_lineX, curveTop + ((mid - curveTop) * 0.72)),
            Point2 = new Point(_lineX + ((endpointX - _lineX) * 0.22), mid),
            Point3 = new Point(endpointX, mid)
        });
        var opacity = _emphasized ? 0.96 : (_more ? 0.44 : 0.62);
        _canvas.Children.Add(StrokePath(path, Solid(_tint, opacity),
            _emphasized ? 1.7 : 1.35, PenLineCap.Round, PenLineCap.Round));
        if (_more) return;

        // Working, Waiting, Unread or emphasized rows get a larger end dot with a faint halo 2.2
        // wider; Waiting alone swaps the tint for the theme orange.
        var busy = _emphasized || _status is BotChatNodeStatus.Working
            or BotChatNodeStatus.Waiting or BotChatNodeStatus.Unread;
        var color = _status == BotChatNodeStatus.Waiting ? waitingColor : _tint;
        var radius = busy ? 2.5 : 2.0;
        if (busy) AddCircle(_canvas, endpointX, mid, radius + 2.2, Solid(color, 0.22));
        AddCircle(_canvas, endpointX, mid, radius, Solid(color, busy ? 0.98 : 0.78));
    }

    private void DrawQuill(double h, double mid, double endX, double fadeTop)
    {
        // Slightly larger curve than the branch style, up to 9.5; reach 10.5 gives 7.77.
        var curveHeight = Math.Min(9.5, Math.Min(_reach * 0.74, Math.Max(2, mid - 1)));
        var vertexY = Math.Max(0, mid - curveHeight);
        var horizontalSpan = mid - vertexY;
        var toothX = _more ? endX - 2 : endX + 0.5;
        var stem = UnifiedLayer(_emphasized ? 0.94 : _more ? 0.56 : 0.74);
        var brush = TopFadeBrush(h, fadeTop);

        // A last row's stem runs 1.5 past the tooth's top so the two filled shapes overlap and
        // show no seam.
        var verticalEnd = _last ? Math.Max(0, vertexY + DefaultStrokeWidth) : h;
        if (verticalEnd > 0)
        {
            // The stem is a filled quad, not a stroke: 2.2 wide at the top on first rows, 1.44
            // otherwise, narrowing to 1.44 at its end.
            var halfWidth = _first ? 1.1 : 0.72;
            var vertical = new PathFigure
            {
                StartPoint = new Point(_lineX - halfWidth, 0),
                IsClosed = true,
                IsFilled = true
            };
            vertical.Segments.Add(new LineSegment { Point = new Point(_lineX + halfWidth, 0) });
            vertical.Segments.Add(new LineSegment
                { Point = new Point(_lineX + 0.72, verticalEnd) });
            vertical.Segments.Add(new LineSegment
                { Point = new Point(_lineX - 0.72, verticalEnd) });
            stem.Children.Add(FillPath(vertical, brush));
        }

        // The cusp sits 55% of the way from the end of the curve to the tooth tip and steers the
        // taper of the straight part.
        var toothStart = _lineX + horizontalSpan;
        var cusp = toothStart + ((toothX - toothStart) * 0.55);
        // Closed outline of a tapered stroke: about 1.29 wide at the stem, narrowing to 0.7 at the
        // tip. The lower edge runs from the stem to the tip, a 0.35-radius arc rounds the tip, and
        // the upper edge returns to the start. Being filled, it has no line caps.
        var tooth = new PathFigure
        {
            StartPoint = new Point(_lineX - 0.6708, vertexY),
            IsClosed = true,
            IsFilled = true
        };
        tooth.Segments.Add(new BezierSegment
        {
            Point1 = new Point(_lineX - 0.6708, vertexY + (horizontalSpan * 0.68)),
            Point2 = new Point(_lineX + (horizontalSpan * 0.32), mid + 0.7912),
            Point3 = new Point(_lineX + horizontalSpan, mid + 0.6192)
        });
        tooth.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(cusp, mid + 0.4472),
            Point2 = new Point(toothX, mid + 0.35)
        });
        tooth.Segments.Add(new ArcSegment
        {
            Point = new Point(toothX, mid - 0.35),
            Size = new Size(0.35, 0.35),
            SweepDirection = SweepDirection.Counterclockwise,
            IsLargeArc = false
        });
        tooth.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(cusp, mid - 0.4472),
            Point2 = new Point(_lineX + horizontalSpan, mid - 0.5332)
        });
        tooth.Segments.Add(new BezierSegment
        {
            Point1 = new Point(_lineX + (horizontalSpan * 0.45), mid - 0.5504),
            Point2 = new Point(_lineX + 0.6192, vertexY + (horizontalSpan * 0.55)),
            Point3 = new Point(_lineX + 0.6192, vertexY)
        });
        stem.Children.Add(FillPath(tooth, brush));
    }

    private void DrawDots(double h, double mid, double fadeTop, Color waitingColor)
    {
        // Continuation: a short line down to 6 above mid (left out on first rows), then three
        // 1.15-radius dots stepping down at −3, +0.5 and +4 with fading opacity.
        if (_more)
        {
            var continuationTop = Math.Max(0, mid - 6);
            if (!_first && continuationTop > 0)
                _canvas.Children.Add(StrokePath(LineFigure(_lineX, 0, _lineX, continuationTop),
                    Solid(_tint, 0.42), DefaultStrokeWidth));
            foreach (var item in new[] { (-3.0, 0.55), (0.5, 0.38), (4.0, 0.22) })
                AddCircle(_canvas, _lineX, mid + item.Item1, 1.15, Solid(_tint, item.Item2));
            return;
        }
        var hasMarker = _emphasized ||
            _status is BotChatNodeStatus.Working or BotChatNodeStatus.Waiting
                or BotChatNodeStatus.Unread;
        // The lines stop markerRadius short of the 3.2-radius dot, leaving a gap of 1.8 around a
        // marked dot and 1.0 around a plain one.
        var markerRadius = hasMarker ? 5 : 4.2;
        var topEnd = Math.Max(0, mid - markerRadius);
        if (topEnd > 0)
            _canvas.Children.Add(StrokePath(LineFigure(_lineX, 0, _lineX, topEnd),
                TopFadeBrush(h, fadeTop, 0.44), DefaultStrokeWidth));
        // Last rows draw no line below the dot, so the column ends at this row.
        if (!_last)
        {
            var bottomStart = Math.Min(h, mid + markerRadius);
            if (bottomStart < h)
                _canvas.Children.Add(StrokePath(LineFigure(_lineX, bottomStart, _lineX, h),
                    Solid(_tint, 0.44), DefaultStrokeWidth));
        }
        var color = _status == BotChatNodeStatus.Waiting ? waitingColor : _tint;
        // Status and emphasis give a filled dot; quiet rows get a hollow ring, a null fill with a
        // 1.6 stroke.
        if (hasMarker)
            AddCircle(_canvas, _lineX, mid, 3.2, Solid(color, _emphasized ? 1 : 0.94));
        else
            AddCircle(_canvas, _lineX, mid, 3.2, null, Solid(_tint, 0.82), 1.6);

        // Chevron tip at _lineX + 0.72 × reach, 12.56 with defaults, plus 0.9; arms reach 2.1 back
        // and 2.5 up and down.
        var endX = _lineX + (_reach * 0.72);
        var arm = new PathFigure
        {
            StartPoint = new Point(endX - 2.1, mid - 2.5),
            IsClosed = false,
            IsFilled = false
        };
        arm.Segments.Add(new LineSegment { Point = new Point(endX + 0.9, mid) });
        arm.Segments.Add(new LineSegment { Point = new Point(endX - 2.1, mid + 2.5) });
        _canvas.Children.Add(StrokePath(arm,
            Solid(_tint, _emphasized ? 0.96 : 0.55), 1.35,
            PenLineCap.Round, PenLineCap.Round));
    }

    private void DrawRail(double h, double content, double mid)
    {
        // First rows start the rail 3 down. Last rows end it 5 below mid, kept within content: h
        // 26, tail 3 gives 16.5.
        var start = _first ? 3.0 : 0;
        var end = _last ? Math.Min(content, mid + 5) : h;
        if (end > start)
        {
            // Only a last row's rail fades, from 0.46 to 0.18 alpha, and only rails with a free
            // end get rounded corners.
            var brush = _last
                ? (Brush)new LinearGradientBrush
                {
                    StartPoint = new Point(0.5, 0),
                    EndPoint = new Point(0.5, 1),
                    GradientStops =
                    {
                        new GradientStop { Offset = 0, Color = WithAlpha(_tint, 0.46) },
                        new GradientStop { Offset = 1, Color = WithAlpha(_tint, 0.18) }
                    }
                }
                : Solid(_tint, 0.46);
            var rail = new Rectangle
            {
                Width = 2,
                Height = end - start,
                RadiusX = _first || _last ? 1 : 0,
                RadiusY = _first || _last ? 1 : 0,
                Fill = brush
            };
            // Offsetting by half the width centres the 2-pixel rail on _lineX.
            Canvas.SetLeft(rail, _lineX - 1);
            Canvas.SetTop(rail, start);
            _canvas.Children.Add(rail);
        }

        if (_emphasized)
        {
            // The 14-tall pill centres on mid when the row allows, but never starts above the
            // rail's top, and never exceeds the content height.
            var pillTop = Math.Max(start, mid - 7);
            var pill = new Rectangle
            {
                Width = 2.3,
                Height = Math.Min(14, content),
                RadiusX = 1.15,
                RadiusY = 1.15,
                Fill = Solid(_tint, 0.95)
            };
            Canvas.SetLeft(pill, _lineX - 1.15);
            Canvas.SetTop(pill, pillTop);
            _canvas.Children.Add(pill);
        }

        // reach − 6 clamped to [4.2, 5.5]: default reach 10.5 puts the glyph 4.5 right of the
        // stem, at x 9.5.
        var markX = _lineX + Math.Max(4.2, Math.Min(5.5, _reach - 6));
        if (_more)
        {
            AddCircle(_canvas, markX + 2.8, mid, 1.3, Solid(_tint, 0.52));
            return;
        }
        var opacity = _emphasized ? 0.98
            : (_status is BotChatNodeStatus.Working or BotChatNodeStatus.Waiting
                or BotChatNodeStatus.Unread ? 0.82 : 0.54);
        // The glyph strokes use full tint opacity; the layer's Opacity alone sets emphasis (0.98),
        // active status (0.82) or quiet (0.54).
        var glyph = UnifiedLayer(opacity);
        var stroke = Solid(_tint, 1.0);
        // Hook: down from 4.2 above mid, curving into a horizontal at mid + 0.6 that runs to markX
        // + 6, where the chevron below puts its tip.
        var vertical = new PathFigure
        {
            StartPoint = new Point(markX, mid - 4.2),
            IsClosed = false,
            IsFilled = false
        };
        vertical.Segments.Add(new LineSegment { Point = new Point(markX, mid - 1.5) });
        vertical.Segments.Add(new QuadraticBezierSegment
        {
            Point1 = new Point(markX, mid + 0.6),
            Point2 = new Point(markX + 2.1, mid + 0.6)
        });
        vertical.Segments.Add(new LineSegment { Point = new Point(markX + 6.0, mid + 0.6) });
        var branch = new PathFigure
        {
            StartPoint = new Point(markX + 3.8, mid - 1.6),
            IsClosed = false,
            IsFilled = false
        };
        branch.Segments.Add(new LineSegment { Point = new Point(markX + 6.3, mid + 0.6) });
        branch.Segments.Add(new LineSegment { Point = new Point(markX + 3.8, mid + 2.8) });
        glyph.Children.Add(StrokePath(vertical, stroke, 1.35,
            PenLineCap.Round, PenLineCap.Round));
        glyph.Children.Add(StrokePath(branch, stroke, 1.35,
            PenLineCap.Round, PenLineCap.Round));
    }

    private void DrawPlainLine(double h, double content, double fadeTop)
    {
        // A last row's line stops 7 above the content bottom; when that leaves no length, nothing
        // is drawn.
        var end = _last ? Math.Max(0, content - 7) : h;
        if (end <= 0) return;
        // The fade height passed is the line's own length, so the fade spans about fadeTop pixels
        // of this stroke. Only a last row gets a round bottom cap.
        _canvas.Children.Add(StrokePath(
            LineFigure(_lineX, 0, _lineX, end),
            TopFadeBrush(end, fadeTop, _emphasized ? 0.88 : 0.58),
            DefaultStrokeWidth,
            PenLineCap.Round,
            _last ? PenLineCap.Round : PenLineCap.Flat));
    }

    /// <summary>
    /// The layer is added to _canvas at once, so its z-order follows call order, and its Opacity
    /// applies to everything later placed in it.
    /// </summary>
    private Canvas UnifiedLayer(double opacity)
    {
        var layer = new Canvas { Opacity = opacity, IsHitTestVisible = false };
        _canvas.Children.Add(layer);
        return layer;
    }

    private Brush TopFadeBrush(double height, double fadeTop, double opacity = 1.0)
    {
        // Only first rows fade in; others, or a non-positive height, get a solid brush at the
        // given opacity.
        if (!_first || height <= 0) return Solid(_tint, opacity);
        // The fade stop is a fraction of the height: fadeTop 7 over height 26 gives 0.27. The
        // clamp keeps it between 0.05 and 1 on tiny or huge rows.
        var stop = Math.Clamp(fadeTop / height, 0.05, 1.0);
        return new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0.5, 1),
            GradientStops =
            {
                new GradientStop { Offset = 0, Color = WithAlpha(_tint, 0) },
                new GradientStop { Offset = stop, Color = WithAlpha(_tint, opacity) },
                new GradientStop { Offset = 1, Color = WithAlpha(_tint, opacity) }
            }
        };
    }

    private static PathFigure LineFigure(double x1, double y1, double x2, double y2)
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(x1, y1),
            IsClosed = false,
            IsFilled = false
        };
        figure.Segments.Add(new LineSegment { Point = new Point(x2, y2) });
        return figure;
    }

    /// <summary>
    /// Joins are always round; caps stay flat unless a caller asks for round ones.
    /// </summary>
    private static Path StrokePath(PathFigure figure, Brush stroke, double width,
        PenLineCap startCap = PenLineCap.Flat, PenLineCap endCap = PenLineCap.Flat)
    {
        var path = new Path
        {
            Stroke = stroke,
            StrokeThickness = width,
            StrokeStartLineCap = startCap,
            StrokeEndLineCap = endCap,
            StrokeLineJoin = PenLineJoin.Round,
            Data = new PathGeometry { Figures = { figure } }
        };
        return path;
    }

    private static Path FillPath(PathFigure figure, Brush fill) => new()
    {
        Fill = fill,
        Data = new PathGeometry { Figures = { figure } }
    };

    /// <summary>
    /// Positions the ellipse by its top-left corner so (cx, cy) is its centre; a null fill with a
    /// stroke draws a ring.
    /// </summary>
    private static void AddCircle(Canvas target, double cx, double cy, double radius,
        Brush? fill, Brush? stroke = null, double strokeWidth = 0)
    {
        var ellipse = new Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = strokeWidth
        };
        Canvas.SetLeft(ellipse, cx - radius);
        Canvas.SetTop(ellipse, cy - radius);
        target.Children.Add(ellipse);
    }

    private static SolidColorBrush Solid(Color c, double opacity) =>
        new(WithAlpha(c, opacity));

    /// <summary>
    /// Replaces the colour's own alpha with opacity × 255, clamped and rounded: 0.46 gives 117, and
    /// values outside 0–1 are pinned.
    /// </summary>
    private static Color WithAlpha(Color c, double opacity) => Color.FromArgb(
        (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), c.R, c.G, c.B);
}
