/*
 * Maps each launcher page preset to its stored key, display title, subtitle and symbol name, and
 * builds the ordered list of tiles that the preset places on a page. Each text lookup is a switch
 * with a fallback, so a preset value outside the four listed ones reads as Command Center, with an
 * empty subtitle. Tiles stamps every tile with its target page. It also binds the bot-driven tiles
 * to the active profile, so one preset can fill the main page or another page and adapts to
 * whether a profile or a goal exists.
 */
namespace Taltedex.Core.QuickActions;

using System.Collections.Generic;

public static class FavoritePresets
{
    /// <summary>
    /// Lists the presets in the order they are offered. A new preset must also be added to each
    /// switch below, or it falls through to the Command Center branches.
    /// </summary>
    public static readonly FavoritePreset[] All =
    [
        FavoritePreset.CommandCenter, FavoritePreset.DailyFocus,
        FavoritePreset.VoiceFirst, FavoritePreset.BuilderOps,
    ];

    /// <summary>
    /// Gives the stored key; any unlisted value, CommandCenter included, maps to "commandCenter".
    /// </summary>
    public static string Raw(this FavoritePreset preset) => preset switch
    {
        FavoritePreset.DailyFocus => "dailyFocus",
        FavoritePreset.VoiceFirst => "voiceFirst",
        FavoritePreset.BuilderOps => "builderOps",
        _ => "commandCenter",
    };

    public static string Title(this FavoritePreset preset) => preset switch
    {
        FavoritePreset.DailyFocus => "Daily Focus",
        FavoritePreset.VoiceFirst => "Voice & Capture",
        FavoritePreset.BuilderOps => "Builder & Ops",
        _ => "Command Center",
    };

    /// <summary>
    /// Unlike the other lookups, this one names CommandCenter explicitly, and its fallback is an
    /// empty string.
    /// </summary>
    public static string Subtitle(this FavoritePreset preset) => preset switch
    {
        FavoritePreset.CommandCenter => "Needs You, Today\u2019s tasks, live bot, quick strip, and status.",
        FavoritePreset.DailyFocus => "Today\u2019s tasks, active goal, quick capture, and voice.",
        FavoritePreset.VoiceFirst => "One-tap Memo, Talk, Quick Ask, and Add Task.",
        FavoritePreset.BuilderOps => "Gateway status, Usage, Kanban, Jobs, Terminal, and Changes.",
        _ => "",
    };

    public static string Symbol(this FavoritePreset preset) => preset switch
    {
        FavoritePreset.DailyFocus => "sun.max.fill",
        FavoritePreset.VoiceFirst => "waveform",
        FavoritePreset.BuilderOps => "terminal.fill",
        _ => "square.grid.2x2.fill",
    };

