using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// The UI-preferences file a gateway on this computer shares with the app: one JSON object with a
/// <c>generation</c> (new each time the file is seeded afresh), a <c>revision</c> (one more on every
/// write) and the <c>values</c>, a string per key. Writes hold the file exclusively and land through
/// a temporary file, so a reader never sees half of one.
/// </summary>
public static class UiPreferencesFileStore
{
    /// <summary>The file's name inside a Taltedex home.</summary>
    public const string FileName = "ui-preferences.json";

    /// <summary>What a poll compares to tell whether the file moved since it was last read.</summary>
    public readonly record struct FileStat(long Length, DateTime LastWriteUtc);

    /// <summary>The file in this user's Taltedex home (<c>~/.taltedex</c>).</summary>
    public static string DefaultStoreFile() =>
        StoreFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".taltedex"));

    /// <summary>A path naming the file itself (ending in .json) is taken as it is; any other is a folder that holds it.</summary>
    public static string StoreFile(string fileOrRootPath) =>
        fileOrRootPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(fileOrRootPath)
            : Path.GetFullPath(Path.Combine(fileOrRootPath, FileName));

    /// <summary>The file's size and last write, or null when there is no file.</summary>
    public static FileStat? Stat(string path)
    {
        var info = new FileInfo(path);
        return info.Exists ? new FileStat(info.Length, info.LastWriteTimeUtc) : null;
    }

    /// <summary>
    /// The stored preferences; <see cref="UiPreferencesSnapshot.Missing"/> when there is no file.
    /// Throws <see cref="UiPreferencesFileException"/> when the file can't be read or isn't a
    /// preferences object.
    /// </summary>
    public static UiPreferencesSnapshot Read(string path)
    {
        if (!File.Exists(path)) return UiPreferencesSnapshot.Missing;
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UiPreferencesFileException("The preferences file couldn’t be read: " + e.Message, e);
        }
        return Parse(text) ?? throw new UiPreferencesFileException("The preferences file isn’t readable preferences.");
    }

    /// <summary>
    /// Writes <paramref name="values"/> and returns what the file then holds. <paramref name="seed"/>
    /// starts the file afresh with exactly these values under a new generation; otherwise the values
    /// are laid over what is stored, a null value taking its key away. Either way the revision goes
    /// up by one. Throws <see cref="UiPreferencesFileException"/> when the file is held elsewhere or
    /// can't be written.
    /// </summary>
    public static UiPreferencesSnapshot Write(IReadOnlyDictionary<string, string> values, bool seed, string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Held exclusively from the read to the swap, so two writers can't both build on one revision.
            using var hold = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var current = File.Exists(path) ? Parse(File.ReadAllText(path)) ?? UiPreferencesSnapshot.Missing : UiPreferencesSnapshot.Missing;
            var stored = seed || !current.Exists
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : new Dictionary<string, string>(current.Values, StringComparer.Ordinal);
            foreach (var (key, value) in values)
                if (value is null) stored.Remove(key);
                else stored[key] = value;
            var next = new UiPreferencesSnapshot(true,
                seed || !current.Exists || current.Generation.Length == 0 ? Guid.NewGuid().ToString("N") : current.Generation,
                current.Revision + 1, stored);
            var json = new JsonObject
            {
                ["generation"] = next.Generation,
                ["revision"] = next.Revision,
                ["values"] = new JsonObject(stored.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value))),
            };
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json.ToJsonString());
            File.Move(tmp, path, true);
            return next;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new UiPreferencesFileException("The preferences file couldn’t be written: " + e.Message, e);
        }
    }

    /// <summary>A preferences object's snapshot, or null for text that isn't one. Values that aren't strings are skipped.</summary>
    private static UiPreferencesSnapshot? Parse(string text)
    {
        if (J.Parse(text) is not JsonObject o) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (J.Obj(o, "values") is { } stored)
            foreach (var (key, node) in stored)
                if (J.AsString(node) is { } value) values[key] = value;
        return new UiPreferencesSnapshot(true, J.Str(o, "generation") ?? "", (int)(J.Int(o, "revision") ?? 0), values);
    }
}
