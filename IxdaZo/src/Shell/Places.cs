using Taltedex.Core.BotPages;
using IxdaZo.Pages;
using Microsoft.UI.Xaml;

namespace IxdaZo.Shell;

/// <summary>A place the main window can show. Page is typed so a tile that
/// names it cannot compile if the page is deleted.</summary>
public sealed record Place(string Id,string Title,string Glyph,string Section,
    Type Page,string[] Keywords)
{
    /// <summary>The page type shown for this place; callers may register their own.</summary>
    public Type Page { get; set; } = Page;
    /// <summary>Sidebar glyph badge.</summary>
    public Func<bool, FrameworkElement?>? Badge { get; set; }
    /// <summary>Spoken form of the badge's count, for the sidebar row's
    /// AutomationProperties.Name — null means the badge has nothing to say.</summary>
    public Func<string?>? BadgeAccessibility { get; set; }
}

/// <summary>A place together with the argument it is opened with.</summary>
public sealed record PlaceArgs(Place Place, object? Argument);

public static class Places
{
    /// <summary>
    /// The section names a place is filed under; every entry in All uses one of these two.
    /// </summary>
    public const string Main = "main", Tools = "tools";

    /// <summary>
    /// Ids must be unique, because Get returns only the first place with a given id. The
    /// quick-actions keywords combine the shared favorites keywords with its own.
    /// </summary>
    public static readonly List<Place> All = new()
    {
        new("sessions","Sessions","\uE8BD",Main,typeof(SessionsPage),["chats","history"]),
        new("jobs","Jobs","\uE823",Main,typeof(PlaceholderPage),["cron","schedule"]),
        new("artifacts","Artifacts","\uE8B9",Main,typeof(PlaceholderPage),["files","images"]),
        new("quick-actions","Favorites","\uE735",Tools,typeof(PlaceholderPage),
            [..MoreSearch.PageKeywords["favorites"],"Quick Actions","tiles","actions","quick"]),
        new("tasks","Tasks","\uE9D5",Tools,typeof(PlaceholderPage),["todo"]),
        new("files","Files","\uE8B7",Tools,typeof(PlaceholderPage),["folder","browse"]),
        new("review","Changes","\uE8F1",Tools,typeof(PlaceholderPage),["diff","review","git"]),
        new("terminal","Terminal","\uE756",Tools,typeof(PlaceholderPage),["shell","console"]),
        new("kanban","Kanban","\uF0E2",Tools,typeof(PlaceholderPage),["board","tasks"]),
        new("tiles","Tiles","\uF0E2",Tools,typeof(PlaceholderPage),["dashboard"]),
        new("command-center","Status & Maintenance","\uE9D9",Tools,typeof(PlaceholderPage),["status","logs","doctor"]),
        new("usage","Usage","\uE9D2",Tools,typeof(PlaceholderPage),["cost","tokens","limits"]),
        new("spawn-tree","Spawn Tree","\uE8C6",Tools,typeof(PlaceholderPage),["subagents","helpers"]),
        new("star-map","Star Map","\uE734",Tools,typeof(PlaceholderPage),["memory","skills"]),
        new("marketplace","Marketplace","\uE719",Tools,typeof(PlaceholderPage),["plugins","store"]),
        new("profiles","Bot Profiles","\uE77B",Tools,typeof(PlaceholderPage),["soul","persona"]),
        new("messaging","Messaging","\uE8BD",Tools,typeof(PlaceholderPage),["telegram","whatsapp","slack"]),
        new("capabilities","Capabilities","\uE90F",Tools,typeof(PlaceholderPage),["skills","connectors","tools"]),
        new("webhooks","Webhooks","\uE71B",Tools,typeof(PlaceholderPage),["hooks","triggers"]),
        new("import-sessions","Import Sessions","\uE896",Tools,typeof(PlaceholderPage),["claude","codex"]),
        new("settings","Settings","\uE713",Tools,typeof(PlaceholderPage),["preferences","appearance"]),
    };

    public static event Action? BadgesChanged;
    /// <summary>
    /// With no subscribers, this does nothing.
    /// </summary>
    public static void InvalidateBadges() => BadgesChanged?.Invoke();

    /// <summary>
    /// Throws InvalidOperationException when no place has this id.
    /// </summary>
    public static Place Get(string id) => All.First(p => p.Id == id);
    /// <summary>
    /// Replaces the page on the shared Place instance, so every holder of that place sees the new
    /// type. An unknown id throws, as in Get.
    /// </summary>
    public static void Register(string id,Type page) => Get(id).Page = page;
}
