using System.Globalization;

namespace Taltedex.Core.Heads;

// One command of a path's `d`, positions absolute (relative commands resolved at parse).
public abstract record SvgSegment
{
    public sealed record Line(P To) : SvgSegment;

    public sealed record Cubic(P C1, P C2, P To) : SvgSegment;

    public sealed record Quad(P C, P To) : SvgSegment;

    // Endpoint parameterization (the SVG spec — where the real convert's arcs come
    // from); flattened by the renderer to the G2 `A r r 0 <large> <sweep> …`.
    public sealed record Arc(
        double Rx,
        double Ry,
        double Rotation,
        bool Large,
        bool Sweep,
        P To
    ) : SvgSegment;
}

// `d` → absolute figures. Commands: M L H V C Q A Z (either case),
// chained runs, implicit repeats (M's after the first are L's), Z returns
// to the subpath start; a zero-length A adds no segment. Coordinates are
// absolute SVG user-space; the caller applies the grouping transform and
// the px→units scale. Malformed input stops at the bad command, keeping
// the spans already parsed.
public static class SvgPath
{
    /// <summary>
    /// Worked example: "M10 20 l5 0 5 5z" yields one closed figure that starts at (10,20) and has
    /// lines to (15,20) and (20,25). A path that opens with a drawing command and no M starts its
    /// figure at (0,0).
    /// </summary>
    public static List<SvgFigure> Parse(string d)
    {
        List<SvgFigure> figures = [];
        Tokens t = new(d);
        P current = default,
            start = default;
        List<SvgSegment>? segs = null;
        char cmd = 'M',
            prev = ' ';
        while (true)
        {
            // Numbers with no letter before them repeat the last command. Leading numbers (prev
            // still ' ') end parsing with no figures, and numbers after Z end it too, because Z
            // takes no arguments.
            if (t.Command() is char c)
                cmd = c;
            else if (t.AtEnd || prev == ' ' || cmd is 'Z' or 'z')
                break;
            bool rel = char.IsLower(cmd);
            // The base is taken once per command, before its numbers are read, so all of C's
            // points are offset from the same start point. Each implicit repeat picks up the new
            // current point.
            double bx = rel ? current.X : 0,
                by = rel ? current.Y : 0;
            P Pt(double fx, double fy) => new(bx + fx, by + fy);
            switch (cmd)
            {
                case 'M':
                case 'm':
                    if (t.Number() is not double mx || t.Number() is not double my)
                    {
                        // The figure in progress is still emitted, as unclosed, before returning.
                        Close(false);
                        return figures;
                    }
                    // A new M ends any open subpath as an unclosed figure.
                    Close(false);
                    current = Pt(mx, my);
                    start = current;
                    // The list is empty rather than null, so a lone M still yields a figure with
                    // no segments, and its start counts in Bounds.
                    segs = [];
                    // The case is kept, so numbers after `m` continue as relative line-tos.
                    cmd = rel ? 'l' : 'L';
                    break;
                case 'L':
                case 'l':
                    if (t.Number() is not double lx || t.Number() is not double ly)
                    {
                        Close(false);
                        return figures;
                    }
                    current = Pt(lx, ly);
                    // Seg() reopens a figure when a drawing command follows Z without an M.
                    Seg().Add(new SvgSegment.Line(current));
                    break;
                case 'H':
                case 'h':
                    if (t.Number() is not double hx)
                    {
                        Close(false);
                        return figures;
                    }
                    current = new P(rel ? current.X + hx : hx, current.Y);
                    Seg().Add(new SvgSegment.Line(current));
                    break;
                case 'V':
                case 'v':
                    if (t.Number() is not double vy)
                    {
                        Close(false);
                        return figures;
                    }
                    current = new P(current.X, rel ? current.Y + vy : vy);
                    Seg().Add(new SvgSegment.Line(current));
                    break;
                case 'C':
                case 'c':
                    if (
                        t.Number() is not double cx1
                        || t.Number() is not double cy1
                        || t.Number() is not double cx2
                        || t.Number() is not double cy2
                        || t.Number() is not double cx3
                        || t.Number() is not double cy3
                    )
                    {
                        Close(false);
                        return figures;
                    }
                    P c1 = Pt(cx1, cy1),
                        c2 = Pt(cx2, cy2);
                    current = Pt(cx3, cy3);
                    Seg().Add(new SvgSegment.Cubic(c1, c2, current));
                    break;
                case 'Q':
                case 'q':
                    if (
                        t.Number() is not double cx
                        || t.Number() is not double cy
                        || t.Number() is not double qx
                        || t.Number() is not double qy
                    )
                    {
                        Close(false);
                        return figures;
                    }
                    P qc = Pt(cx, cy);
                    current = Pt(qx, qy);
                    Seg().Add(new SvgSegment.Quad(qc, current));
                    break;
                case 'A':
                case 'a':
                    if (
                        t.Number() is not double rx
                        || t.Number() is not double ry
                        || t.Number() is not double rot
                        || t.Flag() is not bool large
                        || t.Flag() is not bool sweep
                        || t.Number() is not double ax
                        || t.Number() is not double ay
                    )
                    {
                        Close(false);
                        return figures;
                    }
                    P to = Pt(ax, ay);
                    // An arc that ends where it starts draws nothing, so it is dropped.
                    if (to != current)
                        Seg().Add(new SvgSegment.Arc(Math.Abs(rx), Math.Abs(ry), rot, large, sweep, to));
                    current = to;
                    break;
                case 'Z':
                case 'z':
                    Close(true);
                    // A relative command after Z is measured from the subpath start.
                    current = start;
                    break;
                default:
                    Close(false);
                    return figures;
            }
            // Once this is set, later bare numbers count as repeats rather than leading junk.
            // After M it holds L or l.
            prev = cmd;
        }
        Close(false);
        return figures;

        void Close(bool z)
        {
            // A repeated Z finds segs already null and adds nothing.
            if (segs is not null)
                figures.Add(new SvgFigure(start, segs, z));
            segs = null;
        }

        List<SvgSegment> Seg()
        {
            if (segs is null)
            {
                segs = [];
                // The lazily opened figure starts at the point the drawing begins from.
                start = current;
            }
            return segs;
        }
    }

