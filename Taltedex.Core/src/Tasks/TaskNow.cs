using System.Text.RegularExpressions;

namespace Taltedex.Core.Tasks;

// ===================== THE "NOW" SEAM (pure decision, UI never picks a button) =====================

/// <summary>Which pill leads a task's Now card. An ordered plan's first step is the *primary*
/// ("the big button") and wins the centre; the rest are the quiet row beneath it.</summary>
public enum TaskNowKind
{
    /// <summary>The bot is waiting on the user ("Waiting on you" / a question).</summary>
    Answer,
    /// <summary>Open a link the task has made.</summary>
    OpenLink,
    /// <summary>Open a file attached to the task.</summary>
    OpenFile,
    /// <summary>Dial a phone number recovered from the task's own text.</summary>
    Call,
    /// <summary>Ask the owning bot for an update on a task it is working on.</summary>
    AskUpdate,
    /// <summary>Ask the owning bot to start an open task.</summary>
    AskStart,
    /// <summary>Mark the task done.</summary>
    MarkDone,
    /// <summary>Reopen a task that is already done.</summary>
    Reopen,
    /// <summary>Open the "Ask a Bot for Help" flow.</summary>
    AskHelp,
    /// <summary>Copy a text summary of the task.</summary>
    Share,
}

/// <summary>One step of a task's Now card. <see cref="IsPrimary"/> marks the step that leads the
/// card; the others keep their natural order beneath it.</summary>
public sealed record TaskNowAction(TaskNowKind Kind, string Label, string? Detail, bool IsPrimary);

/// <summary>
/// Actions never holds an action of the same kind as Primary, so the card shows each step once; for
/// a done task it is empty.
/// </summary>
public sealed record TaskNowPlan(TaskNowAction Primary, IReadOnlyList<TaskNowAction> Actions);

/// <summary>The decision seam for the Now card: the UI renders whatever plan comes back. The primary
/// is, in order: Answer when the task needs the user; Open a made link; Open an attached file; Call a
/// phone number in the task's text; ask the owning bot for an Update when it is working; ask it to
/// Start when the task is open; Mark Done when the task is ready or has a pending close offer;
/// otherwise "Ask a Bot for Help". A done task only offers Reopen. The secondary list carries, in
/// order: Call, Open Link, Update, Mark Done and Copy Summary.</summary>
public static partial class TaskNow
{
    /// <summary>North-American-shaped phone number, optionally with a country code.</summary>
    [GeneratedRegex(@"(?<!\d)(?:\+\d{1,3}[\s.-]?)?(?:\(\d{3}\)|\d{3})[\s.-]\d{3}[\s.-]\d{4}(?!\d)")]
    private static partial Regex PhoneCandidateRegex();

