using System.Globalization;

namespace Taltedex.Core.Tasks;

/// <summary>
/// Pure grouping, words, and automation ids for the To Do page.
/// The page does I/O and the screen; this class decides.
/// </summary>
public static class TodoViews
{
    public const int NextCount = 3;
    public const string DoneFoldId = "tasks.show-done";

    /// <summary>A task waits on you while its bot is ready or has a question.</summary>
    public static bool WaitsOnYou(TodoTask task) => task.Status is "ready" or "needs_you";

    /// <summary>Bot-owned.</summary>
    public static bool BotsOwn(TodoTask task) => task.WhoKind == TodoWho.Bot;

    /// <summary>
    /// Today leaves out a bot's own work, save a bot task that
    /// waits on you.
    /// </summary>
    public static bool InYourDay(TodoTask task) => !BotsOwn(task) || WaitsOnYou(task);

    public static string DayKey(DateTime localDay) => localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The filter row appears only when one exists to filter.</summary>
    public static bool ShowsBots(IEnumerable<TodoTask> tasks) => tasks.Any(BotsOwn);

    /// <summary>
    /// The groups, in order, with empty groups omitted. Done is one
    /// collapsed group placed last. `sort` reorders Open groups only —
    /// "Done order doesn't change with the sort."
    /// </summary>
    public static List<TodoGroup> Groups(
        IReadOnlyList<TodoTask> tasks,
        TodoView view,
        IReadOnlyList<TodoUserSection> sections,
        IReadOnlyList<string> bots,
        DateTimeOffset now,
        TimeZoneInfo zone,
        string sort = "smart")
    {
        var today = TodoDates.LocalDay(now, zone);
        var known = sections.Select(s => s.Id).ToHashSet();

        // Done order: newest first, stamps equal, id descending.
        static List<TodoTask> NewestDone(IEnumerable<TodoTask> items) =>
            items.OrderByDescending(Finished)
                 .ThenByDescending(t => t.Id, StringComparer.Ordinal).ToList();

        var output = new List<TodoGroup>();
        var open = tasks.Where(t => !t.IsDone).ToList();
        var done = tasks.Where(t => t.IsDone).ToList();

        // Fallback chain: a missing creation stamp sorts as the earliest, a missing update uses
        // creation, and a missing finish uses the update.
        static DateTimeOffset Created(TodoTask t) => TodoDates.Moment(t.CreatedAt) ?? DateTimeOffset.MinValue;
        static DateTimeOffset Touched(TodoTask t) => TodoDates.Moment(t.UpdatedAt) ?? Created(t);
        static DateTimeOffset Finished(TodoTask t) => TodoDates.Moment(t.DoneAt) ?? Touched(t);

        DateTime? DueDay(TodoTask t) => TodoDates.Due(t.Due, zone) is { } due ? TodoDates.LocalDay(due.Date, zone) : null;
        DateTime? PlannedDay(TodoTask t)
        {
            var key = t.Starts;
            // Only the first 10 characters of Starts are read as the day. A shorter or unparsable
            // value means no planned day.
            return key != null && key.Length >= 10 && TodoDates.Day(key[..10], zone) is { } d
                ? TodoDates.LocalDay(d, zone) : null;
        }
        bool Future(TodoTask t) => PlannedDay(t) is { } d && d > today;
        bool Released(TodoTask t) => PlannedDay(t) is { } d && d <= today;
        // Tasks with no due date sort after every dated task.
        DateTimeOffset WhenOrder(TodoTask t) => TodoDates.Due(t.Due, zone)?.Date ?? DateTimeOffset.MaxValue;
        List<TodoTask> ByWhen(IEnumerable<TodoTask> items) =>
            items.OrderBy(WhenOrder).ThenBy(Created)
                 .ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
        void Add(TodoGroupKind kind, List<TodoTask> items)
        {
            // Empty groups are never added, so callers never see a group with no rows.
            if (items.Count > 0)
            {
                output.Add(new TodoGroup(kind, items, 0));
            }
        }
        string? KnownSection(TodoTask t) => t.Section is { } s && known.Contains(s) ? s : null;

        if (view.Key == "today")
        {
            var yours = open.Where(InYourDay).ToList();
            // A task planned for a later day stays out of Overdue even when its due day has
            // passed. It surfaces again once its planned day arrives.
            var overdue = yours.Where(t => !Future(t) && DueDay(t) is { } d && d < today).ToList();
            // Due today, or released (planned day today or earlier) with no due day or a due day
            // still ahead. A released task already past due falls to Overdue instead.
            var dueToday = yours.Where(t => !Future(t)
                && (DueDay(t) == today || Released(t) && (DueDay(t) is not { } d || d > today))).ToList();
            var dated = overdue.Concat(dueToday).Select(t => t.Id).ToHashSet();
            Add(TodoGroupKind.Overdue, ByWhen(overdue));
            Add(TodoGroupKind.Today, ByWhen(dueToday));
            var waiting = yours.Where(t => WaitsOnYou(t) && !dated.Contains(t.Id))
                .OrderByDescending(Touched).ThenByDescending(t => t.Id, StringComparer.Ordinal).ToList();
            Add(TodoGroupKind.Waiting, waiting);
            // Overdue, Today and Waiting claim their tasks before any Next group, so no task
            // appears twice on Today.
            var shownToday = dated.Union(waiting.Select(t => t.Id)).ToHashSet();

            // Today next peek, within each user section: Next 1-3,
            // then "N more in <list>". Overdue/Today/Waiting win a task first,
            // so each task renders exactly once.
            foreach (var section in sections.Where(s => s.InToday))
            {
                // A Next peek skips bot-owned work, tasks planned for later, and tasks due after
                // today, which belong to Upcoming.
                var def = yours.Where(t =>
                        t.Section == section.Id && !BotsOwn(t)
                        && !shownToday.Contains(t.Id) && !Future(t)
                        && (DueDay(t) is not { } d || d <= today));
                // Next always orders by "smart", whatever `sort` the caller passed.
                var ordered = TodoSections.Ordered(def, "smart", zone);
                if (ordered.Count == 0) continue;
                output.Add(new TodoGroup(TodoGroupKind.Next(section.Id),
                    [.. ordered.Take(NextCount)], Math.Max(0, ordered.Count - NextCount)));
            }
            // Today's Done lists only your own tasks finished on the local calendar day in `zone`.
            Add(TodoGroupKind.Done, NewestDone(done.Where(t => !BotsOwn(t) && TodoDates.LocalDay(Finished(t), zone) == today)));
        }
        else if (view.Key == "upcoming")
        {
            DateTime? DayOf(TodoTask t)
            {
                // Planned-day first: a future planned day decides the Upcoming day even if the due
                // day is sooner. A released task belongs to Today, so it gets no day here.
                if (Future(t)) return PlannedDay(t);
                if (Released(t)) return null;
                return DueDay(t) is { } d && d > today ? d : null;
            }
            foreach (var day in open.Where(t => InYourDay(t) && DayOf(t) != null)
                .GroupBy(t => DayKey(DayOf(t)!.Value))
                .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                Add(TodoGroupKind.Day(day.Key), ByWhen(day));
            }
        }
        else if (view.Key == "inbox")
        {
            // A task whose Section id matches no known section is treated as unfiled and lands in
            // Inbox.
            var unfiled = open.Where(t => !BotsOwn(t) && KnownSection(t) == null).ToList();
            // Inbox: fresh tasks newest first, stale ones quietest first;
            // done goes newest first.
            Add(TodoGroupKind.Open, unfiled.Where(t => !TodoSections.IsStale(t, now))
                .OrderByDescending(Created).ThenByDescending(t => t.Id, StringComparer.Ordinal).ToList());
            Add(TodoGroupKind.Stale, unfiled.Where(t => TodoSections.IsStale(t, now))
                .OrderBy(Touched).ThenBy(t => t.Id, StringComparer.Ordinal).ToList());
            Add(TodoGroupKind.Done, NewestDone(done.Where(t => !BotsOwn(t) && KnownSection(t) == null)));
        }
        else if (view.ListId is { } listId)
        {
            Add(TodoGroupKind.Open, TodoSections.Ordered(open.Where(t => t.Section == listId), sort, zone));
            Add(TodoGroupKind.Done, NewestDone(done.Where(t => t.Section == listId)));
        }
        else if (view.Key == "bots")
        {
            // A task with no Helper is grouped under "default".
            var perBot = open.Where(BotsOwn).ToList().GroupBy(t => t.Helper ?? "default")
                .ToDictionary(g => g.Key, g => g.ToList());
            // Helpers named in `bots` come first, in the order given. Helpers not named there
            // follow in ordinal order.
            foreach (var key in bots.Where(perBot.ContainsKey)
                .Concat(perBot.Keys.Where(k => !bots.Contains(k)).Order(StringComparer.Ordinal)))
            {
                // Bots: working first, then oldest
                // due (no date last), then oldest added, id ascending.
                Add(TodoGroupKind.Bot(key), perBot[key]
                    .OrderBy(t => t.Status == "working" ? 0 : 1)
                    .ThenBy(WhenOrder)
                    .ThenBy(Created)
                    .ThenBy(t => t.Id, StringComparer.Ordinal).ToList());
            }
            Add(TodoGroupKind.Done, NewestDone(done.Where(BotsOwn)));
        }

        return output;
    }

