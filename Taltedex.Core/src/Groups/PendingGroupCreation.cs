namespace Taltedex.Core.Groups;

/// <summary>The words of a group chat still being created: its row has no info, mute, hide or
/// delete yet, only these.</summary>
public static class PendingGroupCreation
{
    public const string MarkAsReadAction = "Mark as Read";
    public const string MarkAsUnreadAction = "Mark as Unread";
    /// <summary>Drops the pending row; nothing was written for it yet.</summary>
    public const string RemoveAction = "Remove";
}
