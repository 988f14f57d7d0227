/*
 * Starts a new chat for the route's bot and project, then sends the route's message into that
 * chat. A blank message starts no chat at all.
 */
using Taltedex.Core.QuickActions;
using IxdaZo.Features.Bots;
using System.Threading.Tasks;

namespace IxdaZo.Features.QuickActions;

public sealed partial class QuickActionsPage
{
    async Task NewChatAsync(ListsHub hub, Taltedex.Core.QuickActions.QuickTileRoute.NewChat r)
    {
        if (!string.IsNullOrWhiteSpace(r.Message))
        {
            var chatId = await hub.Sessions.NewChatAsync(r.Bot, r.Project);
            QuickActionsFeature.SendInOpenChat(r.Bot, chatId, r.Message);
        }
    }
}
