namespace IxdaZo.Features.Questions;

/// <summary>The buttons of an approval card: the four answers, and Dismiss for an expired request.</summary>
internal enum ApprovalButton { Run, Reject, Session, Always, Dismiss }
