/*
 * Declares the phases a Telegram pairing page moves through and the async relay calls for
 * starting, polling, applying and cancelling a pairing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Taltedex.Core.BotPages;

public sealed partial class TelegramSetup
{
    // The phase the page renders; Notice carries what the last refused call said while the phase stays where it was.
    public abstract record Phase
    {
        public sealed record Idle : Phase;
        public sealed record Starting : Phase;
        public sealed record Waiting(TelegramSetupStart Start) : Phase;
        /// <summary>
        /// Finish applies the allowed user IDs only from this phase.
        /// </summary>
        public sealed record Ready(string BotUsername, string OwnerUserId) : Phase;
        public sealed record Applying : Phase;
        public sealed record Applied(TelegramSetupApplied Result) : Phase;
        public sealed record Expired : Phase;
        public sealed record Failed(string Reason) : Phase;
    }

    /// <summary>
    /// Cancel takes no token because it runs after the page has already moved on.
    /// </summary>
    public sealed record Calls(
        System.Func<System.Threading.CancellationToken, Task<TelegramSetupStart>> Start,
        System.Func<string, System.Threading.CancellationToken, Task<TelegramSetupStatus>> Status,
        System.Func<string, IReadOnlyList<string>, System.Threading.CancellationToken, Task<TelegramSetupApplied>> Apply,
        System.Func<string, Task> Cancel);
}
