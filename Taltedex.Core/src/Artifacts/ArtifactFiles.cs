using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.Artifacts;

/// <summary>A transcript page too large to load safely.</summary>
public sealed class ArtifactSafeLoadException : Exception
{
    public ArtifactSafeLoadException()
        : base("Session transcript page exceeds the Desktop safe-load limit; use the Web Dashboard export for this session.") { }
}

/// <summary>The gateway answered, but the body was not readable as the requested type.</summary>
public sealed class ArtifactReadException : Exception
{
    public ArtifactReadException(string message) : base(message) { }
}

/// <summary>How an artifact opens: as text (optionally markdown, with a
/// highlight language), an image, a link, an HTML page, a PDF, or something
/// else.</summary>
public sealed record ArtifactOpening(ArtifactOpeningKind Kind,
                                     bool Markdown = false,
                                     string? Language = null)
{
    public static readonly ArtifactOpening Link = new(ArtifactOpeningKind.Link);
    public static readonly ArtifactOpening Image = new(ArtifactOpeningKind.Image);
    public static readonly ArtifactOpening Html = new(ArtifactOpeningKind.Html);
    public static readonly ArtifactOpening Pdf = new(ArtifactOpeningKind.Pdf);
    public static readonly ArtifactOpening Other = new(ArtifactOpeningKind.Other);
}

/// <summary>Decides how an artifact is read and shown, as the pure rules behind
/// the Artifacts section: how a file value opens, when bytes open as text, which
/// gateway request fetches a file, what an outcome should say, the error
/// vocabulary, how a preview file lands on disk, and whether a failure is worth
/// one replay.</summary>
public static class ArtifactFiles
{
    /// <summary>The largest text preview (2 MB).</summary>
    public const int TextLimit = 2097152;

    /// <summary>The largest file size, 32 MB.</summary>
    public const int FileLimit = 32 * 1024 * 1024;

    /// <summary>The refusal when bytes arrive past the readable text size.</summary>
    public static string TooLargeText => "This file is too large to open on this PC.";

    /// <summary>The file-name extensions read as plain text.</summary>
    public static readonly HashSet<string> TextExtensions =
    [
        "md", "markdown", "mdx", "txt", "text", "log", "json", "jsonl", "yaml", "yml", "toml",
        "ini", "cfg", "conf", "xml", "py", "js", "mjs", "cjs", "ts", "tsx", "jsx", "sh", "zsh",
        "bash", "swift", "rb", "go", "rs", "java", "kt", "c", "h", "cc", "cpp", "hpp", "css",
        "scss", "sql",
    ];

    /// <summary>The file-name extensions read as markdown.</summary>
    public static readonly HashSet<string> MarkdownExtensions = ["md", "markdown", "mdx"];

    /// <summary>A file value's lowercased extension, after any query, or "".</summary>
    public static string FileExtension(string value)
    {
        // The label is cut at the first '?' before the last dot is searched, so "report.MD?v=2"
        // gives "md". A name whose only dot is its first character, such as ".env", has no
        // extension and gives "".
        var label = ArtifactCollector.Label(value, ArtifactKind.File);
        var cut = label.IndexOf('?');
        if (cut >= 0) label = label[..cut];
        var dot = label.LastIndexOf('.');
        return dot > 0 ? label[(dot + 1)..].ToLowerInvariant() : "";
    }

    /// <summary>How an artifact opens, decided by its kind and extension alone.</summary>
    public static ArtifactOpening Opening(ArtifactRecord record)
    {
        // The record's kind wins over its extension, so an Image record named "notes.txt" still
        // opens as an image.
        if (record.Kind == ArtifactKind.Link) return ArtifactOpening.Link;
        if (record.Kind == ArtifactKind.Image) return ArtifactOpening.Image;
        var ext = FileExtension(record.Value);
        if (ext is "html" or "htm") return ArtifactOpening.Html;
        if (TextExtensions.Contains(ext))
            return new ArtifactOpening(ArtifactOpeningKind.Text, MarkdownExtensions.Contains(ext), Language(ext));
        return ext == "pdf" ? ArtifactOpening.Pdf : ArtifactOpening.Other;
    }

    /// <summary>Whether an opening is text and the bytes are within the text
    /// limit.</summary>
    public static bool OpensAsText(ArtifactOpening opening, long bytes) =>
        opening.Kind == ArtifactOpeningKind.Text && bytes <= TextLimit;

