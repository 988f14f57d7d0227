using System.Text.Json.Nodes;
using Taltedex.Core.Kanban;
namespace Taltedex.Core.Tasks;
/// <summary>
/// The shared state for the gateway's task board: its tasks, lists, goals and
/// offers. Changes show at once and settle when the gateway answers. Watch
/// <see cref="Changed"/>.
/// </summary>
public sealed partial class TasksStore
{
    /// <summary>Rows and goals added here, each with the number of the write that
    /// landed them. A read sent before that write can still miss them, so they
    /// are kept until a read started after the write.</summary>
    readonly Dictionary<string, long> _addedAt = [];
    /// <summary>Rows deleted here, each with the write that removed them — kept out
    /// of reads the same way, with a <c>long.MaxValue</c> stand-in while that write
    /// is in flight.</summary>
    readonly Dictionary<string, long> _deletedAt = [];
    /// <summary>
    /// Number of this store's writes out for each task ID. Adopt keeps the local row while its
    /// count is above zero.
    /// </summary>
    readonly Dictionary<string, int> _inFlight = [];
    /// <summary>
    /// Adopt and SaveSectionsAsync replace the whole list, and other methods edit it in place.
    /// Tasks exposes whichever list is current.
    /// </summary>
    List<TodoTask> _tasks = [];
    /// <summary>
    /// Set while a list save is out, so reads leave Sections and SectionsSupported as they are
    /// shown until the save answers.
    /// </summary>
    bool _sectionsWriting;
    /// <summary>
    /// Each read bumps this. An answer whose number is no longer the latest is dropped.
    /// </summary>
    int _readGeneration;
    /// <summary>
    /// Counts landed writes, starting at 0. A read records it when it starts, so an entry in
    /// _addedAt or _deletedAt above that mark landed after the read was sent.
    /// </summary>
    long _writes;

    public const string SectionsNeedAddOn = "Sections need the newest HQ add-on on your computer (0.9.36 or later).";

    public TasksStore(TasksApi api) => Api = api;

    public TasksApi Api { get; }

    /// <summary>Refuses every change here.</summary>
    public bool ReadOnlyGateway { get; set; }

    /// <summary>The board state, refreshed by <see cref="RefreshAsync"/>.</summary>
    public IReadOnlyList<TodoTask> Tasks => _tasks;
    public TodoSettings Settings { get; private set; } = new(true, "ask", "smart");
    public IReadOnlyList<TodoUserSection> Sections { get; private set; } = [];
    /// <summary>
    /// The revision from the last full read. It stays 0 until then, and RefreshAsync asks only for
    /// changes since it when it is above 0.
    /// </summary>
    public int Rev { get; private set; }
    /// <summary>
    /// Set by the first full read and never cleared here.
    /// </summary>
    public bool HasList { get; private set; }
    public bool Loading { get; private set; }
    public string? Error { get; private set; }

    /// <summary>The gateway's add-on does not serve tasks.</summary>
    public bool NeedsAddOn { get; private set; }

    /// <summary>Does the gateway record structured fields?</summary>
    public bool FieldsSupported { get; private set; }

    /// <summary>Does the gateway attach files and record links?</summary>
    public bool FilesSupported { get; private set; }

    /// <summary>Does the gateway take a task's page?</summary>
    public bool PagesSupported { get; private set; }

    public bool GoalBotsSupported { get; private set; }

    /// <summary>Offers the gateway has open for you.</summary>
    public IReadOnlyList<TodoOffer> Offers { get; private set; } = [];

    /// <summary>The ideas count the gateway reports.</summary>
    public int IdeasCount { get; private set; }

    /// <summary>Does the gateway group this board in lists you can change?</summary>
    public bool SectionsSupported { get; private set; }

    /// <summary>Does the gateway take colours on lists?</summary>
    public bool ListsSupported { get; private set; }

    /// <summary>The goals the gateway holds.</summary>
    public IReadOnlyList<Goal> Goals { get; private set; } = [];

