namespace Taltedex.Core.Gateways;

/// <summary>
/// The chat a gateway had open last: a bot's own chat (<paramref name="BotChat"/>, by its
/// profile) or a stored session (<paramref name="StoredId"/> under its profile).
/// <paramref name="Origin"/> names the list it came from ("bots" or "sessions").
/// </summary>
public sealed record RememberedChat(string Origin, string Profile, string? StoredId, bool BotChat, string? Title);
