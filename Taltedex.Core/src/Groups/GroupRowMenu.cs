namespace Taltedex.Core.Groups;

using Taltedex.Core.Bots;

/// The group-chat list's long-press actions.
///
/// Group Info opens an established chat's overview; Pin stays for a hidden
/// chat only while it is pinned. Hiding a group chat moves the entire row
/// between Group Chats and Hidden, and is reversible. A pending row offers
/// only pin, unread and remove. Delete Group Chat comes last, set apart, and
/// is disabled while the gateway is offline.
public static class GroupRowMenu
{
    /// The subtitle a Hidden header wears, and the permanent line a hidden chat's
    /// menu closes with: the one word the two must share, because the line is what
    /// explains the header (see HiddenLabel, HiddenWayBack).
    public const string HiddenLabel = "Hidden";

    /// How to get a hidden chat back.
    public const string HiddenWayBack = "Find it under Hidden, below your bots.";

    /// The mute durations a group mute offers: one hour, eight hours, a week,
    /// always.
    public static readonly IReadOnlyList<MuteChoice> MuteDurations =
        [MuteChoice.Hour, MuteChoice.Hours8, MuteChoice.Week, MuteChoice.Always];

    /// <summary>
    /// writable affects only Delete. Every other action is built the same whether online or not.
    /// </summary>
    public static IReadOnlyList<GroupMenuItem> Items(
        GroupRowModel room,
        bool writable
    )
    {
        // A pending row returns early, with no info, mute, hide or delete.
        if (room.Pending)
        {
            return
            [
                new("pin", room.Pinned ? "Unpin" : "Pin"),
                new("unread", room.Unread
                    ? PendingGroupCreation.MarkAsReadAction
                    : PendingGroupCreation.MarkAsUnreadAction),
                new("remove", PendingGroupCreation.RemoveAction) { Destructive = true },
            ];
        }

        // Group Info always comes first for an established chat.
        var items = new List<GroupMenuItem>
        {
            new("info", GroupInfoWords.Title),
        };
        // A hidden, unpinned chat gets no Pin. A hidden, pinned one keeps it so it can be
        // unpinned.
        if (!room.Hidden || room.Pinned)
        {
            items.Add(new("pin", room.Pinned ? "Unpin" : "Pin"));
        }

        // Unmute offers no durations.
        items.Add(room.Muted
            ? new("mute", "Unmute")
            // A group mute is never brief.
            : new("mute", "Mute") { Durations = MuteDurations });
        items.Add(new("unread", room.Unread ? "Mark as Read" : "Mark as Unread"));
        items.Add(new("hide", room.Hidden ? "Show in Bots" : "Hide"));
        // Always added last.
        items.Add(new("delete", GroupManageWords.DeleteAction)
        {
            Destructive = true,
            // Disabled, with the reason beneath it, while the gateway is offline.
            Enabled = writable,
            Subtitle = writable ? null : GroupManageWords.Offline,
            // Apart from the rest, as the one destructive action.
            Separated = true,
        });
        return items;
    }
}
