using System.Text.Json.Nodes;

namespace Taltedex.Core.Kanban;

/// <summary>The board, as data rather than as pixels: the words the board shows, and the
/// copies of the board it makes as cards move.</summary>
public static partial class KanbanModel
{
    /// <summary>Every status, including the ones a user never puts a card on, because
    /// <see cref="StatusHelp"/> spells them out for anyone reading a status that is not theirs.</summary>
    public static readonly string[] StatusOrder =
        ["blocked", "triage", "todo", "scheduled", "ready", "running", "review", "done"];

    /// <summary>One line per status, dotted.</summary>
    public static readonly IReadOnlyDictionary<string, string> StatusHelp =
        new Dictionary<string, string>
        {
            ["blocked"] = "Waiting on something, often you.",
            ["triage"] = "A bot turns the idea into a proper task first.",
            ["todo"] = "Waits until the tasks it depends on are done.",
            ["scheduled"] = "Waiting for its scheduled time.",
            ["ready"] = "The assigned bot picks it up within a minute.",
            ["running"] = "A bot is working on it.",
            ["review"] = "A bot is checking the work.",
            ["done"] = "Finished. The result is on the task.",
        };

    public static string Help(string status) => StatusHelp.GetValueOrDefault(status, "");

    /// <summary>The group heading plus what the column means, without its closing dot.</summary>
    public static string GroupHeading(int count, string status)
    {
        var help = Help(status);
        // Only a final dot is trimmed. With count 1 and status "done" this gives "1 Task ·
        // Finished. The result is on the task".
        if (help.EndsWith('.')) help = help[..^1];
        var count_ = $"{count} {(count == 1 ? "Task" : "Tasks")}";
        // An unknown status has no help text and shows only the count, e.g. "3 Tasks".
        return help.Length == 0 ? count_ : $"{count_} · {help}";
    }

    /// <summary>The muted line under a card's title. A running card says what it is doing,
    /// naming the bot; every other status says what the status means instead.</summary>
    public static string StatusLine(string status, string worker) =>
        status == "running" && !string.IsNullOrEmpty(worker)
            ? $"{worker} is working on it."
            : Help(status);

    /// <summary>A task's priority in words.</summary>
    public static string PriorityWords(int priority) =>
        priority == 0 ? "None" : $"{priority} (higher goes first)";

    /// <summary>Who an unassigned task goes to: the default bot, when there is one.</summary>
    public static string NobodyWords(string defaultBot) =>
        defaultBot.Length == 0 ? "No One" : defaultBot + " (default)";

    /// <summary>
    /// The keys here should stay in step with LockedReasons, or a locked column falls back to the
    /// generic sentence.
    /// </summary>
    public static readonly IReadOnlySet<string> LockedColumns =
        new HashSet<string>(["review", "running", "scheduled"]);

    public static readonly IReadOnlyDictionary<string, string> LockedReasons =
        new Dictionary<string, string>
        {
            ["review"] = "A bot moves tasks into Review when it checks the work.",
            ["running"] = "A bot moves a task into Running when it starts work on it.",
            ["scheduled"] = "A bot schedules a task when it gives it a time to start.",
        };

    /// <summary>A status on screen: its known name, otherwise the word itself, capitalised
    /// and with underscores as spaces.</summary>
    public static string Label(string status) =>
        StatusLabels.TryGetValue(status, out var label)
            ? label
            : status.Length == 0
                ? ""
                : (char.ToUpperInvariant(status[0]) + status[1..]).Replace('_', ' ');

    public static bool IsLocked(string status) => LockedColumns.Contains(status);

    public static string LockedReason(string status) =>
        LockedReasons.TryGetValue(status, out var reason)
            ? reason
            : Label(status) + " is set by the board.";

    public static readonly IReadOnlyDictionary<string, string> StatusLabels =
        new Dictionary<string, string>
        {
            ["triage"] = "Triage", ["todo"] = "Todo", ["scheduled"] = "Scheduled",
            ["ready"] = "Ready", ["running"] = "Running", ["blocked"] = "Blocked",
            ["review"] = "Review", ["done"] = "Done", ["archived"] = "Archived",
        };

