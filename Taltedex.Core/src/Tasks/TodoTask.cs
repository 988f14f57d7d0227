/*
 * Turns one JSON task object into an immutable record and adds a few derived views: an ordering
 * key, a done flag, a who kind and a helper name. From is the entry point. It reads each field
 * through the J helpers, applies the record's defaults to missing values and hands nested objects
 * to their own From parsers. It also keeps a deep copy of the input in Raw.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>
/// A task list item / agent request, parsed from one <c>tasks/*.json</c> shard.
/// </summary>
public sealed record TodoTask(string Id)
{
    /// <summary>
    /// Stays 0 when the shard has no rev.
    /// </summary>
    public int Rev { get; init; }
    public string Title { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>
    /// The default "me" makes WhoKind read as Me and Helper return null.
    /// </summary>
    public string Who { get; init; } = "me";
    /// <summary>
    /// Null when missing or empty, because it is read through NonEmpty; Helper then falls back to
    /// "default".
    /// </summary>
    public string? Bot { get; init; }
    public string Status { get; init; } = "open";
    public string StatusNote { get; init; } = "";
    public string? Due { get; init; }
    public string? RepeatRule { get; init; }
    public bool Prep { get; init; }
    public IReadOnlyList<TodoStep> Steps { get; init; } = Array.Empty<TodoStep>();
    public IReadOnlyList<TodoMade> Made { get; init; } = Array.Empty<TodoMade>();
    public string? SourceKind { get; init; }
    public string? SourceProfile { get; init; }
    public string? SourceSessionId { get; init; }
    public TodoFrom? SourceFrom { get; init; }
    public string? CreatedAt { get; init; }
    public string? UpdatedAt { get; init; }
    public string? DoneAt { get; init; }
    public string? CreatedBy { get; init; }
    public string? Section { get; init; }
    /// <summary>
    /// 0 counts as unset, so Order uses the creation time instead.
    /// </summary>
    public double Position { get; init; }
    public string Watch { get; init; } = "";
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();
    public int Priority { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string? Starts { get; init; }
    public TodoCloseOffer? Offer { get; init; }
    public string? Goal { get; init; }
    public string? Milestone { get; init; }
    public TodoChat? Chat { get; init; }
    /// <summary>
    /// True whenever the object has a chat key, whatever its value, including null.
    /// </summary>
    public bool ChatKnown { get; init; }
    public string? PageAt { get; init; }
    public TodoPageGist? Page { get; init; }
    public string? NextCheck { get; init; }
    public string? Alert { get; init; }
    public string? SuggestedTitle { get; init; }
    public string? SuggestedForTitle { get; init; }
    public IReadOnlyList<TodoLogEntry> Log { get; init; } = Array.Empty<TodoLogEntry>();
    /// <summary>
    /// From fills this with a deep clone, so later changes to the parsed node do not reach it.
    /// </summary>
    public JsonObject Raw { get; init; } = new JsonObject();

    /// <summary>
    /// Turns a missing or zero-length string into null; a string of only spaces is kept as it is.
    /// </summary>
    private static string? NonEmpty(JsonNode n, string key)
    {
        var s = J.Str(n, key);
        return s is { Length: > 0 } ? s : null;
    }
    public static TodoTask? From(JsonNode n)
    {
        // Anything that is not a JSON object yields no task.
        if (n is not JsonObject obj) return null;
        // A missing or empty id rejects the whole task rather than producing a record without an
        // id.
        if (NonEmpty(n, "id") is not { } id) return null;
        // Read before the initializer so the range check below can test it; for example 5 or -1
        // becomes 0 and 2 stays 2.
        var priority = (int)(J.Int(n, "priority") ?? 0);
        TodoCloseOffer? offer = null;
        var offerObj = J.Obj(n, "offer");
        // An offer is built only when an offer object is present; by defaults to "default", and
        // kept is true only for an explicit true.
        if (offerObj != null)
            offer = new TodoCloseOffer(J.Str(offerObj, "by") ?? "default", J.Str(offerObj, "text") ?? "", J.Str(offerObj, "at"), J.Bool(offerObj, "kept") == true);
        // Read up front: the link columns below come from the `source` object.
        var source = J.Obj(n, "source");
        // Text fields fall back to empty strings, while the NonEmpty fields become null when
        // blank, so callers must handle both kinds of absence.
        var task = new TodoTask(id)
        {
            Rev = (int)(J.Int(n, "rev") ?? 0),
            Title = J.Str(n, "title") ?? "",
            Notes = J.Str(n, "notes") ?? "",
            Who = J.Str(n, "who") ?? "me",
            Bot = NonEmpty(n, "bot"),
            Status = J.Str(n, "status") ?? "open",
            StatusNote = J.Str(n, "status_note") ?? "",
            Due = NonEmpty(n, "due"),
            RepeatRule = NonEmpty(n, "repeat"),
            Prep = J.Bool(n, "prep") == true,
            Steps = (J.Arr(n, "steps") ?? new JsonArray()).Select(TodoStep.From).ToArray(),
            // What the helper said it produced.
            Made = (J.Arr(n, "made") ?? new JsonArray()).Select(m => new TodoMade(
                J.Str(m, "id") ?? "", J.Str(m, "title") ?? "", J.Str(m, "kind") ?? "note", J.Str(m, "ref") ?? "", J.Str(m, "by"))
            ).ToArray(),
            // The link columns, read from `source`.
            SourceKind = J.Str(source, "kind"),
            SourceProfile = J.Str(source, "profile"),
            SourceSessionId = J.Text(source, "session") ?? J.Text(source, "session_id"),
            // Who made it and where from, on this column or inside `source`.
            SourceFrom = TodoFrom.From(J.Get(n, "from") ?? J.Get(source, "from")),
            CreatedAt = J.Str(n, "created_at"),
            UpdatedAt = J.Str(n, "updated_at"),
            DoneAt = J.Str(n, "done_at"),
            CreatedBy = J.Str(n, "created_by"),
            Section = NonEmpty(n, "section"),
            Position = J.Num(n, "position") ?? 0,
            Watch = J.Str(n, "watch") ?? "",
            Choices = (J.Arr(n, "choices") ?? new JsonArray()).Select(J.AsString).OfType<string>().Select(s => s.Trim()).Where(s => s.Length > 0).ToArray(),
            // A priority outside 0–3 reads as none (0).
            Priority = priority is >= 0 and <= 3 ? priority : 0,
            // Blank entries are skipped.
            Tags = (J.Arr(n, "tags") ?? new JsonArray()).Select(J.AsString).OfType<string>().Select(s => s.Trim()).Where(s => s.Length > 0).ToArray(),
            Starts = NonEmpty(n, "starts"),
            Offer = offer,
            Goal = NonEmpty(n, "goal"),
            Milestone = NonEmpty(n, "milestone"),
            Chat = TodoChat.From(J.Get(n, "chat")),
            // Known when it is carried at all, even as null.
            ChatKnown = obj.ContainsKey("chat"),
            // Passed through as-is.
            PageAt = NonEmpty(n, "page_at"),
            Page = TodoPageGist.From(J.Get(n, "page")),
            NextCheck = NonEmpty(n, "next_check"),
            Alert = NonEmpty(n, "alert"),
            SuggestedTitle = NonEmpty(n, "suggested_title"),
            SuggestedForTitle = NonEmpty(n, "suggested_for_title"),
            Log = (J.Arr(n, "log") ?? new JsonArray()).Select(TodoLogEntry.From).OfType<TodoLogEntry>().ToArray(),
            // A copy of the original object.
            Raw = (JsonObject)obj.DeepClone()
        };
        // The returned record is complete; nothing sets it up after this.
        return task;
    }

    /// <summary>Rank key: the position when it is set, else the <c>created_at</c> epoch in
    /// seconds (0 when that is missing).</summary>
    public double Order
    {
        get
        {
            // A nonzero position always wins, so tasks placed by hand keep their place over
            // creation order.
            if (Position != 0) return Position;
            // When CreatedAt cannot be read as a moment, ms is null and the key becomes 0, which
            // puts the task first in ascending order.
            var ms = TodoDates.Moment(CreatedAt)?.ToUnixTimeMilliseconds();
            // Milliseconds are divided into seconds with a fraction; for example 1500 ms gives
            // 1.5.
            return (ms ?? 0) / 1000.0;
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "Done" does not count.
    /// </summary>
    public bool IsDone => Status == "done";
    /// <summary>
    /// "me", any unknown value and the empty string all map to Me.
    /// </summary>
    public TodoWho WhoKind => Who switch { "bot" => TodoWho.Bot, "together" => TodoWho.Together, _ => TodoWho.Me };
    /// <summary>
    /// Example: Who "bot" with no Bot gives "default", while Who "me" gives null even when Bot is
    /// set.
    /// </summary>
    public string? Helper => WhoKind == TodoWho.Me ? null : (Bot ?? "default");
}
