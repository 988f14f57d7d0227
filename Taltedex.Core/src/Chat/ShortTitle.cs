/*
 * Decides whether a caption should be replaced by testing it in a fixed order. CleanName first
 * peels labels and wrapping marks. File or media openers and the generic set then win outright.
 * Last, the title is matched as a prefix of the normalized opening message. Normalized and Words
 * shape both sides of that comparison, so case, spacing and trailing punctuation never block a
 * match.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Chat;

/// Judges thread titles by shape: whether a caption is generic, a file line, or just the opening message cut short.
public static class ShortTitle
{
    /// True when the title should be replaced. That is the case for a file-drop or media line, for a generic title, and for a title that is a prefix of the opening message and either carries a cut marker ("…" or "...") or runs past <see cref="ExcerptCharacters"/>. Without an opening message, only a cut marker counts.
    /// <param name="title">The thread's current caption.</param>
    /// <param name="firstMessage">Its opening user message; <c>""</c> when there is nothing to compare against.</param>
    public static bool IsPlaceholder(string title, string firstMessage)
    {
        // A null title becomes "", which normalizes to the generic "" entry and so always counts
        // as a placeholder.
        var t = title ?? "";
        // A name that opens with a file-drop or media frame is never a title.
        var cleaned = CleanName(t);
        if (cleaned.StartsWith("MEDIA:", System.StringComparison.Ordinal)) return true;
        if (AttachmentLinePrefixes.Any(p => cleaned.StartsWith(p, System.StringComparison.Ordinal))) return true;
        var normalized = Normalized(cleaned);
        if (GenericTitles.Contains(normalized)) return true;
        // The cut marker is tested on the cleaned title before Normalized strips trailing
        // ellipses. For example, "Plan the Osaka trip…" matches, and so does Plan it..." with a
        // stray closing quote.
        var cut = CutMarkerRx.IsMatch(cleaned);
        var opener = Normalized(CleanName(firstMessage ?? ""));
        if (opener.Length == 0) return cut;
        // Example: "Plan the Osaka trip…" normalizes to "plan the osaka trip", a prefix of the
        // opener "plan the osaka trip next week", and its cut marker makes it a placeholder;
        // without the ellipsis it would need more than 40 joined characters. The second comparison
        // skips CleanName on both sides, so a title that keeps the message's own label or quotes
        // still matches.
        return (opener.StartsWith(normalized, System.StringComparison.Ordinal)
             || Normalized(firstMessage ?? "").StartsWith(Normalized(t), System.StringComparison.Ordinal))
            && (cut || string.Join(" ", Words(cleaned)).Length > ExcerptCharacters);
    }

    /// Generic titles in their normalized, lower-cased form.
    public static readonly System.Collections.Generic.IReadOnlySet<string> GenericTitles = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
    {
        // An empty title counts as generic.
        "", "new chat", "untitled", "untitled chat", "new session", "new conversation", "chat",
    };

    /// The joined word length past which a title that prefixes the opening message reads as a cut-off excerpt.
    public const int ExcerptCharacters = 40;

    /// Lower-cases, collapses whitespace, and trims a trailing run of ellipses, punctuation, dashes and spaces.
    public static string Normalized(string text) =>
        string.Join(" ", Words(text.ToLowerInvariant())).TrimEnd('…', '.', ',', ';', ':', '!', '?', '-', '—', ' ');

    /// Splits on whitespace, dropping empty entries.
    public static string[] Words(string text) => text.Split(Array.Empty<char>(), System.StringSplitOptions.RemoveEmptyEntries);

    static readonly string[] AttachmentLinePrefixes =
    {
        // Attachment notes.
        "[The user attached", "[Image attached", "[Examine it with",
        // Inline path directives.
        "@image:", "@file:", "@folder:",
    };

    /// <summary>
    /// A "…" or three dots counts as a cut only when nothing but whitespace, quotes, asterisks or
    /// sentence punctuation follows it to the end.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CutMarkerRx =
        new(@"(?:…|\.{3})[\s""'“”‘’`*.。!?:;,]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// True when the cleaned title opens as a media or attachment line rather than a topic.
    public static bool IsFileLine(string title)
    {
        var cleaned = CleanName(title ?? "");
        return cleaned.StartsWith("MEDIA:", System.StringComparison.Ordinal)
            || AttachmentLinePrefixes.Any(p => cleaned.StartsWith(p, System.StringComparison.Ordinal));
    }

    /// <summary>Strips leading "title:" labels and matching outer quotes or emphasis marks, ignoring trailing punctuation after the closing mark.</summary>
    public static string CleanName(string raw)
    {
        var t = raw.Trim();
        while (true)
        {
            const string prefix = "title:";
            if (t.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                t = t[prefix.Length..].Trim(); continue;
            }

            if (t.Length == 0) break;
            var open = t[0] switch
            {
                '"' => '"', '\'' => '\'', '“' => '”', '‘' => '’', '`' => '`', '*' => '*',
                _ => '\0',
            };
            if (open == '\0') break;
            var body = t;
            while (body.Length > 0 && ".,。!?:;".Contains(body[^1])) body = body[..^1].Trim();
            // Example: `Title: **Budget review**.` loses its label, then the trailing period is
            // ignored so the outer asterisks pair up, and two passes leave "Budget review". When
            // the closing mark is missing, t is kept as it was, trailing punctuation included. The
            // length check keeps a lone quote character from being unwrapped.
            if (body.Length <= 1 || body[^1] != open) break;
            t = body[1..^1].Trim();
        }
        return t;
    }
}
