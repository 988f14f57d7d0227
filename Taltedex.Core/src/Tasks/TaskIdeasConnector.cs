using System.Text.Json.Nodes;
using static Taltedex.Core.J;

namespace Taltedex.Core.Tasks;

/// <summary>
/// Pure model for the "Add a source" (connectors + bots) surface. All
/// selection state lives on <see cref="TodoIdeasSources"/> (Chats / Memory /
/// Files / Web / ChatBots / Connectors); this file only holds the pure data it
/// is built from plus the label / cascade math.
/// </summary>
public sealed record TaskIdeasConnector
{
    public TaskIdeasConnector(string id, string name, string kind = "mcp", IReadOnlyList<string>? bots = null)
    {
        Id = id;
        Name = name;
        Kind = kind;
        // A null bots argument becomes a shared empty array, so Bots is never null for instances
        // built through this constructor.
        Bots = bots ?? Array.Empty<string>();
    }

    public string Id { get; init; }
    public string Name { get; init; }
    public string Kind { get; init; } = "mcp";
    public IReadOnlyList<string> Bots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Decode the wire connector: requires an id, name falls back to the id,
    /// kind falls back to "mcp", bots filters out empty strings. Returns null
    /// for a non-object or a missing id.
    /// </summary>
    public static TaskIdeasConnector? From(JsonNode? n)
    {
        // Anything other than a JSON object, or an object where Text yields no id, is rejected
        // here; the other fields only fall back to defaults.
        if (n is not JsonObject || J.Text(n, "id") is not { } id) return null;
        return new TaskIdeasConnector(
            id,
            J.Text(n, "name") ?? id,
            J.Text(n, "kind") ?? "mcp",
            (J.Arr(n, "bots") ?? new JsonArray()).Select(AsString).OfType<string>().Where(s => s.Length > 0).ToList()
        );
    }

    /// <summary>
    /// Writes all four fields, so From on this output gives back an equal connector as long as no
    /// bot is an empty string, since those are filtered out when read.
    /// </summary>
    public JsonObject Wire()
    {
        var o = new JsonObject
        {
            ["id"] = Id,
            ["name"] = Name,
            ["kind"] = Kind,
            ["bots"] = new JsonArray([.. Bots.Select(b => (JsonNode?)b)]),
        };
        return o;
    }

    /// <summary>
    /// Compares Bots element by element and in order, so two connectors decoded separately from the
    /// same JSON are equal even though each holds its own list, while ["a","b"] and ["b","a"] are
    /// not equal.
    /// </summary>
    public bool Equals(TaskIdeasConnector? other)
        => other is not null
           && string.Equals(Id, other.Id, StringComparison.Ordinal)
           && string.Equals(Name, other.Name, StringComparison.Ordinal)
           && string.Equals(Kind, other.Kind, StringComparison.Ordinal)
           && Bots.SequenceEqual(other.Bots, StringComparer.Ordinal);

    /// <summary>
    /// Mixes the same fields in the same order and with the same ordinal comparer as Equals, which
    /// keeps equal connectors hashing alike when they are used as dictionary or set keys.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id, StringComparer.Ordinal);
        hash.Add(Name, StringComparer.Ordinal);
        hash.Add(Kind, StringComparer.Ordinal);
        foreach (var b in Bots) hash.Add(b, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}

/// <summary>
/// What the connector picker can offer right now (connectors the user has
/// configured + bots).
/// </summary>
public sealed record TaskIdeasAvailableSources
{
    public TaskIdeasAvailableSources(IReadOnlyList<TaskIdeasConnector>? connectors = null, IReadOnlyList<string>? bots = null)
    {
        Connectors = connectors ?? Array.Empty<TaskIdeasConnector>();
        Bots = bots ?? Array.Empty<string>();
    }

    public IReadOnlyList<TaskIdeasConnector> Connectors { get; init; } = Array.Empty<TaskIdeasConnector>();
    public IReadOnlyList<string> Bots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Shared instance returned for any input that is not a JSON object.
    /// </summary>
    public static readonly TaskIdeasAvailableSources Empty = new();

