/*
 * Holds one matrix-face pose as a value record, with a mirror that flips only the gaze and a
 * conversion that drops Wide and Glitch. PrintMembers writes every field, so the record's ToString
 * lists all five.
 */
using System.Text;

namespace Taltedex.Core.Heads;

/// <summary>One pose of the matrix face's act: the eyes' turn and lift, the lids' covering and
/// the glitch beat.</summary>
/// <param name="Gaze">Which way the eyes are turned.</param>
/// <param name="Lift">How far the eyes are raised.</param>
/// <param name="Lids">How far the lids have come down.</param>
/// <param name="Wide">Whether the eyes are wide open.</param>
/// <param name="Glitch">An index into the glitch cycle, or 0 at rest.</param>
public readonly record struct MatrixActPose(int Gaze = 0, int Lift = 0, int Lids = 0, bool Wide = false,
    int Glitch = 0)
{
    /// <summary>The neutral pose.</summary>
    public static readonly MatrixActPose Rest = default;

    /// <summary>The eyes turned one step.</summary>
    public static readonly MatrixActPose Look = new(1, 0, 0, false, 0);

    /// <summary>The same pose with the gaze turned the other way.</summary>
    public MatrixActPose Mirrored => this with { Gaze = -Gaze };

    /// <summary>The pose's eyes and lids as a plain matrix pose.</summary>
    public MatrixPose ToMatrixPose() => new(Gaze, Lift, Lids);

    /// <summary>
    /// Record ToString calls this to write the members between braces; returning true reports that
    /// something was written.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Gaze = ").Append(Gaze)
            .Append(", Lift = ").Append(Lift)
            .Append(", Lids = ").Append(Lids)
            .Append(", Wide = ").Append(Wide)
            .Append(", Glitch = ").Append(Glitch);
        return true;
    }
}