    /// <summary>Does the gateway keep goals at all?</summary>
    public bool GoalsSupported { get; private set; }

    /// <summary>Whether goals need a newer add-on.</summary>
    public bool GoalsNeedAddOn => GoalsAddOn.NeedsAddOn(HasList, NeedsAddOn, GoalsSupported);

    /// <summary>The one goal with this ID, when it is on the board.</summary>
    public Goal? FindGoal(string id) => Goals.FirstOrDefault(g => g.Id == id);

    /// <summary>What a goal add could not do, saying why in a line. Cleared when
    /// the next begins.</summary>
    public string? AddGoalFailure { get; private set; }

    /// <summary>Whether lists may be edited here.</summary>
    public bool EditsLists => !ReadOnlyGateway && SectionsSupported;

    /// <summary>What the last <see cref="AddAsync(JsonObject, bool)"/> could not do,
    /// saying why in a line. Cleared when the next add begins.</summary>
    public string? AddFailure { get; private set; }

    /// <summary>The board, its settings or its load state changed.</summary>
    public event Action? Changed;

    /// <summary>A line to show the user; the second argument names the task or
    /// goal it is about, when there is one.</summary>
    public event Action<string, string?>? Notice;
    /// <summary>The board's task with this ID, when it is on the board.</summary>
    public TodoTask? Find(string id) => _tasks.FirstOrDefault(t => t.Id == id);
    void Raise()
    {
        // The chat's close cards read the board through the shared registry, kept in step here.
        if (HasList && !_forgotten) TodoTaskStates.Note(_tasks);
        Changed?.Invoke();
    }
    void Tell(string text, string? about = null) => Notice?.Invoke(text, about);

    /// <summary>Reads the board. A read that changes nothing on the gateway comes
    /// back as such, so the list a page is showing stays put. A failure keeps what
    /// was showing.</summary>
    public async Task RefreshAsync(bool force = false)
    {
        // Both marks are taken before the await, so any write landing while the read is out is
        // stamped higher than leftAt.
        var generation = ++_readGeneration;
        var leftAt = _writes;
        Loading = true;
        Raise();
        try
        {
            // The known revision is sent only once a board has been read and it is above 0. A
            // forced or first read asks for everything.
            var answer = await Api.ListAsync(HasList && !force && Rev > 0 ? Rev : null);
            // A newer read has started, so this answer is dropped. The finally block also leaves
            // Loading to the newer read.
            if (generation != _readGeneration)
            {
                return;
            }

            // Nothing is replaced, so tasks, goals, lists and flags stay as they were.
            if (answer.Unchanged)
            {
                Error = null;
                NeedsAddOn = false;
                return;
            }

            var fresh = answer.Tasks;
            // The answer has no task list, so this asks whether the add-on serves tasks at all.
            // The board already shown is kept.
            if (fresh is null)
            {
                // An unknown answer (null) counts as needing the add-on.
                NeedsAddOn = await Api.AddOnServesTasksAsync() != true;
                if (!NeedsAddOn)
                {
                    Error = "Not available on this Taltedex. Updating Taltedex may add it.";
                }

                return;
            }

            NeedsAddOn = false;
            Error = null;
            FieldsSupported = answer.Fields;
            FilesSupported = answer.Files;
            PagesSupported = answer.Pages;
            GoalBotsSupported = answer.GoalBots;
            IdeasCount = answer.IdeasCount;
            Offers = answer.Offers ?? [];
            ListsSupported = answer.Lists;
            // Goals are supported exactly when the answer carries a goal list, even an empty one.
            GoalsSupported = answer.Goals is not null;
            // For example, with leftAt 4 a goal stamped 5 is kept while the answer lacks it. A
            // goal never added here reads as 0 and is dropped.
            var served = answer.Goals ?? [];
            // A goal added since this read began — its write is past the mark —
            // stays shown while the answer does not carry it yet.
            Goals = [.. served, .. Goals.Where(g =>
                (_addedAt.GetValueOrDefault(g.Id) > leftAt)
                && served.All(f => f.Id != g.Id))];
            if (!_sectionsWriting)
            {
                Sections = answer.Sections ?? [];
                SectionsSupported = answer.Sections is not null;
            }

            Adopt(fresh, answer.Rev, answer.Settings, leftAt);
            NoteRead();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (generation != _readGeneration)
            {
                return;
            }

            // An unknown route means the add-on is missing or too old. The error text is kept only
            // when the add-on says it serves tasks.
            if (KanbanRest.IsUnknownRoute(e))
            {
                NeedsAddOn = await Api.AddOnServesTasksAsync() != true;
                Error = NeedsAddOn ? null : KanbanRest.Reason(e);
                return;
            }

            Error = KanbanRest.Reason(e);
        }
        finally
        {
            // The newest read settles Loading; one a newer read overtook must not
            // leave the board flashing its banner for a load that already finished.
            if (generation == _readGeneration)
            {
                Loading = false;
                Raise();
            }
        }
    }

