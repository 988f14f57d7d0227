namespace Taltedex.Core.Bots;

/// <summary>
/// An <see cref="IDeviceStore"/> on disk: one file per key under <c>root</c>, named by a digest of
/// the key so no file name carries an account id. A file that cannot be read reads as nothing;
/// one that cannot be written is left as it was.
/// </summary>
public sealed class FileDeviceStore(string root) : IDeviceStore
{
    private string PathFor(string key) =>
        Path.Combine(root, Convert
            .ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..24]
            .ToLowerInvariant() + ".json");

    public string? Read(string key)
    {
        try { return File.ReadAllText(PathFor(key)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Write(string key, string value)
    {
        try
        {
            Directory.CreateDirectory(root);
            var file = PathFor(key);
            // Written beside and moved into place, so a crash mid-write never leaves half a file.
            File.WriteAllText(file + ".tmp", value);
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
