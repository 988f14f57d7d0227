namespace Taltedex.Core.Attachments;

/// <summary>Turns a picked photo into the file that is sent (the app's platform codec).</summary>
public interface IPhotoNormalizer
{
    /// <summary>Writes the normalised photo into <paramref name="folder"/>, named from <paramref name="stem"/>.</summary>
    Task<NormalizedPhoto> NormalizeAsync(string source, string stem, string folder, CancellationToken ct);
}