    /// <summary>
    /// The "every task count": open tasks Due soonest first, the list
    /// sort ignored, done newest first, and an empty result a valid search
    /// state rather than the Empty slot.
    /// </summary>
    public static List<TodoGroup> SearchGroups(IReadOnlyList<TodoTask> matches, TimeZoneInfo zone)
    {
        var output = new List<TodoGroup>();
        DateTimeOffset Created(TodoTask t) => TodoDates.Moment(t.CreatedAt) ?? DateTimeOffset.MinValue;
        DateTimeOffset Finished(TodoTask t) => TodoDates.Moment(t.DoneAt) ?? TodoDates.Moment(t.UpdatedAt) ?? Created(t);

        var open = TodoSections.Ordered(matches.Where(t => !t.IsDone).ToList(), "due", zone);
        if (open.Count > 0)
        {
            output.Add(new TodoGroup(TodoGroupKind.Open, open, 0));
        }
        var done = matches.Where(t => t.IsDone).OrderByDescending(Finished)
            .ThenByDescending(t => t.Id, StringComparer.Ordinal).ToList();
        if (done.Count > 0)
        {
            output.Add(new TodoGroup(TodoGroupKind.Done, done, 0));
        }
        return output;
    }

    /// <summary>The disabled-section rule: len(Open stored).</summary>
    public static int OpenCount(IReadOnlyList<TodoTask> tasks, TodoView view, IReadOnlyList<TodoUserSection> sections, DateTimeOffset now, TimeZoneInfo zone) =>
        Groups(tasks, view, sections, Array.Empty<string>(), now, zone).Where(g => !g.Kind.IsNext && g.Kind != TodoGroupKind.Done).Sum(g => g.Tasks.Count);

