using System;

namespace Taltedex.Core.Insights;

/// <summary>A 2D point, in the same space as <see cref="StarMapLayout"/> coordinates. A struct, so frames stay garbage-free on
/// the per-frame projection path.</summary>
public readonly record struct Pt(double X, double Y)
{
    public static readonly Pt Zero = new(0, 0);
}

/// <summary>An axis-aligned frame in the same space as <see cref="StarMapLayout"/> coordinates: the viewport, an item, a region,
/// a label chip. A struct, so frames stay garbage-free on the per-frame projection path.</summary>
public readonly record struct Box(double X, double Y, double Width, double Height)
{
    /// <summary>The empty sentinel: a frame that contains nothing and inflates to nothing under <see cref="Union"/>.</summary>
    public static readonly Box Null = new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    public static readonly Box Zero = new(0, 0, 0, 0);

    /// <summary>
    /// Any box whose X is positive infinity counts as Null, whatever its size.
    /// </summary>
    public bool IsNull => double.IsPositiveInfinity(X);
    public bool IsEmpty => IsNull || Width <= 0 || Height <= 0;

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;

    /// <summary>The smallest frame holding both. <see cref="Null"/> is skipped, so an empty child can't poison a whole
    /// subtree.</summary>
    public Box Union(Box o)
    {
        // Null acts as the identity, so Null united with Null stays Null.
        if (IsNull) return o;
        if (o.IsNull) return this;
        var minX = Math.Min(MinX, o.MinX);
        var minY = Math.Min(MinY, o.MinY);
        var maxX = Math.Max(MaxX, o.MaxX);
        var maxY = Math.Max(MaxY, o.MaxY);
        // (0,0,2,2) united with (3,1,1,4) gives (0,0,4,5).
        return new(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Half-open, so the right and bottom edges are outside. A zero-size box contains no point.
    /// </summary>
    public bool Contains(Pt p) => !IsNull && p.X >= MinX && p.X < MaxX && p.Y >= MinY && p.Y < MaxY;
    public bool Contains(Box b) => !IsNull && !b.IsNull && b.MinX >= MinX && b.MaxX <= MaxX && b.MinY >= MinY && b.MaxY <= MaxY;
    /// <summary>
    /// Negative values grow the box. Insetting by more than half the size gives a negative width or
    /// height, which IsEmpty counts as empty.
    /// </summary>
    public Box Inset(double dx, double dy) => new(X + dx, Y + dy, Width - dx * 2, Height - dy * 2);
    /// <summary>
    /// The comparisons are strict, so boxes that only share an edge do not intersect.
    /// </summary>
    public bool Intersects(Box b) => !IsNull && !b.IsNull && b.MinX < MaxX && b.MaxX > MinX && b.MinY < MaxY && b.MaxY > MinY;
}
