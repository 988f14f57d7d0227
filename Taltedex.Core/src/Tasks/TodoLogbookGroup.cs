using System.Collections.Generic;

namespace Taltedex.Core.Tasks;

/// <summary>A titled group of tasks in the logbook.</summary>
/// <param name="Id">The stable group id.</param>
/// <param name="Title">The group title.</param>
/// <param name="Tasks">The tasks in this group.</param>
public sealed record TodoLogbookGroup(string Id, string Title, IReadOnlyList<TodoTask> Tasks);
