using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>One webhook subscription as GET /api/webhooks lists it. The secret itself is never
/// listed, only whether one is set.</summary>
public sealed record WebhookRoute(
    string Name,
    string Description,
    bool Enabled,
    string Url,
    IReadOnlyList<string> EventList,
    IReadOnlyList<string> SkillList,
    string Deliver,
    bool DeliverOnly,
    string Prompt,
    bool SecretSet,
    DateTimeOffset? CreatedAt)
{
    /// <summary>Null for an entry that is no object or has no name. A missing enabled flag
    /// counts as on; a missing target as the log.</summary>
    public static WebhookRoute? From(JsonNode? json)
    {
        if (json is not JsonObject o || PagesRest.PgString(o["name"])?.Trim() is not { Length: > 0 } name) return null;
        static IReadOnlyList<string> Strings(JsonNode? n) =>
            n is JsonArray a ? a.Select(PagesRest.PgString).OfType<string>().Where(s => s.Length > 0).ToList() : [];
        return new WebhookRoute(
            name,
            J.Str(o, "description") ?? "",
            J.Bool(o, "enabled") != false,
            J.Str(o, "url") ?? "",
            Strings(o["events"]),
            Strings(o["skills"]),
            J.Str(o, "deliver") is { Length: > 0 } deliver ? deliver : "log",
            J.Bool(o, "deliver_only") == true,
            J.Str(o, "prompt") ?? "",
            J.Bool(o, "secret_set") == true || J.Bool(o, "has_secret") == true,
            PagesRest.ParseDate(o["created_at"]));
    }

    /// <summary>The row's second line: the description, else what it listens for and where it
    /// delivers.</summary>
    public string Summary => Description.Trim().Length > 0
        ? Description.Trim()
        : (EventList.Count == 0 ? "All events" : string.Join(", ", EventList)) + " → " + WebhookDeliver.Label(Deliver);

    /// <summary>The row as a screen reader says it.</summary>
    public string SpokenSummary => $"{Name}, {(Enabled ? "on" : "off")}, {Summary}";

    /// <summary>Whether a search finds the route: every word of the query appears in its name,
    /// description, events or target, ignoring case.</summary>
    public bool Matches(string query)
    {
        var hay = string.Join(' ', new[] { Name, Description, Deliver }.Concat(EventList)).ToLowerInvariant();
        return query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).All(hay.Contains);
    }
}
