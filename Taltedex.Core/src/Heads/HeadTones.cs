/*
 * Maps each HeadColor to a pair of packed colour values, one for the body panel and one for the
 * accent, and turns them into HeadRgb values on request. Accent and Panel index the shared Tones
 * table. Swatch checks the literal names "ink" and "paper" first, then tries to parse any other
 * name as a HeadColor and returns its accent.
 */
using System.Collections.Generic;

namespace Taltedex.Core.Heads;

/// <summary>Shape-head colours, per colour name or swatch name.</summary>
public static class HeadTones
{
    /// <summary>
    /// Returned by Swatch("ink") instead of the accent that HeadColor.Ink has in Tones, because the
    /// literal match comes before parsing.
    /// </summary>
    public static readonly HeadRgb Ink = new(0x0A0A0A);

    // Colour → (body panel, accent).
    public static readonly Dictionary<HeadColor, (uint Panel, uint Accent)> Tones = new()
    {
        [HeadColor.Ink]    = (0xF7F5F0, 0x2EC4B6),
        [HeadColor.Mint]   = (0xBDEEDF, 0x078267),
        [HeadColor.Teal]   = (0xAEE6EE, 0x057E93),
        [HeadColor.Sky]    = (0xBCD9FF, 0x2770D9),
        [HeadColor.Lilac]  = (0xD7CCFF, 0x795CDF),
        [HeadColor.Pink]   = (0xFFC7E1, 0xCC3582),
        [HeadColor.Coral]  = (0xFFC4B6, 0xCD422C),
        [HeadColor.Peach]  = (0xFFDAB6, 0xC15003),
        [HeadColor.Butter] = (0xFFDAB6, 0xC15003),
        [HeadColor.Lime]   = (0xB3E8C6, 0x03843C),
        [HeadColor.Paper]  = (0xE7E1D3, 0xEFE9DB),
        [HeadColor.Red]    = (0xF9B8B7, 0xDE2627),
        [HeadColor.Grass]  = (0xB3E8C6, 0x03843C),
        [HeadColor.Forest] = (0xB0CEBF, 0x23784E),
        [HeadColor.Cobalt] = (0xB4C4FF, 0x2E5BFF),
        [HeadColor.Denim]  = (0xB8C4E0, 0x3A5BA8),
        [HeadColor.Grape]  = (0xD0B8F9, 0x7C3AED),
        [HeadColor.Plum]   = (0xD5BAD9, 0x8A3F96),
        [HeadColor.Magenta]= (0xF4AFD5, 0xD91585),
        [HeadColor.Rose]   = (0xFFC7E1, 0xCC3582),
        [HeadColor.Wine]   = (0xE3B4C2, 0xB03055),
        [HeadColor.Caramel]= (0xD5C2B7, 0x8A5638),
        [HeadColor.Cocoa]  = (0xD5C2B7, 0x8A5638),
        [HeadColor.Slate]  = (0xCACED4, 0x6B7688),
    };

    /// <summary>
    /// Indexing Tones throws KeyNotFoundException for a HeadColor with no entry, and each call
    /// builds a new HeadRgb.
    /// </summary>
    public static HeadRgb Accent(HeadColor c) => new(Tones[c].Accent);

    /// <summary>
    /// Reads the same Tones entry as Accent, so it fails in the same way for a colour with no
    /// entry.
    /// </summary>
    public static HeadRgb Panel(HeadColor c) => new(Tones[c].Panel);

    /// <summary>Swatch/head colour name → accent tone colour;
    /// "ink" and "paper" are the explicit swatches. Unknown names fall back to grey.</summary>
    public static HeadRgb Swatch(string name) => name switch
    {
        "ink" => Ink,
        "paper" => new HeadRgb(0xE7E1D3),
        _ => HeadWire.Parse<HeadColor>(name) is { } c ? Accent(c) : new HeadRgb(0x8E8E93),
    };
}
