namespace Taltedex.Core.Groups;

/// The group-bot member surface's counts and prompts. The same two limits as
/// Create Group Chat: 2–6 bots.
public static class GroupJoinRules
{
    /// The scope line that anchors Joins and every "why" — for a bot and for
    /// the per-bot Mentions screen alike.
    public const string Intro = "A bot can be in several group chats.";

    public const string NewName = "New group chat…";

    public const string CreateAndJoin = "Create and Join";

    /// <summary>
    /// It may run only when the bot is in at least one group and every group has more than 2 bots.
    /// Counts [3, 4] allow it. Counts [3, 2] or none refuse it.
    /// </summary>
    public const string RemoveAll = "Remove from All Group Chats";

    public const string RemoveAllMessage = "The group chats and their history are kept.";

    /// <summary>
    /// The two refusals never overlap: Full needs a non-member and Floor a member. Not in at 6
    /// gives Full. In at 2 gives Floor. In at 6 gives Open, since leaving is allowed.
    /// </summary>
    public enum State
    {
        Open,
        /// Joining this one would take the group chat past 6 bots.
        Full,
        /// Toggling this one would leave the group chat with one bot.
        Floor,
    }

    /// Toggling a bot now writes immediately, so a change that cannot be made is
    /// refused before the write — at 6 in, or at 2 while in, the same limits the
    /// create sheet enforces — and the row says why instead of changing nothing.
    public static State Of(bool member, int count) =>
        !member && count >= 6
            ? State.Full
            : member && count <= 2
                ? State.Floor
                : State.Open;

    /// The row's second line: how full this group chat is once its change takes
    /// effect — its bot count, or the reason its toggle is currently refused.
    public static string Subtitle(bool member, int count) =>
        Of(member, count) switch
        {
            State.Full => "Full (6 bots)",
            State.Floor => "Needs at least 2 bots",
            _ => GroupRowWords.Bots(count),
        };

    /// Whether the Remove-all command may run: the bot is in at least one
    /// group chat, and every one of them keeps at least 2 bots without it.
    public static bool CanRemoveAll(IReadOnlyCollection<int> memberCounts) =>
        memberCounts.Count > 0 && memberCounts.All(c => c > 2);

    /// The screen's line when a bot is in no shown group chats: the first step is
    /// different when nothing exists yet.
    public static string EmptyLine(string bot, bool anyRooms) =>
        anyRooms
            ? bot + " isn’t in any of these group chats yet. Turn one on, or name a new one."
            : bot + " isn’t in any group chats yet. Name one below to create it.";

    /// <summary>
    /// The bot's name, a middle dot, then "Groups".
    /// </summary>
    public static string Title(string bot) => bot + " · Groups";

    public static string RemoveAllTitle(string bot) =>
        "Remove " + bot + " from all group chats?";
}
