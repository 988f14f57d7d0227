using System;
using Taltedex.Core.Questions;

namespace Taltedex.Core.Notifications;

/// Words an answer speaks back when it cannot land.
public static class LocalApprovalWords
{
    public const string Gone = "That request was already answered or had expired.";

    /// The word a successful answer speaks: "Approved" or "Denied".
    public static string Sent(bool approve) => approve ? "Approved" : "Denied";
    /// <summary>
    /// The title names the action tried, so a failed deny never reads as a failed approve.
    /// </summary>
    public static string Title(bool approve) => approve ? "Couldn’t Approve" : "Couldn’t Deny";

    /// The words an answer speaks back once it has gone nowhere. Only an outage keeps its own words.
    public static string Reason(Exception error) => error is PromptAnswerException { Offline: true } offline ? offline.Message : NotSent;
    /// <summary>
    /// Every failure except an offline PromptAnswerException gets this text, so other exception
    /// messages never reach the user.
    /// </summary>
    public static readonly string NotSent =
        "Your answer didn’t reach Taltedex. Click Run or Reject on the card in the chat to try again.";
}
