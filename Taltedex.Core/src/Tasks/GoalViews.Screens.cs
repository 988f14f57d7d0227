/*
 * Works out, from plain goal and task records, what the goal screens show: the tasks under a goal
 * and its milestones, the next task to do, a progress fraction, a pace verdict against the due
 * date, and the full, short and spoken summary lines. TasksOf is the base the other task queries
 * build on. Fraction and Span feed EvenPace and Pace, and Line, ShortLine and Spoken turn those
 * results into text. On the page side, goals are grouped by state, and Found filters before
 * grouping so search results keep the page's order. Every member is static and keeps no state;
 * dates are read as local days in the zone passed in, against a now the caller supplies.
 */
namespace Taltedex.Core.Tasks;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// The goal screens read off the plain-data model.
/// </summary>
public static class GoalViews
{
    /// <summary>The detail's empty state. Two lines: what a goal is, then what holds tasks under it.</summary>
    public const string EmptyText = "A goal is something you want to finish: a number to reach, a date, or a few milestones.\nPut tasks under it, and the ring shows how far you’ve come.";

    /// <summary>The goal-mark's id inside a detail row: a touch on it opens the card.</summary>
    public const string MarkId = "tasks.goal-mark";

    // --- which tasks belong here -------------------------------------------------------------

    /// <summary>Every task under a goal, by position then id: the order to work down.</summary>
    public static List<TodoTask> TasksOf(Goal goal, IEnumerable<TodoTask> tasks)
        => tasks.Where(t => t.Goal == goal.Id).OrderBy(t => t.Order).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();

    /// <summary>The tasks under <paramref name="milestone"/>.</summary>
    public static List<TodoTask> TasksOf(Goal goal, string? milestone, IEnumerable<TodoTask> all)
        => TasksOf(goal, all).Where(t => t.Milestone == milestone).ToList();

    /// <summary>
    /// The tasks a goal holds with no milestone — either because they have none, or because they point
    /// at one the goal doesn't have.
    /// </summary>
    public static List<TodoTask> LooseTasks(Goal goal, IEnumerable<TodoTask> all)
    {
        // Milestone ids go into a set so that a task pointing at an id this goal doesn't have
        // counts as loose, rather than falling out of both the milestone lists and this one.
        var known = goal.Milestones.Select(m => m.Id).ToHashSet();
        // The position-then-id order comes from TasksOf, so loose tasks are worked down in the
        // same order.
        return TasksOf(goal, all).Where(t => t.Milestone is null || !known.Contains(t.Milestone)).ToList();
    }

    // --- where the plan stands ---------------------------------------------------------------

    /// <summary>The first milestone that isn't done, in milestone order: the card marks it as the current one.</summary>
    public static GoalMilestone? Current(Goal goal) => goal.Milestones.FirstOrDefault(m => !m.Done);

    /// <summary>
    /// The next task to act on: the first unfinished one under the current milestone, else the first
    /// unfinished loose one. Null when there's nothing left to do, which is fine.
    /// </summary>
    public static TodoTask? NextTask(Goal goal, IReadOnlyList<TodoTask> all)
    {
        // The current milestone is tried first, so one of its tasks wins over a loose task even
        // when the loose task sits earlier by position.
        var milestone = Current(goal);
        if (milestone != null)
        {
            // When the current milestone has no tasks, or all of them are done, the search drops
            // to loose tasks and never looks at later milestones.
            var inIt = TasksOf(goal, milestone.Id, all).FirstOrDefault(t => !t.IsDone);
            if (inIt != null)
            {
                return inIt;
            }
        }

        // Null once every loose task is done, even if later unfinished milestones still hold open
        // tasks.
        return LooseTasks(goal, all).FirstOrDefault(t => !t.IsDone);
    }

    /// <summary>
    /// How far along a goal is, 0 to 1, or null when there's nothing to measure it by. A measure wins
    /// over milestones, and milestones over tasks: each is the one the goal groups by.
    /// </summary>
    public static double? Fraction(Goal goal, IReadOnlyList<TodoTask> all)
    {
        // A measure decides alone, even when the goal also has milestones or tasks.
        if (goal.Measure is { } measure)
        {
            return Fraction(measure);
        }

        if (goal.Milestones.Count > 0)
        {
            // Milestones count equally, whatever they hold: 2 of 5 done gives 0.4.
            return goal.Milestones.Count(m => m.Done) / (double)goal.Milestones.Count;
        }

        var tasks = TasksOf(goal, all);
        // With no tasks the result is null, not 0, so callers can say "No plan yet" instead of
        // showing 0%.
        return tasks.Count == 0 ? null : tasks.Count(t => t.IsDone) / (double)tasks.Count;
    }

