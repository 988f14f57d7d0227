using System;

namespace Taltedex.Core.Groups;

/// <summary>
/// A typing declaration relayed to a group room's members.
/// </summary>
/// <param name="Sender">Who is typing.</param>
/// <param name="Label">The customary label pack for that person's typing line.</param>
public sealed record RoomTyping(ChatSender Sender, string Label);

/// <summary>
/// Why a group room withheld an outbound message. Each case carries exactly the field it names.
/// </summary>
public abstract record RoomSendRefusal
{
    /// <summary>A slash command, which a room never relays; the host routes those as commands.</summary>
    public sealed record SlashCommand : RoomSendRefusal;

    /// <summary>The room has no members to carry the message.</summary>
    /// <param name="Room">The room named in the refused action.</param>
    public sealed record NoMembers(string Room) : RoomSendRefusal;
}

/// <summary>
/// A group name is already taken.
/// </summary>
public sealed class GroupNameTakenException : Exception
{
    public GroupNameTakenException(string name)
        : base(name.Length == 0 ? "Give the group chat a name." : $"There’s already a group chat named “{name}”.")
        => Name = name;

    /// <summary>The name the room refused.</summary>
    public string Name { get; }
}

/// <summary>
/// The committed outcome of sending into a group room. Each case carries exactly the field it
/// names, so a message id never pairs with a send that produced none.
/// </summary>
public abstract record GroupSendOutcome
{
    /// <summary>The room accepted the message; <paramref name="EntryId"/> is the real hub log position.</summary>
    /// <param name="EntryId">The hub log position of the posted message.</param>
    public sealed record Sent(string EntryId) : GroupSendOutcome;

    /// <summary>The room withheld the message and why.</summary>
    /// <param name="Refusal">The reason the room refused.</param>
    public sealed record Refused(RoomSendRefusal Refusal) : GroupSendOutcome;

    /// <summary>The host's composition declined before any routing. Nothing was sent.</summary>
    public sealed record Ignored : GroupSendOutcome
    {
        /// <summary>The single shared instance, since the case carries no data.</summary>
        public static readonly Ignored Instance = new();
    }
}
