namespace Taltedex.Core.Activity;

public static class TodoStatusExtensions
{
    /// <summary>
    /// Cancelled and any undefined enum value fall to the default arm, so output is always one of
    /// the four strings Parse accepts.
    /// </summary>
    public static string RawValue(this TodoStatus s) => s switch
    {
        TodoStatus.Pending => "pending",
        TodoStatus.InProgress => "in_progress",
        TodoStatus.Completed => "completed",
        _ => "cancelled",
    };

    /// <summary>
    /// Exact, case-sensitive match; null or unrecognised text yields null, not a default status.
    /// </summary>
    public static TodoStatus? Parse(string? raw) => raw switch
    {
        "pending" => TodoStatus.Pending,
        "in_progress" => TodoStatus.InProgress,
        "completed" => TodoStatus.Completed,
        "cancelled" => TodoStatus.Cancelled,
        _ => null,
    };
}

/// <summary>
/// One entry on the active session's plan: a single
/// <see cref="TodoStatus"/>-stamped goal. The optional
/// <see cref="Parent"/> captures a parent item id.
/// </summary>
public sealed record TodoItem(
    string Id,
    string Content,
    TodoStatus Status,
    string? Parent = null);

/// <summary>
/// Update for a single <see cref="TodoItem"/> inside a todo-list replace.
/// </summary>
public sealed record TodoPatch(string Id, string? Content, TodoStatus Status);
