namespace Taltedex.Core.Groups;

/// The words of group-chat management: failure titles, the delete
/// confirmation and the new-group entry points.
public static class GroupManageWords
{
    public const string DeleteMessage =
        "The group chat and its messages are removed. The bots and their own chats are kept. This can’t be undone.";

    public const string DeleteAction = "Delete Group Chat";

    /// <summary>
    /// Also the disabled reason for New Group Chat and for the row menu's Delete, so the three
    /// share one wording.
    /// </summary>
    public const string Offline = "Your gateway is offline";

    public const string NewGroupChat = "New Group Chat";

    public const string AddToGroupChat = "Add to Group Chat…";

    /// <summary>
    /// Failure titles become BotWriteException titles, which pages show verbatim.
    /// </summary>
    public static string CouldNotCreate(string name) => "Couldn’t Create " + name;

    public static string CouldNotRename(string name) => "Couldn’t Rename " + name;

    public static string CouldNotChangeBots(string name) =>
        "Couldn’t Change " + name + "’s Bots";

    public static string CouldNotChangeGroupChats(string bot) =>
        "Couldn’t Change " + bot + "’s Group Chats";

    public static string CouldNotDelete(string name) => "Couldn’t Delete " + name;

    /// <summary>
    /// Uses curly quotes around the name, like the other titles.
    /// </summary>
    public static string DeleteTitle(string name) => "Delete “" + name + "”?";

    /// Why New Group Chat is unavailable, or null when it can be used: the
    /// gateway must be online and at least 2 bots shown.
    public static string? NewGroupDisabledReason(int shownBots, bool online) =>
        !online
            ? Offline
            : shownBots >= 2
                ? null
                : "Needs at least 2 bots";
}
