/*
 * A seeded deterministic 64-bit generator. Each Next advances a counter by a fixed step and mixes
 * it, so equal seeds always give equal sequences.
 */
using System;
using System.Linq;

namespace Taltedex.Core.Heads;

public struct MatrixActDice
{
    private ulong _state;

    public MatrixActDice(int seed)
    {
        _state = (ulong)seed * 0x9E37_79B9_7F4A_7C15UL + 0x2545_F491_4F6C_DD1DUL;
    }

    public ulong Next()
    {
        _state += 0x9E37_79B9_7F4A_7C15UL;
        var z = _state;
        z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EBUL;
        return z ^ (z >> 31);
    }

    // state % (max - min) + min.
    public int NextInt(int minInclusive, int maxExclusive)
    {
        // An empty or reversed range gives a span of 1, so the result is then always minInclusive.
        var span = Math.Max(1, maxExclusive - minInclusive);
        return minInclusive + (int)(Next() % (ulong)span);
    }
}
