namespace Taltedex.Core.Heads;

/// <summary>A 2-D point.</summary>
public readonly record struct P(double X, double Y);

/// <summary>An RGB colour.</summary>
public readonly record struct HeadRgb(uint Hex)
{
    /// <summary>The red channel.</summary>
    public byte R => (byte)(Hex >> 16);

    /// <summary>The green channel.</summary>
    public byte G => (byte)(Hex >> 8);

    /// <summary>The blue channel.</summary>
    public byte B => (byte)Hex;

    /// <inheritdoc/>
    public override string ToString() => $"#{Hex:X6}";
}
