using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

// The gateway’s learning graph, from /api/learning/graph and /api/learning/node.
public static class StarMapApi
{
    public const string GraphPath = "/api/learning/graph";
    public const string NodePath = "/api/learning/node";

    // A non-2xx answer is a GatewayException; trust the transport’s reading of it.
    private static async Task<JsonNode?> GetAsync(GatewaySession session, string path,
        List<KeyValuePair<string, string>> query, CancellationToken ct)
    {
        var answer = await session.SendAsync(HttpMethod.Get, path, query, ct: ct);
        if (!answer.Ok) throw GatewaySession.HttpError(answer);
        // A blank body reaches FromJson as null rather than failing.
        if (string.IsNullOrWhiteSpace(answer.Body)) return null;
        return J.Parse(answer.Body) ?? throw new PagesMessageException("The gateway’s answer couldn’t be read.");
    }

    // The graph is built off the calling thread — a big graph shouldn’t stall a frame.
    public static async Task<StarMapGraph> GraphAsync(GatewaySession session, string? profile,
        CancellationToken ct = default)
    {
        var json = await GetAsync(session, GraphPath, InsightsWire.ProfileQuery(profile), ct);
        // The token only stops the work from starting; once FromJson runs it finishes.
        return await Task.Run<StarMapGraph>(() => StarMapGraph.FromJson(json), ct);
    }

    // `id` rides with the active profile — the memory it opens lives in that profile.
    public static List<KeyValuePair<string, string>> NodeQuery(string id, string? profile)
    {
        var q = new List<KeyValuePair<string, string>> { new("id", id) };
        q.AddRange(InsightsWire.ProfileQuery(profile));
        return q;
    }

    public static async Task<StarMapNodeDetail> NodeAsync(GatewaySession session, string id, string? profile,
        CancellationToken ct = default) =>
        StarMapNodeDetail.FromJson(await GetAsync(session, NodePath, NodeQuery(id, profile), ct));

    // A 404 is “this memory is gone, or stale in the graph we read” — a card the user
    // tapped, so this screen should say it plainly rather than failing generically. Any other
    // failure is not that.
    public static bool IsMissing(Exception e) => e is GatewayException { Code: "http", Status: 404 };
}

// Filtering over the assembled graph, pure and therefore testable.
public static class StarMapFilters
{
    public static readonly StarMapFilter[] AllCases =
        [StarMapFilter.All, StarMapFilter.Used, StarMapFilter.Learned];

    public static string Title(this StarMapFilter f) => f switch
    {
        StarMapFilter.Used => "Used",
        StarMapFilter.Learned => "Learned",
        _ => "All",
    };

    public static bool Matches(this StarMapFilter f, StarMapNode n) => f switch
    {
        StarMapFilter.Used => n.UseCount > 0,
        StarMapFilter.Learned => n.Kind == StarMapKind.Skill && n.CreatedBy is "agent" or "learn",
        _ => true,
    };
}

// Sections and stars are derived per redraw off the graph plus the active filter — no cache, so the
// two can’t drift.
public sealed record StarMapSection(string Category, string Title, IReadOnlyList<StarMapNode> Nodes)
{
    public string Header => $"{Title} · {Nodes.Count}";
}

