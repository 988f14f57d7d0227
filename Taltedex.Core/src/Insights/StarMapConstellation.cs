using System.Text.Json.Nodes;

namespace Taltedex.Core.Insights;

/// <summary>Camera state for the star map.</summary>
public record struct StarMapCamera(double Scale, Pt Center)
{
    /// <summary>Most the view may zoom out to (full-sky detail).</summary>
    public const double MinZoom = 0.5;

    /// <summary>Most the view may zoom in to.</summary>
    public const double MaxZoom = 4.0;

    /// <summary>Zoom threshold for labels.</summary>
    public const double LabelZoom = 1.6;

    /// <summary>Zoom step of x1.5.</summary>
    public const double StepFactor = 1.5;

    /// <summary>A fresh map, centred on the middle of the sky.</summary>
    public StarMapCamera() : this(1.0, Pt.Zero) { }

    /// <summary>Screen position of a world <see langword="point"/>.</summary>
    public readonly Pt Screen(Pt w, double width, double height)
        => new((w.X - Center.X) * Scale + width / 2, (w.Y - Center.Y) * Scale + height / 2);

    /// <summary>World position of a screen <see langword="point"/>.</summary>
    public readonly Pt World(Pt s, double width, double height)
        => new((s.X - width / 2) / Scale + Center.X, (s.Y - height / 2) / Scale + Center.Y);

    /// <summary>The world patch the screen sees, padded by <paramref name="margin"/> on each side.</summary>
    public readonly Box Visible(double width, double height, double margin = 0)
    {
        // The margin is in screen pixels, so it is scaled into world units. Example: width 800,
        // margin 50 and Scale 2 give w = 900 / 2 = 450.
        double w = (width + margin * 2) / Scale, h = (height + margin * 2) / Scale;
        return new(Center.X - w / 2, Center.Y - h / 2, w, h);
    }

    /// <summary>Zoom-out <paramref name="fit"/> clamped to the floor band.</summary>
    public static double Floor(double fit) => Math.Max(0.05, Math.Min(MinZoom, fit));

    /// <summary>Zoom by <paramref name="factor"/> about a screen <paramref name="anchor"/>, floored at <paramref name="floor"/>.</summary>
    public void Zoom(double factor, Pt anchor, double width, double height, double floor)
    {
        // The world point under the anchor is taken before the scale changes, so that the centre
        // can be shifted afterwards to keep that point fixed on screen.
        Pt before = World(anchor, width, height);
        // The floor is applied first and MaxZoom last, so if a floor above 4.0 were passed,
        // MaxZoom would win.
        Scale = Math.Min(MaxZoom, Math.Max(floor, Scale * factor));
        Pt after = World(anchor, width, height);
        // Moving the centre by before minus after puts the anchor's world point back under the
        // cursor.
        Center = new(Center.X + before.X - after.X, Center.Y + before.Y - after.Y);
    }

    /// <summary>Move by a screen-pixel delta (positive dx/dy shows content to the right/below).</summary>
    public void Pan(double dx, double dy)
        => Center = new(Center.X - dx / Scale, Center.Y - dy / Scale);

    /// <summary>Hold the centre inside <paramref name="bounds"/>.</summary>
    public void Clamp(Box bounds)
    {
        // With nothing to bound against, the view returns to the origin.
        if (bounds.IsEmpty) { Center = Pt.Zero; return; }
        Center = new(Math.Min(bounds.MaxX, Math.Max(bounds.MinX, Center.X)),
                     Math.Min(bounds.MaxY, Math.Max(bounds.MinY, Center.Y)));
    }

    /// <summary>An on-screen radius <paramref name="radius"/> at this zoom.</summary>
    public readonly double StarRadius(double radius)
        => Scale <= 1 ? Math.Max(0.75, radius * Scale) : radius * Math.Sqrt(Scale);

    /// <summary>Zoom factor of a wheel scroll of <paramref name="dy"/> (clamped to x1.5 either way).</summary>
    public static double ScrollFactor(double dy, bool discrete)
    {
        // Zero, NaN and infinite deltas all mean no zoom, rather than a jump to a clamp edge.
        if (!double.IsFinite(dy) || dy == 0) return 1.0;
        // Example: a discrete scroll of dy 20 gives 2^0.5 ≈ 1.41, and dy 40 gives 2, which is
        // clamped to 1.5. Negative dy gives factors below 1, down to 1/1.5. Trackpad deltas are
        // divided by 200, so they zoom five times more gently.
        return Math.Min(StepFactor, Math.Max(1 / StepFactor, Math.Pow(2, dy / (discrete ? 40.0 : 200.0))));
    }
}

