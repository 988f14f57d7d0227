/*
 * Masks secrets in diagnostic text with regex rules and two character scanners. Redact cuts the
 * input to Limit characters, then repeats RedactOnce until a pass changes nothing, at most four
 * times. Last, it masks a long quote still open at the end. Within a pass the rules run in a fixed
 * order, each on the previous one's output, through Replace. Several patterns accept "[redacted]"
 * as a value, so a later pass leaves earlier masks unchanged.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Settings;

/// <summary>Removes secrets before diagnostic text is retained or exported.</summary>
public static class DiagnosticRedactor
{
    public const string Mask = "[redacted]";
    /// <summary>
    /// Longer input is cut before any rule runs, so text past the cut is dropped, not matched; only
    /// after a cut does a straight single quote count in OpenQuote.
    /// </summary>
    public const int Limit = 65536;

    /// <summary>
    /// Double and single quotes with backslash escapes, curly quotes, backticks, and \"…\" as found
    /// in JSON nested inside a string; atomic groups keep the engine from retrying a consumed run.
    /// </summary>
    private static readonly string Quoted = string.Join("|",
        @"(?<!\\)""(?>[^""\\]*)(?>(?:\\[\s\S](?>[^""\\]*))*)""",
        @"(?<!\\)'(?>[^'\\]*)(?>(?:\\[\s\S](?>[^'\\]*))*)'",
        @"“(?>[^“”]*)”",
        @"‘(?>[^‘’]*)’",
        @"\x60(?>[^\x60]*)\x60",
        @"\\""(?>[^""\\]*)(?>(?:\\[^""](?>[^""\\]*))*)\\""");

    private const string Keys =
        "password|passwd|pwd|passphrase|secret|token|api[ _-]?key|x-api-key|" +
        "private_key|credentials?|signature|sig|ticket|otp|session|sessionid|sid|" +
        "authorization|cookie";

    /// <summary>
    /// A quote that opens and runs to the end of the text, so an assigned value whose closing quote
    /// is missing is still taken whole.
    /// </summary>
    private static readonly string Unclosed =
        @"(?<!\\)""(?>[^""]*)\z|" +
        @"(?<!\\)'(?>[^']*)\z|" +
        @"“(?>[^”]*)\z|" +
        @"‘(?>[^’]*)\z|" +
        @"\x60(?>[^\x60]*)\z|" +
        @"\\""(?>[^""]*)\z";

    private static readonly Regex Pem = Rx(
        @"-----BEGIN (?:[A-Z0-9]+ )*PRIVATE KEY-----[\s\S]*?" +
        @"(?:-----END (?:[A-Z0-9]+ )*PRIVATE KEY-----|\z)", false);

    private static readonly Regex QuotedRun = Rx(Quoted, false);

    /// <summary>
    /// A JSON-style key such as "prompt": with either a quoted value (group 2) or an opening
    /// bracket (group 3); "text":"hi" becomes "text":"[redacted]".
    /// </summary>
    private static readonly Regex Content = Rx(
        @"(\\?[""'](?:text|content|body|prompt|transcript|delta|input|output|arguments)" +
        @"\\?[""'][ \t\r\n]*:[ \t\r\n]*)" +
        @"(?:(" + Quoted + @")|([\[{]))", true);

    private static readonly Regex Header = Rx(
        @"\b((?:Proxy-Authorization|Authorization|Set-Cookie|Cookie)" +
        @"[ \t]*:[ \t]*)[^\r\n]*", true);

    private static readonly Regex UserInfo = Rx(
        @"\b([a-z][a-z0-9+.-]{0,31}://)" +
        @"[^\s/?#@""'<>\x60“”‘’]*@", true);

    /// <summary>
    /// A name containing a key word, then : or =, then a quoted, unclosed, already masked or bare
    /// value; db_password = hunter2 becomes db_password = [redacted], and quotes round the value
    /// are removed with it.
    /// </summary>
    private static readonly Regex Assigned = Rx(
        @"(\b[A-Za-z0-9_]*?(?:" + Keys + @")(?:\\?[""'])?[ \t\r\n]*[:=][ \t\r\n]*)" +
        @"(?:" + Quoted + "|" + Unclosed + @"|\[redacted\]|[^\s,;""'\x60}\]\)\\]+)", true);

    private static readonly Regex Bearer = Rx(
        @"\b(Bearer)[ \t]+(?:\[redacted\]|[^\s,;""'`}\]\)]+)", true);

    private static readonly Regex Scheme = Rx(
        @"\b(Basic|Token)[ \t]+([A-Za-z0-9+/._~-]{12,}=*)", true);

    private static readonly Regex Provider = Rx(
        @"\b(?:sk-[A-Za-z0-9_-]{8,}|[rs]k_(?:live|test)_[A-Za-z0-9]{20,}|" +
        @"(?:xai-|gsk_|pplx-|r8_|hf_)[A-Za-z0-9]{20,}|gh[pousr]_[A-Za-z0-9_]{8,}|" +
        @"github_pat_[A-Za-z0-9_]{30,}|glpat-[A-Za-z0-9_-]{20,}|xox[abprs]-[A-Za-z0-9-]{8,}|" +
        @"AIza[0-9A-Za-z_-]{35}|(?:AKIA|ASIA)[0-9A-Z]{16}|" +
        @"eyJ(?>[A-Za-z0-9_-]{2,1024})\.(?>[A-Za-z0-9_-]+)\.[A-Za-z0-9_-]*)\b", false);

    private static readonly Regex LongRun = Rx(
        @"\b[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}\b|[A-Za-z0-9]{24,}", true);

    public static string Redact(string input)
    {
        var text = input;
        var clipped = text.Length > Limit;
        if (clipped) text = text[..Limit];

        // One pass can leave text that the rules then match differently; stopping at the first
        // unchanged pass, or after four, bounds the work.
        for (var i = 0; i < 4; i++)
        {
            var next = RedactOnce(text);
            if (next == text) break;
            text = next;
        }

        return OpenQuote(text, clipped ? "\"'“‘`" : "\"“‘`", clipped ? "\"'”’`" : "\"”’`");
    }

    private static Regex Rx(string pattern, bool insensitive = false) =>
        new(pattern, RegexOptions.CultureInvariant |
            (insensitive ? RegexOptions.IgnoreCase : RegexOptions.None));

    private static string RedactOnce(string input)
    {
        var text = Replace(Pem, input, _ => Mask);
        // The run keeps its quotes and is masked only when its inside exceeds 80 characters; the
        // \"…\" form has four quoting characters, not two.
        text = Replace(QuotedRun, text, m =>
            m.Value.Length - (m.Value[0] == '\\' ? 4 : 2) > 80 ? Requote(m.Value, Mask) : null);
        text = RedactContent(text);
        text = Replace(Header, text, m => m.Groups[1].Value + Mask);
        text = Replace(UserInfo, text, m => m.Groups[1].Value + "[redacted]@");
        text = RedactQueries(text);
        text = Replace(Assigned, text, m => m.Groups[1].Value + Mask);
        text = Replace(Bearer, text, m => m.Groups[1].Value + " " + Mask);
        // Masked only when the value has a digit, ends in '=', or has a lower-case letter and an
        // upper-case letter after the first character: "Token authentication" stays, "Token
        // AbcDefGhiJkl" is masked.
        text = Replace(Scheme, text, m =>
        {
            var value = m.Groups[2].Value;
            return value.Any(char.IsAsciiDigit) || value.EndsWith('=') ||
                (value.Any(char.IsAsciiLetterLower) &&
                    value[1..].Any(char.IsAsciiLetterUpper))
                ? m.Groups[1].Value + " " + Mask
                : null;
        });
        text = Replace(Provider, text, _ => Mask);
        // A GUID is masked for its hyphens; other runs need both digits and letters, or 32+ hex
        // digits, so a 26-letter word stays.
        return Replace(LongRun, text, m =>
        {
            var value = m.Value;
            if (value.Contains('-')) return Mask;
            if (value.Any(char.IsAsciiDigit) && value.Any(char.IsAsciiLetter))
                return Mask;
            return value.Length >= 32 && value.All(char.IsAsciiHexDigit) ? Mask : null;
        });
    }

    private static string Requote(string quoted, string inner)
    {
        var prefix = quoted[0] == '\\' ? 2 : 1;
        return quoted[..prefix] + inner + quoted[^prefix..];
    }

    /// <summary>
    /// All matches come from the unchanged text and do not overlap, so a replacement is never
    /// matched again by the same rule; a null replacement or an empty match leaves the text as it
    /// was.
    /// </summary>
    private static string Replace(Regex regex, string text,
        Func<Match, string> with)
    {
        var matches = regex.Matches(text);
        if (matches.Count == 0) return text;

        var result = new StringBuilder(text.Length);
        var start = 0;
        foreach (Match match in matches)
        {
            if (match.Length == 0) continue;
            var replacement = with(match);
            if (replacement == null) continue;
            result.Append(text, start, match.Index - start);
            result.Append(replacement);
            start = match.Index + match.Length;
        }

        result.Append(text, start, text.Length - start);
        return result.ToString();
    }

    /// <summary>
    /// Copies the text between Content matches. A quoted value is masked inside its own quotes; a
    /// bracketed value is masked through its matching close, which BracketEnd finds.
    /// </summary>
    private static string RedactContent(string text)
    {
        var result = new StringBuilder();
        var position = 0;
        while (position < text.Length)
        {
            var match = Content.Match(text, position);
            if (!match.Success) break;

            var key = match.Groups[1];
            var quote = match.Groups[2];
            var next = quote.Success
                ? match.Index + match.Length
                : BracketEnd(text, key.Index + key.Length);

            result.Append(text, position, match.Index - position);
            result.Append(key.Value);
            result.Append(quote.Success ? Requote(quote.Value, Mask) : Mask);
            position = next;
        }

        if (position == 0) return text;
        result.Append(text, Math.Min(position, text.Length),
            text.Length - Math.Min(position, text.Length));
        return result.ToString();
    }

    /// <summary>
    /// Counts [ and { against ] and } from the opening bracket and skips double-quoted strings with
    /// their escapes. With no balancing close it returns the text's length, so the rest of the text
    /// is masked.
    /// </summary>
    private static int BracketEnd(string text, int start)
    {
        var depth = 0;
        for (var i = start; i < text.Length; i++)
        {
            var value = text[i];
            if (value == '"')
            {
                i++;
                while (i < text.Length && text[i] != '"')
                    i += text[i] == '\\' ? 2 : 1;
            }
            else if (value is '[' or '{')
            {
                depth++;
            }
            else if (value is ']' or '}')
            {
                depth--;
                if (depth == 0) return i + 1;
            }
        }

        return text.Length;
    }

    private static string RedactQueries(string text)
    {
        if (text.IndexOfAny(['?', '#']) < 0) return text;

        var result = new StringBuilder(text.Length);
        var expecting = false;
        for (var i = 0; i < text.Length; i++)
        {
            var value = text[i];
            if (value is '#' or '?')
            {
                var end = i + 1;
                while (end < text.Length && !IsStop(text[end]) && text[end] != ')')
                    end++;

                if (expecting && end > i + 1)
                {
                    result.Append(value).Append(Mask);
                    i = end - 1;
                    expecting = false;
                    continue;
                }

                expecting = false;
            }
            else if (IsStop(value))
            {
                expecting = false;
            }
            else if (value == '/' && (i == 0 ||
                (!IsWord(text[i - 1]) && text[i - 1] != '/')))
            {
                expecting = true;
            }

            result.Append(value);
        }

        return result.ToString();
    }

    private static bool IsWord(char c) =>
        c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_';

    private static bool IsStop(char c) => c switch
    {
        '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or
        '"' or '\'' or '<' or '>' or '`' or '“' or '”' or '‘' or '’' or
        '\u00a0' or '\u1680' or '\u2028' or '\u2029' or
        '\u202f' or '\u205f' or '\u3000' or '\ufeff' or
        >= '\u2000' and <= '\u200a' => true,
        _ => false,
    };

    /// <summary>
    /// Finds the last closing character. A straight quote or backtick is in both sets, so it serves
    /// as the opener; otherwise the first opener after it does. If 80 or more characters follow the
    /// opener, they become Mask: a " followed by 100 unclosed characters becomes "[redacted].
    /// </summary>
    private static string OpenQuote(string text, string opens, string closes)
    {
        var index = text.Length - 1;
        while (index >= 0 && !closes.Contains(text[index]))
            index--;

        if (index < 0 || !opens.Contains(text[index]))
        {
            index++;
            while (index < text.Length && !opens.Contains(text[index])) index++;
        }

        return index >= text.Length || text.Length - index - 1 < 80
            ? text
            : text[..(index + 1)] + Mask;
    }
}
