/*
 * Decides whether a plugin page's outgoing request or asset fetch stays inside that plugin's route
 * tree and profile, and builds the HTML host page the WebView loads. AllowedPath and
 * AllowedAssetPath apply the same layered checks through the private helpers below: raw
 * characters, dot segments, a UTF-8 percent-decode, a prefix test on the decoded route, then a
 * second decode of the path a URI parser reports. BuildHostHtml takes CSS from BuildThemeCss and
 * combines it with boot JSON, the bridge shim and runtime scripts, escaping each piece for the
 * HTML context it lands in. The remaining members map status codes to sentences and file
 * extensions to content types.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// The pure web-API boundary of a plugin's page: the HTTP lane is confined to the plugin's own
/// <c>/api/plugins/&lt;plugin&gt;</c> tree, and the host page, theme and bridge shim are built here.
/// Everything that decides allow/deny lives here.
/// </summary>
public static class PluginPageBridge {
    /// <summary>The HTTP methods a plugin page may use.</summary>
    public static readonly IReadOnlySet<string> Methods =
        new HashSet<string>(StringComparer.Ordinal) { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD" };

    /// <summary>
    /// VirtualOrigin is the https origin of this host name, written out as a separate literal, so
    /// the two strings must be kept in step by hand.
    /// </summary>
    public const string VirtualHost = "hqplugin.invalid";
    public const string VirtualOrigin = "https://hqplugin.invalid";

    /// <summary>
    /// The compatibility page bridge for WebView2. Plugin JavaScript keeps the
    /// <c>window.webkit.messageHandlers</c> surface while messages are routed through
    /// <c>chrome.webview</c>.
    /// </summary>
    public const string WebView2BridgeShimScript = """
(function(){
  if (window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.hq) return;
  if (!window.chrome || !window.chrome.webview) return;
  var pending = new Map();
  var nextId = 1;
  window.chrome.webview.addEventListener('message', function(ev) {
    var msg = ev.data;
    if (!msg || typeof msg !== 'object' || msg.__hqReply !== true) return;
    var entry = pending.get(msg.id);
    if (!entry) return;
    pending.delete(msg.id);
    if (msg.reject) entry.reject(new Error(msg.reject));
    else entry.resolve(msg.value);
  });
  window.webkit = window.webkit || {};
  window.webkit.messageHandlers = window.webkit.messageHandlers || {};
  window.webkit.messageHandlers.hq = {
    postMessage: function(payload) {
      return new Promise(function(resolve, reject) {
        var id = nextId++;
        pending.set(id, { resolve: resolve, reject: reject });
        window.chrome.webview.postMessage({ __hqChannel: 'hq', id: id, payload: payload });
      });
    }
  };
  window.webkit.messageHandlers.hqNote = {
    postMessage: function(payload) {
      window.chrome.webview.postMessage({ __hqChannel: 'hqNote', payload: payload });
    }
  };
})();
""";

    /// <summary>
    /// Normalises a request path to the plugin's allowed tree before forwarding it over HTTP: a decoded
    /// relative path, exactly <c>/api/plugins/&lt;plugin&gt;</c> or below it, no dot segments or
    /// control bytes (raw or decoded), and the profile the page opened with when the caller did not pick
    /// one. Returns null when the request must not leave the plugin.
    /// </summary>
    public static string? AllowedPath(string? raw, string plugin, string profile) {
        // The plugin name is validated before any parsing. An empty name, or one holding '/', '?',
        // '#', a backslash or a control character, would change what the tree prefix built below
        // covers.
        if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(plugin)) return null;
        if (!IsSafeSegmentName(plugin)) return null;
        // Only origin-relative paths pass. A leading "//" would read as a scheme-relative URL
        // naming another host, and input of 8192 characters or more is refused outright.
        if (!raw.StartsWith('/') || raw.StartsWith("//", StringComparison.Ordinal) || raw.Length >= 8192) return null;
        if (HasForbiddenRawChars(raw)) return null;

        // Split the raw fragment and query apart first so a fragment marker in the query cannot masquerade as a path boundary.
        var fragmentMarker = raw.IndexOf('#');
        // Example: "/api/plugins/notes/items?x=1#top" gives beforeFragment
        // "/api/plugins/notes/items?x=1", rawPath "/api/plugins/notes/items" and rawQuery "x=1".
        // The fragment is dropped and never forwarded.
        var beforeFragment = fragmentMarker >= 0 ? raw[..fragmentMarker] : raw;
        var queryMarker = beforeFragment.IndexOf('?');
        var rawPath = queryMarker >= 0 ? beforeFragment[..queryMarker] : beforeFragment;
        var rawQuery = queryMarker >= 0 ? beforeFragment[(queryMarker + 1)..] : "";
        // The checks are repeated on the path alone, so every later test sees exactly the part
        // that will be forwarded.
        if (rawPath.Length == 0 || !rawPath.StartsWith('/') || rawPath.StartsWith("//", StringComparison.Ordinal)) return null;
        // Dot segments are rejected before decoding too, so a literal
        // "/api/plugins/notes/../other" fails even though its prefix matches.
        if (HasDotSegment(rawPath)) return null;

        // Decode once as UTF-8 bytes so multibyte paths survive instead of being reinterpreted byte by byte,
        // then keep the decoded route inside the single allowed tree.
        var decoded = TryPercentDecode(rawPath);
        // A malformed escape such as "%G1", a trailing "%4", or bytes that are not valid UTF-8
        // make the decoder return null. The request is then refused rather than forwarded
        // undecoded.
        if (decoded is null) return null;
        if (HasForbiddenDecodedChars(decoded)) return null;
        // An encoded "%2F%2F" or "%3A%2F%2F" only becomes "//" or "://" after decoding, so the
        // host-changing patterns are tested again here.
        if (decoded.StartsWith("//", StringComparison.Ordinal) || decoded.Contains("://", StringComparison.Ordinal)) return null;
        // Catches percent-encoded dot segments: "/api/plugins/notes/%2e%2e/other" decodes to
        // "/api/plugins/notes/../other".
        if (HasDotSegment(decoded)) return null;

        var segment = "/api/plugins/" + plugin;
        // Requiring either the exact segment or the segment plus "/" keeps plugin "notes" from
        // reaching "/api/plugins/notes-admin". A plain prefix test would let that through.
        var insideSegmentTree = decoded == segment || decoded.StartsWith(segment + "/", StringComparison.Ordinal);
        if (!insideSegmentTree) return null;

        // Resolve against a virtual origin so scheme-relative patterns are re-checked by URI semantics, not byte scanning.
        if (!Uri.TryCreate("https://page.invalid" + beforeFragment, UriKind.Absolute, out var resolved)) return null;
        // AbsolutePath comes back in the URI's escaped form and excludes the query, so it is
        // decoded again before the same tree and dot-segment tests.
        var finalPath = TryPercentDecode(resolved.AbsolutePath);
        if (finalPath is null || HasDotSegment(finalPath)) return null;
        var finalInSegmentTree = finalPath == segment || finalPath.StartsWith(segment + "/", StringComparison.Ordinal);
        if (!finalInSegmentTree) return null;

        // Keep a page-chosen profile, otherwise stamp the profile the page opened with.
        var query = rawQuery;
        // A profile parameter already in the query is kept, even with an empty value, and empty or
        // "default" profiles add nothing. Example: profile "work" turns "x=1" into
        // "x=1&profile=work", and turns an empty query into "profile=work".
        if (!HasQueryParam(query, "profile") && !string.IsNullOrEmpty(profile) && profile != "default") {
            var stamp = "profile=" + EscapeProfileQueryValue(profile);
            query = string.IsNullOrEmpty(query) ? stamp : query + "&" + stamp;
        }
        // The returned path is the raw, still-encoded rawPath, not the decoded form the checks ran
        // on. The query is added back only when it is non-empty.
        return query.Length > 0 ? rawPath + "?" + query : rawPath;
    }

    /// <summary>
    /// Validates a requested plugin asset path against the profile-scoped asset tree. The path must
    /// live strictly inside <c>/api/plugins/&lt;plugin&gt;/__hqp/&lt;profile&gt;/</c>, with no traversal
    /// or control bytes (raw or decoded), so no other plugin or profile can be read. Returns the path
    /// with the query appended verbatim, or null to reject.
    /// </summary>
    public static string? AllowedAssetPath(string? path, string plugin, string profile, string query = "") {
        // These are the same guards as AllowedPath, but the query arrives separately. The path
        // itself may hold no '?' or '#', so the path checks never see query text, while the length
        // and raw-character tests cover both.
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(plugin)) return null;
        if (!IsSafeSegmentName(plugin)) return null;
        if (path.Contains('?') || path.Contains('#')) return null;
        // The query is appended with no separator added, so it is resolved and returned exactly as
        // the caller passed it.
        var raw = path + query;
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal) || raw.Length >= 8192) return null;
        if (HasForbiddenRawChars(raw)) return null;

        var assetBase = PluginDashboardPage.AssetPath(plugin, "", profile);  // /api/plugins/<plugin>/__hqp/<profile>/
        // This is a quick prefix test on the still-encoded text. The decoded comparison below
        // repeats it, so an encoded spelling cannot slip past either test.
        if (!path.StartsWith(assetBase, StringComparison.Ordinal)) return null;

        var decoded = TryPercentDecode(path);
        // The base is decoded as well, so both sides of the decoded prefix test are in the same
        // form.
        var decodedBase = TryPercentDecode(assetBase);
        if (decoded is null || decodedBase is null) return null;
        if (HasForbiddenDecodedChars(decoded)) return null;
        if (decoded.StartsWith("//", StringComparison.Ordinal) || decoded.Contains("://", StringComparison.Ordinal)) return null;
        if (!decoded.StartsWith(decodedBase, StringComparison.Ordinal)) return null;
        // Both the encoded and the decoded path are scanned, so "/../" and "/%2e%2e/" are each
        // refused.
        if (HasDotSegment(path) || HasDotSegment(decoded)) return null;

        // Resolve against a virtual origin so dot segments discovered only after percent-decoding, or other URI-level nuances, are rejected by URI semantics.
        if (!Uri.TryCreate("https://page.invalid" + raw, UriKind.Absolute, out var resolved)) return null;
        var finalPath = TryPercentDecode(resolved.AbsolutePath);
        if (finalPath is null || !finalPath.StartsWith(decodedBase, StringComparison.Ordinal) || HasDotSegment(finalPath)) return null;
        // Returns the caller's own text, not a normalised form.
        return raw;
    }

    /// <summary>
    /// True when the gateway does not know the plugin's own web routes: a 404 with no body, or one whose
    /// JSON <c>detail</c> is the stock "Not Found".
    /// </summary>
    public static bool RouteMissing(int status, string? body) {
        // No status other than 404 ever counts as a missing route.
        if (status != 404) return false;
        if (string.IsNullOrEmpty(body)) return true;  // a bare 404 is the server's no-such-route, not a plugin error
        // A 404 whose body carries any other detail, or none that can be read, counts as the
        // plugin's own answer.
        var parsed = J.Parse(body);
        return parsed is not null && J.Text(parsed, "detail") == "Not Found";
    }

    /// <summary>A plain sentence naming what a failed call means, instead of echoing the gateway body.</summary>
    public static string PlainHttpWords(int status) {
        // This check runs before the switch, so every 5xx, such as 502 or 503, gets this one
        // sentence. Unlisted codes such as 400 or 409 fall to the generic line.
        if (status >= 500) return "Taltedex had a problem answering that request. Try again.";
        return status switch {
            401 or 403 => "Your session on this gateway ended. Sign in again.",
            404 => "Your gateway couldn’t find that.",
            408 => "Taltedex took too long to answer. Try again.",
            429 => "Your gateway is busy right now. Wait a moment, then try again.",
            _ => "Taltedex couldn’t do that. Try again.",
        };
    }

    /// <summary>
    /// Picks a response content type from the path's extension. The extension is lowercased first,
    /// so "LOGO.PNG" maps to image/png; a missing or unknown extension gives
    /// application/octet-stream.
    /// </summary>
    public static string ContentType(string path) {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch {
            ".js" or ".mjs" => "application/javascript",
            ".css" => "text/css",
            ".json" or ".map" => "application/json",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".woff2" => "font/woff2",
            ".woff" => "font/woff",
            ".ttf" => "font/ttf",
            ".html" => "text/html",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// The :root CSS variable set published into a plugin page: HQ's own semantic tokens, the active
    /// palette's accent, and the shape radius, so a page lands in the app's colours and corners without
    /// its author knowing either theme exists. Pure: identical inputs produce identical CSS. The
    /// <c>--hq-card-border</c> token is the list cards' border: the desktop look's stroke when the
    /// desktop look is on, otherwise an invisible placeholder.
    /// </summary>
    public static string BuildThemeCss(ThemeTokens tokens, ThemeState state, bool dark) {
        // The desktop look changes three tokens: the radius, the glass alpha and the card border.
        var desktopLook = state.DesktopLook;
        // Example: a sheet radius of 13.5 rounds away from zero to 14. With the desktop look off,
        // the radius is always 12.
        var radius = desktopLook
            ? (int)Math.Round(state.ShapeRadius(ShapeRole.Sheet, 12), MidpointRounding.AwayFromZero)
            : 12;
        // Dark mode draws the segment as the label colour at 20% alpha; light mode uses the lifted
        // colour unchanged.
        var segment = dark ? CssColor(tokens.Label, 0.2) : CssColor(tokens.Lifted);
        // Glass is opaque under the desktop look and 72% alpha otherwise.
        var glass = CssColor(tokens.GroupedCard, desktopLook ? 1.0 : 0.72);
        var glassEdge = dark ? "rgba(255,255,255,0.16)" : "rgba(0,0,0,0.08)";
        // The off state is still a valid border shorthand, so a rule using var(--hq-card-border)
        // always gets a usable value.
        var cardBorder = desktopLook ? "1px solid " + CssColor(tokens.StrokePrimary) : "0 solid transparent";
        var scheme = dark ? "dark" : "light";
        var entries = new (string Name, string Value)[] {
            ("--hq-scheme", scheme),
            ("--hq-bg", CssColor(tokens.Grouped)),
            ("--hq-card", CssColor(tokens.GroupedCard)),
            ("--hq-label", CssColor(tokens.Label)),
            ("--hq-label2", CssColor(tokens.Label2)),
            ("--hq-label3", CssColor(tokens.Label3)),
            ("--hq-separator", CssColor(tokens.Separator)),
            ("--hq-tint", CssColor(tokens.Tint)),
            ("--hq-on-tint", CssColor(tokens.OnTint)),
            ("--hq-fill", CssColor(tokens.Fill3)),
            ("--hq-segment", segment),
            ("--hq-red", CssColor(tokens.Red)),
            ("--hq-orange", CssColor(tokens.Orange)),
            ("--hq-green", CssColor(tokens.Green)),
            ("--hq-glass", glass),
            ("--hq-glass-edge", glassEdge),
            ("--hq-radius", $"{radius}px"),
            ("--hq-card-border", cardBorder),
            ("--hq-page-pad", "20px"),
            ("--hq-body-size", "15px"),
            ("--hq-text-min", "0px"),
        };
        // Entries are written in array order with no whitespace, for example
        // ":root{--hq-scheme:dark;--hq-bg:rgba(...);...;color-scheme:dark;}". This keeps the
        // output identical for identical inputs.
        var css = new StringBuilder(":root{");
        foreach (var (name, value) in entries) {
            css.Append(name).Append(':').Append(value).Append(';');
        }
        // The standard color-scheme property is set alongside the --hq-scheme variable, inside the
        // same :root block.
        css.Append("color-scheme:").Append(scheme).Append(";}");
        return css.ToString();
    }

    /// <summary>A colour as a CSS <c>rgba()</c> value, optionally with its alpha overridden.</summary>
    internal static string CssColor(Rgba c, double? alphaOverride = null) {
        // An override replaces the colour's own alpha. Either value is clamped to 0..1, so an
        // override of 1.5 prints as 1.000.
        var alpha = Math.Clamp(alphaOverride ?? c.A, 0.0, 1.0);
        // Invariant formatting keeps the decimal point a dot under every locale. Alpha prints with
        // three places, so 0.72 becomes "0.720".
        return FormattableString.Invariant($"rgba({Rgba.Byte(c.R)},{Rgba.Byte(c.G)},{Rgba.Byte(c.B)},{alpha:0.000})");
    }

    /// <summary>
    /// The host page the native WebView loads for a plugin page: the ready-made theme CSS, the runtime
    /// bundles (inlined when given), and the narrow bridge surface. The plugin's own bundle is
    /// referenced by URL.
    /// </summary>
    public static string BuildHostHtml(PluginDashboardPage page, string profile, string themeCss, string hostCss,
        string? inlineTailwindJs = null, string? inlineHostJs = null) {
        // The boot object and the data-taltedex-profile attribute carry an empty string for the
        // default profile. The asset URLs below still receive the profile as given.
        var safeProfile = string.IsNullOrEmpty(profile) || profile == "default" ? "" : profile;
        // The boot JSON is placed inside an inline script, so SafeScriptJson neutralises any
        // closing tag that appears in a page name or label.
        var boot = SafeScriptJson(new JsonObject {
            ["name"] = page.Name, ["label"] = page.Label, ["profile"] = safeProfile,
        }.ToJsonString());
        var assetUrl = PluginDashboardPage.AssetPath(page.Name, page.Entry, profile);
        var cssLink = !string.IsNullOrEmpty(page.Css)
            ? "<link rel=\"stylesheet\" href=\"" + EscapeHtml(PluginDashboardPage.AssetPath(page.Name, page.Css, profile)) + "\">"
            : "";
        // A bundle passed in is inlined, with any "</script" escaped. Otherwise the page loads it
        // from the /__hq/ path on its own origin.
        var tailwindScript = inlineTailwindJs is not null ? "<script>" + SafeInlineScript(inlineTailwindJs) + "</script>" : "<script src=\"/__hq/tailwind.js\"></script>";
        var hostScript = inlineHostJs is not null ? "<script>" + SafeInlineScript(inlineHostJs) + "</script>" : "<script src=\"/__hq/plugin-host.js\"></script>";
        // The $$ raw string makes single braces literal, so the embedded JavaScript needs no
        // escaping and only {{...}} interpolates. Order matters: theme variables, boot data and
        // the bridge shim come before the runtime scripts, so window.__HQ_PAGE__ and
        // window.webkit.messageHandlers.hq already exist when those scripts run. The plugin bundle
        // loads last, and its onerror posts a script-error state through hqNote when the host
        // object is present.
        return $$"""
<!doctype html>
<html lang="en"><head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
<title>{{EscapeHtml(page.Label)}}</title>
<style id="hq-vars">{{SafeStyleContent(themeCss)}}</style>
<script>window.__HQ_PAGE__ = {{boot}};</script>
<script>{{WebView2BridgeShimScript}}</script>
{{tailwindScript}}
<style type="text/tailwindcss">{{SafeStyleContent(hostCss)}}</style>
{{cssLink}}
{{hostScript}}
</head><body><div id="root"></div>
<script src="{{EscapeHtml(assetUrl)}}" data-taltedex-profile="{{EscapeHtml(safeProfile)}}" onerror="window.__HQ_HOST__ && window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.hqNote.postMessage({kind:'state',state:'script-error',message:'The page\u2019s script didn\u2019t load.'})"></script>
<script>window.__HQ_HOST__ && window.__HQ_HOST__.bundleRan();</script>
</body></html>
""";
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities added afterwards are not escaped a second
    /// time. The result fits text content and double-quoted attribute values.
    /// </summary>
    public static string EscapeHtml(string text) =>
        text.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// JSON for an inline script body. JSON strings can legally contain `&lt;/script&gt;`; escaping the
    /// closing-tag prefix plus U+2028/U+2029 keeps boot data in one inert script element without
    /// changing the parsed value.
    /// </summary>
    private static string SafeScriptJson(string json) =>
        json.Replace("</", "<\\/", StringComparison.Ordinal)
            .Replace("\u2028", "\\u2028", StringComparison.Ordinal)
            .Replace("\u2029", "\\u2029", StringComparison.Ordinal);

    /// <summary>
    /// Matching ignores case because HTML ends a script element at "&lt;/SCRIPT" just as at
    /// "&lt;/script". Inside a JavaScript string literal, the added backslash leaves the string's
    /// value unchanged.
    /// </summary>
    private static string SafeInlineScript(string script) =>
        script.Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same treatment for style elements: a "&lt;/style" inside the CSS would otherwise close the
    /// element early.
    /// </summary>
    private static string SafeStyleContent(string css) =>
        css.Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validates a name used as a single path segment. It rejects "." and "..", names over 256
    /// characters, and any '/', '?', '#', backslash or control character, so the name cannot add
    /// segments or start a query or fragment.
    /// </summary>
    private static bool IsSafeSegmentName(string name) {
        if (name is "." or "..") return false;
        if (name.Length > 256) return false;
        foreach (var character in name) {
            var shouldEscape = character is '/' or '?' or '#' or '\\'; // distinguishes traversal/fragment injection.
            if (shouldEscape || character < 0x20 || character == 0x7f) return false;
        }
        return true;
    }

    /// <summary>
    /// Percent-escapes a profile name for the query parameter. ASCII letters, digits, and
    /// <c>- _ .</c> are copied as they are; every other UTF-8 byte becomes uppercase <c>%XX</c>,
    /// independent of the process locale.
    /// </summary>
    private static string EscapeProfileQueryValue(string profile) {
        // Example: "my team" becomes "my%20team", and "é" (UTF-8 bytes C3 A9) becomes "%C3%A9".
        var output = new StringBuilder(profile.Length);
        foreach (var b in Encoding.UTF8.GetBytes(profile)) {
            var unescaped = (b is >= 0x41 and <= 0x5a)   // A-Z
                         || (b is >= 0x61 and <= 0x7a)   // a-z
                         || (b is >= 0x30 and <= 0x39)   // 0-9
                         || (b is 0x2d or 0x5f or 0x2e);  // - _ .
            if (unescaped) {
                output.Append((char)b);
            } else {
                output.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return output.ToString();
    }

    /// <summary>A raw path or query must not smuggle a backslash or control byte past the URI-semantic check.</summary>
    private static bool HasForbiddenRawChars(string text) {
        // Scans every UTF-16 unit for a backslash, a C0 control character or DEL. Characters above
        // 0x7F pass.
        foreach (var character in text) {
            if (character == '\\' || character < 0x20 || character == 0x7f) return true;
        }
        return false;
    }

    /// <summary>The same guard for the decoded route, so an encoded backslash cannot traverse either.</summary>
    private static bool HasForbiddenDecodedChars(string text) {
        // Runs on the decoded text, so "%5C" or "%0A" is refused once decoded.
        foreach (var character in text) {
            if (character == '\\' || character < 0x20 || character == 0x7f) return true;
        }
        return false;
    }

    /// <summary>
    /// A segment counts only when it is exactly "." or "..". So "/a/../b" is caught, but "/a/..b"
    /// and "/a/.../b" are not.
    /// </summary>
    private static bool HasDotSegment(string path) {
        foreach (var segment in path.Split('/')) {
            if (segment is "." or "..") return true;
        }
        return false;
    }

    /// <summary>
    /// Example: in "x=1&amp;%70rofile=work" the second name decodes to "profile" and matches. A
    /// bare "profile" with no '=' also counts. The match is case-sensitive.
    /// </summary>
    private static bool HasQueryParam(string rawQuery, string targetName) {
        if (string.IsNullOrEmpty(rawQuery)) return false;
        foreach (var item in rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var markerStart = item.IndexOf('=');
            var rawName = markerStart >= 0 ? item[..markerStart] : item;
            // Here '+' becomes a space before decoding, unlike in TryPercentDecode itself. A name
            // that fails to decode is compared as typed.
            var name = TryPercentDecode(rawName.Replace('+', ' ')) ?? rawName;
            if (string.Equals(name, targetName, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Lenient percent-decoder for route checks: "+" is literal and a malformed escape fails the caller.</summary>
    private static string? TryPercentDecode(string text) {
        // Text with no '%' comes back unchanged, including any '+'.
        if (!text.Contains('%')) return text;
        var bytes = new List<byte>(text.Length);
        var index = 0;
        while (index < text.Length) {
            var character = text[index];
            if (character == '%') {
                // A '%' needs two characters after it, so "%4" at the end of the text returns
                // null.
                if (index + 2 >= text.Length) return null;
                var high = HexVal(text[index + 1]);
                var low = HexVal(text[index + 2]);
                if (high < 0 || low < 0) return null;
                // Example: "%C3%A9" adds bytes C3 and A9, which decode together to "é". The extra
                // index step skips the two hex digits.
                bytes.Add((byte)((high << 4) | low));
                index += 2;
            } else if (character < 0x80) {
                bytes.Add((byte)character);
            } else {
                // A raw non-ASCII character is re-encoded to its UTF-8 bytes, so it sits correctly
                // beside escaped bytes in the same buffer.
                var length = char.IsHighSurrogate(character) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]) ? 2 : 1;
                bytes.AddRange(Encoding.UTF8.GetBytes(text.ToCharArray(index, length)));
                index += length - 1;
            }
            index++;
        }
        try {
            // The throwing decoder raises DecoderFallbackException on an invalid sequence such as
            // a lone "%C3", and that is caught below and returned as null.
            return new UTF8Encoding(false, true).GetString(bytes.ToArray());
        } catch (DecoderFallbackException) {
            return null;
        }
    }

    /// <summary>
    /// Returns a hex digit's value or -1; the decoder treats -1 as a malformed escape.
    /// </summary>
    private static int HexVal(char c) =>
        c is >= '0' and <= '9' ? c - '0'
        : c is >= 'a' and <= 'f' ? c - 'a' + 10
        : c is >= 'A' and <= 'F' ? c - 'A' + 10
        : -1;
}