    /// <summary>Folds a read into the board. Rows with a change of theirs in
    /// flight — or born here and not yet landed — keep the newer of the two
    /// copies; so does anything that left since the read began, unless the read
    /// carries its own settled write of it (the mark <paramref name="leftAt"/>).
    /// Gateway order is kept; whatever fell out of the read but still belongs here
    /// is appended.</summary>
    void Adopt(IReadOnlyList<TodoTask> fresh, int rev, TodoSettings? settings, long leftAt)
    {
        // Drops rows deleted here whose delete landed after the read began or is still out, since
        // the in-flight mark long.MaxValue beats any leftAt. An ID never deleted here reads as 0
        // and is kept.
        var kept = fresh
            .Where(t => _deletedAt.GetValueOrDefault(t.Id) <= leftAt)
            .ToList();
        // Records the first position of each ID. TryAdd keeps the first one when the answer
        // repeats an ID.
        var index = new Dictionary<string, int>();
        for (var i = 0; i < kept.Count; i++)
        {
            index.TryAdd(kept[i].Id, i);
        }

        foreach (var row in _tasks)
        {
            // A row counts as still being written while a write is out, while its ID is local, or
            // when its add landed after the read began.
            var writing = _inFlight.ContainsKey(row.Id)
                || TodoIds.IsLocal(row.Id)
                || _addedAt.GetValueOrDefault(row.Id) > leftAt;
            if (index.TryGetValue(row.Id, out var i))
            {
                // Otherwise the higher revision wins. On equal revisions the read's copy is taken.
                if (writing || kept[i].Rev < row.Rev)
                {
                    kept[i] = row;
                }
            }
            else if (writing)
            {
                // A row the read lacks is kept only while it is being written. Any other row
                // missing from the read leaves the board.
                kept.Add(row);
            }
        }

        _tasks = kept;
        // Rev is taken from the answer even where local rows were kept over it.
        Rev = rev;
        if (settings is not null)
        {
            Settings = settings;
        }

        HasList = true;
        // Entries whose write landed at or before the mark were seen by this read. For example,
        // leftAt 7 forgets an add stamped 7 but keeps one stamped 8 and any delete still out.
        Forget(_addedAt, leftAt);
        Forget(_deletedAt, leftAt);
    }

    static void Forget(Dictionary<string, long> landed, long leftAt)
    {
        foreach (var key in landed.Where(p => p.Value <= leftAt).Select(p => p.Key).ToList())
        {
            landed.Remove(key);
        }
    }

    /// <summary>Reports and returns whether changes are off for this gateway.</summary>
    bool Refuse(string? about = null)
    {
        if (!ReadOnlyGateway)
        {
            return false;
        }

        Tell("Changes are off for this gateway.", about);
        return true;
    }

