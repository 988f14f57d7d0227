using System.Text.RegularExpressions;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// Masks the secrets a connector's entry or its server may echo back (an API key, a bearer token,
/// a <c>TOKEN=…</c> setting, a signed query) before the text is shown on screen. <see cref="Phone"/>
/// is the mask for what a person reads; <see cref="SECRET_KEY"/> names a setting whose value is a
/// secret.
/// </summary>
public sealed class McpEntryMask
{
    /// <summary>A setting name that holds a secret: API_KEY, GITHUB_TOKEN, CLIENT_SECRET, DB_PASSWORD ….</summary>
    public static readonly Regex SECRET_KEY = new(
        @"(?i)(?:^|_)(?:API_?KEY|KEY|TOKEN|SECRET|PASSWORD|PASSWD|PASS|CREDENTIALS?|AUTH|COOKIE|SESSION)(?:_|$)",
        RegexOptions.CultureInvariant);

    /// <summary>The mask for text shown to a person.</summary>
    public static McpEntryMask Phone { get; } = new();

    private const string Hidden = "••••••";

    private static readonly Regex Bearer = new(@"(?i)\b(bearer\s+)[A-Za-z0-9._\-~+/]+=*", RegexOptions.CultureInvariant);
    private static readonly Regex KeyPrefix = new(@"\b(?:sk|xai|pk|rk|ghp|gho|ghs|pat|glpat|xox[abpr])[-_][A-Za-z0-9_\-]{12,}\b", RegexOptions.CultureInvariant);
    private static readonly Regex QuerySecret = new(
        @"(?i)([?&](?:ticket|token|access_token|api_key|apikey|key|secret|auth|session|sig|signature)=)[^&\s""']+", RegexOptions.CultureInvariant);
    private static readonly Regex JsonSecret = new(
        @"(?i)(""[A-Za-z0-9_\-]*(?:token|api_?key|secret|password|authorization|cookie)[A-Za-z0-9_\-]*""\s*:\s*"")[^""]*("")", RegexOptions.CultureInvariant);
    private static readonly Regex Assignment = new(@"\b([A-Za-z_][A-Za-z0-9_]*)(\s*[=:]\s*)([^\s,;""']+)", RegexOptions.CultureInvariant);

    /// <summary><paramref name="text"/> with every secret it shows replaced by dots; null reads as empty.</summary>
    public string Text(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var s = Bearer.Replace(text, "$1" + Hidden);
        s = QuerySecret.Replace(s, "$1" + Hidden);
        s = JsonSecret.Replace(s, "$1" + Hidden + "$2");
        // NAME=value and NAME: value hide the value only when the name says it is a secret.
        s = Assignment.Replace(s, m => SECRET_KEY.IsMatch(m.Groups[1].Value) && m.Groups[3].Value != Hidden
            ? m.Groups[1].Value + m.Groups[2].Value + Hidden : m.Value);
        return KeyPrefix.Replace(s, Hidden);
    }
}
