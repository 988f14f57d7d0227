/*
 * Routes the bot face-change action to the head editor, handing it the bot's model and root.
 */
using IxdaZo.Features.Heads;
using IxdaZo.Shell;

using Taltedex.Core.Bots;

using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Bots;

public static class BotsFeature
{
    public static void Register()
    {
        BotActions.ChangeFace = (bot, root) => Heads.HeadsFeature.EditHead(bot.Model, root);
    }

}
