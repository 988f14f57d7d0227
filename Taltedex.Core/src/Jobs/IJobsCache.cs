/*
 * A text store keyed by name, with read, write and delete operations.
 */
namespace Taltedex.Core.Jobs;

public interface IJobsCache
{
    string Read(string name);
    void Write(string name, string text);
    void Delete(string name);
}
