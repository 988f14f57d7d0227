using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Taltedex.Core.Bots;
using Taltedex.Core.BotPages;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace IxdaZo.Features.Composer;

/// <summary>
/// Makes a chat composer from this app's pieces - the buttons and dialogs on the
/// left/right of the chat page, the send button, and queued messages stacked over
/// the composer. The behaviour is the shared <see cref="Taltedex.Core.Composer.ChatComposer"/>
/// - this only wires it to this app's widgets.
/// </summary>
internal sealed class ComposerController : IModelSwitchUi
{
    // The composer for each chat page - the menu's and the chat's own buttons
    // (open the model picker) read it from here. Weak, so a chat left behind goes.
    private static readonly ConditionalWeakTable<Page, ComposerController> Live = new();

    /// <summary>The composer for a chat page, if that page has one.</summary>
    internal static ComposerController For(Page page) =>
        Live.TryGetValue(page, out var controller) ? controller : null;

    /// <summary>The shared composer behind this chat.</summary>
    internal Taltedex.Core.Composer.ChatComposer Composer => _c;

    private readonly ChatContext _ctx;
    private readonly Taltedex.Core.Composer.ChatComposer _c;
    private readonly ComposerMemo _memo;
    private readonly DispatcherQueue _ui;
    private readonly QueueCard _queue;
    private readonly DrawerView _drawer = new();
    private readonly Border _noticeBox;
    private readonly TextBlock _notice = Ui.Text("", 12, true, wrap: true);
    private readonly Button _commands;
    private readonly DispatcherQueueTimer _noticeTimer;
    private readonly DispatcherQueueTimer _drawerTimer;
    private readonly Border _editStrip;
    private readonly CompletionGate _gate = new();
    private readonly CompletionMemory _memory = new();
    private MenuFlyoutItem _modelItem, _promptsItem, _usageItem, _pricesItem;
    private CommandsCatalog _catalog;
    private bool _catalogLoading, _catalogFailed;
    private string _editingId;
    private string _setAside = "";
    private IReadOnlyList<ComposerDrawer.Section> _atShown;

    /// <summary>Sets the chat's status line without a bot round-trip.</summary>
    internal void SetStatus(string words) => _ctx.SetStatus(words);

