/*
 * A PageHost whose first screen is always a new MessagingModel.
 */
using IxdaZo.Shell;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.BotPages;

public sealed class MessagingPage : PageHost
{
    protected override Screen First(object? argument) => new MessagingModel();
}
