using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

/// <summary>
/// Redaction + formatting for the voice diagnostics a user attaches to a bug
/// report. Recorded lines can contain URLs, tokens, signed URLs, cookies and
/// e-mail addresses, so <see cref="Scrub"/> runs over every line before the
/// report leaves the device.
/// </summary>
public static class VoiceReport
{
    /// <summary>The first line of a rendered voice log.</summary>
    public const string Header = "Voice log";

    /// <summary>
    /// Group 1 keeps the "Bearer " prefix, and trailing '=' padding is consumed with the token.
    /// </summary>
    private static readonly Regex BearerRe = new(
        @"(?i)\b(bearer\s+)[A-Za-z0-9._\-~+/]+=*", RegexOptions.CultureInvariant);
    // `?ticket=`/`&token=`, not bare `token=` (false positive on innocent text).
    private static readonly Regex QuerySecretRe = new(
        @"(?i)([?&](?:ticket|token|access_token|api_key|key|secret|auth|session)=)[^&\s""']+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Only string values are redacted. The key and both quotes stay, so the JSON shape survives.
    /// </summary>
    private static readonly Regex JsonSecretRe = new(
        @"(?i)(""(?:token|access_token|refresh_token|api_key|secret|authorization|cookie|ticket|client_secret)""\s*:\s*"")[^""]*("")", RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole key, prefix included, is replaced. At least 12 characters must follow the dash, so
    /// short words like "pk-1" are left alone.
    /// </summary>
    private static readonly Regex KeyPrefixRe = new(
        @"\b(?:sk|xai|pk|rk|ghp|gho|pat)-[A-Za-z0-9_\-]{12,}\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// \s in the payload class lets line-wrapped base64 be swallowed in one match. The MIME type is
    /// dropped too.
    /// </summary>
    private static readonly Regex DataUrlRe = new(
        @"data:[a-zA-Z0-9/+.\-]+;base64,[A-Za-z0-9+/=\s]{24,}", RegexOptions.CultureInvariant);
    private static readonly Regex EmailRe = new(
        @"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Everything after "cookie:" up to the line break is masked, including any unrelated text on
    /// that line.
    /// </summary>
    private static readonly Regex CookieHeaderRe = new(
        @"(?i)(cookie\s*:\s*)[^\r\n]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Scrub one recorded line: bearer tokens, token query params, JSON token
    /// fields, API-key prefixes, base64 data URLs, trailing cookie headers and
    /// email addresses. Run this over every line before the report leaves the
    /// device.
    /// </summary>
    public static string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var s = text;
        s = BearerRe.Replace(s, "$1[redacted]");
        s = QuerySecretRe.Replace(s, "$1[redacted]");
        s = JsonSecretRe.Replace(s, "$1[redacted]$2");
        s = KeyPrefixRe.Replace(s, "[redacted-key]");
        s = DataUrlRe.Replace(s, "data:[redacted]");
        s = CookieHeaderRe.Replace(s, "$1[redacted]");
        s = EmailRe.Replace(s, "[redacted-email]");
        // Flattening keeps each recorded event on exactly one rendered line.
        return s.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>Format one recorded event as a UTC wall-clock timestamp plus a scrubbed line.</summary>
    public static string Line(double atSeconds, string line)
    {
        // Truncates to milliseconds and shows time of day only, with no date. For example, 1.2345
        // s becomes "00:00:01.234".
        var stamp = DateTimeOffset.FromUnixTimeMilliseconds((long)(atSeconds * 1000)).ToUniversalTime();
        return stamp.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + Scrub(line);
    }

    /// <summary>Render a recorded log as the text block callers attach; empty string when there are no events.</summary>
    public static string Text(IReadOnlyList<VoiceEvent> events)
    {
        if (events.Count == 0) return "";
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        foreach (var e in events) sb.AppendLine(Line(e.At, e.Line));
        // Removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>True when <paramref name="text"/> contains the voice-log header.</summary>
    public static bool Holds(string? text) =>
        !string.IsNullOrEmpty(text) && text.Contains(Header, StringComparison.Ordinal);

    /// <summary>UTF-8 byte size of the report text.</summary>
    public static int Size(string? text) =>
        string.IsNullOrEmpty(text) ? 0 : Encoding.UTF8.GetByteCount(text);
}
