/*
 * Runs a task panel's write steps against the board captured when each step starts. Start refuses
 * a key that is already busy or a read-only gateway, marks the key busy and launches Go. Go awaits
 * the write, reports a failure with a retry or a notice, runs Done, frees the key, chains Next and
 * rereads the task and board. Task-level effects happen only while the host's context still equals
 * the one captured at start.
 */
namespace Taltedex.Core.Kanban;

public sealed record KanbanDetailContext(string TaskId, string Board, int Epoch);

public sealed record KanbanDetailStep(
    string Key,
    Func<string, Task> Write,
    Action? Done = null,
    KanbanDetailStep? Next = null);

public sealed class KanbanDetailWrites
{
    private IKanbanDetailHost host;

    public KanbanDetailWrites(IKanbanDetailHost host)
    {
        this.host = host;
    }

    /// <summary>
    /// Record equality compares TaskId, Board and Epoch, and any difference means the panel has
    /// left the task the write began on.
    /// </summary>
    public bool Holds(KanbanDetailContext at)
    {
        return host.Now == at;
    }

    public KanbanDetailStart Run(KanbanDetailStep step)
    {
        return Start(step, out _);
    }

    public KanbanDetailStart Start(KanbanDetailStep step, out Task course)
    {
        course = Task.CompletedTask;
        if (host.Busy.Contains(step.Key))
        {
            return KanbanDetailStart.Busy;
        }
        if (host.ReadOnly)
        {
            host.Notice("Changes are off for this gateway.");
            return KanbanDetailStart.ReadOnly;
        }

        KanbanDetailContext at = host.Now;
        int opened = host.Opened;
        host.Busy.Add(step.Key);
        host.Changed();
        course = Go(step, at, opened);
        return KanbanDetailStart.Started;
    }

    private async Task Go(KanbanDetailStep step, KanbanDetailContext at, int opened)
    {
        bool sent = false;
        try
        {
            await step.Write(at.Board);
            sent = true;
        }
        catch (Exception e)
        {
            string reason = KanbanRest.Reason(e);
            if (Holds(at))
            {
                host.Log("task write " + step.Key + " failed");
                string? failure = KanbanWriteWords.FailureTitle(step.Key);
                if (failure != null)
                {
                    // The retry goes through Run again, so it rechecks busy and read-only and
                    // captures a fresh context.
                    host.Alert(failure, reason, () =>
                    {
                        if (Holds(at))
                        {
                            Run(step);
                        }
                        else
                        {
                            host.Log("task write " + step.Key
                                   + ": Try Again dropped, the panel left the task");
                        }

                        return Task.CompletedTask;
                    });
                }
                else
                {
                    host.Notice(reason);
                }
            }
            else
            {
                host.Log("task write " + step.Key + " failed after the panel left the task");
            }
        }

        if (sent && Holds(at))
        {
            step.Done?.Invoke();
        }
        // The key is released only if the panel's opening count is unchanged, so a key held under
        // a later opening is not removed by this write.
        if (opened == host.Opened && host.Busy.Remove(step.Key))
        {
            host.Changed();
        }
        if (sent)
        {
            KanbanDetailStep? next = step.Next;
            if (next != null)
            {
                if (Holds(at))
                {
                    Run(next);
                }
                else
                {
                    // Once the panel has left the task, the remaining steps are written without
                    // busy marks, alerts or Done callbacks.
                    await Quietly(next, at);
                }
            }
        }
        if (Holds(at))
        {
            await host.ReadTask();
        }
        await host.ReadBoard();
    }

    /// <summary>
    /// A failure is only logged and ends the chain, so no later step runs after one fails.
    /// </summary>
    private async Task Quietly(KanbanDetailStep step, KanbanDetailContext at)
    {
        try
        {
            await step.Write(at.Board);
        }
        catch (Exception)
        {
            host.Log("task write " + step.Key + " failed after the panel left the task");
            return;
        }

        KanbanDetailStep? next = step.Next;
        if (next != null)
        {
            await Quietly(next, at);
        }
    }
}