    public static string DoneLine(int count) => $"Done today · {count}";
    public static string MoreLine(int more, string list) => $"{more} more in {list}";

    static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// A calendar date beyond the named days, spoken forward: a day two to
    /// six days out says its weekday ("Tue"); anything else keeps the day
    /// words.
    /// </summary>
    public static string Soon(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo zone)
    {
        var named = TodoWords.Day(date, now, zone);
        if (named is "Today" or "Tomorrow" or "Yesterday")
        {
            return named;
        }
        var days = (TodoDates.LocalDay(date, zone) - TodoDates.LocalDay(now, zone)).Days;
        // Two to six days ahead gives the en-US weekday abbreviation. The date is converted into
        // `zone` first, so the weekday is the local one.
        return days is >= 2 and <= 6
            ? TimeZoneInfo.ConvertTime(date, zone).ToString("ddd", En)
            : named;
    }

    /// <summary>
    /// The header under a To Do heading when the day has a relative name
    /// ("Tomorrow"). Two readings exist once tasks can be future-dated.
    /// </summary>
    public static (string Title, string? Subtitle) DayHeading(string key, DateTimeOffset now, TimeZoneInfo zone)
    {
        var start = TodoDates.Day(key, zone);
        if (start is null)
        {
            return (key, null);
        }
        var local = TimeZoneInfo.ConvertTime(start.Value, zone);
        var sameYear = local.Year == TimeZoneInfo.ConvertTime(now, zone).Year;
        var date = local.ToString(sameYear ? "ddd, MMM d" : "ddd, MMM d, yyyy", En);
        // Only Tomorrow becomes the title with the date as subtitle. Every other day shows the
        // date as title, with the year only when it differs from now's year.
        return TodoWords.Day(start.Value, now, zone) == "Tomorrow" ? ("Tomorrow", date) : (date, null);
    }

