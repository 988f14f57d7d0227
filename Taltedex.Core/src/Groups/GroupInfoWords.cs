namespace Taltedex.Core.Groups;

/// The group info page's words.
public static class GroupInfoWords
{
    public const string Title = "Group Info";

    public const string Members = "Members";

    public const string GroupChat = "Group Chat";

    public const string NameAndPhoto = "Name & Photo";

    public const string Notifications = "Notifications";

    public const string MuteNotifications = "Mute Notifications";

    public const string Organize = "Organize";

    public const string Pinned = "Pinned";

    public const string ShowInBots = "Show in Bots";

    /// <summary>
    /// The same text as GroupPickRules.FloorFooter. Change the two together.
    /// </summary>
    public const string Floor = "A group chat needs at least 2 bots, so none can be removed.";

    public const string OfflineFooter =
        "You can change this group chat again once your gateway is back.";

    public const string RenameIntro =
        "Rename the group chat or change its group photo. Members and history are kept.";

    public const string GroupName = "Group name";

    public static string Unread(bool unread) => unread ? "Mark as Read" : "Mark as Unread";

    /// At the two-bot floor no member can be removed, so the button only adds.
    public static string EditBots(bool floor) =>
        floor ? "Add Bots" : "Edit Bots";

    public static string MuteTile(bool muted) => muted ? "Unmute" : "Mute";

    /// The save button while its write — rename and, if changed, image — is
    /// in flight; with the page it stays disabled until the write settles.
    public static string SaveTitle(bool saving) => saving ? "Saving…" : "Save";

    /// The header's second line: an unsendable state the member pickers reason
    /// about, else how many bots the headcount counts.
    public static string Subtitle(GroupRowModel? row, int seats) =>
        row is not { Tone: not GroupRowWords.Tone.Secondary } ? GroupRowWords.Bots(seats) : row.Line;

    /// One member's line: where it runs for a bot on another gateway, its
    /// typing state while it is replying, its reason while it cannot be
    /// reached at all, else its role.
    public static string? MemberLine(GroupSeat seat, GroupRoom? room, string? role)
    {
        // Checked in order. A remote seat never shows Replying, and a replying seat never shows as
        // unreachable.
        if (seat.Remote)
        {
            return string.IsNullOrEmpty(seat.RemoteLabel)
                ? "On another gateway"
                : "On " + seat.RemoteLabel;
        }

        // Replying is shown only while the room runs and its turn carries this seat's name.
        if (room is { Running: true } && room.Turn?.Name == seat.Name)
        {
            return "Replying…";
        }

        if (seat.Missing)
        {
            return "Can’t reach this bot";
        }

        // An empty role gives no line at all.
        return string.IsNullOrEmpty(role) ? null : role;
    }

    /// <summary>
    /// The same two-bot floor as the picker's editing lock: 2 seats or fewer.
    /// </summary>
    public static bool IsFloor(int seats) => seats <= 2;
}
