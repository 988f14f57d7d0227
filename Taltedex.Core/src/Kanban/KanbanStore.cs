using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Taltedex.Core.Kanban;

/// <summary>
/// Runtime-free Kanban state: pure mutations over a snapshot plus single-flight reads.
/// </summary>
public sealed partial class KanbanStore
{
    private readonly IKanbanPrefs _prefs;
    private readonly KanbanStoreTiming _timing;
    private int _boardGeneration;
    private int _writesInFlight;
    int _nextToken = 1;

    public KanbanStore(KanbanApi api, string accountId, IKanbanPrefs? prefs = null,
                       KanbanStoreTiming? timing = null,
                       System.Func<IReadOnlyList<KeyValuePair<string, string>>, CancellationToken, Task<IKanbanEventsSocket>>? events = null)
    {
        _dial = events;
        Api = api;
        AccountId = accountId;
        _prefs = prefs ?? new MemoryKanbanPrefs();
        _timing = timing ?? KanbanStoreTiming.Standard;
        // An empty slug means no board was picked, so the view follows the gateway's current
        // board; the pick is remembered per account.
        Slug = _prefs.Get(SlugKey(accountId)) ?? "";
    }
    public static string SlugKey(string accountId)
        => "pages.kanbanBoard." + accountId;

    public KanbanApi Api { get; }
    public string AccountId { get; }
    public bool ReadOnlyGateway { get; set; }

    public string Slug { get; private set; }
    public KanbanBoards? Boards { get; private set; }
    public KanbanBoard? Board { get; private set; }
    public IReadOnlyList<KanbanProfile> Profiles { get; private set; } = System.Array.Empty<KanbanProfile>();
    public string Fallback { get; private set; } = "";
    public string ResolvedDefault { get; private set; } = "default";
    public string? BoardError { get; private set; }
    public bool LoadingBoard { get; private set; }

    public event System.Action? Changed;
    public event System.Action<string>? WriteFailed;
    public event System.Action<string>? Notice;

    /// <summary>The board the user is working on — the pick, or the gateway default on First.</summary>
    public string BoardKey => Slug.Length > 0 ? Slug : (Boards?.Current ?? "");
    public KanbanBoardMeta? CurrentMeta
        => Boards?.Boards.FirstOrDefault(b => b.Slug == BoardKey);
    public string BoardTitle => KanbanModel.BoardTitle(CurrentMeta?.Slug ?? BoardKey, CurrentMeta?.Name);

    /// <summary>Which board chooser we show — follows the count of boards.</summary>
    public KanbanBoardPickerStyle BoardPickerStyle => KanbanBoardPicker.StyleFor(Boards?.Boards.Count ?? 0);
    /// <summary>The boards as chooser entries.</summary>
    public IReadOnlyList<KanbanBoardChoice> BoardChoices => KanbanBoardPicker.Choices(Boards, BoardKey);

    void Raise() => Changed?.Invoke();

    bool _visible;
    CancellationTokenSource? _poll;

    public void SetVisible(bool shown)
    {
        _visible = shown;
        // The old loop is cancelled first, so calling this twice while shown never leaves two
        // polls running.
        _poll?.Cancel(); _poll = null;
        if (!shown) { StopEvents(); return; }
        RefreshAll(force: false);
        var cts = _poll = new CancellationTokenSource();
        _ = PollAsync(cts.Token);
        StartEvents();
    }

