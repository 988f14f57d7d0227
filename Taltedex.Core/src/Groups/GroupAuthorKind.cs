namespace Taltedex.Core.Groups;

/// <summary>Who wrote a group message: the local user, a member bot, or a person from
/// elsewhere. Only User and Member travel on the wire (<see cref="GroupAuthor.Wire"/>).</summary>
public enum GroupAuthorKind
{
    User,
    Member,
    Person
}
