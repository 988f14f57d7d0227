using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.QuickActions;

/// The choice of a new shortcut's action: one row per thing it can do.
public sealed record QuickActionChoice(string Id, QuickTileKind Kind, string Title, string Detail,
    string? PageId = null, string? PageTitle = null, string? PinId = null, string? Symbol = null)
{
    /// <summary>
    /// The id is the action's raw name. Page choices use "page." plus the page id instead.
    /// </summary>
    private static QuickActionChoice Of(QuickTileKind kind, string title, string detail) =>
        new(QuickTileKinds.Raw(kind), kind, title, detail);

    /// The chat actions, in the order a list reads best.
    public static readonly IReadOnlyList<QuickActionChoice> Chats =
    [
        Of(QuickTileKind.NewChat, "New Chat", "bot · project · words"),
        Of(QuickTileKind.Memo, "Voice Memo", "bot"),
        Of(QuickTileKind.Talk, "Talk", "bot"),
        Of(QuickTileKind.Send, "Send a Message", "bot · words"),
        Of(QuickTileKind.OpenChat, "Open a Chat", "bot"),
    ];

    /// The day to day work actions.
    public static readonly IReadOnlyList<QuickActionChoice> Work =
    [
        Of(QuickTileKind.AddTask, "Add Task", "bot"),
        Of(QuickTileKind.RunJob, "Run Job", "job"),
        Of(QuickTileKind.SlashCommand, "Run a Command", "bot · /command"),
        Of(QuickTileKind.SavedPrompt, "Saved Prompt", "bot · prompt"),
        Of(QuickTileKind.ActionRoutine, "Routine", "steps"),
        Of(QuickTileKind.OpenFolder, "Open a Folder", "folder"),
        Of(QuickTileKind.OpenWebAddress, "Open a Web Address", "link"),
    ];

    /// The live cards, showing what a bot, a list or the gateway is doing right now.
    public static readonly IReadOnlyList<QuickActionChoice> LiveCards =
    [
        Of(QuickTileKind.NeedsYou, "Needs You", "questions · approvals"),
        Of(QuickTileKind.Tasks, "Tasks", "task view"),
        Of(QuickTileKind.Goal, "Goal", "goal"),
        Of(QuickTileKind.BotCard, "Bot", "bot"),
        Of(QuickTileKind.QuickAsk, "Quick Ask", "bot"),
        Of(QuickTileKind.GroupChat, "Group Chat", "group chat"),
        Of(QuickTileKind.ChatSession, "Chat", "chat"),
        Of(QuickTileKind.Jobs, "Upcoming Jobs", "jobs"),
        Of(QuickTileKind.JobCard, "Job", "job"),
        Of(QuickTileKind.KanbanQuick, "Kanban", "board · column"),
        Of(QuickTileKind.GatewayStatus, "Gateway Status", "gateway"),
        Of(QuickTileKind.UsageWindow, "Usage", "days"),
        Of(QuickTileKind.DashboardWidget, "Dashboard Page", "dashboard"),
    ];

    /// The Dashboard's pins as choices, each drawn as its picture — those already on the list
    /// left out, since a pin shows once.
    public static IReadOnlyList<QuickActionChoice> DashboardTiles(
        IEnumerable<(string id, string name, string icon)> pins, QuickTileList list)
    {
        var pinned = list.Tiles.Where(t => t.Known == QuickTileKind.DashboardTile && t.Pin is not null)
            .Select(t => t.Pin!).ToHashSet();
        return pins.Where(p => pinned.Add(p.id))
            .Select(p => new QuickActionChoice("pin." + p.id, QuickTileKind.DashboardTile, p.name, "dashboard tile",
                PinId: p.id, Symbol: p.icon))
            .ToList();
    }

    /// The pages a gateway was given — everything but Quick Actions, in the order the list held
    /// them, with a repeated id dropped — followed by the chat search.
    public static IReadOnlyList<QuickActionChoice> Pages(
        IEnumerable<(string Id, string Title, string Glyph)> pages)
    {
        // Seeding the set drops the Quick Actions page and any later repeat of an id, so the first
        // occurrence wins.
        var seen = new HashSet<string> { "quick-actions" };
        var list = pages.Where(p => seen.Add(p.Id))
            .Select(p => new QuickActionChoice("page." + p.Id, QuickTileKind.Page, p.Title, p.Glyph, p.Id, p.Title))
            .ToList();
        // Search is always appended, even when no pages were given.
        list.Add(new(QuickTileKinds.Raw(QuickTileKind.Search), QuickTileKind.Search, "Search Chats", "page"));
        return list;
    }

    /// The choice list as titled groups — the chat actions first, then the work actions, then
    /// the pages to open — with what can't run here dropped and, when words are given, only
    /// what their title or detail holds.
    public static IReadOnlyList<(string Title, IReadOnlyList<QuickActionChoice> Items)> Groups(
        IReadOnlyList<QuickActionChoice> pages, string words = "", IReadOnlySet<QuickTileKind>? runs = null)
    {
        // Only the filter is trimmed. Blank or whitespace-only words match everything.
        var q = words.Trim();
        var groups = new List<(string, IReadOnlyList<QuickActionChoice>)>();
        foreach (var (title, items) in new[] { ("Chats", Chats), ("Work", Work), ("Pages", pages) })
        {
            // The runs filter applies to every group, including the Search choice among the pages.
            var rows = items.Where(c => (runs is null || runs.Contains(c.Kind))
                && (q.Length == 0 || c.Title.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                                  || c.Detail.Contains(q, System.StringComparison.OrdinalIgnoreCase))).ToList();
            // Empty groups are dropped. When nothing matches at all the list is empty.
            if (rows.Count > 0) groups.Add((title, rows));
        }
        return groups;
    }

    /// Every group the add sheet offers: the chat and work actions, the live cards, the Dashboard's
    /// tiles, then the pages — filtered as <see cref="Groups"/> filters.
    public static IReadOnlyList<(string Title, IReadOnlyList<QuickActionChoice> Items)> AllGroups(
        IReadOnlyList<QuickActionChoice> pages, IReadOnlyList<QuickActionChoice>? dashboardTiles = null,
        string words = "", IReadOnlySet<QuickTileKind>? runs = null)
    {
        // Each later group is filtered as Groups filters its pages; with none given it holds the chat and work groups.
        IEnumerable<(string, IReadOnlyList<QuickActionChoice>)> Filtered(string title, IReadOnlyList<QuickActionChoice> items)
            => Groups(items, words, runs).Where(g => g.Title == "Pages").Select(g => (title, g.Items));
        return [.. Groups([], words, runs), .. Filtered("Live Cards", LiveCards),
            .. Filtered("Dashboard", dashboardTiles ?? []), .. Filtered("Pages", pages)];
    }

    /// What's said when finding finds nothing to offer: "No actions or pages match “ors”.".
    public static string NoMatch(string words) => "No actions or pages match “" + words + "”.";

    /// The shortcut to start editing from, with the chosen page filled in.
    public QuickTile NewTile()
    {
        var tile = QuickTile.Create(Kind);
        // The name is taken from the page only when a page title exists.
        if (PageId is not null) tile = tile with { Page = PageId, PageName = PageTitle, Name = PageTitle ?? tile.Name };
        // A Dashboard choice pins its tile, under the pin's name.
        if (PinId is not null) tile = tile with { Pin = PinId, PinName = Title, Name = Title };
        return tile;
    }
}