    public ComposerController(ChatContext ctx)
    {
        _ctx = ctx;
        Live.AddOrUpdate(ctx.Page, this);
        _ui = ctx.Page.DispatcherQueue;
        _c = new Taltedex.Core.Composer.ChatComposer(
            ctx.Session,
            ComposerServices.Prefs(ctx.Session.Client.AccountId));

        // The memo writes its text into the composer and shows its notices above it.
        _memo = new ComposerMemo(ctx, _c, IxdaZo.Features.Voice.VoiceMemosFeature.Stores, IxdaZo.Features.Voice.VoiceMemosFeature.Controller, IxdaZo.Features.Voice.VoiceMemosFeature.Player,
            text => SetText(text),
            text => SwitchNotice(text, TimeSpan.FromSeconds(5), false));

        _noticeTimer = _ui.CreateTimer();
        _noticeTimer.IsRepeating = false;
        _noticeTimer.Tick += (_, _) => HideSwitchNotice();

        // The drawer asks the helper a beat after typing stops, so a fast typist
        // never waits on an answer for text they've already gone past.
        _drawerTimer = _ui.CreateTimer();
        _drawerTimer.IsRepeating = false;
        _drawerTimer.Interval = TimeSpan.FromMilliseconds(120);
        _drawerTimer.Tick += (_, _) => AskDrawer();

        // The quiet button that opens the command list.
        _commands = Ui.Quiet(Ui.Glyph("\uE700", 16), "Commands", (_, _) => ShowCommands());
        _commands.VerticalAlignment = VerticalAlignment.Bottom;
        // Inserted at index 0 so the commands button comes before the other leading buttons.
        ctx.ComposerLeading.Children.Insert(0, _commands);

        ctx.OpenModelPicker = () => ShowModels();

        // Status notices pinned to the top of the shelf, then the queued
        // messages card, its editing strip and the drawer.
        _noticeBox = new Border
        {
            Child = _notice,
            Padding = new Thickness(4, 0, 4, 0),
            Visibility = Visibility.Collapsed,
        };
        _queue = new QueueCard(_c.Queue, () => _c.Running) { OnEdit = BeginEdit };
        _editStrip = EditStrip();
        ctx.Shelf.Children.Add(_noticeBox);
        ctx.Shelf.Children.Add(_queue.View);
        ctx.Shelf.Children.Add(_editStrip);
        ctx.Shelf.Children.Add(_drawer.View);
        _drawer.OnPick = PickDrawerRow;
        // Favorites are compared in normalized form, so spellings that normalize alike match.
        _drawer.IsFavorite = c => _c.Prefs.FavoriteCommands.Contains(SlashCatalog.Normalize(c));
        _drawer.ToggleFavorite = c =>
        {
            _c.Prefs.ToggleFavoriteCommand(c);
            UpdateDrawer();
        };

        AddMenuItems();
        ctx.SendHandler = OnSend;
        ctx.ComposerKeys.Add(OnKey);
        ctx.Composer.TextChanged += OnTextChanged;
        ctx.Composer.SelectionChanged += OnTextChanged;
        _c.Hooks.Prefill = text => _ui.TryEnqueue(() => SetText(text));
        _c.Hooks.OpenModels = q => _ui.TryEnqueue(() => ShowModels(q));
        _c.Hooks.OpenCommands = () => _ui.TryEnqueue(ShowCommands);
        _c.Hooks.Alert = (t, m) => _ui.TryEnqueue(() => Ui.Alert(ctx.Page.XamlRoot, t, m));
        _c.Hooks.NewChat = StartNewChat;
        // A static event keeps every subscriber alive, so Close must unsubscribe. Every open chat
        // hears it, hence the session check in the handler.
        MessageView.ChooseModelRequested += OnChooseModelRequested;

        _c.StateChanged += () => Refresh();
        _c.Queue.Changed += () => Refresh();
        _c.Notice += text => _ui.TryEnqueue(() =>
            SwitchNotice(text, TimeSpan.FromSeconds(5), false));
        ctx.Session.Changed += Refresh;
        ctx.Closed += Close;
        RefreshNow();
        _c.WarmUp();
    }

    /// <summary>/new: walk into a new chat with the bot, as if the
    /// sidebar's New Chat had been clicked.</summary>
    private bool StartNewChat(string arg)
    {
        var hub = ListsHub.Current;
        if (hub is null) return false;

        var root = _ctx.Page.XamlRoot;
        return NewChatCommand.Start(
            _ctx.Session.Profile, arg,
            p => hub.Bots.Bot(p) is not null,
            p => hub.Sessions.NewChatAsync(p),
            o => _ui.TryEnqueue(() =>
                Navigator.Go(new ChatDestination(o.Profile, o.StoredId, "New Chat", o.Draft))),
            e => _ui.TryEnqueue(() =>
            {
                var title = e is BotWriteException w && w.Title is { Length: > 0 } t
                    ? t : "Couldn’t Start a New Chat";
                // The reason comes from BotWriteException, or else from the session store's
                // reading of the error. The retry in the failure prompt runs the whole start again
                // with the same argument.
                var reason = e is BotWriteException wr ? wr.Reason : SessionStore.ReasonOf(e);
                Prompts.FailureAsync(root, title, reason,
                    () => { StartNewChat(arg); return Task.CompletedTask; });
            })) is not null;
    }

    /// <summary>The page left behind: stop listening, clear the error bar.</summary>
    private void Close()
    {
        // Removes the entry only if it still points here. AddOrUpdate lets a newer controller take
        // over the same page, and closing this one must not drop that one.
        if (For(_ctx.Page) == this) Live.Remove(_ctx.Page);
        MessageView.ChooseModelRequested -= OnChooseModelRequested;
        _ctx.Session.Changed -= Refresh;
        _ctx.Composer.TextChanged -= OnTextChanged;
        _ctx.Composer.SelectionChanged -= OnTextChanged;
        _noticeTimer.Stop();
        _drawerTimer.Stop();
        _memo.Dispose();
        _c.Dispose();
    }

    /// <summary>Refreshes the model button - a send finished may have switched it.
    /// The session fires this off its own thread, so hop to the dispatcher first.</summary>
    private void Refresh() => _ui.TryEnqueue(RefreshNow);