public static class StarMapRules
{
    // Skills grouped by category, ordered for reading: by use, then name. Categories never
    // drop skills, and memory keeps its own lane — it isn’t a category.
    public static List<StarMapSection> Sections(IEnumerable<StarMapNode> nodes, StarMapFilter filter)
    {
        var groups = new Dictionary<string, List<StarMapNode>>(StringComparer.Ordinal);
        foreach (var n in nodes)
        {
            // Memories never enter a section, even under All; they reach the screen through
            // Memory.
            if (n.Kind != StarMapKind.Skill || !filter.Matches(n)) continue;
            // Grouping uses the exact category string, so "Domain" and "domain" form two groups.
            if (!groups.TryGetValue(n.Category, out var bucket)) groups[n.Category] = bucket = [];
            bucket.Add(n);
        }
        // Ordinal id compare only to pin the sort to something total (List.Sort isn’t stable)
        var sections = groups.Select(g =>
        {
            var ns = g.Value.ToList();
            ns.Sort((a, b) =>
            {
                // Higher use count first.
                if (a.UseCount != b.UseCount) return b.UseCount.CompareTo(a.UseCount);
                var c = string.Compare(a.Label, b.Label, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.CompareOptions.IgnoreCase);
                return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
            });
            return new StarMapSection(g.Key, CategoryTitle(g.Key), ns);
        }).ToList();
        // Larger sections first; equal sizes fall back to ordinal category order.
        sections.Sort((a, b) => a.Nodes.Count == b.Nodes.Count
            ? string.CompareOrdinal(a.Category, b.Category)
            : b.Nodes.Count.CompareTo(a.Nodes.Count));
        return sections;
    }

    // The stars are the nodes the filter keeps; skill–memory edges are an extra channel (seam note 6.1).
    public static List<StarMapNode> Stars(IEnumerable<StarMapNode> nodes, StarMapFilter filter) =>
        nodes.Where(n => filter.Matches(n)).ToList();

    /// <summary>
    /// For example 1 and 3 give "1 skill across 3 categories".
    /// </summary>
    public static string Subtitle(int skills, int categories) =>
        $"{skills} {(skills == 1 ? "skill" : "skills")} across {categories} {(categories == 1 ? "category" : "categories")}";
    public static string Subtitle(IReadOnlyList<StarMapSection> sections) =>
        Subtitle(sections.Sum(s => s.Nodes.Count), sections.Count);

    // The trigger count — never honestly “this week” without a timestamp — and says less, rather
    // than numbering a skill the gateway never used.
    public static string UsedLine(int count) =>
        count > 0 ? $"Used {count} time{(count == 1 ? "" : "s")}" : "Not used yet";

    // Real category strings look like "superpowers" or "domain"; acronyms keep their case.
    public static string CategoryTitle(string raw)
    {
        // Separators are dropped, so "machine-learning" gives "Machine Learning" and "API_tools"
        // gives "API Tools". An empty or separator-only string gives "General". Removing empty
        // entries keeps w[0] in range.
        var words = raw.Split(['-', '_', ' ', '/'], StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? "General"
            : string.Join(" ", words.Select(w => w.Any(char.IsUpper)
                ? w
                : char.ToUpperInvariant(w[0]) + w[1..]));
    }

    public static string KindWord(StarMapNode n) => n.Kind != StarMapKind.Memory
        ? "Skill"
        : n.MemorySource == "profile"
            ? "Profile Memory"
            : "Memory";

    public static string StateWord(string state) => CategoryTitle(state);

    // Every owner the gateway has named keeps its voice.
    public static string? CreatedByWord(string createdBy) => createdBy switch
    {
        null or "" => null,
        "agent" => "Taltedex",
        "learn" => "Taught by You",
        "user" => "You",
        "memory" => "Memory",
        _ => CategoryTitle(createdBy),
    };

    // Speaker copy for a category the user tapped; a screen reader won’t read “superpowers,
    // 12 skills” usefully without it.
    public static string ClusterSpoken(string title, int count, bool memory) =>
        $"{title}, {count} {(memory ? (count == 1 ? "memory" : "memories") : (count == 1 ? "skill" : "skills"))}";

    // Past 140 characters or four line breaks a body ships folded.
    public static bool Folds(string body) => body.Length > 140 || body.Count(c => c == '\n') >= 4;

    // Never a numeric rank.
    public static List<string> Tags(StarMapNode n) =>
        new[] { KindWord(n), CategoryTitle(n.Category), StateWord(n.State), n.Pinned ? "Pinned" : "" }
            .Where(t => t.Length > 0).ToList();

    // Never the action label again, no prefabricated scripts.
    public static string? QuietLine(StarMapNode n)
    {
        var timing = n.Kind == StarMapKind.Skill ? UsedLine(n.UseCount) : null;
        var created = CreatedByWord(n.CreatedBy);
        var parts = new[] { timing, created != null ? $"Created by {created}" : null };
        // With neither part this is an empty string, not null.
        return string.Join(" · ", parts.Where(s => s != null));
    }
}

// What the map screen shows: everything derived from the graph and the active filter, so no cache
// can drift.
public sealed class StarMapShown
{
    public IReadOnlyList<StarMapSection> Sections { get; init; } = Array.Empty<StarMapSection>();
    public IReadOnlyList<StarMapMemoryCard> Memory { get; init; } = Array.Empty<StarMapMemoryCard>();
    public StarMapLayout Layout { get; init; } = new();
    public string Subtitle { get; init; } = "";
    public int Skills { get; init; }
    public int Generation { get; init; }