    /// <summary>How far <paramref name="measure"/> has come, 0 to 1, in whichever direction it runs.</summary>
    public static double Fraction(GoalMeasure measure)
    {
        // The span is signed, so a countdown works too: Start 100, Target 80 gives span -20, and
        // Now 90 gives (90 - 100) / -20 = 0.5.
        var span = measure.Target - measure.Start;
        if (span == 0)
        {
            // When start and target are equal, only an exact hit counts as done; otherwise the
            // division would be by zero.
            return measure.Now == measure.Target ? 1 : 0;
        }

        // Clamping keeps overshoot past the target at 1 and slipping back past the start at 0.
        return Math.Min(1, Math.Max(0, (measure.Now - measure.Start) / span));
    }

    /// <summary>The percentage a ring's centre reads, rounded down so 99.7% isn't 100%.</summary>
    public static string Percent(double fraction) => $"{(int)Math.Floor(Math.Round(fraction * 100, 6))}%";

    // --- conversational phrases ----------------------------------------------------------------

    /// <summary>
    /// The share of a goal's span that would elapse by <paramref name="now"/> if it were paced evenly,
    /// 0 to 1, and null without a due date. A span with no length is paced all-or-nothing: not started
    /// up to its day, complete after.
    /// </summary>
    public static double? EvenPace(Goal goal, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Without a due date there is nothing to pace against.
        if (Span(goal, zone) is not { } span)
        {
            return null;
        }

        var today = TodoDates.LocalDay(now, zone);
        // Days is 0 when the goal starts on its due day, including when it has no creation time,
        // and negative when it was created after the due day.
        if (span.Days <= 0)
        {
            return today >= span.Due ? 1 : 0;
        }

        // Example: start Jun 1, due Jun 11 (10 days), today Jun 4 gives 3 / 10 = 0.3; a day before
        // the start clamps to 0.
        var elapsed = (today - span.Start).Days;
        return Math.Min(1, Math.Max(0, elapsed / (double)span.Days));
    }

    /// <summary>How the goal reads against where it should be by now. Null for a goal that isn't active, or not measurable enough to say.</summary>
    public static GoalPace? Pace(Goal goal, IReadOnlyList<TodoTask> all, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Only active goals with a due date get a pace.
        if (goal.State != GoalState.Active || Span(goal, zone) is not { } span)
        {
            return null;
        }

        var today = TodoDates.LocalDay(now, zone);
        // Being past due is checked before progress, so even a finished goal that is still active
        // reads as late; due Jun 11 and today Jun 14 gives 3 days.
        if (today > span.Due)
        {
            return new GoalPace.Late((today - span.Due).Days);
        }

        // Null when the goal has no measure, no milestones and no tasks to judge it by.
        if (Fraction(goal, all) is not { } actual || EvenPace(goal, now, zone) is not { } even)
        {
            return null;
        }

        // A positive gap means progress trails the even pace; a negative one means it is ahead.
        var gap = even - actual;
        // Within five percentage points either way reads as on pace.
        if (Math.Abs(gap) <= 0.05)
        {
            return new GoalPace.OnPace();
        }

        // Behind turns the gap into days: a gap of 0.25 over a 10-day span is 2.5, rounded away
        // from zero to 3, and never less than 1; the inner Max keeps a zero-length span from
        // giving 0 days.
        return gap < 0
            ? new GoalPace.Ahead()
            : new GoalPace.Behind(Math.Max(1, (int)Math.Round(gap * Math.Max(1, span.Days), MidpointRounding.AwayFromZero)));
    }

    /// <summary>A count or measure the way people reach for it: 3,200, 38.5, $100,000. Only a dollar sign is written; other units are left off.</summary>
    public static string Number(double value, string unit = "")
    {
        // The format adds thousands grouping and up to two decimals and drops trailing zeros: 3200
        // gives "3,200" and 38.50 gives "38.5".
        var text = value.ToString("#,##0.##", GoalNumbers.En);
        return unit == "$" ? "$" + text : text;
    }

