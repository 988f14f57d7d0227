/*
 * Static data and formatting helpers for the app directory. Popular sets the card order: the first
 * PopularShown cards appear before any search, and Hero is a shorter list for the setup dialog.
 * Categories groups slugs for display, and a slug can sit in more than one group, as linear and
 * notion both do. TryIt looks a slug up in the private prompt table and falls back to a generic
 * prompt built from the display name. NameList shortens four or more names to the first two plus a
 * count, so five names give "A, B and 3 more". ParseDate feeds ConnectedDate, and both return
 * empty results instead of throwing on bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Taltedex.Core.Composio;

/// <summary>
/// A group of apps in the directory.
/// </summary>
public sealed record ComposioCategory(string Id, string Title, string Glyph, uint Color, IReadOnlyList<string> Slugs);

/// <summary>
/// The app directory: what shows, what it's grouped under, and what to try first.
/// </summary>
public static class ComposioCatalog
{
    /// <summary>
    /// The apps most people reach for, in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> Popular = [
        "gmail", "googlecalendar", "googledrive", "slack", "github", "notion",
        "outlook", "googlesheets", "linear", "dropbox", "hubspot", "googledocs", "jira", "asana", "trello", "zoom",
    ];

    /// <summary>The cards shown before the search field has been used once.</summary>
    public const int PopularShown = 8;

    /// <summary>
    /// The first few, for the setup dialog.
    /// </summary>
    public static readonly IReadOnlyList<string> Hero = ["gmail", "googlecalendar", "github", "slack", "notion"];

    /// <summary>
    /// Reached only through TryIt. Lookup uses the default ordinal, case-sensitive comparer, so a
    /// slug must match exactly. Popular apps with no entry here, such as dropbox, zoom or asana,
    /// get the generic prompt. gmail and outlook share the same pair of prompts.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Prompts =
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["gmail"] = ["What’s new in my inbox today?", "Draft a reply to my latest email"],
            ["outlook"] = ["What’s new in my inbox today?", "Draft a reply to my latest email"],
            ["googlecalendar"] = ["What’s on my calendar tomorrow?", "Find a free hour this week"],
            ["googledrive"] = ["Find my most recent documents", "What’s in my shared folders?"],
            ["googledocs"] = ["Summarize my latest document", "Start a new doc with meeting notes"],
            ["googlesheets"] = ["What’s in my most recent spreadsheet?", "Add a row to my latest sheet"],
            ["slack"] = ["What did I miss in Slack today?", "Draft a message to my team"],
            ["github"] = ["What pull requests need my review?", "Summarize my open issues"],
            ["notion"] = ["Find my most recent Notion pages", "Add a to-do to my Notion"],
            ["linear"] = ["What issues are assigned to me?", "Create an issue for a bug I found"],
            ["jira"] = ["What issues are assigned to me?", "Summarize this sprint"],
            ["hubspot"] = ["Show my newest contacts", "Which deals closed this month?"],
        };

    /// <summary>What people reach for, grouped so a scan is quick. Order is display order.</summary>
    public static readonly IReadOnlyList<ComposioCategory> Categories = [
        new ComposioCategory("email", "Email & Calendar", "\uE715", 0xD93025, ["gmail", "googlecalendar", "outlook", "calendly", "cal", "mailchimp", "sendgrid"]),
        new ComposioCategory("docs", "Docs & Files", "\uE8A5", 0x1A5FD0, ["googledrive", "googledocs", "googlesheets", "notion", "dropbox", "box", "one_drive", "airtable", "confluence"]),
        new ComposioCategory("chat", "Chat & Meetings", "\uE8BD", 0x248A3D, ["slack", "discord", "microsoft_teams", "zoom", "telegram", "whatsapp"]),
        new ComposioCategory("dev", "Developer Tools", "\uE943", 0x3A3A3C, ["github", "gitlab", "linear", "jira", "sentry", "vercel", "supabase", "bitbucket"]),
        new ComposioCategory("sales", "Sales & CRM", "\uE821", 0xB45309, ["hubspot", "salesforce", "pipedrive", "attio", "apollo", "zoho"]),
        new ComposioCategory("tasks", "Tasks & Projects", "\uE762", 0x6D28D9, ["asana", "trello", "todoist", "clickup", "monday", "linear", "notion"]),
    ];

    /// <summary>
    /// Suggested prompts for this app, else a generic one.
    /// </summary>
    public static IReadOnlyList<string> TryIt(string slug, string name) =>
        Prompts.TryGetValue(slug, out var prompts) ? prompts : [$"What can you do with {name}?"];

    /// <summary>
    /// A short list, with the count past two.
    /// </summary>
    public static string NameList(IReadOnlyList<string> names) => names.Count switch
    {
        <= 0 => "",
        1 => names[0],
        2 => $"{names[0]} and {names[1]}",
        3 => $"{names[0]}, {names[1]} and {names[2]}",
        _ => $"{names[0]}, {names[1]} and {names.Count - 2} more",
    };

    /// <summary>
    /// Turns Composio's <c>2026-07-17T19:31:04.071Z</c> into a <see cref="DateTimeOffset"/>.
    /// </summary>
    public static DateTimeOffset? ParseDate(string? iso)
    {
        // Null, empty and whitespace-only input return null before any parse is attempted.
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Parsing uses the invariant culture, so the result doesn't depend on the viewer's locale.
        // RoundtripKind keeps a trailing Z as UTC. Text that fails to parse gives null instead of
        // an exception.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date) ? date : null;
    }

    /// <summary>When the account was connected, in the viewer's time zone.</summary>
    public static string ConnectedDate(string? iso, bool shortFormat = false, CultureInfo? culture = null)
    {
        // A missing or unparseable timestamp yields an empty string, so callers can show nothing
        // without a separate check.
        if (ParseDate(iso) is not { } date) return "";
        // The short form drops the year, for places where space is tight.
        var format = shortFormat ? "MMM d" : "MMM d, yyyy";
        // ToLocalTime moves the UTC instant into the machine's zone, so an account connected late
        // in the UTC day can show the next day's date in zones ahead of UTC. Month names follow
        // the given culture, else the current one.
        return date.ToLocalTime().ToString(format, culture ?? CultureInfo.CurrentCulture);
    }
}