/// The shortcut editor's rules: when its Save goes live, and what Save stores.
public static class QuickTileDraft
{
    /// Can Save act now? Asked each time the draft changes.
    public static bool CanSave(QuickTile tile)
    {
        // A whitespace-only name or an action this device can't read never allows Save.
        if (string.IsNullOrWhiteSpace(tile.Name) || tile.Known is not { } kind) return false;
        if (QuickTileKinds.NeedsBot(kind) && string.IsNullOrEmpty(tile.Bot)) return false;
        // Only Send and a saved prompt require words. Other actions may carry a blank message.
        if (kind is QuickTileKind.Send or QuickTileKind.SavedPrompt && string.IsNullOrWhiteSpace(tile.Message)) return false;
        if (kind == QuickTileKind.SlashCommand && QuickActionSetupDraft.NormalizeCommand(tile.Command) is null) return false;
        if (kind == QuickTileKind.ActionRoutine && tile.Steps is not { Count: > 0 }) return false;
        if (kind == QuickTileKind.OpenFolder && string.IsNullOrWhiteSpace(tile.FolderPath)) return false;
        if (kind == QuickTileKind.OpenWebAddress && QuickTileRoute.NormalizedUrl(tile.Url) is null) return false;
        if (kind == QuickTileKind.RunJob && string.IsNullOrEmpty(tile.Job)) return false;
        if (kind == QuickTileKind.Page && string.IsNullOrEmpty(tile.Page)) return false;
        return true;
    }

    /// What gets stored for a finished shortcut: its name trimmed, and its message trimmed too
    /// — or no message at all when nothing is left of it.
    public static QuickTile Finished(QuickTile tile)
    {
        // A message that trims to nothing is stored as null, never as an empty string.
        var message = tile.Message?.Trim();
        return tile with { Name = tile.Name.Trim(), Message = string.IsNullOrEmpty(message) ? null : message };
    }
}
