using System.IO;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// Where a file window puts the copy it hands another program: under the file's own name,
/// made safe for the file system, in a folder of its own, so the other program sees the
/// real name and extension.
/// </summary>
public static class FileWindowCopies
{
    public static string ForOtherApp(string tempRoot, string name, Guid id)
    {
        // Only the last segment after either slash is kept. Characters forbidden on Windows become
        // '_' on every platform.
        string leaf = string.Concat(name.Replace('\\', '/').Split('/').Last()
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '"' or '*' or ':' or '<' or '>' or '?' or '|' ? '_' : c));
        // An empty name, "." or ".." would point at the folder itself rather than a file.
        if (leaf.Length == 0 || leaf is "." or "..") leaf = "file";
        // A folder per id keeps two files of the same name apart. "N" gives 32 hex digits with no
        // hyphens.
        return Path.Combine(tempRoot, "Opened", id.ToString("N"), leaf);
    }
}
