using Taltedex.Core.Bots;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.BotPages
{
    /// <summary>Bring existing conversation history across instead of starting empty.</summary>
    public sealed class ImportSessionsPage : PageHost
    {
        /// <summary>
        /// Every visit starts on a fresh ImportList; the argument is ignored.
        /// </summary>
        protected override Screen First(object argument) => new ImportList();
    }
}
