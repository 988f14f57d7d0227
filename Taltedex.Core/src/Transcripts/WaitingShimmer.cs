namespace Taltedex.Core.Transcripts;

/// <summary>The waiting caption's light pass.</summary>
public static class WaitingShimmer
{
    /// <summary>How fast the light travels, in points per second.</summary>
    public const double Speed = 200;

    /// <summary>Distance the band clears before the loop repeats, in points.</summary>
    public const double Track = 200;

    /// <summary>Seconds of rest between passes, the same however wide the caption.</summary>
    public const double Rest = 0.1;

    /// <summary>The band's width for a given zero-character width.</summary>
    public static double Band(double zeroWidth) => 4 * zeroWidth + 80;

    /// <summary>How long one pass takes: the track, the band and the lean's extra travel, over the track.</summary>
    public static double Pass(double band) => (Track + band + Track * Lean) / Track;

    /// <summary>Seconds one pass and the rest between them take together.</summary>
    public static double Lap(double band) => Pass(band) + Rest;

    /// <summary>The slant from vertical, tilted forward in the direction the caption reads.</summary>
    public static readonly double Lean = Math.Tan(15 * Math.PI / 180);

    /// <summary>How far into the current lap a moment falls, never negative.</summary>
    public static double Offset(double nowSeconds, double band)
    {
        // For band 112 (zero width 8), Pass is about 1.83 and a lap about 1.93.
        var lap = Lap(band);
        // % on a double keeps the dividend's sign, so a negative time needs one lap added: -0.5
        // with lap 1.93 becomes 1.43.
        var t = nowSeconds % lap;
        return t < 0 ? t + lap : t;
    }

    /// <summary>Whether a shimmer should show at all. Both renderers ask this one question, so the answer
    /// lives here rather than in two places that drift apart.</summary>
    public static bool Runs(bool animationsEnabled, double width, double height) =>
        animationsEnabled && width > 0 && height > 0;

    /// <summary>The caption's alpha on a light pill: the resting opacity lifted a fifth of the way toward
    /// opaque.</summary>
    public static double LightAlpha(double resting) => resting + (1 - resting) * 0.2;

    /// <summary>The light's glow on a dark pill: the dimmer the resting opacity, the stronger the glow.</summary>
    public static double DarkGlow(double resting) => 1 - resting;

    /// <summary>The band's travel: the pass it owes and the ground it has to cover beyond the caption.
    /// Reach is width plus slack, each corner's offset at the given height so the leaning band has
    /// cleared both corners before the pass reads as done.</summary>
    public static SweepPlan Sweep(double width, double height, double band)
    {
        // Sideways drift of the leaning band over half the height, plus one point: height 20 gives
        // about 3.68.
        var slack = height / 2 * Lean + 1;
        var reach = width + slack;
        // The band sits centred in a gradient this wide, with reach plus slack clear on each side.
        var total = 2 * reach + band + 2 * slack;
        var locations = Stops.Select(s => (slack + reach + band * (s + 0.5)) / total).ToList();
        // At From the band's right edge is slack left of the caption. At To its left edge is slack
        // past the width. Width 100, height 20 and band 112 give total 326.72, From -223.04, To
        // -3.68 and the centre stop at 0.5.
        return new SweepPlan(slack, reach, total, -slack - band - reach - slack, -slack, locations);
    }

    public sealed record SweepPlan(
        double Slack,
        double Reach,
        double Width,
        double From,
        double To,
        IReadOnlyList<double> Locations);

    /// <summary>Gradient stop offsets across the band, relative to its centre.</summary>
    public static readonly IReadOnlyList<double> Stops =
        [-0.5, -0.44, -0.37, -0.31, -0.25, -0.19, -0.12, -0.06, 0, 0.06, 0.12, 0.19, 0.25, 0.31, 0.37, 0.44, 0.5];

    /// <summary>Resting opacity at each stop, mirrored about the band's centre.</summary>
    public static readonly IReadOnlyList<double> Resting =
        [1, 0.96, 0.83, 0.67, 0.5, 0.33, 0.17, 0.04, 0, 0.04, 0.17, 0.33, 0.5, 0.67, 0.83, 0.96, 1];
}
