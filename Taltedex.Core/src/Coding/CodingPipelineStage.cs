namespace Taltedex.Core.Coding;

/// <summary>
/// The ordered stages every session moves through on its way from prompt to merge. The declaration
/// order is the display order of the pipeline.
/// </summary>
public enum CodingPipelineStage
{
    /// <summary>
    /// The session came back blocked — a finished failure or something the bot needs with you. The
    /// top priority bucket: these are the sessions a glance should land on first.
    /// </summary>
    NeedsAttention,

    /// <summary>
    /// The bot is actively fixing — checks are still running, so the session is not done yet even
    /// when a failure verdict has already landed. The human is a passenger here, not a gate.
    /// </summary>
    ChecksRunning,

    /// <summary>
    /// The bot's review came back with nothing wrong and the human has not looked yet.
    /// </summary>
    ReadyToMerge,

    /// <summary>
    /// A PR exists and is waiting on somebody to act — a flawed or assigned-to-human verdict, or a
    /// session that ended without a clean handoff. A human needs to look at it, but nothing has
    /// gone wrong.
    /// </summary>
    InReview,

    /// <summary>
    /// A PR is open but still a draft, and nothing has come back for it yet.
    /// </summary>
    Drafting,

    /// <summary>
    /// The work landed on its base branch. A fact, not a judgement — the session is over.
    /// </summary>
    Merged,

    /// <summary>
    /// The PR was closed without merging. A fact, not a judgement — the session is over.
    /// </summary>
    Closed,
}
