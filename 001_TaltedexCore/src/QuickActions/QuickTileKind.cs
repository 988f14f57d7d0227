/*
 * Nine quick tile kinds, with NewChat first at zero.
 */
namespace Taltedex.Core.QuickActions;

public enum QuickTileKind
{
    NewChat,
    Memo,
    Talk,
    Send,
    OpenChat,
    AddTask,
    RunJob,
    Page,
    Search
}