    /// <summary>All per-row words for `task` above `kind`.</summary>
    public static TodoRowWords Row(TodoTask task, TodoGroupKind kind, DateTimeOffset now, TimeZoneInfo zone,
        Func<string, string> botName)
    {
        // Done rows always report priority 0, whatever was stored.
        var result = new TodoRowWords { Priority = task.IsDone ? 0 : task.Priority };
        result = result with
        {
            Tags = !task.IsDone && kind == TodoGroupKind.Open ? task.Tags.Take(2).ToList() : Array.Empty<string>(),
            Steps = task.Steps.Count > 0 ? $"{task.Steps.Count(s => s.Done)}/{task.Steps.Count}" : null,
            Repeats = task.RepeatRule != null,
        };
        var bot = botName(task.Helper);
        // The note is trimmed, so a whitespace-only note counts as empty and the fallback wording
        // applies.
        var note = task.StatusNote.Trim();
        if (task.IsDone)
        {
            // Done rows return here with just the finish day, so they never get due words, dots or
            // status notes.
            return result with { When = TodoDates.Moment(task.DoneAt) is { } done ? TodoWords.Day(done, now, zone) : null };
        }
        if (TodoDates.Due(task.Due, zone) is { } due)
        {
            var time = due.HasTime ? TodoWords.Clock(due.Date, zone) : null;
            var today = TodoDates.LocalDay(now, zone);
            var day = TodoDates.LocalDay(due.Date, zone);
            // Under Today, a row due later (a released task) names its due day rather than a time.
            if (kind == TodoGroupKind.Today && day > today)
            {
                result = result with { When = Soon(due.Date, now, zone) };
            }
            else if (kind.IsDay && kind.Arg != DayKey(day))
            {
                // A day view is truthful, so a row shown under a day
                // other than its own says its own day.
                result = result with { When = "Due " + Soon(due.Date, now, zone) };
            }
            else if (kind == TodoGroupKind.Today || kind.IsDay)
            {
                // Under its own heading the day is implied, so only the clock time shows. It is
                // null for an all-day due.
                result = result with { When = time };
            }
            else if (kind == TodoGroupKind.Overdue)
            {
                result = result with { When = TodoWords.Day(due.Date, now, zone), Late = true };
            }
            else
            {
                // Late covers today as well as earlier days. A due-today row shows its time, or
                // "Today" when it has none.
                result = result with { When = day == today ? (time ?? "Today") : Soon(due.Date, now, zone), Late = day <= today };
            }
        }
        if (task.Helper != null)
        {
            string? dot = task.Status switch
            {
                "working" => "working",
                "ready" => "ready",
                "needs_you" => "question",
                _ => null,
            };
            result = result with { Dot = dot };
        }
        switch (task.Status)
        {
            case "ready":
                result = result with { Note = note.Length == 0 ? $"{bot} finished its part" : $"{bot}: {note}", Tone = TodoTone.Ready };
                break;
            case "needs_you":
                result = result with
                {
                    Note = note.Length == 0 ? $"{bot} needs you"
                        : note.EndsWith('?') ? $"{bot} asks: {note}" : $"{bot} needs you: {note}",
                    Tone = TodoTone.NeedsYou,
                };
                break;
            default:
                // Stale rows skip the done-offer note and show who added the task instead.
                if (task.Offer is { Kept: false } offer && kind != TodoGroupKind.Stale)
                {
                    var reason = offer.Text.Trim();
                    result = result with
                    {
                        Note = reason.Length == 0 ? $"{botName(offer.By)} thinks this is done"
                            : $"{botName(offer.By)}: looks done · {reason}",
                        Tone = TodoTone.Ready,
                    };
                }
                else if (kind == TodoGroupKind.Stale)
                {
                    var when = TodoDates.Moment(task.CreatedAt) is { } created ? TodoWords.Day(created, now, zone) : null;
                    // OfType drops the null day when the creation stamp is missing, so no dangling
                    // " · " appears.
                    result = result with { Note = string.Join(" · ", new[] { $"Added by {botName(task.CreatedBy)}", when }.OfType<string>()) };
                }
                else if (kind.IsBot && task.Status == "working" && note.Length > 0)
                {
                    result = result with { Note = note };
                }
                break;
        }
        return result;
    }

