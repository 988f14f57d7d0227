/*
 * Immutable record with value equality; either pixel dimension may be null.
 */
namespace Taltedex.Core.Attachments
{
    public sealed record NormalizedPhoto(
        string Path,
        string Name,
        long ByteSize,
        int? PixelWidth,
        int? PixelHeight);
}
