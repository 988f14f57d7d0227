using System.Text.Json.Nodes;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// One plugin in the <c>plugins.json</c> registry behind the marketplace's
/// plugin section.
///
/// <para>A catalog entry is not an installed plugin: this is what the
/// marketplace offers. <see cref="Repo"/> is the https source the plugin is
/// installed from.</para>
/// </summary>
public sealed record PluginCatalogEntry(
    string Name,
    string Description,
    string Repo,
    string Sha,
    string Subdir,
    string Tier,
    PluginCatalogCategory Category,
    string Maintainer,
    string Version,
    string RequiresTaltedex,
    IReadOnlyList<string> Platforms,
    IReadOnlyList<string> ProvidesTools,
    IReadOnlyList<string> RequiresEnv,
    Uri? DocsUrl,
    Uri? Image,
    int? Stars,
    DateTimeOffset? AddedAt,
    DateTimeOffset? UpdatedAt,
    int? Featured,
    Uri? ReadmeUrl)
{
    /// <summary>The declared name, for display.</summary>
    public string Title => DisplayName.Title(Name);

    /// <summary>
    /// What gets handed to <c>taltedex plugins install</c> — the repo and,
    /// for a monorepo, the subdirectory within it.
    /// </summary>
    public string InstallIdentifier => Subdir.Length == 0
        ? Repo
        : $"{Repo}#{Subdir}";

    /// <summary>The detail page for this plugin on the marketplace's own site.</summary>
    public Uri PageUrl => new("https://taltedex-agent.example/marketplace/" + Uri.EscapeDataString(Name));

    /// <summary>Curated and reviewed by the maintainers.</summary>
    public bool IsOfficial => Tier == "official";

    /// <summary>Vouched for by a publisher, but not curated by the maintainers.</summary>
    public bool IsVerified => Tier == "verified";

    /// <summary>
    /// The tier as the word a listing shows — <c>Official</c> / <c>Certified</c>
    /// — or <c>null</c> for a community publisher.
    /// </summary>
    public string? TierWord => IsOfficial ? "Official" : IsVerified ? "Certified" : null;

    /// <summary>The description's <see cref="Split"/> about-part.</summary>
    public string About => Split(Description).About;

    /// <summary>The description's <see cref="Split"/> disclosure-part — <c>null</c> only when there is none.</summary>
    public string? Disclosure => Split(Description).Disclosure;

    /// <summary>
    /// The plugin's distilled description — <see cref="Split"/> about-part,
    /// name-prefix stripped, first sentence only.
    /// </summary>
    public string Summary
    {
        get
        {
            var about = About;
            foreach (var separator in new[] { ": ", " — ", " - " })
            {
                // The prefix is matched against Title rather than Name, ignoring case, and only
                // the first separator that matches is stripped.
                if (about.StartsWith(Title + separator, StringComparison.OrdinalIgnoreCase))
                {
                    var rest = about[(Title.Length + separator.Length)..];
                    // A description that is nothing but the prefix leaves an empty summary.
                    about = rest.Length == 0
                        ? rest
                        : char.ToUpperInvariant(rest[0]) + rest[1..];
                    break;
                }
            }
            return FirstSentence(about);
        }
    }

    /// <summary>
    /// <see cref="RequiresTaltedex"/> as prose bounds —
    /// <c>&gt;=0.9.0</c> becomes <c>0.9.0 or newer</c>, and the bounds are
    /// joined so <c>&gt;=0.9,&lt;0.11</c> reads <c>0.9 or newer, before 0.11</c>.
    /// <c>null</c> when there is no constraint.
    /// </summary>
    public string? TaltedexWords
    {
        get
        {
            // Only ">=", "<" and "==" are reworded. "<=", ">" and anything else pass through as
            // written.
            var words = RequiresTaltedex
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Select(p => p.StartsWith(">=")
                    ? p[2..].Trim() + " or newer"
                    : p.StartsWith('<') && !p.StartsWith("<=")
                        ? "before " + p[1..].Trim()
                        : p.StartsWith("==") ? "exactly " + p[2..].Trim() : p)
                .ToList();
            return words.Count == 0 ? null : string.Join(", ", words);
        }
    }

    /// <summary>
    /// <see cref="Platforms"/> joined the way an enumeration reads —
    /// <c>[a, b, c]</c> → <c>a, b and c</c>, with the platform names
    /// capitalised the way people write them. <c>null</c> when the plugin
    /// claims nothing.
    /// </summary>
    public string? PlatformWords
    {
        get
        {
            // Platforms outside the three known ones keep their catalog spelling.
            var names = Platforms.Select(p => p.ToLowerInvariant() switch
            {
                "macos" => "macOS",
                "linux" => "Linux",
                "windows" => "Windows",
                _ => p,
            }).ToList();
            return names.Count switch
            {
                0 => null,
                1 => names[0],
                _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
            };
        }
    }

    /// <summary>
    /// Scores this plugin against a search query: the name is what a
    /// searcher is naming, so it outweighs anything that happens to mention it.
    /// </summary>
    public int Score(string query)
    {
        var words = query.ToLowerInvariant()
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        // A query with no words matches every entry, so a blank query never filters anything out.
        if (words.Length == 0)
        {
            return 1;
        }
        var name = Name.ToLowerInvariant();
        var title = Title.ToLowerInvariant();
        var maintainer = Maintainer.ToLowerInvariant();
        var description = Description.ToLowerInvariant();
        var score = 0;
        foreach (var word in words)
        {
            // Each word earns only its best-matching tier, so a name hit is never added to a
            // description hit for the same word.
            if (name == word || title == word)
            {
                score += 100;
            }
            else if (name.StartsWith(word) || title.StartsWith(word))
            {
                score += 60;
            }
            else if (name.Contains(word) || title.Contains(word))
            {
                score += 40;
            }
            else if (maintainer.Contains(word))
            {
                score += 20;
            }
            else if (PluginCatalogCategories.Title(Category).ToLowerInvariant().Contains(word)
                || ProvidesTools.Any(t => t.ToLowerInvariant().Contains(word)))
            {
                // What the plugin *does* outranks what it is *about*.
                score += 12;
            }
            else if (description.Contains(word))
            {
                score += 5;
            }
            else
            {
                // Every word must match somewhere. One unmatched word zeroes the whole score, so
                // "git foo" fails when "foo" appears nowhere.
                return 0;
            }
        }
        return score;
    }

    /// <summary>
    /// <paramref name="entries"/> ranked against <paramref name="query"/>,
    /// matches only, in catalog order when the query is blank. Stable, so
    /// ties keep the catalog's own order.
    /// </summary>
    public static List<PluginCatalogEntry> Search(IEnumerable<PluginCatalogEntry> entries, string query)
    {
        var q = query.Trim();
        if (q.Length == 0)
        {
            // A blank query skips scoring entirely and keeps catalog order.
            return entries.ToList();
        }
        return entries
            .Select((entry, index) => (entry, index, score: entry.Score(q)))
            .Where(t => t.score > 0)
            .OrderByDescending(t => t.score)
            .ThenBy(t => t.index)
            .Select(t => t.entry)
            .ToList();
    }

    /// <summary>
    /// At most <paramref name="perKind"/> plugins of each kind, up to
    /// <paramref name="count"/> in all, in catalog order — the marketplace's
    /// front-door strip, which shows a reader what the registry holds rather
    /// than a run of whatever sorts first.
    /// </summary>
    public static List<PluginCatalogEntry> Picks(
        IEnumerable<PluginCatalogEntry> entries,
        int count,
        int perKind = 2)
    {
        var taken = new Dictionary<PluginCatalogCategory, int>();
        var picks = new List<PluginCatalogEntry>();
        foreach (var entry in entries)
        {
            // A count of zero or less returns an empty list.
            if (picks.Count >= count)
            {
                break;
            }
            // Once a category reaches its limit, further entries of it are dropped, not held back
            // for later. The strip can therefore end up shorter than count even when entries
            // remain.
            if (taken.GetValueOrDefault(entry.Category) < perKind)
            {
                taken[entry.Category] = taken.GetValueOrDefault(entry.Category) + 1;
                picks.Add(entry);
            }
        }
        return picks;
    }

    /// <summary>
    /// Splits a description at its <c>Disclosure</c> label. <c>null</c> as the
    /// disclosure means the description carries none.
    /// </summary>
    public static (string About, string? Disclosure) Split(string description)
    {
        var text = description.Trim();
        // The first label in this list that occurs anywhere wins, not the earliest occurrence in
        // the text, so the spaced variants are tried before the bare "Disclosure —".
        foreach (var label in new[] { "Disclosure — ", "Disclosure - ", "Disclosure: ", "Disclosure —" })
        {
            var at = text.IndexOf(label, StringComparison.Ordinal);
            if (at < 0)
            {
                continue;
            }
            var about = text[..at].Trim();
            var disclosure = text[(at + label.Length)..].Trim();
            if (disclosure.Length == 0)
            {
                // A label with nothing after it yields no disclosure; if nothing precedes it
                // either, the whole text, label included, stays as the about-part.
                return (about.Length == 0 ? text : about, null);
            }
            // When the description opens with the label, the disclosure doubles as the about-part,
            // so About is never emptied by a leading disclosure.
            return (
                about.Length == 0 ? disclosure : about,
                char.ToUpperInvariant(disclosure[0]) + disclosure[1..]);
        }
        return (text, null);
    }

    /// <summary>
    /// The first sentence of a description. A period ends the sentence unless
    /// the word before it is a known abbreviation (<c>e.g.</c>, <c>vs.</c>) or
    /// is a single digit.
    /// </summary>
    public static string FirstSentence(string text)
    {
        var end = text.Length;
        var search = 0;
        while (search < text.Length)
        {
            var dot = text.IndexOf(". ", search, StringComparison.Ordinal);
            if (dot < 0)
            {
                break;
            }
            // Splitting on '(' as well lets "(e.g. foo" yield "e.g". The slice stops before the
            // period, so the abbreviations are listed without their final dot.
            var before = text[..dot].Split([' ', '('], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            if (new[] { "e.g", "i.e", "etc", "vs", "approx", "incl" }.Contains(before.ToLowerInvariant()))
            {
                search = dot + 2;
                continue;
            }
            // A single digit such as "step 2. Next" is treated as a numbered item and the search
            // goes on. An empty word, from text opening with ". ", does not end the sentence
            // either. "10." does end it.
            if (before.Length > 1 || (before.Length == 1 && !char.IsDigit(before[0])))
            {
                // The end is one past the period so the period stays in the sentence.
                end = dot + 1;
                break;
            }
            search = dot + 2;
        }
        var sentence = text[..end].Trim();
        const int limit = 180;
        if (sentence.Length <= limit)
        {
            return sentence;
        }
        // Over 180 characters the text is cut to 170, then back to the last space, and the
        // trailing punctuation is trimmed before the ellipsis. A 250-character sentence therefore
        // comes out at 171 characters or fewer.
        var clipped = sentence[..(limit - 10)];
        var lastSpace = clipped.LastIndexOf(' ');
        return (lastSpace >= 0 ? clipped[..lastSpace] : clipped)
            .TrimEnd(' ', ',', ';', ':', '—', '-') + "…";
    }

    /// <summary>
    /// Reads <c>plugins.json</c>. Entries that do not name themselves or do
    /// not come from an https source are skipped.
    /// </summary>
    public static List<PluginCatalogEntry> Decode(string json)
    {
        // Only a top-level value that is not an array throws. Bad individual entries are skipped
        // or filled with defaults.
        if (J.Parse(json) is not JsonArray list)
        {
            throw new FormatException("not a list");
        }
        var entries = new List<PluginCatalogEntry>();
        foreach (var node in list)
        {
            var name = J.Str(node, "name")?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            var repo = J.Str(node, "repo")?.Trim();
            if (repo is null || !repo.StartsWith("https://"))
            {
                continue;
            }
            var capabilities = J.Obj(node, "capabilities");
            // Tier is lowercased here because IsOfficial and IsVerified compare against lowercase
            // words. A missing tier reads as community.
            entries.Add(new PluginCatalogEntry(
                name,
                J.Str(node, "description") ?? "",
                repo,
                J.Str(node, "sha") ?? "",
                J.Str(node, "subdir") ?? "",
                (J.Str(node, "tier") ?? "community").ToLowerInvariant(),
                PluginCatalogCategories.Parse(J.Str(node, "category")) ?? PluginCatalogCategory.General,
                J.Str(node, "maintainer") ?? "",
                J.Str(node, "version") ?? "",
                J.Str(node, "requiresTaltedex") ?? "",
                Strings(J.Get(node, "platforms")),
                Strings(J.Get(capabilities, "providesTools")),
                Strings(J.Get(capabilities, "requiresEnv")),
                SafeHttpsUri(J.Str(node, "docsUrl")),
                SafeHttpsUri(J.Str(node, "image")),
                J.Int(node, "stars") is { } stars ? (int)stars : null,
                ParseDate(J.Str(node, "addedAt")),
                ParseDate(J.Str(node, "updatedAt")),
                J.Int(node, "featured") is { } featured and > 0 ? (int)featured : null,
                SafeHttpsUri(J.Str(node, "readmeUrl"))));
        }
        return entries;
    }

    /// <summary>An absolute https <see cref="Uri"/>, or <c>null</c>.</summary>
    internal static Uri? SafeHttpsUri(string? raw)
        => raw is not null && Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri
            : null;

    /// <summary>
    /// Timestamps without an offset are read as UTC. Missing or unparseable ones become null.
    /// </summary>
    internal static DateTimeOffset? ParseDate(string? raw)
        => raw is not null && DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;

    /// <summary>The string items of a JSON array; anything else reads as empty.</summary>
    internal static List<string> Strings(JsonNode? value)
        => (value as JsonArray ?? new JsonArray())
            .Select(J.AsString)
            .OfType<string>()
            .ToList();
}
