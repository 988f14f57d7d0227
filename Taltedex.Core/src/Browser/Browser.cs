#pragma warning disable CS1591, IDE0130, IDE0066
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Browser;
public static class BrowserViewerReopenRule
{
    /// <summary>
    /// With no viewer shown, one is always opened. A window this viewer doesn't own, or one that is
    /// leaving, is left as it is. Otherwise the window is replaced when the shown address differs
    /// from the asked one (ordinal comparison), or just brought to the front.
    /// </summary>
    public static BrowserViewerReopen Decide(string? shown, bool leaving, string? asked, bool ownWindow)
    {
        if (shown is null)
            return BrowserViewerReopen.Open;
        if (!ownWindow || leaving)
            return BrowserViewerReopen.Ignore;
        return shown != asked ? BrowserViewerReopen.Replace : BrowserViewerReopen.Front;
    }
}

public static class BrowserSetupPrompt
{
    /// <summary>
    /// The install commands in Text and Update spell this path out; keep them in step with it.
    /// </summary>
    public const string Source = "valnetro/ixdazo-plugins/ixdazo-browser";

    public const string InstallTitle = "Install the IxdaZo browser add-on on this Taltedex.";
    public const string UpdateTitle = "Update the IxdaZo browser add-on on this Taltedex.";

    public const string CouldNotSend = "Couldn’t send the request to the bot. Try again.";

    public const string Text =
        "Please install IxdaZo's browser plugin on this Taltedex, so I can watch a bot's browser from this PC " +
        "and take it over when it needs me. Do it yourself with your terminal tools; ask me only for what you " +
        "can't do.\r\n\r\n" +
        "1. This plugin used to be called dispatch-browser. If taltedex plugins list shows dispatch-browser for the main " +
        "profile, remove it first so two copies never both run: note which platform_toolsets lists in the main config.yaml " +
        "include browser, run taltedex plugins remove dispatch-browser, and if that took browser out of any of those lists, " +
        "put it back. Leave its copies in other profiles alone: the new plugin switches them off itself and keeps each bot's browser.\r\n\r\n" +
        "2. Install it once, for the main profile: run " +
        "taltedex plugins install valnetro/ixdazo-plugins/ixdazo-browser --enable. Once the server restarts, the plugin " +
        "adds itself to every other bot profile (and to bots made later) and gives each bot a Chrome of its own, so don't " +
        "install it per profile. If it says ixdazo-browser is already installed, run the same command again with --force " +
        "added, to replace the older copy. If Taltedex's security scan blocks the install, stop and show me what it found. " +
        "Don't work around the scan.\r\n\r\n" +
        "3. An older test version of this plugin replaced the bots' browser tools with a Chrome extension. " +
        "If any config.yaml on this computer (the main one and each profile's) has " +
        "plugins.entries.dispatch-browser.granted_capabilities, remove that entry, and if its browser.backend is 'off', " +
        "ask me what it was before changing it. Leave everything else in those files alone.\r\n\r\n" +
        "4. Check it: taltedex plugins list --enabled must list ixdazo-browser, version 3.4 or newer, and not dispatch-browser. " +
        "Each bot's browser is a headless Google Chrome (or Chromium): if neither is installed on this computer, tell me.\r\n\r\n" +
        "5. Taltedex loads a plugin's web routes only when its web server starts, and its hooks when a gateway starts, so restart " +
        "the server IxdaZo connects to (taltedex dashboard or taltedex serve) and the messaging gateway if one runs. Find how each " +
        "runs first (whether a launchd, systemd or other service manages it), then restart it the same way, keeping its arguments " +
        "and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the restart in " +
        "the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; " +
        "<restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, " +
        "cron, a systemd timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me " +
        "out. Don't restart anything else.\r\n\r\n" +
        "When you're done, tell me in a sentence or two what you did.";

    public const string Update =
        "Please update IxdaZo's browser plugin (ixdazo-browser) on this Taltedex to version 3.10.0 or newer, so popups, sign-in " +
        "windows and boxes a page shows reach this PC when I take over a bot's browser. Do it yourself with your terminal tools; ask me " +
        "only for what you can't do.\r\n\r\n" +
        "1. Update it for the main profile only: run taltedex plugins update ixdazo-browser. If that can't update it, run taltedex plugins install " +
        "valnetro/ixdazo-plugins/ixdazo-browser --enable --force instead. Once the server restarts, the plugin copies itself to " +
        "every other bot profile, so don't update it per profile. If Taltedex's security scan blocks it, stop and show me what it found. " +
        "Don't work around the scan.\r\n\r\n" +
        "2. Check it: taltedex plugins list --enabled must list ixdazo-browser, version 3.10.0 or newer.\r\n\r\n" +
        "3. Taltedex loads a plugin's web routes only when its web server starts, so restart the server IxdaZo connects to (taltedex dashboard " +
        "or taltedex serve). Find how it runs first (whether a launchd, systemd or other service manages it), then restart it the same way, " +
        "keeping its arguments and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the " +
        "restart in the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; " +
        "<restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, cron, a systemd " +
        "timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me out. Don't restart anything " +
        "else.\r\n\r\n" +
        "When you're done, tell me in a sentence or two what you did.";

    public static string NoMainBot => "Couldn’t find the main bot on the computer running Taltedex. Open Bots and try again.";
}

