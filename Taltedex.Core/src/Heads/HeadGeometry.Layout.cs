/*
 * Builds one head's drawable layout: it picks page, body and eye colours from the tile, colour and
 * page darkness, takes the outline from Form and maps it onto the 1024-wide canvas, then places
 * eyes, glasses, mouth and blush around a single eye centre. That centre comes from the form's
 * seat plus the state's pose, and every feature is drawn in small local units through Eye, which
 * translates and scales them. The hat-aware fit comes from Placement.
 */
namespace Taltedex.Core.Heads;

public static partial class HeadGeometry
{
    public static ShapeHeadLayout Layout(Head head, HeadState state = HeadState.Idle, bool compact = true,
        bool? darkPage = false, bool withHatPlacement = false)
    {
        // A tile of None means the head sits on the page as a panel; tile and panel decide the
        // light and dark colour variants below.
        bool tile = head.Tile == HeadTile.Dark, panel = head.Tile == HeadTile.None;
        var page = tile ? new HeadRgb(0x1C1C1E) : head.Tile == HeadTile.Color ? HeadTones.Panel(head.Color) : new HeadRgb(0xF7F5F0);
        // The near-white 0xF4F4F2 chosen here for Ink on dark backgrounds is compared again when
        // eyeInk is picked, so the two literals must stay equal.
        var ink = head.Color == HeadColor.Ink ? (tile || (panel && darkPage == true) ? new HeadRgb(0xF4F4F2) : HeadTones.Ink)
            : head.Color == HeadColor.Paper ? (tile || panel ? new HeadRgb(0xEFE9DB) : head.Tile == HeadTile.Color ? new HeadRgb(0xFFFDF8) : new HeadRgb(0xD9D0BD))
            : HeadTones.Accent(head.Color);
        // A panel has no tile colour behind it, so a rim is given where the body could vanish into
        // the page: always for Paper, and for Ink only when the page darkness is unknown (null).
        HeadRgb? stroke = panel && (head.Color == HeadColor.Paper || (head.Color == HeadColor.Ink && darkPage is null))
            ? (head.Color == HeadColor.Ink ? new HeadRgb(0x636366) : new HeadRgb(0xB8AD95)) : null;
        var (body, seat) = Form(head.Form, head.Seed);
        double size = seat.Scale;
        // Shape space maps to the canvas as 512 + v * Unit, so the unit point (1, 0) becomes (812,
        // 512).
        var outline = body.Select(p => new P(512 + p.X * Unit, 512 + p.Y * Unit)).ToList();
        HeadMark Bridge(HeadRgb colour) => new(new HeadPrimitive.PathData("M-18-30Q0-48 18-30"), HeadStyle.Stroked(colour, 16.5, true, false));
        HeadMark LensRing(double at, HeadRgb colour) => new(new HeadPrimitive.Circle(at, 0, 66),
            HeadStyle.Filled(White) with { FillOpacity = 0.18, Stroke = colour, StrokeWidth = 15 });
        // Spline interpolates the outline points, so the drawn path passes through each of them.
        var path = Spline(outline).Path;

        var pose = Pose(state);
        bool flat = state == HeadState.Offline;
        var look = flat ? HeadLook.Slits : head.Look;
        double narrow = state is HeadState.Thinking or HeadState.Speaking ? 0.86 : 1;
        double bold = compact ? 1.2 : 1;
        // Canvas length of one eye unit: 300 for a Round head, 234 for a Star (scale 0.78).
        double s = Unit * size;
        bool looked = look == HeadLook.Googly, speccy = head.Specs != HeadSpecs.None;
        // Half the distance between the eye centres, widened for glasses or googly eyes: Round
        // with no specs gives 60, so the eyes sit at cx ± 60.
        double gap = (speccy ? 0.26 : looked ? 0.24 : 0.2) * s;
        // Idle Round head: cx = 512 + (0 + 0.30) * 300 = 602 and cy = 512 + (-0.04 - 0.28) * 300 =
        // 416.
        double cx = 512 + (seat.GapDx + pose.Item1.Item1 * size) * Unit, cy = 512 + (seat.GapDy + pose.Item1.Item2 * size) * Unit;
        var eyeInk = darkPage == true || head.Color == HeadColor.Paper || ink == new HeadRgb(0xF4F4F2) ? DarkEye : White;

        List<HeadMark> TinyEye(double side)
        {
            // side is -1 for the left eye and +1 for the right, and it selects that eye's turn
            // from the pose.
            double ex = N1(cx + side * gap), ey = N1(cy), turn = side < 0 ? pose.Item2.Item1 : pose.Item2.Item2;
            // u is the width of the default pill eye and eye its height; compact Idle Round gives
            // u = 54 and eye = 114.
            double u = 0.15 * s * bold, eye = (flat ? 0.28 : 0.38 * narrow) * s;
            switch (look)
            {
                case HeadLook.Dots: return [new(new HeadPrimitive.Circle(ex, ey, N1(0.11 * s * bold)), HeadStyle.Filled(eyeInk))];
                case HeadLook.Ovals: return [new(new HeadPrimitive.Ellipse(ex, ey, N1(0.11 * s * bold), N1(0.19 * s * narrow)),
                    Transform: [new HeadTransformStep.Rotate(turn / 2, ex, ey)], Style: HeadStyle.Filled(eyeInk))];
                case HeadLook.Googly:
                {
                    var ball = HeadStyle.Filled(White) with { Stroke = eyeInk, StrokeWidth = 9 * bold };
                    // The pupil is pushed by 60 local units times the pose offset, so it looks the
                    // same way the face is shifted.
                    return Eye(ex, ey, size, [
                        new(new HeadPrimitive.Circle(0, 0, 51), ball),
                        new(new HeadPrimitive.Circle(N1(pose.Item1.Item1 * 60), N1(pose.Item1.Item2 * 60), N1(25.5 * bold)), HeadStyle.Filled(DarkEye)),
                    ]);
                }
                case HeadLook.Happy: return Eye(ex, ey, size * bold,
                    [new(new HeadPrimitive.PathData("M-39 15Q0-48 39 15"), HeadStyle.Stroked(eyeInk, 24, true, false))]);
                case HeadLook.Sleepy: return Eye(ex, ey, size * bold,
                    [new(new HeadPrimitive.PathData("M-42-9A42 33 0 0 0 42-9Z"), HeadStyle.Filled(eyeInk))]);
                case HeadLook.Stars: return Eye(ex, ey, size * bold,
                    [new(new HeadPrimitive.PathData(Star), HeadStyle.Filled(eyeInk))], turn / 2);
                case HeadLook.Hearts: return Eye(ex, ey, size * bold,
                    [new(new HeadPrimitive.PathData(Heart), HeadStyle.Filled(new HeadRgb(0xFF4D8D)))]);
                // Covers Slits and every look without its own case, and Offline always lands here;
                // the corner radius u/2 rounds the rectangle into a pill.
                default: return [new(new HeadPrimitive.Rect(N1(ex - u / 2), N1(ey - eye / 2), N1(u), N1(eye), N1(u / 2)),
                    Transform: [new HeadTransformStep.Rotate(turn, ex, ey)], Style: HeadStyle.Filled(eyeInk))];
            }
        }

        // Shades and Aviators replace both small eyes with one figure centred between them, drawn
        // in local units scaled by the form's eye scale.
        List<HeadMark> eyes = head.Specs switch
        {
            HeadSpecs.Shades => Eye(cx, cy, size, [
                new(new HeadPrimitive.PathData("M-144-45H-12V6Q-12 51-63 51H-93Q-144 51-144 6ZM12-45H144V6Q144 51 93 51H63Q12 51 12 6Z"), HeadStyle.Filled(new HeadRgb(0x111318))),
                new(new HeadPrimitive.PathData("M-117-18l24-16.5M39-18l24-16.5"), HeadStyle.Stroked(White, 12, true, false) with { StrokeOpacity = 0.6 }),
                Bridge(new HeadRgb(0x111318)),
            ]),
            HeadSpecs.Aviators => Eye(cx, cy, size, [
                new(new HeadPrimitive.PathData("M18-42H138Q147 36 87 57Q21 51 18-42ZM-18-42H-138Q-147 36-87 57Q-21 51-18-42Z"), HeadStyle.Filled(new HeadRgb(0x26323F)) with { Stroke = Gold, StrokeWidth = 10.5, RoundJoin = true }),
                new(new HeadPrimitive.PathData("M-48-21l-18-12M48-21l18-12"), HeadStyle.Stroked(White, 10.5, true, false) with { StrokeOpacity = 0.5 }),
                Bridge(Gold),
            ]),
            _ => [.. TinyEye(-1), .. TinyEye(1)],
        };
        var furnish = new List<HeadMark>();
        // Round glasses and the monocle go into the extra marks, so the normal eyes are still
        // drawn inside the lenses at ±78 local units.
        if (head.Specs == HeadSpecs.Round) furnish = [.. Eye(cx, cy, size,
            [LensRing(-78, eyeInk), LensRing(78, eyeInk), new(new HeadPrimitive.PathData("M-15-30Q0-48 15-30"), HeadStyle.Stroked(eyeInk, 15, true, false))])];
        else if (head.Specs == HeadSpecs.Monocle)
            furnish = [.. Eye(cx, cy, size, [LensRing(78, Gold), new(new HeadPrimitive.PathData("M123 48q42 78 6 144"), HeadStyle.Stroked(Gold, 7.5, false, false))])];

        var mouth = new List<HeadMark>();
        if (head.Mouth != HeadMouth.None)
        {
            var style = HeadStyle.Stroked(eyeInk, N1(19.5 * bold), true, true);
            HeadMark mark = head.Mouth switch
            {
                HeadMouth.Smile => new(new HeadPrimitive.PathData("M-48 0Q0 48 48 0"), style),
                HeadMouth.Open => new(new HeadPrimitive.Ellipse(0, 9, 22.5, 27), HeadStyle.Filled(eyeInk)),
                HeadMouth.Cat => new(new HeadPrimitive.PathData("M-48 0Q-24 30 0 0Q24 30 48 0"), style),
                _ => new(new HeadPrimitive.PathData("M-30 6h60"), style),
            };
            // The mouth drops 0.32 * s below the eye centre, or 0.36 * s with the wider spacing:
            // Idle Round puts it at 416 + 96 = 512.
            mouth = [.. Eye(cx, cy + (looked || speccy ? 0.36 : 0.32) * s, size, [mark])];
        }
        var blush = new List<HeadMark>();
        if (head.Blush)
        {
            // gap is in canvas units and Eye scales by size, so gap / size turns it back into
            // local units: Round gives 60 + 42 = 102.
            var gxAbs = N1(gap / size + 42); var sBlush = HeadStyle.Filled(new HeadRgb(0xFF7FA8)) with { Opacity = 0.8 };
            blush = [.. Eye(cx, cy, size, [new(new HeadPrimitive.Ellipse(-gxAbs, 66, 30, 18), sBlush),
                new(new HeadPrimitive.Ellipse(gxAbs, 66, 30, 18), sBlush)])];
        }
        // Placement is measured from the raw shape-space body, not from the canvas outline.
        HeadPlacement? placement = Placement(head, body, withHatPlacement);
        // Extras are listed blush, then mouth, then glasses; tile colours are left null for a
        // panel, and otherwise they pair black or Ink with the page colour.
        return new(outline, path, ink, stroke, eyeInk, placement, [.. blush, .. mouth, .. furnish], eyes,
            !panel ? (tile ? new HeadRgb(0) : HeadTones.Ink, page) : null,
            new(cx, cy));
    }
}
