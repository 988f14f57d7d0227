namespace Taltedex.Core.Coding;

/// <summary>What a row of a PR card's action menu does.</summary>
public enum PullRequestQuickAction
{
    AskBotToFixCI,
    AskBotToFixReview,
    Merge,
    Approve,
    RequestChanges,
    Checkout,
    OpenInBrowser,
    OpenChat,
    MarkClosed,
    Reopen,
}
