using System.Text.Json.Nodes;

namespace Taltedex.Core.Tasks;

/// <summary>
/// The store's life beside the board: a copy of the last full read kept on disk so a relaunch
/// shows the board before the gateway answers, when to read again (the gateway's change event, a
/// reconnect, the window coming forward or the page coming on screen), and the plan-taken signal.
/// </summary>
public sealed partial class TasksStore
{
    /// <summary>A read older than this is made again when the window comes forward or the page
    /// shows.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);

    readonly string? _cacheDirectory;
    bool _visible, _foreground = true, _forgotten;
    DateTimeOffset _readAt = DateTimeOffset.MinValue;

    public TasksStore(TasksApi api, string? cacheDirectory) : this(api) => _cacheDirectory = cacheDirectory;

    /// <summary>A plan offer was taken: the answered offer, as the gateway settled it.</summary>
    public event Action<TodoOffer>? PlanTaken;

    string? CacheFile => _cacheDirectory is null ? null : Path.Combine(_cacheDirectory, "tasks.json");

    /// <summary>Shows the board saved by the last full read, until the first read replaces it. A
    /// missing or unreadable file leaves the board empty.</summary>
    public void Prepare()
    {
        if (HasList || CacheFile is not { } file || !File.Exists(file)) return;
        try
        {
            if (J.Parse(File.ReadAllText(file)) is not { } node) return;
            var answer = TodoListAnswer.From(node);
            if (answer.Tasks is not { } tasks) return;
            Sections = answer.Sections ?? [];
            SectionsSupported = answer.Sections is not null;
            Goals = answer.Goals ?? [];
            GoalsSupported = answer.Goals is not null;
            // The saved revision is not kept, so the first read asks for everything.
            Adopt(tasks, 0, answer.Settings, _writes);
            Raise();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The store is let go (sign-out or another client): nothing is read or saved after.</summary>
    public void Forget()
    {
        _forgotten = true;
        _readGeneration++;
        TodoTaskStates.Forget();
    }

    /// <summary>Saves the board as a full read left it.</summary>
    void SaveCache()
    {
        if (_forgotten || CacheFile is not { } file) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var node = new JsonObject
            {
                ["rev"] = Rev,
                ["tasks"] = new JsonArray([.. _tasks.Where(t => !TodoIds.IsLocal(t.Id)).Select(t => t.Raw.DeepClone())]),
                ["settings"] = Settings.Wire(),
            };
            if (SectionsSupported) node["sections"] = new JsonArray([.. Sections.Select(s => (JsonNode)s.Wire())]);
            if (GoalsSupported) node["goals"] = new JsonArray([.. Goals.Select(g => g.Raw.DeepClone())]);
            File.WriteAllText(file + ".tmp", node.ToJsonString());
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The gateway says the board changed.</summary>
    public void ApplyTasksChangedEvent()
    {
        if (!_forgotten) _ = RefreshAsync();
    }

    /// <summary>The connection is back: changes made while it was down are read.</summary>
    public Task GatewayReadyAsync() => _forgotten ? Task.CompletedTask : RefreshAsync();

    /// <summary>Whether the app's window is the active one; coming forward reads a stale board.</summary>
    public void SetForeground(bool active)
    {
        var came = active && !_foreground;
        _foreground = active;
        if (came && _visible) ReadIfStale();
    }

    /// <summary>Whether a page shows the board; coming on screen reads a stale board.</summary>
    public void SetVisible(bool visible)
    {
        var came = visible && !_visible;
        _visible = visible;
        if (came) ReadIfStale();
    }

    void ReadIfStale()
    {
        if (!_forgotten && !Loading && DateTimeOffset.Now - _readAt > StaleAfter) _ = RefreshAsync();
    }

    void NoteRead()
    {
        _readAt = DateTimeOffset.Now;
        TodoTaskStates.NoteReadOnly(ReadOnlyGateway);
        TodoTaskStates.NoteRead();
        SaveCache();
    }

    void NotePlanTaken(TodoOffer offer) => PlanTaken?.Invoke(offer);
}
