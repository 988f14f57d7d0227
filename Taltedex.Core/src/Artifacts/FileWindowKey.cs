using System.IO;

namespace Taltedex.Core.Artifacts;

/// <summary>
/// The keys file and page windows are filed under: the full path, with forward slashes and
/// in lower case, so two spellings of one file name one window.
/// </summary>
public static class FileWindowKey
{
    public static string File(string path) => "file:" + Local(path);

    /// <summary>A page's key: its gateway path when it has one, else its local path.</summary>
    public static string Page(string gatewayPath, string localPath)
        => string.IsNullOrWhiteSpace(gatewayPath) ? "page:" + Local(localPath ?? "") : "page:" + gatewayPath;

    static string Local(string path)
    {
        // Every empty path shares the one key "file:".
        if (path.Length == 0) return "";
        string full;
        // Relative paths resolve against the current directory. A path that cannot resolve keeps
        // its raw text so a key still forms.
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            full = path;
        }
        return full.Replace('\\', '/').ToLowerInvariant();
    }
}
