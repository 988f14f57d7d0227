/*
 * Turns a backend fallback line into a ModelFallback record. Parse tries the "Model fallback:"
 * shape first, splitting at "; using " into a lead (primary, origin, parenthesised reason) and a
 * tail (fallback, optional provider, retry hint), and otherwise tries the "Provider fallback:"
 * regex. The Reason captured there drives every derived property: Category sorts it by keyword
 * lists, IsActionable builds on Category and ExtractedCommands, and HttpStatus and
 * MentionedEnvVars scan it again. Restores and RestoredModel handle the separate restored notice
 * without building a record.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Chat;

/// <summary>
/// Parsed "the model fell back" notice (model primary→fallback for a response,
/// or a provider-level fallback) plus its failure classification.
/// </summary>
public sealed record ModelFallback(
    string Primary,
    string Fallback,
    string? Reason = null,
    string? PrimaryProvider = null,
    string? FallbackProvider = null,
    string RawText = "",
    int? RetryAfterSeconds = null,
    bool IsProviderShape = false)
{
    /// <summary>
    /// Applied only to the slice before "; using ": group 1 is the primary model and group 2 its
    /// origin, and whatever follows the match is handed to ExtractReason.
    /// </summary>
    private static readonly Regex ModelLead = new(
        @"Model fallback:\s*(\S+)\s+via\s+(\S+)(?:\s+|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Anchored at the start of the tail; the lazy provider group stops at a period followed by
    /// whitespace or the end, so "sonnet via api. Primary retry..." yields "sonnet" and "api".
    /// </summary>
    private static readonly Regex UsingTail = new(
        @"^(\S+)(?:\s+via\s+(\S+?))?(?:\.(?:\s|$)|\s*$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Accepts "~60s" or "60 s"; the tilde is optional and only the digits are captured.
    /// </summary>
    private static readonly Regex RetryIn = new(
        @"Primary retry eligible in\s*~?(\d+)\s*s\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 2 is greedy across any characters, so a reason holding its own parentheses runs to the
    /// last ")" before the semicolon; group 3 is the replacement provider.
    /// </summary>
    private static readonly Regex ProviderRx = new(
        @"Provider fallback:\s*(\S+)\s+(?:unavailable|could not respond|failed)(?:\s+\(([\s\S]*)\))?;\s*using\s+(\S+?)(?:\s+for this response|\.(?:\s|$)|\s|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HttpCodeRx = new(
        @"\bHTTP\s+(\d{3})\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches upper-case tokens of five or more characters; callers add their own underscore test
    /// so plain words such as "ERROR" are not counted.
    /// </summary>
    private static readonly Regex EnvVarRx = new(@"\b[A-Z][A-Z0-9_]{4,}\b", RegexOptions.Compiled);

    /// <summary>
    /// Null when the text doesn't look like either fallback shape.
    /// </summary>
    public static ModelFallback? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var raw = text;

        // 1) Canonical line: "Model fallback: primary via origin; using fallback."
        var primaryShape = raw.IndexOf("Model fallback:", StringComparison.OrdinalIgnoreCase);
        if (primaryShape >= 0)
        {
            // The search for "; using " starts after the marker, so an occurrence earlier in the
            // text can't become the split point.
            var usingIdx = raw.IndexOf("; using ", primaryShape + "Model fallback:".Length, StringComparison.OrdinalIgnoreCase);
            if (usingIdx >= 0)
            {
                // For "Model fallback: opus via config (rate limited); using sonnet via api.
                // Primary retry eligible in ~60s" the lead ends at ")" and the tail starts at
                // "sonnet", giving reason "rate limited", fallback provider "api" and retry 60.
                var lead = raw[primaryShape..usingIdx];
                var tail = raw[(usingIdx + "; using ".Length)..].Trim();
                var leadMatch = ModelLead.Match(lead);
                var tailMatch = UsingTail.Match(tail);
                if (leadMatch.Success && tailMatch.Success && leadMatch.Groups[1].Value.Length > 0 && tailMatch.Groups[1].Value.Length > 0)
                {
                    var primary = leadMatch.Groups[1].Value;
                    var primaryProvider = leadMatch.Groups[2].Value.Length > 0 ? leadMatch.Groups[2].Value : null;
                    // Strips punctuation that \S+ swallowed, so "sonnet," becomes "sonnet".
                    var fallback = tailMatch.Groups[1].Value.Trim('.', ',', ';');
                    var fallbackProvider = tailMatch.Groups[2].Success
                        ? tailMatch.Groups[2].Value.Trim('.', ',', ';') : "";
                    var fallbackProviderFinal = fallbackProvider.Length > 0 ? fallbackProvider : null;
                    var reason = ExtractReason(lead[(leadMatch.Index + leadMatch.Length)..].Trim());
                    // The retry hint is looked for only in the tail; a value that fails to parse
                    // or overflows int leaves it null.
                    int? retry = RetryIn.Match(tail) is var rm && rm.Success && int.TryParse(rm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : null;
                    return new ModelFallback(primary, fallback, reason, primaryProvider, fallbackProviderFinal,
                        RawText: raw.Trim(), RetryAfterSeconds: retry);
                }
                // raw has "Model fallback:" but doesn't match the canonical tail — keep
                // looking; the provider shape may still match.
            }
        }

        // 2) Provider-level shape (provider fell back to another provider).
        var m = ProviderRx.Match(text);
        // Both provider ids must be non-empty; the reason is optional, and an empty parenthesis
        // counts as no reason.
        if (m.Success && m.Groups[1].Value.Length > 0 && m.Groups[3].Value.Length > 0)
        {
            var reason = m.Groups[2].Success ? m.Groups[2].Value.Trim() : "";
            // Unlike the model shape, the whole text is scanned for the retry hint.
            int? retry = RetryIn.Match(text) is var rm && rm.Success && int.TryParse(rm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : null;
            return new ModelFallback(
                Primary: m.Groups[1].Value,
                Fallback: m.Groups[3].Value.Trim('.', ',', ';'),
                Reason: reason.Length > 0 ? reason : null,
                PrimaryProvider: null, FallbackProvider: null,
                RawText: raw.Trim(), RetryAfterSeconds: retry,
                IsProviderShape: true);
        }
        return null;
    }

    private static string? ExtractReason(string statusAndReason)
    {
        // Takes everything after the first "(" and drops one trailing ")", so "(HTTP 429 (retry))"
        // becomes "HTTP 429 (retry)"; with no "(" there is no reason.
        var open = statusAndReason.IndexOf('(');
        if (open < 0) return null;
        var reason = statusAndReason[(open + 1)..].Trim();
        if (reason.EndsWith(')')) reason = reason[..^1].Trim();
        return reason.Length > 0 ? reason : null;
    }

    // ------- restore marker -------

    /// <summary>
    /// True iff the text contains the "Primary model restored: &lt;model&gt;." notice.
    /// </summary>
    public static bool Restores(string? text)
        => !string.IsNullOrEmpty(text)
           && text.Contains("Primary model restored:", StringComparison.Ordinal);

    /// <summary>
    /// Pulls the model id out of a "Primary model restored: opus." message.
    /// Strips trailing punctuation. Null when the marker isn't there.
    /// </summary>
    public static string? RestoredModel(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var i = text.IndexOf("Primary model restored:", StringComparison.Ordinal);
        if (i < 0) return null;
        // Only the first whitespace-separated token after the marker counts; with nothing after
        // the marker the result is an empty string, not null.
        var rest = text[(i + "Primary model restored:".Length)..];
        var id = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return id.Trim('.', ',', ';');
    }

    // ------- fail-card classification -------

    public ModelFallbackCategory Category
    {
        get
        {
            // The lists are tried in order and the first hit wins, so "429 quota exceeded" is
            // Billing rather than RateLimit; a null reason becomes an empty string and always
            // yields Other.
            var lower = (Reason ?? "").ToLowerInvariant();
            return lower switch
            {
                _ when AuthKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal)) => ModelFallbackCategory.Auth,
                _ when BillingKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal)) => ModelFallbackCategory.Billing,
                _ when NotFoundKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal)) => ModelFallbackCategory.NotFound,
                _ when RateLimitKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal)) => ModelFallbackCategory.RateLimit,
                _ when BusyKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal)) => ModelFallbackCategory.Busy,
                _ when TimeoutKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal)) => ModelFallbackCategory.Timeout,
                _ => ModelFallbackCategory.Other,
            };
        }
    }

    /// <summary>
    /// True when retrying makes sense. False for Auth / Billing / NotFound
    /// (re-trying won't help); Other is actionable only with an extracted
    /// recovery command.
    /// </summary>
    public bool IsActionable
        => Category switch
        {
            ModelFallbackCategory.Auth
            or ModelFallbackCategory.Billing
            or ModelFallbackCategory.NotFound
                => false,
            ModelFallbackCategory.Other => ExtractedCommands.Count > 0,
            _ => true,
        };

    /// <summary>
    /// Returns the first three-digit code after "HTTP", so reason "HTTP 429 Too Many Requests"
    /// gives "HTTP 429".
    /// </summary>
    public string? HttpStatus
        => Reason is { Length: > 0 } r && HttpCodeRx.Match(r) is { Success: true } m && m.Groups[1].Value.Length > 0
            ? $"HTTP {m.Groups[1].Value}"
            : null;

    /// <summary>
    /// Collects backtick-quoted spans in order, skipping empty or truncated ("..." or "…") spans,
    /// duplicates, and bare variable names (an underscore, no space and an EnvVarRx match). For
    /// "run `taltedex login` or set `MY_API_KEY`" only "taltedex login" is kept; an unpaired final
    /// backtick ends the scan.
    /// </summary>
    public IReadOnlyList<string> ExtractedCommands
    {
        get
        {
            if (string.IsNullOrEmpty(Reason)) return Array.Empty<string>();
            var found = new List<string>();
            int i = 0;
            while (i < Reason.Length)
            {
                var open = Reason.IndexOf('`', i);
                if (open < 0) break;
                var close = Reason.IndexOf('`', open + 1);
                if (close < 0) break;
                var raw = Reason[(open + 1)..close].Trim();
                if (raw.Length > 0
                    && !raw.EndsWith("...", StringComparison.Ordinal)
                    && !raw.EndsWith('…')
                    && (!raw.Contains('_') || raw.Contains(' ') || !EnvVarRx.IsMatch(raw))
                    && !found.Contains(raw, StringComparer.Ordinal))
                    found.Add(raw);
                // Resuming after the closing backtick pairs ticks strictly left to right, so the
                // text between two spans is never read as a span.
                i = close + 1;
            }
            return found;
        }
    }

    /// <summary>
    /// Unlike ExtractedCommands this also finds names outside backticks, so "set MY_API_KEY" gives
    /// "MY_API_KEY"; duplicates are dropped in first-seen order.
    /// </summary>
    public IReadOnlyList<string> MentionedEnvVars
    {
        get
        {
            if (string.IsNullOrEmpty(Reason)) return Array.Empty<string>();
            var found = new List<string>();
            foreach (Match m in EnvVarRx.Matches(Reason))
            {
                var k = m.Value;
                if (k.Contains('_') && !found.Contains(k, StringComparer.Ordinal))
                    found.Add(k);
            }
            return found;
        }
    }

    /// <summary>
    /// Every entry is lowercase because Category lowers the reason before its ordinal Contains
    /// check.
    /// </summary>
    private static readonly string[] AuthKeywords =
    {
        "auth", "401", "403", "login", "oauth", "api key", "credential", "unauthorized", "setup-token",
    };
    private static readonly string[] BillingKeywords = { "billing", "quota", "credit", "insufficient", "402", "payment" };
    private static readonly string[] NotFoundKeywords = { "not found", "404", "unknown model", "does not exist", "invalid model", "unsupported" };
    private static readonly string[] RateLimitKeywords = { "rate", "429", "too many requests", "limit" };
    private static readonly string[] BusyKeywords = { "overload", "busy", "529", "503", "capacity" };
    private static readonly string[] TimeoutKeywords = { "timeout", "timed out", "server error", "500", "502", "504", "connection" };
}
