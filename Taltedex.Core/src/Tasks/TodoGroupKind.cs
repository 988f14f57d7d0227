namespace Taltedex.Core.Tasks;

/// <summary>
/// Which group a To Do row sits under: one of the fixed groups, or a group keyed by
/// <see cref="Arg"/>: a user list's Next peek (its section id), an Upcoming day (its
/// <c>yyyy-MM-dd</c> key) or a bot's own work (its helper key).
/// </summary>
public sealed record TodoGroupKind(string Key, string? Arg = null)
{
    public static TodoGroupKind Overdue { get; } = new("overdue");
    public static TodoGroupKind Today { get; } = new("today");
    public static TodoGroupKind Waiting { get; } = new("waiting");
    public static TodoGroupKind Open { get; } = new("open");
    public static TodoGroupKind Stale { get; } = new("stale");
    public static TodoGroupKind Done { get; } = new("done");

    public static TodoGroupKind Next(string sectionId) => new("next", sectionId);
    public static TodoGroupKind Day(string dayKey) => new("day", dayKey);
    public static TodoGroupKind Bot(string helper) => new("bot", helper);

    public bool IsNext => Key == "next";
    public bool IsDay => Key == "day";
    public bool IsBot => Key == "bot";
}
