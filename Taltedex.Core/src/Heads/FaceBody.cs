/*
 * Holds a head's body pose as six numbers and blends between two poses. Mixed moves every field
 * linearly. MixedShortest moves the three angles along the shorter arc using ShortestAngleDelta.
 * Quintic eases the blend factor, so a transition starts and ends with no velocity or
 * acceleration.
 */
using System;

namespace Taltedex.Core.Heads;

/// <summary>
/// What a <see cref="BotMood" /> does to the shared body — the one place a mood's motion
/// lives, so a head draws behaviour rather than owning it, and every head given the same
/// (mood, time) gets the same pose.
/// <list type="bullet">
///   <item><see cref="X" />, <see cref="Y" /> — sub-pixel translation.</item>
///   <item><see cref="Roll" />, <see cref="Turn" />, <see cref="Tip" /> — angles in degrees; see <see cref="MixedShortest" />.</item>
///   <item><see cref="Squash" /> — mixed linearly like the translation.</item>
/// </list>
/// </summary>
public readonly record struct FaceBody(double X = 0, double Y = 0, double Roll = 0,
    double Turn = 0, double Tip = 0, double Squash = 0)
{
    /// Rest — the actor in its relaxed attitude. Everything
    /// else is measured from here.
    public static readonly FaceBody Rest = new();

    /// <summary>
    /// Halfway is halfway: one knob carrying the robot a share of the way from where it is
    /// to where it is going, for the crossfade — so moving between two actions
    /// is one transition, not a thing fought over by separate
    /// transitions that do not step together.
    /// </summary>
    public FaceBody Mixed(FaceBody other, double k)
    {
        // k = 0 gives this pose and k = 1 gives other. Angles also go straight, so 350 to 10
        // passes through 180.
        double Mix(double a, double b, double t) => a + (b - a) * t;
        return new FaceBody(Mix(X, other.X, k), Mix(Y, other.Y, k), Mix(Roll, other.Roll, k),
            Mix(Turn, other.Turn, k), Mix(Tip, other.Tip, k), Mix(Squash, other.Squash, k));
    }

    /// Signed delta in degrees from <paramref name="from" /> to <paramref name="to" />, taking the
    /// short way around the circle. Greater than -180, at most 180; pick whichever direction makes a
    /// knob look like it turned the way anyone would expect when the raw difference would have spun
    /// 340 degrees the long way round.
    public static double ShortestAngleDelta(double from, double to)
    {
        // C#'s % keeps the dividend's sign, so d lies between -360 and 360 before folding. From
        // 350 to 10: -340 becomes 20. From 10 to 350: 340 becomes -20. A delta of -180 folds to
        // 180.
        var d = (to - from) % 360.0;
        if (d > 180) d -= 360;
        else if (d <= -180) d += 360;
        return d;
    }

    /// <see cref="Mixed" /> for angular knobs (<see cref="Roll" />, <see cref="Turn" />,
    /// <see cref="Tip" />) — interpolates the unwrapped delta along the shortest arc rather than
    /// along the raw subtraction. Uses the first value's representation and adds the delta, so the
    /// two endpoints meet exactly (mix(from,to,1) == to modulo a whole turn); <see cref="X" />/
    /// <see cref="Y" />/<see cref="Squash" /> could mix either way.
    public FaceBody MixedShortest(FaceBody other, double k)
    {
        double Mix(double a, double b, double t) => a + (b - a) * t;
        return new FaceBody(
            Mix(X, other.X, k),
            Mix(Y, other.Y, k),
            Roll + ShortestAngleDelta(Roll, other.Roll) * k,
            Turn + ShortestAngleDelta(Turn, other.Turn) * k,
            Tip + ShortestAngleDelta(Tip, other.Tip) * k,
            Mix(Squash, other.Squash, k));
    }

    /// Quintic smoothstep: both endpoints' velocities AND accelerations are zero, so pushing k
    /// through this before mixing the two endpoints gives a move that starts and finishes at rest
    /// and leaves at rest — a strip building two actions back to back joins the
    /// second one exactly where the first began, rather than pivoting on it.
    public static double Quintic(double u)
    {
        // Inputs outside 0..1 are clamped, so an overrun time still lands exactly on an endpoint.
        var t = Math.Clamp(u, 0, 1);
        // Horner form of 6t⁵ - 15t⁴ + 10t³. At t = 0.5: 0.125 × (10 + 0.5 × (-15 + 3)) = 0.5.
        return t * t * t * (10 + t * (-15 + 6 * t));
    }
}