    /// <summary>A measure reaching for a count: "3,200 of 10,000 km", or "$84,000, down to $80,000" once it counts down.</summary>
    public static string MeasureWords(GoalMeasure measure, bool unit = false)
    {
        // The unit is appended only on request, and never for "$", because Number has already put
        // the dollar sign in front.
        var suffix = unit && measure.Unit.Length > 0 && measure.Unit != "$" ? " " + measure.Unit : "";
        var now = Number(measure.Now, measure.Unit);
        var target = Number(measure.Target, measure.Unit);
        // A countdown reads "now, down to target"; any other measure reads "now of target".
        return measure.CountsDown ? $"{now}, down to {target}{suffix}" : $"{now} of {target}{suffix}";
    }

    /// <summary>"1 of 5 milestones": how the goal lines read when spelled in words.</summary>
    private static string Plural(int count, string one) => count == 1 ? one : one + 's';

    /// <summary>The coverage to date the way a person reads it out: 84,000 of 100,000, or 3 of 5 milestones, then the due date.</summary>
    public static string Line(Goal goal, IReadOnlyList<TodoTask> all, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The coverage follows the same precedence as Fraction: measure, then milestones, then
        // tasks.
        var bits = new List<string>();
        if (goal.Measure is { } measure)
        {
            bits.Add(MeasureWords(measure));
        }
        else if (goal.Milestones.Count > 0)
        {
            // Plural goes by the total, so this gives "1 of 1 milestone" but "0 of 3 milestones".
            bits.Add($"{goal.Milestones.Count(m => m.Done)} of {goal.Milestones.Count} {Plural(goal.Milestones.Count, "milestone")}");
        }
        else
        {
            var tasks = TasksOf(goal, all);
            bits.Add(tasks.Count == 0 ? "No plan yet" : $"{tasks.Count(t => t.IsDone)} of {tasks.Count} {Plural(tasks.Count, "task")}");
        }

        // DueDate gives nothing when Due is missing or shorter than ten characters; only its first
        // ten characters are read as a day.
        if (DueDate(goal, zone) is { } date)
        {
            bits.Add("by " + TodoWords.MonthDay(date, now, zone));
        }

        // Parts are joined with a middle dot, so a goal with no due date shows just its coverage.
        return string.Join(" · ", bits);
    }

    /// <summary>The line a paused, achieved or let-go goal carries ("Paused Aug 12"); null for an active one.</summary>
    public static string? StatusLine(Goal goal, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Only paused, achieved and let-go goals get a word; every other state returns null here.
        if (goal.State switch
        {
            GoalState.Paused => "Paused",
            GoalState.Achieved => "Achieved",
            GoalState.LetGo => "Let go",
            _ => null,
        } is not { } word)
        {
            return null;
        }

        // The status stamp falls back to the last update, and when neither is usable the bare word
        // is returned.
        var at = TodoDates.Moment(goal.StatusAt) ?? TodoDates.Moment(goal.UpdatedAt);
        return at is { } moment ? word + " " + TodoWords.MonthDay(moment, now, zone) : word;
    }

    /// <summary>
    /// A goal summarised for a person reading it aloud: its own words, the coverage to date, where the
    /// pace stands, its status, and the next task while it is active.
    /// </summary>
    public static string Spoken(Goal goal, IReadOnlyList<TodoTask> all, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The percent is floored in the same way as Percent, and "No plan yet" stands in when
        // Fraction is null.
        var sentences = new List<string>
        {
            goal.Title,
            Fraction(goal, all) is { } fraction ? $"{(int)Math.Floor(Math.Round(fraction * 100, 6))} percent" : "No plan yet",
        };

        // Pace is given only for active goals and StatusLine only for the other states, so a
        // spoken line carries at most one of the two.
        if (Pace(goal, all, now, zone) is { } pace)
        {
            sentences.Add(pace.Words);
        }

        if (StatusLine(goal, now, zone) is { } status)
        {
            sentences.Add(status);
        }

        // The next task is spoken only while the goal is active.
        if (goal.State == GoalState.Active && NextTask(goal, all) is { } next)
        {
            sentences.Add("next: " + next.Title);
        }

        return string.Join(", ", sentences);
    }