    /// <summary>An http(s) URL, removed before looking for a phone number.</summary>
    [GeneratedRegex(@"https?://\S+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlStripRegex();

    /// <param name="botName">display name for a helper id; returns null for an unknown owner.</param>
    public static TaskNowPlan Pick(TodoTask task, Func<string, string?> botName)
    {
        // Checked before the status, so a done task offers only Reopen even if its status still
        // reads "needs_you".
        if (task.IsDone)
            return new TaskNowPlan(new(TaskNowKind.Reopen, "Reopen Task", null, true), []);

        var actions = new List<TaskNowAction>();
        TaskNowAction? primary = null;
        var helperId = task.Helper;
        // A null name, whether from no helper or an owner botName doesn't know, turns off both Ask
        // steps and gives the Answer button its generic label.
        var helper = helperId is null ? null : botName(helperId);

        // The branches run in priority order and the first that holds becomes the primary, so
        // reordering them changes which button leads.
        if (task.Status == "needs_you")
        {
            // 'Waiting on you' is the user's side of a Q&A — answering is the one next step.
            primary = new(TaskNowKind.Answer, helper is null ? "Answer Question" : "Answer " + helper, null, true);
        }
        else if (task.Made.FirstOrDefault(m => m.IsLink && m.LinkUrl is not null) is { } madeLink)
        {
            // Links without a URL are skipped here and in the secondary row, so an OpenLink step
            // always carries its URL in Detail.
            primary = new(TaskNowKind.OpenLink, "Open " + ShortTitle(madeLink.Title, "Link"), madeLink.LinkUrl, true);
        }
        else if (task.Made.FirstOrDefault(m => m.IsFile) is { } file)
        {
            primary = new(TaskNowKind.OpenFile, "Open " + ShortTitle(file.Title, "File"), file.Ref, true);
        }
        else if (Callable(task) is { } tel)
        {
            // Detail is the number exactly as matched, separators and any "+" code included.
            primary = new(TaskNowKind.Call, "Call " + tel, tel, true);
        }
        else if (helper is not null && task.Status == "working")
        {
            // Detail holds the helper id, not the display name used in the label.
            primary = new(TaskNowKind.AskUpdate, "Ask " + helper + " for Update", helperId, true);
        }
        else if (helper is not null && task.Status == "open")
        {
            primary = new(TaskNowKind.AskStart, "Ask " + helper + " to Start", helperId, true);
        }
        else if (task.Status == "ready" || task.Offer is { Kept: false })
        {
            // A close offer counts as pending only when one is present and not kept; a null Offer
            // does not qualify.
            primary = new(TaskNowKind.MarkDone, "Mark Done", null, true);
        }
        else
        {
            primary = new(TaskNowKind.AskHelp, "Ask a Bot for Help", null, true);
        }

        // The secondary row: call, link, update, done, then share.
        if (primary.Kind != TaskNowKind.Call && Callable(task) is { } tel2) actions.Add(new(TaskNowKind.Call, "Call " + tel2, tel2, false));
        if (primary.Kind != TaskNowKind.OpenLink && task.Made.FirstOrDefault(m => m.IsLink && m.LinkUrl is not null) is { } link)
            actions.Add(new(TaskNowKind.OpenLink, "Open Link", link.LinkUrl, false));
        // This is reached only when a link, file or phone number took the lead, so Update drops to
        // the quiet row instead of vanishing.
        if (primary.Kind != TaskNowKind.AskUpdate && helper is not null && task.Status == "working")
            actions.Add(new(TaskNowKind.AskUpdate, "Ask " + helper, helperId, false));
        // Mark Done is offered for every task that isn't done, whatever its status, unless it is
        // already the primary.
        if (primary.Kind != TaskNowKind.MarkDone)
            actions.Add(new(TaskNowKind.MarkDone, "Mark Done", null, false));
        actions.Add(new(TaskNowKind.Share, "Copy Summary", null, false));

        return new(primary, actions);
    }

    /// <summary>Phone-looking number described by the task's own free text / made facts, with every URL
    /// removed first so digits inside a link are never a false hit.</summary>
    public static string? Callable(TodoTask task)
    {
        // Texts are searched in this order: title, notes, then made items that are neither link
        // nor file. The first valid number wins, and only the first match in each text is tried.
        var texts = new List<string?> { task.Title, task.Notes };
        texts.AddRange(task.Made.Where(m => !m.IsLink && !m.IsFile).Select(m => m.Ref));
        foreach (var text in texts)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            // URLs become a space rather than nothing, so digits on either side of a link cannot
            // join into one number.
            var withoutUrls = UrlStripRegex().Replace(text!, " ");
            var hit = PhoneCandidateRegex().Match(withoutUrls);
            if (!hit.Success) continue;
            var value = hit.Value.Trim();
            var digits = new string(value.Where(char.IsDigit).ToArray());
            // Only digits count here: "+1 (555) 123-4567" has 11 and passes. A match outside 10–15
            // digits sends the loop on to the next text.
            if (digits.Length is >= 10 and <= 15) return value;
        }
        return null;
    }

    private static string ShortTitle(string title, string fallback)
    {
        var trimmed = title.Trim();
        if (trimmed.Length == 0) return fallback;
        // Long titles are cut so the button label stays short.
        const int max = 28;
        // A 40-character title becomes its first 28 characters plus "…", 29 in all.
        return trimmed.Length <= max ? trimmed : trimmed[..max] + "…";
    }
}

// ===================== CHAT-THREAD LINKS (session title + context prefix) =====================

public static class TaskChatLinks
{
    public static string? SessionTitle(TodoTask task)
    {
        var shown = task.Title.Trim();
        // This never returns null; a blank or whitespace-only title still gives "Task".
        return shown.Length == 0 ? "Task" : "Task: " + shown;
    }

    public static string? GoalSessionTitle(Goal goal) => "Goal: " + goal.Shown;

    /// <summary>The task's id is part of the text so the receiving bot can refer back to it.</summary>
    public static string OutgoingTaskPrompt(TodoTask task, string? actionNote = null)
    {
        var title = string.IsNullOrWhiteSpace(task.Title) ? "Untitled Task" : task.Title;
        var parts = new List<string> { $"Regarding task “{title}” (id: {task.Id}):" };
        var lines = parts;
        var notes = task.Notes;
        if (!string.IsNullOrWhiteSpace(notes)) lines.Add(notes.Trim());
        if (!string.IsNullOrWhiteSpace(actionNote)) lines.Add(actionNote!.Trim());
        // The heading, notes and action note are joined by blank lines. Each extra part is trimmed
        // and left out when blank.
        return string.Join("\n\n", lines);
    }

    public static string OutgoingGoalPrompt(Goal goal, string? actionNote = null)
    {
        var lines = new List<string> { $"Regarding goal “{goal.Shown}” (id: {goal.Id}):" };
        if (!string.IsNullOrWhiteSpace(goal.Why)) lines.Add("Why: " + goal.Why!.Trim());
        if (!string.IsNullOrWhiteSpace(actionNote)) lines.Add(actionNote!.Trim());
        return string.Join("\n\n", lines);
    }
}
