namespace Taltedex.Core.Browser;

// Which row is THIS card's browser, and the words every chrome shows. One
// place, so the corner card and the full sidebar never describe a shared
// browser two different ways.
public static class BrowserCard
{
    // The row for this card. Own rows read as-is; other bots' busy browsers on
    // the same profile borrow its name/site while the daemon marks the card
    // working (a member idle on the same profile just hands the card the shared
    // browser instead)—without stealing another chat's Control Browser.
    public static BrowserRow? Row(BrowserRow? row, BrowserRow? showing, bool turnRunning)
    {
        // A row that is in use always wins, whether or not a turn is running.
        if (row is { InUse: true }) return row;
        if (!turnRunning || showing is null) return null;
        // When this card has its own row and it is a different browser from the one showing,
        // borrow nothing.
        if (row is not null && row.Id != showing.Id) return null;
        // Returns a copy marked Active so it reads as working. The daemon's row is left as it was.
        return (row ?? showing) with { Active = true };
    }

    // The words a chrome shows for a browser this bot is meant to use. The bar
    // and the window titlebar and the sidebar read this. A handback still reads
    // "Handing you the browser…" even when someone in the family is using it—it
    // may be heading back to us. One place, so those chromes can't disagree.
    public static string Words(BrowserRow row, string name)
    {
        // Ask only outranks the control wording while the bot holds control. Waiting and Person
        // text wins otherwise.
        if (row.Ask is not null && row.Control == BrowserControl.Bot)
            return name + " needs you in its browser";
        return row.Control switch
        {
            BrowserControl.Waiting => "Handing you the browser…",
            BrowserControl.Person => "You’re using " + name + "’s browser",
            _ => BrowserAddress.Parse(row.Url).Host is { Length: > 0 } host and not "New Tab"
                ? "Browsing " + host
                : "Using its browser",
        };
    }

    // The browser this bot is about: the newest row on its profile that it
    // drives now or that it opened itself. Someone else's borrowed browser
    // mustn't mirror as THIS bot's browser. Null by default (and without a
    // profile), not any browser live on the machine.
    public static BrowserRow? BotRow(IEnumerable<BrowserRow> rows, string profile,
        IReadOnlySet<string>? ownChats) =>
        rows.OrderByDescending(r => r.AgentAt)
            .FirstOrDefault(row => row.Profile == profile
                && (row.Ask is not null
                    || row.Control != BrowserControl.Bot
                    || ownChats is null
                    || ownChats.Contains(row.Driver)));

    // The one line the sidebar shows for a browser this bot means to use:
    // active while it's driving OR someone's mid-conversation in it (ask).
    public static string? StatusLine(BrowserRow? row)
    {
        if (row is not { InUse: true }) return null;
        if (row.Ask is not null && row.Control == BrowserControl.Bot)
            return "Needs you in its browser";
        return row.Control switch
        {
            BrowserControl.Person => "You’re using its browser",
            BrowserControl.Waiting => "Handing you its browser…",
            _ => WebHost(row.Url) is { } host ? "Browsing " + host : "Using its browser",
        };
    }

    /// <summary>
    /// Only absolute http or https URLs yield a host. For example, about:blank gives null, and the
    /// line falls back to "Using its browser".
    /// </summary>
    public static string? WebHost(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme.ToLowerInvariant() is "http" or "https")
        && !string.IsNullOrEmpty(uri.Host)
        && BrowserAddress.Parse(url).Host is { Length: > 0 } host and not "New Tab"
            ? host
            : null;
}