    void Put(TodoTask task)
    {
        // Replaces by ID in place, so the row keeps its position. An unknown ID goes at the end.
        var i = _tasks.FindIndex(t => t.Id == task.Id);
        if (i >= 0)
        {
            _tasks[i] = task;
        }
        else
        {
            _tasks.Add(task);
        }
    }

    /// <summary>One more write of this row in flight. While any is, reads keep the
    /// local copy. Counted, so the end of one write does not end the cover of
    /// another still out.</summary>
    void Begin(string id) => _inFlight[id] = _inFlight.GetValueOrDefault(id) + 1;

    void End(string id)
    {
        // An End with no matching Begin reads as 1 and removes the entry rather than going
        // negative.
        var left = _inFlight.GetValueOrDefault(id, 1) - 1;
        if (left > 0)
        {
            _inFlight[id] = left;
        }
        else
        {
            _inFlight.Remove(id);
        }
    }

    /// <summary>Adds a task, shown at once as a local copy until the gateway's own
    /// answer replaces it.</summary>
    public async Task<TodoTask?> AddAsync(JsonObject fields, bool quiet = false)
    {
        // Cleared first, so a caller reading it after this call sees only this add's failure.
        AddFailure = null;
        if (ReadOnlyGateway)
        {
            AddFailure = "Changes are off for this gateway.";
            if (!quiet)
            {
                Tell(AddFailure);
            }

            return null;
        }

        // The local fields go on a clone, and the caller's object is sent to the gateway as it
        // came.
        var draft = (JsonObject)fields.DeepClone();
        // A local ID makes Adopt keep the row across reads, and writes to the row refuse until the
        // gateway's copy replaces it.
        var localId = TodoIds.Local();
        draft["id"] = localId;
        draft["created_at"] = TodoDates.Now();
        // Cloned because a JsonNode can have only one parent, so the same node cannot be set on
        // two properties.
        draft["updated_at"] = draft["created_at"]!.DeepClone();
        draft["created_by"] = "you";
        // When the draft does not parse, nothing is shown, but the create still goes.
        if (TodoTask.From(TodoEdits.Reparse(draft)) is { } shown)
        {
            _tasks.Add(shown);
            Raise();
        }

        try
        {
            var task = await Api.CreateAsync(fields);
            // The local copy goes first. Put then replaces a copy a read may already have brought,
            // or appends.
            _tasks.RemoveAll(t => t.Id == localId);
            Put(task);
            // Stamped with the next write number, so reads sent before this keep the row.
            _addedAt[task.Id] = ++_writes;
            Raise();
            return task;
        }
        catch (Exception e)
        {
            _tasks.RemoveAll(t => t.Id == localId);
            Raise();
            var reason = KanbanRest.Reason(e);
            AddFailure = reason;
            if (!quiet)
            {
                Tell(TasksCopy.CouldNotAdd(reason));
            }

            return null;
        }
    }

    /// <summary>Adds a new goal, shown on the board once the gateway made it.</summary>
    public async Task<Goal?> AddGoalAsync(string title, string why = "")
    {
        AddGoalFailure = null;
        var heading = title.Trim();
        // A blank title returns null with AddGoalFailure left empty.
        if (heading.Length == 0)
        {
            return null;
        }

        if (ReadOnlyGateway)
        {
            AddGoalFailure = "Changes are off for this gateway.";
            return null;
        }

        if (!GoalsSupported)
        {
            AddGoalFailure = "Goals Need a Newer Add-on";
            return null;
        }

        var fields = new JsonObject { ["title"] = heading };
        var need = why.Trim();
        if (need.Length > 0)
        {
            fields["why"] = need;
        }

        try
        {
            var made = await Api.CreateGoalAsync(fields);
            // Any copy with that ID, which a read may already have brought, is dropped before the
            // new goal is appended.
            Goals = [.. Goals.Where(g => g.Id != made.Id), made];
            _addedAt[made.Id] = ++_writes;
            Raise();
            return made;
        }
        catch (Exception e)
        {
            AddGoalFailure = KanbanRest.Reason(e);
            return null;
        }
    }

