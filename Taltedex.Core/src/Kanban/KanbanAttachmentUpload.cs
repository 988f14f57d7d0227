using Taltedex.Core.Attachments;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Kanban;

/// <summary>
/// Uploading a task attachment, apart from the picker and the request: the upload
/// constants, the part's name and type, the body written to a scratch file, and the
/// reason a failed upload gives the user.
/// </summary>
public static partial class KanbanAttachmentUpload
{
    /// <summary>The per-file limit.</summary>
    public const long MaxBytes = 25L * 1024 * 1024;

    /// <summary>The title of a failed upload's notice.</summary>
    public const string FailureTitle = "Couldn’t Add Attachment";

    /// <summary>
    /// The size above which a part shows bytes on its progress line; smaller
    /// ones flicker past.
    /// </summary>
    public const long ProgressFloor = 1024L * 1024;

    /// <summary>The too-large refusal, with the limit in megabytes.</summary>
    public static string TooLarge(int megabytes)
        => $"This file is larger than {megabytes} MB, the most a task can hold.";

    /// <summary>
    /// A part's content type, by extension. An unknown extension is sent as
    /// application/octet-stream: the client does not decide what a file is.
    /// </summary>
    public static string ContentType(string filename)
    {
        // GetExtension keeps the dot, as in ".JPG". A name with no extension or a trailing dot
        // leaves an empty string and goes as octet-stream.
        var extension = Path.GetExtension(filename).TrimStart('.');
        return extension.Length > 0 && Types.TryGetValue(extension, out var type)
            ? type
            : "application/octet-stream";
    }

    // --- Sending names ---

    /// <summary>
    /// The name a picked file goes up under: its final component, with what could break the
    /// part around the name taken out ("../../x" travels as "x"). Both separators count, so
    /// a content provider's name and a disk path are treated alike.
    /// </summary>
    public static string SendName(string name)
    {
        // For example, "a\\b/c.txt" gives "c.txt", and "dir/" gives "dir". A name made only of
        // separators gives "", which BuildFileOnly refuses as UnsafeName.
        var leaf = name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        var sb = new StringBuilder();
        // Runes keep a surrogate pair such as an emoji whole, so half of one is never dropped or
        // kept alone.
        foreach (var rune in leaf.EnumerateRunes())
        {
            if (Rune.IsControl(rune)) continue;                    // nothing: no NUL in a filename, no break
            sb.Append(rune.Value == '"' ? "_" : rune.ToString());  // the quote is the part name's terminator
        }
        var sent = sb.ToString().Trim([' ', '\t']);                // interior spaces are the user's
        while (sent.StartsWith('.')) sent = sent[1..];             // no leading dots
        return sent;
    }

    /// <summary>
    /// The first bytes of a file-only body: the boundary and then one file part's
    /// head, written before the file's bytes and <see cref="MultipartBody.Tail"/>.
    /// Callers check the name first: a quote or a line break there would be a second
    /// part.
    /// </summary>
    public static byte[] FileOnlyHead(string filename, string contentType, string boundary)
        => Encoding.UTF8.GetBytes(
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{filename}\"\r\n" +
            $"Content-Type: {contentType}\r\n\r\n");

