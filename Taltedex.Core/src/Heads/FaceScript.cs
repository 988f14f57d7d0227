/*
 * Builds face animation clips from scripted gestures and samples them back over time. FaceScript
 * keeps two independent key lists, one for the body and one for the eyes, and each is seeded with
 * a key at zero. Each gesture appends a hold key and then an arrival key through Add. Clip copies
 * both lists into a FaceClip and pads each track out to the clip length. FaceClip finds the
 * segment around a time and weights the blend of its two values with the arriving key's FaceEase.
 */
namespace Taltedex.Core.Heads;

/// <summary>
/// An ease for a segment: the shape of the approach over a <see cref="FaceKey{TValue}"/>'s
/// span. A unit cubic-bezier (speed eases in, <c>y</c> may overshoot past 1) solved for the
/// progress at elapsed time with a Newton root-find, falling back to bisection.
/// <para>The named curves: <c>Linear</c>, <c>Glide</c>, <c>Spring</c> and <c>Bouncy</c>
/// (both overshoot past 1), <c>Snappy</c>, <c>Drop</c> and <c>Rise</c>.</para></summary>
public readonly record struct FaceEase(double X1, double Y1, double X2, double Y2)
{
    /// <summary>
    /// Uses Newton's method to find the parameter s where the x curve equals the clamped time, then
    /// returns y at that s. With Linear, t = 0.5 starts at s = 0.5, where Curve(0.5, 0, 1) = 0.75 -
    /// 0.25 = 0.5, so the result is 0.5.
    /// </summary>
    public double Evaluate(double t)
    {
        static double Curve(double s, double h, double i)
        {
            double r = 1 - s;
            return 3 * r * r * s * h + 3 * r * s * s * i + s * s * s;
        }
        static double Slope(double s, double x1, double x2)
        {
            double r = 1 - s;
            // This is the derivative of the x curve with respect to s, which serves as the Newton
            // divisor.
            return 3 * r * r * x1 + 6 * r * s * (x2 - x1) + 3 * s * s * (1 - x2);
        }
        double u = System.Math.Clamp(t, 0, 1), s = u;
        for (int i = 0; i < 8; i++)                        // Newton from the linear guess
        {
            double slope = Slope(s, X1, X2);
            // A flat slope would divide by nearly zero, so the loop stops and leaves the residual
            // check to decide.
            if (System.Math.Abs(slope) <= 1e-6) break;
            // Clamping keeps s on the curve's [0,1] domain even when a Newton step overshoots.
            s = System.Math.Clamp(s - (Curve(s, X1, X2) - u) / slope, 0, 1);
        }
        if (System.Math.Abs(Curve(s, X1, X2) - u) > 1e-4)  // slow path: bisect when Newton missed
        {
            double lo = 0, hi = 1;
            // Forty halvings shrink the bracket far below the 1e-4 tolerance. The loop assumes x
            // rises with s.
            for (int i = 0; i < 40; i++)
            {
                s = (lo + hi) / 2;
                if (Curve(s, X1, X2) < u) lo = s; else hi = s;
            }
        }
        return Curve(s, Y1, Y2);                           // y can exceed 1: an overshoot
    }

    public static readonly FaceEase Linear = new(0.0, 0.0, 1.0, 1.0);
    public static readonly FaceEase Glide = new(0.42, 0.0, 0.22, 1.0);
    public static readonly FaceEase Spring = new(0.3, 1.6, 0.45, 1.1);
    public static readonly FaceEase Bouncy = new(0.26, 1.75, 0.42, 1.08);
    public static readonly FaceEase Snappy = new(0.18, 0.0, 0.12, 1.0);
    public static readonly FaceEase Drop = new(0.55, 0.0, 0.9, 0.55);
    public static readonly FaceEase Rise = new(0.1, 0.55, 0.35, 1.0);
}

/// <summary>One arrival of a track: the state at <see cref="At"/> seconds, reached along the
/// segment's ease - which eases the segment's approach - then held.</summary>
public readonly record struct FaceKey<TValue>(double At, TValue Value, FaceEase Ease);

