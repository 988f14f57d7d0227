namespace Taltedex.Core.Gateways;

/// <summary>One bot of a gateway not in use, as its roster stood when the gateway was left:
/// enough to list it, and to tell what moved since.</summary>
public sealed record ParkedChat(string Bot, string Title, DateTimeOffset? LastActive);
