using System.Security.Cryptography;

namespace Taltedex.Core.Attachments;

/// <summary>
/// Images that arrive inline in a message (data URIs), kept as files on this PC under the hash of
/// their bytes, so the same picture is written once however often it arrives.
/// </summary>
public static class InlineMediaStore
{
    /// <summary>Where the files go; the app points it into its own data folder.</summary>
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "taltedex-inline-media");

    /// <summary>Keeps the bytes and returns the key they are found under.</summary>
    public static string Store(byte[] data)
    {
        string key = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        string path = PathFor(key);
        if (File.Exists(path)) return key;
        Directory.CreateDirectory(Root);
        // Written beside and moved into place, so a reader never sees half a file.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        File.WriteAllBytes(partial, data);
        try { File.Move(partial, path, false); }
        catch (IOException) { File.Delete(partial); }
        return key;
    }

    /// <summary>Deletes every kept image, as when an account signs out.</summary>
    public static void Purge()
    {
        try { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The file for a key; it may not exist.</summary>
    public static string PathFor(string key) => Path.Combine(Root, key);
}