    // Min/max over all control and end points (including the invisible Z end),
    // and for arcs a box of their ellipse's diameter around the arc's start;
    // curves' extremes are ≤ the hull, so as a transform bound it is safe.
    public static (double MinX, double MinY, double MaxX, double MaxY) Bounds(
        List<SvgFigure> figures
    )
    {
        // An empty list, or figures with no points, returns the inverted box (Max, Max, Min, Min),
        // which callers have to recognise.
        double minX = double.MaxValue,
            minY = double.MaxValue,
            maxX = double.MinValue,
            maxY = double.MinValue;
        // The last point added; every case adds its end point last, so before an arc this is
        // where the arc starts.
        P last = default;
        void Add(P p)
        {
            last = p;
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }
        foreach (SvgFigure fig in figures)
        {
            Add(fig.Start);
            foreach (SvgSegment s in fig.Segments)
                switch (s)
                {
                    case SvgSegment.Line l:
                        Add(l.To);
                        break;
                    case SvgSegment.Cubic c:
                        Add(c.C1);
                        Add(c.C2);
                        Add(c.To);
                        break;
                    case SvgSegment.Quad q:
                        Add(q.C);
                        Add(q.To);
                        break;
                    case SvgSegment.Arc a:
                        P arcFrom = last;
                        double reach = ArcReach(arcFrom, a);
                        Add(new P(arcFrom.X - reach, arcFrom.Y - reach));
                        Add(new P(arcFrom.X + reach, arcFrom.Y + reach));
                        Add(a.To);
                        break;
                }
        }
        return (minX, minY, maxX, maxY);
    }

