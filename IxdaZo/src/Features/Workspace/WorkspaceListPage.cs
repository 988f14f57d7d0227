/*
 * Shows a chat's workspace either as a folder listing or as a list of changes, depending on the
 * kind given to the constructor. On navigation it builds a WorkspaceVisit from the signed-in
 * client and its visible bots. Reload and Browse then read listings on a background task and pass
 * each result back through the dispatcher to Show, which rebuilds the rows, the column headers,
 * the trail and the selection mark. Choosing a row does one of three things: it goes into a
 * folder, opens a file (text in the side pane, anything else downloaded to a cache and opened by
 * the system), or shows a diff. One cancellation source guards the listing load and a second
 * guards the file fetch, so each new request cancels the one before it. Every result checks its
 * own token before it touches the page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Attachments;
using Taltedex.Core.Model;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Workspace;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Input;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using Windows.UI.Core;

namespace IxdaZo.Features.Workspace;

/// <summary>The full view of a chat's files or changes: the same quiet listing, with room to see
/// everything and a diff or a file opened beside it when a row is chosen. The bar keeps Taltedex's
/// own shape - the title at the leading edge, the refresh and the folder menu at the trailing one -
/// and a path trail under it is the way back: the chat root, then each folder the listing has gone
/// into, every one of them a button that goes back there.</summary>
public abstract class WorkspaceListPage : Page
{
    /// <summary>
    /// Set once in the constructor; it decides the title, the row columns, the header labels and
    /// the list's automation id.
    /// </summary>
    readonly WorkspaceVisit.Kind _kind;

    /// <summary>
    /// Null until OnNavigatedTo builds it; most actions return early while it is null.
    /// </summary>
    WorkspaceVisit? _visit;
    /// <summary>
    /// The last content handed to Show; FillTrail, FullPath and SetBusy read it to know what the
    /// rows are.
    /// </summary>
    ListingContent _content = new ListingContent.Loading();

    /// <summary>The listed folder's path, needed for the menu's full-path copy.</summary>
    string? _directory;

    /// <summary>Which file the diff or viewer beside the list is showing, by its path, so the
    /// listing can keep that row marked as the listing is redone.</summary>
    string? _markedPath;

    /// <summary>
    /// Token of the listing read in flight; Reload and Browse cancel it and put a new one here.
    /// </summary>
    CancellationTokenSource? _load;
    /// <summary>
    /// Token of the file fetch in flight, shared by Open and HandOver; a new listing also cancels
    /// it, so a fetch started under the old rows cannot land.
    /// </summary>
    CancellationTokenSource? _opening;
    /// <summary>
    /// Captured in OnNavigatedTo; background tasks enqueue all page updates through it. _visit is
    /// set after it, so methods that check _visit first never reach it while it is unset.
    /// </summary>
    DispatcherQueue _ui = null!;
    /// <summary>
    /// True for the changes view, false for the files view.
    /// </summary>
    bool IsReview => _kind == WorkspaceVisit.Kind.Review;
    string Title => IsReview ? "Changes" : "Files";

    /// <summary>
    /// Row 0 holds the bar; row 1 holds the listing and the side pane.
    /// </summary>
    readonly Grid _root;

    /// <summary>The bar's leading edge: the title, and the bot picker when there is a choice.</summary>
    readonly StackPanel _barLead;

    /// <summary>
    /// Added to the bar only when there are at least two bots.
    /// </summary>
    readonly ComboBox _botPicker;

    /// <summary>The path parts - the root is a button like the rest, the current name styled apart.</summary>
    readonly StackPanel _trail;

    /// <summary>
    /// Shows the row count, or "Copied" for a moment after a path copy.
    /// </summary>
    readonly TextBlock _count;
    /// <summary>
    /// Header row whose columns come from RowColumns, so the labels line up with the row cells.
    /// </summary>
    readonly Grid _columns;
    readonly ListView _list;
    /// <summary>
    /// Holds one of three things: the loading view, a state message, or _list.
    /// </summary>
    readonly ContentControl _body;

    /// <summary>The panel beside the listing: opened on demand, kept until a different row.</summary>
    readonly ColumnDefinition _paneColumn;

    /// <summary>
    /// Hosts the FileTextView for an opened file or diff.
    /// </summary>
    readonly ContentControl _pane;

    /// <summary>
    /// Raised while FillBotPicker refills and selects items, so the SelectionChanged that this
    /// causes does not count as a user choice.
    /// </summary>
    bool _suppressBotChange;

    protected WorkspaceListPage(WorkspaceVisit.Kind kind)
    {
        // With caching disabled, the frame makes a new page on each navigation, so no listing
        // state carries over.
        NavigationCacheMode = NavigationCacheMode.Disabled;
        _root = new Grid();
        Content = _root;
        _barLead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        _botPicker = new ComboBox { MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
        _trail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        _count = W.Text("", 12);
        _count.Foreground = W.Secondary;
        _columns = new Grid { Padding = new Thickness(16, 0, 16, 4) };
        _list = new ListView { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true, Padding = new Thickness(0, 0, 0, 12) };
        // The list's items are the row elements themselves, so the clicked item is the row, and
        // Clicked reads its Tag.
        _list.ItemClick += (_, e) => Clicked(e.ClickedItem as FrameworkElement);
        _list.ContainerContentChanging += static (_, e) =>
        {
            // Keeps containers as short as the 28-pixel rows RowGrid builds.
            if (e.ItemContainer is ListViewItem item) { item.MinHeight = 28; item.Padding = new Thickness(8, 0, 8, 0); }
        };
        AutomationProperties.SetAutomationId(_list, kind == WorkspaceVisit.Kind.Files ? "more.files" : "more.review");
        _body = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        _paneColumn = new ColumnDefinition { Width = new GridLength(0) };
        _pane = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        // Must be set before Build, because Build reads Title, which reads _kind.
        _kind = kind;
        KeyDown += OnKeyDown;
        Build();
    }

    /// <summary>
    /// async void, so any exception not caught here is not seen by the caller; only the bot fetch
    /// is guarded.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The page is on the UI thread here; later callbacks from Task.Run use this queue to get
        // back to it.
        _ui = DispatcherQueue.GetForCurrentThread();
        // Without a client the page shows a plain state with neither retry nor folder choice, and
        // builds no visit.
        if (AppState.Client is not { } client) { Show(new ListingContent.State(new WorkspaceRoot.Words("Not Signed In", ""), "exclamationmark.triangle", false, false)); return; }
        IReadOnlyList<Bot> all;
        // Uses the client's bot list when it already has one, and fetches it otherwise; a failed
        // fetch is logged and treated as no bots.
        try { all = client.Bots ?? await client.BotsAsync(); }
        catch (Exception x) { AppLog.Error("workspace", x); all = System.Array.Empty<Bot>(); }
        // Hidden bots are left out of both the picker and the visit.
        var shown = all.Where(b => !b.Hidden).ToList();
        _visit = new WorkspaceVisit(
            new SessionWorkspaceRest(client.Session),
            FilePreferences.Shared,
            client.AccountId,
            _kind,
            shown,
            () => ChatFolders.Current(client.AccountId));
        // Must follow the visit's creation, because the picker is filled from its bots and
        // profile.
        FillBotPicker();
        // Runs alongside the first Reload and redraws the trail once the host's home folder is
        // known.
        _ = AskHomeAsync();
        Reload();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Results already queued on the dispatcher check their token and are dropped.
        _load?.Cancel();
        _opening?.Cancel();
    }

    void Build()
    {
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Two columns: the title and picker stretch at the leading edge, and the buttons take
        // their own width at the trailing one.
        var bar = new Grid { Padding = PageBar.Padding(12, 8) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var head = W.Text(Title, 17, bold: true);
        PageBar.Title(head);
        _barLead.Children.Add(head);
        AutomationProperties.SetAutomationId(_botPicker, "more.bot-picker");
        AutomationProperties.SetName(_botPicker, "Bot");
        _botPicker.SelectionChanged += (_, _) => BotChosen();
        bar.Children.Add(_barLead);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var refresh = W.BarButton("\uE72C", "Refresh", "workspace.refresh");
        refresh.Click += (_, _) => Reload();

        var rootMenu = W.BarButton("\uE712", "Folder Options", "workspace.root.menu");
        var sourceMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The menu is rebuilt on every opening, so "Use Chat's Folder" appears only while a chosen
        // folder is in effect.
        sourceMenu.Opening += (_, _) => FillRootMenu(sourceMenu);
        rootMenu.Flyout = sourceMenu;
        actions.Children.Add(refresh);
        actions.Children.Add(rootMenu);
        Grid.SetColumn(actions, 1);
        bar.Children.Add(actions);

        _root.Children.Add(bar);

        var split = new Grid();
        // The listing column never shrinks below 260 pixels; the pane column starts at zero width
        // until ShowPane widens it.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 260 });
        split.ColumnDefinitions.Add(_paneColumn);
        Grid.SetRow(split, 1);
        _root.Children.Add(split);

        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The trail stretches in column 0, and the count sits at its own width in column 1.
        var trailBar = new Grid { Padding = new Thickness(16, 2, 20, 6) };
        trailBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        trailBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        trailBar.Children.Add(_trail);
        Grid.SetColumn(_count, 1);
        trailBar.Children.Add(_count);
        main.Children.Add(trailBar);
        Grid.SetRow(_columns, 1);
        _columns.BorderBrush = W.Res<Brush>("CardStrokeColorDefaultBrush");
        _columns.BorderThickness = new Thickness(0, 0, 0, 1);
        _columns.Margin = new Thickness(0, 0, 0, 4);
        main.Children.Add(_columns);
        Grid.SetRow(_body, 2);
        main.Children.Add(_body);
        split.Children.Add(main);

        // A left edge line separates the pane from the listing.
        var pane = new Border
        {
            BorderBrush = W.Res<Brush>("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = _pane,
        };
        Grid.SetColumn(pane, 1);
        split.Children.Add(pane);
    }

    ColumnDefinition[] RowColumns() => IsReview
        ? new[] { new ColumnDefinition { Width = new GridLength(26) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(130) }, new ColumnDefinition { Width = new GridLength(120) } }
        : new[] { new ColumnDefinition { Width = new GridLength(26) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(170) } };

    /// <summary>
    /// Clears and, when shown, rebuilds the header with the same widths as the rows.
    /// </summary>
    void FillColumns(bool show)
    {
        _columns.Children.Clear();
        _columns.ColumnDefinitions.Clear();
        _columns.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Hidden whenever the body holds no rows: while loading or showing a state.
        if (!show) return;
        foreach (var column in RowColumns()) _columns.ColumnDefinitions.Add(column);
        var labels = IsReview ? new[] { "Name", "Status", "Lines" } : new[] { "Name", "Kind" };
        // Labels start at column 1, so the icon column stays blank. For review, Name, Status and
        // Lines go in columns 1 to 3; for files, Name and Kind go in 1 and 2.
        for (var i = 0; i < labels.Length; i++)
        {
            var h = W.Text(labels[i], 12, W.Secondary, bold: true);
            Grid.SetColumn(h, i + 1);
            _columns.Children.Add(h);
        }
    }

    /// <summary>Sits beside the title only when there is more than one bot to choose from.</summary>
    void FillBotPicker()
    {
        if (_visit is null) return;
        // Removed first, so the picker is never added twice and stays out when there is no choice.
        _barLead.Children.Remove(_botPicker);
        // With zero or one bot, no picker is shown.
        if (_visit.Bots.Count <= 1) return;
        _suppressBotChange = true;
        _botPicker.Items.Clear();
        foreach (var b in _visit.Bots) _botPicker.Items.Add(new ComboBoxItem { Content = b.DisplayName, Tag = b.Name });
        // Selects the current profile; if it is not found, FindIndex gives -1 and Max turns that
        // into the first bot.
        _botPicker.SelectedIndex = Math.Max(0, _visit.Bots.ToList().FindIndex(b => b.Name == _visit.Profile));
        _suppressBotChange = false;
        _barLead.Children.Add(_botPicker);
    }

    /// <summary>Lists the chosen bot's workspace, starting again at its root.</summary>
    void BotChosen()
    {
        // Ignores programmatic selection changes, an item without a string tag, and picking the
        // profile that is already active.
        if (_suppressBotChange || _visit is null || _botPicker.SelectedItem is not ComboBoxItem { Tag: string name }
            || name == _visit.Profile) return;
        _visit.SetProfile(name);
        AutomationProperties.SetName(_botPicker, $"Bot: {_visit.BotName(name)}");
        // Another bot has its own tree, so browsing starts again at the root with the pane closed.
        _browsed = null;
        ClosePane();
        Reload();
    }

    void FillRootMenu(MenuFlyout flyout)
    {
        flyout.Items.Clear();
        var choose = new MenuFlyoutItem { Text = "Choose Folder…", Icon = new FontIcon { Glyph = "\uE8B7" } };
        choose.Click += async (_, _) => await ChooseFolderAsync();
        flyout.Items.Add(choose);
        // Only offered while a folder has been chosen in place of the chat's own; SetChosen(null)
        // goes back to the chat's folder.
        if (_visit?.Chosen is not null)
        {
            var fromChat = new MenuFlyoutItem { Text = "Use Chat’s Folder", Icon = new FontIcon { Glyph = "\uE8BD" } };
            fromChat.Click += (_, _) => { _visit.SetChosen(null); _browsed = null; ClosePane(); Reload(); };
            flyout.Items.Add(fromChat);
        }
    }

    /// <summary>Asks the host about its home folder, then redraws the trail.</summary>
    async Task AskHomeAsync()
    {
        if (_visit is null) return;
        // The trail is redrawn after the answer, since the root's display text may depend on it.
        await _visit.AskHomeAsync();
        FillTrail();
    }

    /// <summary>The folder currently being listed; null is the root.</summary>
    string? _browsed;

    /// <summary>Reads the listing again for the folder being browsed; cancels the one before it.</summary>
    public void Reload()
    {
        if (_visit is not { } visit) return;
        // Cancels the earlier read and any file fetch; neither belongs to the rows about to be
        // shown.
        _load?.Cancel();
        _opening?.Cancel();
        // The cancelled fetch will never clear its spinner, so the busy mark is dropped here.
        _busyPath = null;
        // The callback compares this local token, not the field, so only this read's own
        // cancellation stops its result.
        var cts = _load = new CancellationTokenSource();
        Show(new ListingContent.Loading());
        // Copied on the UI thread before the background task reads it.
        var browsed = _browsed;
        _ = Task.Run(async () =>
        {
            try
            {
                // LoadRootAsync returns both the content and the directory it actually listed.
                var (content, directory) = await WorkspaceListing.LoadRootAsync(visit, browsed, cts.Token);
                _ui.TryEnqueue(() =>
                {
                    // A newer Reload or Browse, or leaving the page, has cancelled this read, so
                    // its result is dropped.
                    if (cts.IsCancellationRequested) return;
                    _directory = directory;
                    // A listing of the root is stored as null, the same way Browse stores it, so
                    // the trail and Backspace treat it as the root.
                    _browsed = directory == visit.Root?.Path ? null : directory;
                    AppLog.Note("pages", $"workspace {(IsReview ? "review" : "files")} root resolved: {visit.Root?.Source.ToString().ToLowerInvariant() ?? "none"}");
                    Show(content);
                });
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>Goes into a folder the listing is showing: its children are listed where it is, and
    /// the trail's buttons climb back out - to it, to the root, or to anything between. Never out of
    /// the root; a path that isn't the root or under it goes nowhere.</summary>
    void Browse(string? path)
    {
        var rootPath = _visit?.Root?.Path;
        // Refuses any path outside the root, including a null path or the case with no root.
        if (rootPath is null || !WorkspaceRoot.IsUnder(path, rootPath)) return;
        ClosePane();
        // Storing the root as null keeps the meaning of _browsed the same in Browse, Reload and
        // the key handler.
        _browsed = path == rootPath ? null : path;
        // Set before the read, so Copy Path and diffs use the folder being listed.
        _directory = path;
        _load?.Cancel();
        _opening?.Cancel();
        _busyPath = null;
        var cts = _load = new CancellationTokenSource();
        // The visit is copied for the background task, which runs off the UI thread.
        var visit = _visit;
        Show(new ListingContent.Loading());
        _ = Task.Run(async () =>
        {
            try
            {
                var content = await WorkspaceListing.ReadAsync(visit, path!, isRoot: false, chooser: false, cts.Token);
                _ui.TryEnqueue(() => { if (!cts.IsCancellationRequested) Show(content); });
            }
            catch (OperationCanceledException) { }
        });
    }

    void Show(ListingContent content)
    {
        // Stored first, because FillTrail, FillColumns and RestoreMark below all read it.
        _content = content;
        // Items are cleared in every case, so a loading or state view never leaves old rows
        // behind.
        _list.Items.Clear();
        switch (content)
        {
            case ListingContent.Loading:
                _body.Content = W.Loading();
                break;
            case ListingContent.State state:
                // Buttons come from two flags: Retry gives "Try Again" and, if Choose is also set,
                // "Choose Folder…" as the second button. Choose alone makes "Choose Folder…" the
                // only button; with neither flag there is no button.
                _body.Content = W.State(state.Glyph, state.Words.Title, state.Words.Body,
                    primary: state.Retry ? ("Try Again", Reload) : state.Choose ? ("Choose Folder…", () => _ = ChooseFolderAsync()) : null,
                    secondary: state.Retry && state.Choose ? ("Choose Folder…", () => _ = ChooseFolderAsync()) : null,
                    id: "workspace.state");
                break;
            case ListingContent.Entries entries:
                // The index is passed so that rows alternate their background.
                for (var i = 0; i < entries.Rows.Count; i++) _list.Items.Add(EntryRow(entries.Rows[i], i));
                _body.Content = _list;
                AppLog.Note("pages", $"workspace files: {entries.Rows.Count} entries");
                break;
            case ListingContent.Changes changes:
                for (var i = 0; i < changes.Rows.Count; i++) _list.Items.Add(ChangeRow(changes.Rows[i], i));
                _body.Content = _list;
                AppLog.Note("pages", $"workspace review: {changes.Rows.Count} changes");
                break;
        }
        // Headers appear only when rows are shown.
        FillColumns(content is ListingContent.Entries or ListingContent.Changes);
        FillTrail();
        // Clearing the items dropped the selection, so the marked row is found again among the new
        // rows.
        RestoreMark();
    }

    /// <summary>The path trail - the root and each folder below it down to the one listed - and the
    /// count of rows beside it.</summary>
    void FillTrail()
    {
        // Rebuilt from scratch: a folder icon, then the crumbs or a placeholder.
        _trail.Children.Clear();

        _trail.Children.Add(new FontIcon
        {
            Glyph = "\uE8B7",
            FontSize = 15,
            Foreground = W.Accent,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Part by part: the root first, every earlier one a button back to that folder, the last one plain.
        var root = _visit?.Root;
        if (root is not null)
        {
            // Crumbs run from the root down to the browsed folder; with _browsed null, there is
            // only the root.
            var crumbs = WorkspaceRoot.Crumbs(root.Path, _browsed);
            for (var i = 0; i < crumbs.Count; i++)
            {
                var (name, target) = crumbs[i];
                // A chevron goes between parts, never before the root.
                if (i > 0) _trail.Children.Add(W.Glyph("\uE76C", 10, W.Tertiary));
                // The last part is the listed folder: shown bold and not clickable.
                var current = i == crumbs.Count - 1;
                var text = W.Text(name, 14, current ? null : W.Secondary, bold: current);
                FrameworkElement element;
                if (current)
                {
                    text.Margin = new Thickness(4, 2, 4, 2);
                    AutomationProperties.SetName(text, name);
                    element = text;
                }
                else
                {
                    // Earlier parts are buttons that browse back to their own folder.
                    var crumb = new HyperlinkButton { Content = text, Padding = new Thickness(4, 2, 4, 2), Foreground = W.Res<Brush>("TextFillColorPrimaryBrush") };
                    var where = target;
                    crumb.Click += (_, _) => Browse(where);
                    element = crumb;
                }
                // The root part always has the id workspace.root.name; later parts are numbered by
                // their position in the trail.
                AutomationProperties.SetAutomationId(
                    element,
                    i == 0 ? "workspace.root.name" : $"workspace.crumb.{i}");
                // The root's tooltip and help text give its display path and where the folder came
                // from; other parts show their raw path.
                if (i == 0)
                {
                    var source = WorkspaceRoot.SourceLine(root.Source, _visit!.ChatTitle);
                    ToolTipService.SetToolTip(element, $"{_visit.Display(root.Path)}\n{source}");
                    AutomationProperties.SetHelpText(element, $"{_visit.Display(root.Path)}, {source}");
                }
                else ToolTipService.SetToolTip(element, target);
                _trail.Children.Add(element);
            }
        }
        else _trail.Children.Add(W.Text(_content is ListingContent.Loading ? "Finding the Folder…" : "No Folder", 14, bold: true));

        // The count follows the shown rows; loading and states show nothing.
        _count.Text = _content switch
        {
            ListingContent.Entries entries => WorkspaceRoot.ItemCount(entries.Rows.Count),
            ListingContent.Changes changes => WorkspaceRoot.ChangeCount(changes.Rows.Count),
            _ => "",
        };
    }

    Grid RowGrid(int index, string id, string spoken)
    {
        var row = new Grid { Height = 28, Padding = new Thickness(8, 0, 8, 0), CornerRadius = new CornerRadius(5) };
        // Odd rows are tinted: index 0 is plain, index 1 is tinted, and so on.
        if (index % 2 == 1) row.Background = W.Res<Brush>("SubtleFillColorSecondaryBrush");
        // Uses the same column widths as the header from FillColumns.
        foreach (var column in RowColumns()) row.ColumnDefinitions.Add(column);
        AutomationProperties.SetAutomationId(row, id);
        AutomationProperties.SetName(row, spoken);
        return row;
    }

    FrameworkElement EntryRow(WorkspaceEntry entry, int index)
    {
        var kind = WorkspaceRoot.KindWord(entry.Name, entry.IsDirectory);
        var row = RowGrid(index, "workspace.entry." + entry.Name, $"{entry.Name}, {kind}");
        // The Tag carries the entry; Clicked, RestoreMark and SetBusy find rows through it.
        row.Tag = entry;
        var icon = entry.IsDirectory
            ? W.Glyph("\uE8B7", 15, W.Accent)
            : W.Glyph(MediaKinds.Glyph(MediaKinds.Kind(entry.Name)), 15, W.Secondary);
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);
        var name = W.Text(entry.Name, 14);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        var trailing = W.Text(kind, 13, W.Secondary);
        // The row being fetched gets a spinner before its kind word in the last column; SetBusy
        // rebuilds the row to add or remove it.
        if (_busyPath == entry.Path)
        {
            var waiting = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            waiting.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
            waiting.Children.Add(trailing);
            Grid.SetColumn(waiting, 2);
            row.Children.Add(waiting);
        }
        else
        {
            Grid.SetColumn(trailing, 2);
            row.Children.Add(trailing);
        }
        // Each row has its own menu, built for its entry.
        row.ContextFlyout = RowMenu(entry: entry);
        return row;
    }

    FrameworkElement ChangeRow(WorkspaceChange change, int index)
    {
        // LinesWord returns null when counts should be shown; otherwise it returns a word to show
        // in their place, "Binary" being one case.
        var lines = WorkspaceRoot.LinesWord(change.Added, change.Removed, change.Status, change.Path);
        // For screen readers: null adds the added and removed counts, "Binary" adds ", Binary",
        // and any other word adds nothing.
        var spoken = change.Path + ", " + change.StatusName + (lines is null ? $", {change.Added} added, {change.Removed} removed" : lines == "Binary" ? ", Binary" : "");
        var row = RowGrid(index, "workspace.change." + change.Path, spoken);
        row.Tag = change;
        // Added is green, deleted is red, and every other tint is orange.
        var color = WorkspaceRoot.Tint(change.Status) switch { WorkspaceRoot.ChangeTint.Added => W.Green, WorkspaceRoot.ChangeTint.Deleted => W.Red, _ => W.Orange };
        var status = W.Glyph(WorkspaceRoot.StatusGlyph(change.Status), 14, color);
        row.Children.Add(status);
        // Splits the folder part from the name. "src/app/main.cs" has its slash at 7: "src/app/"
        // is dimmed and "main.cs" is plain. With no slash, -1 gives the whole path as the name;
        // with a leading slash at 0, only the part after it is shown.
        var lastSlash = change.Path.LastIndexOf('/');
        var path = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 14 };
        if (lastSlash > 0) path.Inlines.Add(new Run { Text = change.Path[..(lastSlash + 1)], Foreground = W.Secondary });
        path.Inlines.Add(new Run { Text = change.Path[(lastSlash + 1)..] });
        Grid.SetColumn(path, 1);
        row.Children.Add(path);
        var info = W.Text(change.StatusName, 13, W.Secondary);
        Grid.SetColumn(info, 2);
        row.Children.Add(info);
        var counts = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        if (lines is not null) counts.Inlines.Add(new Run { Text = lines, Foreground = W.Secondary });
        else
        {
            // "+N" is shown when lines were added or when nothing was removed; then "−N" when
            // lines were removed. So 5/2 gives "+5 −2", 0/3 gives "−3", and 0/0 gives "+0". A
            // negative added count is shown as zero.
            if (change.Added > 0 || change.Removed == 0) counts.Inlines.Add(new Run { Text = $"+{Math.Max(0, change.Added)}", Foreground = W.Green });
            if (change.Removed > 0) counts.Inlines.Add(new Run { Text = (counts.Inlines.Count > 0 ? " " : "") + $"−{change.Removed}", Foreground = W.Red });
        }
        Grid.SetColumn(counts, 3);
        row.Children.Add(counts);
        row.ContextFlyout = RowMenu(change: change);
        return row;
    }

    /// <summary>
    /// Builds the full path from the change, the repository root carried by the changes content,
    /// and the listed directory.
    /// </summary>
    string? FullPath(WorkspaceChange change) =>
        WorkspaceRoot.FullPath(change, (_content as ListingContent.Changes)?.RepoRoot, _directory);

    /// <summary>Open opens the same way a click does. Copying the path is always there; Save As and
    /// Share only for a file that exists - a deletion has nothing to hand over.</summary>
    MenuFlyout RowMenu(WorkspaceEntry? entry = null, WorkspaceChange? change = null)
    {
        var flyout = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = "Open", Icon = new FontIcon { Glyph = "\uE8A7" } };
        open.Click += (_, _) =>
        {
            if (entry is not null) Open(entry);
            else if (change is not null) OpenDiff(change);
        };
        flyout.Items.Add(open);
        // The path to copy: the entry's path, or the change's full path.
        string? shown = entry?.Path ?? (change is not null ? FullPath(change) : null);
        // Only a file entry, or a change whose status letter is not "D", can be saved or shared;
        // folders and deletions get neither.
        string? handed = entry is { IsDirectory: false } ? entry.Path
            : change is not null && WorkspaceRoot.StatusLetter(change.Status) != "D" ? FullPath(change)
            : null;
        if (handed is not null)
        {
            var saveAs = new MenuFlyoutItem { Text = "Save As…", Icon = new FontIcon { Glyph = "\uE74E" } };
            saveAs.Click += (_, _) => HandOver(handed, "Couldn’t Save This File", (f, n) => MediaActions.SaveAsAsync(f, n));
            flyout.Items.Add(saveAs);
        }
        if (shown is not null)
        {
            var copy = new MenuFlyoutItem { Text = "Copy Path", Icon = new FontIcon { Glyph = "\uE8C8" } };
            copy.Click += (_, _) => CopyPath(shown);
            flyout.Items.Add(copy);
        }
        if (handed is not null)
        {
            var share = new MenuFlyoutItem { Text = "Share…", Icon = new FontIcon { Glyph = "\uE72D" } };
            share.Click += (_, _) => HandOver(handed, "Couldn’t Share This File", (f, n) => MediaActions.ShareAsync(f, n));
            flyout.Items.Add(share);
        }
        return flyout;
    }

    void CopyPath(string path)
    {
        MediaActions.CopyText(path);
        // A quiet acknowledgement where the count stands; redrawing the trail brings the count back.
        _count.Text = "Copied";
        // After 1.5 seconds the trail and count are redrawn, but only if nothing has replaced
        // "Copied" in the meantime.
        _ = Task.Delay(1500).ContinueWith(_ => _ui.TryEnqueue(() => { if (_count.Text == "Copied") FillTrail(); }));
        AppLog.Note("pages", "workspace path copied");
    }

    void Clicked(FrameworkElement? row)
    {
        // Folders are browsed into, files are opened, and changes show a diff; anything else does
        // nothing.
        switch (row?.Tag)
        {
            case WorkspaceEntry { IsDirectory: true } entry: Browse(entry.Path); break;
            case WorkspaceEntry entry: Open(entry); break;
            case WorkspaceChange change: OpenDiff(change); break;
        }
    }

    /// <summary>Backspace (outside a text box), Alt-Left or the back key go up one folder, F5 or
    /// Ctrl+R refreshes, Escape puts the beside-pane away.</summary>
    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Modifier state is read when the key arrives, because the event itself does not carry it.
        var alt = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);
        var control = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
        // Backspace is left alone inside a text box, so it still deletes text there.
        if ((e.Key == VirtualKey.Back && e.OriginalSource is not TextBox) || (alt && e.Key == VirtualKey.Left) || e.Key == VirtualKey.GoBack)
        {
            // Up to the parent of the folder being listed, or to the root when the parent is outside it.
            if (_browsed is not null && _visit?.Root?.Path is { } rootPath)
            {
                var parent = WorkspaceRoot.Parent(_browsed);
                // Goes to the parent folder, or to the root when there is no parent or it lies
                // outside the root.
                Browse(parent is not null && WorkspaceRoot.IsUnder(parent, rootPath) ? parent : rootPath);
                e.Handled = true;
            }
            return;
        }
        if (e.Key == VirtualKey.F5 || (control && e.Key == VirtualKey.R)) { Reload(); e.Handled = true; return; }
        // Escape is handled only while the pane is showing something.
        if (e.Key == VirtualKey.Escape && _markedPath is not null) { ClosePane(); e.Handled = true; }
    }

    /// <summary>The row whose file is being fetched: rebuilding that row puts a spinner up in it,
    /// every other one is left as it is.</summary>
    string? _busyPath;

    void SetBusy(string? path)
    {
        // The previous busy row is rebuilt as well, so its spinner goes away.
        var earlier = _busyPath;
        _busyPath = path;
        // Only file listings show spinners; for changes, only the field is updated.
        if (_content is not ListingContent.Entries entries) return;
        foreach (var target in new[] { earlier, path })
        {
            if (target is null) continue;
            var i = entries.Rows.ToList().FindIndex(r => r.Path == target);
            // Replacing the item in place leaves the other rows alone; the bounds check skips an
            // index the list no longer has.
            if (i >= 0 && i < _list.Items.Count) _list.Items[i] = EntryRow(entries.Rows[i], i);
        }
        // A replaced item loses its selection, so the mark is restored.
        RestoreMark();
    }

    /// <summary>Where a fetched copy is kept under AppPaths.Root: a folder named by a hash of
    /// <see cref="WorkspaceVisit.Profile"/> and the path, because another bot is another server.</summary>
    string CachePath(string path)
    {
        // The profile is part of the key, so the same path fetched from two bots lands in two
        // folders.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{_visit?.Profile}|{path}"));
        // The first 20 hex characters, or 80 bits, of the SHA-256 hash name the folder.
        var key = Convert.ToHexString(hash)[..20].ToLowerInvariant();
        // The last path segment becomes the file name, with a trailing slash trimmed and colons
        // replaced; an empty result becomes "file". "docs/readme.md" becomes readme.md inside that
        // folder.
        var name = AttachmentCenter.SafeName(Path.GetFileName(path.TrimEnd('/')).Replace(':', '_'));
        return Path.Combine(AppPaths.Root, "cache", "workspace-" + key, name.Length == 0 ? "file" : name);
    }

    void Open(WorkspaceEntry entry)
    {
        if (_visit is not { } visit) return;
        // A folder is browsed into, never fetched.
        if (entry.IsDirectory) { Browse(entry.Path); return; }
        // One opening at a time and no second stream over a file already on its way.
        _opening?.Cancel();
        var cts = _opening = new CancellationTokenSource();
        // Shows the spinner on this row and removes it from any earlier one.
        SetBusy(entry.Path);
        // The workspace is read on the UI thread before the background task starts.
        var workspace = visit.Workspace;
        _ = Task.Run(async () =>
        {
            try
            {
                if (WorkspaceRoot.Opening(entry.Name) is WorkspaceRoot.OpeningKind.Text)
                {
                    WorkspaceFileText? file = null;
                    // A file too large to read as text leaves file null and falls through to the
                    // download.
                    try { file = await workspace.ReadTextAsync(entry.Path, cts.Token); }
                    catch (ChatWorkspace.TooLargeException) { /* opened as a download below */ }
                    // Binary content also falls through to the download.
                    if (file is not null && !file.Binary)
                    {
                        // Markdown is shown rendered: as read when the read was whole, or from a full
                        // copy when the read was cut short and the file is small enough to fetch.
                        string? markdown = null;
                        if (WorkspaceRoot.IsMarkdown(entry.Name) && !file.Truncated) markdown = file.Text;
                        else if (WorkspaceRoot.IsMarkdown(entry.Name) && file.ByteSize is <= 2_097_152)
                        {
                            var target = CachePath(entry.Path);
                            try
                            {
                                await workspace.DownloadAsync(entry.Path, target, cts.Token);
                                markdown = await File.ReadAllTextAsync(target, cts.Token);
                            }
                            catch (Exception x) when (x is not OperationCanceledException) { }
                        }
                        _ui.TryEnqueue(() =>
                        {
                            // A newer opening, a new listing or leaving the page has cancelled
                            // this one, so nothing is shown.
                            if (cts.IsCancellationRequested) return;
                            SetBusy(null);
                            // The truncation notice appears only when the text is cut short and no
                            // whole markdown copy replaced it.
                            var notice = file.Truncated && markdown is null ? WorkspaceRoot.TruncatedNotice(file.ByteSize) : null;
                            ShowPane(entry.Path, new FileTextView(entry.Name, markdown ?? file.Text, false, notice, markdown is not null,
                                () => SaveWholeAsync(entry.Path, entry.Name, file),
                                ClosePane));
                        });
                        return;
                    }
                }
                // Not shown here (too big, binary or not a viewer kind): one whole copy, opened by the system.
                var target2 = CachePath(entry.Path);
                await workspace.DownloadAsync(entry.Path, target2, cts.Token);
                _ui.TryEnqueue(async () =>
                {
                    if (cts.IsCancellationRequested) return;
                    SetBusy(null);
                    // Clearing the busy mark rebuilt rows, so the mark is put back.
                    RestoreMark();
                    try { await MediaActions.OpenAsync(target2, entry.Name); }
                    catch (Exception x) { await W.AskAsync(XamlRoot, "Couldn’t Open This File", x.Message); }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception x) { _ui.TryEnqueue(async () => { if (cts.IsCancellationRequested) return; SetBusy(null); await W.AskAsync(XamlRoot, "Couldn’t Open This File", ChatWorkspace.Reason(x)); }); }
        });
    }

    /// <summary>Saves the shown text as it is when it was read whole; a read that was cut short is
    /// fetched whole first.</summary>
    async Task SaveWholeAsync(string path, string name, WorkspaceFileText file)
    {
        // Text that was read whole is written from memory instead of being downloaded again.
        if (!file.Truncated)
        {
            var copy = CachePath(path);
            // The cache folder may not exist yet, and WriteAllTextAsync does not create folders.
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            await File.WriteAllTextAsync(copy, file.Text);
            await MediaActions.SaveAsAsync(copy, name);
            return;
        }
        // A cut-short read is downloaded whole, as the row menu's Save As does.
        HandOver(path, "Couldn’t Save This File", (f, n) => MediaActions.SaveAsAsync(f, n));
    }

    /// <summary>Fetches a whole copy of the file, then saves or shares it. One copy at a time, same
    /// as opening.</summary>
    void HandOver(string path, string failure, Func<string, string, Task> deliver)
    {
        if (_visit is not { } visit) return;
        // Shares _opening with Open, so a save or share cancels an opening in progress, and the
        // reverse.
        _opening?.Cancel();
        var cts = _opening = new CancellationTokenSource();
        SetBusy(path);
        var target = CachePath(path);
        // The save or share is offered under the file's own name.
        var name = Path.GetFileName(path);
        _ = Task.Run(async () =>
        {
            try
            {
                // Downloads the whole file to its cache path, then hands that copy and the name to
                // deliver on the UI thread.
                await visit.Workspace.DownloadAsync(path, target, cts.Token);
                _ui.TryEnqueue(async () =>
                {
                    SetBusy(null);
                    try { await deliver(target, name); }
                    catch (Exception x) { await W.AskAsync(XamlRoot, failure, x.Message); }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception x) { _ui.TryEnqueue(async () => { SetBusy(null); await W.AskAsync(XamlRoot, failure, ChatWorkspace.Reason(x)); }); }
        });
    }

    void OpenDiff(WorkspaceChange change)
    {
        // A diff needs the listed directory; until a listing has resolved one, nothing happens.
        if (_visit is not { } visit || _directory is not { } directory) return;
        var workspace = visit.Workspace;
        // The pane opens at once with no text, and is filled or marked failed when the diff
        // arrives.
        var view = new FileTextView(Path.GetFileName(change.Path), null, true, null, false, null, ClosePane);
        ShowPane(change.Path, view);
        _ = Task.Run(async () =>
        {
            try
            {
                var diff = await workspace.DiffAsync(directory, change);
                // An empty diff is shown as a short message instead of a blank pane.
                _ui.TryEnqueue(() => view.SetText(diff.Length == 0 ? "No differences to show." : diff));
            }
            catch (Exception x) { _ui.TryEnqueue(() => view.Failed(ChatWorkspace.Reason(x))); }
        });
    }

    void ShowPane(string? path, FrameworkElement page)
    {
        // The marked path lets RestoreMark keep this row selected when the listing is rebuilt.
        _markedPath = path;
        _pane.Content = page;
        // At 1.2 star against the listing's 1 star, the pane takes about 55% of the width; the
        // listing keeps its 260-pixel minimum.
        _paneColumn.Width = new GridLength(1.2, GridUnitType.Star);
        RestoreMark();
    }

    void ClosePane()
    {
        _markedPath = null;
        _pane.Content = null;
        _paneColumn.Width = new GridLength(0);
        _list.SelectedItem = null;
    }

    void RestoreMark()
    {
        // With nothing open, no row stays selected.
        if (_markedPath is null) { _list.SelectedItem = null; return; }
        foreach (var item in _list.Items)
        {
            // Rows are matched by the path in their Tag: the entry's path for files, the change's
            // path for changes.
            var rowPath = (item as FrameworkElement)?.Tag switch
            {
                WorkspaceEntry entry => entry.Path,
                WorkspaceChange change => change.Path,
                _ => null,
            };
            if (rowPath == _markedPath) { _list.SelectedItem = item; return; }
        }
        // The opened path is not among the current rows, so the selection is cleared.
        _list.SelectedItem = null;
    }

    async Task ChooseFolderAsync()
    {
        if (_visit is not { } visit) return;
        // A null result means the chooser was dismissed, and nothing changes.
        var path = await FolderChooser.ShowAsync(XamlRoot, visit, visit.ChooserStart);
        if (path is null) return;
        visit.SetChosen(path);
        // A new folder starts browsing at its root with the pane closed.
        _browsed = null;
        ClosePane();
        Reload();
    }
}
