/*
 * Lists the animated effects a matrix-style background can play.
 */
using System.IO.Compression;

namespace Taltedex.Core.Heads;

public enum MatrixActEffect
{
    Orbit,
    Radar,
    Scan,
    Rain,
    Typing,
    Pointer,
    Waves,
    Sparkle,
    Pulse,
    Flash,
    Burst,
    Flicker
}