    /// <summary>The chip order: the known columns first, exactly as <see cref="StatusOrder"/>
    /// lists them, then any other columns in the order given, leaving out archived.</summary>
    public static List<string> ChipOrder(IEnumerable<string> columns)
    {
        var have = columns.ToList();
        // Each known status appears at most once and follows StatusOrder, whatever order the
        // columns came in. Unknown columns keep their order, and duplicates of them are kept.
        var known = StatusOrder.Where(have.Contains).ToList();
        known.AddRange(have.Where(c => !StatusOrder.Contains(c) && c != "archived"));
        return known;
    }

    /// <summary>How many tasks each column holds, first occurrence first.</summary>
    public static Dictionary<string, int> StatusCounts(KanbanBoard board)
    {
        var counts = new Dictionary<string, int>();
        foreach (var c in board.Columns)
            counts.TryAdd(c.Name, c.Tasks.Count);
        return counts;
    }

    /// <summary>The status to open on: the first column in the order, other than Done, that has
    /// tasks; then Done when it has any; otherwise the first column.</summary>
    public static string DefaultStatus(IReadOnlyList<string> order, IReadOnlyDictionary<string, int> counts)
    {
        // Done is skipped here even when it comes first, so a board with any open work opens on
        // that work.
        foreach (var column in order)
            if (column != "done" && counts.GetValueOrDefault(column) > 0)
                return column;
        if (counts.GetValueOrDefault("done") > 0)
            return "done";
        // An empty order falls back to triage.
        return order.Count > 0 ? order[0] : "triage";
    }

    /// <summary>Whether a task is on screen for a search over its title, body and id.</summary>
    public static bool Matches(KanbanTask task, string query)
    {
        var q = query.Trim().ToLowerInvariant();
        // Title, body and id are joined with spaces, so a query can match across the gap between
        // the end of the title and the start of the body.
        return q.Length == 0 || $"{task.Title} {task.Body ?? ""} {task.Id}".ToLowerInvariant().Contains(q);
    }

    /// <summary>The board as the search leaves it. Columns keep the tasks that match, in the
    /// order they arrived.</summary>
    public static KanbanBoard Filter(KanbanBoard board, string query)
    {
        // A blank query returns the same board instance.
        if (query.Trim().Length == 0) return board;
        return board with
        {
            Columns = board.Columns.Select(c => new KanbanColumn(c.Name,
                c.Tasks.Where(t => Matches(t, query)).ToList())).ToList(),
        };
    }

