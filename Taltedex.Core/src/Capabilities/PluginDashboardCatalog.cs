/*
 * Reads plugin dashboard manifests into pages a launcher can host, skipping pages with no tab,
 * pages told to stay off the tab bar and pages the bot's own dashboard already shows. Read walks a
 * JSON array and keeps what ReadRow accepts. AssetPath builds the escaped dashboard URL for a
 * page's files. Each page maps its Lucide icon name to an SF Symbol and a Fluent glyph through two
 * tables that share one key normalisation. A separate extension decides from a catalog entry's
 * description alone whether the entry adds a dashboard page.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>A dashboard page a plugin registered, from <c>dashboard-plugins/&lt;name&gt;/manifest.json</c>
/// plus its sidecar enable/disable override. The dashboard is where these tabs
/// exist; this is what lets a launcher host a Hub that shows them.</summary>
public sealed record PluginDashboardPage(
    string Name, string Label, string Description, string Icon, string TabPath,
    string Entry, string? Css, bool HasApi, string Source, string Version)
{
    /// <summary>These ship inside the bot's own dashboard, where the launcher already
    /// shows them, so the Hub steps around them.</summary>
    public static readonly IReadOnlySet<string> ShownNatively =
        new HashSet<string>(StringComparer.Ordinal) { "kanban" };

    /// <summary>
    /// The plugin name doubles as the identity, so two manifests with the same name give pages with
    /// the same Id.
    /// </summary>
    public string Id => Name;

    /// <summary>The SF Symbol for this page's Lucide icon.</summary>
    public string Symbol => SymbolForLucide(Icon);

    /// <summary>The Fluent Icons codepoint for this page's Lucide icon.</summary>
    public string Glyph => GlyphForLucide(Icon);

    /// <summary>The dashboard's own URL for one of a plugin's files, with an optional
    /// profile prefix. "." and ".." segments are dropped.</summary>
    public static string AssetPath(string name, string file, string profile)
    {
        // An empty or "default" profile adds no prefix. Any other profile becomes an escaped
        // "@profile/" directory in front of the plugin name.
        string dir = string.IsNullOrEmpty(profile) || profile == "default"
            ? ""
            : "@" + Segment(profile) + "/";
        // Empty pieces from doubled or trailing slashes are removed, and so are "." and ".."
        // pieces. They are dropped rather than resolved, so "dist/../app.js" yields "dist/app.js".
        var parts = file.Split('/', StringSplitOptions.RemoveEmptyEntries)
                        .Where(s => s is not "." and not "..")
                        .Select(Segment);
        // For example, name "my plugin", file "./dist/app.js" and profile "work" give
        // "/dashboard-plugins/@work/my%20plugin/dist/app.js". Each piece is escaped on its own, so
        // the slashes that join them survive.
        return $"/dashboard-plugins/{dir}{Segment(name)}/{string.Join("/", parts)}";
    }

    /// <summary>One segment, as a URL component: slashes and #, ?, % too.</summary>
    private static string Segment(string text) => Uri.EscapeDataString(text);

    public static List<PluginDashboardPage> Read(string json) => Read(J.Parse(json));

    /// <summary>
    /// Anything but a JSON array, null included, yields an empty list. Within an array, rows that
    /// ReadRow rejects are dropped and the rest keep their order.
    /// </summary>
    public static List<PluginDashboardPage> Read(JsonNode? root)
    {
        if (root is not JsonArray arr) return [];
        var pages = new List<PluginDashboardPage>();
        foreach (var item in arr)
            if (ReadRow(item) is { } page) pages.Add(page);
        return pages;
    }

    /// <summary>One manifest, or null when there is nothing for a launcher to host:
    /// no tab, asked to stay off it, or a bundled page that ships in-tree.</summary>
    public static PluginDashboardPage? ReadRow(JsonNode? row)
    {
        // Both name and entry are required. The ShownNatively check that follows is ordinal, so
        // only the exact lowercase "kanban" is skipped.
        var name = J.Text(row, "name");
        var entry = J.Text(row, "entry");
        if (name is null || entry is null) return null;
        // Checked before the tab: these declare one like any other, and deciding on
        // that alone is what offers the Kanban a second place to be where it already is.
        if (ShownNatively.Contains(name)) return null;

        // A manifest with no tab object declares nothing to host.
        var tab = J.Obj(row, "tab");
        if (tab is null) return null;
        // Only a hidden value read as true hides the tab; a missing or false value keeps it.
        if (J.Bool(tab, "hidden") == true) return null;
        // An override that is present and not JSON null excludes the page unless J.Bool reads it
        // as false. Only a missing, null or false override lets the page through.
        if (J.Get(tab, "override") is { } o
            && o.GetValueKind() != System.Text.Json.JsonValueKind.Null
            && J.Bool(tab, "override") != false) return null;
        // The tab path is required, and below it gains a leading slash when it lacks one, so
        // "notes" becomes "/notes".
        var path = J.Text(tab, "path");
        if (path is null) return null;

        // Optional text falls back to an empty string, and a missing label falls back to
        // DisplayName.Title of the name. HasApi is true only when has_api reads as true.
        return new PluginDashboardPage(
            Name: name,
            Label: J.Text(row, "label") ?? DisplayName.Title(name),
            Description: J.Str(row, "description") ?? "",
            Icon: J.Text(row, "icon") ?? "",
            TabPath: path.StartsWith('/') ? path : "/" + path,
            Entry: entry,
            Css: J.Text(row, "css"),
            HasApi: J.Bool(row, "has_api") == true,
            Source: J.Text(row, "source") ?? "",
            Version: J.Str(row, "version") ?? "");
    }

    // Lucide names compared with dashes and underscores removed, so "layout-dashboard"
    // and "layout_dashboard" both find their mark.
    private static string NormalizeIconKey(string icon) =>
        icon.ToLowerInvariant().Replace("-", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal);

    /// <summary>
    /// Keys are stored already normalised, lowercase with no dashes or underscores, so spellings
    /// such as "bar-chart", "chart-bar" and "chart-column" all reach the same symbol.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LucideSymbols = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["database"] = "cylinder.split.1x2", ["brain"] = "brain", ["book"] = "book", ["bookopen"] = "book",
        ["library"] = "books.vertical", ["filetext"] = "doc.text", ["file"] = "doc", ["folder"] = "folder",
        ["notebook"] = "book.closed", ["notebookpen"] = "book.closed", ["barchart"] = "chart.bar",
        ["barchart3"] = "chart.bar", ["chartbar"] = "chart.bar", ["chartcolumn"] = "chart.bar",
        ["linechart"] = "chart.xyaxis.line", ["chartline"] = "chart.xyaxis.line", ["piechart"] = "chart.pie",
        ["activity"] = "waveform.path.ecg", ["gauge"] = "gauge.with.dots.needle.33percent", ["trophy"] = "trophy",
        ["award"] = "rosette", ["star"] = "star", ["globe"] = "globe", ["network"] = "point.3.connected.trianglepath.dotted",
        ["share2"] = "point.3.connected.trianglepath.dotted", ["calendar"] = "calendar", ["clock"] = "clock",
        ["history"] = "clock.arrow.circlepath", ["timer"] = "timer", ["kanban"] = "rectangle.split.3x1",
        ["layoutdashboard"] = "square.grid.2x2", ["layoutgrid"] = "square.grid.2x2", ["listtodo"] = "checklist",
        ["list"] = "list.bullet", ["checksquare"] = "checkmark.square", ["search"] = "magnifyingglass",
        ["settings"] = "gearshape", ["wrench"] = "wrench.and.screwdriver", ["terminal"] = "terminal",
        ["code"] = "chevron.left.forwardslash.chevron.right", ["bot"] = "cpu", ["cpu"] = "cpu",
        ["sparkles"] = "sparkles", ["messagesquare"] = "bubble.left", ["messagecircle"] = "bubble.left",
        ["mail"] = "envelope", ["users"] = "person.2", ["user"] = "person", ["image"] = "photo",
        ["camera"] = "camera", ["music"] = "music.note", ["mic"] = "mic", ["shield"] = "shield",
        ["lock"] = "lock", ["key"] = "key", ["smartphone"] = "iphone", ["monitor"] = "display",
        ["map"] = "map", ["compass"] = "safari", ["zap"] = "bolt", ["flame"] = "flame", ["heart"] = "heart",
        ["dollarsign"] = "dollarsign.circle", ["wallet"] = "wallet.bifold", ["package"] = "shippingbox",
        ["puzzle"] = "puzzlepiece.extension", ["layers"] = "square.3.layers.3d",
    };

    /// <summary>
    /// Looks up the normalised key, so "Bar-Chart-3" becomes "barchart3" and finds "chart.bar". An
    /// empty or unknown name falls back to "square.grid.2x2".
    /// </summary>
    public static string SymbolForLucide(string icon) =>
        LucideSymbols.TryGetValue(NormalizeIconKey(icon), out var s) ? s : "square.grid.2x2";

    /// <summary>
    /// Holds the same normalised keys as LucideSymbols, so a key added to only one table changes
    /// only that one mapping. Several names share a codepoint here, so icons that differ as symbols
    /// can look alike as glyphs.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> LucideGlyphs = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["database"] = "\uEE94", ["brain"] = "\uE8F1", ["book"] = "\uE82D", ["bookopen"] = "\uE82D",
        ["library"] = "\uE8F1", ["filetext"] = "\uE8A5", ["file"] = "\uE7C3", ["folder"] = "\uE8B7",
        ["notebook"] = "\uE82D", ["notebookpen"] = "\uE70F", ["barchart"] = "\uE9D2", ["barchart3"] = "\uE9D2",
        ["chartbar"] = "\uE9D2", ["chartcolumn"] = "\uE9D2", ["linechart"] = "\uE9D9", ["chartline"] = "\uE9D9",
        ["piechart"] = "\uEB05", ["activity"] = "\uE9D9", ["gauge"] = "\uEC4A", ["trophy"] = "\uE734",
        ["award"] = "\uE734", ["star"] = "\uE734", ["globe"] = "\uE774", ["network"] = "\uE968",
        ["share2"] = "\uE72D", ["calendar"] = "\uE787", ["clock"] = "\uE823", ["history"] = "\uE81C",
        ["timer"] = "\uE916", ["kanban"] = "\uF0E2", ["layoutdashboard"] = "\uF0E2", ["layoutgrid"] = "\uF0E2",
        ["listtodo"] = "\uE762", ["list"] = "\uE8FD", ["checksquare"] = "\uE73A", ["search"] = "\uE721",
        ["settings"] = "\uE713", ["wrench"] = "\uE90F", ["terminal"] = "\uE756", ["code"] = "\uE943",
        ["bot"] = "\uE99A", ["cpu"] = "\uE950", ["sparkles"] = "\uE945", ["messagesquare"] = "\uE8BD",
        ["messagecircle"] = "\uE8BD", ["mail"] = "\uE715", ["users"] = "\uE716", ["user"] = "\uE77B",
        ["image"] = "\uEB9F", ["camera"] = "\uE722", ["music"] = "\uE8D6", ["mic"] = "\uE720",
        ["shield"] = "\uEA18", ["lock"] = "\uE72E", ["key"] = "\uE8D7", ["smartphone"] = "\uE8EA",
        ["monitor"] = "\uE7F4", ["map"] = "\uE707", ["compass"] = "\uE707", ["zap"] = "\uE945",
        ["flame"] = "\uE945", ["heart"] = "\uEB51", ["dollarsign"] = "\uE8C7", ["wallet"] = "\uE8C7",
        ["package"] = "\uE7B8", ["puzzle"] = "\uEA86", ["layers"] = "\uE81E",
    };

    /// <summary>
    /// Uses the same normalisation as SymbolForLucide. An empty or unknown name falls back to the
    /// codepoint that the kanban and layout keys also use.
    /// </summary>
    public static string GlyphForLucide(string icon) =>
        LucideGlyphs.TryGetValue(NormalizeIconKey(icon), out var s) ? s : "\uF0E2";
}

/// <summary>Finds dashboard pages that a catalog entry only mentions in its description.</summary>
public static class PluginDashboardCatalogExtensions
{
    /// <summary>
    /// Lowercase phrases matched as plain substrings; one match anywhere in the description is
    /// enough.
    /// </summary>
    private static readonly string[] DashboardPhrases =
    [
        "dashboard tab", "dashboard page", "dashboard-only", "dashboard only",
        "dashboard plugin", "dashboard and desktop plugin",
        "from the taltedex dashboard", "for the taltedex dashboard",
        "in the taltedex dashboard", "taltedex dashboard and desktop",
    ];

    /// <summary>Plugins whose description says they add a dashboard tab.
    /// Nothing is guessed from the plugin's own name.</summary>
    public static bool AddsDashboardPage(this PluginCatalogEntry entry)
    {
        // Lowercasing with the invariant culture and comparing ordinally makes the match ignore
        // case the same way under any locale, so "Adds a Dashboard Tab" matches. Wording outside
        // the list, such as "a tab in the dashboard", does not match.
        var words = entry.Description.ToLowerInvariant();
        return DashboardPhrases.Any(p => words.Contains(p, StringComparison.Ordinal));
    }
}
