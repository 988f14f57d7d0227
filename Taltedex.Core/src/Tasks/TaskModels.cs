using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

public sealed record TodoPendingOp
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and each new instance gets a fresh one
    /// unless Id is set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public TodoPendingOpKind Kind { get; init; }
    /// <summary>
    /// Whole seconds are stored in a double, so fractional values read back by From survive.
    /// </summary>
    public double CreatedAt { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string TargetId { get; init; } = "";
    public JsonObject? Fields { get; init; }
    public JsonObject? BaseFields { get; init; }
    public bool Touch { get; init; }
    public IReadOnlyList<TodoUserSection>? Sections { get; init; }
    public TodoOfferAction? OfferAction { get; init; }
    public bool OfferList { get; init; } = true;
    /// <summary>
    /// Nullable so that "absent" stays distinct from false; Wire omits the key when the value is
    /// null.
    /// </summary>
    public bool? GoalPlan { get; init; }
    public bool? GoalInGoal { get; init; }

    public JsonObject Wire()
    {
        var d = new JsonObject
        {
            ["id"] = Id,
            ["kind"] = Kind.ToString(),
            ["created_at"] = CreatedAt,
            ["target_id"] = TargetId,
        };
        // DeepClone is needed because a JsonNode can have only one parent, and the output should
        // not share nodes with this record.
        if (Fields is not null) d["fields"] = Fields.DeepClone();
        if (BaseFields is not null) d["base_fields"] = BaseFields.DeepClone();
        // Touch is written only when true, and From reads a missing key as false, so the value
        // still round-trips.
        if (Touch) d["touch"] = true;
        if (Sections is not null) d["sections"] = new JsonArray([.. Sections.Select(s => s.Wire())]);
        if (OfferAction is { } oa) d["offer_action"] = oa.ToString();
        // For any other kind, OfferList, GoalPlan and GoalInGoal are dropped, so reading the JSON
        // back yields true, null and null.
        if (Kind == TodoPendingOpKind.AnswerOffer)
        {
            d["offer_list"] = OfferList;
            if (GoalPlan is { } gp) d["goal_plan"] = gp;
            if (GoalInGoal is { } gi) d["goal_in_goal"] = gi;
        }
        return d;
    }

    public static TodoPendingOp? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        // A missing or unknown kind rejects the whole op rather than guessing a kind.
        if (!Enum.TryParse<TodoPendingOpKind>(J.Str(n, "kind"), ignoreCase: true, out var kind)) return null;
        TodoOfferAction? oa = null;
        var oaRaw = J.Str(n, "offer_action");
        // Unparsable offer_action text leaves OfferAction null instead of rejecting the op.
        if (!string.IsNullOrEmpty(oaRaw) && Enum.TryParse<TodoOfferAction>(oaRaw, ignoreCase: true, out var oav))
            oa = oav;
        return new TodoPendingOp
        {
            Id = J.Text(n, "id") ?? Guid.NewGuid().ToString("N"),
            Kind = kind,
            CreatedAt = J.Num(n, "created_at") ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            TargetId = J.Str(n, "target_id") ?? "",
            Fields = J.Obj(n, "fields")?.DeepClone() as JsonObject,
            BaseFields = J.Obj(n, "base_fields")?.DeepClone() as JsonObject,
            Touch = J.Bool(n, "touch") ?? false,
            Sections = J.Arr(n, "sections")?.Select(TodoUserSection.From).OfType<TodoUserSection>().ToArray(),
            OfferAction = oa,
            OfferList = J.Bool(n, "offer_list") ?? true,
            GoalPlan = J.Bool(n, "goal_plan"),
            GoalInGoal = J.Bool(n, "goal_in_goal"),
        };
    }
}

public sealed record TodoIdeasSources
{
    public bool Chats { get; init; } = true;
    public IReadOnlyList<string> ChatBots { get; init; } = Array.Empty<string>();
    public bool Memory { get; init; } = true;
    public bool Files { get; init; }
    public bool Web { get; init; }
    public IReadOnlyList<string> Connectors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The constructor assignments replace the property initializers, and null lists become empty
    /// arrays, so Wire and Equals see an empty list rather than null.
    /// </summary>
    public TodoIdeasSources(
        bool chats = true,
        IReadOnlyList<string>? chatBots = null,
        bool memory = true,
        bool files = false,
        bool web = false,
        IReadOnlyList<string>? connectors = null)
    {
        Chats = chats;
        ChatBots = chatBots ?? Array.Empty<string>();
        Memory = memory;
        Files = files;
        Web = web;
        Connectors = connectors ?? Array.Empty<string>();
    }

    public static TodoIdeasSources From(JsonNode? n)
    {
        // Non-object input yields the defaults: chats and memory on, files and web off, and no
        // bots or connectors.
        if (n is not JsonObject)
            return new TodoIdeasSources();
        var chats = J.Bool(n, "chats") ?? true;
        // Non-string and empty entries are discarded.
        var bots = J.Arr(n, "chat_bots")?.Select(J.AsString).OfType<string>().Where(s => s.Length > 0).ToArray() ?? [];
        var mem = J.Bool(n, "memory") ?? true;
        var files = J.Bool(n, "files") ?? false;
        var web = J.Bool(n, "web") ?? false;
        var conns = J.Arr(n, "connectors")?.Select(J.AsString).OfType<string>().Where(s => s.Length > 0).ToArray() ?? [];
        return new TodoIdeasSources(chats, bots, mem, files, web, conns);
    }

    public JsonObject Wire() => new()
    {
        ["chats"] = Chats,
        ["chat_bots"] = new JsonArray([.. ChatBots.Select(b => (JsonNode)b)]),
        ["memory"] = Memory,
        ["files"] = Files,
        ["web"] = Web,
        ["connectors"] = new JsonArray([.. Connectors.Select(c => (JsonNode)c)]),
    };

    /// <summary>
    /// A record's generated equality would compare the lists by reference, so this compares them
    /// item by item, in order; for example, ["a","b"] and ["b","a"] are not equal.
    /// </summary>
    public bool Equals(TodoIdeasSources? other)
    {
        if (other is null) return false;
        return Chats == other.Chats
            && Memory == other.Memory
            && Files == other.Files
            && Web == other.Web
            && ChatBots.SequenceEqual(other.ChatBots, StringComparer.Ordinal)
            && Connectors.SequenceEqual(other.Connectors, StringComparer.Ordinal);
    }

    /// <summary>
    /// This mirrors Equals by hashing the same flags and each list item ordinally, in order, so
    /// equal instances hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(Chats);
        h.Add(Memory);
        h.Add(Files);
        h.Add(Web);
        foreach (var b in ChatBots) h.Add(b, StringComparer.Ordinal);
        foreach (var c in Connectors) h.Add(c, StringComparer.Ordinal);
        return h.ToHashCode();
    }
}
