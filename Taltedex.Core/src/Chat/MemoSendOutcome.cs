namespace Taltedex.Core.Chat;

/// <summary>How a voice memo's send ended, as <see cref="ChatSession.MemoSendFinished"/> records it.</summary>
public enum MemoSendOutcome
{
    Acknowledged,
    Unconfirmed,
    Refused,
    Withdrawn
}
