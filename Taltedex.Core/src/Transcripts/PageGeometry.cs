namespace Taltedex.Core.Transcripts;

/// A rectangle of a rendered page, in page pixels.
public readonly record struct PageRect(double X, double Y, double Width, double Height)
{
    public double MaxY => Y + Height;
}

/// Identity and size of one page drawing, kept apart from drawing ability so the rules that choose between pictures can be read
/// and tested without loading a renderer.
public sealed record PageShape
{
    public static PageShape Box(double aspect) => new(Kind.Box, aspect: aspect);

    public static PageShape Frame(int width, int height, int zoom = 100) => new(Kind.Frame, width: width, height: height, zoom: zoom);

    /// The frame a measured box reads as: each side clamped to 60-1600 and snapped to steps of 5, the zoom clamped to 50-300% and
    /// snapped to steps of 5%.
    public static PageShape FrameOf(double width, double height, double zoom = 1)
    {
        // Clamps first, then rounds to the nearest multiple of 5 with halves going up: 812.5
        // becomes 815 and 30 becomes 60.
        static int Step(double v) => (int)Math.Round(Math.Max(60, Math.Min(1600, v)) / 5, MidpointRounding.AwayFromZero) * 5;
        // A missing side falls back to a square box. The zoom becomes a whole percent in steps of
        // 5: 1.23 times 20 is 24.6, which rounds to 25, giving 125.
        return width <= 0 || height <= 0 ? Box(1)
            : Frame(Step(width), Step(height), (int)Math.Round(Math.Max(0.5, Math.Min(3, zoom)) * 20, MidpointRounding.AwayFromZero) * 5);
    }

    /// <summary>
    /// The negated test also sends NaN to the square box. The aspect is rounded to 0.05 and kept
    /// within 0.4-3: 1280x720 gives 1.777, which becomes 1.8.
    /// </summary>
    public static PageShape Tile(double width, double height) => !(width > 0 && height > 0) ? Box(1)
        : Box(Math.Max(0.4, Math.Min(3, Math.Round(width / height * 20, MidpointRounding.AwayFromZero) / 20)));

    private enum Kind { Phone, Box, Frame }
    private readonly Kind _kind;
    private readonly double _aspect;
    private readonly int _width, _height, _zoom;

    private PageShape(Kind kind, double aspect = 0, int width = 0, int height = 0, int zoom = 100)
    { _kind = kind; _aspect = aspect; _width = width; _height = height; _zoom = zoom; }

    public static readonly PageShape Phone = new(Kind.Phone);

    public bool IsPhone => _kind == Kind.Phone;

    public bool IsFrame => _kind == Kind.Frame;

    /// Only a frame zooms; the rest answer 1 without asking.
    public double Zoom => _kind == Kind.Frame ? _zoom / 100.0 : 1;

    public PageShape FrameAsBox => _kind == Kind.Frame ? Box((double)_width / _height) : this;

    /// <summary>
    /// A box is always 390 wide. Aspect 1.8 gives 390/1.8 = 216.67, which rounds to 217.
    /// </summary>
    public (double Width, double Height) Size => _kind switch
    {
        Kind.Phone => (390, 844),
        Kind.Box => (390, Math.Round(390 / _aspect, MidpointRounding.AwayFromZero)),
        _ => (_width, _height),
    };

    /// <summary>
    /// The invariant culture keeps the aspect's decimal point the same in every locale. A frame at
    /// 100% carries no zoom suffix.
    /// </summary>
    public string Key => _kind switch
    {
        Kind.Phone => "phone", Kind.Box => "box" + _aspect.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        _ => $"frame{_width}x{_height}" + (_zoom == 100 ? "" : $"z{_zoom}"),
    };
}

/// The promises a snapshot page keeps, apart from the drawing of one, so the rules can be tested without loading the renderer.
public static class PageSnapshotRules
{
    /// Checked against the measured page before it is passed, so an impossible crop never reaches the renderer.
    public static PageRect? CaptureRect(IReadOnlyList<double> found, double viewWidth)
    {
        // Expects ProbeScript's five numbers: page width, left, top, width, height. A page width
        // that is not positive, or is NaN, gives no crop.
        if (found.Count != 5 || !(found[0] > 0)) return null;
        // Rescales from the width the page was measured at. A page measured at 780 and drawn at
        // 390 gives 0.5.
        var zoom = viewWidth / found[0];
        var x = found[1] * zoom;
        // The width is trimmed at the right edge, and the height is capped at 600 page pixels
        // before scaling. [780,100,40,900,1000] at 390 gives (50, 20, 340, 300).
        return new(x, found[2] * zoom, Math.Min(found[3] * zoom, viewWidth - x), Math.Min(found[4], 600) * zoom);
    }