/// <summary>
/// A finished clip: <i>Body</i> and <i>Eyes</i> are <b>independent</b> tracks - each a run
/// of arrivals, in order and starting at zero - because a gaze and a head movement do not
/// have to land together. A track's <i>first</i> arrival holds from zero; after its last it
/// holds forever.
/// <i>Marks</i> are labelled times the script wants named on the clip's timeline: times, in
/// script order, carrying no state and no animation.
/// </summary>
public sealed class FaceClip
{
    public double Length { get; }
    public IReadOnlyList<FaceKey<FaceBody>> Body { get; }
    public IReadOnlyList<FaceKey<FaceEyes>> Eyes { get; }
    public IReadOnlyList<double> Marks { get; }

    public FaceClip(double length, IReadOnlyList<FaceKey<FaceBody>> body,
                    IReadOnlyList<FaceKey<FaceEyes>> eyes,
                    IReadOnlyList<double>? marks = null)
    {
        Length = length; Body = body; Eyes = eyes;
        Marks = marks ?? [];
    }
    public FaceBody BodyAt(double t) => Evaluate(Body, t, (a, b, k) => a.Mixed(b, k));
    public FaceEyes EyesAt(double t) => Evaluate(Eyes, t, (a, b, k) => a.Mixed(b, k));

    /// <summary>The two tracks' first and last arrivals together - the seams where a clip
    /// meets what comes before and after it.</summary>
    public (FaceBody Body, FaceEyes Eyes) First => (Body[0].Value, Eyes[0].Value);
    public (FaceBody Body, FaceEyes Eyes) Last => (Body[^1].Value, Eyes[^1].Value);

    /// <summary><paramref name="rate"/> frames a second from zero to <see cref="Length"/>,
    /// both ends included.</summary>
    public double[] Times(double rate)
    {
        // Counts intervals, not samples. Length 0.5 at rate 30 gives n = 15 and 16 times, from 0
        // through 0.5. Length 0 still gives n = 1 and two times.
        int n = System.Math.Max(1, (int)System.Math.Ceiling(Length * rate));
        var t = new double[n + 1];
        for (int f = 0; f <= n; f++) t[f] = Length * f / n;
        return t;
    }

    private static T Evaluate<T>(IReadOnlyList<FaceKey<T>> keys, double t, System.Func<T, T, double, T> mix)
    {
        // Only keys from index 1 onward supply an ease, so the first key's ease is never read. An
        // empty list throws here.
        var prev = keys[0];
        for (int i = 1; i < keys.Count; i++)
        {
            var next = keys[i];
            // The first key later than t closes the segment. A t past every key falls through and
            // gets the final value.
            if (t < next.At)
            {
                double span = next.At - prev.At;
                // A zero span, which comes from a gesture with over = 0, gives weight 1 and jumps
                // straight to the new value.
                return mix(prev.Value, next.Value, span > 0 ? next.Ease.Evaluate((t - prev.At) / span) : 1);
            }
            prev = next;
        }
        return prev.Value;
    }
}

/// <summary>
/// A gesture-to-clip writer: each call adds one piece of motion, and <see cref="Clip"/>
/// hands over what they played. Two tracks: <see cref="Move"/> builds the body's,
/// <see cref="Look"/> the eyes'. <b>Every gesture is relative - it reads the current state
/// and writes the state it finishes in</b>; settles (<see cref="MoveTo"/>,
/// <see cref="LookTo"/>) name their target instead.
/// </summary>
public sealed class FaceScript
{
    private readonly List<FaceKey<FaceBody>> _body;
    private readonly List<FaceKey<FaceEyes>> _eyes;
    private readonly List<double> _marks = [];

    public FaceScript(FaceBody? body = null, FaceEyes? eyes = null)
    {
        // Seeding a key at zero means keys[^1] always exists for Now, Looking and Add.
        _body = new() { new(0, body ?? FaceBody.Rest, FaceEase.Linear) };
        _eyes = new() { new(0, eyes ?? FaceEyes.Rest, FaceEase.Linear) };
    }

    /// <summary>The pose the last body gesture reaches (the next one's reading point).</summary>
    public FaceBody Now => _body[^1].Value;