    public static TaskIdeasAvailableSources From(JsonNode? n)
    {
        if (n is not JsonObject) return Empty;
        // Connector entries that fail to decode drop out through OfType rather than failing the
        // whole list, and blank bot ids are removed the same way as in the connector decoder.
        return new TaskIdeasAvailableSources(
            (J.Arr(n, "connectors") ?? new JsonArray()).Select(TaskIdeasConnector.From).OfType<TaskIdeasConnector>().ToList(),
            (J.Arr(n, "bots") ?? new JsonArray()).Select(AsString).OfType<string>().Where(s => s.Length > 0).ToList()
        );
    }

    public JsonObject Wire() => new()
    {
        ["connectors"] = new JsonArray([.. Connectors.Select(c => (JsonNode?)c.Wire())]),
        ["bots"] = new JsonArray([.. Bots.Select(b => (JsonNode?)b)]),
    };

    /// <summary>
    /// Connectors are compared in order, using TaskIdeasConnector's own value equality.
    /// </summary>
    public bool Equals(TaskIdeasAvailableSources? other)
        => other is not null
           && Connectors.SequenceEqual(other.Connectors)
           && Bots.SequenceEqual(other.Bots, StringComparer.Ordinal);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var c in Connectors) hash.Add(c);
        foreach (var b in Bots) hash.Add(b, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}

/// <summary>
/// Pure label / cascade math for the "Add a source" surface, kept apart so it
/// can be unit-tested without any UI.
/// </summary>
public static class TaskIdeasSummary
{
    /// <summary>
    /// Friendly label for a connector id.
    /// </summary>
    public static string PrettyConnectorName(string id)
    {
        // Only the part after the first colon is looked up, so "x:my_cool-tool" becomes
        // "my_cool-tool"; an id without a colon is used whole.
        var raw = id.IndexOf(':') >= 0 ? id[(id.IndexOf(':') + 1)..] : id;
        if (PrettyMap.TryGetValue(raw, out var friendly)) return friendly;
        // Ids missing from the map are split on hyphens and underscores and empty pieces are
        // dropped; each piece gets an uppercase first letter with the rest untouched, so
        // "my_cool-tool" gives "My Cool Tool".
        return string.Join(" ", raw.Split('-', '_')
            .Where(p => p.Length > 0)
            .Select(p => char.ToUpper(p[0], System.Globalization.CultureInfo.InvariantCulture) + p[1..]));
    }

    /// <summary>
    /// Active sources label: "Chats, Memory, Gmail".
    /// </summary>
    public static string ActiveSourcesLabel(TodoIdeasSources sources, IReadOnlyList<TaskIdeasConnector> available)
    {
        // The four built-in sources always come first and in this fixed order, followed by the
        // connectors in selection order.
        var names = new List<string>();
        if (sources.Chats) names.Add("Chats");
        if (sources.Memory) names.Add("Memory");
        if (sources.Files) names.Add("Files");
        if (sources.Web) names.Add("Web");
        var byId = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first name when the available list repeats an id.
        foreach (var a in available) byId.TryAdd(a.Id, a.Name);
        // A selected connector that is no longer offered still shows, under the name derived from
        // its id.
        foreach (var id in sources.Connectors) names.Add(byId.TryGetValue(id, out var n) ? n : PrettyConnectorName(id));
        return names.Count == 0 ? "No sources selected" : string.Join(", ", names);
    }

    /// <summary>
    /// "Active bots" card subtitle: one bot name → the name; two → "A & B";
    /// more → "A, B +2"; none → the first installed bot's name (defaulting to
    /// "Taltedex" when there are no bots).
    /// </summary>
    public static string ActiveBotsLabel(
        IReadOnlyList<string> active,
        IReadOnlyList<(string Id, string Name)> bots)
    {
        // Ids that match no installed bot show as the raw id, and five active bots give "A, B +3".
        var names = active.Select(id => BotName(id, bots)).ToList();
        return names.Count switch
        {
            0 => bots.Count > 0 ? bots[0].Name : "Taltedex",
            1 => names[0],
            2 => $"{names[0]} & {names[1]}",
            _ => $"{names[0]}, {names[1]} +{names.Count - 2}",
        };
    }