    /// <summary>
    /// A file-only body written to a scratch file: the head, the file's bytes copied
    /// through untouched in chunks, and the tail, so the file is never held in memory whole.
    /// </summary>
    /// <param name="source">The picked file's local path.</param>
    /// <param name="filename">The name the part carries after <see cref="SendName"/>.</param>
    /// <param name="contentType">The part's type, by extension, from <see cref="ContentType"/>.</param>
    /// <param name="boundary">The request's boundary, which the head and the tail must both carry.</param>
    /// <param name="directory">Where the upload file is written: a folder the client owns.</param>
    /// <param name="limit">Largest file byte accepted; larger is <see cref="MultipartBody.Failure.TooLarge"/>.</param>
    ///
    /// <exception cref="MultipartBody.BuildException">
    /// <see cref="MultipartBody.Failure.UnsafeName"/> for a name with a quote or a
    /// line break (refused before anything is written), or
    /// <see cref="MultipartBody.Failure.Unreadable"/> for a source that could not be used.
    /// </exception>
    public static MultipartBody.Built BuildFileOnly(string source, string filename, string contentType,
                                                    string boundary, string directory, long limit,
                                                    CancellationToken ct = default)
    {
        // A quote, backslash or line break in the name or the type would break the
        // part's header.
        if (filename.Length == 0 || filename.IndexOfAny(['\r', '\n', '"', '\\']) >= 0
            || contentType.IndexOfAny(['\r', '\n', '"', '\\']) >= 0)
            throw new MultipartBody.BuildException(MultipartBody.Failure.UnsafeName);
        try
        {
            // Measured before anything is written, so an oversized file costs no scratch file.
            // Only FileNotFoundException is turned into Unreadable here. TooLarge passes through
            // unchanged.
            if (new FileInfo(source).Length > limit)
                throw new MultipartBody.BuildException(MultipartBody.Failure.TooLarge);
        }
        catch (FileNotFoundException) { throw new MultipartBody.BuildException(MultipartBody.Failure.Unreadable); }

        Directory.CreateDirectory(directory);
        // A fresh Guid name together with CreateNew means a build never writes into an existing
        // file.
        var destination = Path.Combine(directory, "upload-" + Guid.NewGuid().ToString("N") + ".multipart");
        FileStream? output = null;
        try
        {
            // FileShare.None keeps any other handle off the body while it is being written.
            output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var head = FileOnlyHead(filename, contentType, boundary);
            output.Write(head);
            FileStream input;
            // Opened after the head is written, so a failure here reaches the outer catch and the
            // partial scratch file is deleted.
            try { input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new MultipartBody.BuildException(MultipartBody.Failure.Unreadable); }
            long copied = 0;
            using (input)
            {
                var chunk = new byte[64 * 1024];
                // Read returns 0 only at the end of the file, which ends the loop.
                while (input.Read(chunk, 0, chunk.Length) is var n and > 0)
                {
                    // Checked once per 64 KiB chunk. The cancellation exception also goes through
                    // the cleanup below.
                    ct.ThrowIfCancellationRequested();
                    copied += n;
                    // The file may have grown since it was measured; the bytes read
                    // are what the upload actually sends.
                    if (copied > limit) throw new MultipartBody.BuildException(MultipartBody.Failure.TooLarge);
                    // Written only after the limit check, so the scratch file never holds more
                    // than limit file bytes.
                    output.Write(chunk, 0, n);
                }
            }
            var tail = MultipartBody.Tail(boundary);
            output.Write(tail);
            // Closed before returning, so the bytes are flushed and the caller can open the file.
            output.Dispose();
            // The exact body length. With a 100-byte head, a 3,000,000-byte file and a 50-byte
            // tail, this is 3,000,150.
            return new MultipartBody.Built(destination, boundary, head.Length + copied + tail.Length);
        }
        catch
        {
            // The handle is closed first. With FileShare.None, an open handle of its own could
            // block the delete.
            output?.Dispose();
            // A scratch file the build could not finish is not left behind.
            try { File.Delete(destination); } catch (IOException) { }
            // A bare throw rethrows the build's own error, not the delete's.
            throw;
        }
    }

    // --- Outcomes ---

    // The megabyte count in "larger than N MB": only ever the limit the server
    // quoted.
    [GeneratedRegex(@"(\d+)\s*MB", RegexOptions.IgnoreCase)]
    private static partial Regex Megabytes();

    /// <summary>
    /// The reason a failed upload gives and whether the task is gone. A 413's reason
    /// names the size in megabytes when the detail carries one, and the upload's own
    /// limit otherwise.
    /// </summary>
    public static (string Reason, bool Deleted) Reason(Exception error)
    {
        // 25 * 1024 * 1024 / (1024 * 1024) = 25.
        var limit = (int)(MaxBytes / (1024 * 1024));
        if (error is MultipartBody.BuildException build)
            return build.Failure switch
            {
                MultipartBody.Failure.UnsafeName => ("The gateway couldn’t use this file’s name.", false),
                MultipartBody.Failure.TooLarge => (TooLarge(limit), false),
                _ => ("This file could not be read.", false),
            };
        // Only an "http" gateway error carries a status worth reading. Other errors go to the
        // general reason at the end.
        if (error is Taltedex.Core.Net.GatewayException gw && gw.Code is "http")
        {
            var detail = KanbanRest.Detail(gw.Body) ?? "";
            switch (gw.Status)
            {
                // A server detail is shown as given. With no detail, a 400 is read as a rejected
                // name.
                case 400: return (detail.Length > 0 ? detail : "The gateway couldn’t use this file’s name.", false);
                // The only outcome that marks the task deleted.
                case 404: return ("This task is no longer on the board.", true);
                case 413:
                    // For example, a detail of "Limit is 10 MB" gives "larger than 10 MB". With no
                    // match, or digits too long for an int, the local 25 is used.
                    var match = Megabytes().Match(detail);
                    return (TooLarge(match.Success && int.TryParse(match.Groups[1].Value, out var mb) ? mb : limit), false);
            }
        }
        // Any other status, and any other error, also ends here.
        return (KanbanRest.Reason(error), false);
    }

    /// <summary>
    /// Keys have no dot and ignore case, so "PHOTO.JPG" finds "jpg".
    /// </summary>
    static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        ["txt"] = "text/plain", ["md"] = "text/markdown", ["csv"] = "text/csv",
        ["html"] = "text/html", ["htm"] = "text/html", ["json"] = "application/json",
        ["pdf"] = "application/pdf", ["png"] = "image/png", ["jpg"] = "image/jpeg",
        ["jpeg"] = "image/jpeg", ["gif"] = "image/gif", ["heic"] = "image/heic", ["webp"] = "image/webp",
        ["mov"] = "video/quicktime", ["mp4"] = "video/mp4", ["m4a"] = "audio/mp4",
        ["mp3"] = "audio/mpeg", ["wav"] = "audio/wav", ["zip"] = "application/zip",
        ["xml"] = "application/xml", ["rtf"] = "text/rtf", ["svg"] = "image/svg+xml",
        ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
    };
}