    /// <summary>
    /// The short line under a goal's title: the count to date and the due date. Empty for a goal with
    /// nothing to report yet.
    /// </summary>
    public static string ShortLine(Goal goal, IReadOnlyList<TodoTask> all, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Unlike Line, this drops units and the "No plan yet" text; a goal with no coverage and no
        // due date gives an empty string.
        var bits = new List<string>();
        if (goal.Measure is { } measure)
        {
            // Only the current value of a measure is shown, with no target.
            bits.Add(Number(measure.Now, measure.Unit));
        }
        else if (goal.Milestones.Count > 0)
        {
            bits.Add($"{goal.Milestones.Count(m => m.Done)} of {goal.Milestones.Count}");
        }
        else if (TasksOf(goal, all) is { Count: > 0 } tasks)
        {
            bits.Add($"{tasks.Count(t => t.IsDone)} of {tasks.Count}");
        }

        if (DueDate(goal, zone) is { } date)
        {
            bits.Add("by " + ShortDay(date, now, zone));
        }

        return string.Join(" · ", bits);
    }

    /// <summary>A nearby day the way a person writes it mid-sentence: "Jul 20". Anything further out takes the longer form.</summary>
    public static string ShortDay(DateTimeOffset date, DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = TodoDates.LocalDay(now, zone);
        var day = TodoDates.LocalDay(date, zone);
        // Counts whole calendar months from today to the day, signed.
        var months = (day.Year - today.Year) * 12 + day.Month - today.Month;
        // A month that isn't complete doesn't count: today Mar 20 and day Apr 5 start at 1 and
        // drop to 0, because the 5th comes before the 20th.
        if (months > 0 && day.Day < today.Day)
        {
            months--;
        }
        else if (months < 0 && day.Day > today.Day)
        {
            months++;
        }

        // Days from one month back to ten months ahead get the short "MMM d" form; anything
        // outside that range uses MonthDay.
        return months is < -1 or > 10 ? TodoWords.MonthDay(date, now, zone) : day.ToString("MMM d", GoalNumbers.En);
    }

    // --- the goals page ------------------------------------------------------------------------

    /// <summary>Goals sorted by state and within it. Achieved and let-go sort newest stamp first, untimed ones last.</summary>
    public static GoalGroups Groups(IEnumerable<Goal> goals)
    {
        // The goals are read once into a list, because every group below goes through them again.
        var list = goals.ToList();
        // Active and paused goals keep their manual order, with ordinal id breaking ties.
        List<Goal> Ordered(GoalState s) => list.Where(g => g.State == s)
            .OrderBy(g => g.Order).ThenBy(g => g.Id, StringComparer.Ordinal).ToList();
        // Achieved and let-go goals without a usable stamp sort as MinValue, which puts them last;
        // equal stamps fall back to id, descending.
        List<Goal> Latest(GoalState s) => list.Where(g => g.State == s)
            .OrderByDescending(g => TodoDates.Moment(g.StatusAt) ?? DateTimeOffset.MinValue)
            .ThenByDescending(g => g.Id, StringComparer.Ordinal).ToList();
        return new GoalGroups(Ordered(GoalState.Active), Ordered(GoalState.Paused),
            Latest(GoalState.Achieved), Latest(GoalState.LetGo));
    }

    /// <summary>The number of active goals.</summary>
    public static int ActiveCount(IEnumerable<Goal> goals) => goals.Count(g => g.State == GoalState.Active);

    /// <summary>Each group's heading title.</summary>
    public static string GroupTitle(GoalGroupKey key) => key switch
    {
        GoalGroupKey.Active => "Active",
        GoalGroupKey.Someday => "Someday",
        GoalGroupKey.Achieved => "Achieved",
        GoalGroupKey.LetGo => "Let Go",
        _ => "Goals",
    };

    /// <summary>Each group's fold id.</summary>
    public static string FoldId(GoalGroupKey key) => "goals.fold." + key switch
    {
        GoalGroupKey.Active => "active",
        GoalGroupKey.Someday => "someday",
        GoalGroupKey.Achieved => "achieved",
        GoalGroupKey.LetGo => "letGo",
        _ => "found",
    };

    /// <summary>The flat search group carries no heading: the box is its frame.</summary>
    public static bool HasHeading(GoalGroupKey key) => key != GoalGroupKey.Found;

    /// <summary>Which groups tuck their rows away: the past, swept out of the way by default.</summary>
    public static bool Folds(GoalGroupKey key) => key is GoalGroupKey.Achieved or GoalGroupKey.LetGo;

    /// <summary>A folded group's toggle: "Show" while its rows are tucked away, "Hide" while they're out.</summary>
    public static string? FoldWord(GoalGroupKey key, bool open) => Folds(key) ? (open ? "Hide" : "Show") : null;

