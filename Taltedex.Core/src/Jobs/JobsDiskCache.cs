namespace Taltedex.Core.Jobs;

using System;
using System.IO;
using System.Linq;

/// <summary>
/// Disk-backed <see cref="IJobsCache"/>: one JSON file per slot. A missing or
/// unreadable file is nothing cached; a write the volume refuses is dropped —
/// the cache is an optimization and never a fault. Only a completed
/// temp-file rename ever replaces a slot.
/// </summary>
public sealed class JobsDiskCache : IJobsCache
{
    private readonly string directory;

    public JobsDiskCache(string directory)
    {
        this.directory = directory;
    }

    // Letters, digits, '-', '.' and '_' stay; the rest become '_'.
    private static string Safe(string name) =>
        string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_'
            ? c : '_'));

    /// <summary>
    /// Path separators and every other character outside the kept set become '_', so each slot is
    /// one file directly in the directory. Two names that differ only in replaced characters, such
    /// as "a b" and "a_b", share one file.
    /// </summary>
    private string PathOf(string name) =>
        System.IO.Path.Combine(directory, Safe(name) + ".json");

    public string? Read(string name)
    {
        // A missing file returns null without an exception being thrown.
        try { return File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Write(string name, string text)
    {
        try
        {
            // CreateDirectory does nothing when the directory already exists, so calling it on
            // every write costs nothing.
            Directory.CreateDirectory(directory);
            // The text goes to a temp file first, so a failed or partial write never touches the
            // existing slot.
            var tmp = PathOf(name) + ".tmp";
            File.WriteAllText(tmp, text);
            // The rename with overwrite replaces the slot in one step. Readers see either the old
            // text or the new text, never half of it.
            File.Move(tmp, PathOf(name), overwrite: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Delete(string name)
    {
        try { File.Delete(PathOf(name)); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