    /// <summary>Writes fields onto a task with the revision it was read at. On a
    /// conflict the change is reapplied over the newer copy when it can be,
    /// otherwise the newer copy is shown. Returns whether the write went
    /// through.</summary>
    public async Task<bool> PatchAsync(string id, JsonObject fields)
    {
        if (Refuse(id) || Find(id) is not { } baseTask)
        {
            return false;
        }

        // A local ID has no row on the gateway yet to write to.
        if (TodoIds.IsLocal(id))
        {
            Tell("This task is still being added. Try again in a moment.", id);
            return false;
        }

        // A copy carrying the change until the gateway answers for it.
        if (TodoEdits.Applying(fields, baseTask) is { } shown)
        {
            Put(shown);
            Raise();
        }

        // Counted from here to the finally block, so reads during the write and the retry keep the
        // shown copy.
        Begin(id);
        try
        {
            try
            {
                // This is the revision the change was made against. A newer revision on the
                // gateway answers as a conflict.
                var saved = await Api.PatchAsync(id, baseTask.Rev, fields);
                Put(saved);
                Raise();
                return true;
            }
            catch (Exception e)
            {
                if (TasksApi.Conflict(e) is { } current)
                {
                    // Resolve gives the revision to retry at when the change still applies over
                    // the newer copy. Null means it does not apply.
                    if (TodoEdits.Resolve(baseTask, current, fields) is { } rev)
                    {
                        try
                        {
                            var saved = await Api.PatchAsync(id, rev, fields);
                            Put(saved);
                            Raise();
                            return true;
                        }
                        catch (Exception)
                        {
                            // Fell out again between the read and the retry; the
                            // latest row stands, with a note that says as much.
                        }
                    }

                    Put(current);
                    Raise();
                    Tell("This task changed somewhere else. Showing the latest.", id);
                    return false;
                }

                // The task is gone on the gateway, so its row leaves the board.
                if (KanbanRest.Status(e) == 404)
                {
                    _tasks.RemoveAll(t => t.Id == id);
                    Raise();
                    Tell("This task was deleted somewhere else.", id);
                    return false;
                }

                // Any other failure puts back the copy from before the change.
                Put(baseTask);
                Raise();
                Tell(TasksCopy.CouldNotSave(KanbanRest.Reason(e)), id);
                return false;
            }
        }
        finally
        {
            // Every path ends the count, including the conflict retry.
            End(id);
        }
    }

    /// <summary>Points a task at a goal and milestone, or clears it, through
    /// <see cref="PatchAsync"/>.</summary>
    public Task<bool> SetGoalAsync(string taskId, string? goal, string? milestone = null)
        => PatchAsync(taskId, GoalViews.Assign(goal, milestone, Goals));

    /// <summary>
    /// True writes "done", and false reopens the task as "open".
    /// </summary>
    public Task<bool> SetDoneAsync(string id, bool done)
        => PatchAsync(id, new JsonObject { ["status"] = done ? "done" : "open" });

    /// <summary>Checks a step off — or opens it up again — and writes the checklist
    /// back whole.</summary>
    public Task<bool> SetStepAsync(string taskId, string step, bool done)
        => Find(taskId) is { } row
            ? PatchAsync(taskId, new JsonObject
            {
              ["steps"] = TodoWire.Steps(row.Steps.Select(s =>
                    s.Id == step ? s with { Done = done } : s)),
            })
            : Task.FromResult(false);

    /// <summary>Deletes a task, removing it at once. 404 counts as gone — deleting
    /// a row twice must not scold.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (Refuse(id))
        {
            return false;
        }

        var at = _tasks.FindIndex(t => t.Id == id);
        var removed = at >= 0 ? _tasks[at] : null;
        if (removed is not null)
        {
            _tasks.RemoveAt(at);
            Raise();
        }

