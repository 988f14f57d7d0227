using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.QuickActions;

/// Whether a tile can run here and now — and, when it can't, what to tell the user. A runtime
/// states which actions it has and what its world holds; the rules are the same on every device.
public static class QuickTileRules
{
    /// The refusal when a tile's action is one this device doesn't know.
    public const string NewerApp = "This action needs a newer version of IxdaZo.";

    /// One shortcut, or its reason: null when it can run now.
    public static string? Missing(QuickTile tile, QuickTileWorld world, IReadOnlySet<QuickTileKind>? runs = null)
    {
        // A tile whose action this device can't read gets the newer-app refusal before anything
        // else is checked.
        if (tile.Known is not { } kind) return NewerApp;
        // A null set means every known action can run. A known action this runtime doesn't offer
        // also reads as needing a newer app.
        if (runs is not null && !runs.Contains(kind)) return NewerApp;
        // AddTask checks its bot only when it names one. A null bot map means the world can't
        // vouch either way, so nothing is refused.
        if (QuickTileKinds.NeedsBot(kind) || (kind == QuickTileKind.AddTask && tile.Bot is not null))
            if (tile.Bot is { Length: > 0 } bot && world.Bots is { } allBots && !allBots.ContainsKey(bot))
                return (tile.BotName ?? bot) + " isn’t on this gateway.";
        // A named bot that's absent is reported above, before this empty-bot check.
        if (QuickTileKinds.NeedsBot(kind) && string.IsNullOrEmpty(tile.Bot)) return "Choose a bot for this action in Edit.";
        if (kind == QuickTileKind.RunJob)
        {
            if (string.IsNullOrEmpty(tile.Job)) return "Choose a job for this action in Edit.";
            // A null job set skips the check, so an unknown job list never refuses a tile.
            if (world.Jobs is { } jobs && !jobs.Contains(tile.Job))
                return "“" + (tile.JobName ?? tile.Name) + "” isn’t on this gateway.";
        }
        if (kind == QuickTileKind.Page)
        {
            if (string.IsNullOrEmpty(tile.Page)) return "Choose a page for this action in Edit.";
            if (world.Pages is { } pages && !pages.ContainsKey(tile.Page))
                return (tile.PageName ?? tile.Name) + " isn’t on this gateway.";
        }
        // The live cards and pins name one thing each; a world that lists those things and lacks
        // it refuses the tile with that thing's own name.
        string? Gone(IReadOnlyDictionary<string, string>? known, string? key, string? name) =>
            known is not null && !string.IsNullOrEmpty(key) && !known.ContainsKey(key)
                ? (name ?? tile.Name) + " isn’t on this gateway." : null;
        if (kind is QuickTileKind.Tasks or QuickTileKind.Goal && world.TasksEnabled == false)
            return "Tasks are turned off on this gateway.";
        return kind switch
        {
            QuickTileKind.GroupChat => Gone(world.Rooms, tile.RoomKey, tile.RoomName),
            QuickTileKind.ChatSession => Gone(world.Sessions, tile.SessionId, tile.SessionTitle),
            QuickTileKind.Goal => Gone(world.Goals, tile.GoalId, tile.GoalName),
            QuickTileKind.Tasks when tile.TaskView is { } view && view.StartsWith("list:", System.StringComparison.Ordinal) =>
                Gone(world.TaskLists, view["list:".Length..], tile.TaskViewName),
            QuickTileKind.KanbanQuick => Gone(world.Boards, tile.BoardSlug, tile.BoardName),
            QuickTileKind.DashboardWidget when tile.DashboardPageId is not (null or "main") =>
                Gone(world.DashboardPages, tile.DashboardPageId, tile.DashboardPageName),
            QuickTileKind.DashboardTile when world.Pins is { } pins && !string.IsNullOrEmpty(tile.Pin) && !pins.ContainsKey(tile.Pin) =>
                NotOnDashboard(tile),
            _ => null,
        };
    }

    /// The reason a pinned dashboard tile can't be shown.
    public static string NotOnDashboard(QuickTile tile) => (tile.PinName ?? tile.Name) + " isn’t on the Dashboard anymore.";

    /// Whether the tile was pinned while another gateway was open. A tile pinned before gateways
    /// were recorded, or a world that doesn't know its gateway, counts as this gateway's.
    public static bool IsOtherGateway(QuickTile tile, QuickTileWorld world) =>
        !string.IsNullOrEmpty(tile.GatewayId) && !string.IsNullOrEmpty(world.CurrentGatewayId) &&
        tile.GatewayId != world.CurrentGatewayId;

