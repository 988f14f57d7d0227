/*
 * Turns a tile's pinned value (a local path, a file URL, a hosted URL or a data URL) into a
 * display name, an extension and an opening mode, then reads its content through the gateway's
 * file endpoints. Gateway failures become a GatewayException or a PagesMessageException, and
 * FailureText turns either into a sentence for the user. WithViewport patches HTML before display.
 * TileCronJob parses the gateway's scheduled-job JSON into records keyed by owner and id.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>
/// How file tiles find, classify, and open files: through GET /api/fs on the host computer.
/// </summary>
public static partial class TileFiles
{
    /// <summary>
    /// OpeningOf is the only method here that picks one of these values.
    /// </summary>
    public enum Opening { Link, Image, Text, Markdown, Html, Other }

    /// <summary>
    /// Lookups compare exactly, which works because Extension always returns lowercase. The
    /// markdown names are also listed here, but OpeningOf checks MarkdownExtensions first, so they
    /// resolve to Markdown.
    /// </summary>
    public static readonly HashSet<string> TextExtensions = new()
    {
        "md", "markdown", "mdx", "txt", "text", "log", "json", "jsonl", "yaml", "yml", "toml", "ini",
        "cfg", "conf", "xml", "py", "js", "mjs", "cjs", "ts", "tsx", "jsx", "sh", "zsh", "bash",
        "swift", "rb", "go", "rs", "java", "kt", "c", "h", "cc", "cpp", "hpp", "css", "scss", "sql",
    };

    public static readonly HashSet<string> MarkdownExtensions = new() { "md", "markdown", "mdx" };

    /// <summary>
    /// 2 MiB, that is 2,097,152.
    /// </summary>
    public const int TextLimit = 2 * 1024 * 1024;

    /// <summary>
    /// Returns the last non-empty path segment. For a hosted URL the segment is percent-unescaped.
    /// If it looks like a file name (see FileNameRx) it wins; otherwise a Link shows its host and
    /// any other kind falls back to the segment or the whole value. For example, a local path
    /// ending in "\docs\notes.txt" gives "notes.txt".
    /// </summary>
    public static string Label(string value, TileKind kind)
    {
        if (value.StartsWith("data:")) return "Image";
        if (value.StartsWith("http://") || value.StartsWith("https://"))
        {
            // An http value that fails to parse is shown unchanged.
            if (!Uri.TryCreate(value, UriKind.Absolute, out var hosted)) return value;
            var name = Uri.UnescapeDataString(hosted.AbsolutePath)
                .Split('/').LastOrDefault(s => s.Length > 0) ?? "";
            if (FileNameRx().IsMatch(name)) return name;
            return kind == TileKind.Link ? hosted.Host : (name.Length > 0 ? name : value);
        }
        var text = value;
        if (text.StartsWith("file://") && Uri.TryCreate(text, UriKind.Absolute, out var local))
            text = Uri.UnescapeDataString(local.AbsolutePath);
        // Splits on both separators so Windows and POSIX paths both work. A value made only of
        // slashes has no segment and is returned as it stands.
        return text.Split(new[] { '/', '\\' }).LastOrDefault(s => s.Length > 0) ?? value;
    }

    /// <summary>
    /// Takes the text after the last dot of the label, lowercased: "Report.MD" gives "md". A name
    /// whose only dot is first, such as ".bashrc", gives "" because dot must be above 0.
    /// </summary>
    public static string Extension(string value)
    {
        var name = Label(value, TileKind.File);
        // A hosted label never contains '?', since AbsolutePath drops the query, but a local value
        // can carry one.
        var cut = name.IndexOf('?');
        if (cut >= 0) name = name[..cut];
        var dot = name.LastIndexOf('.');
        return dot > 0 ? name[(dot + 1)..].ToLowerInvariant() : "";
    }

    /// <summary>
    /// The pin's kind settles Link and Image; anything else goes by extension. HTML is tested first
    /// and markdown before plain text, so an unknown or empty extension ends as Other.
    /// </summary>
    public static Opening OpeningOf(TilePin pin)
    {
        if (pin.Kind == TileKind.Link) return Opening.Link;
        if (pin.Kind == TileKind.Image) return Opening.Image;
        var ext = Extension(pin.Value);
        if (ext == "html" || ext == "htm") return Opening.Html;
        if (MarkdownExtensions.Contains(ext)) return Opening.Markdown;
        if (TextExtensions.Contains(ext)) return Opening.Text;
        return Opening.Other;
    }

    public static bool IsHosted(TilePin pin) =>
        pin.Value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        pin.Value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public static bool IsGatewayFile(TilePin pin) => !IsHosted(pin) && !pin.Value.StartsWith("data:");

    /// <summary>
    /// The path is always sent, while session_id and profile are added only when non-empty, so the
    /// gateway never sees empty parameters.
    /// </summary>
    public static List<KeyValuePair<string, string>> Query(TilePin pin)
    {
        var result = new List<KeyValuePair<string, string>> { new("path", pin.Value) };
        if (pin.SessionId.Length > 0) result.Add(new("session_id", pin.SessionId));
        if (pin.Profile.Length > 0) result.Add(new("profile", pin.Profile));
        return result;
    }

    /// <summary>
    /// The file as text, read through GET /api/fs/download.
    /// </summary>
    public static async Task<string> TextAsync(GatewaySession session, TilePin pin, CancellationToken ct = default)
    {
        var answer = await session.SendAsync(HttpMethod.Get, "/api/fs/download", Query(pin),
            null, TimeSpan.FromSeconds(120), true, ct);
        // Any non-OK status becomes a GatewayException carrying the status and body, which
        // IsMissing and FailureText later inspect.
        if (!answer.Ok) throw GatewayError(answer);
        return answer.Body;
    }

    /// <summary>
    /// The file bytes, read through GET /api/fs/read-data-url.
    /// </summary>
    public static async Task<byte[]> BytesAsync(GatewaySession session, TilePin pin, CancellationToken ct = default)
    {
        var json = await session.GetJsonAsync("/api/fs/read-data-url", Query(pin),
            TimeSpan.FromSeconds(120), ct);
        // Accepts either spelling of the field. If both are absent, it throws a message that
        // FailureText passes through as it is.
        return DecodeDataUrl(J.Str(json, "dataUrl") ?? J.Str(json, "data_url")
            ?? throw new PagesMessageException("This file could not be read."));
    }

    // An image picked from the phone already carries its bytes as a data URL; it is not
    // re-downloaded through the gateway.
    public static async Task<byte[]> ImageAsync(GatewaySession session, TilePin pin, CancellationToken ct = default)
    {
        // Data URLs are decoded in place without a gateway call. Hosted URLs are not special-cased
        // and go to the gateway like paths.
        if (pin.Value.StartsWith("data:")) return DecodeDataUrl(pin.Value);
        var json = await session.GetJsonAsync("/api/fs/read-data-url", Query(pin),
            TimeSpan.FromSeconds(60), ct);
        return DecodeDataUrl(J.Str(json, "dataUrl") ?? J.Str(json, "data_url")
            ?? throw new PagesMessageException("This image could not be read."));
    }

    /// <summary>
    /// The bytes carried by a data URL: base64 payloads are decoded, others are percent-unescaped
    /// and taken as UTF-8.
    /// </summary>
    public static byte[] DecodeDataUrl(string value)
    {
        // Splits on the first comma: the header is, for example, "data:image/png;base64". Anything
        // after it, including more commas, belongs to the payload.
        var comma = value.IndexOf(',');
        if (comma < 0) throw new PagesMessageException("This image could not be read.");
        var header = value[..comma];
        var body = value[(comma + 1)..];
        // A non-base64 payload such as "a%20b" becomes the UTF-8 bytes of "a b".
        if (!header.EndsWith(";base64")) return Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body));
        try
        {
            // Strips every character outside the base64 alphabet, such as line breaks or spaces,
            // before decoding. Invalid base64 that remains still raises FormatException.
            return Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", ""));
        }
        catch (FormatException)
        {
            throw new PagesMessageException("This image could not be read.");
        }
    }

    /// <summary>
    /// The body kept on the exception is cut to its first 65,536 characters.
    /// </summary>
    private static GatewayException GatewayError(HttpAnswer answer) => new(
        "http", $"The gateway answered {answer.Status}.", answer.Status,
        answer.Body.Length > 65536 ? answer.Body[..65536] : answer.Body);

    /// <summary>
    /// A document from the host computer (html tiles, and hosted markdown) needs a mobile
    /// viewport: without one the browser lays a desktop page out at desktop width and scales it
    /// down until no single phone screen fits it. Returns null when the document already has
    /// one, so the caller loads the text untouched.
    /// </summary>
    public static string WithViewport(string html)
    {
        // A document that already declares a viewport is left alone.
        if (ViewportRx().IsMatch(html)) return null;
        // The tag is inserted right after the opening head tag, so it comes before anything else
        // in the head. HeadRx needs whitespace or '>' after "head", so "<header>" is not mistaken
        // for it.
        var head = HeadRx().Match(html);
        if (head.Success)
            return html.Insert(head.Index + head.Length,
                "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        // With no head, a head holding the tag is inserted after the html tag. With neither, the
        // tag is simply prepended.
        var root = HtmlRx().Match(html);
        if (root.Success)
            return html.Insert(root.Index + root.Length,
                "<head><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"></head>");
        return "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" + html;
    }

    // The gateway answers 400 or 404 for a file it can't find or open.
    public static bool IsMissing(Exception e) =>
        e is GatewayException gw && gw.Code == "http" && gw.Status is 400 or 404;

    /// <summary>
    /// A short plain-language account of a failed file read.
    /// </summary>
    public static string FailureText(Exception e, bool image)
    {
        // Paths are checked in order: a PagesMessageException message is returned unchanged, then
        // a gateway timeout or HTTP status is mapped, and everything else, including other gateway
        // codes, goes to InsightsWire.Reason.
        string unit = "PC", xThis = $"This file is too large to open on this {unit}.";
        var stale = "This file is no longer on the computer running Taltedex. It may have been moved or deleted.";
        var unavailable = "The computer running Taltedex took too long to answer. Try again in a moment.";
        if (e is PagesMessageException msg) return msg.Message;
        if (e is GatewayException gw) switch (gw.Code)
        {
            case "timeout": return unavailable;
            case "http":
                // The gateway's detail text is read from the body and, for an unlisted status,
                // shown as is when present.
                var detail = InsightsWire.Detail(gw.Body) ?? "";
                return gw.Status switch
                {
                    404 => stale,
                    403 => $"The computer running Taltedex does not allow reading this file.",
                    413 => image ? "This image is too large to preview." : xThis,
                    400 when detail.Contains("working directory is unavailable", StringComparison.OrdinalIgnoreCase)
                                => "From an older session whose folder is unknown.",
                    400 => "The gateway can't open this file path.",
                    502 or 503 or 504 or 524 => unavailable,
                    _ => detail.Length == 0 ? "This file could not be read." : detail,
                };
        }
        return InsightsWire.Reason(e);
    }

    /// <summary>
    /// One segment with a dot and an extension of 1 to 8 characters that starts with a letter.
    /// "report.pdf" matches; "v1.2" does not.
    /// </summary>
    [GeneratedRegex(@"^[^\\/]+\.[A-Za-z][A-Za-z0-9]{0,7}$")]
    private static partial Regex FileNameRx();
    /// <summary>
    /// Matches a meta tag whose name is viewport, quoted or not, in any case.
    /// </summary>
    [GeneratedRegex(@"<meta[^>]*name\s*=\s*[""']?viewport", RegexOptions.IgnoreCase)]
    private static partial Regex ViewportRx();
    [GeneratedRegex(@"<head(\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex HeadRx();
    [GeneratedRegex(@"<html(\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlRx();
}

#region cron
/// <summary>
/// A scheduled agent task as the gateway describes it.
/// </summary>
public sealed record TileCronJob
{
    public required string Id { get; init; }
    public string Name { get; init; }
    public string Prompt { get; init; }
    public string Script { get; init; }
    public bool NoAgent { get; init; }
    public string ScheduleExpr { get; init; }
    public double? ScheduleMinutes { get; init; }
    public string ScheduleDisplay { get; init; }
    public bool? Enabled { get; init; }
    public string State { get; init; }
    public string NextRunAt { get; init; }
    public string LastRunAt { get; init; }
    public string LastStatus { get; init; }
    public string LastError { get; init; }
    public string Model { get; init; }
    public string Provider { get; init; }
    public string Profile { get; init; }
    public string ProfileName { get; init; }
    public string LatestRunStatus { get; init; }
    public string LatestRunClaimedAt { get; init; }

    public string BotWorking { get; init; }

    /// <summary>Jobs are unique per profile: the same id under two profiles is two jobs.</summary>
    public string Owner => string.IsNullOrEmpty(Profile)
        ? (string.IsNullOrEmpty(ProfileName) ? "default" : ProfileName)
        : Profile;

    /// <summary>
    /// For example, id "abc" with no profile fields gives "default|abc".
    /// </summary>
    public string Key => $"{Owner}|{Id}";

    /// <summary>
    /// Returns null when the id is missing or empty, so List can drop such entries.
    /// </summary>
    public static TileCronJob? FromJson(JsonNode j)
    {
        var id = J.Str(j, "id");
        if (string.IsNullOrEmpty(id)) return null;
        var schedule = J.Get(j, "schedule");
        return new TileCronJob
        {
            Id = id,
            Name = J.Str(j, "name"),
            Prompt = J.Str(j, "prompt"),
            Script = J.Str(j, "script"),
            NoAgent = J.Bool(j, "no_agent") ?? false,
            ScheduleExpr = schedule is JsonObject ? J.Str(schedule, "expr") : null,
            ScheduleMinutes = schedule is JsonObject ? J.Num(schedule, "minutes") : null,
            ScheduleDisplay = J.Str(j, "schedule_display")
                ?? (schedule is JsonObject ? J.Str(schedule, "display") : J.AsString(schedule)),
            Enabled = J.Bool(j, "enabled"),
            State = J.Str(j, "state"),
            NextRunAt = J.Str(j, "next_run_at"),
            LastRunAt = J.Str(j, "last_run_at"),
            LastStatus = J.Str(j, "last_status"),
            LastError = J.Str(j, "last_error"),
            Model = J.Str(j, "model"),
            Provider = J.Str(j, "provider"),
            Profile = J.Str(j, "profile"),
            ProfileName = J.Str(j, "profile_name"),
            LatestRunStatus = J.Str(J.Obj(j, "latest_execution"), "status"),
            LatestRunClaimedAt = J.Str(J.Obj(j, "latest_execution"), "claimed_at"),
        };
    }

    /// <summary>Accepts "{jobs: [...]}" or a bare array.</summary>
    public static List<TileCronJob> List(JsonNode json) =>
        ((json as JsonArray) ?? J.Arr(json, "jobs") ?? new JsonArray())
        .Select(FromJson).OfType<TileCronJob>().ToList();
}
#endregion cron
