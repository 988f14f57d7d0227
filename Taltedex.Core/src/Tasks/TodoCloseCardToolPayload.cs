namespace Taltedex.Core.Tasks;

/// <summary>
///     What rides in the close card's tool content: the task, its title, whether it was asked, the close
///     offer and the bot.
/// </summary>
public sealed record TodoCloseCardToolPayload(
    string TaskId,
    string Title,
    bool Asked,
    TodoCloseOffer Offer,
    string? Bot);
