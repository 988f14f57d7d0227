/*
 * The host a task detail view calls back into: the current context, an opened count, a read-only
 * flag, a shared set of busy keys, change and notice calls, alerts carrying a retry action, task
 * and board reloads, and logging.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core.Rpc;

namespace Taltedex.Core.Kanban;

public interface IKanbanDetailHost
{
    KanbanDetailContext Now { get; }
    int Opened { get; }
    bool ReadOnly { get; }
    ISet<string> Busy { get; }
    void Changed();
    void Notice(string text);
    Task Alert(string title, string reason, Func<Task> retry);
    Task ReadTask();
    Task ReadBoard();
    void Log(string text);
}