    private void RefreshNow()
    {
        _queue.Update();
        var current = _c.Current();
        // Shows the name when a model is current, "Model" once options are known but none is, and
        // null before options load.
        _ctx.SetModelChip(current.Id.Length != 0
            ? current.Name
            : (_c.Options is not null ? "Model" : null));
    }

    /// <summary>Sends from the composer, or saves the message being edited.</summary>
    private bool OnSend(string text)
    {
        var word = ComposerText.SendText(text);
        if (_editingId is not null)
        {
            // Save changes; empty removes the message.
            SaveEdit(word);
            return false;
        }
        // When the memo sends, the typed text is not sent by this call.
        if (_memo.PrimarySend())
        {
            _drawer.Close();
            return true;
        }

        if (word.Length == 0)
        {
            // An empty return sends what's queued; leftover line breaks
            // on their own are cleared from the composer.
            _c.Queue.EmptyReturnNow(true);
            if (ComposerText.IsLeftoverLineBreaks(text)) SetText("");
            return false;
        }

        _drawer.Close();
        // Send steers a running reply or queues behind it, as the Chat setting says.
        _c.Send(text, queue: Taltedex.Core.Settings.ChatPrefs.SendWhileBusy == "queue");
        return true;
    }

    private static bool Down(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key)
               .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>Up/Down/Escape/Tab/Return run the drawer; Escape cancels an edit; Ctrl+Return queues next.</summary>
    private bool OnKey(KeyRoutedEventArgs e)
    {
        if (_drawer.IsOpen)
        {
            switch (e.Key)
            {
                case VirtualKey.Down:
                    _drawer.Move(1); return true;
                case VirtualKey.Up:
                    _drawer.Move(-1); return true;
                case VirtualKey.Escape:
                    _drawer.Close(); return true;
                case VirtualKey.Tab:
                    // Tab and Return with no marked row fall through to the checks below and then
                    // to the composer.
                    if (_drawer.Marked is { } tabbed) { PickDrawerRow(tabbed); return true; }
                    break;
                case VirtualKey.Enter:
                    // Return picks the marked row, but Shift+Return and
                    // Ctrl+Return belong to the composer.
                    if (!Down(VirtualKey.Shift) && !Down(VirtualKey.Control)
                        && _drawer.Marked is { } marked)
                    {
                        PickDrawerRow(marked);
                        return true;
                    }
                    break;
            }
        }

        // Escape gets here only while the drawer is closed. With the drawer open, the first Escape
        // closes it and a second cancels the edit.
        if (e.Key == VirtualKey.Escape && _editingId is not null)
        {
            CancelEdit();
            return true;
        }
        if (e.Key == VirtualKey.Enter && Down(VirtualKey.Control) && _editingId is null)
        {
            // A pending memo draft goes first, queued next.
            var text = _ctx.Composer.Text;
            if (_memo.HasDraft)
            {
                // Set before PrimarySend so the memo's message goes into the queue as the next
                // send. It is reset at once when the memo sends nothing, so the flag doesn't carry
                // over to a later send.
                _c.Queue.QueuesNextSend = true;
                if (_memo.PrimarySend())
                {
                    _drawer.Close();
                    SetText("");
                    return true;
                }
                _c.Queue.QueuesNextSend = false;
            }
            // Handled even when there is nothing to send, so Ctrl+Return with an empty composer
            // goes no further.
            if (ComposerText.SendText(text).Length == 0) return true;

            _drawer.Close();
            // Ctrl+Return does the other of what Send does.
            _c.Send(text, queue: Taltedex.Core.Settings.ChatPrefs.SendWhileBusy != "queue");
            SetText("");
            return true;
        }
        return false;
    }