    // The action-card measures the bento grid draws at (see QuickTileBentoMetrics and
    // QuickTileBento.Columns): a 200pt column floor, a 12pt gap, 116pt tall and 58pt short cards.
    const double Column = 200, Gap = 12, ActionTall = 116, ActionShort = 58;

    /// Whether a tile dragged to this size, whatever size it started at, would be drawn past what
    /// an action tile can take: wider than two wide columns, taller than half again a tall card,
    /// or narrower than half a column or lower than a short card less a third.
    public static bool Overflows(double width, double height, bool wide, bool isShort) =>
        width > 2 * 1.6 * Column + Gap || height > 1.5 * ActionTall || width < Column / 2 || height < ActionShort * 2 / 3;

    /// The width and height flags a dragged action tile lands on. The tile's own flags give the
    /// change some slack: a wide tile stays wide until it is dragged well under two columns, a
    /// narrow one turns wide only once well past one; a tall tile turns short past the midpoint of
    /// the two heights less a quarter, and a short one turns tall past it plus a quarter.
    public static (bool Wide, bool Short) SizeFromDrag(double width, double height, bool wide, bool isShort)
    {
        var twoColumns = 2 * Column + Gap;
        var toWide = wide ? width > twoColumns * 0.75 : width > twoColumns * 0.9;
        var middle = (ActionTall + ActionShort) / 2;
        var toShort = isShort ? height < middle + ActionShort / 4 : height < middle - ActionShort / 4;
        return (toWide, toShort);
    }

    /// The reason a single bot can't be used here.
    public static string MissingBot(QuickTile tile) => (tile.BotName ?? tile.Bot ?? "That bot") + " isn’t on this gateway.";

    /// The reason a single page can't be opened here.
    public static string MissingPage(QuickTile tile) => (tile.PageName ?? tile.Name) + " isn’t on this gateway.";

    /// The actions that open a window.
    public static readonly IReadOnlySet<QuickTileKind> Windows = new HashSet<QuickTileKind>
    {
        QuickTileKind.NewChat,
        QuickTileKind.OpenChat,
        QuickTileKind.Send,
        QuickTileKind.AddTask,
        QuickTileKind.RunJob,
        QuickTileKind.Page,
        QuickTileKind.Search,
        // The desktop app also runs the voice, card, section and pin kinds in its own window.
        QuickTileKind.Memo,
        QuickTileKind.Talk,
        QuickTileKind.QuickAsk,
        QuickTileKind.Section,
        QuickTileKind.NeedsYou,
        QuickTileKind.Tasks,
        QuickTileKind.BotCard,
        QuickTileKind.GatewayStatus,
        QuickTileKind.UsageWindow,
        QuickTileKind.Goal,
        QuickTileKind.Jobs,
        QuickTileKind.KanbanQuick,
        QuickTileKind.GroupChat,
        QuickTileKind.ChatSession,
        QuickTileKind.DashboardTile,
        QuickTileKind.JobCard,
        QuickTileKind.SlashCommand,
        QuickTileKind.ActionRoutine,
        QuickTileKind.OpenFolder,
        QuickTileKind.OpenWebAddress,
        QuickTileKind.SavedPrompt,
        QuickTileKind.DashboardWidget,
    };
}

/// How tiles lay themselves out along the device's own grid.
public static class QuickTileGrid
{
    /// One group of tiles per row: a wide tile on a row of its own, a narrow one alongside its
    /// neighbours — so on a phone (one column) every tile has a row of its own.
    public static IReadOnlyList<IReadOnlyList<int>> Rows(IReadOnlyList<QuickTile> tiles, int columns)
    {
        // Zero or negative columns count as one column, and there the Wide flag changes nothing.
        if (columns <= 1) return tiles.Select((_, i) => (IReadOnlyList<int>)new[] { i }).ToList();
        var rows = new List<IReadOnlyList<int>>();
        var group = new List<int>();
        for (var i = 0; i < tiles.Count; i++)
        {
            if (tiles[i].Wide)
            {
                // The partial row is closed before the wide tile so order holds: with 3 columns,
                // narrow, narrow, wide, narrow gives [0,1], [2], [3].
                if (group.Count > 0) { rows.Add(group); group = []; }
                rows.Add(new[] { i });
            }
            else
            {
                group.Add(i);
                if (group.Count == columns) { rows.Add(group); group = []; }
            }
        }
        // A trailing partial row is kept, even with a single tile.
        if (group.Count > 0) rows.Add(group);
        return rows;
    }
}
