namespace Taltedex.Core.Chat;

/// <summary>How a send ended.</summary>
public enum SendOutcome
{
    /// <summary>The gateway took the prompt.</summary>
    Sent,
    /// <summary>It may have gone out, but no answer said so; the bubble stays, marked unconfirmed.</summary>
    Unconfirmed,
    /// <summary>Withdrawn before it went out (a stop); the text went back to the composer.</summary>
    NotSent,
    /// <summary>The gateway, or the wait for the chat's owner, refused it; the text went back to the composer.</summary>
    Refused,
    /// <summary>There was no connection to send on; the text went back to the composer.</summary>
    NotConnected
}
