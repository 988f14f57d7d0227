using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>What a task's close card shows right now, derived from the task and what this session
/// already did (the locally-done flag covers the gap where the task still reads open).</summary>
public static class TodoCloseCards
{
    /// <param name="locallyReopened">The user reopened the task here — the card shows as reopened
    /// while the task reads open.</param>
    public static TodoCloseCardState StateOf(TodoTask? task, bool locallyMarkedDone = false, bool locallyKept = false, bool locallyReopened = false)
    {
        // A missing task means the card is gone, whatever this session did.
        if (task == null) return TodoCloseCardState.Gone;
        if (locallyReopened && !task.IsDone) return TodoCloseCardState.Reopened;
        // A done task shows as Done only if this session closed it; otherwise it shows as Settled.
        if (task.IsDone) return locallyMarkedDone ? TodoCloseCardState.Done : TodoCloseCardState.Settled;
        if (locallyKept || task.Offer?.Kept == true) return TodoCloseCardState.Kept;
        // A task without any offer has nothing to answer, so it shows as Settled.
        return task.Offer is { Kept: false } ? TodoCloseCardState.Waiting : TodoCloseCardState.Settled;
    }

    /// <summary>
    /// The card a <c>tasks_update</c> call makes: one that closes a task (status done) or offers to
    /// close it. The task comes from the result when it carries one, else from the arguments; the
    /// offer is the task's own, else one made from the call. Null for any other update.
    /// </summary>
    public static TodoCloseCardToolPayload? FromTasksUpdate(JsonNode? args, JsonNode? result, string defaultBot)
    {
        var task = TodoTask.From(J.Get(result, "task") ?? result ?? new JsonObject()) is { } t ? t : null;
        var id = task?.Id ?? J.Text(args, "id") ?? J.Text(args, "task_id");
        var asked = J.Str(args, "status") == "done" || J.Bool(args, "done") == true || J.Get(args, "offer") is JsonObject;
        if (string.IsNullOrEmpty(id) || !asked) return null;
        var bot = J.Text(args, "profile") ?? J.Text(args, "bot") ?? defaultBot;
        var offer = task?.Offer ?? new TodoCloseOffer(bot,
            J.Str(J.Get(args, "offer"), "text") ?? J.Str(args, "note") ?? J.Str(args, "text") ?? "",
            J.Str(J.Get(args, "offer"), "at") ?? J.Str(result, "at") ?? "", false);
        return new TodoCloseCardToolPayload(id, task?.Title ?? J.Str(args, "title") ?? "", asked, offer, bot);
    }

    /// <summary>
    /// Where the card stands against what the device knows of its task; null until the list was read.
    /// A task done shows as done, with an undo when <paramref name="offersUndo"/>.
    /// </summary>
    public static TodoCloseCardResolution? State(bool asked, TodoCloseOffer? offer, string taskId, bool offersUndo,
        TodoTaskStates.Snapshot snapshot)
    {
        if (!snapshot.Read) return null;
        if (!snapshot.Tasks.TryGetValue(taskId, out var entry)) return new(TodoCloseCardState.Gone);
        if (entry.Done) return new(TodoCloseCardState.Done, offersUndo);
        if (snapshot.Reopened.Contains(taskId)) return new(TodoCloseCardState.Reopened);
        if (entry.Offer is { Kept: true }) return new(TodoCloseCardState.Kept);
        return asked && (entry.Offer ?? offer) is { Kept: false }
            ? new(TodoCloseCardState.Waiting)
            : new(TodoCloseCardState.Settled);
    }

    /// <summary>The card's line for a settled answer; null while it still asks.</summary>
    public static string? Words(TodoCloseCardResolution resolution) => resolution.State switch
    {
        TodoCloseCardState.Done => "Marked done",
        TodoCloseCardState.Reopened => "Reopened",
        TodoCloseCardState.Kept => "Kept open",
        TodoCloseCardState.Gone => "Task removed",
        _ => null,
    };
}