        // The ID no longer counts as a fresh add for reads.
        _addedAt.Remove(id);
        // long.MaxValue keeps the row out of every read until the delete answers.
        _deletedAt[id] = long.MaxValue;
        try
        {
            await Api.DeleteAsync(id);
            // A read started after this write forgets the entry. Earlier reads still drop the row.
            _deletedAt[id] = ++_writes;
            return true;
        }
        catch (Exception e)
        {
            if (KanbanRest.Status(e) == 404)
            {
                // The task is already gone on the gateway, so it is marked as landed like a delete
                // that went through.
                _deletedAt[id] = ++_writes;
                return true;
            }

            _deletedAt.Remove(id);
            if (removed is not null)
            {
                // Put back near where it was. Math.Min is needed because other removals meanwhile
                // may have shortened the list.
                _tasks.Insert(Math.Min(at, _tasks.Count), removed);
                Raise();
            }

            Tell(TasksCopy.CouldNotDelete(KanbanRest.Reason(e)), id);
            return false;
        }
    }

    /// <summary>Saves the board settings as one write, showing them at once. A save
    /// that does not land puts the old ones back.</summary>
    public async Task<bool> SaveSettingsAsync(TodoSettings next)
    {
        if (Refuse())
        {
            return false;
        }

        var before = Settings;
        // Shown before the write, and before is put back on failure.
        Settings = next;
        Raise();
        try
        {
            var saved = await Api.SaveSettingsAsync(next);
            // The gateway's copy replaces the one that was sent.
            Settings = saved;
            Raise();
            return true;
        }
        catch (Exception e)
        {
            Settings = before;
            Raise();
            Tell(TasksCopy.CouldNotSaveSettings(KanbanRest.Reason(e)));
            return false;
        }
    }

    /// <summary>Sets how the board orders its rows, keeping the rest of the
    /// settings; nothing to change when it is already that way.</summary>
    public Task<bool> SetSortAsync(string sort)
        => Settings.Sort == sort ? Task.FromResult(true) : SaveSettingsAsync(Settings with { Sort = sort });

    /// <summary>Moves tasks to a list and place, one write each. Without a position
    /// they go after the list's last row, in the order given.</summary>
    public async Task<bool> MoveAsync(IReadOnlyList<string> ids, string? section, double? position = null)
    {
        if (Refuse())
        {
            return false;
        }

        if (!SectionsSupported)
        {
            Tell(SectionsNeedAddOn);
            return false;
        }

        // A given position is used as is. Otherwise the first row goes 1 past the highest Order in
        // the target list, not counting the rows being moved. For example, orders 3 and 7 give 8,
        // then 9 for the next row. An empty list starts 1 past the current Unix time in seconds.
        var at = position ?? (_tasks
            .Where(t => t.Section == section && !ids.Contains(t.Id))
            .Select(t => (double?)t.Order).Max()
            ?? DateTimeOffset.Now.ToUnixTimeMilliseconds() / 1000.0) + 1;
        var moves = new List<Task<bool>>();
        foreach (var id in ids)
        {
            // IDs not on the board are skipped and take no place.
            if (Find(id) is not { } row)
            {
                continue;
            }

            var fields = new JsonObject { ["position"] = at };
            // The list is sent only when the row changes list.
            if (row.Section != section)
            {
                fields["section"] = section;
            }

            at += 1;
            // The writes start together and are awaited after the loop.
            moves.Add(PatchAsync(id, fields));
        }

        var moved = true;
        // The result is true only when every write went through. With no rows to move it stays
        // true.
        foreach (var went in await Task.WhenAll(moves))
        {
            moved &= went;
        }

        return moved;
    }

    /// <summary>Saves the whole set of lists at once. On a gateway that cannot
    /// store lists, says why and changes nothing.</summary>
    public async Task<IReadOnlyList<TodoUserSection>?> SaveSectionsAsync(
        IReadOnlyList<TodoUserSection> next)
    {
        if (Refuse())
        {
            return null;
        }

        if (!SectionsSupported)
        {
            Tell(SectionsNeedAddOn);
            return null;
        }

        var before = Sections;
        // Rows in a removed list drop out of any list at once.
        var beforeTasks = _tasks.ToList();
        // Rows whose list is not in next lose their list locally.
        var kept = next.Select(s => s.Id).ToHashSet();
        Sections = [.. next];
        _tasks = _tasks.Select(t => t.Section is { } section && !kept.Contains(section)
            ? t with { Section = null }
            : t).ToList();
        Raise();
        // Set after the local change, so reads meanwhile keep the lists shown here.
        _sectionsWriting = true;
        try
        {
            var saved = await Api.SaveSectionsAsync(next);
            Sections = saved;
            Raise();
            // Cleared before the forced read so that read takes lists and rows from the gateway.
            // The read is not awaited.
            _sectionsWriting = false;
            _ = RefreshAsync(force: true);
            return saved;
        }
        catch (Exception e)
        {
            // Lists and rows both go back to their copies from before the save.
            Sections = before;
            _tasks = beforeTasks;
            Raise();
            Tell(TodoListCopy.CouldNotSaveSections(KanbanRest.Reason(e)));
            return null;
        }
        finally
        {
            // Also clears the flag on the failure path.
            _sectionsWriting = false;
        }
    }

    /// <summary>Adds a new list at the end of the board, in the next colour when the
    /// gateway takes colours, and returns the saved list — found by name, else the
    /// last one. Null for a name nothing is left of, or for a failed save.</summary>
    public async Task<TodoUserSection?> AddSectionAsync(string name)
    {
        if (TodoListCopy.CleanName(name) is not { } heading)
        {
            return null;
        }

        // The draft carries a local ID, so the saved copy is matched by name.
        var draft = new TodoUserSection(TodoIds.Local(), heading)
        {
            Color = ListsSupported ? TodoListColors.Next(Sections) : null,
        };
        var saved = await SaveSectionsAsync([.. Sections, draft]);
        // Returns the last list with the draft's name, or else the last list saved.
        return saved is null
            ? null
            : saved.LastOrDefault(s => s.Name == draft.Name) ?? saved.LastOrDefault();
    }

    /// <summary>Renames a list. Off without a gateway change when the list is not
    /// found or the name is empty after tidying.</summary>
    public async Task<bool> RenameSectionAsync(string id, string name)
    {
        if (TodoListCopy.CleanName(name) is not { } clean
            || !Sections.Any(s => s.Id == id))
        {
            return false;
        }

        return await SaveSectionsAsync([.. Sections.Select(s => s.Id == id ? s with { Name = clean } : s)]) is not null;
    }

    /// <summary>Swaps a list one place up (negative offset) or down (positive),
    /// returning whether it moved.</summary>
    public async Task<bool> MoveSectionAsync(string id, int offset)
    {
        var all = Sections.ToList();
        var at = all.FindIndex(s => s.Id == id);
        // Swaps with the list offset places away. A target outside the lists returns false with no
        // write.
        if (at < 0 || at + offset < 0 || at + offset >= all.Count)
        {
            return false;
        }

        (all[at], all[at + offset]) = (all[at + offset], all[at]);
        return await SaveSectionsAsync(all) is not null;
    }

    /// <summary>Saves a list's own fields, the rest of the order kept as it is. Off
    /// without a gateway change when the list is not found.</summary>
    public async Task<bool> SaveSectionAsync(TodoUserSection section)
    {
        if (!Sections.Any(s => s.Id == section.Id))
        {
            return false;
        }

        return await SaveSectionsAsync([.. Sections.Select(s => s.Id == section.Id ? section : s)]) is not null;
    }

    /// <summary>Removes a list — its rows stop showing in any list.</summary>
    public async Task<bool> DeleteSectionAsync(string id)
    {
        // An unknown ID returns false with no write.
        var removed = Sections.Any(s => s.Id == id);
        if (removed)
        {
            removed = await SaveSectionsAsync([.. Sections.Where(s => s.Id != id)]) is not null;
        }

        return removed;
    }
}
