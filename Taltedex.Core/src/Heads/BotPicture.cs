namespace Taltedex.Core.Heads;

/// <summary>
/// A bot's portrait, classified by what it was judged to be.
/// </summary>
public static class BotPicture
{
    /// <summary>The square sides that mark a picture as a mirror or a backfill rather than a photo.</summary>
    public const int MirrorSide = 288;
    public const int BackfillSide = 160;

    /// <summary>
    /// The corner radius of a portrait's rounded mask, as a share of a side.
    /// </summary>
    public const double CornerShare = 0.2237;

    /// <summary>A portrait's verdict, its fingerprint, and its bytes when it is a photo.</summary>
    public sealed record Classified(
        PhotoVerdict Verdict,
        string Fingerprint,
        byte[]? Bytes = null);

    /// <summary>
    /// Classifies a found portrait by the pixel size in its PNG header. The fingerprint is
    /// <see cref="Fingerprint"/> exactly.
    /// </summary>
    public static Classified Classify(bool found, string? dataUrl)
    {
        // Not found and an empty payload both mean no portrait, with an empty fingerprint.
        if (!found || string.IsNullOrEmpty(dataUrl)) return new(PhotoVerdict.None, "");

        var bytes = Bytes(dataUrl);
        // A found asset that cannot be decoded is unreadable, not absent.
        if (bytes == null || bytes.Length == 0) return new(PhotoVerdict.Unreadable, "");

        var fingerprint = Fingerprint(bytes);
        var size = PngSize(bytes);
        // Only these exact squares are set apart. Any other size, or bytes that are not a PNG (a
        // null size), count as a photo.
        if (size is { Width: MirrorSide, Height: MirrorSide }) return new(PhotoVerdict.Mirror, fingerprint);
        if (size is { Width: BackfillSide, Height: BackfillSide }) return new(PhotoVerdict.Backfill, fingerprint);

        return new(PhotoVerdict.Photo, fingerprint, bytes);
    }

    /// <summary>Decodes a "data:…;base64,…" URL or a bare base64 payload, dropping every character
    /// outside the base64 alphabet, such as line feeds.</summary>
    public static byte[]? Bytes(string dataUrl)
    {
        string payload = dataUrl;
        if (dataUrl.StartsWith("data:", StringComparison.Ordinal))
        {
            int comma = dataUrl.IndexOf(',');
            // A data URL without ";base64" before its comma yields null, which Classify reports as
            // Unreadable.
            if (comma < 0 || !dataUrl[..comma].EndsWith(";base64", StringComparison.Ordinal)) return null;
            payload = dataUrl[(comma + 1)..];
        }

        var base64 = new string([.. payload.Where(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=')]);
        try { return Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The first 8 bytes of SHA-256, giving 16 lowercase hex characters.
    /// </summary>
    public static string Fingerprint(byte[] bytes) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes).AsSpan(0, 8));

    /// <summary>The pixel size from a PNG's IHDR - 8 bytes of signature, then the chunk length and type.</summary>
    public static (int Width, int Height)? PngSize(byte[] b)
    {
        // Reads a big-endian 32-bit value. Width sits at 16 and height at 20, after 8 signature
        // bytes, 4 of length and 4 of type.
        int Int(int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        byte[] signature = [137, 80, 78, 71, 13, 10, 26, 10];
        // Reading the height needs bytes 20–23, so anything shorter than 24 bytes has no size.
        if (b.Length < 24 || !b.AsSpan(0, 8).SequenceEqual(signature)) return null;
        return (Int(16), Int(20));
    }
}
