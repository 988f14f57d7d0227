/*
 * Pins and unpins tiles on the stored quick-tile list through one toggle that each surface calls
 * with its own match predicate and tile factory. Every toggle loads the list from the key-value
 * store, changes it and saves it back, so the store is the only state shared between calls. The
 * match helpers build the predicates that decide which stored tile counts as already pinned.
 */
namespace Taltedex.Core.QuickActions;

using System;
using System.Linq;
using Taltedex.Core.Composer;

/// <summary>
/// The single-tap pin toggles shared by the surfaces (chat menu, home carousel, + Add):
/// find the tile matching a predicate, remove it if present, otherwise mint a tile and append. The tile
/// factory and the match predicate are surface-specific; the find/remove/append and the
/// first-run seed are the same everywhere, so they live here.
/// </summary>
public static class FavoritesPinRules
{
    /// <summary>
    /// Reads the stored list as it is, without the first-run seed that Toggle applies, so on an
    /// empty board that was never seeded this returns false.
    /// </summary>
    public static bool Contains(IKeyValueStore store, Func<QuickTile, bool> match)
        => QuickTileStore.Load(store).Tiles.Any(match);

    /// <summary>
    /// True when <paramref name="match"/> matched nothing and the tile got created; false when an
    /// existing match was removed. <paramref name="firstBot"/> is the first-run seed for an
    /// otherwise empty board that has not been seeded yet.
    /// </summary>
    public static bool Toggle(
        IKeyValueStore store, Func<QuickTile, bool> match, Func<QuickTile> make,
        (string Id, string Name)? firstBot = null, string? gatewayId = null)
    {
        var list = QuickTileStore.Load(store);
        // The seed applies only when the board is empty, has never been seeded and a first bot is
        // given; the toggle then works on the list that ListToShow builds for that bot.
        if (list.Tiles.Count == 0 && !list.Seeded && firstBot is not null)
            list = QuickTileStore.ListToShow(list, firstBot).Item1;
        // Only the first matching tile is taken, and it is removed by its Id; the factory is never
        // called on this path.
        if (list.Tiles.FirstOrDefault(match) is { } existing)
        {
            list.Remove(existing.Id);
            QuickTileStore.Save(list, store, true);
            return false;
        }

        var tile = make();

        // Pinned from inside a configured page other than "main": anchor the new tile to that page
        // so it shows up where it was pinned.
        var current = QuickTileStore.CurrentPage(store);
        // A current page id that no longer exists among AllPages leaves the tile's PageId as the
        // factory set it.
        if (current != "main" && list.AllPages.Any(page => page.Id == current))
            tile = tile with { PageId = current };

        // Record the gateway that was open when the tile was pinned.
        if (!string.IsNullOrEmpty(gatewayId))
            tile = tile with { GatewayId = gatewayId };

        list.Add(tile);
        QuickTileStore.Save(list, store, true);
        return true;
    }

    /// A bot command row's target profile - one rule for recognizing a pinned bot.
    public static Func<QuickTile, bool> BotMatch(string profile)
        => t => t.Known is QuickTileKind.OpenChat or QuickTileKind.BotCard && t.Bot == profile;

    public static Func<QuickTile, bool> RoomMatch(string roomKey)
        => t => t.Known == QuickTileKind.GroupChat && t.RoomKey == roomKey;

    public static Func<QuickTile, bool> SessionMatch(string sessionId)
        => t => t.Known == QuickTileKind.ChatSession && t.SessionId == sessionId;

    public static Func<QuickTile, bool> DashboardTileMatch(string pinId)
        => t => t.Known == QuickTileKind.DashboardTile && t.Pin == pinId;

    public static Func<QuickTile, bool> GoalMatch(string goalId)
        => t => t.Known == QuickTileKind.Goal && t.GoalId == goalId;

    public static Func<QuickTile, bool> JobMatch(string jobKey)
        => t => t.Known is QuickTileKind.RunJob or QuickTileKind.JobCard && t.Job == jobKey;

    /// <summary>
    /// A Tasks tile with no TaskView counts as the "today" view, so TaskViewMatch("today") also
    /// matches such tiles.
    /// </summary>
    public static Func<QuickTile, bool> TaskViewMatch(string viewKey)
        => t => t.Known == QuickTileKind.Tasks && (t.TaskView ?? "today") == viewKey;
}
