using IxdaZo.Features.Insights;

namespace IxdaZo.Features.BotPages;

/// <summary>Page that hosts the webhooks screen.</summary>
public sealed class WebhooksPage : PageHost
{
    /// <summary>
    /// The page always opens on a new webhooks model, and the argument is ignored.
    /// </summary>
    protected override Screen First(object? argument) => new WebhooksModel();
}