    /// <summary>
    /// The ready-made tiles this preset places, in order. <paramref name="bot"/> is the active profile
    /// (its tiles are omitted when there is none) and <paramref name="goal"/> the current goal
    /// (omitted when there isn't one). <paramref name="pageId"/> defaults to "main"; pass anything
    /// else to stamp the tiles for that page.
    /// </summary>
    public static IReadOnlyList<QuickTile> Tiles(
        this FavoritePreset preset, (string Id, string Name)? bot,
        (string Id, string Name)? goal = null, string pageId = "main")
    {
        // The main page is kept as a null PageId, so both an empty pageId and "main" yield null,
        // while any other value, such as "work", becomes each tile's PageId.
        var pId = string.IsNullOrEmpty(pageId) || pageId == "main" ? null : pageId;
        QuickTile Stamp(QuickTile tile) => tile with { PageId = pId };
        // Binds a tile to the profile's Id and Name when there is a profile; without one it only
        // stamps the page.
        QuickTile ForBot(QuickTile tile) =>
            bot is not { } b ? Stamp(tile) : Stamp(tile) with { Bot = b.Id, BotName = b.Name };

        switch (preset)
        {
            case FavoritePreset.CommandCenter:
            {
                var tiles = new List<QuickTile>();
                // With a profile the board opens with a strip of four Mini tiles, and the Task
                // tile in it is stamped but not bound to the profile.
                if (bot is not null)
                {
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.Memo, name: "Memo", size: QuickTileSize.Mini)));
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.Talk, name: "Talk", size: QuickTileSize.Mini)));
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.QuickAsk, name: "Ask", size: QuickTileSize.Mini))
                                 with { Flag = true });
                    tiles.Add(Stamp(QuickTile.Create(QuickTileKind.AddTask, name: "Task", symbol: "plus.circle.fill",
                                 size: QuickTileSize.Mini)));
                }
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.NeedsYou, name: "Needs You", size: QuickTileSize.Wide)));
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.Tasks, name: "Today", size: QuickTileSize.Wide))
                             with { TaskView = "today", TaskViewName = "Today" });
                // Worked count: with a profile this branch returns nine tiles (four Mini, Needs
                // You, Today, the bot card, Gateway and Usage); without one it returns four.
                if (bot is { } commandCenterBot)
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.BotCard, name: commandCenterBot.Name,
                                 size: QuickTileSize.Wide)));
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.GatewayStatus, name: "Gateway",
                                 size: QuickTileSize.Small)));
                // Sets Days to 7, the same value the BuilderOps usage tile uses.
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.UsageWindow, name: "Usage", size: QuickTileSize.Small))
                             with { Days = 7 });
                return tiles;
            }

            case FavoritePreset.DailyFocus:
            {
                var tiles = new List<QuickTile>();
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.Tasks, name: "Today", size: QuickTileSize.Large))
                               with { TaskView = "today", TaskViewName = "Today" });
                // The goal tile carries the goal's Id and Name and uses the Name as its label;
                // without a goal this branch returns four tiles instead of five.
                if (goal is { } currentGoal)
                    tiles.Add(Stamp(QuickTile.Create(QuickTileKind.Goal, name: currentGoal.Name, size: QuickTileSize.Wide))
                                 with { GoalId = currentGoal.Id, GoalName = currentGoal.Name });
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.NeedsYou, name: "Needs You", size: QuickTileSize.Wide)));
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.AddTask, name: "Add Task", size: QuickTileSize.Small)));
                // The last Small slot is a profile-bound voice memo when a profile exists and a
                // search tile otherwise, so the tile count here depends only on the goal.
                if (bot is not null)
                    tiles.Add(ForBot(
                        QuickTile.Create(QuickTileKind.Memo, size: QuickTileSize.Small)));
                else
                    tiles.Add(Stamp(QuickTile.Create(QuickTileKind.Search, size: QuickTileSize.Small)));
                return tiles;
            }

            case FavoritePreset.VoiceFirst:
            {
                var tiles = new List<QuickTile>();
                // All five profile tiles sit behind this check; without a profile only Add Task
                // and Search remain, giving two tiles instead of seven.
                if (bot is { } voiceBot)
                {
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.Memo, name: "Voice Memo",
                                 size: QuickTileSize.Small)));
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.Talk, name: "Talk", size: QuickTileSize.Small)));
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.QuickAsk, name: "Quick Ask",
                                 size: QuickTileSize.Wide)) with
                              { Flag = true });
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.NewChat, name: "New Chat",
                                 size: QuickTileSize.Wide)) with
                              { Flag = true });
                    tiles.Add(ForBot(QuickTile.Create(QuickTileKind.BotCard, name: voiceBot.Name,
                                 size: QuickTileSize.Wide)));
                }

                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.AddTask, size: QuickTileSize.Small)));
                tiles.Add(Stamp(QuickTile.Create(QuickTileKind.Search, size: QuickTileSize.Small)));
                return tiles;
            }

            // BuilderOps and any unlisted preset share this fixed list of six tiles, which ignores
            // bot and goal; the two Page tiles open the "terminal" and "review" pages under the
            // labels Terminal and Changes.
            case FavoritePreset.BuilderOps:
            default:
                return
                [
                    Stamp(QuickTile.Create(QuickTileKind.GatewayStatus, name: "Gateway Status",
                        size: QuickTileSize.Wide)),
                    Stamp(QuickTile.Create(QuickTileKind.UsageWindow, name: "7-Day Usage",
                        size: QuickTileSize.Wide)) with
                        { Days = 7 },
                    Stamp(QuickTile.Create(QuickTileKind.Jobs, name: "Upcoming Jobs", size: QuickTileSize.Wide)),
                    Stamp(QuickTile.Create(QuickTileKind.KanbanQuick, name: "Kanban",
                        size: QuickTileSize.Wide)),
                    Stamp(QuickTile.Create(QuickTileKind.Page, name: "Terminal", symbol: "apple.terminal.fill",
                        color: QuickTileColor.Gray, size: QuickTileSize.Small)) with
                    { Page = "terminal", PageName = "Terminal" },
                    Stamp(QuickTile.Create(QuickTileKind.Page, name: "Changes", symbol: "plus.forwardslash.minus",
                        color: QuickTileColor.Green, size: QuickTileSize.Small)) with
                    { Page = "review", PageName = "Changes" },
                ];
        }
    }
}
