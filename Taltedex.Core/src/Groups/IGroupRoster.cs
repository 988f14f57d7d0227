namespace Taltedex.Core.Groups;

/// <summary>The installed bots as group rooms see them, to seat a room's members.
/// <see cref="BotStoreGroupRoster"/> reads them off the bot store.</summary>
public interface IGroupRoster
{
    /// <summary>Whether a roster has been read at all; before that, no member can be resolved.</summary>
    bool Loaded { get; }

    IReadOnlyList<GroupRosterProfile> Profiles { get; }
}