    /// <summary>The gaze the last look gesture reaches.</summary>
    public FaceEyes Looking => _eyes[^1].Value;

    // Without an explicit ease a move rides Glide.
    public void Move(double at, double over, System.Func<FaceBody, FaceBody> change) => Move(at, over, FaceEase.Glide, change);
    /// <summary>
    /// The change receives the last arrival's value, not the pose at `at`, because Add always
    /// continues from the last arrival.
    /// </summary>
    public void Move(double at, double over, FaceEase ease, System.Func<FaceBody, FaceBody> change)
        => Add(_body, at, over, ease, change(Now));

    /// <summary>Settle the body at a named target.</summary>
    public void MoveTo(double at, double over, FaceBody to, FaceEase? ease = null)
        => Add(_body, at, over, ease ?? FaceEase.Glide, to);

    public void Look(double at, double over, System.Func<FaceEyes, FaceEyes> change) => Look(at, over, FaceEase.Glide, change);
    public void Look(double at, double over, FaceEase ease, System.Func<FaceEyes, FaceEyes> change)
        => Add(_eyes, at, over, ease, change(Looking));

    /// <summary>Settle the gaze at a named target.</summary>
    public void LookTo(double at, double over, FaceEyes to, FaceEase? ease = null)
        => Add(_eyes, at, over, ease ?? FaceEase.Glide, to);

    /// <summary>
    /// A blink. Eyes only, so it layers over any body clip without fighting it: the lids
    /// come down, hold briefly near shut, then the gaze returns to where it was.
    /// </summary>
    public void Blink(double at)
    {
        // The gaze is captured before the first Look, since that call changes Looking.
        var held = Looking;
        Look(at, 0.09, FaceEase.Glide, e => e with { Lids = 1.3, Wide = 0 });
        // Closing lands at at + 0.09, so Add inserts a hold key at at + 0.12. Reopening then ends
        // at at + 0.28.
        LookTo(at + 0.12, 0.16, held);
    }

    /// <summary>Two blinks in quick succession.</summary>
    public void DoubleBlink(double at)
    {
        Blink(at);
        // The second blink starts at at + 0.3, after the first ends at at + 0.28, so it gets its
        // own short hold.
        Blink(at + 0.3);
    }

    /// <summary>
    /// Marks are kept in call order and are not sorted.
    /// </summary>
    public void Mark(double at) => _marks.Add(at);

    /// <summary>Hold each track's last value out to <paramref name="length"/> and hand over
    /// the clip.</summary>
    public FaceClip Clip(double length)
    {
        // Copying the list means later script calls don't change a clip already handed over.
        var body = new List<FaceKey<FaceBody>>(_body);
        // A hold key is appended only when the track ends before length. Keys already past length
        // are left in place.
        if (body.Count > 0 && body[^1].At < length) body.Add(new(length, body[^1].Value, FaceEase.Linear));
        var eyes = new List<FaceKey<FaceEyes>>(_eyes);
        if (eyes.Count > 0 && eyes[^1].At < length) eyes.Add(new(length, eyes[^1].Value, FaceEase.Linear));
        return new(length, body, eyes, _marks.ToArray());
    }

    /// <summary>Hold the last value until <paramref name="at"/>, then travel the ease over
    /// <paramref name="over"/> seconds; a start before the track's last arrival begins at that
    /// arrival instead, so a track never runs backward.</summary>
    private static void Add<T>(List<FaceKey<T>> keys, double at, double over, FaceEase ease, T value)
    {
        var last = keys[^1];
        // The 1e-9 tolerance avoids a duplicate hold when `at` equals the last arrival. The hold
        // key repeats the last value, so that segment stays still until `at`.
        if (at > last.At + 1e-9) keys.Add(new(at, last.Value, FaceEase.Linear));   // meanwhile, hold
        // A start before the last arrival is moved to it. With the last key at 1.0, Move(0.5, 0.3,
        // …) arrives at 1.3 with no hold key.
        keys.Add(new(System.Math.Max(at, last.At) + over, value, ease));
    }
}