    async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(_timing.Poll, ct); }
            catch (System.OperationCanceledException) { break; }
            // This is checked again after every delay, because visibility may have changed during
            // the wait.
            if (_visible) await ReadBoardAsync();
        }
    }

    public void Stop() { _poll?.Cancel(); _poll = null; StopEvents(); }

    public void RefreshAll(bool force)
    {
        _ = ReadBoardAsync();
        RefreshLists(force);
    }

    public async Task<string?> RefreshAsync()
    {
        // Lists change out from under a standing page (the agent starting work, a webhook); revoking
        // tasks.read must land as its empty view in bounded time, not when the poll next turns over.
        RefreshLists(force: true);
        var problem = await ReadBoardAsync();
        // A problem is reported only while a snapshot is shown; with no board, the caller gets
        // null.
        return Board != null ? problem : null;
    }

    void RefreshLists(bool force)
    {
        var now = System.DateTimeOffset.UtcNow;
        // Force skips both the in-flight guard and the staleness window, so a forced refresh can
        // overlap a read already running.
        if (force || (!_boardsInFlight && (_boardsReadAt is not { } b || now - b > _timing.BoardsStale)))
            _ = ReadBoardsAsync();
        if (force || (!_profilesInFlight && (_profilesReadAt is not { } p || now - p > _timing.ProfilesStale)))
            _ = ReadProfilesAsync();
    }

    /// <summary>Reads the board in view. A read that lands after the pick changed or an
    /// optimistic edit painted (both bump the generation), or while a write is still in flight,
    /// is dropped, so it never paints over newer state.</summary>
    /// <returns>The reason the read failed, or null.</returns>
    public async Task<string?> ReadBoardAsync()
    {
        var generation = _boardGeneration;
        LoadingBoard = true;
        try
        {
            var board = await Api.BoardAsync(Slug);
            if (generation != _boardGeneration || _writesInFlight > 0) return null;
            Board = board;
            BoardError = null;
            return null;
        }
        catch (System.Exception e)
        {
            var reason = KanbanRest.Reason(e);
            // The last snapshot stays on screen; the reason shows only where there is none.
            if (generation == _boardGeneration) BoardError = reason;
            return reason;
        }
        finally
        {
            LoadingBoard = false;
            Raise();
        }
    }

    bool _boardsInFlight, _profilesInFlight;
    System.DateTimeOffset? _boardsReadAt, _profilesReadAt;

    public async Task ReadBoardsAsync()
    {
        _boardsInFlight = true;
        try
        {
            var boards = await Api.BoardsAsync();
            Boards = boards;
            _boardsReadAt = System.DateTimeOffset.UtcNow;
            // The picked board no longer exists, so the pick is cleared and the view falls back to
            // the gateway default.
            if (Slug.Length > 0 && !boards.Boards.Any(b => b.Slug == Slug)) Select("");   // First fallback
            Raise();
        }
        catch (System.Exception) { /* keep whatever we had */ }
        finally { _boardsInFlight = false; }
    }

    public async Task ReadProfilesAsync()
    {
        _profilesInFlight = true;
        try
        {
            var profilesTask = Api.ProfilesAsync();
            // Both requests start before either is awaited, so they run together. Each failure is
            // swallowed on its own, so one failed call never discards the other's result.
            var orchTask = Api.OrchestrationAsync();
            try
            {
                Profiles = await profilesTask;
                _profilesReadAt = System.DateTimeOffset.UtcNow;
            }
            catch (System.Exception) { }
            try
            {
                var o = await orchTask;
                Fallback = o.Item1; ResolvedDefault = o.Item2;
            }
            catch (System.Exception) { }
            Raise();
        }
        finally { _profilesInFlight = false; }
    }

    // ---- selection ----------------------------------------------------------

    public void Select(string next)
    {
        // Picking the gateway's current board is stored as "", so the view keeps following the
        // default if the gateway changes it.
        var slug = (next == Boards?.Current) ? "" : next;
        // Re-picking the same board returns here, so no generation bump, empty board or re-read
        // happens.
        if (slug == Slug) return;
        Slug = slug;
        _prefs.Set(SlugKey(AccountId), slug);
        _boardGeneration++;          // any read aimed at the old board is no longer ours
        BoardError = null;
        Board = null;                // the new board's snapshot is not the old one's
        Raise();
        _ = ReadBoardAsync();
        // The tail follows the board in view.
        if (_events is not null) StartEvents();
    }

    // ---- writes -------------------------------------------------------------

    bool Refused()
    {
        if (!ReadOnlyGateway) return false;
        Notice?.Invoke("Changes are off for this gateway.");
        return true;
    }

    /// <summary>Paints the change first, then writes; on failure the card moves back and the
    /// reason goes to the observer and the Changed surface.</summary>
    async Task<bool> Optimistic(string? id, System.Func<KanbanBoard, int, KanbanBoard> edit,
                                System.Func<string, Task> write, System.Action<string>? failed = null)
    {
        // The board is captured before any await, so a write started here still goes to its own
        // board if the pick changes mid-flight.
        var started = Slug;
        _boardGeneration++;   // no in-flight board read may land over this optimistic paint
        // Each optimistic edit gets a fresh token; the counter starts at 1, so the first token
        // handed out is 2.
        int token = ++_nextToken;
        var before = Board;
        // With no snapshot there is nothing to paint, but the write still goes ahead.
        var after = before is null ? null : edit(before, token);
        if (after is not null) { Board = after; Raise(); }
        _writesInFlight++;
        try
        {
            await write(started);
            return true;
        }
        catch (System.Exception e)
        {
            // Restore only while the same board is still shown.
            if (before is not null && after is not null && Board is { } b && Slug == started)
            {
                Board = KanbanModel.RestoreTask(b, before, after, id);
                Raise();
            }
            var reason = KanbanRest.Reason(e);
            if (failed != null) failed(reason); else WriteFailed?.Invoke(reason);
            return false;
        }
        finally
        {
            // The board is re-read only when the last overlapping write settles. With two moves in
            // flight, the first to finish leaves the count at 1, so no read paints over the
            // second's pending edit.
            if (--_writesInFlight == 0) _ = ReadBoardAsync();
            _ = ReadBoardsAsync();
        }
    }

    public async Task MoveAsync(KanbanTask task, string to, System.Action<string>? failed = null)
    {
        // Dropping a card on its own column sends nothing.
        if (task.Status == to) return;
        // A locked column is reported even on a read-only gateway, because this check runs before
        // Refused.
        if (KanbanModel.IsLocked(to)) { Notice?.Invoke(KanbanModel.LockedReason(to)); return; }
        if (Refused()) return;
        await Optimistic(task.Id, (b, t) => KanbanModel.MoveCard(b, task.Id, to, t),
                         board => Api.PatchAsync(task.Id, new JsonObject { ["status"] = to }, board),
                         failed);
    }

    public async Task AssignAsync(KanbanTask task, string profile, System.Action<string>? failed = null)
    {
        // An empty profile unassigns locally, while the API is still sent the empty string as
        // given.
        var next = profile.Length == 0 ? null : profile;
        if (task.Assignee == next) return;
        if (Refused()) return;
        await Optimistic(task.Id, (b, t) => KanbanModel.EditCard(b, task.Id, t, x => x with { Assignee = next }),
                         board => Api.ReassignAsync(task.Id, profile, board), failed);
    }

    /// <returns>The board the task left — the undo path needs it, because a pick can change before Undo is pressed.</returns>
    public async Task<string?> ArchiveAsync(KanbanTask task, System.Action<string>? failed = null)
    {
        if (Refused()) return null;
        var started = Slug;
        // On refusal or a failed write this returns null, so a null means there is nothing to
        // undo.
        return await Optimistic(task.Id, (b, _) => KanbanModel.RemoveCard(b, task.Id),
                                board => Api.PatchAsync(task.Id, new JsonObject { ["status"] = "archived" }, board),
                                failed)
            ? started : null;
    }

    /// <summary>Restores where the task was. Re-reads are best-effort and do not mask the write's outcome.</summary>
    public async Task<string?> UnarchiveAsync(KanbanTask task, string status, string? board)
    {
        string? failure = null;
        try { await Api.PatchAsync(task.Id, new JsonObject { ["status"] = status }, board); }
        catch (System.Exception e) { failure = KanbanRest.Reason(e); }
        // Re-read on success and failure alike. This returns only after that read has landed.
        await ReadBoardAsync();
        await ReadBoardsAsync();
        return failure;
    }

    public async Task<bool> DeleteAsync(KanbanTask task, System.Action<string>? failed = null)
    {
        if (Refused()) return false;
        return await Optimistic(task.Id, (b, _) => KanbanModel.RemoveCard(b, task.Id),
                                board => Api.DeleteAsync(task.Id, board), failed);
    }

    /// <summary>
    /// Creates, then moves to the chosen start column when the new card is not already there —
    /// two writes. Never optimistic: the card needs its id.
    /// </summary>
    public async Task<string?> CreateAsync(string title, string body, string? assignee,
                                           int priority, IReadOnlyList<string> skills,
                                           string start, bool goalMode, string? board = null)
    {
        // Creation throws rather than raising Notice, so the dialog can show the message itself.
        if (ReadOnlyGateway) throw new PagesMessageException("Changes are off for this gateway.");
        var json = new JsonObject
        {
            ["title"] = title.Trim(),
            ["priority"] = priority,
            ["triage"] = start == "triage",
            ["goal_mode"] = goalMode
        };
        var text = body.Trim();
        // The body is sent only when it is non-blank after trimming.
        if (text is { Length: > 0 }) json["body"] = text;
        if (!string.IsNullOrEmpty(assignee)) json["assignee"] = assignee;
        if (skills.Count > 0) json["skills"] = new JsonArray(skills.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray());
        var started = board ?? Slug;   // explicit: a dialog still creating survives a Close that reloads the store
        var created = await Api.CreateAsync(json, started);
        // The server may already have placed the card in the start column, and then the second
        // write is skipped. With no task returned, no move is attempted.
        if (created.Task is { } task && task.Status != start)
        {
            try { await Api.PatchAsync(task.Id, new JsonObject { ["status"] = start }, started); }
            catch (System.Exception) { /* the card exists; the user moves it */ }
        }
        _ = ReadBoardAsync();
        _ = ReadBoardsAsync();
        return created.Warning;
    }

    /// <returns>The reason the rename failed, or null.</returns>
    public async Task<string?> RenameBoardAsync(string slug, string name)
    {
        if (ReadOnlyGateway) return "Changes are off for this gateway.";
        try { await Api.RenameBoardAsync(slug, name); }
        catch (System.Exception e) { return KanbanRest.Reason(e); }
        await ReadBoardsAsync();
        return null;
    }

    /// <returns>The reason the delete failed, or null. Deleting the board in view falls back to
    /// the gateway's current board.</returns>
    public async Task<string?> DeleteBoardAsync(string slug)
    {
        if (ReadOnlyGateway) return "Changes are off for this gateway.";
        if (!KanbanModel.CanDeleteBoard(slug)) return "The default board can’t be deleted. You can rename it.";
        try { await Api.DeleteBoardAsync(slug); }
        catch (System.Exception e) { return KanbanRest.Reason(e); }
        var shown = BoardKey == slug;
        var following = Slug.Length == 0;
        if (shown) Select("");
        await ReadBoardsAsync();
        // Already following the gateway's board, the pick did not change: read its new one.
        if (shown && following) await ReadBoardAsync();
        return null;
    }

    public void Reset()
    {
        Stop();
        // The slug is kept, so the pick survives a reset and the next load reopens the same board.
        Board = null;
        Boards = null;
    }
}
