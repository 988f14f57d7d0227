/*
 * Produces context-menu items that pin or unpin one kind of item in the shared quick-actions
 * store. Each public factory pairs a predicate that recognises an existing tile with a deferred
 * builder for a new one, then hands both to Make. Make reads the store once to choose the label
 * and icon. On click it finds a fallback assistant, toggles the tile through the rules helper and
 * reports the resulting state to the caller.
 */
using System.Linq;
using Taltedex.Core.QuickActions;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.QuickActions;

public static class FavoritesPinAction
{
    public static MenuFlyoutItem ForBot(string profile, string name, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.BotMatch(profile),
            () => QuickTile.Create(QuickTileKind.BotCard, null, name, null, null, false, QuickTileSize.Wide) with { Bot = profile, BotName = name },
            onToggled);
    public static MenuFlyoutItem ForRoom(string roomKey, string name, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.RoomMatch(roomKey),
            () => QuickTile.Create(QuickTileKind.GroupChat, null, name, null, null, false, QuickTileSize.Wide) with { RoomKey = roomKey, RoomName = name },
            onToggled);
    /// <summary>
    /// Sessions are matched by session id alone, so the same id under another profile counts as
    /// already pinned.
    /// </summary>
    public static MenuFlyoutItem ForSession(string profile, string sessionId, string title, string? botName = null, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.SessionMatch(sessionId),
            () => QuickTile.Create(QuickTileKind.ChatSession, null, title, null, null, false, QuickTileSize.Wide) with { Bot = profile, BotName = botName, SessionId = sessionId, SessionTitle = title },
            onToggled);
    /// <summary>
    /// Unlike the other kinds, dashboard tiles are Medium-sized and carry the optional symbol.
    /// </summary>
    public static MenuFlyoutItem ForDashboardTile(string pinId, string name, string? symbol = null, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.DashboardTileMatch(pinId),
            () => QuickTile.Create(QuickTileKind.DashboardTile, null, name, symbol, null, false, QuickTileSize.Large) with { Pin = pinId, PinName = name },
            onToggled);
    public static MenuFlyoutItem ForGoal(string goalId, string title, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.GoalMatch(goalId),
            () => QuickTile.Create(QuickTileKind.Goal, null, title, null, null, false, QuickTileSize.Wide) with { GoalId = goalId, GoalName = title },
            onToggled);
    public static MenuFlyoutItem ForJob(string jobKey, string title, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.JobMatch(jobKey),
            () => QuickTile.Create(QuickTileKind.JobCard, null, title, null, null, false, QuickTileSize.Wide) with { Job = jobKey, JobName = title },
            onToggled);
    public static MenuFlyoutItem ForTaskView(string viewKey, string title, System.Action<bool>? onToggled = null)
        => Make(
            FavoritesPinRules.TaskViewMatch(viewKey),
            () => QuickTile.Create(QuickTileKind.Tasks, null, title, null, null, false, QuickTileSize.Wide) with { TaskView = viewKey, TaskViewName = title },
            onToggled);

    /// <summary>
    /// The builder is only passed on as a delegate, so creating a menu item never constructs a
    /// tile.
    /// </summary>
    private static MenuFlyoutItem Make(System.Func<QuickTile, bool> match, System.Func<QuickTile> make, System.Action<bool>? onToggled)
    {
        // The state is read only here, so the text and icon show the store as it was when the item
        // was built and do not change after a click.
        var isOn = FavoritesPinRules.Contains(QuickActionsFeature.Store, match);
        var item = new MenuFlyoutItem
        {
            Text = isOn ? "Remove from Favorites" : "Add to Favorites",
            Icon = new FontIcon { Glyph = isOn ? "\uE735" : "\uE734" },
        };
        item.Click += (_, _) =>
        {
            // This is resolved at click time and is null when there is no hub, the roster is not
            // loaded or it has no rows. Otherwise it is the first row's id and display name.
            var resolved = IxdaZo.Features.Bots.ListsHub.Current?.Bots is { HasRoster: true } b
                ? b.Rows.FirstOrDefault() is { } r ? (r.Id, r.Model.DisplayName) : ((string, string)?)null
                : null;
            var nowOn = FavoritesPinRules.Toggle(
                QuickActionsFeature.Store, match, make, resolved, IxdaZo.Services.AppState.Client?.AccountId);
            // The callback receives the state returned by Toggle, where true means the item is now
            // pinned.
            onToggled?.Invoke(nowOn);
        };
        return item;
    }
}