    /// <summary>The highlight language for an extension, null for plain prose,
    /// and variants the highlighter files elsewhere folded onto their own
    /// grammar.</summary>
    public static string? Language(string ext) => ext switch
    {
        "md" or "markdown" or "mdx" or "txt" or "log" or "text" => null,
        "yml" => "yaml",
        "mjs" or "cjs" => "js",
        "zsh" or "bash" => "sh",
        "cc" or "cpp" or "hpp" or "h" => "cpp",
        "jsonl" => "json",
        _ => ext,
    };

    /// <summary>Whether a file value is a plain URL rather than a path on the
    /// gateway's machine.</summary>
    public static bool IsHosted(ArtifactRecord record)
    {
        var value = record.Value.ToLowerInvariant();
        return value.StartsWith("http://", StringComparison.Ordinal) || value.StartsWith("https://", StringComparison.Ordinal);
    }

    /// <summary>Whether a file value names a path on the gateway's machine
    /// rather than a URL or inline data.</summary>
    public static bool IsGatewayFile(ArtifactRecord record) =>
        !IsHosted(record) && !record.Value.StartsWith("data:", StringComparison.Ordinal);

    /// <summary>The shared-export file endpoint's query: the path, the session,
    /// and the profile scope when there is one.</summary>
    public static List<KeyValuePair<string, string>> Query(ArtifactRecord record)
    {
        var query = new List<KeyValuePair<string, string>>
        {
            new("path", record.Value),
            new("session_id", record.SessionId),
        };
        // A null or empty profile is left out of the query rather than sent blank.
        if (!string.IsNullOrEmpty(record.Profile))
            query.Add(new("profile", record.Profile));
        return query;
    }

    /// <summary>The bytes a <c>data:</c> url encodes, percent-decoded when the
    /// payload is not base64.</summary>
    public static byte[] DecodeDataUrl(string value)
    {
        // The split is at the first comma: everything before it is the header, everything after it
        // is the payload.
        var comma = value.IndexOf(',');
        if (comma < 0) throw new ArtifactReadException("This image could not be read.");
        var header = value[..comma];
        var payload = value[(comma + 1)..];
        if (!header.EndsWith(";base64", StringComparison.Ordinal))
            return Encoding.UTF8.GetBytes(ArtifactCollector.PercentDecode(payload) ?? payload);
        try
        {
            // Characters outside the base64 alphabet, such as line breaks, are stripped before
            // decoding. A payload that still fails to decode gives the image read error.
            return Convert.FromBase64String(Regex.Replace(payload, @"[^A-Za-z0-9+/=]", ""));
        }
        catch (FormatException)
        {
            throw new ArtifactReadException("This image could not be read.");
        }
    }

