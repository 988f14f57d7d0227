namespace Taltedex.Core.Kanban;

/// <summary>
/// Alert is true only for the blocked reason and the won't-run note that BitsFor adds.
/// </summary>
public sealed record KanbanCardBit(string Text, bool Alert);

/// <summary>
/// One task card for every shell to draw. The avatar needs the bot’s name, so the shell passes the expression
/// in rather than this code knowing bots.
/// </summary>
public sealed record KanbanCardModel(string Id, string Title, string? Assignee, IReadOnlyList<KanbanCardBit> Bits)
{
    public IReadOnlyList<KanbanCardBit> Bits { get; init; } = Bits;

    /// <summary>
    /// The card read aloud: the title, then the bits in order, joined by commas, so a listener hears the
    /// same story the sighted user sees on the card.
    /// </summary>
    public string Spoken => Title + ". " + string.Join(", ", Bits.Select((KanbanCardBit b) => b.Text));

    /// <summary>
    /// The bits a card shows on every shell, in reading order. <paramref name="fallback"/> keeps the old
    /// behaviour: an unassigned task on a board with a default bot still runs and shows that bot. Pure, so a test
    /// can hand it a fixed <paramref name="now"/>.
    /// </summary>
    public static IReadOnlyList<KanbanCardBit> BitsFor(KanbanTask task, string fallback, Func<string, string> botName, DateTimeOffset now)
    {
        // The board's default bot stands in only for a ready task with no assignee. Otherwise this
        // stays null and botName receives null, so the shell's function must accept it.
        string assignee = task.Assignee ?? (task.Status == "ready" && fallback.Length > 0 ? fallback : null);
        // The name bit always comes first, so every card has at least one bit.
        var bits = new List<KanbanCardBit> { new(botName(assignee), Alert: false) };
        if (task.Status == "blocked")
        {
            bits.Add(new KanbanCardBit(KanbanModel.BlockReason(task.BlockKind), Alert: true));
        }

        // Tests the task's own Assignee, not the resolved one. The note appears exactly when a
        // ready task has no assignee and no default bot to fall back on.
        if (task.Status == "ready" && task.Assignee is null && fallback.Length == 0)
        {
            bits.Add(new KanbanCardBit("No one assigned, won’t run", Alert: true));
        }

        if (task.Status == "running")
        {
            // The current run's start wins over the task's first start. Trim drops the trailing
            // space when ShortAge returns "", leaving just "Running".
            bits.Add(new KanbanCardBit(("Running " + KanbanModel.ShortAge(task.CurrentRunStartedAt ?? task.StartedAt, now)).Trim(), Alert: false));
        }

        // A done task ages from completion, or from creation when it has no completion time. Every
        // other status ages from creation.
        string age = KanbanModel.ShortAge(task.Status == "done" ? task.CompletedAt ?? task.CreatedAt : task.CreatedAt, now);
        // A running task skips this bit because its Running bit already carries an age. An empty
        // age adds nothing.
        if (age.Length > 0 && task.Status != "running")
        {
            bits.Add(new KanbanCardBit(age, Alert: false));
        }

        // A null or zero count adds no bit: 1 gives "1 comment", 2 gives "2 comments".
        if (task.CommentCount is int comments && comments > 0)
        {
            bits.Add(new KanbanCardBit($"{comments} {(comments == 1 ? "comment" : "comments")}", Alert: false));
        }

        return bits;
    }

    /// <summary>
    /// Every shell draws the card from here, so the wording and the order of the bits can’t drift between a
    /// notch card, a landscape card, a portrait card and a grid row.
    /// </summary>
    public static KanbanCardModel For(KanbanTask task, string fallback, Func<string, string> botName, DateTimeOffset now) =>
        new(task.Id, task.Title, task.Assignee ?? (task.Status == "ready" && fallback.Length > 0 ? fallback : null), BitsFor(task, fallback, botName, now));
}
