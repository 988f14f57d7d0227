using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Kanban;

/// <summary>
/// Asks the gateway to dispatch a board's work shortly after a change, collapsing a burst of changes
/// to the same board into a single dispatch.
/// </summary>
public sealed class KanbanNudger(IPagesRest rest, TimeSpan? delay = null)
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, CancellationTokenSource> _timers = new();

    public TimeSpan Delay { get; } = delay ?? TimeSpan.FromMilliseconds(400);

    public void Nudge(string? board)
    {
        // A null board shares the "" key, so it is debounced as one board.
        var key = board ?? "";
        CancellationTokenSource cts;
        lock (_lock)
        {
            // Cancelling the pending delay means only the last nudge of a burst dispatches.
            if (_timers.TryGetValue(key, out var pending)) pending.Cancel();
            _timers[key] = cts = new CancellationTokenSource();
        }
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Delay, cts.Token);
                // The dispatch carries no token, so a later nudge can't cancel one already sent;
                // failures are swallowed.
                await rest.JsonAsync(HttpMethod.Post, $"{KanbanApi.Base}/dispatch", KanbanRest.Query(board), new JsonObject());
            }
            catch (Exception) { }
        });
    }
}