    /// <summary>The page's bytes with a mobile-width viewport declaration
    /// added, or null when the page opens without one or is not text HTML: a
    /// page already declaring a viewport is the author's own decision about
    /// how it scales, and the preview leaves it untouched - only pages showing
    /// the fixed desktop width get help.</summary>
    public static byte[]? PreviewHtml(byte[] data)
    {
        string text;
        try
        {
            // This decoder throws on invalid bytes, so any malformed UTF-8 makes the page count as
            // not text HTML.
            text = new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        // Any meta tag naming viewport, quoted or not and in any case, leaves the page unchanged.
        if (Regex.IsMatch(text, @"<meta[^>]*name\s*=\s*[""']?viewport", RegexOptions.IgnoreCase))
            return null;
        // The \s after "head" keeps a <header> tag from matching. The tag goes after <head>, then
        // inside a new head after <html>, and only then at the very start.
        var head = Regex.Match(text, @"<head(\s[^>]*)?>", RegexOptions.IgnoreCase);
        var inserted = head.Success
            ? text.Insert(head.Index + head.Length,
                  "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
            : Regex.Match(text, @"<html(\s[^>]*)?>", RegexOptions.IgnoreCase) is { Success: true } html
                ? text.Insert(html.Index + html.Length,
                      "<head><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"></head>")
                : "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" + text;
        return Encoding.UTF8.GetBytes(inserted);
    }

    /// <summary>A preview file's path under the cache root: a short hash of the
    /// profile, session and value keeps identical names apart.</summary>
    public static string PreviewPath(string root, ArtifactRecord record)
    {
        // Only the first 10 hash bytes are kept, giving a 20-character folder name. A null profile
        // hashes the same as an empty one.
        var digest = Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{record.Profile ?? ""}|{record.SessionId}|{record.Value}"))[..10]);
        var name = record.Label.Length == 0 ? "file" : record.Label;
        // The reserved characters are replaced on every platform, not just the local one, so a
        // label with slashes stays a single path segment.
        foreach (var c in Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|"))
            name = name.Replace(c, '_');
        return Path.Combine(root, digest, name);
    }

    /// <summary>The copy beside a preview path, named with a "preview-"
    /// prefix.</summary>
    public static string PreviewCopyPath(string path) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "", "preview-" + Path.GetFileName(path));

    /// <summary>The HTTP status inside a failure, when the gateway answered
    /// with one.</summary>
    public static int? Status(Exception error) =>
        error is GatewayException { Code: "http" } gateway ? gateway.Status : null;

    /// <summary>The gateway error string inside an answer body: a
    /// <c>detail</c> field, or the bare <c>error</c> the session gateway uses.
    /// A body that is neither a JSON object nor a short line of text explains
    /// nothing.</summary>
    public static string? Detail(string body)
    {
        var root = J.Parse(body ?? "");
        if (root is null)
        {
            // A null body counts as empty. A line starting with '<' (an HTML error page) or longer
            // than 300 characters explains nothing.
            var line = body?.Trim() ?? "";
            return line.Length > 0 && line[0] != '<' && line.Length <= 300 ? line : null;
        }
        // Once a detail field exists, the error field is never consulted, even when the detail is
        // empty.
        if (J.Get(root, "detail") is { } detail)
        {
            var text = ArtifactSessionRow.Str(detail);
            if (text is { Length: > 0 }) return text;
            // The detail can also be an object holding a message.
            var message = J.Str(detail, "message");
            return message is { Length: > 0 } ? message : null;
        }
        return J.Str(root, "error") is { Length: > 0 } error ? error : null;
    }

    /// <summary>Whether a failure says the artifact is no longer on the gateway.</summary>
    public static bool IsMissing(Exception error) =>
        Status(error) is 404;

    /// <summary>Whether a failure is one replaying has a chance of fixing: the
    /// request timed out, the gateway dropped off the network, the server
    /// stumbled, or the app asked too often. Anything else - the artifact is
    /// gone, the file is binary, the path is refused - would fail the same
    /// way a second time.</summary>
    public static bool IsTransient(Exception error)
    {
        // This also covers TaskCanceledException, which HttpClient raises when a request times
        // out.
        if (error is OperationCanceledException) return true;
        if (error is GatewayException gateway)
        {
            if (gateway.Code is "timeout" or "offline" or "rate-limited") return true;
            // The and pattern binds tighter than or: any 500 to 599, or 429.
            if (gateway.Code == "http") return gateway.Status is >= 500 and <= 599 or 429;
        }
        // Other exceptions are replayed only when they are connection-level HttpRequestExceptions.
        return error is HttpRequestException;
    }

    private static string TookTooLong =>
        "The computer running Taltedex took too long to answer. Try again in a moment.";

    /// <summary>The headline every artifact shell uses when the Taltedex
    /// computer cannot be reached at all.</summary>
    public static string CantReach =>
        "Can’t reach the computer running Taltedex. Check that it’s on, and that Tailscale is on here too if you use it.";

    /// <summary>The words a failed artifact shows instead of a status code.
    /// <paramref name="image"/> adapts the too-large wording to the kind.</summary>
    public static string FailureText(Exception error, bool image)
    {
        // This is checked first and shows the fixed Open prompt, not the stored Reason.
        if (error is RemoteImageRefusedException refused) return refused.Message;
        if (error is GatewayException gateway)
        {
            switch (gateway.Code)
            {
                case "too-large":
                    return image ? "This image is too large to preview." : TooLargeText;
                case "timeout":
                    return TookTooLong;
                case "offline":
                    return CantReach;
                case "http":
                    // Only "http" falls through to the status mapping below. Any other unknown
                    // code shows the gateway's own message.
                    break;
                default:
                    return gateway.Message;
            }
            var detail = Detail(gateway.Body) ?? "";
            return gateway.Status switch
            {
                404 => "This file is no longer on the computer running Taltedex. It may have been moved or deleted.",
                403 => "The computer running Taltedex does not allow reading this file.",
                413 => image ? "This image is too large to preview." : TooLargeText,
                400 => detail.Contains("working directory is unavailable",
                           StringComparison.OrdinalIgnoreCase)
                           ? "From an older session whose folder is unknown."
                           : "The gateway can't open this file path.",
                502 or 503 or 504 or 524 => TookTooLong,
                _ => detail.Length == 0 ? "This file could not be read." : detail,
            };
        }
        // Network-level types are matched only after gateway failures, which carry more precise
        // codes.
        if (error is TimeoutException or TaskCanceledException)
            return TookTooLong;
        if (error is HttpRequestException)
            return CantReach;
        return error.Message;
    }

    /// <summary>One line about why a gateway action failed, without naming
    /// sessions or machines: the gateway's message inside an HTTP failure,
    /// timeout/reach phrases for network failures, plain "Cancelled." for
    /// explicit cancellation.</summary>
    public static string Reason(Exception error)
    {
        if (error is GatewayException { Code: "http" } gateway)
        {
            var detail = Detail(gateway.Body);
            // A 404 or 405 with no detail, or only the stock "Not Found" or "Method Not Allowed"
            // text, means the endpoint itself is absent. A 404 with any other detail shows that
            // detail instead.
            var missing = gateway.Status is 404 or 405 &&
                          (detail == null || detail.Trim().ToLowerInvariant() is "not found" or "method not allowed");
            if (missing) return "Not available on this Taltedex. Updating Taltedex may add it.";
            return detail ?? "The gateway couldn’t do that.";
        }
        // Unlike FailureText, a timeout here reads the same as being unreachable.
        if (error is GatewayException { Code: "timeout" or "offline" })
            return CantReach;
        if (error is OperationCanceledException)
            return "Cancelled.";
        return error.Message.Length == 0 ? "The gateway couldn’t do that." : error.Message;
    }
}

/// <summary>A remote image the gateway refused to read; the message points
/// the person to Open instead.</summary>
public sealed class RemoteImageRefusedException(string reason) :
    Exception("This image is on another site and couldn’t be shown here. Click Open to view it.")
{
    /// <summary>
    /// Kept apart from Message, which is always the fixed Open prompt.
    /// </summary>
    public string Reason { get; } = reason;
}

/// <summary>One track of artifact output: the column count and the fixed width
/// every image and card cell fills.</summary>
public readonly record struct ArtifactGridTrack(int Columns, double ItemWidth);

/// <summary>The two tracks an artifact section lays out.</summary>
public readonly record struct ArtifactGridLayout(ArtifactGridTrack Images, ArtifactGridTrack Cards)
{
    /// <summary>The horizontal padding the content row carries on each side.</summary>
    public const double Inset = 20;

    /// <summary>The gap between cells.</summary>
    public const double Gap = 12;

    /// <summary>Width the viewport measures beyond the list's own pane: the
    /// scrollbar and its gap, which the metrics never see.</summary>
    const double TrailingLane = 8;

    /// <summary>Fits both tracks to the measured widths: the viewport's from
    /// its measurement, the list's from its own pane plus the scrollbar lane.
    /// <paramref name="detailListWidth"/>, when given, narrows the pane to the
    /// detail list's own width and lays the cards out one per row.</summary>
    public static ArtifactGridLayout Fit(double listWidth, double viewportWidth,
                                         double? detailListWidth = null)
    {
        // NaN, infinite and negative measurements count as 0.
        static double Measured(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;
        var pane = Measured(listWidth);
        // A detail width can only narrow the pane, never widen it.
        if (detailListWidth is { } detailed) pane = Math.Min(pane, Measured(detailed));
        // Example: list 1000 and viewport 1200 give min(992, 1200) - 40 = 952.
        var width = Math.Max(0,
            Math.Min(pane - TrailingLane,
                     Measured(viewportWidth)) -
            Inset * 2);

        // Columns are floor((width + 12) / (least + 12)), never below the minimum. At 952: images
        // 964 / 162 = 5, cards 964 / 312 = 3.
        int Columns(double least, int minimum) =>
            Math.Max(minimum, (int)((width + Gap) / (least + Gap)));
        // At 952, five images give floor((952 - 48) / 5) = 180 each. Because images never drop
        // below 3 columns, cells can fall under 150, and down to 0 at width 0.
        ArtifactGridTrack Track(int columns) =>
            new(columns, Math.Max(0, Math.Floor((width - (columns - 1) * Gap) / columns)));
        return new ArtifactGridLayout(Track(Columns(150, 3)),
            Track(detailListWidth is not null ? 1 : Columns(300, 1)));
    }
}