    /// <summary>Puts text into the composer, caret at the end, and focuses it.</summary>
    private void SetText(string text)
    {
        _ctx.Composer.Text = text;
        _ctx.Composer.SelectionStart = text.Length;
        _ctx.Composer.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Selection changes redraw too, so the drawer follows the caret and not only typing.
    /// </summary>
    private void OnTextChanged(object sender, RoutedEventArgs e) => UpdateDrawer();

    /// <summary>What the drawer should be showing for the composer's current text and caret - slash rows, a skill's steps, or @ suggestions - or <see cref="ComposerDrawer.Mode.Closed"/> for none.</summary>
    private ComposerDrawer.Mode CurrentMode() => _editingId is null
        ? ComposerDrawer.ModeFor(
            _ctx.Composer.Text,
            _ctx.Composer.SelectionStart + _ctx.Composer.SelectionLength)
        : new ComposerDrawer.Mode.Closed();

    /// <summary>Recomputes the drawer's rows from the slash catalog and what the helper already knows, sends any new helper asks, then opens/updates/closes the drawer.</summary>
    private void UpdateDrawer()
    {
        switch (CurrentMode())
        {
            case ComposerDrawer.Mode.Slash slash:
                // With no catalog, the next slash keystroke starts a load. After a failure, that
                // load is fresh, past the cache.
                if (_catalog is null && !_catalogLoading) LoadCatalog(_catalogFailed);

                // Preview the shape now; the ask follows if they idle.
                var previewing = slash.Text.Length > 1 && slash.Text.Skip(1).Any(char.IsWhiteSpace);
                var askKey = "slash|" + slash.Text;
                var relevant = slash.Text.Length > 1 ? _memory.Answer(askKey) : null;
                _drawer.Show(ComposerDrawer.SlashSections(
                    slash.Text, _catalog, _catalogLoading, _catalogFailed,
                    false, relevant, [],
                    _c.Prefs.FavoriteCommands, true), slash.MarksFirstMatch);

                if (slash.Text.Length > 1 &&
                    (previewing || _catalog is not null) &&
                    _memory.WantsAsk(askKey))
                    Want(askKey);
                else
                    _gate.Clear();
                break;

            case ComposerDrawer.Mode.Skill skill:
                _gate.Clear();
                _drawer.Show(ComposerDrawer.SkillSections(skill.Word, skill.Start, skill.Length, _catalog, _ctx.IsBotChat), marksFirstMatch: false);
                break;

            case ComposerDrawer.Mode.At at:
                var folderKey = "path|@" + at.Word;
                var folder = _memory.Answer(folderKey);
                // Failure rows are offered only while the answer is still wanted or in flight. A
                // bare "@" never asks.
                var folderLive = at.Word.Length > 0 &&
                    (_memory.WantsAsk(folderKey) || _gate.InFlight == folderKey);
                _atShown = ComposerDrawer.AtSections(
                    at.Word, at.Start, at.Length, [], _ctx.Session.Profile,
                    folder,
                    waiting: folderLive,
                    failed: _memory.Failed(folderKey) || _c.Offline,
                    folderMissing: false, previous: _atShown);
                _drawer.Show(_atShown, marksFirstMatch: false);
                if (at.Word.Length > 0 && _memory.WantsAsk(folderKey)) Want(folderKey);
                break;

            default:
                _gate.Clear();
                // Forgetting the shown sections means the next @ starts from nothing rather than
                // from an earlier mention's rows.
                _atShown = null;
                _drawer.Close();
                break;
        }
    }

    /// <summary>Marks a key as the wanted ask, then restarts the drawer's check timer - it only fires the helper once the user stops typing.</summary>
    private void Want(string key)
    {
        _gate.Want(key);
        _drawerTimer.Stop();
        _drawerTimer.Start();
    }

    /// <summary>Takes the drawer's wanted ask and asks the helper; the answer is remembered, the drawer redrawn, and the next ask goes.</summary>
    private void AskDrawer()
    {
        // Offline, the gate is left untouched, and nothing goes out until a later Want restarts
        // the timer.
        if (_c.Offline) return;
        if (_gate.Next() is not { } key) return;

        // The helper is awaited off the UI thread. Every read and write of _memory and _gate stays
        // on the UI thread through TryEnqueue.
        Task.Run(async () =>
        {
            try
            {
                // The key's prefix picks the helper call, and the rest is passed on as is:
                // "slash|/mo" asks for "/mo", and "path|@src" asks for "@src", @ included.
                var answer = key.StartsWith("slash|", StringComparison.Ordinal)
                    ? await _c.CompleteSlashAsync(key["slash|".Length..])
                    : await _c.CompletePathAsync(key["path|".Length..]);
                _ui.TryEnqueue(() =>
                {
                    // Remembered before the redraw so UpdateDrawer finds the answer in _memory.
                    // The next wanted ask then goes.
                    _memory.Remember(key, answer);
                    if (_gate.Finished(key)) UpdateDrawer();
                    AskDrawer();
                });
            }
            catch (Exception e) when (e is GatewayException or OperationCanceledException)
            {
                _ui.TryEnqueue(DrawerAskFailed);
            }
        });

        void DrawerAskFailed()
        {
            // A failure is remembered as well, so _memory.Failed can report it to the @ rows.
            _memory.Fail(key);
            if (_gate.Finished(key)) UpdateDrawer();
            AskDrawer();
        }
    }

    /// <summary>Pulls the command catalog from the helper's side (or re-reads it with <paramref name="fresh"/>, past the cache) - the drawer's rows update when it lands.</summary>
    private void LoadCatalog(bool fresh)
    {
        // Set before the task starts so UpdateDrawer, seeing a load under way, doesn't start a
        // second one.
        _catalogLoading = true;
        // Off the UI thread.
        Task.Run(async () =>
        {
            CommandsCatalog catalog = null;
            try
            {
                catalog = await _c.LoadCommandsAsync(fresh);
            }
            catch (GatewayException e)
            {
                AppLog.Note("composer", "commands catalog: " + e.Code);
            }
            _ui.TryEnqueue(() =>
            {
                // A failed re-read keeps the catalog already held, while _catalogFailed reports
                // only this attempt. With an old catalog in hand, the drawer shows its rows and
                // the failure together. UpdateDrawer never reloads on its own, because _catalog
                // stays non-null.
                _catalog = catalog ?? _catalog;
                _catalogLoading = false;
                _catalogFailed = catalog is null;
                UpdateDrawer();
            });
        });
    }

    /// <summary>Applies a picked row: a command is picked, an argument row slots its values in and stays open where those ask another argument, a skill or mention slots in, and Check Again re-reads the catalog.</summary>
    private void PickDrawerRow(ComposerDrawer.Row row)
    {
        var text = _ctx.Composer.Text;
        switch (row.Action)
        {
            case ComposerDrawer.RowAction.Command cmd:
                PickCommand(new CommandRow(cmd.Name, row.Detail, cmd.Skill), fromDrawer: true);
                break;
            case ComposerDrawer.RowAction.Option option:
                var (next, argument) = ComposerDrawer.ApplyOption(option.Prefix, option.Text);
                SetText(next.Text);
                // An option that asks another argument keeps the drawer open for it.
                if (!argument) _drawer.Close();
                break;
            case ComposerDrawer.RowAction.SkillPick pick:
                Apply(ComposerDrawer.ApplyMention(pick.Name, pick.Start, pick.Length, text));
                break;
            case ComposerDrawer.RowAction.Mention mention:
                Apply(ComposerDrawer.ApplyMention(mention.Text, mention.Start, mention.Length, text));
                break;
            case ComposerDrawer.RowAction.CheckAgain:
                LoadCatalog(fresh: true);
                break;
        }
    }

    private void Apply(ComposerDrawer.Edit edit)
    {
        _ctx.Composer.Text = edit.Text;
        // Keeps the caret within the new text when the edit's caret runs past its end.
        _ctx.Composer.SelectionStart = Math.Min(edit.Caret, edit.Text.Length);
        _ctx.Composer.Focus(FocusState.Programmatic);
    }

    /// <summary>What a drawer pick or a Commands-panel row should do, then do it: a picker opens, a command needing arguments is filled in, everything else sends (a confirmed command goes through its own dialog first).</summary>
    public async void PickCommand(CommandRow row, bool fromDrawer)
    {
        // Until this controller's own catalog loads, the composer's latest commands decide the
        // pick.
        switch (SlashCatalog.PickActionFor(row, _catalog ?? _c.LatestCommands))
        {
            case PickAction.Models:
                SetText("");
                ShowModels();
                return;
            case PickAction.Insert:
                SetText(row.Command + " ");
                return;
            default:
                var confirm = SlashCatalog.Confirmation(row.Command, _c.ModelState.Yolo);
                // The dialog's default button is Cancel, so Return in it doesn't run the command.
                // Any answer but the primary button returns without sending.
                if (confirm is not null &&
                    await Ui.Show(_ctx.Page.XamlRoot, new ContentDialog
                    {
                        Title = confirm.Title,
                        Content = Ui.Text(confirm.Message, 14, wrap: true),
                        PrimaryButtonText = confirm.Button,
                        CloseButtonText = "Cancel",
                        DefaultButton = ContentDialogButton.Close,
                    }) != ContentDialogResult.Primary)
                    return;

                // Only a drawer pick clears the composer, since it held the typed slash text. A
                // pick from the Commands panel leaves a draft in place.
                if (fromDrawer) SetText("");
                _drawer.Close();
                _c.Send(row.Command, queue: false);
                return;
        }
    }

    /// <summary>The quiet strip above the composer that says which pending message is being edited, with Cancel / Save.</summary>
    private Border EditStrip()
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = Ui.Text("Editing Queued Message", 13, secondary: true);
        label.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(label);

        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => CancelEdit();
        Grid.SetColumn(cancel, 1);
        grid.Children.Add(cancel);

        var save = new Button { Content = "Save", Style = Ui.Res<Style>("AccentButtonStyle") };
        save.Click += (_, _) =>
        {
            // The composer's text, trimmed as Send would; empty removes the message.
            SaveEdit(ComposerText.SendText(_ctx.Composer.Text));
        };
        Grid.SetColumn(save, 2);
        grid.Children.Add(save);

        return new Border
        {
            Child = grid,
            Padding = new Thickness(12, 6, 6, 6),
            CornerRadius = new CornerRadius(10),
            Background = Ui.Res<Brush>("SubtleFillColorSecondaryBrush"),
            Visibility = Visibility.Collapsed,
        };
    }

