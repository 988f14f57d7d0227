/*
 * Combines an optional Suggested row with an optional bots task count, and supplies the bots row's
 * identifier and spoken label.
 */
namespace Taltedex.Core.Tasks;

/// <summary>
/// The combined row shown on the tasks overview — carries the optional
/// Suggested row alongside an optional bots' task count.
/// </summary>
public sealed record TasksOverviewAgentsModel(TasksOverviewSuggestedRowModel? Suggested, int? BotsCount)
{
    /// <summary>
    /// True only when both parts are null; a BotsCount of 0 still counts as present.
    /// </summary>
    public bool IsEmpty => Suggested == null && BotsCount == null;

    public string BotsIdentifier => "tasks.view.bots";

    public string BotsSpoken
    {
        get
        {
            // A null BotsCount is spoken as 0, giving "0 tasks".
            var count = BotsCount ?? 0;
            return $"Bots’ Tasks, {count} {(count == 1 ? "task" : "tasks")}";
        }
    }
}
