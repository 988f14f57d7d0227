namespace Taltedex.Core.Tasks;

using System.Linq;
using System.Text.Json.Nodes;

/// <summary>A suggestion the bot made: tasks, list moves, a goal, a setup plan or a check-in, with
/// its answer status.</summary>
public sealed record TodoOffer(string Id, string Kind, string By, string Title, string Summary, string? SectionId = null, string? GoalId = null, IReadOnlyList<TodoOfferTask>? Tasks = null, IReadOnlyList<TodoOfferMove>? Moves = null, GoalPlanSetup? Plan = null, string Status = "waiting", string? At = null, bool Undoable = false)
{
    /// <summary>
    /// Never null: a missing task list reads as empty, so the title count below gives "0 tasks".
    /// </summary>
    public IReadOnlyList<TodoOfferTask> AllTasks => Tasks ?? Array.Empty<TodoOfferTask>();

    public IReadOnlyList<TodoOfferMove> AllMoves => Moves ?? Array.Empty<TodoOfferMove>();

    /// <summary>
    /// Only the exact status "waiting" counts; any other or unknown status is treated as answered.
    /// </summary>
    public bool IsWaiting => Status == "waiting";

    /// <summary>Goal, plan and check-in offers, and any offer tied to a goal.</summary>
    public bool IsGoalOffer => Kind is "goal" or "plan" or "checkin" || GoalId != null;

    /// <summary>Reads an offer; none when the node isn't an object or has no id.</summary>
    public static TodoOffer? From(JsonNode? n)
    {
        // Anything that isn't an object or lacks an id yields null, and callers drop it through
        // OfType.
        if (n is not JsonObject || J.Text(n, "id") is not { } id) return null;
        // A missing kind becomes "tasks", which gets the generic title and buttons. The summary
        // falls back to "text", and the plan to "setup". Task and move entries that don't parse
        // are dropped, so the lists are never null here.
        return new(
            id,
            J.Text(n, "kind") ?? "tasks",
            J.Text(n, "by") ?? "default",
            J.Text(n, "title") ?? "",
            J.Text(n, "summary") ?? J.Text(n, "text") ?? "",
            J.Text(n, "section"),
            J.Text(n, "goal"),
            (J.Arr(n, "tasks") ?? new()).Select(TodoOfferTask.From).OfType<TodoOfferTask>().ToList(),
            (J.Arr(n, "moves") ?? new()).Select(TodoOfferMove.From).OfType<TodoOfferMove>().ToList(),
            GoalPlanSetup.From(J.Get(n, "plan") ?? J.Get(n, "setup")),
            J.Text(n, "status") ?? "waiting",
            J.Text(n, "at"),
            J.Bool(n, "undoable") ?? false);
    }
}

/// <summary>An offer's accept/decline/undo button.</summary>
public sealed record TodoOfferButton(TodoOfferAction Action, string Label, bool Primary = false, bool Destructive = false)
{
    /// <summary>The action word sent when settling the offer; any other action sends accept.</summary>
    public string WireAction => Action switch
    {
        TodoOfferAction.Accept => "accept",
        TodoOfferAction.AcceptNoList => "accept_no_list",
        TodoOfferAction.Decline => "decline",
        TodoOfferAction.Undo => "undo",
        _ => "accept",
    };
}

/// <summary>What an offer answer changed — the offer still shown (with its new status), the tasks it
/// added, and the goal when the answer carries one.</summary>
public sealed record TodoOfferAnswer(TodoOffer Offer, IReadOnlyList<TodoTask> AddedTasks, Goal? UpdatedGoal)
{
    public static TodoOfferAnswer From(JsonNode? n) => new(
        TodoOffer.From(J.Get(n, "offer"))!,
        (J.Arr(n, "tasks") ?? new()).Select(TodoTask.From).OfType<TodoTask>().ToList(),
        Goal.From(J.Get(n, "goal")));
}

