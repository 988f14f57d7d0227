/*
 * Holds the fixed width thresholds and pure functions that decide whether the tasks screen shows a
 * sidebar or a table, and which title and symbol each view gets. A tile record builds a view's
 * identifier and spoken label from those values. Nothing here keeps state, so callers pass in the
 * current view, widths and sections on every call.
 */
namespace Taltedex.Core.Tasks;

using System.Text.Json.Nodes;

/// <summary>
/// Pure navigation + layout models for the Tasks native surface, so the
/// layout thresholds, titles, symbols and accessibility copy have one shared
/// home and can be unit-tested without any UI.
/// </summary>
public static class TasksNavigationLayout
{
    public const double SidebarWidth = 216;
    /// <summary>
    /// The sidebar shows only on the desktop, for a view with a list that needs no add-on and is
    /// not collapsed by the user, and with a pane at least this wide: a width of 639 keeps it
    /// hidden, while 640 allows it.
    /// </summary>
    public const double SidebarMinPaneWidth = 640;
    /// <summary>
    /// On the desktop, a content width of 760 or more switches to the table layout; anything
    /// narrower does not.
    /// </summary>
    public const double TableMinContentWidth = 760;
    public const int OverviewSuggestedLimit = 3;

    /// <summary>
    /// The persistent sidebar earns its width only in the browsing regions,
    /// desktop-only: off the desktop width alone never turns it on.
    /// </summary>
    public static bool ShouldShowSidebar(bool isDesktop, double paneWidth, bool userCollapsed, bool hasList, bool needsAddOn)
        => isDesktop && hasList && !needsAddOn && !userCollapsed && paneWidth >= SidebarMinPaneWidth;

    public static bool ShouldUseTable(bool isDesktop, double contentWidth) => isDesktop && contentWidth >= TableMinContentWidth;

    /// <summary>
    /// For any other key, a ListId resolves to the matching section's name, or to "List" when no
    /// section has that id; without a ListId the title is "Tasks".
    /// </summary>
    public static string Title(TodoView view, IReadOnlyList<TodoUserSection> sections) => view.Key switch
    {
        "today" => "Today",
        "upcoming" => "Upcoming",
        "inbox" => "Inbox",
        "goals" => "Goals",
        "suggested" => "Suggested",
        "bots" => "Bots’ Tasks",
        _ => view.ListId is { } id ? sections.FirstOrDefault(s => s.Id == id)?.Name ?? "List" : "Tasks",
    };

    /// <summary>
    /// Uses the same fallback as Title, but takes the section's icon, with "list.bullet" as the
    /// default in both missing cases.
    /// </summary>
    public static string Symbol(TodoView view, IReadOnlyList<TodoUserSection> sections) => view.Key switch
    {
        "today" => "sun.max",
        "upcoming" => "calendar",
        "inbox" => "tray",
        "goals" => "smallcircle.filled.circle",
        "suggested" => "sparkle",
        "bots" => "person.2",
        _ => view.ListId is { } id ? sections.FirstOrDefault(s => s.Id == id)?.Icon ?? "list.bullet" : "list.bullet",
    };
}

/// <summary>
/// One smart-list tile's shared data, so the regular and the compact strip
/// can't drift on identifier / spoken label. Count null until overview counts
/// resolve: the title alone is the first spoken truth.
///
/// Equality is a straight value comparison of View/Title/Symbol/Count.
/// </summary>
public sealed record TasksSmartTileModel
{
    public TasksSmartTileModel(TodoView View, string Title, string Symbol, int? Count)
    {
        this.View = View;
        this.Title = Title;
        this.Symbol = Symbol;
        this.Count = Count;
    }

    public TodoView View { get; init; }
    public string Title { get; init; }
    public string Symbol { get; init; }
    public int? Count { get; init; }
    /// <summary>
    /// Id is the bare view key, and Identifier prefixes it, so key "today" gives
    /// "tasks.view.today".
    /// </summary>
    public string Id => View.Key;
    public string Identifier => "tasks.view." + View.Key;
    /// <summary>
    /// A null count speaks just the title; the Goals view counts goals and every other view counts
    /// tasks, singular only at exactly one, as in "Today, 1 task" or "Goals, 0 goals".
    /// </summary>
    public string Spoken => Count is not { } c ? Title : View == TodoView.Goals ? $"{Title}, {c} {(c == 1 ? "goal" : "goals")}" : $"{Title}, {c} {(c == 1 ? "task" : "tasks")}";

    /// <summary>
    /// Lets callers deconstruct a tile into its four values in constructor order.
    /// </summary>
    public void Deconstruct(out TodoView View, out string Title, out string Symbol, out int? Count)
    {
        View = this.View;
        Title = this.Title;
        Symbol = this.Symbol;
        Count = this.Count;
    }
}
