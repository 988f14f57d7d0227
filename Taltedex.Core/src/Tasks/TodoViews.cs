namespace Taltedex.Core.Tasks;

/// <summary>
/// One group of tasks in a Todo view, with a count of more beyond those it holds.
/// </summary>
public sealed record TodoGroup(TodoGroupKind Kind, IReadOnlyList<TodoTask> Tasks, int More = 0);

/// <summary>
/// What one row shows: the tile words and the text words, plus the row's tone.
/// </summary>
public sealed record TodoRowWords
{
    public string? When { get; init; }
    public bool Late { get; init; }
    public string? Steps { get; init; }
    public bool Repeats { get; init; }
    public int Priority { get; init; }
    /// <summary>
    /// Defaults to empty so a row built without tags still carries a list, not null.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string? Note { get; init; }
    public TodoTone Tone { get; init; }
    public string? Dot { get; init; }
}
