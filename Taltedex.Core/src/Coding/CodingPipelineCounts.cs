namespace Taltedex.Core.Coding;

/// <summary>
/// Sidebar badge counts for the Coding pipeline. A display type the Sessions screen binds straight
/// onto its sidebar badges.
/// </summary>
/// <param name="Total">Every session in the pipeline, regardless of stage.</param>
/// <param name="NeedsAttention">Sessions the bot's review has flagged and a human still needs to look at.</param>
/// <param name="ReadyToMerge">Sessions whose review came back clean — one tap away from merged.</param>
/// <param name="InReview">Sessions whose PR is waiting on somebody to check it.</param>
/// <param name="ChecksRunning">Sessions whose PR is open and whose checks are still running.</param>
/// <param name="Draft">Sessions whose PR exists but is still a draft, with nothing else said about it yet.</param>
/// <param name="Merged">Sessions whose PR landed on its base branch.</param>
/// <param name="Closed">Sessions whose PR was closed without merging.</param>
/// <param name="OpenPRs">Sessions with a PR not yet merged or closed.</param>
/// <param name="NeedsYou">Sessions with a question for the human outstanding.</param>
/// <param name="Unread">Sessions with turns the human has not opened since the bot last wrote.</param>
/// <param name="Working">Sessions whose bot is mid-turn right now.</param>
public sealed record CodingPipelineCounts(
    int Total,
    int NeedsAttention,
    int ReadyToMerge,
    int InReview,
    int ChecksRunning,
    int Draft,
    int Merged,
    int Closed,
    int OpenPRs,
    int NeedsYou,
    int Unread,
    int Working);