/// <summary>Pure rules for an offer's display and buttons (no store): which offers are waiting, what a
/// collapsed card calls itself, the per-state action buttons, and the settled label.</summary>
public static class TodoOfferRules
{
    /// <summary>Offers still awaiting an answer.</summary>
    public static IReadOnlyList<TodoOffer> Waiting(IEnumerable<TodoOffer> offers) =>
        offers.Where(o => o.IsWaiting).ToList();

    /// <summary>The collapsed card's own title — the offer's, or one the bot would give its summary.</summary>
    public static string OfferTitle(TodoOffer offer, Func<string, string> botName)
    {
        // A whitespace-only title counts as missing. For example, a "tasks" offer from bot "X"
        // with one task becomes "X suggested 1 task".
        if (!string.IsNullOrWhiteSpace(offer.Title)) return offer.Title;
        // botName is called only when a title has to be made up.
        var bot = botName(offer.By);
        return offer.Kind switch
        {
            "goal" => $"{bot} suggested a goal",
            "plan" => $"{bot} drafted a setup plan",
            "checkin" => $"{bot} checked in on your goal",
            "list" => $"{bot} suggested tasks for your list",
            _ => $"{bot} suggested {offer.AllTasks.Count} {(offer.AllTasks.Count == 1 ? "task" : "tasks")}",
        };
    }

    /// <summary>The offer's buttons in order: waiting → accept + decline labelled per kind (a "list"
    /// offer with a target section also gets add-without-list); otherwise one undo while the offer is
    /// undoable; else none.</summary>
    public static IReadOnlyList<TodoOfferButton> OfferButtons(TodoOffer offer)
    {
        // A "list" offer without a SectionId has nowhere to add to, so it gets the generic
        // Accept/Decline pair. In each set, accept comes first and is primary, and decline comes
        // last and is destructive.
        if (offer.IsWaiting) return offer.Kind == "list" && offer.SectionId != null
            ? new[]
            {
                new TodoOfferButton(TodoOfferAction.Accept, "Add to List", Primary: true),
                new TodoOfferButton(TodoOfferAction.AcceptNoList, "Add Without List"),
                new TodoOfferButton(TodoOfferAction.Decline, "Dismiss", Destructive: true),
            }
            : offer.Kind switch
            {
                "plan" => new[]
                {
                    new TodoOfferButton(TodoOfferAction.Accept, "Apply Plan", Primary: true),
                    new TodoOfferButton(TodoOfferAction.Decline, "Not Now", Destructive: true),
                },
                "goal" => new[]
                {
                    new TodoOfferButton(TodoOfferAction.Accept, "Add Goal", Primary: true),
                    new TodoOfferButton(TodoOfferAction.Decline, "Dismiss", Destructive: true),
                },
                "checkin" => new[]
                {
                    new TodoOfferButton(TodoOfferAction.Accept, "Accept Update", Primary: true),
                    new TodoOfferButton(TodoOfferAction.Decline, "Dismiss", Destructive: true),
                },
                _ => new[]
                {
                    new TodoOfferButton(TodoOfferAction.Accept, "Accept", Primary: true),
                    new TodoOfferButton(TodoOfferAction.Decline, "Decline", Destructive: true),
                },
            };
        // Undo is reached only once the offer is no longer waiting, even if Undoable is already
        // set.
        if (offer.Undoable) return new TodoOfferButton[] { new(TodoOfferAction.Undo, "Undo") };
        return Array.Empty<TodoOfferButton>();
    }

    /// <summary>"1 task", "3 tasks".</summary>
    public static string Count(int tasks) => tasks == 1 ? "1 task" : $"{tasks} tasks";

    /// <summary>The settled receipt's label for an offer's final status; empty for any other status.</summary>
    public static string DoneLabel(TodoOffer offer) => offer.Status switch
    {
        "accepted" => "Accepted",
        "declined" => "Dismissed",
        "undone" => "Undone",
        _ => "",
    };
}