    /// <summary>Move a queued message into the composer for editing.</summary>
    private void BeginEdit(string id)
    {
        // Cancelling first restores the earlier edit's set-aside draft into the composer. That
        // draft is then set aside again below, so it survives switching between queued messages.
        if (_editingId is not null) CancelEdit();
        var text = _c.Queue.BeginEdit(id);
        // The queue refused the edit, and no edit is open from here on.
        if (text is null) return;
        _editingId = id;
        // Read before SetText replaces the composer's text.
        _setAside = _ctx.Composer.Text;
        _editStrip.Visibility = Visibility.Visible;
        _drawer.Close();
        SetText(text);
    }

    /// <summary>Back to normal composing, the drawer allowed to open again.</summary>
    private void EndEditStrip()
    {
        _editingId = null;
        _editStrip.Visibility = Visibility.Collapsed;
    }

    private void CancelEdit()
    {
        if (_editingId is null) return;
        // Edit state is cleared before the text is restored, so the change is handled as normal
        // composing and the drawer may open for it.
        EndEditStrip();
        _c.Queue.EndEdit();
        SetText(_setAside);
    }

    private void SaveEdit(string text)
    {
        var id = _editingId;
        if (id is null) return;
        EndEditStrip();
        // Empty text discards the message; the save below then finds it gone.
        if (text.Length == 0) _c.Queue.Discard(id);
        var removed = _c.Queue.SaveEdit(id, text);
        // A save that removed the message brings the draft back as it was. Otherwise
        // QueueWords.EditedField chooses from the saved text and the draft.
        SetText(removed ? _setAside : QueueWords.EditedField(text, _setAside));
    }

