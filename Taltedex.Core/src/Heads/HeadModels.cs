/*
 * Option enums for an animated face (colour, shape, hat, eyes, mouth, glasses, state, theme, tile
 * and dot-matrix parts), plus a delegate for remote calls. Each enum numbers its members from
 * zero, so the first member is the default and inserting one shifts every later value.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Heads;

public enum HeadColor
{
    Ink,
    Mint,
    Teal,
    Sky,
    Lilac,
    Pink,
    Coral,
    Peach,
    Butter,
    Lime,
    Paper,
    Red,
    Grass,
    Forest,
    Cobalt,
    Denim,
    Grape,
    Plum,
    Magenta,
    Rose,
    Wine,
    Caramel,
    Cocoa,
    Slate
}

public enum HeadForm
{
    Round,
    Blob,
    Square,
    Pill,
    Triangle,
    Hex,
    Cloud,
    Drop,
    Star,
    Heart
}

public enum HeadHat
{
    None,
    Crown,
    Halo,
    Sprout,
    Party,
    Bow,
    Beanie
}

public enum HeadLook
{
    Slits,
    Dots,
    Ovals,
    Googly,
    Happy,
    Sleepy,
    Stars,
    Hearts
}

public enum HeadMouth
{
    None,
    Smile,
    Open,
    Cat,
    Grille
}

public enum HeadSpecs
{
    None,
    Shades,
    Aviators,
    Round,
    Monocle
}

public enum HeadState
{
    Idle,
    Thinking,
    Speaking,
    Done,
    Offline
}

public enum HeadTheme
{
    Robot,
    Persona,
    Dots,
    Orb,
    Pixel,
    Glyph,
    Shape,
    Matrix
}

public enum HeadTile
{
    Dark,
    Light,
    Color,
    None
}

public enum MatrixDotKind
{
    Body,
    Hole,
    White,
    Blush,
    Pupil
}

/// <summary>
/// Its first eight members match HeadLook's names and order, so they share numeric values, but the
/// types stay distinct and converting between them needs an explicit cast.
/// </summary>
public enum MatrixEyes
{
    Slits,
    Dots,
    Ovals,
    Googly,
    Happy,
    Sleepy,
    Stars,
    Hearts,
    Crossed
}

public enum MatrixMouth
{
    None,
    Smile,
    Open,
    Cat,
    Line
}

public enum MatrixSilhouette
{
    Round,
    Square,
    Tall,
    Wide,
    Pebble,
    Cloud,
    Arch,
    Shield,
    Drop,
    Leaf,
    Hex,
    Octagon,
    Heart
}

public enum PhotoVerdict
{
    None,
    Mirror,
    Backfill,
    Photo,
    Unreadable
}

/// <summary>
/// Any method with this shape fits: it takes a method name, a JSON object of parameters, a timeout
/// and a cancellation token, and asynchronously yields a JSON node.
/// </summary>
public delegate Task<JsonNode> RpcCall(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct);