    // Twice the larger radius, after the SVG scale-up when the radii are too small to span
    // the endpoints; every point of the arc lies within this distance of its start.
    private static double ArcReach(P from, SvgSegment.Arc a)
    {
        if (a.Rx == 0 || a.Ry == 0)
            return 0;
        double phi = a.Rotation * Math.PI / 180,
            dx = (from.X - a.To.X) / 2,
            dy = (from.Y - a.To.Y) / 2,
            x1 = Math.Cos(phi) * dx + Math.Sin(phi) * dy,
            y1 = -Math.Sin(phi) * dx + Math.Cos(phi) * dy,
            lambda = x1 * x1 / (a.Rx * a.Rx) + y1 * y1 / (a.Ry * a.Ry);
        return 2 * Math.Max(a.Rx, a.Ry) * Math.Max(1, Math.Sqrt(lambda));
    }

    // The number/command token reader. Numbers: optional sign, digits, [.digits],
    // [e±digits] (SVG number grammar).
    private sealed class Tokens
    {
        private string _text;
        private int _pos;

        public Tokens(string text) => _text = text;

        public bool AtEnd
        {
            get
            {
                Skip();
                return _pos >= _text.Length;
            }
        }

        private void Skip()
        {
            // Commas are treated the same as whitespace, and any run of separators is skipped.
            while (_pos < _text.Length && _text[_pos] is ' ' or '\t' or '\n' or '\r' or ',')
                _pos++;
        }

        // The next command letter, consuming it. Null before a number or at end.
        // 'e'/'E' is never a command (it's the exponent marker); letters stop
        // grammars like A's flags, which read digit tokens only.
        public char? Command()
        {
            Skip();
            if (_pos >= _text.Length || !char.IsLetter(_text[_pos]) || _text[_pos] is 'E' or 'e')
                return null;
            return _text[_pos++];
        }

        // Binary flag (A/a): a single 0 or 1, no sign/exponent grammar.
        public bool? Flag()
        {
            Skip();
            // Flags are a single character, so packed forms such as "a5 5 0 0110 10" still read as
            // two flags.
            if (_pos >= _text.Length || _text[_pos] is not ('0' or '1'))
                return null;
            return _text[_pos++] == '1';
        }

        public double? Number()
        {
            Skip();
            int start = _pos;
            if (_pos < _text.Length && _text[_pos] is '+' or '-')
                _pos++;
            bool digits = false,
                dot = false;
            // One dot is allowed, and a second dot or a sign ends the number, so "0.5.5" reads as
            // 0.5 and .5, and "10-5" reads as 10 and -5.
            while (_pos < _text.Length)
            {
                char c = _text[_pos];
                if (c is >= '0' and <= '9')
                {
                    digits = true;
                    _pos++;
                }
                else if (c is '.' && !dot)
                {
                    dot = true;
                    _pos++;
                }
                else
                    break;
            }
            // The exponent is taken only when a digit follows it. Otherwise the 'e' is left in
            // place, and since Command() also rejects it, parsing stops there.
            if (digits && _pos < _text.Length && _text[_pos] is 'e' or 'E')
            {
                int j = _pos + 1;
                if (j < _text.Length && _text[j] is '+' or '-')
                    j++;
                if (j < _text.Length && _text[j] is >= '0' and <= '9')
                {
                    _pos = j;
                    while (_pos < _text.Length && _text[_pos] is >= '0' and <= '9')
                        _pos++;
                }
            }
            if (!digits)
            {
                // A lone sign or dot is not a number, so the position rewinds to before the sign.
                _pos = start;
                return null;
            }
            // The invariant culture keeps '.' as the decimal point whatever the thread culture is.
            // A value out of range, such as 1e999, parses as infinity.
            return double.Parse(
                _text.AsSpan(start, _pos - start),
                NumberStyles.Float,
                CultureInfo.InvariantCulture
            );
        }
    }
}
