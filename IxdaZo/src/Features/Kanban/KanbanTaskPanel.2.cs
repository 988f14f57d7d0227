using IxdaZo.Controls;
using Taltedex.Core.Kanban;
using Taltedex.Core.Rpc;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI.Core;
using Windows.UI;
using Taltedex.Core;
using IxdaZo.Services;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutItemBase = Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using RadioMenuFlyoutItem = Microsoft.UI.Xaml.Controls.RadioMenuFlyoutItem;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;

namespace IxdaZo.Features.Kanban;

/// <summary>
/// One task's detail page inside the board window: what it is, where it stands,
/// its conversation, its attachments, and what the bots did with it.
/// </summary>
/// <remarks>
/// It lives inside the board window rather than opening one of its own; the
/// board decides which of the two it is showing.
/// While this is showing it re-reads the task on a timer, more often while the
/// log is open and work is running, so the page picks up changes the board and
/// the bots made elsewhere. Closing it stops the timer.
/// </remarks>
internal sealed class KanbanTaskPanel : UserControl, IKanbanDetailHost
{
    /// <summary>The height of one line of folded text.</summary>
    private const double FoldLineHeight = 21;

    private readonly KanbanStore _store;
    private readonly KanbanPage _board;
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly KanbanAttachmentFlow _attach;
    private readonly KanbanDetailWrites _writes;

    private string _taskId;
    private KanbanTaskDetail? _detail;
    private string? _error;
    private Feed _feed = Feed.Comments;
    private (bool, string) _log = (false, "");
    private readonly HashSet<string> _busy = new();
    private string? _editing;
    private string? _comment = "";
    private string? _estimate;
    private double? _uploadProgress;
    private CancellationTokenSource? _poll;
    private TaltedexClient? _watched;
    private int _generation;
    private TextBox? _commentBox;
    private Button? _send;
    private HyperlinkButton? _requeue;
    private bool _pendingRender;

    private readonly StackPanel _page = new() { Spacing = 8, Padding = new Thickness(16, 4, 16, 24) };
    /// <summary>Where an outcome that has no other place to show is said — and the only place success is ever said.</summary>
    private readonly NoticeLine _notice = new();
    /// <summary>The description's box while it is being edited; while it has focus, rebuilds are held back.</summary>
    private TextBox? _bodyBox;
    /// <summary>Which life of this page a write belongs to: turned when the page stops or opens another task.</summary>
    private int _epoch;

