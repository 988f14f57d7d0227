using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Chat;

// Addressing and labels of the chat's attention cards, and the wrapper that continues in a new chat.
public static class ComposerNotices
{
    // The cards chat shows.
    public const string ProblemId = "chat.problem";
    /// <summary>
    /// With Part these give addresses such as "chat.ownerWait.action".
    /// </summary>
    public const string OwnerWaitId = "chat.ownerWait";
    public const string SendFailureId = "chat.sendFailure";

    // Part vocabulary inside a card.
    public const string TitlePart = "title";
    /// <summary>
    /// These are combined with a card id through Part.
    /// </summary>
    public const string BodyPart = "body";
    public const string ActionPart = "action";
    public const string CopyPart = "copy";
    public const string ClosePart = "close";
    public const string CopyTitle = "Copy";

    // The one name a card's dismissal is announced under.
    public const string CloseName = "Close";

    public const string NewChatFailed = "Couldn’t open a new chat.";

    // A card's id and the part of it.
    public static string Part(string cardId, string part) => cardId + "." + part;

    // One label per primary remedy.
    public static string ActionTitle(SessionProblemPrimary primary) => primary switch
    {
        SessionProblemPrimary.ChooseModel => "Choose a Model",
        SessionProblemPrimary.TryAgain => "Try Again",
        SessionProblemPrimary.NewChat => "Continue in New Chat",
        _ => throw new ArgumentOutOfRangeException(nameof(primary)),
    };

    // The ordered buttons: the primary first, and Copy second when there is text to copy.
    public static IReadOnlyList<string> Buttons(string action, string copyText) =>
        copyText is null ? new[] { action } : new[] { action, CopyTitle };

    /// <summary>
    /// ActionTitle throws for any primary other than the three listed. An empty CopyText still gets
    /// a Copy button; only null omits it.
    /// </summary>
    public static IReadOnlyList<string> Buttons(SessionProblem problem) =>
        Buttons(ActionTitle(problem.Primary), problem.CopyText);

    /// <summary>
    /// A straight pass-through to NewChatCommand.Start with the arguments in the same order.
    /// </summary>
    public static Task ContinueInNewChat(string profile, string composerText,
        Func<string, bool> knowsBot, Func<string, Task<string>> create,
        Action<NewChatOpening> open, Action<Exception> failed) =>
        NewChatCommand.Start(profile, composerText, knowsBot, create, open, failed);
}
