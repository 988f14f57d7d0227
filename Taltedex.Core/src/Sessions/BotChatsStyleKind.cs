/*
 * Lists the line styles the bot chats list can draw between its rows.
 */
namespace Taltedex.Core.Sessions;

/// <summary>How the bot chats list draws the links between its rows.</summary>
public enum BotChatsStyleKind
{
    Branch,
    Arrows,
    Splines,
    Quill,
    Dots,
    Rail,
    Line,
    Dividers,
    None
}
