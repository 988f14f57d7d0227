namespace Taltedex.Core.Drafts;

/// One message of the conversation a draft answers.
public sealed record DraftThreadMessage(string From, string When, string Text);