    /// <summary>
    /// The visible section header for `kind`, or
    /// null when the page omits one.
    /// </summary>
    public static (string Title, string? Subtitle)? Heading(TodoGroupKind kind, DateTimeOffset now, TimeZoneInfo zone, IReadOnlyList<TodoUserSection> sections, Func<string, string> botName)
    {
        if (kind.IsNext)
        {
            // A Next group whose section is no longer listed is headed "Next in List".
            return ($"Next in {sections.FirstOrDefault(s => s.Id == kind.Arg)?.Name ?? "List"}", null);
        }
        if (kind.IsDay)
        {
            return DayHeading(kind.Arg, now, zone);
        }
        if (kind.IsBot)
        {
            return (botName(kind.Arg), null);
        }
        return kind.Key switch
        {
            "overdue" => ("Overdue", null),
            "today" => ("Today", null),
            "waiting" => ("Waiting on You", null),
            "stale" => ("Still Need These?", null),
            "done" => ("Done", null),
            _ => null,
        };
    }

    /// <summary>
    /// The heading the To Do page actually draws for `kind` (Open/Done on one
    /// page). Today's two conditional relabelings — "Open" on Today
    /// with no search, "Done Today" on Today with none — live here rather than
    /// in Heading, which every other view shares.
    /// </summary>
    public static (string Title, string? Subtitle)? PageHeading(TodoGroupKind kind, TodoView view, bool searching, DateTimeOffset now, TimeZoneInfo zone, IReadOnlyList<TodoUserSection> sections, Func<string, string> botName)
    {
        if (kind == TodoGroupKind.Open)
        {
            // The Open heading is hidden except during a search, when it reads "To Do".
            return searching ? ("To Do", null) : null;
        }
        if (kind == TodoGroupKind.Done && view == TodoView.Today && !searching)
        {
            return ("Done Today", null);
        }
        return Heading(kind, now, zone, sections, botName);
    }

    /// <summary>
    /// Whether `kind`'s rows are drawn at all. Done's rows wait behind the
    /// fold unless it's open or a search is running (search
    /// forces it open); every other group always shows its rows.
    /// </summary>
    public static bool ShowsRows(TodoGroupKind kind, bool doneOpen, bool searching) =>
        kind != TodoGroupKind.Done || doneOpen || searching;

    /// <summary>Done's fold-row label, or null while a search runs.</summary>
    public static string? DoneFold(TodoGroupKind kind, bool doneOpen, bool searching) =>
        kind == TodoGroupKind.Done && !searching ? (doneOpen ? "Hide" : "Show") : null;

    /// <summary>Only the Overdue heading carries the urgent color.</summary>
    public static bool HeadingIsRed(TodoGroupKind kind) => kind == TodoGroupKind.Overdue;

    public static string SectionAutomationId(string title) => "tasks.section." + title;
    public static string PriorityWord(int priority) => priority switch
    {
        1 => "High", 2 => "Medium",
        3 => "Low", _ => "None",
    };

