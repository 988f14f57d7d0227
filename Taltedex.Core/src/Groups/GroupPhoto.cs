namespace Taltedex.Core.Groups;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>The user's group-chat photo — pure off every UI canvas so both platforms and
/// the tests share one contract.</summary>
public static class GroupPhoto
{
    /// <summary>One Center crop mapped from a presented image into the square.</summary>
    public readonly record struct Fill(double Width, double Height, double X, double Y);

    /// <summary>Every pixel of the square is filled. Degenerate input has no honest mapping,
    /// so it stays absent instead of zero.</summary>
    public static Fill? Square(double width, double height, double side)
    {
        if (width <= 0 || height <= 0) return null;
        // Cover scaling: the larger ratio makes both sides at least side, and negative offsets
        // centre the overflow. 400×200 into 256 scales by 1.28 to 512×256 at X −128, Y 0.
        var scale = Math.Max(side / width, side / height);
        var filled = width * scale;
        var high = height * scale;
        return new(filled, high, (side - filled) / 2, (side - high) / 2);
    }

    /// <summary>The prefix is counted, then the payload is checked against what is left over.
    /// (n+2)/3*4 is the padded Base64 length.</summary>
    public static bool Fits(int bytes, int limit) =>
        Prefix.Length + (((bytes + 2) / 3) * 4) <= limit;

    public static async Task<string?> DataUrlAsync(
        Func<int, double, Task<byte[]?>> encode,
        int limit = 24000)
    {
        // Largest side first, with every quality tried before shrinking. The first fitting
        // encoding wins, null encodings are skipped, and null is returned after all 60 attempts.
        foreach (var side in Sides)
        foreach (var q in Qualities)
        {
            var data = await encode(side, q);
            // At the default 24000 with the 23-character prefix, the largest payload accepted is
            // 17982 bytes (5994 Base64 blocks).
            if (data is not null && Fits(data.Length, limit))
                return Prefix + Convert.ToBase64String(data);
        }
        return null;
    }

    public const string Prefix = "data:image/jpeg;base64,";
    public static readonly IReadOnlyList<int> Sides = [256, 224, 192, 160, 128, 112, 96, 80, 64, 48];
    public static readonly IReadOnlyList<double> Qualities = [0.8, 0.7, 0.6, 0.5, 0.4, 0.3];
    public const string Header = "Photo";
    public const string ChoosePhoto = "Choose Photo";
    public const string RemovePhoto = "Remove Photo";
    public const string FailedTitle = "Couldn’t Use That Photo";
    public const string FailedReason = "The photo could not be read. Choose another one.";
}
