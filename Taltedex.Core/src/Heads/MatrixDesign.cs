namespace Taltedex.Core.Heads;

// MatrixSilhouette, MatrixEyes and MatrixMouth stand in HeadModels.cs (the vocabulary the drawing code
// names, Round first, Slits and None at zero); the second vocabulary that stood here is left out (MatrixDesign.2.cs).

/// <summary>Head wire words → the silhouette vocabulary (the round silhouette on an unknown word).</summary>
public static class MatrixSilhouettes
{
    /// <summary>
    /// Enum names are parsed first; only then are the older stored words mapped. "pill" comes back
    /// as "pill" through ShapesForm, but "triangle" comes back as "drop" and "star" as "hex".
    /// </summary>
    public static MatrixSilhouette FromStored(string form) =>
        HeadWire.Parse<MatrixSilhouette>(form) ?? form switch
    {
        "pill" => MatrixSilhouette.Tall, "blob" => MatrixSilhouette.Pebble,
        "triangle" => MatrixSilhouette.Drop, "star" => MatrixSilhouette.Octagon,
        _ => MatrixSilhouette.Round,
    };

    /// <summary>The shapes vocabulary for a silhouette (round/square/pill/blob, + the
    /// cloud/heart/drop/hex words).</summary>
    public static string ShapesForm(MatrixSilhouette s) => s switch
    {
        MatrixSilhouette.Round or MatrixSilhouette.Arch => "round",
        MatrixSilhouette.Square or MatrixSilhouette.Shield => "square",
        MatrixSilhouette.Wide or MatrixSilhouette.Tall => "pill",
        MatrixSilhouette.Pebble => "blob",
        MatrixSilhouette.Cloud => "cloud",
        MatrixSilhouette.Drop or MatrixSilhouette.Leaf => "drop",
        MatrixSilhouette.Hex or MatrixSilhouette.Octagon => "hex",
        _ => "heart",
    };
}

/// <summary>
/// A character's design: silhouette, eyes, mouth, blush, and its colour as a
/// 0xRRGGBB word. `Mono` = ink-on-white. `Facing` defaults to 1.
/// </summary>
public sealed record MatrixDesign
{
    public MatrixSilhouette Silhouette { get; init; }
    public MatrixEyes Eyes { get; init; }
    public MatrixMouth Mouth { get; init; }
    public bool Blush { get; init; }
    public uint Color { get; init; } = 0x9479FF;
    public bool Mono { get; init; }
    /// <summary>
    /// Of never sets Facing, so a design made from a head always faces 1.
    /// </summary>
    public int Facing { get; init; } = 1;

    /// <summary>The hand-drawn entity everyone knew: slit eyes, no mouth, no cheeks.</summary>
    public static MatrixDesign Of(Head head) => new()
    {
        Silhouette = head.Silhouette, Mono = head.Color == HeadColor.Ink,
        Color = HeadTones.Accent(head.Color).Hex,
    };
}

/// <summary>
/// The face's pose. Each axis is a sign and an amount, −1..1:
/// Gaze — the face turns toward a side; <see cref="Mirrored"/> is the same
///        pose looking the other way;
/// Lift — the face lifts (+) or settles (−);
/// Lids — heavy-lidded (+) to wide-eyed (−).
/// </summary>
/// <param name="Gaze">−1 (left) .. 1 (right).</param>
/// <param name="Lift">−1 (settled) .. 1 (lifted).</param>
/// <param name="Lids">−1 (wide) .. 1 (heavy).</param>
public readonly record struct MatrixPose(int Gaze = 0, int Lift = 0, int Lids = 0)
{
    /// <summary>The neutral pose.</summary>
    public static readonly MatrixPose Rest = default;
    /// <summary>The gaze beat: a turn, nothing else.</summary>
    public static readonly MatrixPose Look = new(1, 0, 0);

    /// <summary>The same pose looking the other way.</summary>
    public MatrixPose Mirrored => this with { Gaze = -Gaze };

    /// <summary>
    /// Written by hand because the generated version would also print Mirrored, whose own ToString
    /// prints its Mirrored again without end. Returning true makes ToString add the space before
    /// the closing brace.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Gaze = ").Append(Gaze);
        builder.Append(", Lift = ").Append(Lift);
        builder.Append(", Lids = ").Append(Lids);
        return true;
    }
}

/// <summary>
/// A dot the lattice paints: its cell, its kind, the light along its depth and
/// its heat.
/// </summary>
public readonly record struct MatrixDot(int Col, int Row, MatrixDotKind Kind, double Light, double Hot);
// MatrixDotKind stands in HeadModels.cs (Body, Hole, White, Blush, Pupil); the second set that stood here is left out (MatrixDesign.2.cs).

/// <summary>A cell of the body field.</summary>
public readonly record struct Cell(int Col, int Row);