    public static string Who(TodoTask task, Func<string, string> botName) => task.WhoKind switch
    {
        TodoWho.Me => "You", TodoWho.Together => "You & " + botName(task.Helper), _ => botName(task.Helper),
    };

    public static (string Label, TodoTone Tone)? BotState(TodoTask task) => task.Helper == null || task.IsDone ? null : task.Status switch
    {
        "working" => ("Working", TodoTone.Working),
        "needs_you" => ("Has a question", TodoTone.NeedsYou),
        "ready" => ("Finished its part", TodoTone.Ready),
        _ => null,
    };

    /// <summary>
    /// The List picker's current value. A task in no list reads *No
    /// List*. No lists shows *Task*. A task in a list that fell
    /// away reads as unfiled rather than blank.
    /// </summary>
    public static string ListTitle(TodoTask task, IReadOnlyList<TodoUserSection> sections)
    {
        if (sections.Count == 0)
        {
            return "Task";
        }
        // A Section id that matches no listed section reads "No List", the same as no section.
        return task.Section != null && sections.FirstOrDefault(s => s.Id == task.Section) is { } list ? list.Name : "No List";
    }

    /// <summary>The empty-state words.</summary>
    public static string EmptyText(TodoView view, string? listName) => view.Key switch
    {
        "today" => "Nothing due today.",
        "upcoming" => "Nothing coming up. A task with a date shows here.",
        "inbox" => "Nothing left to file. A task in no list lands here.",
        "bots" => "No bot has a task of its own right now.",
        _ => "No tasks in " + (listName ?? "this list") + " yet.",
    };

    public static List<string> TagsFrom(string text)
    {
        var output = new List<string>();
        var seen = new HashSet<string>();
        // Tags are split on commas and newlines only, so spaces inside a tag are kept.
        foreach (var raw in text.Split(new[] { ',', '\n' }))
        {
            // Trim, strip leading '#', then trim again, so " # work" becomes "work".
            var piece = raw.Trim().TrimStart('#').Trim();
            // Truncation to 30 characters happens before the duplicate check, so two long tags
            // sharing their first 30 characters count as one.
            if (piece.Length > 30) { piece = piece[..30]; }
            // Duplicates are matched case-insensitively, and the first spelling seen is kept.
            if (piece.Length > 0 && seen.Add(piece.ToLowerInvariant())) { output.Add(piece); }
        }
        // The cap of 10 applies after duplicates and empty pieces are dropped.
        return output.Take(10).ToList();
    }

    /// <summary>The groups with the tasks of someday goals kept off Today, so a goal parked for
    /// later doesn't crowd the day.</summary>
    public static List<TodoGroup> Groups(IReadOnlyList<TodoTask> tasks, TodoView view, IReadOnlyList<TodoUserSection> sections,
        IReadOnlyList<string> bots, DateTimeOffset now, TimeZoneInfo zone, string sort, IReadOnlySet<string>? somedayGoals)
        => Groups(view.Key == "today" && somedayGoals is { Count: > 0 } parked
            ? [.. tasks.Where(t => t.Goal is not { } goal || !parked.Contains(goal))] : tasks,
            view, sections, bots, now, zone, sort);

    /// <summary>One day of the week strip: today's groups for today, otherwise that day's
    /// Upcoming group.</summary>
    public static List<TodoGroup> DayGroups(IReadOnlyList<TodoTask> tasks, string dayKey, IReadOnlyList<TodoUserSection> sections,
        IReadOnlyList<string> bots, DateTimeOffset now, TimeZoneInfo zone, string sort, IReadOnlySet<string>? somedayGoals)
        => dayKey == DayKey(TodoDates.LocalDay(now, zone))
            ? Groups(tasks, TodoView.Today, sections, bots, now, zone, sort, somedayGoals)
                .Where(g => g.Kind != TodoGroupKind.Done && !g.Kind.IsNext).ToList()
            : Groups(tasks, TodoView.Upcoming, sections, bots, now, zone, sort, somedayGoals)
                .Where(g => g.Kind.Arg == dayKey).ToList();