    public static StarMapShown Make(StarMapGraph graph, StarMapFilter filter, int generation)
    {
        var sections = StarMapRules.Sections(graph.Nodes, filter);
        var stars = StarMapRules.Stars(graph.Nodes, filter);
        // Only edges with BOTH endpoints visible keep a pulse: skill–memory links stay hidden while
        // memory is.
        var kept = new HashSet<string>(stars.Select(s => s.Id), StringComparer.Ordinal);
        // Colours come from every node's category, not just the kept stars, so this input doesn't
        // change with the filter.
        var layout = new StarMapLayout(stars,
            graph.Edges.Where(e => kept.Contains(e.Source) && kept.Contains(e.Target)),
            StarMapLayout.Colors(graph.Nodes.Select(n => n.Category), 12));
        return new StarMapShown
        {
            Sections = sections,
            Memory = filter == StarMapFilter.All ? graph.Memory : [],
            Layout = layout,
            Subtitle = StarMapRules.Subtitle(sections),
            Skills = sections.Sum(s => s.Nodes.Count),
            Generation = generation,
        };
    }
}

// Hostile-input reading only — a number that arrived as a string is still a number, and a
// timestamp minted as 0 would make every skill look idle.
internal static class StarMapJson
{
    /// <summary>
    /// Only a JSON string counts; a number such as 7 gives null here.
    /// </summary>
    public static string? String(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Accepts numbers as well as strings, so an id sent as 42 still reads; booleans, objects and
    /// arrays give null.
    /// </summary>
    public static string? PgString(JsonNode? v) =>
        v is JsonValue jv && jv.GetValueKind() is JsonValueKind.Number or JsonValueKind.String
            ? J.AsString(v)
            : null;

    public static int? Int(JsonNode? v)
    {
        var d = Number(v);
        // Truncates toward zero, then clamps: "3.9" gives 3, -2.7 gives -2, 1e12 gives
        // int.MaxValue. A string such as "NaN" parses to a double, so the finiteness check is what
        // turns it into null.
        return d is { } n && double.IsFinite(n) ? (int)Math.Clamp(Math.Truncate(n), int.MinValue, int.MaxValue) : null;
    }

    public static double? Number(JsonNode? v)
    {
        if (v is JsonValue jv)
        {
            if (jv.GetValueKind() == JsonValueKind.Number && jv.TryGetValue<double>(out var d)) return d;
            // Invariant culture keeps "1.5" meaning one and a half whatever the device locale;
            // "1,5" fails and yields null. Surrounding whitespace is ignored.
            if (jv.TryGetValue<string>(out var s)
                && double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var p)) return p;
        }
        return null;
    }

    // Truthiness for a timestamp or count that just needs “real and after zero” — never fabricated.
    public static double? Seconds(JsonNode? v) => Number(v) is var d && d is { } n && double.IsFinite(n) && n > 0 ? n : null;

    // Fail-closed booleans: “no” means “don’t trust that,” never “probably fine.”
    public static bool Truthy(JsonNode? v) => v is JsonValue jv && (
        jv.GetValueKind() == JsonValueKind.True
        || jv.GetValueKind() == JsonValueKind.Number && jv.TryGetValue<double>(out var d) && d != 0
        || jv.TryGetValue<string>(out var s) && s.ToLowerInvariant() is "true" or "1" or "yes");
}
