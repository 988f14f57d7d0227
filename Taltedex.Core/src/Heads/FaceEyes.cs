/*
 * Holds one eye's pose as five numbers with a rest value, and blends two poses field by field.
 */
namespace Taltedex.Core.Heads;

/// <summary>
/// One eye's pose:
/// <list type="bullet">
/// <item><see cref="X" />, <see cref="Y" /> — where the eye slides.</item>
/// <item><see cref="Lids" />, <see cref="Wide" />, <see cref="Tilt" /> — how the lids close, widen and tilt.</item>
/// </list>
/// </summary>
public readonly record struct FaceEyes(double X = 0, double Y = 0, double Lids = 0,
    double Wide = 0, double Tilt = 0)
{
    public static readonly FaceEyes Rest = new();

    public const double Across = 34;
    public const double Down = 26;

    /// <summary>
    /// All five fields, Tilt included, are interpolated linearly; k = 0 is this pose and k = 1 is
    /// other.
    /// </summary>
    public FaceEyes Mixed(FaceEyes other, double k)
    {
        double Mix(double a, double b, double t) => a + (b - a) * t;
        return new FaceEyes(Mix(X, other.X, k), Mix(Y, other.Y, k), Mix(Lids, other.Lids, k),
            Mix(Wide, other.Wide, k), Mix(Tilt, other.Tilt, k));
    }
}
