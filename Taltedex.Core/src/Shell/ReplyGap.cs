namespace Taltedex.Core.Shell;

/// <summary>
/// An answer that couldn’t be delivered, with the reason as its message.
/// </summary>
public sealed class ReplyGap(string reason) : Exception(reason);