    public const double DrawWidth = 390, PictureHeight = 300, DrawHeight = 844;
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(700), LoadLimit = TimeSpan.FromSeconds(15), Repaint = TimeSpan.FromMilliseconds(150);
    public const int CountLimit = 24;
    /// What is read from the front of a snapshot file.
    public const int HeadBytes = 64_000;
    /// Whether the page fits where it was drawn.
    public const string FitsScript =
        "(function(){var d=document.documentElement;return d.scrollHeight<=Math.min(d.clientHeight,innerHeight)+1&&d.scrollWidth<=d.clientWidth+1})()";
    /// <summary>
    /// Returns the first svg, canvas, img or table of at least 160x100, padded by 8. Otherwise it
    /// returns the box around visible text, filled or listed elements, padded by 8. With nothing
    /// found it returns the top 260. A crop taller than 1.25 times its width is cut to 260.
    /// </summary>
    public const string ProbeScript = "(function(){var d=document.documentElement,h=Math.ceil(d.scrollHeight),w=d.clientWidth,y=window.scrollY;" +
        "var els=document.querySelectorAll('svg,canvas,img,table');for(var i=0;i<els.length;i++){var r=els[i].getBoundingClientRect();" +
        "if(r.width>=160&&r.height>=100)return [w,Math.max(0,r.left-8),Math.max(0,r.top+y-8),Math.min(w,r.width+16),r.height+16]}" +
        "var bg=[getComputedStyle(d).backgroundColor,getComputedStyle(document.body).backgroundColor];" +
        "var L=1e9,T=1e9,R=-1,B=-1,all=document.body.querySelectorAll('*');" +
        "for(var j=0;j<all.length;j++){var e=all[j],s=getComputedStyle(e);if(s.visibility==='hidden'||+s.opacity===0)continue;" +
        "var q=e.getBoundingClientRect();if(q.width<1||q.height<1)continue;var text=false;" +
        "for(var c=e.firstChild;c;c=c.nextSibling)if(c.nodeType===3&&c.nodeValue.trim()){text=true;break}" +
        "var fill=s.backgroundImage!=='none'||(!/rgba\\(.*, 0\\)$|transparent/.test(s.backgroundColor)&&bg.indexOf(s.backgroundColor)<0);" +
        "if(!text&&!fill&&!/^(IMG|SVG|CANVAS|VIDEO|INPUT|BUTTON|SELECT|TEXTAREA)$/i.test(e.tagName))continue;" +
        // A filled backdrop covering the whole page with no text on it does not widen the crop.
        "if(fill&&!text&&q.width>=w-1&&q.height>=d.clientHeight-1)continue;" +
        "L=Math.min(L,q.left);T=Math.min(T,q.top+y);R=Math.max(R,q.right);B=Math.max(B,q.bottom+y)}" +
        "if(R<0)return [w,0,0,w,Math.min(h,260)];L=Math.max(0,L-8);T=Math.max(0,T-8);R=Math.min(w,R+8);B=Math.min(h,B+8);" +
        "return [w,L,T,R-L,(B-T)<=(R-L)*1.25?B-T:Math.min(B-T,260)]})()";
}

/// A capture reduced to what can be said of it without holding its picture.
public sealed record PagePixels(int Width, int Height, byte[] Bgra)
{
    /// The colour of the picture's first pixel, when it is opaque. Only the corner is read.
    public (byte R, byte G, byte B)? CornerColor()
        => Width > 0 && Height > 0 && Bgra.Length >= 4 && Bgra[3] > 200 ? (Bgra[2], Bgra[1], Bgra[0]) : null;

    /// How many distinct colours a sampled grid of the picture holds, counting no further than cap. Sampled rows, not every pixel.
    public int Colours(int cap = 64)
    {
        // An empty picture counts no colours.
        if (Width <= 0 || Height <= 0) return 0;
        var seen = new HashSet<int>();
        // The step gives about 64 samples across the shorter side. 390x844 steps by 6.
        int rows = Math.Max(1, Math.Min(Width, Height) / 64);
        for (int y = 0; y < Height; y += rows)
            for (int x = 0; x < Width; x += rows)
            {
                int i = (y * Width + x) * 4;
                // Samples beyond a short buffer are skipped, not read.
                if (i + 3 < Bgra.Length)
                {
                    // Alpha is left out, so colours differing only in opacity count once.
                    seen.Add(Bgra[i] | Bgra[i + 1] << 8 | Bgra[i + 2] << 16);
                    // Reaching the cap means "at least cap".
                    if (seen.Count >= cap) return seen.Count;
                }
            }
        return seen.Count;
    }
}
