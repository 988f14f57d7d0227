/*
 * The pane to open at startup, Nothing by default.
 */
namespace Taltedex.Core.Shell;

public enum OpenPane
{
    Nothing,
    Place,
    BotChat,
    Chat
}
