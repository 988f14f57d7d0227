namespace Taltedex.Core.Gateways;

/// <summary>The roster on disk, one file per account key, named by a digest of the key.</summary>
/// <remarks>
/// A file that cannot be read reads as no roster; one that cannot
/// be written or deleted is left as it is.
/// </remarks>
public sealed class FileParkedRosters(string root) : IParkedRosters
{
    /// <summary>
    /// The file name is "parked-", then the first 24 hex digits of the key's SHA-256, then ".json".
    /// Any key gives a valid 36-character name that does not contain the key itself.
    /// </summary>
    private string PathFor(string key) =>
        Path.Combine(root,
            "parked-" + Convert
                .ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..24]
            + ".json");

    public IReadOnlyList<ParkedChat>? Read(string accountKey)
    {
        try
        {
            // A missing file or directory throws an IOException and reads as null. So does a file
            // holding JSON null.
            return System.Text.Json.JsonSerializer
                .Deserialize<List<ParkedChat>>(File.ReadAllText(PathFor(accountKey)));
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Write(string accountKey, IReadOnlyList<ParkedChat> chats)
    {
        try
        {
            // The directory is created on the first write.
            Directory.CreateDirectory(root);
            File.WriteAllText(PathFor(accountKey), System.Text.Json.JsonSerializer.Serialize(chats));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a roster we cannot keep is one we fetch again */ }
    }

    public void Forget(string accountKey)
    {
        // Deleting a file that is not there does not throw. A missing directory throws
        // DirectoryNotFoundException, an IOException, which is caught.
        try { File.Delete(PathFor(accountKey)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* already gone */ }
    }
}

/// <summary>The roster in memory, kept only for the run.</summary>
public sealed class MemoryParkedRosters : IParkedRosters
{
    /// <summary>
    /// The list given to Write is stored as it is, not copied.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ParkedChat>> _all = [];

    /// <summary>
    /// An unknown key reads as null, the same as a missing file on disk.
    /// </summary>
    public IReadOnlyList<ParkedChat>? Read(string accountKey) =>
        _all.GetValueOrDefault(accountKey);

    public void Write(string accountKey, IReadOnlyList<ParkedChat> chats) =>
        _all[accountKey] = chats;

    public void Forget(string accountKey) => _all.Remove(accountKey);
}