    /// <summary>
    /// The goals a search turns up: a case-insensitive substring match over title and why, in group
    /// order. None for a blank query or one starting with '#'.
    /// </summary>
    public static List<Goal> Found(IEnumerable<Goal> goals, string query)
    {
        // The query is trimmed and lowercased once; titles and whys are lowercased per goal with
        // the invariant culture, so the match ignores case.
        var words = query.Trim().ToLowerInvariant();
        // A blank query or one starting with '#' turns up no goals at all.
        if (words.Length == 0 || words.StartsWith('#'))
        {
            return [];
        }

        // Filtering happens before grouping, so matches keep the page's order within each state.
        var groups = Groups(goals.Where(g => g.Title.ToLowerInvariant().Contains(words)
            || g.Why.ToLowerInvariant().Contains(words)));
        // The groups are flattened in page order: Active, Someday, Achieved, then LetGo.
        return [.. groups.Active, .. groups.Someday, .. groups.Achieved, .. groups.LetGo];
    }

    // --- where a task's goal hangs -------------------------------------------------------------

    /// <summary>
    /// Whether goals can be looked up at all: the host supports them and the scope is "all" or "@me".
    /// </summary>
    public static bool FindsGoals(bool goalsSupported, string scope) => goalsSupported && scope is "all" or "@me";

    /// <summary>
    /// A task's two lines when it hangs under a goal: the goal, then its milestone if it has one. Empty
    /// for a loose task. A milestone the goal no longer has falls back to the goal alone.
    /// </summary>
    public static List<string> SearchWords(TodoTask task, IEnumerable<Goal> goals)
    {
        // A task with no goal, or whose goal id matches nothing in the list, gets no lines; with
        // duplicate ids the first match wins.
        if (task.Goal is not { } id || goals.FirstOrDefault(g => g.Id == id) is not { } goal)
        {
            return [];
        }

        // When goal.Milestone finds nothing for the task's milestone id, only the goal's title is
        // returned.
        return goal.Milestone(task.Milestone) is { } milestone
            ? [goal.Title, milestone.Title]
            : [goal.Title];
    }

    /// <summary>
    /// The goal a row's mark opens: the task's, while that goal is active or paused. Null when the task
    /// is loose, its goal has been achieved or let go, or it points at a goal not in the list.
    /// </summary>
    public static Goal? MarkGoal(TodoTask task, IEnumerable<Goal> goals)
        => task.Goal is { } id && goals.FirstOrDefault(g => g.Id == id) is { State: GoalState.Active or GoalState.Paused } goal
            ? goal
            : null;

    /// <summary>A row's mark as the screen reader should speak it: "for Run a marathon".</summary>
    public static string MarkWords(Goal goal) => "for " + goal.Shown;

    /// <summary>
    /// The <c>assign_goal</c> payload: the goal's id, and the matching milestone's if one was picked.
    /// </summary>
    public static JsonObject Assign(string? goal, string? milestone, IEnumerable<Goal> goals)
    {
        // A milestone id is taken only from a goal found in the list; the goal id itself passes
        // through unchecked, even when no listed goal has it.
        var milestoneId = goal is null ? null : goals.FirstOrDefault(g => g.Id == goal)?.Milestone(milestone)?.Id;
        // Both keys are always written, and each is null when nothing was picked or matched.
        return new JsonObject { ["goal"] = goal, ["milestone"] = milestoneId };
    }

    // --- shared shapes ---

    private static DateTimeOffset? DueDate(Goal goal, TimeZoneInfo zone)
        => goal.Due is { Length: >= 10 } text ? TodoDates.Day(text[..10], zone) : null;

    /// <summary>The goal's days from start to end, or null without a due date to ring toward.</summary>
    private static (DateTime Start, DateTime Due, int Days)? Span(Goal goal, TimeZoneInfo zone)
    {
        // Span depends on DueDate, so a goal without a usable due day has no span and therefore no
        // pace.
        if (DueDate(goal, zone) is not { } date)
        {
            return null;
        }

        var due = TodoDates.LocalDay(date, zone);
        // With no usable creation time the start collapses onto the due day, which makes the span
        // zero length and its pacing all-or-nothing.
        var start = TodoDates.Moment(goal.CreatedAt) is { } created ? TodoDates.LocalDay(created, zone) : due;
        // Days counts whole days from start to due and goes negative for a goal created after its
        // due day.
        return (start, due, (due - start).Days);
    }
}
