/*
 * Sorts chat backend notices into transient wait lines and fallback lines, and rewrites fallback
 * lines for the user. Text and FallbackNotice only test the trimmed text against patterns and
 * return it unchanged. PlainNotice relies on ModelFallback to parse the line, picks a wording from
 * the reason and maps ids through caller-supplied or built-in name functions. ClearingEvents lists
 * the message kinds after which a wait notice is dropped.
 */
using System.Text.RegularExpressions;

namespace Taltedex.Core.Chat;

/// <summary>
/// Transient "waiting on the provider" notices and model/provider fallback
/// notices, plus a human rendering of the raw fallback line.
/// </summary>
public static class ProviderWait
{
    public const string NoticeIdPrefix = "local-fallback-switch-";

    // ⏳ / ⚠ / ↻ / ⚙
    private static readonly Regex WaitPattern = new(
        @"^(?:⏳|⚠|↻|⚙)\s*(?:(?:still\s+)?waiting on|loading|processing prompt|no (?:output|response)|model returned|rate limited|provider (?:overloaded|temporarily unavailable))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Unanchored and case-insensitive, so the phrase may sit anywhere in the line.
    /// </summary>
    private static readonly Regex FallbackPattern = new(
        @"model fallback|provider fallback|switched to fallback|switching to fallback|primary model restored",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns the trimmed text when <paramref name="raw"/> is a transient wait
    /// notice, otherwise an empty string.
    /// </summary>
    public static string Text(string raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length > 0 && WaitPattern.IsMatch(t)) return t;
        return "";
    }

    /// <summary>
    /// A visual model/provider fallback notice — the trimmed text. Returns null
    /// for blank text and for text that isn't a fallback notice.
    /// </summary>
    public static string? FallbackNotice(string kind, string text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return null;
        // A kind of "fallback", in any letter case, returns the text without the pattern check;
        // other kinds need a FallbackPattern hit.
        if (string.Equals(kind, "fallback", StringComparison.OrdinalIgnoreCase)) return trimmed;
        if (!FallbackPattern.IsMatch(trimmed)) return null;
        return trimmed;
    }

    /// <summary>
    /// Render the raw fallback notice into a short, human sentence.
    /// <para/>
    /// The raw line reads "Model fallback: &lt;model&gt; via &lt;origin&gt;; using &lt;model&gt;."
    /// This parses the model ids out and renders one calm sentence, with a distinct
    /// wording per reason class.
    /// <para/>
    /// Visual only: <see cref="FallbackNotice(string, string)"/> measures the raw text.
    /// </summary>
    /// <param name="text">The raw (unwrapped) fallback line.</param>
    /// <param name="displayName">
    /// Bare-model-id → pretty name. Defaults to the built-in model names.
    /// </param>
    /// <param name="providerName">
    /// Provider id → provider name; only used for the "Provider fallback:" shape.
    /// Defaults to the built-in provider names.
    /// </param>
    public static string PlainNotice(
        string text,
        Func<string, string>? displayName = null,
        Func<string, string>? providerName = null)
    {
        Func<string, string> display = displayName ?? Taltedex.Core.Composer.ModelNames.DisplayModelName;
        Func<string, string> provider = providerName ?? Taltedex.Core.Composer.ModelNames.ProviderDisplayName;
        // In the provider shape the parsed Primary and Fallback are provider ids, so Name resolves
        // slash-free ids through the provider function instead of the model one.
        var providerShape = text.Contains("Provider fallback:", StringComparison.Ordinal);

        // Strips a trailing "[...]" suffix and any "origin/" prefix; a placeholder id
        // is replaced by the given words.
        string Name(string? id, string placeholder, string fallbackWords)
        {
            // For "origin/opus[ctx]" the bracket suffix goes first, then everything up to the last
            // slash, leaving "opus" for the display function; a blank result from that function
            // falls back to the stripped id.
            var bareId = id!;
            if (bareId.EndsWith(']'))
            {
                var open = bareId.LastIndexOf('[');
                if (open >= 0) bareId = bareId[..open];
            }
            // The placeholder check runs before the slash split, so only a bare "primary" or
            // "fallback" id becomes the friendly words; an empty placeholder turns the check off.
            if (placeholder.Length > 0 && bareId.Equals(placeholder, StringComparison.OrdinalIgnoreCase))
                return fallbackWords;
            var slash = bareId.LastIndexOf('/');
            string named;
            if (slash >= 0)
            {
                bareId = bareId[(slash + 1)..];
                named = display(bareId);
            }
            else
            {
                named = providerShape ? provider(bareId) : display(bareId);
            }
            var resolved = (named ?? "").Trim();
            return resolved.Length > 0 ? resolved : bareId;
        }

        var fb = ModelFallback.Parse(text);
        if (fb is { } f)
        {
            var reason = (f.Reason ?? "").ToLowerInvariant();
            string anyOf(params string[] words) => words.Any(w => reason.Contains(w, StringComparison.Ordinal)) ? "x" : "y";
            // Checked in order with substring tests, so quota and billing reasons read as a usage
            // limit here though Category files them apart; reason "HTTP 529 overloaded" gives "is
            // busy".
            var blocker =
                anyOf("rate", "limit", "quota", "billing", "429") == "x" ? "hit a usage limit"
                : anyOf("overload", "busy", "529", "503") == "x" ? "is busy"
                : anyOf("auth") == "x" ? "couldn't sign in"
                : anyOf("timeout", "server error") == "x" ? "isn't responding"
                : "isn't available";
            var primary = Name(f.Primary, "primary", "Your usual model");
            var backup = Name(f.Fallback, "fallback", "another model");
            return $"{primary} {blocker}, so {backup} is answering for now.";
        }
        if (ModelFallback.Restores(text))
        {
            var restored = ModelFallback.RestoredModel(text);
            // An empty restored id, from a marker with nothing after it, gets the generic
            // sentence.
            if (restored is { } r)
                return r.Length > 0 ? "Back to " + Name(r, "", "") + "." : "Back to your usual model.";
        }
        // Unrecognised shape — strip the known visual prefixes and let the line read as-is.
        var stripped = text;
        // The emoji form with the variation selector is tried before bare "⚠" so the selector is
        // not left behind; each prefix is tried once, in this order.
        foreach (var p in new[] { "⚠\uFE0F", "⚠", "↻", "⚙" })
            if (stripped.StartsWith(p, StringComparison.Ordinal))
                stripped = stripped[p.Length..];
        return stripped.Trim();
    }

    /// <summary>
    /// Message kinds that mean the turn actually resumed after a wait; once any of
    /// these arrives, the wait notice is cleared.
    /// </summary>
    public static readonly IReadOnlySet<string> ClearingEvents = new HashSet<string>(StringComparer.Ordinal)
    {
        "error", "message.complete", "message.delta", "message.interim", "message.start",
        "reasoning.available", "reasoning.delta", "tool.complete", "tool.generating", "tool.start",
    };
}
