using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Capabilities;

/// <summary>One entry in the user's MCP catalog.</summary>
/// <param name="Name">The registered server name.</param>
/// <param name="Source">Where it came from, or `""` when unknown.</param>
/// <param name="Installed">Whether the server is present as built.</param>
/// <param name="Transport">`"stdio"` unless the snapshot says otherwise; the `Url`
/// carries an http MCP's endpoint.</param>
/// <param name="ConnectorSlug">The catalog row's own slug — the logo lookup
/// (<see cref="McpCatalog.LogoSlugs"/>) starts here.</param>
public sealed record McpCatalogEntry(
    string Name,
    string Description,
    string? ConnectorSlug,
    string Source,
    string Transport,
    string AuthType,
    IReadOnlyList<McpCatalogEntry.EnvKey> RequiredEnv,
    string? Command,
    IReadOnlyList<string> Args,
    string? Url,
    string? InstallUrl,
    string PostInstall,
    bool Installed,
    bool Enabled)
{
    /// <summary>What the tile shows: the curated map
    /// (<see cref="McpCatalog.Titles"/>) by connector slug or name, else the registered
    /// name title-cased.</summary>
    public string Title => McpCatalog.Title(ConnectorSlug, Name);

    /// <summary>`oauth` brands connect through the button; the rest get a key form.</summary>
    public bool NeedsSignIn => AuthType == "oauth";

    /// <summary>Tiles that carry an `install_url` need to be built first.</summary>
    public bool NeedsBuild => InstallUrl is not null;

    /// <summary>Case-insensitive search over title, name, and description (empty
    /// query ≡ show everything).</summary>
    public bool Matches(string query)
    {
        // A whitespace-only query counts as empty and matches every entry.
        string q = query.Trim();
        return q.Length == 0
            || Title.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || Description.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The description with a leading restatement of the display title
    /// stripped (entries that open with `"GitHub: Manage…"`), the remainder capitalized.</summary>
    public string ShortDescription
    {
        get
        {
            string text = Description.Trim();
            // Tries the curated title before the second form of the name. The first prefix and
            // separator pair that matches wins: "GitHub: manage repos" becomes "Manage repos".
            foreach (string prefix in new[] { Title, DisplayName.Title(Name) })
            {
                // An empty prefix would turn the check into "starts with a separator" and strip
                // it.
                if (prefix.Length == 0) continue;
                foreach (string sep in new[] { ": ", " — ", " - " })
                {
                    if (!text.StartsWith(prefix + sep, StringComparison.OrdinalIgnoreCase))
                        continue;
                    string rest = text[(prefix.Length + sep.Length)..];
                    // A description that is only the prefix and separator shortens to "". Only the
                    // first character is raised.
                    return rest.Length == 0 ? rest
                        : char.ToUpperInvariant(rest[0]) + rest[1..];
                }
            }
            return text;
        }
    }

    /// <summary>One declared credential (`{name, prompt, required}`); <see cref="Required"/>
    /// defaults to true when the snapshot omits it.</summary>
    public sealed record EnvKey(string Name, string Prompt, bool Required);
}

/// <summary>
/// The capabilities picker's MCP section: <see cref="Entries"/> reads the catalog out of
/// a JSON snapshot; the rest is presentation — per-service display titles, popularity
/// ordering and logo slug resolution.
/// </summary>
public static class McpCatalog
{
    /// <summary>Reads the `entries` list out of a catalog snapshot; entries without a
    /// `name` are skipped.</summary>
    public static List<McpCatalogEntry> Entries(JsonNode? value)
    {
        var entries = new List<McpCatalogEntry>();
        foreach (JsonNode? n in J.Arr(value, "entries") ?? [])
        {
            string? name = J.Text(n, "name");
            if (name == null) continue;
            // Env items without a name are dropped. The prompt falls back to the key name, and a
            // missing "required" means required.
            var envs = (J.Arr(n, "required_env") ?? [])
                .Select(e =>
                {
                    string? envName = J.Text(e, "name");
                    return envName == null
                        ? null
                        : new McpCatalogEntry.EnvKey(
                            envName,
                            J.Text(e, "prompt") ?? envName,
                            J.Bool(e, "required") ?? true);
                })
                .OfType<McpCatalogEntry.EnvKey>()
                .ToList();
            // Missing fields default to stdio transport, "none" auth, and not installed or
            // enabled.
            entries.Add(new McpCatalogEntry(
                Name: name,
                Description: J.Str(n, "description") ?? "",
                ConnectorSlug: J.Text(n, "connector_slug"),
                Source: J.Str(n, "source") ?? "",
                Transport: J.Text(n, "transport") ?? "stdio",
                AuthType: J.Text(n, "auth_type") ?? "none",
                RequiredEnv: envs,
                Command: J.Text(n, "command"),
                Args: [..(J.Arr(n, "args") ?? []).Select(a => J.AsString(a) ?? "")],
                Url: J.Text(n, "url"),
                InstallUrl: J.Text(n, "install_url"),
                PostInstall: J.Str(n, "post_install") ?? "",
                Installed: J.Bool(n, "installed") ?? false,
                Enabled: J.Bool(n, "enabled") ?? false));
        }
        return entries;
    }

    /// <summary>The tile text for one row: the curated map (<see cref="Titles"/>) by
    /// connector slug first, then by name; only the remainder gets the fallback —
    /// underscores and hyphens become spaces, words are title-cased, and an embedded
    /// `Mcp` word is normalized to `MCP`.</summary>
    public static string Title(string? connectorSlug, string name)
    {
        // The connector slug wins over the name, and keys match case-sensitively: a row named
        // "stripe_mcp" titles as "Stripe", but "Stripe_MCP" falls through to the generic casing.
        if (connectorSlug != null && Titles.TryGetValue(connectorSlug, out string? slugTitle))
            return slugTitle;
        if (Titles.TryGetValue(name, out string? title)) return title;
        // Only each word's first letter is raised, so "my-mcp_server" becomes "My Mcp Server" and
        // then "My MCP Server". RemoveEmptyEntries keeps w[0] in range, and an empty name yields
        // "".
        string titled = Regex.Replace(
            string.Join(' ', Regex.Replace(name, "[_-]+", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..])),
            @"\bMcp\b",
            "MCP");
        return titled;
    }

    /// <summary>Presentation-only titles for names that read better cased by service.</summary>
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["github"] = "GitHub", ["gitlab"] = "GitLab", ["stripe_mcp"] = "Stripe",
        ["sentry_mcp"] = "Sentry", ["vercel_mcp"] = "Vercel",
        ["hugging_face"] = "Hugging Face", ["n8n-official"] = "n8n",
        ["aws-knowledge"] = "AWS Knowledge", ["deepwiki"] = "DeepWiki",
        ["clickup"] = "ClickUp", ["circleci"] = "CircleCI", ["motherduck"] = "MotherDuck",
        ["paypal"] = "PayPal", ["wordpress-com"] = "WordPress.com",
        ["betterstack"] = "Better Stack", ["twelve-data"] = "Twelve Data",
        ["twilio-docs"] = "Twilio Docs", ["context7"] = "Context7",
        ["microsoft-learn"] = "Microsoft Learn", ["prisma-postgres"] = "Prisma Postgres",
        ["comfy-cloud"] = "Comfy Cloud", ["unreal-engine"] = "Unreal Engine",
        ["alltrails"] = "AllTrails", ["googlecalendar"] = "Google Calendar",
        ["googledrive"] = "Google Drive", ["googledocs"] = "Google Docs",
        ["googlesheets"] = "Google Sheets",
    };

    /// <summary>The popular-first lead order.</summary>
    public static readonly string[] LeadOrder =
    [
        "notion", "linear", "figma", "todoist", "asana", "airtable", "dropbox", "atlassian",
        "canva", "stripe", "supabase", "github", "gitlab", "miro", "monday", "clickup",
        "calendly", "sentry", "vercel", "netlify",
    ];

    /// <summary>Whether an env key wants an address: one of its underscore-separated
    /// words is URL, HOST or ENDPOINT.</summary>
    public static bool IsAddress(McpCatalogEntry.EnvKey key)
    {
        // Whole words only: "BASE_URL" and "db_host" count, but "URLS" and "BASEURL" do not.
        string[] words = key.Name.ToUpperInvariant().Split('_');
        return words.Contains("URL") || words.Contains("HOST") || words.Contains("ENDPOINT");
    }

    /// <summary>Sorts most-popular-first: names in <see cref="LeadOrder"/> lead in their
    /// given order, the rest follow, title as tiebreak. The catalog itself stays
    /// untouched — sorting is display-only.</summary>
    public static List<McpCatalogEntry> Ordered(IEnumerable<McpCatalogEntry> entries)
    {
        // ToDictionary throws if a name appears twice in LeadOrder. Ranks are looked up by exact
        // Name, then by Name without a "_mcp" suffix.
        Dictionary<string, int> rank = LeadOrder
            .Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i);
        // Unlisted names rank int.MaxValue, so they sort after every lead entry. The title
        // tiebreak uses the current culture, so ties may order differently per locale.
        return [.. entries
            .OrderBy(e => rank.GetValueOrDefault(e.Name,
                e.Name.EndsWith("_mcp") ? rank.GetValueOrDefault(e.Name[..^4], int.MaxValue) : int.MaxValue))
            .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Slugs to try for an entry's logo, in order and without duplicates:
    /// connector slug first, then the name and its separator variants, then the
    /// connector slug without a `_mcp` suffix.</summary>
    public static List<string> LogoSlugs(McpCatalogEntry entry)
    {
        var ordered = new List<string>();
        // Null and empty slugs are skipped. Duplicate checks are case-sensitive.
        void Add(string? s) { if (!string.IsNullOrEmpty(s) && !ordered.Contains(s)) ordered.Add(s); }
        Add(entry.ConnectorSlug);
        Add(entry.Name);
        // For "n8n-official" this adds "n8nofficial", then "n8n_official". Variants equal to an
        // earlier slug are dropped by Add.
        Add(Regex.Replace(entry.Name, @"[_-]", ""));
        Add(entry.Name.Replace('-', '_'));
        // Slicing with ^4 removes exactly "_mcp": "stripe_mcp" adds "stripe", which comes last so
        // the full slug is tried first.
        if (entry.ConnectorSlug is { } slug && slug.EndsWith("_mcp"))
            Add(slug[..^4]);
        return ordered;
    }
}
