/*
 * Detail start results, and a string key-value preference store with get and set.
 */
using Taltedex.Core.Questions;

namespace Taltedex.Core.Kanban;

public enum KanbanDetailStart
{
    Started,
    Busy,
    ReadOnly
}

public interface IKanbanPrefs
{
    string Get(string key);
    void Set(string key, string value);
}