    private void AddMenuItems()
    {
        var flyout = _ctx.MoreMenu;
        _modelItem = new MenuFlyoutItem { Text = "Model", Icon = Ui.Glyph("\uE950", 14) };
        _modelItem.Click += (_, _) => ShowModels();
        _promptsItem = new MenuFlyoutItem { Text = "Prompts", Icon = Ui.Glyph("\uE82D", 14) };
        _promptsItem.Click += (_, _) =>
            PromptsDialog.ShowAsync(_ctx.Page.XamlRoot, ComposerServices.Prompts, _ctx.Composer);
        // Model Usage & Limits - read-only.
        _usageItem = new MenuFlyoutItem { Text = "Usage & Limits", Icon = Ui.Glyph("\uEC48", 14) };
        _usageItem.Click += (_, _) => UsageDialog.ShowAsync(_ctx.Page.XamlRoot, _c);
        // Model Prices - read-only.
        _pricesItem = new MenuFlyoutItem { Text = "Model Prices", Icon = Ui.Glyph("\uE8C7", 14) };
        _pricesItem.Click += (_, _) => PricesDialog.ShowAsync(_ctx.Page.XamlRoot, _c);
        flyout.Items.Add(_modelItem);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(_promptsItem);
        flyout.Items.Add(_usageItem);
        flyout.Items.Add(_pricesItem);

        // Each opening refreshes the items' subtitles and greyness.
        flyout.Opening += (_, _) => UpdateMenuItems();
    }