    /// <summary>
    /// Shows one task, with the controls to act on it where it lives.
    /// </summary>
    public KanbanTaskPanel(KanbanStore store, string taskId, KanbanPage board)
    {
        _store = store;
        _taskId = taskId;
        _board = board;
        _attach = new(() => AttachmentState());
        _writes = new(this);
        AutomationProperties.SetAutomationId(this, "kanban.task");

        var close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
        };
        AutomationProperties.SetName(close, "Close Task");
        AutomationProperties.SetAutomationId(close, "kanban.task.close");
        close.Click += (_, _) => _board.CloseTask();
        var menu = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle"),
            Flyout = MoreMenu(),
        };
        AutomationProperties.SetName(menu, "More");
        var title = PageKit.Text("Task", 14, bold: true, wrap: true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        var header = new Grid { Padding = new Thickness(8, 8, 8, 4) };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(close);
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        Grid.SetColumn(menu, 2);
        header.Children.Add(menu);
        var grid = new Grid();
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(header);
        var scroll = new ScrollViewer
        {
            Content = _page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        // Over the scroll viewer rather than in it, so showing it never moves
        // the page under the cursor — which would read as the notice having
        // scrolled the content — or under the close button.
        _notice.Bar.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(_notice.Bar, 1);
        grid.Children.Add(_notice.Bar);
        Content = grid;
        // Draws "Loading…" straight away. Nothing is read until Start.
        Render();
    }

    private KanbanTask? Task => _detail?.Task;
    private bool Running => Task?.Status == "running";

    /// <summary>
    /// Begins showing the task and keeping it current.
    /// </summary>
    public void Start()
    {
        // Only one polling loop runs at a time: a second Start cancels the first loop's token
        // before it replaces it.
        _poll?.Cancel();
        _poll = new CancellationTokenSource();
        Watch(AppState.Client);
        PollAsync(_poll.Token);
    }

    /// <summary>
    /// Stops polling. The page can be created again and will start over.
    /// </summary>
    public void Stop()
    {
        // Turning the epoch here makes reads, uploads and file opens that finish after the page
        // closed drop their results and messages.
        _epoch++;
        _busy.Remove("upload");
        _uploadProgress = null;
        _poll?.Cancel();
        _poll = null;
        Watch(null);
        // Not left counting down: it was accountable only while this page was
        // open, and the next open is a new page.
        _notice.Clear();
    }

    /// <summary>
    /// Follows the connection of one client at a time, so the page redraws
    /// when that connection changes state.
    /// </summary>
    private void Watch(TaltedexClient? client)
    {
        // Same client: returning here avoids subscribing the handler twice. The old client is
        // always unhooked before the new one is kept.
        if (ReferenceEquals(client, _watched)) return;
        if (_watched is not null) _watched.Rpc.StateChanged -= LinkChanged;
        _watched = client;
        if (client is not null) client.Rpc.StateChanged += LinkChanged;
    }

    /// <summary>
    /// StateChanged is not assumed to arrive on the UI thread. The redraw is queued onto the
    /// dispatcher this page was built on.
    /// </summary>
    private void LinkChanged(ConnectionState _) => _ui.TryEnqueue(Render);

    /// <summary>
    /// Reads again, now.
    /// </summary>
    public void Reload() => _ = ReadAsync();

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await ReadAsync();
            await ReadLogAsync();
            try
            {
                // Spelled in full because, in an expression, Task here is this page's own property
                // and not the framework type. The wait is 3 s with the log open and the task
                // running, 15 s with the log open otherwise, and 30 s for every other feed. It is
                // worked out after the reads, from the feed showing at that moment.
                await System.Threading.Tasks.Task.Delay(
                    TimeSpan.FromSeconds(_feed == Feed.Log ? (Running ? 3 : 15) : 30), ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReadAsync()
    {
        // The life is taken before the await and checked after it. The epoch in it turns on Stop
        // and on Open, so a reply for a task this page no longer shows is dropped.
        var life = ((IKanbanDetailHost)this).Now;
        try
        {
            var detail = await _store.Api.TaskAsync(life.TaskId, life.Board);
            if (!_writes.Holds(life)) return;
            _detail = detail;
            _error = null;
        }
        catch (Exception e)
        {
            if (!_writes.Holds(life)) return;
            // A failed read only replaces the page with the error card while nothing has loaded
            // yet. Once a detail is shown, later failures leave it in place.
            if (_detail is null) _error = KanbanRest.Reason(e);
        }
        Render();
    }

    private async Task ReadLogAsync()
    {
        var life = ((IKanbanDetailHost)this).Now;
        try
        {
            var log = await _store.Api.LogAsync(life.TaskId, life.Board);
            // Value equality over both parts of the tuple. An unchanged log costs no rebuild on
            // each poll.
            if (_writes.Holds(life) && log != _log)
            {
                _log = log;
                Render();
            }
        }
        catch (Exception) { }
    }

    /// <summary>Shows another task in this page. The board has already kept its own page where it was.</summary>
    private void Open(string id)
    {
        _taskId = id;
        // _generation turns only here, when another task opens. _epoch also turns on Stop. Writes
        // still in flight for the old task then fall outside the current life.
        _generation++;
        _epoch++;
        _detail = null;
        _error = null;
        _editing = null;
        _estimate = null;
        _comment = "";
        // Keys left by the old task's writes are cleared so the new task's controls start enabled.
        _busy.Clear();
        _notice.Clear();
        _feed = Feed.Comments;
        _log = (false, "");
        // The comment box is kept for the life of the panel, so a draft for the old task has to be
        // wiped from it explicitly.
        if (_commentBox is not null) _commentBox.Text = "";
        _pendingRender = false;
        _page.Children.Clear();
        Render();
        // Start cancels the loop that was polling the old task before it begins a new one.
        Start();
    }

    private void Show(string text)
    {
        // Every place a reason is handed over rather than swallowed into nothing
        // lands here.
        _notice.Show(text, seconds: 3);
    }

    /// <summary>The smallest write: gate, note, run, read back, or name what failed.</summary>
    private void Run(string key, Func<KanbanApi, string, Task> write, Action? done = null, KanbanDetailStep? next = null)
        => _writes.Run(Step(key, write, done, next));

    /// <summary>One write, described. Usually just <see cref="Run"/>'s argument; chained only when one write must wait on another.</summary>
    private KanbanDetailStep Step(string key, Func<KanbanApi, string, Task> write, Action? done = null, KanbanDetailStep? next = null)
    {
        var api = _store.Api;
        // The API is taken when the step is described, not when it runs. A chained step still uses
        // the instance of that moment.
        return new(key, board => write(api, board), done, next);
    }

    // IKanbanDetailHost --------------------------------------------------

    KanbanDetailContext IKanbanDetailHost.Now => new(_taskId, _store.Slug, _epoch);
    int IKanbanDetailHost.Opened => _generation;
    bool IKanbanDetailHost.ReadOnly => _store.ReadOnlyGateway;
    ISet<string> IKanbanDetailHost.Busy => _busy;
    void IKanbanDetailHost.Changed() => Render();
    void IKanbanDetailHost.Notice(string text) => Show(text);
    System.Threading.Tasks.Task IKanbanDetailHost.Alert(string title, string reason, Func<System.Threading.Tasks.Task>? retry)
        => PageKit.FailedAsync(XamlRoot, title, reason, retry);
    Task IKanbanDetailHost.ReadTask() => ReadAsync();
    Task IKanbanDetailHost.ReadBoard() => _store.ReadBoardAsync();
    void IKanbanDetailHost.Log(string text) => AppLog.Note("kanban", text);

    private void Move(string to)
    {
        var task = Task;
        // Moving to the lane the task is already in sends nothing.
        if (task is null || to == task.Status) return;
        // A locked lane is explained rather than sent.
        if (KanbanModel.IsLocked(to))
        {
            Show(KanbanModel.LockedReason(to));
            return;
        }
        var id = task.Id;
        Run("move", (api, board) => api.PatchAsync(id, new System.Text.Json.Nodes.JsonObject { ["status"] = to }, board));
    }

    private void Assign(string profile)
    {
        var task = Task;
        // The current assignee is compared with null read as "". Picking the nobody entry on an
        // unassigned task sends nothing.
        if (task is null || profile == (task.Assignee ?? "")) return;
        var id = task.Id;
        Run("assign", (api, board) => api.ReassignAsync(id, profile, board));
    }

    private void SetPriority(int value)
    {
        var task = Task;
        // A missing priority counts as 0, so picking None on a task without one sends nothing.
        if (task is null || value == (task.Priority ?? 0)) return;
        var id = task.Id;
        Run("priority", (api, board) => api.PatchAsync(id, new System.Text.Json.Nodes.JsonObject { ["priority"] = value }, board));
    }

    private void SaveBody()
    {
        // Sends the text as it is in _editing when Save is pressed. The editor only closes once
        // the write has succeeded.
        if (Task is not { } task || _editing is not { } body) return;
        var id = task.Id;
        Run("body", (api, board) => api.PatchAsync(id, new System.Text.Json.Nodes.JsonObject { ["body"] = body }, board), () => _editing = null);
    }

    private void SendComment(bool requeue)
    {
        var task = Task;
        if (task is null || !KanbanCommentDraft.CanSend(_comment, Sending())) return;
        var text = KanbanCommentDraft.Body(_comment);
        var id = task.Id;
        // Both keys count as sending, so neither composer action can start while the other is in
        // flight.
        Run(requeue ? "requeue" : "comment",
            (api, board) => api.CommentAsync(id, text, board),
            () =>
            {
                _comment = "";
                if (_commentBox is not null) _commentBox.Text = "";
            },
            requeue ? Step("restart", (api, board) => api.ReclaimAsync(id, board), () => Show("Note posted. The task starts again with it.")) : null);
    }

    private void Reclaim()
    {
        if (Task is not { } task) return;
        var id = task.Id;
        Run("reclaim", (api, board) => api.ReclaimAsync(id, board));
    }

    private void RunEstimate()
    {
        if (Task is not { } task) return;
        var id = task.Id;
        string? said = null;
        // The result is carried out of the write through the captured local and only shown in
        // done. A failed estimate leaves _estimate null and the link usable again.
        Run("estimate", async (api, board) => said = await api.EstimateAsync(id, board),
            () => _estimate = said);
    }

    // Actions

    private void CopyText(string text, string what)
    {
        PageKit.Copy(text);
        Show(KanbanCopy.Copied(what));
    }

    private async Task AskPriorityAsync()
    {
        if (Task is not { } task) return;
        var text = (await PageKit.PromptAsync(XamlRoot, "Priority", "Higher numbers are picked up first.",
            (task.Priority ?? 0).ToString(), "Set", "0"))?.Trim();
        // Empty input and a cancelled prompt (null) both change nothing. Non-numbers, values too
        // large for an int, and negatives are refused with a notice.
        if (string.IsNullOrEmpty(text)) return;
        if (!int.TryParse(text, out var value) || value < 0)
        {
            Show("Priority is a whole number, 0 or more");
            return;
        }
        SetPriority(value);
    }

    /// <summary>What one pick of a file is measured against, now.</summary>
    private KanbanAttachmentState AttachmentState() => new(
        Task?.Id,
        _store.Slug,
        _epoch,
        _store.ReadOnlyGateway,
        AppState.Client is { } client && client.AccountId == _store.AccountId
            && client.Rpc.State == ConnectionState.Open,
        _busy.Contains("upload"));

    /// <summary>
    /// Takes one file from the place the user chose, and reads everything
    /// back so the page only ever shows what the board holds.
    /// </summary>
    private async Task AddAttachmentAsync(KanbanAttachmentSource source)
    {
        // Success and failure are handled inside UploadAsync. Only the outcomes that never reach
        // it are handled here.
        switch (await _attach.RunAsync(source, PickAsync, UploadAsync))
        {
            case KanbanAttachmentOutcome.ReadOnly: Show("Changes are off for this gateway."); break;
            case KanbanAttachmentOutcome.Superseded: Render(); break;
            case KanbanAttachmentOutcome.Dropped: AppLog.Note("kanban", "attachment pick dropped: the task or board changed"); break;
        }
    }

    private async Task<KanbanAttachmentPick?> PickAsync(KanbanAttachmentChoice choice)
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            ViewMode = choice.Thumbnails
                ? Windows.Storage.Pickers.PickerViewMode.Thumbnail
                : Windows.Storage.Pickers.PickerViewMode.List,
            SuggestedStartLocation = choice.Start == KanbanPickerStart.Photos
                ? Windows.Storage.Pickers.PickerLocationId.PicturesLibrary
                : Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        foreach (var filter in choice.FileTypes) picker.FileTypeFilter.Add(filter);
        // WinUI 3 desktop pickers need the owner window's handle before they can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, PageKit.WindowHandle());
        try
        {
            var file = await picker.PickSingleFileAsync();
            return file is null ? null : new(file.Path, file.Name);
        }
        catch (Exception e)
        {
            // Any picker failure is logged and treated as no file picked.
            AppLog.Error("kanban", e);
            return null;
        }
    }

    private async Task<bool> UploadAsync(KanbanAttachmentTarget target, KanbanAttachmentPick pick)
    {
        var epoch = target.Epoch;
        _busy.Add("upload");
        try
        {
            // A file that has gone since it was picked throws here and takes the failure path.
            // FinishUpload then puts the control back.
            _uploadProgress = KanbanAttachmentFlow.StartProgress(new FileInfo(pick.Path).Length);
            Render();
            await _store.Api.AddAttachmentAsync(
                target.TaskId, pick.Path, KanbanAttachmentUpload.SendName(pick.Name), target.Board,
                progress: (sent, total) => _ui.TryEnqueue(() =>
                {
                    // Progress arrives off the UI thread and is queued onto it. Callbacks that
                    // land after another task opened, or after the upload finished and cleared the
                    // progress, are ignored.
                    if (epoch != _epoch || _uploadProgress is null) return;
                    if (KanbanAttachmentFlow.Fraction(sent, total) is not { } value) return;
                    _uploadProgress = value;
                    Render();
                }));
            // The control is put back before the read-back, so it never sits busy while the task
            // is being re-read.
            FinishUpload(epoch);
            // The page has moved on: the upload still counts as done, but there is nothing here to
            // refresh or tell.
            if (epoch != _epoch) return true;
            await ReadAsync();
            Show("Attachment Added");
            return true;
        }
        catch (Exception e)
        {
            FinishUpload(epoch);
            var (real, gone) = KanbanAttachmentFlow.Reason(e);
            // Only the extension is logged, never the file's name.
            AppLog.Note("kanban", "attachment failed (" + Path.GetExtension(pick.Name) + ")");
            // A failure is only shown to the same life of the page that started the upload.
            if (epoch != _epoch) return false;
            await PageKit.FailedAsync(XamlRoot, "Couldn’t Add Attachment", real);
            // When the failure says the task is gone, both the task and the board are re-read. The
            // page then shows what the board holds now.
            if (gone)
            {
                await ReadAsync();
                await _store.ReadBoardAsync();
            }
            return false;
        }
    }

    /// <summary>Puts the control back as soon as the write it belongs to is over, success or not.</summary>
    private void FinishUpload(int epoch)
    {
        if (epoch != _epoch) return;
        _busy.Remove("upload");
        _uploadProgress = null;
        Render();
    }

    /// <summary>
    /// Copies an attachment out and opens it in whatever the user has for its
    /// kind. It is copied under the app's own folder rather than straight to a
    /// temp path, since Windows is free to clear that.
    /// </summary>
    private async Task OpenAttachmentAsync(KanbanAttachment attachment)
    {
        var key = "attachment-" + attachment.Id;
        // Add returns false when this attachment is already being opened, so a second click does
        // nothing until the first finishes.
        if (!_busy.Add(key)) return;
        var life = ((IKanbanDetailHost)this).Now;
        Render();
        try
        {
            // One folder per attachment id. Two attachments with the same name don't overwrite
            // each other's copies.
            var folder = Path.Combine(AppPaths.Root, "kanban-files", attachment.Id);
            Directory.CreateDirectory(folder);
            var name = KanbanAttachmentUpload.SendName(attachment.Filename);
            // A name that comes back empty from SendName is saved as "attachment".
            var path = Path.Combine(folder, name is { Length: > 0 } ? name : "attachment");
            await _store.Api.AttachmentAsync(attachment.Id, life.Board, path);
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
        catch (Exception e) { if (_writes.Holds(life)) Show(KanbanRest.Reason(e)); }
        finally { _busy.Remove(key); Render(); }
    }

    /// <summary>Everything else a task can do, for the places that have no room for it.</summary>
    // Rebuilt rather than kept: a flyout built once holds one command, and a
    // menu still offering it after the task has been archived away is worse
    // than a menu that briefly isn't there.
    private MenuFlyout MoreMenu()
    {
        var menu = new MenuFlyout();
        // Filled each time it opens, from the task as it is then. With no task loaded the menu is
        // left empty.
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            var task = Task;
            if (task is null) return;
            // An untitled task is copied by its id, the same fallback the page's title uses.
            menu.Items.Add(MenuItem("Copy Title", "\uE8C8", () => CopyText(task.Title.Length == 0 ? task.Id : task.Title, "title")));
            menu.Items.Add(MenuItem("Copy Task ID", "\uE8C8", () => CopyText(task.Id, "task ID")));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("Archive", "\uE7B8", () => _board.ArchiveAsync(task)));
            var delete = MenuItem("Delete", "\uE74D", () => _board.ConfirmDeleteAsync(task));
            delete.Foreground = PageKit.Critical;
            menu.Items.Add(delete);
        };
        return menu;
    }

    private static MenuFlyoutItem MenuItem(string text, string? glyph, Action run)
    {
        var item = new MenuFlyoutItem { Text = text };
        if (glyph is not null) item.Icon = new FontIcon { Glyph = glyph };
        item.Click += (_, _) => run();
        return item;
    }

    // Rendering

    /// <summary>True while the owner is typing, which is when a rebuild would destroy what they are typing.</summary>
    private bool Typing =>
        _commentBox is not null && _commentBox.FocusState != FocusState.Unfocused
        || _bodyBox is not null && _bodyBox.FocusState != FocusState.Unfocused;

    /// <summary>
    /// Rebuilds the page. Quietly, while the owner is typing: rebuilding then would destroy what is
    /// being typed, and the comment already mirrors the field into <see cref="_comment"/>, so it
    /// is the rest that have to be left alone rather than this whole thing.
    /// </summary>
    private void Render()
    {
        // Also while the page is still empty: a page whose first fetch has not landed yet
        // is filling, not updating, and holding that from the owner would leave a dead
        // screen politely prepared instead of one that appears when it is ready.
        if (Typing && _detail is not null && _page.Children.Count > 0)
        {
            _pendingRender = true;
            UpdateCommentButtons();
            return;
        }
        _pendingRender = false;
        // The description box is recreated by every rebuild. The old reference is dropped so
        // Typing doesn't read the focus of a box no longer on the page.
        _bodyBox = null;
        _page.Children.Clear();
        // The error card shows only when no detail was ever loaded; otherwise this shows
        // "Loading…".
        if (_detail is null)
        {
            if (_error is { } error)
            {
                var card = new StackPanel { Spacing = 4 };
                card.Children.Add(PageKit.Text("Couldn’t Load This Task", 14, wrap: true));
                card.Children.Add(PageKit.Text("Check your connection, then try again.", 12, color: PageKit.Critical, wrap: true));
                card.Children.Add(PageKit.Text(error, 12, color: PageKit.Secondary, wrap: true));
                _page.Children.Add(PageKit.Card(card));
            }
            else
            {
                var loading = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0),
                };
                loading.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18 });
                loading.Children.Add(PageKit.Text("Loading…", 14, color: PageKit.Secondary, wrap: true));
                _page.Children.Add(loading);
            }
            return;
        }
        var detail = _detail;
        var task = detail.Task;
        var now = DateTimeOffset.Now;

        // The title is the task, so it earns the weight and sits outside the
        // card the details live in.
        _page.Children.Add(StatusButton(task));
        // An untitled task is shown by its id, so the heading is never empty.
        var title = PageKit.Text(task.Title.Length == 0 ? task.Id : task.Title, 20, bold: true, wrap: true);
        title.IsTextSelectionEnabled = true;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        AutomationProperties.SetAutomationId(title, "kanban.task.title");
        _page.Children.Add(title);
        if (KanbanModel.MadeLine(task, now, PageKit.BotName) is { } made)
        {
            _page.Children.Add(PageKit.Text(made, 13, color: PageKit.Secondary, wrap: true));
        }

        NowBlock(task, now);
        _page.Children.Add(FactRow("Assigned To", AssignButton(task), _busy.Contains("assign")));
        _page.Children.Add(FactRow("Priority", PriorityButton(task), _busy.Contains("priority")));
        if (detail.Parents.Count > 0)
        {
            _page.Children.Add(PageKit.Header("Waiting On"));
            _page.Children.Add(Links(detail.Parents, detail));
        }
        if (detail.Children.Count > 0)
        {
            _page.Children.Add(PageKit.Header("Holding Up"));
            _page.Children.Add(Links(detail.Children, detail));
        }
        if (task.Result is { Length: > 0 } result)
        {
            _page.Children.Add(PageKit.Header("Result"));
            _page.Children.Add(Folded(result, KanbanTextPart.Result));
        }
        Description(task);
        // While the task runs, the working card already carries the latest update. It is repeated
        // here only once the task has stopped.
        if (!Running && KanbanModel.LatestUpdate(task) is { } update)
        {
            _page.Children.Add(PageKit.Header("Latest Update"));
            _page.Children.Add(Folded(update, KanbanTextPart.Output));
        }
        if (task.LastFailureError is { Length: > 0 } error2)
        {
            _page.Children.Add(PageKit.Header("Last Error"));
            var message = PageKit.Text(error2, 12, color: PageKit.Critical, wrap: true);
            message.FontFamily = new FontFamily("Consolas");
            message.IsTextSelectionEnabled = true;
            _page.Children.Add(message);
        }
        History(detail, now);
        if (detail.Attachments is { } files) Attachments(files);
        Details(task);

        var estimate = new HyperlinkButton
        {
            Content = _estimate ?? (_busy.Contains("estimate") ? "Estimating…" : "Estimate Effort"),
            IsEnabled = !_busy.Contains("estimate") && _estimate is null,
            Margin = new Thickness(0, 8, 0, 0),
        };
        estimate.Click += (_, _) => RunEstimate();
        _page.Children.Add(estimate);
        if (_estimate is null) _page.Children.Add(PageKit.Text("Asks a model for a rough size of the work.", 12, color: PageKit.Secondary, wrap: true));
    }

    /// <summary>
    /// Where the task stands, and where it can go next. The status is a
    /// menu and not only a card at the bottom, so moving a task is
    /// possible whatever state it is in and wherever it was opened
    /// from; the card stays, because work that stopped needs plain
    /// words and one obvious way forward.
    /// </summary>
    private FrameworkElement StatusButton(KanbanTask task)
    {
        // The lanes this board actually has rather than the default order:
        // the gateway decides which of a task's lanes this page knows.
        var lanes = _store.Board?.Columns.Select(c => c.Name).Where(n => n != "archived")
            ?? KanbanModel.StatusOrder;
        // The menu only offers what it would accept: the other open
        // lanes, plus wherever the task stands now, so the one it is
        // in is marked rather than missing.
        var options = lanes.Where(n => n == task.Status || !KanbanModel.IsLocked(n));
        var dot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        dot.Children.Add(PageKit.Dot(PageKit.Tone(task.Status), 8));
        dot.Children.Add(PageKit.Text(KanbanModel.Label(task.Status), 13, bold: true, wrap: false));
        var menu = new MenuFlyout();
        foreach (var status in options)
        {
            var lane = status;
            var item = new RadioMenuFlyoutItem
            {
                Text = KanbanModel.Label(lane),
                IsChecked = lane == task.Status,
                GroupName = "status",
            };
            item.Click += (_, _) => Move(lane);
            menu.Items.Add(item);
        }
        // Disabled while a move is in flight, so a second move can't be sent on top of it.
        var button = new DropDownButton { Content = dot, Flyout = menu, IsEnabled = !_busy.Contains("move") };
        button.CornerRadius = new CornerRadius(12);
        AutomationProperties.SetName(button, "Status: " + KanbanModel.Label(task.Status) + ". Change");
        AutomationProperties.SetAutomationId(button, "kanban.task.status");
        return button;
    }

    /// <summary>
    /// What is true about the task right now, and where it can go next.
    /// </summary>
    /// <remarks>
    /// The next move is its own button with the plain word on it.
    /// Work that stopped is a warning, and a warning has to stand out rather than sit
    /// there. When there is no move to offer, it says so in a line, so every corner of
    /// the page is explained.
    /// </remarks>
    private void NowBlock(KanbanTask task, DateTimeOffset now)
    {
        // The quick move is dropped when its target lane is locked. Everything below then treats
        // the task as having no move.
        var quick = KanbanModel.QuickMove(task.Status) is { } move && !KanbanModel.IsLocked(move.Item1) ? move : (ValueTuple<string, string>?)null;
        var detail = task.Diagnostics ?? [];
        // Ready with no assignee and no board fallback: nothing will pick this task up. It gets
        // its own warning.
        var idle = task.Status == "ready" && task.Assignee is null && _store.Fallback.Length == 0;
        if (task.Status == "running")
            _page.Children.Add(WorkingCard(task, now));
        if (detail.Count == 0 && task.Status == "blocked")
        {
            // The one stop without a diagnostic of its own: it is the task's
            // own word and there is nothing further to say about what happened.
            _page.Children.Add(Callout("warning", KanbanModel.BlockReason(task.BlockKind),
                "The bot stopped and is waiting. Add a comment with what it needs, then unblock it.", [], quick));
        }
        for (var i = 0; i < detail.Count; i++)
        {
            // Only the actions this page can carry out, and no unblock where
            // the page already offers moving the task back to ready.
            var actions = detail[i].Actions.Where(a => a.Kind is "reclaim" or "unblock" or "cli_hint"
                && (a.Kind != "unblock" || quick?.Item1 != "ready")).ToList();
            _page.Children.Add(Callout(
                detail[i].Severity,
                detail[i].Title + (detail[i].Count > 1 ? $" ×{detail[i].Count}" : ""),
                detail[i].Detail,
                actions,
                i == 0 ? quick : null));
        }
        if (idle)
        {
            _page.Children.Add(Callout("warning", "Won’t Run Yet",
                "No one is assigned and this board has no default bot. Assign it to a bot below.", [], null));
        }
        // The move the task would speak for itself in one tap: re-run it, send it
        // back to be worked on again, or signing off on a job that is finished.
        if (quick is { } single && detail.Count == 0 && task.Status != "blocked")
        {
            // Finishing is the one move with a receipt to show, and the page
            // otherwise says nothing about when a task ended.
            if (task.Status == "done" && task.CompletedAt is { } finished)
            {
                var done = new Grid { ColumnSpacing = 12 };
                done.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                done.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                done.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                done.Children.Add(new FontIcon { Glyph = "\uE930", FontSize = 22, Foreground = PageKit.Solid(PageKit.Green) });
                var words = new StackPanel { Spacing = 2 };
                words.Children.Add(PageKit.Text("Finished", 13, bold: true, wrap: true));
                words.Children.Add(PageKit.Text(KanbanModel.When(finished), 12, color: PageKit.Secondary, wrap: true));
                Grid.SetColumn(words, 1);
                done.Children.Add(words);
                // Not accented here: on a finished task the move back is offered, not urged.
                var action = PrimaryButton(single, accent: false);
                Grid.SetColumn(action, 2);
                done.Children.Add(action);
                _page.Children.Add(PageKit.Card(done));
                return;
            }
            if (KanbanModel.StatusLine(task.Status, null) is { Length: > 0 } said) _page.Children.Add(PageKit.Text(said, 13, color: PageKit.Secondary, wrap: true));
            _page.Children.Add(PrimaryButton(single, accent: true));
            return;
        }
        // Each of these cases has already said something above. A status line would only repeat
        // it.
        if (quick is not null || task.Status == "running" || detail.Count > 0 || idle) return;
        if (KanbanModel.StatusLine(task.Status, task.Assignee is null ? null : PageKit.BotName(task.Assignee)) is { Length: > 0 } line)
            _page.Children.Add(PageKit.Text(line, 13, color: PageKit.Secondary, wrap: true));
    }

    /// <summary>The one move a task has, as the page's main button.</summary>
    /// <param name="accent">True where the button is the page's main action and carries the accent.</param>
    private Button PrimaryButton(ValueTuple<string, string> move, bool accent)
    {
        // The move button shows "Moving…" and stays disabled until the write completes.
        var button = PageKit.Push(_busy.Contains("move") ? "Moving…" : move.Item2, () => Move(move.Item1), accent);
        button.IsEnabled = !_busy.Contains("move");
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(button, "kanban.task.primary");
        return button;
    }

    /// <summary>
    /// What the bot is doing right now, as its own place once the card stops
    /// saying so: its face, what it is working on, and how long it has been.
    /// </summary>
    private FrameworkElement WorkingCard(KanbanTask task, DateTimeOffset now)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        if (task.Assignee is { } who)
        {
            row.Children.Add(PageKit.Face(who, 40));
        }
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(PageKit.Text(KanbanCopy.WorkingOnIt(task.Assignee is { } named ? PageKit.BotName(named) : null), 13, bold: true, wrap: true));
        // A run's own start is preferred. The task's first start is used only when there is none.
        words.Children.Add(PageKit.Text(KanbanCopy.SoFar(KanbanModel.RunningFor(task.CurrentRunStartedAt ?? task.StartedAt, now)), 12, color: PageKit.Secondary, wrap: true));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        // Something is happening: a real activity sign rather than a second
        // decoration on the same screen.
        var working = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        Grid.SetColumn(working, 2);
        row.Children.Add(working);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(row);
        // The latest thing the bot has got out, shown while it's working rather
        // than only once it has stopped.
        if (KanbanModel.LatestUpdate(task) is { } update)
        {
            stack.Children.Add(new Border { Height = 1, Background = PageKit.Brush("DividerStrokeColorDefaultBrush") });
            stack.Children.Add(PageKit.Text("Latest Update", 12, bold: true, color: PageKit.Secondary, wrap: true));
            stack.Children.Add(Folded(update, KanbanTextPart.Activity));
        }
        var card = PageKit.Card(stack, 14);
        AutomationProperties.SetAutomationId(card, "kanban.task.working");
        return card;
    }

    private FrameworkElement Callout(string severity, string title, string detail,
        IReadOnlyList<KanbanDiagnosticAction> actions, ValueTuple<string, string>? primary)
    {
        // Any severity other than "error" is drawn as a warning.
        var tone = severity == "error" ? PageKit.Red : PageKit.Orange;
        var stack = new StackPanel { Spacing = 8 };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.Children.Add(new FontIcon
        {
            Glyph = severity == "error" ? "\uEA39" : "\uE7BA",
            FontSize = 14,
            Foreground = PageKit.Solid(tone),
        });
        heading.Children.Add(PageKit.Text(title, 13, bold: true, color: PageKit.Solid(tone), wrap: true));
        stack.Children.Add(heading);
        if (detail.Length > 0)
        {
            // Longer details are cut to their first 180 characters plus an ellipsis, with a toggle
            // to show the whole text. The open state lives in the closure, so every rebuild starts
            // folded.
            var shown = detail.Length > 180 ? detail[..180] + "…" : detail;
            var body = PageKit.Text(shown, 13, wrap: true);
            stack.Children.Add(body);
            if (detail.Length > 180)
            {
                var open = false;
                var toggle = new HyperlinkButton { Content = "Show More", Padding = new Thickness(0) };
                toggle.Click += (_, _) =>
                {
                    open = !open;
                    body.Text = open ? detail : detail[..180] + "…";
                    toggle.Content = open ? "Show Less" : "Show More";
                };
                stack.Children.Add(toggle);
            }
        }
        if (primary is not null || actions.Count > 0)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (primary is { } move) row.Children.Add(PrimaryButton(move, accent: true));
            foreach (var action in actions)
            {
                var a = action;
                row.Children.Add(PageKit.Push(
                    a.Kind == "cli_hint" && a.Command is not null ? a.Label + " (Copies " + a.Command + ")" : a.Label,
                    () =>
                    {
                        switch (a.Kind)
                        {
                            case "reclaim": Reclaim(); break;
                            case "unblock": Move("ready"); break;
                            // Only cli_hint reaches here. It copies the command, or the label when
                            // there is none.
                            default: CopyText(a.Command ?? a.Label, "command"); break;
                        }
                    }));
            }
            stack.Children.Add(row);
        }
        var band = new Border
        {
            Child = stack,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
        };
        band.Background = new SolidColorBrush(tone) { Opacity = 0.10 };
        return band;
    }

    /// <summary>
    /// One fact, labelled on the left and not the value's neighbour.
    /// </summary>
    /// <remarks>
    /// Far apart so the left one reads as a name for the right one rather than two
    /// values that happen to sit side by side. A working indicator rides between
    /// them when the value can't show that itself, so a move that is still in
    /// flight has something to look at instead of a control that silently does
    /// nothing.
    /// </remarks>
    private static FrameworkElement FactRow(string label, FrameworkElement value, bool busy)
    {
        var row = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var name = PageKit.Text(label, 13, color: PageKit.Secondary, wrap: true);
        name.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(name);
        // The middle column is Auto, so without a spinner it takes no width and the value stays
        // against the right edge.
        if (busy)
        {
            var spin = new ProgressRing { IsActive = true, Width = 12, Height = 12 };
            Grid.SetColumn(spin, 1);
            row.Children.Add(spin);
        }
        Grid.SetColumn(value, 2);
        row.Children.Add(value);
        return row;
    }

    private FrameworkElement AssignButton(KanbanTask task)
    {
        // With no board fallback, the nobody entry is worded from an empty name.
        var nobody = KanbanModel.NobodyWords(_store.Fallback.Length == 0 ? "" : PageKit.BotName(_store.Fallback));
        var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (task.Assignee is not null) face.Children.Add(PageKit.Face(task.Assignee, 18));
        face.Children.Add(PageKit.Text(task.Assignee is null ? nobody : PageKit.BotName(task.Assignee), 13, wrap: false));
        var menu = new MenuFlyout();
        foreach (var profile in _store.Profiles)
        {
            var name = profile.Name;
            var item = new RadioMenuFlyoutItem
            {
                Text = PageKit.BotName(name),
                IsChecked = name == task.Assignee,
                GroupName = "assign",
            };
            item.Click += (_, _) => Assign(name);
            menu.Items.Add(item);
        }
        var clear = new RadioMenuFlyoutItem
        {
            Text = nobody,
            IsChecked = task.Assignee is null,
            GroupName = "assign",
        };
        // An empty profile name unassigns the task.
        clear.Click += (_, _) => Assign("");
        menu.Items.Add(clear);
        var button = new DropDownButton { Content = face, Flyout = menu };
        AutomationProperties.SetName(button, "Assigned To: " + (task.Assignee is null ? nobody : PageKit.BotName(task.Assignee)) + ". Change");
        AutomationProperties.SetAutomationId(button, "kanban.task.assign");
        return button;
    }

    private FrameworkElement PriorityButton(KanbanTask task)
    {
        var current = task.Priority ?? 0;
        var menu = new MenuFlyout();
        // The current value is added, so a priority set outside the presets still appears checked.
        // For example, 7 gives 0, 1, 2, 3, 5, 7, 10. Distinct keeps a preset from appearing twice.
        foreach (var value in new[] { 0, 1, 2, 3, 5, 10 }.Append(current).Distinct().Order())
        {
            var v = value;
            var item = new RadioMenuFlyoutItem
            {
                Text = v == 0 ? "None" : v.ToString(),
                IsChecked = v == current,
                GroupName = "priority",
            };
            item.Click += (_, _) => SetPriority(v);
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(MenuItem("Other Number…", null, () => AskPriorityAsync()));
        var button = new DropDownButton { Content = current == 0 ? "None" : current.ToString(), Flyout = menu };
        ToolTipService.SetToolTip(button, "Priority · Higher Goes First");
        AutomationProperties.SetName(button, "Priority: " + (current == 0 ? "None" : current.ToString()) + ", higher goes first. Change");
        AutomationProperties.SetAutomationId(button, "kanban.task.priority");
        return button;
    }

    /// <summary>The tasks this one depends on or holds up, each as a way in.</summary>
    private FrameworkElement Links(IReadOnlyList<string> ids, KanbanTaskDetail detail)
    {
        var stack = new StackPanel { Spacing = 2 };
        foreach (var id in ids)
        {
            // The linked task may not be on the loaded board. It then gets a grey dot and no lane,
            // and its title comes from the detail or falls back to its id.
            var other = _store.Board?.Task(id);
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(PageKit.Dot(other is null ? PageKit.Rgb(142, 142, 147) : PageKit.Tone(other.Status), 8));
            var name = PageKit.Text(detail.LinkTitles.GetValueOrDefault(id) ?? other?.Title ?? id, 13, wrap: true);
            name.MaxLines = 2;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            if (other is not null)
            {
                var lane = PageKit.Text(KanbanModel.Label(other.Status), 12, color: PageKit.Secondary, wrap: true);
                Grid.SetColumn(lane, 2);
                row.Children.Add(lane);
            }
            var target = id;
            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = PageKit.Style("QuietButtonStyle"),
            };
            // The link opens in this same page through Open, which resets per-task state and
            // restarts polling.
            button.Click += (_, _) => Open(target);
            stack.Children.Add(button);
        }
        return PageKit.Card(stack, 4);
    }

    /// <summary>
    /// Renders one long text as Markdown, folded to the number of lines its
    /// part allows, with a toggle to open and fold it again.
    /// </summary>
    /// <remarks>
    /// Folded by measurement rather than by counting lines: the text is viewed
    /// through a scroll window the rendered blocks fill, so the preview
    /// reaches exactly where the fold does, on prose and code blocks alike.
    /// </remarks>
    private static FrameworkElement Folded(string text, KanbanTextPart part)
    {
        // The fold height in pixels. A part allowed 4 lines folds at 4 × 21 = 84.
        var fold = KanbanText.FoldLines(part) * FoldLineHeight;
        var outer = new StackPanel { Spacing = 4 };
        var body = new StackPanel();
        MarkdownRenderer.Render(KanbanText.Markdown(text), body);
        var window = new ScrollViewer
        {
            Content = body,
            MaxHeight = fold,
            IsTabStop = false,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetAutomationId(window, "kanban.task.text." + part.ToString().ToLowerInvariant());
        outer.Children.Add(window);
        var toggle = new HyperlinkButton { Content = "Show More", Padding = new Thickness(0), Visibility = Visibility.Collapsed };
        toggle.Click += (_, _) =>
        {
            // An infinite MaxHeight means the text is open, so the click folds it; any other value
            // means it unfolds.
            var open = !double.IsPositiveInfinity(window.MaxHeight);
            window.MaxHeight = open ? double.PositiveInfinity : fold;
            toggle.Content = open ? "Show Less" : "Show More";
            // Back to the top rather than the middle: folding a long text
            // shouldn't leave the beginning above the visible window.
            if (!open) window.ChangeView(null, 0, null, disableAnimation: true);
        };
        // Not decided up front because the choice has to wait for the rendered
        // height; once unfolded, the toggle stays so the text can be folded again.
        body.SizeChanged += (_, _) =>
            toggle.Visibility = double.IsPositiveInfinity(window.MaxHeight) || body.ActualHeight > fold + 1
                ? Visibility.Visible : Visibility.Collapsed;
        outer.Children.Add(toggle);
        return outer;
    }

    private void Description(KanbanTask task)
    {
        // A heading with its actions to its right.
        var header = new Grid();
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(PageKit.Header("Description"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Bottom };
        if (_editing is null)
        {
            // Edit is offered only for an existing description. An empty one gets the add link
            // below instead.
            if ((task.Body ?? "").Length > 0)
            {
                var edit = PageKit.Quiet("Edit", () => { _editing = task.Body ?? ""; Render(); });
                AutomationProperties.SetAutomationId(edit, "kanban.task.edit");
                actions.Children.Add(edit);
            }
        }
        else
        {
            // Cancel discards the draft. Nothing is sent.
            var cancel = PageKit.Quiet("Cancel", () => { _editing = null; Render(); });
            AutomationProperties.SetAutomationId(cancel, "kanban.task.cancel");
            actions.Children.Add(cancel);
            var save = PageKit.Push("Save", SaveBody, accent: true);
            save.IsEnabled = !_busy.Contains("body");
            actions.Children.Add(save);
        }
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        _page.Children.Add(header);
        if (_editing is { } text)
        {
            var box = new TextBox
            {
                AcceptsReturn = true,
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Height = 180,
            };
            // Kept so Typing can see this box's focus and hold rebuilds back while it has it.
            _bodyBox = box;
            // Settles a render that was held while this was being typed, so
            // leaving the field leaves the page no staler than the data allows.
            box.LostFocus += (_, _) => { if (_pendingRender) Render(); };
            AutomationProperties.SetName(box, "Description");
            AutomationProperties.SetAutomationId(box, "kanban.task.body");
            // Mirrored on every keystroke, so a rebuild recreates the box with what was typed.
            box.TextChanged += (_, _) => _editing = box.Text;
            var save = new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control };
            save.Invoked += (_, e) =>
            {
                // Handled here so the platform does not also add a line in the
                // box behind what is a command.
                e.Handled = true;
                SaveBody();
            };
            // Hidden so the Ctrl+Enter tooltip doesn't cover the box.
            box.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            box.KeyboardAccelerators.Add(save);
            _page.Children.Add(box);
        }
        else if (KanbanText.Description(task.Body) is { } shown && shown.Mode == KanbanDescriptionMode.Reader)
        {
            _page.Children.Add(PageKit.Card(Folded(task.Body!, KanbanTextPart.Description)));
        }
        else
        {
            // Nothing worth reading as a description, so the page offers to add one.
            var add = new HyperlinkButton { Content = "Add a Description" };
            // An empty string opens the editor with nothing in it; null means not editing.
            add.Click += (_, _) => { _editing = ""; Render(); };
            _page.Children.Add(add);
        }
    }

    private void History(KanbanTaskDetail detail, DateTimeOffset now)
    {
        var offered = new List<Feed> { Feed.Comments };
        if (detail.Events.Count > 0) offered.Add(Feed.Activity);
        if (detail.Runs.Count > 0) offered.Add(Feed.Runs);
        // The log tab appears only when the log read says it exists and it has text.
        if (_log.Item1 && _log.Item2.Length > 0) offered.Add(Feed.Log);
        // A chosen feed that is no longer offered falls back to Comments for this draw only. _feed
        // is kept, so the tab returns once it is offered again.
        var feed = offered.Contains(_feed) ? _feed : Feed.Comments;
        // The head is drawn only when there is a choice to make, rather than
        // always being present with a single option in it.
        if (offered.Count > 1)
        {
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 14, 0, 4) };
            foreach (var option in offered)
            {
                var choice = option;
                var label = choice switch
                {
                    Feed.Comments => KanbanCopy.CommentsTab(detail.Comments.Count),
                    Feed.Activity => "Activity",
                    Feed.Runs => "Runs",
                    _ => "Log",
                };
                var tab = new ToggleButton { Content = label, IsChecked = choice == feed };
                // Opening the log reads it at once, not at the next poll, which can be 30 s away.
                tab.Click += (_, _) => { _feed = choice; Render(); if (choice == Feed.Log) _ = ReadLogAsync(); };
                tabs.Children.Add(tab);
            }
            AutomationProperties.SetName(tabs, "Task history");
            _page.Children.Add(tabs);
        }
        else
        {
            // One feed is everything there is, shown without ceremony.
            _page.Children.Add(PageKit.Header("Comments"));
        }
        var stack = new StackPanel { Spacing = 10 };
        switch (feed)
        {
            case Feed.Comments:
                foreach (var comment in detail.Comments)
                {
                    var row = new Grid { ColumnSpacing = 10 };
                    row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                    // "desktop" is the author this page shows as "You", with a generic icon
                    // instead of a bot's face.
                    row.Children.Add(comment.Author == "desktop"
                        ? new FontIcon { Glyph = "\uE77B", FontSize = 22, Foreground = PageKit.Tertiary, VerticalAlignment = VerticalAlignment.Top }
                        : PageKit.Face(comment.Author, 24));
                    var words = new StackPanel { Spacing = 3 };
                    var header = new TextBlock { FontSize = 13 };
                    header.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = comment.Author == "desktop" ? "You" : PageKit.BotName(comment.Author), FontWeight = FontWeights.SemiBold });
                    header.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " + KanbanModel.Ago(comment.CreatedAt, now), Foreground = PageKit.Tertiary, FontSize = 12 });
                    words.Children.Add(header);
                    words.Children.Add(Folded(comment.Body, KanbanTextPart.Comment));
                    Grid.SetColumn(words, 1);
                    row.Children.Add(words);
                    stack.Children.Add(row);
                }
                stack.Children.Add(CommentBox());
                break;
            case Feed.Activity:
                // Activity and runs are shown reversed from the order the detail holds them in.
                foreach (var occurrence in detail.Events.Reverse())
                {
                    var (label, extra) = KanbanModel.ActivityLine(occurrence.Kind, occurrence.Payload,
                        KanbanModel.EventText(occurrence.Kind, occurrence.Payload), PageKit.BotName);
                    stack.Children.Add(FeedRow(EventGlyph(occurrence.Kind), null, label, extra,
                        KanbanModel.Ago(occurrence.CreatedAt, now), false));
                }
                break;
            case Feed.Runs:
                foreach (var run in detail.Runs.Reverse())
                {
                    var failed = KanbanModel.RunFailed(run);
                    var glyph = failed ? "\uEB90" : KanbanModel.RunLive(run) ? "\uF16A" : "\uE930";
                    Windows.UI.Color? tone = failed ? PageKit.Red
                        : KanbanModel.RunLive(run) ? null : PageKit.Green;
                    stack.Children.Add(FeedRow(glyph, tone, KanbanModel.RunWords(run, PageKit.BotName),
                        run.Error ?? run.Summary, KanbanModel.Ago(run.EndedAt ?? run.StartedAt, now), failed));
                }
                break;
            case Feed.Log:
                var log = PageKit.Text(_log.Item2, 11, wrap: true);
                log.FontFamily = new FontFamily("Consolas");
                log.IsTextSelectionEnabled = true;
                stack.Children.Add(log);
                break;
        }
        _page.Children.Add(PageKit.Card(stack));
        if (feed == Feed.Comments) _page.Children.Add(PageKit.Text(
            Running ? "The bot reads new comments while it works." : "Comments are part of what the bot reads when it picks this up.", 12, color: PageKit.Secondary, wrap: true));
    }

    private enum Feed { Comments, Activity, Runs, Log }

    private static string EventGlyph(string kind) => kind switch
    {
        "created" => "\uE710",
        "comment" or "commented" => "\uE8BD",
        "assigned" or "reassigned" => "\uE77B",
        "completed" or "done" => "\uE73E",
        "blocked" => "\uE783",
        "claimed" or "started" or "running" => "\uE768",
        "crashed" or "failed" => "\uE711",
        _ => "\uEA3A",
    };

    /// <summary>One row of the history feed: a glyph, the words, and when.</summary>
    private static FrameworkElement FeedRow(string glyph, Windows.UI.Color? tone, string label, string? detail, string when, bool failed)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 13,
            Foreground = tone is { } t ? PageKit.Solid(t) : PageKit.Secondary,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        });
        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(PageKit.Text(label, 13, color: failed ? PageKit.Critical : null, wrap: true));
        if (detail is { Length: > 0 })
            words.Children.Add(PageKit.Text(detail, 12, color: failed ? PageKit.Critical : PageKit.Secondary, wrap: true));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var stamp = PageKit.Text(when, 12, color: PageKit.Tertiary, wrap: false);
        Grid.SetColumn(stamp, 2);
        row.Children.Add(stamp);
        return row;
    }

    /// <summary>
    /// Builds the composer, and builds it anew once when the platform refuses
    /// to place the kept controls again.
    /// </summary>
    private FrameworkElement CommentBox()
    {
        try
        {
            // Re-placing the kept controls can throw a COM error. The log line records where they
            // still hung, then they are rebuilt.
            return CommentBoxOnce();
        }
        catch (System.Runtime.InteropServices.COMException e)
        {
            AppLog.Note("kanban", $"comment field kept its old place ({Holder(_commentBox)}, {Holder(_send)}, {Holder(_requeue)}): {e.HResult:X8}; made anew");
            _commentBox = null;
            _send = null;
            _requeue = null;
            // Once more, with new controls.
            return CommentBoxOnce();
        }
    }

    // The types of the logical and visual parents, which say where a kept
    // control still hangs.
    private static string Holder(FrameworkElement? e) =>
        e is null ? "none"
        : (e.Parent?.GetType().Name ?? "no parent") + "/" + (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(e)?.GetType().Name ?? "no visual parent");

    /// <summary>
    /// One comment box for the life of the panel. Keeping one is what lets text
    /// typed while a run is streaming survive page renders.
    /// </summary>
    private FrameworkElement CommentBoxOnce()
    {
        // Built once and reused by every rebuild, so a draft, its caret and its focus survive
        // redraws while a run streams.
        if (_commentBox is null)
        {
            _commentBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 140 };
            AutomationProperties.SetAutomationId(_commentBox, "kanban.task.comment");
            _send = new Button
            {
                Content = new FontIcon { Glyph = "\uE724", FontSize = 14 },
                VerticalAlignment = VerticalAlignment.Bottom,
                Style = PageKit.Style("AccentButtonStyle"),
            };
            AutomationProperties.SetAutomationId(_send, "kanban.task.send");
            _requeue = new HyperlinkButton { Content = "Post and Start Over" };
            AutomationProperties.SetAutomationId(_requeue, "kanban.task.requeue");
            // The draft is normalised into _comment and the buttons are updated in place. Typing
            // never triggers a rebuild.
            _commentBox.TextChanged += (_, _) => { _comment = KanbanCommentDraft.Normalize(_commentBox.Text); UpdateCommentButtons(); };
            _commentBox.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != VirtualKey.Enter) return;
                // Shift is read from the keyboard state at the moment Enter arrives. WasKeyDown
                // marks auto-repeat.
                var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
                switch (KanbanCommentDraft.OnReturn(_comment, Sending(), shift, e.KeyStatus.WasKeyDown))
                {
                    case KanbanCommentDraft.ReturnAction.InsertLine:
                        // Left unhandled, so the box inserts the new line itself.
                        return;
                    case KanbanCommentDraft.ReturnAction.Swallow:
                        e.Handled = true;
                        return;
                    case KanbanCommentDraft.ReturnAction.Send:
                        e.Handled = true;
                        SendComment(false);
                        return;
                }
            };
            _commentBox.LostFocus += (_, _) => { if (_pendingRender) Render(); };
            _send.Click += (_, _) => SendComment(false);
            _requeue.Click += (_, _) => SendComment(true);
        }
        // Taken out of whatever still holds them before being put in again, so
        // the kept controls are never placed twice.
        foreach (var held in new FrameworkElement?[] { _commentBox, _send, _requeue })
        {
            // Detached from both the logical and the visual parent. A control with either one
            // still set can't be added to the new grid.
            if (held?.Parent is Microsoft.UI.Xaml.Controls.Panel panel) panel.Children.Remove(held);
            else if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(held!) is Microsoft.UI.Xaml.Controls.Panel visual) visual.Children.Remove(held);
        }
        // Only where the two differ: this method runs on every page redraw, and
        // writing an equal value back into a field moves its caret to the end.
        if (KanbanCommentDraft.FieldDiffers(_commentBox.Text, _comment)) _commentBox.Text = _comment;
        _commentBox.PlaceholderText = Running ? "Message the bot working on this" : "Add a comment";
        AutomationProperties.SetName(_send, Running ? "Send" : "Comment");
        UpdateCommentButtons();

        var send = new Grid { ColumnSpacing = 8 };
        send.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        send.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        send.Children.Add(_commentBox);
        Grid.SetColumn(_send, 1);
        send.Children.Add(_send);
        return new StackPanel { Spacing = 8, Children = { send, _requeue } };
    }

    private bool Sending() => _busy.Contains("comment") || _busy.Contains("requeue");

    /// <summary>Keeps the two comment actions honest while the owner types, without redrawing the box out from under them.</summary>
    private void UpdateCommentButtons()
    {
        // Nothing to update before the composer has been built.
        if (_send is null || _requeue is null) return;
        var has = KanbanCommentDraft.Body(_comment).Length > 0;
        _send.IsEnabled = KanbanCommentDraft.CanSend(_comment, Sending());
        // "Post and Start Over" appears only while the task runs and the draft has text. It stays
        // visible but disabled while a send is in flight.
        _requeue.Visibility = Running & has ? Visibility.Visible : Visibility.Collapsed;
        _requeue.IsEnabled = !Sending();
    }

    private void Attachments(IReadOnlyList<KanbanAttachment> attachments)
    {
        _page.Children.Add(PageKit.Header("Attachments"));
        var stack = new StackPanel { Spacing = 2 };
        foreach (var item in attachments)
        {
            var attachment = item;
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(new FontIcon { Glyph = FileGlyph(attachment.Filename), FontSize = 16, Foreground = PageKit.Accent });
            var name = PageKit.Text(attachment.Filename, 13, wrap: false);
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            FrameworkElement affordance = _busy.Contains("attachment-" + attachment.Id)
                ? new ProgressRing { IsActive = true, Width = 14, Height = 14 }
                : new FontIcon { Glyph = "\uE76C", FontSize = 11, Foreground = PageKit.Tertiary };
            Grid.SetColumn(affordance, 2);
            row.Children.Add(affordance);
            var button = new Button
            {
                Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = PageKit.Style("QuietButtonStyle"),
            };
            button.Click += (_, _) => OpenAttachmentAsync(attachment);
            stack.Children.Add(button);
        }
        // Adding is offered only when the task is loaded, changes are allowed, and this page's
        // account is connected.
        if (KanbanAttachmentFlow.CanOffer(AttachmentState()))
        {
            if (_busy.Contains("upload"))
            {
                // No cancel: the picked file is already on its way.
                var waiting = new StackPanel { Spacing = 6, Padding = new Thickness(8, 6, 8, 6) };
                var upload = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                upload.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
                upload.Children.Add(PageKit.Text("Adding…", 13, color: PageKit.Secondary, wrap: true));
                waiting.Children.Add(upload);
                if (_uploadProgress is { } progress)
                {
                    // The progress is a fraction, scaled to the bar's 0–100 range.
                    var bar = new ProgressBar { Value = progress * 100, Maximum = 100 };
                    AutomationProperties.SetName(bar, "Upload progress");
                    waiting.Children.Add(bar);
                }
                AutomationProperties.SetAutomationId(waiting, "kanban.task.adding");
                stack.Children.Add(waiting);
            }
            else
            {
                // A flyout rather than sending the user straight to a picker, because "take a
                // photo" and "choose a file" are different intents, and one list keeps that
                // from being two unrelated buttons.
                var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                add.Children.Add(new FontIcon { Glyph = "\uECC8", FontSize = 18, Foreground = PageKit.Solid(PageKit.Green) });
                add.Children.Add(PageKit.Text("Add Attachment", 13, color: PageKit.Accent, wrap: false));
                var control = new Button
                {
                    Content = add,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Style = PageKit.Style("QuietButtonStyle"),
                    Flyout = AttachmentMenu(),
                };
                AutomationProperties.SetName(control, "Add Attachment");
                AutomationProperties.SetAutomationId(control, "kanban.task.add-attachment");
                stack.Children.Add(control);
            }
        }
        _page.Children.Add(PageKit.Card(stack, 4));
        if (attachments.Count == 0) _page.Children.Add(PageKit.Text("Files you add here go to the bot with the task.", 12, color: PageKit.Secondary, wrap: true));
    }

    /// <summary>The ways to bring a file in, each one answerable.</summary>
    private MenuFlyout AttachmentMenu()
    {
        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        foreach (var choice in KanbanAttachmentFlow.Choices)
        {
            var source = choice.Source;
            var item = MenuItem(choice.Label, choice.Glyph, () => AddAttachmentAsync(source));
            AutomationProperties.SetName(item, choice.Label);
            AutomationProperties.SetAutomationId(item, choice.AutomationId);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>The kind an attachment is recognisable as from its name alone.</summary>
    private static string FileGlyph(string name)
    {
        // Matched on the lowercased extension. A name without one gets the generic file glyph.
        var kind = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        return kind switch
        {
            "png" or "jpg" or "gif" or "jpeg" or "heic" or "webp" => "\uEB9F",
            "pdf" => "\uEA90",
            "csv" or "xlsx" or "numbers" => "\uE80A",
            "zip" or "tar" or "gz" => "\uF012",
            "mov" or "mp4" or "m4v" => "\uE714",
            "mp3" or "m4a" or "wav" => "\uE8D6",
            _ => "\uE8A5",
        };
    }

    private void Details(KanbanTask task)
    {
        _page.Children.Add(PageKit.Header("Details"));
        var stack = new StackPanel { Spacing = 6 };
        void Row(string label, string value, bool mono = false)
        {
            var line = new Grid { ColumnSpacing = 12 };
            line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            line.Children.Add(PageKit.Text(label, 13, color: PageKit.Secondary, wrap: false));
            // Values sit to the right of their column, clear of the label.
            var text = PageKit.Text(value, 13, wrap: true);
            text.TextAlignment = TextAlignment.Right;
            // Only the monospace rows, the task ID among them, can be selected for copying.
            text.IsTextSelectionEnabled = mono;
            if (mono) text.FontFamily = new FontFamily("Consolas");
            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            stack.Children.Add(line);
        }
        if (task.CreatedAt is { } createdAt) Row("Created", KanbanModel.When(createdAt), false);
        if (task.CreatedBy is { Length: > 0 }) Row("Created By", PageKit.BotName(task.CreatedBy), false);
        if (task.Status == "done" && task.CompletedAt is { } completedAt)
            Row("Finished", KanbanModel.When(completedAt), false);
        if (task.ConsecutiveFailures is { } failures && failures > 0)
            Row("Failed Runs in a Row", failures.ToString(), false);
        Row("Model", task.ModelOverride is { } model ? model + (task.ReasoningEffort is { } effort ? " · " + effort : "") : "The bot’s own");
        var path = task.WorkspacePath;
        if (path is { Length: > 0 })
        {
            var workspace = new StackPanel { Spacing = 2 };
            workspace.Children.Add(PageKit.Text("Workspace", 13, wrap: true));
            var value = PageKit.Text(path, 12, color: PageKit.Secondary, wrap: true);
            value.FontFamily = new FontFamily("Consolas");
            workspace.Children.Add(value);
            var open = new Button { Content = workspace, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Style = PageKit.Style("QuietButtonStyle") };
            ToolTipService.SetToolTip(open, "Copies the path");
            // The workspace path is copied, not opened.
            open.Click += (_, _) => CopyText(path, "path");
            stack.Children.Add(open);
        }
        Row("Task ID", task.Id, true);
        _page.Children.Add(PageKit.Card(stack));
    }
}