/// <summary>Rules for the star map's view.</summary>
public static class StarMapViewRules
{
    /// <summary>Fit used only for initial desktop frame (10% inward from 0.85).</summary>
    public const double DesktopFitScale = 0.77;

    /// <summary>A screen reader, or a saved list preference, starts in the list, not the map.</summary>
    public static bool InitialListMode(string? savedPreference, bool screenReaderActive)
        => screenReaderActive || string.Equals(savedPreference, "list", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A star: one installed skill or one long-term memory, in the star map.</summary>
public sealed record StarMapNode(
    string Id, string Label,
    StarMapKind Kind = StarMapKind.Skill, string Category = "general",
    int UseCount = 0, string State = "active", string? CreatedBy = null,
    bool Pinned = false, double? Timestamp = null, string? MemorySource = null)
{
    /// <summary>The minimal node (<paramref name="id"/> doubling as the label).</summary>
    public static StarMapNode Make(string id, string? label = null, StarMapKind kind = StarMapKind.Skill,
        string category = "general", int useCount = 0, string state = "active", string? createdBy = null,
        bool pinned = false, double? timestamp = null, string? memorySource = null)
        => new(id, label ?? id, kind, category, useCount, state, createdBy, pinned, timestamp, memorySource);

    /// <summary>Parse tolerantly; <see langword="null"/> when the node has no id.</summary>
    public static StarMapNode? FromJson(JsonNode? json)
    {
        if (json is not JsonObject) return null;
        string? rawId = StarMapJson.PgString(J.Get(json, "id"))?.Trim();
        // A blank or whitespace-only id drops the whole node.
        if (string.IsNullOrEmpty(rawId)) return null;
        string label = StarMapJson.PgString(J.Get(json, "label"))?.Trim() ?? "";
        // Only the exact string "memory" makes a memory star. Anything else, or nothing, is a
        // skill.
        StarMapKind kind = StarMapJson.String(J.Get(json, "kind")) == "memory" ? StarMapKind.Memory : StarMapKind.Skill;
        string category = StarMapJson.PgString(J.Get(json, "category"))?.Trim() ?? "";
        string state = StarMapJson.String(J.Get(json, "state")) ?? "";
        string createdBy = StarMapJson.String(J.Get(json, "createdBy")) ?? "";
        // Defaults apply when fields are blank: label falls back to the id, category to "memory"
        // or "general" by kind, and state to "active". A negative use count becomes 0, and an
        // empty createdBy becomes null.
        return new StarMapNode(
            rawId,
            label.Length == 0 ? rawId : label,
            kind,
            category.Length == 0 ? (kind == StarMapKind.Memory ? "memory" : "general") : category,
            Math.Max(0, StarMapJson.Int(J.Get(json, "useCount")) ?? 0),
            state.Length == 0 ? "active" : state,
            createdBy.Length == 0 ? null : createdBy,
            StarMapJson.Truthy(J.Get(json, "pinned")),
            StarMapJson.Seconds(J.Get(json, "timestamp")),
            StarMapJson.String(J.Get(json, "memorySource")));
    }
}

/// <summary>A connection between two stars.</summary>
public readonly record struct StarMapEdge(string Source, string Target);

/// <summary>A memory card shown alongside its skills, not a star.</summary>
public sealed record StarMapMemoryCard(
    int Id, string Source, string Title, string Body, double? Timestamp = null);

/// <summary>The sky: skill stars (a few driven by long-term memory) joined by constellation lines, plus the remaining memories shown as cards.</summary>
public sealed class StarMapGraph
{
    /// <summary>Nothing to draw at all — not a skill, not a memory.</summary>
    public bool IsEmpty => Nodes.Count == 0 && Memory.Count == 0;

    /// <summary>The skill stars (and memory stars driving some of them).</summary>
    public List<StarMapNode> Nodes { get; } = new();

    /// <summary>Constellation lines between stars, each unordered pair carried once.</summary>
    public List<StarMapEdge> Edges { get; } = new();

    /// <summary>Memory shown as a card beside its skills rather than as a star in its own right.</summary>
    public List<StarMapMemoryCard> Memory { get; } = new();

    /// <summary>A graph over the given stars, lines and cards.</summary>
    public StarMapGraph(IEnumerable<StarMapNode>? nodes = null,
        IEnumerable<StarMapEdge>? edges = null, IEnumerable<StarMapMemoryCard>? memory = null)
    {
        if (nodes is not null) Nodes.AddRange(nodes);
        if (edges is not null) Edges.AddRange(edges);
        if (memory is not null) Memory.AddRange(memory);
    }

    /// <summary>Parse {'nodes':[{id,label,kind,category}],'edges':[{source,target}],'memory':[{title,body}]}.</summary>
    public static StarMapGraph FromJson(JsonNode? json)
    {
        // Only the nodes array is required. Edges and memory may be missing and are read as empty.
        if (json is not JsonObject || J.Get(json, "nodes") is not JsonArray ns) throw InsightsWire.Unreadable(json);
        var graph = new StarMapGraph();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (JsonNode? it in ns)
        {
            StarMapNode? node = StarMapNode.FromJson(it);
            // On a duplicate id the first node wins, and later ones are dropped.
            if (node is not null && seen.Add(node.Id)) graph.Nodes.Add(node);
        }

        // each unordered pair once, keyed with the lexicographically-lower end first
        var pairs = new HashSet<(string A, string B)>();
        JsonArray es = J.Get(json, "edges") as JsonArray ?? new JsonArray();
        foreach (JsonNode? it in es)
        {
            string? a = StarMapJson.PgString(J.Get(it, "source"));
            string? b = StarMapJson.PgString(J.Get(it, "target"));
            // a line only ever joins two stars the map is drawing
            if (a is null || b is null || a == b || !seen.Contains(a) || !seen.Contains(b)) continue;
            // The key orders the pair so that a→b and b→a count as one line. The stored edge keeps
            // the direction first seen.
            var key = string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
            if (pairs.Add(key)) graph.Edges.Add(new(a, b));
        }

        JsonArray ms = J.Get(json, "memory") as JsonArray ?? new JsonArray();
        foreach (JsonNode? it in ms)
        {
            if (it is not JsonObject) continue;
            string title = StarMapJson.PgString(J.Get(it, "title"))?.Trim() ?? "";
            string body = StarMapJson.PgString(J.Get(it, "body"))?.Trim() ?? "";
            // A card needs either a title or a body. Cards with both blank are skipped.
            if (title.Length == 0 && body.Length == 0) continue;
            // The card id is its index among kept cards, so skipped entries do not use up an id.
            graph.Memory.Add(new(graph.Memory.Count, StarMapJson.String(J.Get(it, "source")) ?? "memory",
                title, body, StarMapJson.Seconds(J.Get(it, "timestamp"))));
        }
        return graph;
    }
}

/// <summary>The detail panel's skill body.</summary>
public sealed record StarMapNodeDetail(string? Label, string Content)
{
    /// <summary>Parse the skill-body document.</summary>
    public static StarMapNodeDetail FromJson(JsonNode? json)
    {
        if (json is not JsonObject) throw InsightsWire.Unreadable(json);
        // Missing content becomes an empty string. The label stays null when absent.
        return new(StarMapJson.PgString(J.Get(json, "label")),
                   (StarMapJson.PgString(J.Get(json, "content")) ?? "").Trim());
    }

    /// <summary>The body with an opening markdown front-matter block stripped, leaving the substance.</summary>
    public static string StripFrontMatter(string text)
    {
        string[] lines = text.Split('\n');
        if (lines.Length == 0) return text;
        // The opening fence must be the very first line. Only spaces and tabs are ignored around
        // it.
        if (lines[0].Trim(' ', '\t') != "---") return text;
        int fence = -1;
        for (int i = 1; i < lines.Length; i++)
            if (lines[i].Trim(' ', '\t') == "---") { fence = i; break; }
        // Without a closing fence the text is returned unchanged rather than cut off.
        if (fence < 0) return text;
        // Example: "---\ntitle: x\n---\n\nBody" gives "Body". The result is trimmed only when
        // front matter was removed.
        return string.Join("\n", lines.Skip(fence + 1)).Trim();
    }
}