// JSON lido do bridge tem forma desconhecida por contrato: lê por chave tolerando
// campo ausente ou tipo errado (devolve nulo), em vez de jogar exceção por propriedade malformada.
internal static class BrowserJson
{
    public static string AsString(JsonNode node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    public static string Str(JsonNode node, string key) =>
        node is JsonObject obj && obj.TryGetPropertyValue(key, out var value) ? AsString(value) : null;

    /// <summary>
    /// Only JSON true or false count. The string "true" gives null.
    /// </summary>
    public static bool? Bool(JsonNode node, string key) =>
        node is JsonObject obj && obj.TryGetPropertyValue(key, out var value) && value is JsonValue jv
            ? (jv.GetValueKind() == JsonValueKind.True ? true : jv.GetValueKind() == JsonValueKind.False ? false : null)
            : null;

    public static double? Double(JsonNode node, string key)
    {
        if (node is not JsonObject obj || !obj.TryGetPropertyValue(key, out var value) || value is not JsonValue jv)
            return null;
        // Numeric strings are parsed with the invariant culture, so "1.5" reads the same on any PC
        // locale.
        if (jv.GetValueKind() == JsonValueKind.String)
            return double.TryParse(jv.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        return jv.GetValueKind() == JsonValueKind.Number ? jv.GetValue<double>() : null;
    }

    public static int? Int(JsonNode node, string key)
    {
        double? value = Double(node, key);
        // NaN, infinities and values outside int range give null instead of overflowing. The cast
        // truncates toward zero: 3.9 gives 3 and -2.5 gives -2.
        return value is { } d && double.IsFinite(d)
            && d >= int.MinValue && d <= int.MaxValue
                ? (int)d
                : null;
    }

    /// <summary>
    /// max must not be negative.
    /// </summary>
    public static string Prefix(string text, int max) => text.Length <= max ? text : text[..max];
}

public abstract record PreviewTarget
{
    public sealed record Page(Uri Url) : PreviewTarget;
    public sealed record File(string Path) : PreviewTarget;
    public sealed record Unreachable(string Address) : PreviewTarget;

    /// <summary>
    /// The private constructor keeps the three nested records as the only cases, so switches over
    /// PreviewTarget can cover them all.
    /// </summary>
    private PreviewTarget()
    {
    }

    public static PreviewTarget Parse(string raw)
    {
        var cleaned = raw.Trim().Trim('`').Trim();
        // Paths starting with "~" are kept as typed, without expanding the home folder.
        if (cleaned.StartsWith('/') || cleaned.StartsWith('~'))
            return new File(cleaned);

        if (cleaned.StartsWith("file://", StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(cleaned, UriKind.Absolute, out var fileUri))
            return new File(Uri.UnescapeDataString(fileUri.AbsolutePath));

        var candidate = cleaned.Contains("://", StringComparison.Ordinal) ? cleaned : (IsLoopback(cleaned) ? "http://" : "https://") + cleaned;
        // Any scheme other than http or https, or an address with no host, is kept as the cleaned
        // text and not shown.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host))
            return new Unreachable(cleaned);
        return IsLoopback(uri.Host) ? new Unreachable(cleaned) : new Page(uri);
    }

    // Localhost no Mac/Linux do bot. O browser do PC só alcança localhost desse PC.
    public static bool IsLoopback(string text)
    {
        var value = text.ToLowerInvariant();
        var slash = value.IndexOf('/');
        var authority = slash < 0 ? value : value[..slash];
        // A bracketed IPv6 authority keeps its port, so "[::1]:3000" only matches through the
        // StartsWith check below. Other hosts drop the port here: "localhost:3000/app" gives
        // "localhost".
        var host = authority.StartsWith('[') ? authority : authority.Split(':')[0];
        return host is "localhost" or "127.0.0.1" or "0.0.0.0" or "[::1]" or "::1" ||
            host.StartsWith("[::1]", StringComparison.Ordinal) || host.EndsWith(".localhost", StringComparison.Ordinal);
    }

    public static string UnreachableNotice(string address, string bot) =>
        $"{bot} opened {address}, a page on its own computer. It can’t be shown on this PC.";
}

public sealed record PreviewPage(string Url, string Title, string Text);

public static class PreviewTabRules
{
    public const int MaxChars = 24_000;

    // Pagina só o texto já capturado (start/count relativos ao retrato já tomado).
    public static string Answer(PreviewPage page, int? start, int? count)
    {
        var total = page.Text.Length;
        // Start is clamped to 0..total and count to 1..MaxChars, defaulting to MaxChars. With
        // 50,000 chars, start 40,000 and no count, the slice is 40,000..50,000 and end is 50,000,
        // which the caller can pass back as the next start. A start past the end gives empty text,
        // not an error. Counts are UTF-16 chars.
        var from = Math.Max(0, Math.Min(start ?? 0, total));
        var size = Math.Min(Math.Max(1, count ?? MaxChars), MaxChars);
        var to = Math.Max(from, Math.Min(from + size, total));
        return JsonSerializer.Serialize(new
        {
            end = to,
            kind = "url",
            start = from,
            text = page.Text[from..to],
            title = page.Title,
            total_chars = total,
            url = page.Url,
        });
    }

    public static string Site(Uri url)
    {
        var host = string.IsNullOrEmpty(url.Host) ? url.AbsoluteUri : url.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    // host/caminho: esquema e consulta não contam.
    public static bool SameUrl(Uri a, Uri b) =>
        string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.AbsolutePath.Trim('/'), b.AbsolutePath.Trim('/'), StringComparison.Ordinal);

    /// <summary>
    /// Only an address that parses to a reachable page can match. Files and loopback addresses
    /// never do.
    /// </summary>
    public static bool Matches(Uri current, string address) =>
        PreviewTarget.Parse(address) is PreviewTarget.Page { Url: var wanted } && SameUrl(wanted, current);
}