    /// <summary>Fills each item's subtitle for right now; Usage and Prices are greyed out while offline.</summary>
    private void UpdateMenuItems()
    {
        _c.WarmUp();
        var menu = ModelMenuModel.Build(_c.MenuInput());
        var current = _c.Current();
        var offline = _c.Offline;
        _modelItem.KeyboardAcceleratorTextOverride = menu.Subtitle;
        _promptsItem.KeyboardAcceleratorTextOverride = ComposerServices.Prompts.MenuSubtitle ?? "";
        _usageItem.KeyboardAcceleratorTextOverride =
            offline ? "Offline"
            : UsageLimitsModel.MenuSubtitle(_c.Options, current.Provider) ?? "";
        _pricesItem.KeyboardAcceleratorTextOverride =
            offline ? "Offline"
            : ModelPricesModel.MenuSubtitle(_c.Options, current.Id, current.Provider, ComposerServices.ModelsDev.Stored()) ?? "";
        _usageItem.IsEnabled = !offline;
        _pricesItem.IsEnabled = !offline;
    }

    /// <summary>Shows the command list over the commands button - a search box
    /// and the rows; a row says what the command does, and picking one runs it.</summary>
    private void ShowCommands()
    {
        var panel = new CommandsPanel(_c, row => PickCommand(row, fromDrawer: false));
        var flyout = new Flyout { Content = panel.View, Placement = FlyoutPlacementMode.TopEdgeAlignedLeft };
        flyout.Opened += (_, _) => panel.Focus();
        panel.Done = flyout.Hide;
        flyout.ShowAt(_commands);
    }

    private void OnChooseModelRequested(ChatSession session)
    {
        // Only the chat whose session asked opens its picker.
        if (!ReferenceEquals(session, _ctx.Session)) return;
        ShowModels();
    }

    private void ShowModels(string query = null) =>
        ModelsDialog.ShowAsync(_ctx.Page.XamlRoot, _c, this, query);

    /// <summary>Asks on the UI thread whether to change the model.</summary>
    public Task<bool> ConfirmModelChange(string message)
    {
        // Lets a caller on any thread await the answer of a dialog that is shown on the UI thread.
        var done = new TaskCompletionSource<bool>();
        _ui.TryEnqueue(async () =>
        {
            var result = await Ui.Show(_ctx.Page.XamlRoot, new ContentDialog
            {
                Title = "Change Model?",
                Content = message.Length == 0 ? null : Ui.Text(message, 14, wrap: true),
                PrimaryButtonText = "Change Model",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            });
            done.TrySetResult(result == ContentDialogResult.Primary);
        });
        return done.Task;
    }

    public void ModelChangeFailed(string reason)
    {
        _ui.TryEnqueue(() =>
            Ui.Alert(_ctx.Page.XamlRoot, "Couldn’t Change Model", reason));
    }

    /// <summary>Shows a notice above the composer on the UI thread; a duration hides it again after that long, <c>null</c> holds it until the next call. <paramref name="spinner"/> is unused here.</summary>
    public void SwitchNotice(string text, TimeSpan? duration, bool spinner)
    {
        _ui.TryEnqueue(() =>
        {
            _notice.Text = text;
            _noticeBox.Visibility = Visibility.Visible;
            // Stopping first gives a newer notice its full time rather than what was left of an
            // older one's. With a null duration the timer stays stopped and the notice holds.
            _noticeTimer.Stop();
            if (duration is { } d)
            {
                _noticeTimer.Interval = d;
                _noticeTimer.Start();
            }
        });
    }

    public void HideSwitchNotice()
    {
        _ui.TryEnqueue(() =>
        {
            _noticeTimer.Stop();
            _noticeBox.Visibility = Visibility.Collapsed;
        });
    }
}