    /// <summary>The empty words of a picked day: "Nothing planned for Tomorrow."</summary>
    public static string DayEmptyText(string dayKey, DateTimeOffset now, TimeZoneInfo zone)
        => TodoDates.Day(dayKey, zone) is { } day
            ? "Nothing planned for " + TodoWords.Day(day, now, zone) switch
            {
                "Today" => "today",
                "Tomorrow" => "tomorrow",
                _ => DayHeading(dayKey, now, zone).Title,
            } + "."
            : "Nothing planned for this day.";

    /// <summary>The week strip's title: "Jun 2 – 8", across a month "Jun 30 – Jul 6", and with the
    /// year when it isn't this year's.</summary>
    public static string WeekRangeTitle(IReadOnlyList<DateTimeOffset> days, TimeZoneInfo zone)
    {
        if (days.Count == 0) return "";
        var first = TimeZoneInfo.ConvertTime(days[0], zone);
        var last = TimeZoneInfo.ConvertTime(days[^1], zone);
        var thisYear = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, zone).Year;
        var end = first.Month == last.Month ? last.ToString("%d", En) : last.ToString("MMM d", En);
        var year = last.Year != thisYear ? ", " + last.Year : "";
        return first.ToString("MMM d", En) + " – " + end + year;
    }

    /// <summary>The logbook: done tasks matching the query, grouped by the day they were done,
    /// newest first ("Today", "Yesterday", then the date).</summary>
    public static List<TodoLogbookGroup> Logbook(IReadOnlyList<TodoTask> tasks, string? query, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateTimeOffset Finished(TodoTask t) => TodoDates.Moment(t.DoneAt) ?? TodoDates.Moment(t.UpdatedAt)
            ?? TodoDates.Moment(t.CreatedAt) ?? DateTimeOffset.MinValue;
        return TodoSections.Filtered(tasks.Where(t => t.IsDone), query ?? "")
            .OrderByDescending(Finished).ThenByDescending(t => t.Id, StringComparer.Ordinal)
            .GroupBy(t => DayKey(TodoDates.LocalDay(Finished(t), zone)))
            .Select(g => new TodoLogbookGroup(g.Key,
                Finished(g.First()) == DateTimeOffset.MinValue ? "Earlier" : TodoWords.Day(Finished(g.First()), now, zone), [.. g]))
            .ToList();
    }

    /// <summary>The title a bot suggests, while it still answers the title it was suggested for
    /// and differs from it; null otherwise.</summary>
    public static string? CurrentSuggestedTitle(TodoTask task)
        => task.SuggestedTitle?.Trim() is { Length: > 0 } suggested && suggested != task.Title.Trim()
           && (task.SuggestedForTitle is null || task.SuggestedForTitle == task.Title)
            ? suggested : null;

    /// <summary>"Starts Tomorrow": the planned day, when the task has one.</summary>
    public static string? StartWords(TodoTask task, DateTimeOffset now, TimeZoneInfo zone)
        => task.Starts is { Length: >= 10 } starts && TodoDates.Day(starts[..10], zone) is { } day
            ? "Starts " + TodoWords.Day(day, now, zone) : null;

    /// <summary>The links the helper left for you to act on while it waits on you.</summary>
    public static IReadOnlyList<TodoMade> AskActionLinks(TodoTask task)
        => WaitsOnYou(task) ? [.. task.Made.Where(m => m.IsLink && m.LinkUrl is not null && !m.IsYours)] : [];

    /// <summary>Every tag on the board, each once, in order.</summary>
    public static List<string> AllTags(IEnumerable<TodoTask> tasks)
        => [.. tasks.SelectMany(t => t.Tags).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>The row's priority mark: "!" to "!!!"; null without a priority.</summary>
    public static string? PriorityMark(int priority) => priority switch
    {
        <= 0 => null,
        1 => "!",
        2 => "!!",
        _ => "!!!",
    };
}
