namespace Taltedex.Core.Tasks;

/// <summary>
/// The task list's selection mode: which rows are picked, and the rules the bulk actions follow —
/// what Escape does, which picks still count, which list to tick in Move, which tasks Mark Done
/// touches and how the delete question reads.
/// </summary>
public sealed class TodoSelection
{
    /// <summary>What Escape did: ended selection mode, or left the open task to close.</summary>
    public enum EscapeAction { EndSelection, Close }

    private readonly List<string> _picked = [];

    public bool Active { get; private set; }

    public void Start() { Active = true; _picked.Clear(); }

    /// <summary>Selection mode with one row already picked.</summary>
    public void StartWith(string id) { Start(); _picked.Add(id); }

    public void End() { Active = false; _picked.Clear(); }

    public bool IsPicked(string id) => _picked.Contains(id);

    public void Toggle(string id)
    {
        if (!_picked.Remove(id)) _picked.Add(id);
    }

    /// <summary>The picks in the order they were made, without those that no longer exist.</summary>
    public List<string> SelectedIds(Func<string, bool> exists) => _picked.Where(exists).ToList();

    /// <summary>The bulk actions act on at least one pick, and never on a read-only gateway.</summary>
    public bool CanAct(int count, bool readOnly) => Active && count > 0 && !readOnly;

    /// <summary>Escape ends selection mode first; only outside it does it close the open task.</summary>
    public EscapeAction OnEscape()
    {
        if (!Active) return EscapeAction.Close;
        End();
        return EscapeAction.EndSelection;
    }

    /// <summary>The list Move ticks: the one every picked task is in ("" for no list), else none.</summary>
    public static string? MoveTick(IReadOnlyList<string> ids, Func<string, TodoTask?> find)
    {
        var places = ids.Select(find).OfType<TodoTask>().Select(t => t.Section ?? "").Distinct().ToList();
        return places.Count == 1 ? places[0] : null;
    }

    /// <summary>The picks Mark Done writes: those not done yet.</summary>
    public static IEnumerable<string> ToMarkDone(IReadOnlyList<string> ids, Func<string, TodoTask?> find)
        => ids.Where(id => find(id) is { IsDone: false });

    public static string DeleteTitle(int count) => count == 1 ? "Delete Task?" : $"Delete {count} Tasks?";
}

/// <summary>Where a dragged row would land: the row it hovers and whether below it.</summary>
public sealed class TodoDropPlace
{
    public string? TargetId { get; private set; }
    public bool Under { get; private set; }

    public void Set(string targetId, bool under) { TargetId = targetId; Under = under; }

    public void Clear() { TargetId = null; Under = false; }
}

/// <summary>When rows can be dragged to arrange them.</summary>
public static class TodoArrange
{
    /// <summary>An open task of your own, in a list or the inbox, while nothing searches or picks
    /// and the gateway takes changes; the smart views order themselves.</summary>
    public static bool CanLift(TodoTask task, TodoView view, bool searching, bool selecting, bool readOnly)
        => !task.IsDone && !searching && !selecting && !readOnly
           && (view.ListId is not null || view.Key == "inbox");
}

/// <summary>The sort orders a list offers.</summary>
public static class TodoSortBy
{
    public sealed record Option(string Key, string Title, string Glyph);

    /// <summary>The user's lists sort; the smart views keep their own order.</summary>
    public static bool Shows(TodoView view) => view.ListId is not null;

    public static string? Subtitle(string sort) => sort switch
    {
        "due" => "Soonest due first",
        "added" => "Newest first",
        "priority" => "Highest priority first",
        _ => null,
    };

    /// <summary>Default, Due Date, Date Added, and Priority where the gateway keeps fields.</summary>
    public static IReadOnlyList<Option> Options(bool fieldsSupported, string current)
    {
        var options = new List<Option> { new("smart", "Manual", "\uE8CB"), new("due", "Due Date", "\uE787"), new("added", "Date Added", "\uE710") };
        if (fieldsSupported || current == "priority") options.Add(new("priority", "Priority", "\uE7C1"));
        return options;
    }
}

/// <summary>
/// The Today check-in: what is overdue or waiting for a yes, and what got done, in one line; and
/// when marking a task done offers an undo.
/// </summary>
public static class TodayCheckIn
{
    public sealed record Summary(int Overdue, int LooksDone, int Offers, int DoneToday)
    {
        public bool HasActionItems => Overdue + LooksDone + Offers > 0;

        public string Headline
        {
            get
            {
                var parts = new List<string>();
                if (Overdue > 0) parts.Add($"{Overdue} overdue");
                if (LooksDone > 0) parts.Add($"{LooksDone} {(LooksDone == 1 ? "looks" : "look")} done");
                if (Offers > 0) parts.Add($"{Offers} {(Offers == 1 ? "suggestion" : "suggestions")}");
                if (DoneToday > 0) parts.Add($"{DoneToday} done today");
                return string.Join(" · ", parts);
            }
        }
    }

    public static Summary Compute(IReadOnlyList<TodoTask> tasks, IReadOnlyList<TodoOffer> offers, DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = TodoDates.LocalDay(now, zone);
        var open = tasks.Where(t => !t.IsDone).ToList();
        var overdue = open.Count(t => TodoDates.Due(t.Due, zone) is { } d && TodoDates.LocalDay(d.Date, zone) < today);
        var looksDone = open.Count(t => t.Offer is { Kept: false });
        var done = tasks.Count(t => t.IsDone && TodoDates.Moment(t.DoneAt) is { } at && TodoDates.LocalDay(at, zone) == today);
        return new Summary(overdue, looksDone, TodoOfferRules.Waiting(offers).Count, done);
    }

    /// <summary>Only marking done offers an undo, and not for a task its bot said looks done.</summary>
    public static bool ShouldOfferUndo(TodoTask task, bool nowDone) => nowDone && task.Offer is not { Kept: false };

    public static string UndoBannerText(TodoTask task)
        => "Completed “" + (task.Title.Length == 0 ? "Untitled Task" : task.Title) + "”";
}
