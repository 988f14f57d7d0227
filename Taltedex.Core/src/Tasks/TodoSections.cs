namespace Taltedex.Core.Tasks;

/// <summary>
/// Picks the tasks and the order every one of the Todo list's views shows them in,
/// and carries the copy that says what each view is for.
/// </summary>
public static class TodoSections
{
    /// <summary>How long a bot-made task can sit untouched and unscheduled before its own first view says so.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(14);

    public const string StaleTitle = "Still Need These?";

    /// <summary>True when this task is one a bot put there, nobody moved it since, and it has no date.</summary>
    public static bool IsStale(TodoTask task, DateTimeOffset now)
    {
        // Only open, undated tasks with a named creator other than "you" can go stale; a blank
        // creator never does.
        if (task.Status != "open" || task.Due is not null || string.IsNullOrEmpty(task.CreatedBy) || task.CreatedBy == "you")
            return false;
        // The last update wins over creation; a task with neither time readable is never flagged.
        if ((TodoDates.Moment(task.UpdatedAt) ?? TodoDates.Moment(task.CreatedAt)) is not { } since) return false;
        // Inclusive, so exactly fourteen days untouched already counts.
        return now - since >= StaleAfter;
    }

    /// <summary>
    /// One order for every view's tasks: by due date, newest added first, or by
    /// priority when the sort asks for it, otherwise the user's order value, with
    /// the id last so the list never shifts between runs.
    /// </summary>
    public static List<TodoTask> Ordered(IEnumerable<TodoTask> items, string sort, TimeZoneInfo zone) => sort switch
    {
        "due" => items.OrderBy(t => TodoDates.Due(t.Due, zone) is { } d ? d.Date : DateTimeOffset.MaxValue)
            .ThenBy(t => t.Order, Comparer<double>.Default).ThenBy(t => t.Id, StringComparer.Ordinal).ToList(),
        "added" => items.OrderByDescending(Created).ThenByDescending(t => t.Id, StringComparer.Ordinal).ToList(),
        "priority" => items.OrderBy(Rank).ThenBy(t => t.Order, Comparer<double>.Default).ThenBy(t => t.Id, StringComparer.Ordinal).ToList(),
        _ => items.OrderBy(t => t.Order, Comparer<double>.Default).ThenBy(t => t.Id, StringComparer.Ordinal).ToList(),
    };

    /// <summary>
    /// An unreadable creation time becomes the earliest possible, so under "added" such tasks sink
    /// to the bottom.
    /// </summary>
    private static DateTimeOffset Created(TodoTask t) => TodoDates.Moment(t.CreatedAt) ?? DateTimeOffset.MinValue;

    /// <summary>
    /// No priority sorts after low, so a task somebody never ranked isn't treated
    /// as the most urgent one.
    /// </summary>
    private static int Rank(TodoTask t) => t.Priority is 0 ? 4 : t.Priority;

    /// <summary>
    /// The midpoint between the two tasks already there, so a neighbor never ties
    /// the task being placed. With nothing below it sits a full step past the task
    /// above, with nothing above a full step before the task below, and with no
    /// neighbor at all it takes the current time in seconds.
    /// </summary>
    public static double Position(TodoTask? above, TodoTask? below, DateTimeOffset now) => (above?.Order, below?.Order) switch
    {
        ({ } a, { } b) => (a + b) / 2,
        ({ } a, null) => a + 1,
        (null, { } b) => b - 1,
        _ => now.ToUnixTimeMilliseconds() / 1000.0,
    };

    /// <summary>
    /// Keeps the tasks the search box's words show up somewhere in, in any case. A
    /// search that starts with "#" looks at tags only, so an ordinary search can never
    /// match a tag by accident.
    /// </summary>
    /// <param name="goals">
    /// The list's goals, so a word that is only a goal's name still finds the task
    /// it is filed under. Leave it out and a true goal match does not count, which
    /// is what a caller gets when the list itself is all it has.
    /// </param>
    /// <summary>The search, then the filter chips: one priority, one tag (any case), and whose
    /// tasks ("me", "bot", "together"; "all" for everyone's).</summary>
    public static List<TodoTask> Filtered(IEnumerable<TodoTask> tasks, string query, IEnumerable<Goal>? goals,
        int? priority, string? tag, string who)
        => Filtered(tasks, query, goals).Where(t =>
                (priority is not { } p || t.Priority == p)
                && (string.IsNullOrEmpty(tag) || t.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                && (who == "all" || t.Who == who))
            .ToList();

    public static List<TodoTask> Filtered(IEnumerable<TodoTask> tasks, string query, IEnumerable<Goal>? goals = null)
    {
        // Trimmed and lowercased once here, with each field lowercased below, so matching ignores
        // case; a blank query keeps every task.
        var words = query.Trim().ToLowerInvariant();
        if (words.Length == 0) return tasks.ToList();
        // Tags match by prefix on what follows the "#", so "#wo" finds "work"; a lone "#" keeps
        // every task with any tag.
        if (words.StartsWith('#'))
            return tasks.Where(t => t.Tags.Any(tag => tag.ToLowerInvariant().StartsWith(words[1..], StringComparison.Ordinal))).ToList();
        // Listed once so the goals sequence isn't re-read for every task; null counts as no goals.
        var known = goals?.ToList() ?? [];
        // The whole query must sit in one field as one run: "milk buy" won't find "buy milk".
        return tasks.Where(t => new[] { t.Title, t.Notes, t.StatusNote }
                .Concat(t.Steps.Select(s => s.Title))
                .Concat(t.Tags)
                .Concat(GoalViews.SearchWords(t, known))
                .Any(f => f.ToLowerInvariant().Contains(words))).ToList();
    }
}
