using System.Text.RegularExpressions;

namespace Taltedex.Core.Onboarding;

/// Pays attention to what gets dropped into the Taltedex address box.
///
/// Two jobs, one rule (never change what was typed):
///
/// 1. A pasted whole message, notice or link is cleaned down to the address it contains
///    (Pasted). A message with no address in it at all is left alone, so the person sees
///    a complete sentence rather than a field that quietly emptied behind their back.
/// 2. A taltedex://connect?url=… link is not an address at all: the address inside is
///    lifted out here (FromConnectLink).
///
/// Pure, so the detection is testable on its own.
public static partial class SignInAddress
{
    /// Anything that looks like a URL's scheme: a letter, then word characters and the
    /// punctuation schemes are made from, then ://.
    [GeneratedRegex(@"[A-Za-z][A-Za-z0-9+.-]*://[^\s<>""“”]+")] private static partial Regex Link();

    /// A bare Tailscale address with no scheme in front, with its port if it has one.
    [GeneratedRegex(@"[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.ts\.net(:[0-9]+)?")]
    private static partial Regex TsNet();

    /// Enough to tell "someone has typed an address" from "someone is typing words".
    [GeneratedRegex(@"^(https?://)?[^\s/]+\.[^\s/]+", RegexOptions.IgnoreCase)]
    private static partial Regex LooksLike();

    /// What to keep of pasted text: the first link in it if there is one, else a bare
    /// .ts.net address, else the text unchanged.
    public static string Pasted(string raw)
    {
        // The text is trimmed first, so a trailing newline or surrounding spaces from a copy don't
        // count as words around a lone address.
        string text = raw.Trim();
        // No whitespace means a lone token with nothing around it to be mistaken for an
        // address, so it goes straight to the field as it is.
        if (!text.Any(char.IsWhiteSpace)) return text;

        foreach (Regex shape in new[] { Link(), TsNet() })
        {
            Match m = shape.Match(text);
            if (m.Success)
            {
                // Without this "at https://a.ts.net:9119." would paste a trailing period
                // into the field.
                string trimmed = m.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '’', '*', '_', '`');
                if (trimmed.Length > 0) return trimmed;
            }
        }
        // Text with spaces but no recognisable address comes back trimmed but otherwise whole,
        // never emptied.
        return text;
    }

    /// Whether text reads as a typed web address. Demands a dot after the host, which
    /// keeps ordinary words from being taken for an address.
    public static bool LooksLikeAddress(string raw) => LooksLike().IsMatch(raw.Trim());

    /// The Taltedex address inside a taltedex://connect link, null for anything else.
    ///
    /// Only an absolute taltedex:// or ixdazo:// link whose host is connect counts; the
    /// first non-empty url parameter is the address, which then gets ordinary validation.
    public static string? FromConnectLink(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out Uri? link))
            return null;
        if (link.Scheme is not ("taltedex" or "ixdazo")) return null;
        if (link.Host != "connect") return null;

        // Query keeps its leading '?' and is empty when there is none. An empty query splits into
        // one empty pair, which the length check below skips.
        foreach (string pair in link.Query.TrimStart('?').Split('&'))
        {
            string[] kv = pair.Split('=', 2);
            if (kv.Length != 2 || kv[0] != "url") continue;
            // Unescaping happens after splitting on '&', so a %26 inside the address stays part of
            // it. A '+' is left as is, not turned into a space.
            string? inner = Uri.UnescapeDataString(kv[1]);
            // An empty url= is passed over, and the next url parameter is tried.
            if (inner is { Length: > 0 }) return inner;
        }
        return null;
    }
}