    /// <summary>A Done task's section, by when it finished. Whole days back through the week,
    /// then the month; without a time the task sits in Earlier.</summary>
    public static string DoneGroup(double? seconds, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // A missing, zero or negative time is treated as unknown rather than as 1970.
        if (!seconds.HasValue || seconds.GetValueOrDefault() <= 0) return "Earlier";
        zone ??= TimeZoneInfo.Local;
        var ended = TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds.Value * 1000)), zone);
        var today = TimeZoneInfo.ConvertTime(now, zone);
        // Days are counted between calendar dates in the zone, not in 24-hour spans. A task
        // finished at 23:50 and viewed at 00:10 the next day is Yesterday. Finish times in the
        // future give zero or fewer days, which lands in Today.
        var days = (today.Date - ended.Date).Days;
        if (days <= 0) return "Today";
        if (days == 1) return "Yesterday";
        // Days 2 to 6 fall here; from day 7 the section is the month name.
        if (days < 7) return "This Week";
        var month = Months[ended.Month - 1];
        // A month from an earlier year carries the year, e.g. "March 2023", so it is not mistaken
        // for this year's March.
        return ended.Year == today.Year ? month : $"{month} {ended.Year}";
    }

    /// <summary>
    /// MonthNames holds 13 entries, the last for calendars with a thirteenth month, so only the
    /// first twelve are kept.
    /// </summary>
    static readonly string[] Months =
        System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[..12];

    /// <summary>Adjacent items under one heading, each keeping the order it had. Nothing is
    /// resequenced.</summary>
    public static List<(string Heading, List<T> Items)> GroupBy<T>(
        IEnumerable<T> items, Func<T, string> heading)
    {
        var groups = new List<(string, List<T>)>();
        foreach (var item in items)
        {
            var h = heading(item);
            // Only adjacent items merge. Headings A, A, B, A give three groups, with A appearing
            // twice.
            if (groups.Count > 0 && groups[^1].Item1 == h) groups[^1].Item2.Add(item);
            else groups.Add((h, [item]));
        }
        return groups;
    }

    /// <summary>Compact relative time for card metadata. Last significant units only —
    /// small bits of info stacked on a card, not a timeline.</summary>
    public static string ShortAge(double? seconds, DateTimeOffset now)
    {
        if (!seconds.HasValue || seconds.GetValueOrDefault() <= 0) return "";
        // A time in the future clamps to zero and reads "now".
        double s = Math.Max(0, now.ToUnixTimeMilliseconds() / 1000.0 - seconds.Value);
        if (s < 60) return "now";
        if (s < 3600) return ((int)(s / 60)) + "m";
        if (s < 86400) return ((int)(s / 3600)) + "h";
        // The bands overlap on purpose so each unit stays small. 13 days is "13d", 14 days "2w",
        // 59 days "8w", 60 days "2mo", 364 days "12mo", 365 days "1y".
        if (s < 14 * 86400) return ((int)(s / 86400)) + "d";
        if (s < 60 * 86400) return ((int)(s / (7 * 86400.0))) + "w";
        if (s < 365 * 86400) return ((int)(s / (30 * 86400.0))) + "mo";
        return ((int)(s / (365 * 86400.0))) + "y";
    }

    /// <summary>How long the running worker has held the card, as the card says it: "Just
    /// started", then minutes, hours, days.</summary>
    public static string RunningFor(double? seconds, DateTimeOffset now)
    {
        if (!seconds.HasValue || seconds.GetValueOrDefault() <= 0) return "";
        double s = Math.Max(0, now.ToUnixTimeMilliseconds() / 1000.0 - seconds.Value);
        if (s < 60) return "Just started";
        if (s < 3600) return ((int)(s / 60)) + " min";
        if (s < 86400) return ((int)(s / 3600)) + " hr";
        var days = (int)(s / 86400);
        // Days are never rolled up into weeks here, so a long run reads "40 days".
        return days == 1 ? "1 day" : $"{days} days";
    }

    /// <summary>Past-tense variant for row tooltips and task detail.</summary>
    public static string Ago(double? seconds, DateTimeOffset now)
    {
        var a = ShortAge(seconds, now);
        // This depends on ShortAge returning the literal "now"; changing that word there breaks
        // this.
        return a.Length == 0 ? "" : a == "now" ? "Just now" : a + " ago";
    }

    /// <summary>Why a card is blocked, named after the state a person has to deal with.</summary>
    public static string BlockReason(string kind) => kind switch
    {
        "needs_input" => "Needs your input",
        "dependency" => "Waiting on another task",
        "capability" => "Missing a tool or skill",
        "transient" => "Will try again",
        _ => "Needs you",
    };

    /// <summary>The one move the detail view offers for a card's current column: the status
    /// it goes to and the words on the button.</summary>
    public static (string Status, string Action)? QuickMove(string status) => status switch
    {
        "blocked" => ("ready", "Unblock"),
        "triage" or "todo" => ("ready", "Mark Ready"),
        "done" => ("ready", "Reopen"),
        _ => null,
    };

    /// <summary>The board with one card moved to another status, landing on top of its
    /// column.</summary>
    public static KanbanBoard MoveCard(KanbanBoard board, string id, string to, int token = 0)
    {
        KanbanTask? moved = null;
        // Where runs eagerly inside ToList, so moved is set before the check below. If the id sits
        // in several columns, every copy is removed, and the last one seen becomes the moved card.
        var columns = board.Columns.Select(c => new KanbanColumn(c.Name,
            c.Tasks.Where(t => { if (t.Id != id) return true; moved = t with { Status = to, EditToken = token }; return false; }
            ).ToList())).ToList();
        // An unknown id returns the same board instance, with no copy made.
        if (moved is null) return board;
        // If no column is named to, the card is removed everywhere and placed nowhere.
        columns = columns.Select(c => c.Name == to
            ? new KanbanColumn(c.Name, new[] { moved }.Concat(c.Tasks).ToList())
            : c).ToList();
        return board with { Columns = columns };
    }

    /// <summary>The board without one card; every column keeps its order.</summary>
    public static KanbanBoard RemoveCard(KanbanBoard board, string id)
    {
        return board with
        {
            Columns = board.Columns.Select(c => new KanbanColumn(c.Name,
                c.Tasks.Where(t => t.Id != id).ToList())).ToList(),
        };
    }

    /// <summary>The board with one card replaced wherever it sits, stamped
    /// <paramref name="token"/>.</summary>
    public static KanbanBoard EditCard(
        KanbanBoard board, string id, int token, Func<KanbanTask, KanbanTask> edit)
    {
        // The token is stamped after edit runs, so an edit cannot set its own EditToken. Every
        // occurrence of the id is edited.
        return board with
        {
            Columns = board.Columns.Select(c => new KanbanColumn(c.Name,
                c.Tasks.Select(t => t.Id == id ? edit(t) with { EditToken = token } : t).ToList()))
                .ToList(),
        };
    }

    /// <summary>Where a card sits: its column and its index inside it.</summary>
    static (string Status, int Index, KanbanTask Task)? Locate(KanbanBoard board, string id)
    {
        foreach (var c in board.Columns)
            for (var i = 0; i < c.Tasks.Count; i++)
                if (c.Tasks[i].Id == id)
                    return (c.Name, i, c.Tasks[i]);
        return null;
    }

    /// <summary>A restored task back where it was, quietly. The server has the task
    /// (<paramref name="now"/>) and the board as it was before the delete
    /// (<paramref name="before"/>); <paramref name="after"/> is what the card looked like once
    /// we deleted it, which is how a card that moved or changed on its own is never overruled.</summary>
    public static KanbanBoard RestoreTask(
        KanbanBoard now, KanbanBoard before, KanbanBoard after, string id)
    {
        var restored = Locate(now, id);
        var went = Locate(after, id);
        // The ternary binds loosest, so this reads as: when the card was absent from after, give
        // up if now has it at all; when it was present, give up unless now holds an equal task
        // (per Same) in the same column. In either case the current board stands.
        if (went is null ? restored is not null : restored is null
            || !went.Value.Task.Same(restored.Value.Task) || went.Value.Status != restored.Value.Status)
            return now; // something else changed it first; its change stands
        // The card is first taken out of every column, so reinserting it can never leave two
        // copies. When before never had it, the result is now with the card removed.
        var was = Locate(before, id);
        var columns = now.Columns
            .Select(c => new KanbanColumn(c.Name, c.Tasks.Where(t => t.Id != id).ToList()))
            .ToList();
        if (was is { } w)
            columns = columns.Select(c =>
                c.Name != w.Status ? c : Insert(c, w.Index, w.Task)).ToList();
        return now with { Columns = columns };
    }

    static KanbanColumn Insert(KanbanColumn column, int index, KanbanTask task)
    {
        var tasks = column.Tasks.ToList();
        // The index is clamped because the column may have shrunk since the delete. For example,
        // an old index of 5 in a column now holding 3 tasks puts the card last, at index 3.
        tasks.Insert(Math.Min(index, tasks.Count), task);
        return new KanbanColumn(column.Name, tasks);
    }

    /// <summary>The detail-band caption: the board's own title, never the slug shouting.</summary>
    static readonly HashSet<string> Upper = ["ai", "ha", "ui", "ux", "api", "ios", "qa", "seo", "crm", "kpi", "mvp"];

    public static string BoardTitle(string slug, string? name)
    {
        var n = name?.Trim();
        // A name identical to the slug is ignored, so the prettified slug is shown instead.
        if (n is not null && n.Length > 0 && n != slug) return n;
        if (slug.Length == 0 || slug == "default") return "Default Board";
        // Empty pieces are dropped, which makes word[0] safe. For example, "crm-saas__tools"
        // becomes "CRM SaaS Tools". Only lowercase words are matched against Upper.
        return string.Join(" ", slug.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => Upper.Contains(word) ? word.ToUpperInvariant()
                : word == "saas" ? "SaaS"
                : char.ToUpperInvariant(word[0]) + word[1..]));
    }

    /// <summary>The default board (the empty or "default" slug) can be renamed, never deleted.</summary>
    public static bool CanDeleteBoard(string slug) => slug.Length > 0 && slug != "default";

    /// <summary>The delete confirmation's words, naming what goes with the board when its total is known.</summary>
    public static string DeleteBoardMessage(string title, int? total) =>
        (total is { } n
            ? $"“{title}” and its {n} {(n == 1 ? "task" : "tasks")} will be deleted."
            : $"“{title}” and its tasks will be deleted.")
        + " This can’t be undone.";

    /// <summary>Payload as an object, alongside its raw text when it came as text — a corrupt
    /// text payload is the one a person most needs to read, so it must not render as "{}".</summary>
    static JsonObject PayloadObject(JsonNode? payload, out string? raw)
    {
        raw = null;
        if (payload is JsonValue v && v.TryGetValue<string>(out var text))
        {
            // An empty string gives an empty object and leaves raw null. Text that parses to
            // anything other than an object throws FormatException, which callers catch.
            if (string.IsNullOrEmpty(text)) return new JsonObject();
            raw = text;
            return J.Parse(text) as JsonObject ?? throw new FormatException();
        }
        // A non-string scalar payload, such as a number, reads as an empty object.
        return payload as JsonObject ?? new JsonObject();
    }

    /// <summary>One line per event: a label and, when the payload carries something worth
    /// reading, the words with it.</summary>
    public static (string Label, string? Text) EventText(string kind, JsonNode? payload)
    {
        JsonObject p;
        // A payload that cannot be read as an object still gets a line: the kind with underscores
        // turned into spaces, plus the raw payload.
        try { p = PayloadObject(payload, out _); }
        catch (FormatException) { return (kind.Replace('_', ' '), J.AsString(payload)); }

        // A payload value that is a non-empty string, as it stands.
        string? Str(string key) => J.Str(p, key) is { Length: > 0 } v &&
            J.Get(p, key) is JsonValue l && l.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v : null;

        // The same value read as a status name.
        string? Label(string key) => Str(key) is { } v ? KanbanModel.Label(v) : null;

        // The payload's plain values, in key order; objects, arrays and nulls are left out.
        string? Extra()
        {
            // Keys are sorted ordinally, so the same payload always yields the same text whatever
            // order it arrived in.
            var rest = p.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key)
                .Select(k => p[k] is { } node && node is not JsonObject && node is not JsonArray
                    && node.GetValueKind() != System.Text.Json.JsonValueKind.Null
                        ? k + "=" + J.AsString(node) : null)
                .OfType<string>();
            var text = string.Join(" ", rest);
            return text.Length == 0 ? null : text;
        }

        switch (kind)
        {
            case "created":
            {
                var status = Label("status") ?? "";
                var assignee = Str("assignee") ?? "";
                return ("created"
                    + (status.Length == 0 ? "" : " in " + status)
                    + (assignee.Length == 0 ? "" : " · assigned to " + assignee), null);
            }

            case "status":
                {
                    var reason = Str("reason");
                    // Only the parent_reopened reason is reworded; any other reason is shown as it
                    // came.
                    return ("moved to " + (Label("status") ?? "?"),
                        reason == "parent_reopened"
                            ? "parent " + Str("parent") + " reopened" : reason);
                }
            case "assigned":
                return Str("assignee") is { } a ? ("assigned to " + a, null) : ("unassigned", null);
            case "commented":
                return ("comment by " + (Str("author") ?? "someone"), null);
            case "claimed":
                return (Str("source_status") == "review"
                    ? "claimed by a review agent" : "claimed by a worker", null);
            case "spawned":
                return ("worker started",
                    J.Get(p, "pid") is { } pid && pid.GetValueKind() != System.Text.Json.JsonValueKind.Null
                        ? "pid " + J.AsString(pid) : null);
            case "completed":
                return ("completed", null);
            case "blocked":
                return ("blocked — needs human input", Str("reason"));
            case "unblocked":
            {
                // The card changes column on the same event, so the line has to say where it
                // went.
                var dest = Label("status") ?? "";
                // A payload without a status is assumed to have gone to Ready.
                return ("unblocked" + (dest.Length == 0 ? " → Ready" : " → " + dest), null);
            }
            case "reclaimed":
                return ("reclaimed — returned to the queue", Str("reason"));
            case "specified":
                return ("spec written by the triage agent", null);
            case "promoted":
                return ("dependencies done — promoted to Ready", null);
            case "scheduled":
                return ("scheduled for later", Str("reason"));
            case "archived":
                return ("archived", null);
            case "reprioritized":
                return ("priority set to " + (J.AsString(J.Get(p, "priority")) ?? "?"), null);

            default:
                {
                    var extra = Extra();
                    return (kind.Replace('_', ' '), extra);
                }
        }
    }

    /// <summary>Finer reading for an activity row once the task's runs are in hand.</summary>
    public static (string Title, string? Text) ActivityLine(
        string kind, JsonNode? payload, (string Title, string? Text) line, Func<string, string> botName)
    {
        JsonObject p;
        // An unreadable payload is treated as empty, so the line already built by EventText is
        // kept.
        try { p = PayloadObject(payload, out _); }
        catch (FormatException) { p = new JsonObject(); }
        switch (kind)
        {
            case "heartbeat" when J.Str(p, "note") is { } note:
                return ("Progress update", note);

            case "heartbeat":
                // Only a leading "note=" is removed, once. It appears when note is the first key
                // in the sorted key=value text of an event line.
                return ("Progress update",
                    line.Text is { } t ? NotePrefix().Replace(t, "", 1) : null);

            case "commented" when J.Str(p, "author") is { } author:
                // Comments written from this app under the author "desktop" read as "you".
                var who = author == "desktop" ? "you" : botName(author);
                return ("Comment from " + who, null);

            default:
                return line;
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^note=")]
    private static partial System.Text.RegularExpressions.Regex NotePrefix();

    /// <summary>True when the run's result is a failure.</summary>
    public static bool RunFailed(KanbanTaskRun run)
    {
        // A recorded outcome overrides the status beneath it.
        var r = run.Outcome ?? run.Status;
        return r is "crashed" or "failed" or "timed_out" or "gave_up";
    }

    /// <summary>True while the run is somebody or something still working on the task.</summary>
    public static bool RunLive(KanbanTaskRun run)
    {
        var r = run.Outcome ?? run.Status;
        return r is "running" or "started" or "claimed";
    }

    /// <summary>A task's own words only: the latest summary a run left, without the service's
    /// administrative lines and not repeated under the handoff block.</summary>
    public static string? LatestUpdate(KanbanTask task)
    {
        var summary = task.LatestSummary;
        return summary is { Length: > 0 }
            && !IsAdminSummary(summary)
            && summary != task.Result
            ? summary
            : null;
    }

    /// <summary>The service's administrative update line, which repeats the column already
    /// shown elsewhere (<c>status changed to {s} (dashboard/direct)</c>).</summary>
    public static bool IsAdminSummary(string summary) => AdminSummary().IsMatch(summary);

    /// <summary>
    /// This matches the whole line and a single-word status only, so any added text keeps the
    /// summary visible.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^status changed to \w+ \(dashboard/direct\)$")]
    private static partial System.Text.RegularExpressions.Regex AdminSummary();

    /// <summary>"Created 3 hours ago by a bot"; no bot when the task has no creator, and just
    /// "Created by" the bot when there is no creation time.</summary>
    public static string? MadeLine(KanbanTask task, DateTimeOffset now, Func<string, string> botName)
    {
        var age = Ago(task.CreatedAt, now);
        var by = task.CreatedBy is { Length: > 0 } b ? botName(b) : null;
        if (age.Length == 0) return by is null ? null : "Created by " + by;
        // "Just now" is lowercased because it follows "Created" mid-sentence.
        return "Created " + (age == "Just now" ? "just now" : age) + (by is null ? "" : " by " + by);
    }

    /// <summary>"May 15, 11:25 AM": the stamp an activity row carries, in this machine's zone.
    /// The day has to travel with the time now that a day's rows run down the whole list, and
    /// yesterday's ten minutes does not date itself.</summary>
    public static string When(double seconds, TimeZoneInfo? zone = null) =>
        TimeZoneInfo.ConvertTime(
            DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000)),
            zone ?? TimeZoneInfo.Local).ToString(
            "MMM d, h:mm tt",
            System.Globalization.CultureInfo.GetCultureInfo("en-US"));

    /// <summary>One run row's words: the outcome (or the status beneath it) and the bot behind it.</summary>
    public static string RunWords(KanbanTaskRun run, Func<string, string> botName)
    {
        var outcome = (run.Outcome ?? run.Status)
            .Replace('_', ' ');
        // Underscores are turned into spaces first, so "timed_out" becomes "Timed Out".
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(outcome)
            + (run.Profile is { } p ? " · " + botName(p) : "");
    }
}
