using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

// The shapes for the to-do pass: a user-defined section of the list and the settings the loop reads.
// Both are read from and written to their JSON form through From/Wire.

/// <summary>
/// One user-defined section of the to-do list. <c>Id</c>/<c>Name</c> identify and name it; the rest describes how it
/// shows (colour, icon), which bot it belongs to, whether it appears in Today, whether adding to it asks first, and
/// when it was last checked.
/// </summary>
public sealed record TodoUserSection(string Id, string Name)
{
    public string? Color { get; init; }

    // The section's mark beside its name.
    public string? Icon { get; init; }

    public string? Bot { get; init; }

    /// <summary>
    /// Defaults to true, and From also keeps true when "today" is absent.
    /// </summary>
    public bool InToday { get; init; } = true;

    /// <summary>
    /// True only when "adds" is exactly "ask"; "auto", any other value or a missing field all mean
    /// adding goes ahead without asking.
    /// </summary>
    public bool AsksFirst { get; init; }

    public string? CheckedAt { get; init; }

    public static TodoUserSection? From(JsonNode? n)
    {
        var (id, name) = (J.Str(n, "id"), J.Str(n, "name"));
        // A section missing its id or name is skipped by returning null rather than built with
        // blanks.
        if (id is null || name is null) return null;
        var s = new TodoUserSection(id, name)
        {
            Color = J.Str(n, "color") is { Length: > 0 } c ? c : null,
            Icon = J.Str(n, "icon") is { Length: > 0 } i ? i : null,
            Bot = J.Str(n, "bot") is { Length: > 0 } b ? b : null,
            InToday = J.Bool(n, "today") ?? true,
            AsksFirst = J.Str(n, "adds") == "ask",
            CheckedAt = J.Str(n, "checked_at") is { Length: > 0 } ca ? ca : null,
        };
        return s;
    }

    /// <summary>
    /// Local ids go out as an empty string, and unset optional fields go out as "", which From
    /// reads back as null, so a round trip keeps them unset.
    /// </summary>
    public JsonObject Wire() => new()
    {
        ["id"] = TodoIds.IsLocal(Id) ? "" : Id, ["name"] = Name, ["color"] = Color ?? "",
        ["icon"] = Icon ?? "", ["bot"] = Bot ?? "", ["adds"] = AsksFirst ? "ask" : "auto", ["today"] = InToday
    };
}

/// <summary>
/// Settings for the to-do pass: whether it runs, how items are captured and sorted, how often and when it may
/// prepare a digest, and the optional ideas options.
/// </summary>
public sealed record TodoSettings(bool Enabled = true, string Capture = "ask", string Sort = "smart")
{
    public int PrepPerDay { get; init; } = 6;
    public string QuietStart { get; init; } = "22:00";
    public string QuietEnd { get; init; } = "08:00";
    public int PrepEveryHours { get; init; } = 3;
    public string Group { get; init; } = "smart";

    /// <summary>
    /// Nullable so a missing field stays distinct from false or zero; From leaves these null when
    /// absent and Wire then omits them.
    /// </summary>
    public bool? Ideas { get; init; }
    public string? IdeasBot { get; init; }
    public string? IdeasAt { get; init; }
    public int? IdeasMax { get; init; }
    /// <summary>Where suggestions look, which bots suggest, and the note they read first; null
    /// when unset, and then left out of the wire.</summary>
    public TodoIdeasSources? IdeasSources { get; init; }
    public IReadOnlyList<string>? IdeasBots { get; init; }
    public string? IdeasNote { get; init; }

    /// <summary>The bots that suggest: the chosen list, else the one ideas bot, else none.</summary>
    public IReadOnlyList<string> ActiveIdeasBots =>
        IdeasBots is { Count: > 0 } bots ? bots : IdeasBot is { Length: > 0 } one ? [one] : [];

    /// <summary>
    /// Each missing field falls back to the same default as the property initialisers, e.g. a file
    /// holding only "enabled": false still gets sort "smart" and 6 preps per day.
    /// </summary>
    public static TodoSettings From(JsonNode? n) => new(J.Bool(n, "enabled") ?? true, J.Str(n, "capture") ?? "ask", J.Str(n, "sort") ?? "smart")
    {
        PrepPerDay = (int)(J.Int(n, "prep_per_day") ?? 6),
        QuietStart = J.Str(n, "quiet_start") ?? "22:00",
        QuietEnd = J.Str(n, "quiet_end") ?? "08:00",
        PrepEveryHours = (int)(J.Int(n, "prep_every_hours") ?? 3),
        Group = J.Str(n, "group") ?? "smart",
        Ideas = J.Bool(n, "ideas"),
        IdeasBot = J.Str(n, "ideas_bot"),
        IdeasAt = J.Str(n, "ideas_at"),
        IdeasMax = J.Int(n, "ideas_max") is { } m ? (int)m : null,
        IdeasSources = J.Get(n, "ideas_sources") is JsonObject sources ? TodoIdeasSources.From(sources) : null,
        IdeasBots = J.Arr(n, "ideas_bots")?.Select(J.AsString).OfType<string>().Where(b => b.Length > 0).ToArray(),
        IdeasNote = J.Str(n, "ideas_note"),
    };

    public JsonObject Wire()
    {
        var o = new JsonObject { ["enabled"] = Enabled, ["capture"] = Capture, ["prep_per_day"] = PrepPerDay, ["quiet_start"] = QuietStart, ["quiet_end"] = QuietEnd, ["prep_every_hours"] = PrepEveryHours, ["group"] = Group, ["sort"] = Sort };
        // The optional ideas fields are written only when set.
        if (Ideas is { } ideas) o["ideas"] = ideas;
        if (IdeasBot is { } ideasBot) o["ideas_bot"] = ideasBot;
        if (IdeasAt is { } ideasWhen) o["ideas_at"] = ideasWhen;
        if (IdeasMax is { } ideasMax) o["ideas_max"] = ideasMax;
        if (IdeasSources is { } ideasSources) o["ideas_sources"] = ideasSources.Wire();
        if (IdeasBots is { } ideasBots) o["ideas_bots"] = new JsonArray([.. ideasBots.Select(b => (JsonNode)b)]);
        if (IdeasNote is { } ideasNote) o["ideas_note"] = ideasNote;
        return o;
    }
}
