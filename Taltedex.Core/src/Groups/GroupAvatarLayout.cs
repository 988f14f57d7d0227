using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Taltedex.Core.Bots;
using Taltedex.Core.Heads;

namespace Taltedex.Core.Groups;

/// <summary>
/// The group avatar's pure halves: the layout by member count, and a data URL's image bytes.
/// </summary>
public static class GroupAvatarLayout
{
    /// <summary>
    /// The tile layout by member count: none for no members, then one, two, or three tiles.
    /// </summary>
    public static IReadOnlyList<Place> Placements(int count)
    {
        // Any count above three still gets three tiles. For two tiles, 0.64 + 0.36 = 1.0, so the
        // second tile's far edge meets the full diameter.
        return count switch
        {
            <= 0 => Array.Empty<Place>(),
            1 => new[] { new Place(1.0, 0, 0) },
            2 => new[] { new Place(0.64, 0, 0), new Place(0.64, 0.36, 0.36) },
            _ => new[] { new Place(0.54, 0.23, 0), new Place(0.46, 0, 0.5), new Place(0.42, 0.56, 0.54) },
        };
    }

    /// <summary>
    /// The tile's image data from a data URL: null on a non-image header, a missing comma, or
    /// bad base64; characters outside the base64 alphabet are dropped before decoding.
    /// </summary>
    public static byte[]? ImageData(string? dataUrl)
    {
        // The prefix check is ordinal, so "DATA:image/" is rejected.
        if (dataUrl == null || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal))
        {
            return null;
        }

        var comma = dataUrl.IndexOf(',');
        if (comma < 0)
        {
            return null;
        }

        // Dropping non-alphabet characters lets whitespace and line breaks in the payload decode.
        // An empty payload such as "data:image/png," decodes to an empty array, not null.
        var payload = new string(dataUrl[(comma + 1)..].Where(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=').ToArray());
        try
        {
            // Bad length or padding throws FormatException, which is turned into null.
            return Convert.FromBase64String(payload);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// One tile's geometry: a scale, then the offset's components; both relative to the full
    /// diameter.
    /// </summary>
    public readonly record struct Place(double Scale, double X, double Y);
}