    /// <summary>
    /// The chat-bots toggle's own subtitle: what chats will be scanned, off copy
    /// when chats are off, and when some bots are excluded it names who's reading
    /// and how many are left out, overflowing a pair as "A, B +1". Selections
    /// that match no installed bot count as all bots.
    /// </summary>
    public static string ChatBotsSubtitle(
        TodoIdeasSources sources,
        IReadOnlyList<(string Id, string Name)> bots)
    {
        if (!sources.Chats) return "Off · blocked during runs";
        // With one bot or none there is nothing to exclude, so the bot selection is not examined.
        if (bots.Count <= 1) return "Recent messages from your chats";
        var installed = bots.Select(b => b.Id).ToHashSet(StringComparer.Ordinal);
        // Selected ids that are not installed are dropped before counting, so stale selections
        // neither appear by name nor shrink the excluded count.
        var reading = sources.ChatBots.Where(installed.Contains).ToList();
        // An empty selection and one covering every installed bot both read as all bots.
        if (reading.Count == 0 || reading.Count >= bots.Count) return "All bots";
        var excluded = bots.Count - reading.Count;
        var shown = string.Join(", ", reading.Take(2).Select(id => BotName(id, bots)));
        var more = reading.Count > 2 ? $" +{reading.Count - 2}" : "";
        // With four installed bots and three of them reading, shown is "A, B", more is " +1" and
        // excluded is 1, giving "A, B +1 · 1 bot excluded".
        return $"{shown}{more} · {excluded} {(excluded == 1 ? "bot" : "bots")} excluded";
    }

    /// <summary>
    /// Turning a connector on adds it and, when none of the connector's bots is
    /// active yet, activates its first bot; it never turns a bot off. Turning it
    /// off only removes the connector. Every other selection is left alone.
    /// </summary>
    public static (TodoIdeasSources Sources, List<string> ActiveBots) ToggleConnector(
        string id,
        bool on,
        TaskIdeasConnector? connector,
        TodoIdeasSources sources,
        IReadOnlyList<string> activeBots)
    {
        // Both lists are copied, so the caller's selection and bot list are never mutated and
        // results come back only through the returned tuple.
        var connectors = sources.Connectors.ToList();
        var nextBots = activeBots.ToList();
        if (on)
        {
            // Adding an id that is already selected does nothing, so turning a connector on twice
            // cannot duplicate it.
            if (!connectors.Contains(id, StringComparer.Ordinal)) connectors.Add(id);
            // For a connector with bots [x, y], active [] gains x and active [y] is left as is; a
            // null connector, or one without bots, adds no bot.
            if (connector?.Bots is { Count: > 0 } cb
                && !cb.Any(o => nextBots.Contains(o, StringComparer.Ordinal))) nextBots.Add(cb[0]);
        }
        else
        {
            // Removes every copy of the id and leaves any bots it may have activated in place.
            connectors.RemoveAll(c => string.Equals(c, id, StringComparison.Ordinal));
        }
        // Only Connectors is replaced, and every other field of the selection is carried over by
        // the with expression.
        return (sources with { Connectors = connectors }, nextBots);
    }

    private static string BotName(string id, IReadOnlyList<(string Id, string Name)> bots)
    {
        // Linear scan in which the first bot with a matching id wins; an unknown id is returned
        // unchanged as its own label.
        foreach (var (bid, name) in bots) if (string.Equals(bid, id, StringComparison.Ordinal)) return name;
        return id;
    }

    /// <summary>
    /// Keys match case-insensitively, and several spellings of one service map to the same label.
    /// </summary>
    private static readonly Dictionary<string, string> PrettyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gmail"] = "Gmail",
        ["googlecalendar"] = "Google Calendar",
        ["google_calendar"] = "Google Calendar",
        ["google-calendar"] = "Google Calendar",
        ["googledrive"] = "Google Drive",
        ["notion"] = "Notion",
        ["slack"] = "Slack",
        ["github"] = "GitHub",
        ["linear"] = "Linear",
        ["jira"] = "Jira",
        ["asana"] = "Asana",
        ["trello"] = "Trello",
        ["airtable"] = "Airtable",
        ["hubspot"] = "HubSpot",
        ["salesforce"] = "Salesforce",
        ["outlook"] = "Outlook",
        ["todoist"] = "Todoist",
    };
}
