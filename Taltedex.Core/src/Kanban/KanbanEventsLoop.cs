/*
 * The board's event tail: dials the socket with the board and the resume cursor, hands every
 * frame on, and reconnects from the last cursor after a drop. Each failed try doubles the wait,
 * from the timing's RetryDelay up to RetryCap; a frame resets it. The tail ends for good only when
 * EndingFor says the gateway has no event route (Unsupported) or refused it (PolicyViolation).
 */
namespace Taltedex.Core.Kanban;

/// <summary>One batch of live events for a board: the tasks they name, none for board-wide ones.</summary>
public sealed record KanbanLiveBatch(string Board, IReadOnlyList<string> TaskIds);

public sealed class KanbanEventsLoop(
    Func<IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task<IKanbanEventsSocket>> dial,
    KanbanStoreTiming timing)
{
    /// <summary>The resume point: the last cursor a frame handed back.</summary>
    public long? Cursor { get; private set; }

    /// <summary>Runs until <paramref name="ct"/> is cancelled or the gateway refuses the tail.</summary>
    /// <param name="live">Told true once a socket is open, false when it drops.</param>
    /// <returns>Why the tail ended; Retry when it was cancelled.</returns>
    public async Task<KanbanEventsWire.EndingKind> RunAsync(string board, long? since,
        Action<KanbanEventsWire.Frame> frame, Action<bool> live, CancellationToken ct)
    {
        Cursor = since;
        var wait = timing.RetryDelay;
        while (!ct.IsCancellationRequested)
        {
            IKanbanEventsSocket? socket = null;
            try
            {
                socket = await dial(KanbanEventsWire.Query(board, Cursor), ct).ConfigureAwait(false);
                if (socket.RefusedStatus is null) live(true);
                while (true)
                {
                    var text = await socket.ReceiveAsync(ct).ConfigureAwait(false);
                    // A clean close from the server reconnects from the cursor.
                    if (text is null) break;
                    if (KanbanEventsWire.Parse(text) is not { } f) continue;
                    if (f.Cursor is { } c) Cursor = c;
                    wait = timing.RetryDelay;
                    frame(f);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception)
            {
                // A drop, a refused handshake or a failed dial: judged below by what the socket saw.
            }
            finally
            {
                socket?.Close();
                live(false);
            }
            var ending = KanbanEventsWire.EndingFor(socket?.CloseCode, socket?.RefusedStatus);
            if (ending != KanbanEventsWire.EndingKind.Retry) return ending;
            try { await Task.Delay(wait, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, timing.RetryCap.Ticks));
        }
        return KanbanEventsWire.EndingKind.Retry;
    }
}
