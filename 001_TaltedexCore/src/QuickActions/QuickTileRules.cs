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
            if (tile.Bot is { } bot && world.Bots is { } allBots && !allBots.ContainsKey(bot))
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
        return null;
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
