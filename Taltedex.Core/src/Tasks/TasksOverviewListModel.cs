/*
 * Turns one task list's id into a row identifier, and its name, task count and optional subtitle
 * into a comma-joined spoken label.
 */
namespace Taltedex.Core.Tasks;

/// <summary>
/// One list-row item on the tasks list view — Next up / This week / Recurring.
/// <see cref="Identifier"/> uses the list id
/// (e.g. <c>tasks.view.list.recurring</c>).
/// </summary>
public sealed record TasksOverviewListModel(
    string Id,
    string Name,
    string Icon,
    string Color,
    string Subtitle,
    int Count,
    int Index,
    int Total)
{
    public string Identifier => $"tasks.view.list.{Id}";

    public string Spoken
    {
        get
        {
            // Only a count of exactly 1 is singular, so zero reads "0 tasks"; a null or empty
            // Subtitle is skipped, giving e.g. "Recurring, 2 tasks".
            var bits = new List<string> { Name, $"{Count} {(Count == 1 ? "task" : "tasks")}" };
            if (!string.IsNullOrEmpty(Subtitle))
                bits.Add(Subtitle);
            return string.Join(", ", bits);
        }
    }
}
