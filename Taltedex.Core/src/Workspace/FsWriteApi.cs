/*
 * Parses two small gateway payloads used around file writes: a stat row that records a file's
 * baseline, and the rename capability flags from a status block. Both readers accept partial input
 * and fall back to defaults or null for missing fields. A missing or non-true rename flag reads as
 * false because each flag is compared with true.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Workspace
{
    /// <summary>
    /// One <c>/api/fs/stat</c> row: the file-baseline state the renderer uses
    /// for conflict detection before unsaved text is written.
    /// </summary>
    public sealed record FsStatResult(string Path, long Size, string Stamp, double? MtimeMs)
    {
        /// <summary>Read one stat row; tolerant of <c>mtimeMs</c> older shapes.</summary>
        public static FsStatResult? Read(JsonNode? node)
        {
            if (node is not JsonObject o) return null;
            var path = J.Text(o, "path");
            var stamp = J.Text(o, "stamp");
            // A row missing either its path or its stamp yields null rather than a partial result.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(stamp)) return null;
            // A missing size becomes 0, and a negative one is clamped to 0 below. mtimeMs is tried
            // before mtime_ms, and the value stays null if neither is present.
            var size = J.Int(o, "size") ?? 0L;
            var mtime = J.Num(o, "mtimeMs") ?? J.Num(o, "mtime_ms");
            return new FsStatResult(path, Math.Max(0L, size), stamp, mtime);
        }
    }

    /// <summary>
    /// Whether the current gateway advertises <c>fs.rename</c> (terminal
    /// workspace), read from the <c>fs_rename</c> and
    /// <c>fs_rename_pending</c> flags of a status block.
    /// </summary>
    public sealed record FsRenameCapability(bool Supported, bool Pending)
    {
        /// <summary>Read the capability from a status block.</summary>
        public static FsRenameCapability Read(JsonNode? status) =>
            new(
                J.Bool(status, "fs_rename") == true,
                J.Bool(status, "fs_rename_pending") == true);

        /// <summary>No rename support — the default before any probe/attach.</summary>
        public static readonly FsRenameCapability Unsupported = new(false, false);
    }
}
