/*
 * Builds the jobs screen in code as two columns. The left column holds grouped job rows, blueprint
 * rows and an empty or error state; the right pane holds the unopened placeholder, a job's detail
 * view, or a pushed run view. The store taken on navigation drives everything: its Changed,
 * RefreshFailed and JobRemoved events, the search box, the scope menu, a 30-second clock and
 * text-scale changes all lead to Reload, which rebuilds the list from scratch. Selection is a job
 * key in _selected; Select rebuilds the pane and calls Reload, and Reload reopens the detail for
 * that key when the pane has no detail and the job still exists. Store callbacks are marshalled
 * onto the UI dispatcher captured in the constructor, and subscriptions added in OnNavigatedTo are
 * removed in OnNavigatedFrom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaZo.Controls;
using IxdaZo.Pages;
using IxdaZo.Services;
using Taltedex.Core;
using Taltedex.Core.Jobs;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.ViewManagement;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace IxdaZo.Features.Jobs;

/// <summary>The Jobs destination: list LEFT, detail RIGHT, same split as Sessions and
/// Insights. One state-level spinner only shows while nothing is here yet.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class JobsPage : Page
{
    /// <summary>
    /// Dispatcher of the thread that constructed the page; both timers are created from it and
    /// every store callback is queued through it, so list and pane edits run on that thread.
    /// </summary>
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// _list holds the rows rebuilt by Reload; _state is the centered empty or error message,
    /// filled by ShowState and emptied by HideState.
    /// </summary>
    private readonly StackPanel _list, _state;
    /// <summary>
    /// Spinner shown only while the store is loading and has no list yet.
    /// </summary>
    private readonly ProgressRing _loading;
    /// <summary>
    /// Right-hand pane; every path that fills it clears it first, so it holds at most one child: a
    /// JobDetailView or a pushed run view.
    /// </summary>
    private readonly Grid _pane;

    /// <summary>The unopened state for the pane, shown while no job is open.</summary>
    private readonly Grid _unopened;
    private readonly TextBox _search;
    private readonly DropDownButton _scope;
    private readonly Button _add, _magnifier;
    private readonly ColumnDefinition _listCol;
    private readonly Border _hud;
    private readonly TextBlock _hudText;
    /// <summary>
    /// _clock reruns Reload every 30 seconds, so rows built from DateTimeOffset.Now are recomputed;
    /// _hudTimer fires once to hide the toast.
    /// </summary>
    private readonly DispatcherQueueTimer _clock, _hudTimer;
    private JobsStore _store;
    private JobActions _actions;
    private JobDetailView _detail;
    private JobRunReader _runReader;
    /// <summary>
    /// The store the current _runReader was built for; RunReader compares against it to decide
    /// whether to replace the reader.
    /// </summary>
    private JobsStore _runReaderStore;
    /// <summary>
    /// Key of the selected job, or null. It may name a job the store no longer has, so Reload and
    /// Select check the store before opening a detail.
    /// </summary>
    private string _selected;
    /// <summary>
    /// Whether the user expanded the Completed section; a non-empty search forces the section open
    /// without changing this flag.
    /// </summary>
    private bool _completedOpen;
    /// <summary>
    /// Merges bursts of store Changed events into one queued Reload; it is cleared inside the
    /// queued callback.
    /// </summary>
    private bool _reloadQueued;

    // Text size can widen the row subtitles; a Windows setting, not an app preference.
    private readonly UISettings _uiSettings = new();

    public JobsPage()
    {
        // Must run on the UI thread, since the queue captured here is used for all later
        // marshalling and timers.
        _ui = DispatcherQueue.GetForCurrentThread();
        _list = new StackPanel { Padding = new Thickness(8, 0, 8, 16) };
        _state = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 280 };
        _loading = new ProgressRing { IsActive = false, Width = 28, Height = 28 };

        _pane = new Grid();
        // Placeholder for the pane column; Reload shows it only when there is content to choose
        // from and no detail is open.
        _unopened = DetailPlaceholder.Make("No Job Open", "Choose a job from the list.");

        _search = new TextBox { PlaceholderText = "Search Jobs", Visibility = Visibility.Collapsed,
            Margin = new Thickness(12, 0, 12, 8) };
        _scope = new DropDownButton { Visibility = Visibility.Collapsed };
        _hud = new Border { Visibility = Visibility.Collapsed };
        _hudText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold };

        // The list column, ~340 at full width. Below ~740 it gives up the extra 93 so
        // the pane keeps more room, and it stops shrinking at 247.
        {
            var root = new Grid();
            _listCol = new ColumnDefinition { Width = new GridLength(340), MinWidth = 247 };
            root.ColumnDefinitions.Add(_listCol);
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Only two widths are ever set: 340 at 740 or wider, otherwise 247. For example, a
            // 700-wide page gets a 247 column and leaves 453 for the pane.
            root.SizeChanged += (_, _) =>
                _listCol.Width = new GridLength(root.ActualWidth >= 740 ? 340 : 247);

            var listHost = new Grid
            {
                BorderBrush = JobsUi.Brush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(0, 0, 1, 0),
            };
            listHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // caption + actions
            listHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // search
            listHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var caption = new Grid { Padding = PageBar.Padding(12, 8) };
            var title = new TextBlock { Text = "Jobs", VerticalAlignment = VerticalAlignment.Center };
            PageBar.Title(title, "jobs");
            caption.Children.Add(title);
            var actions = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
            AutomationProperties.SetAutomationId(_scope, "jobs.scope");
            actions.Children.Add(_scope);
            // Uses _actions?. because the button exists before OnNavigatedTo creates _actions, and
            // it does nothing if no store was found.
            _add = JobsUi.Quiet(JobsUi.Glyph("\uE710", 15), "New Job", (_, _) => _actions?.NewJob());
            AutomationProperties.SetAutomationId(_add, "jobs.new");
            actions.Children.Add(_add);
            _magnifier = JobsUi.Quiet(JobsUi.Glyph("\uE721", 15), "Search Jobs", (_, _) => ToggleSearch());
            AutomationProperties.SetAutomationId(_magnifier, "jobs.search");
            actions.Children.Add(_magnifier);
            caption.Children.Add(actions);
            listHost.Children.Add(caption);
            AutomationProperties.SetName(_search, "Search Jobs");
            // Every edit rebuilds the whole list; Reload reads the box text itself rather than
            // taking it from the event.
            _search.TextChanged += (_, _) => Reload();
            _search.KeyDown += (_, e) =>
            {
                // Clearing first means ToggleSearch finds empty text when hiding, so the clear's
                // own TextChanged is the only extra reload.
                if (e.Key == VirtualKey.Escape) { _search.Text = ""; ToggleSearch(); }
            };
            Grid.SetRow(_search, 1);
            listHost.Children.Add(_search);
            // The scroll list, state panel and spinner share row 2; the state panel and spinner
            // draw over the list when visible.
            listHost.Children.Add(new ScrollViewer { Content = _list }.WithRow(2));
            listHost.Children.Add(_state.WithRow(2));
            listHost.Children.Add(_loading.WithRow(2));
            root.Children.Add(listHost);
            _unopened.Visibility = Visibility.Collapsed;
            // _unopened and _pane share column 1. The placeholder starts collapsed, and Reload
            // makes it visible when there is content but no detail.
            root.Children.Add(_unopened.WithColumn(1));
            root.Children.Add(_pane.WithColumn(1));

            _hud.Child = _hudText;
            _hud.Padding = new Thickness(16, 8, 16, 8);
            _hud.CornerRadius = new CornerRadius(18);
            _hud.Background = JobsUi.Brush("SystemControlAcrylicElementBrush");
            _hud.BorderBrush = JobsUi.Brush("CardStrokeColorDefaultBrush");
            _hud.BorderThickness = new Thickness(1);
            _hud.HorizontalAlignment = HorizontalAlignment.Center;
            _hud.VerticalAlignment = VerticalAlignment.Bottom;
            _hud.Margin = new Thickness(0, 0, 0, 24);
            // Polite live region, so screen readers announce the toast when its text changes.
            AutomationProperties.SetLiveSetting(_hud, AutomationLiveSetting.Polite);
            // Spans both columns, so the toast centers on the whole page rather than only the
            // pane.
            _hud.WithColumnSpan(2);
            root.Children.Add(_hud);
            Content = root;
        }

        _clock = _ui.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(30);
        // Skips ticks after shutdown starts or while the page is not in the visual tree.
        _clock.Tick += (_, _) => { if (!AppShutdown.Stopping && IsLoaded) Reload(); };
        _hudTimer = _ui.CreateTimer();
        _hudTimer.IsRepeating = false;
        // A one-shot timer: Hud restarts it for each message, and a tick only collapses the toast.
        _hudTimer.Tick += (_, _) => { if (!AppShutdown.Stopping) _hud.Visibility = Visibility.Collapsed; };

        Loaded += (_, _) =>
        {
            // Removing before adding leaves exactly one subscription if Loaded fires more than
            // once.
            _uiSettings.TextScaleFactorChanged -= OnTextScaleChanged;
            _uiSettings.TextScaleFactorChanged += OnTextScaleChanged;
        };
        Unloaded += (_, _) =>
        {
            _uiSettings.TextScaleFactorChanged -= OnTextScaleChanged;
            // Unload stops both timers; only the next OnNavigatedTo restarts the clock.
            _clock.Stop(); _hudTimer.Stop();
        };
    }

    /// <summary>
    /// TextScale feeds JobRowLayout.Fit for each row, so a scale change needs every row rebuilt;
    /// the rebuild is queued on the page's dispatcher.
    /// </summary>
    private void OnTextScaleChanged(UISettings sender, object args)
    {
        if (AppShutdown.Stopping) return;
        // Layout work, not marshalling: rebuilds every visible row. Guard so shutting
        // down after the enqueue cannot enter Reload().
        _ui.TryEnqueue(() => { if (!AppShutdown.Stopping && IsLoaded) Reload(); });
    }

    /// <summary>
    /// Runs on each arrival. With no store it shows a sign-in message and returns before creating
    /// _actions or subscribing, so Reload stays inert and OnNavigatedFrom skips the unsubscribes.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        _store = JobsServices.Store;
        if (_store == null) { ShowState("Couldn’t Load Jobs", "Sign in to a gateway first.", false); return; }
        // Actions read XamlRoot lazily through a lambda and report through the toast. Deleting the
        // open job clears the selection, and a created job opens only once the store can find its
        // key.
        _actions = new JobActions(_store, () => XamlRoot, Hud)
        {
            OnDeleted = job => { if (job.Key == _selected) Select(null); },
            OnCreated = key => { if (key != null && _store?.Job(key) != null) Select(key); },
            CurrentScope = () => _store?.Scope ?? "all",
        };
        // These three subscriptions are removed in OnNavigatedFrom; each arrival adds them again.
        _store.Changed += OnStoreChanged;
        _store.RefreshFailed += OnRefreshFailed;
        _store.JobRemoved += OnJobRemoved;
        // A remembered bot name may have been deleted; never leave the page on a silent "0 Jobs".
        var a = AppState.Client?.AccountId ?? "";
        _store.SetScope(EffectiveScope(JobsServices.Scope(a)));
        // Paired with NoteDisappear in OnNavigatedFrom.
        _store.NoteAppear();
        _clock.Start();
        var bots = AppState.Client;
        // Bots are fetched in the background only when the client has none yet; the later Reload
        // lets DrawScope show the picker once two or more bots exist.
        if (bots != null && bots.Bots == null) _ = LoadBotsAsync(bots);
        // A navigation argument carrying a job key opens that job. Select already reloads, and the
        // Reload below runs in every case.
        if (e.Parameter is PlaceArgs p && p.Argument is string key) Select(key);
        Reload();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // The clock and run reader are released before the store check, because neither depends on
        // a store.
        _clock.Stop();
        _runReader?.Leave();
        if (_store == null) return;
        _store.Changed -= OnStoreChanged;
        _store.RefreshFailed -= OnRefreshFailed;
        _store.JobRemoved -= OnJobRemoved;
        _store.NoteDisappear();
    }

    /// <summary>
    /// Any failure ends quietly with no reload. On success one Reload is queued, so the scope
    /// picker sees the fetched bots.
    /// </summary>
    private async System.Threading.Tasks.Task LoadBotsAsync(TaltedexClient client)
    {
        try { await client.BotsAsync(); }
        catch (Exception) { return; }
        _ui.TryEnqueue(Reload);
    }

    private void OnStoreChanged()
    {
        // While a reload is queued, further Changed events are dropped, because the queued Reload
        // reads the store's latest state anyway.
        if (_reloadQueued) return;
        _reloadQueued = true;
        // The flag clears before Reload runs, so a Changed raised during the rebuild queues a
        // fresh pass instead of being lost.
        _ui.TryEnqueue(() => { _reloadQueued = false; Reload(); _detail?.StoreChanged(); });
    }

    private void OnRefreshFailed(string a) => _ui.TryEnqueue(() => Hud("Couldn’t refresh. Showing what was saved."));
    private void OnJobRemoved(string key)
    {
        // Only the open job matters. The pane stays on its detail, which is marked removed, and
        // the toast says so.
        _ui.TryEnqueue(() =>
        {
            if (key != _selected || _detail == null) return;
            _detail.MarkRemoved();
            Hud("Job Removed");
        });
    }

    /// <summary>
    /// Falls back to "all" only when the bot list is non-empty and lacks the saved name. For
    /// example, "nightly" with bots alpha and beta becomes "all"; with no bots loaded it stays
    /// "nightly".
    /// </summary>
    private static string EffectiveScope(string scope) => scope != "all" && JobsServices.Bots().Count != 0
        && !JobsServices.Bots().Any(b => b.Name == scope) ? "all" : scope;

    private void ToggleSearch()
    {
        // Showing the box focuses it; hiding it clears any text, and that TextChanged reloads the
        // unfiltered list.
        var show = _search.Visibility != Visibility.Visible;
        _search.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) _search.Focus(FocusState.Programmatic);
        else if (_search.Text.Length > 0) _search.Text = "";
    }

    private void Hud(string text)
    {
        _hudText.Text = text;
        _hud.Visibility = Visibility.Visible;
        _hudTimer.Stop();
        // Messages longer than 24 characters stay 2.5 seconds, others 1.5; "Job Removed" (11
        // characters) gets 1.5. Stopping first gives each new message its full time.
        _hudTimer.Interval = TimeSpan.FromSeconds(text.Length > 24 ? 2.5 : 1.5);
        _hudTimer.Start();
    }

    // ----- list -----

    private void Reload()
    {
        var store = _store;
        // Nothing is drawn until OnNavigatedTo has created both the store and the actions.
        if (store == null || _actions == null) return;
        DrawScope(store);
        _add.IsEnabled = !store.ReadOnlyGateway;
        var now = DateTimeOffset.Now;
        // The whole trimmed query must appear as one substring of a single field. For example,
        // "daily rep" matches the title "Daily report", but "report daily" does not.
        var words = _search.Text.Trim().ToLowerInvariant();
        // Words only, no fuzzy: a misspelling is a typing error, not a match.
        var all = store.Jobs;
        var visible = words.Length == 0 ? all
            : all.Where(job => new[] { JobWords.JobTitle(job), store.Title(job), job.Prompt ?? "",
                job.ScheduleDisplay ?? "", job.Schedule?.Expr ?? "", job.Deliver ?? "" }
                .Any(f => f.Contains(words, StringComparison.OrdinalIgnoreCase))).ToList();
        _list.Children.Clear();
        // Jobs are bucketed by section at one instant and then drawn in the enum's declared order;
        // a section with no jobs gets no header.
        var groups = visible.GroupBy(j => JobWords.Section(j, now)).ToDictionary(g => g.Key, g => g.ToList());
        var completedOpen = _completedOpen || words.Length > 0;
        foreach (JobSection section in Enum.GetValues(typeof(JobSection)))
        {
            if (!groups.TryGetValue(section, out var items)) continue;
            _list.Children.Add(SectionHeader(section, items.Count, completedOpen));
            // A collapsed Completed section draws only its header and a Show link, which sets the
            // flag and reloads.
            if (section == JobSection.Completed && !completedOpen)
            {
                var header = new HyperlinkButton { Content = $"Show {items.Count} Completed",
                    Margin = new Thickness(4, 0, 0, 0) };
                AutomationProperties.SetAutomationId(header, "jobs.show-completed");
                header.Click += (_, _) => { _completedOpen = true; Reload(); };
                _list.Children.Add(header);
                continue;
            }
            foreach (var job in items) _list.Children.Add(Row(store, job, now, section));
        }
        // Blueprints are filtered by the same words; before the first list arrives, none are
        // shown.
        var blueprints = store.HasList
            ? store.Blueprints.Where(b => JobBlueprints.Matches(b, words)).ToList()
            : new List<Blueprint>();
        // Zero means a loaded store with no jobs, no blueprints and no search. The add, search and
        // scope controls hide, and the state panel carries the New Job button instead when the
        // gateway allows changes.
        var zero = store.HasList && all.Count == 0 && store.Blueprints.Count == 0 && words.Length == 0;
        // Only hides the picker; otherwise the visibility DrawScope set earlier in this pass
        // stands.
        if (zero) _scope.Visibility = Visibility.Collapsed;
        _add.Visibility = zero ? Visibility.Collapsed : Visibility.Visible;
        _magnifier.Visibility = zero ? Visibility.Collapsed : Visibility.Visible;

        if (blueprints.Count > 0)
        {
            // Alone with no jobs, the list leads with "No Jobs" above the blueprints.
            if (visible.Count == 0 && words.Length == 0)
            {
                var empty = new StackPanel { Spacing = 4, Margin = new Thickness(12, 24, 12, 8) };
                empty.Children.Add(JobsUi.Text("No Jobs", 18, null, true, true, 0));
                empty.Children.Add(JobsUi.Text(EmptyText(store, blueprints: true), 13, JobsUi.Secondary, false, true, 0));
                _list.Children.Add(empty);
            }
            _list.Children.Add(PlainHeader("Blueprints", blueprints.Count));
            foreach (var blueprint in blueprints) _list.Children.Add(BlueprintRow(blueprint));
        }
        // Runs after the rows are built, so the state panel reflects this pass's counts.
        UpdateState(store, visible.Count, words, blueprints.Count > 0);
        // A selected job keeps its detail; otherwise the pane is either gone (nothing
        // to show at all) or the quiet unopened state.
        var hasContent = visible.Count > 0 || blueprints.Count > 0;
        _unopened.Visibility = _detail == null && hasContent ? Visibility.Visible : Visibility.Collapsed;
        // Only a job that still exists reopens its detail.
        if (_selected != null && _detail == null && store.Job(_selected) != null) Select(_selected);
    }

    /// <summary>
    /// Rebuilt on every Reload, and hidden entirely with fewer than two bots. Picking an item saves
    /// the scope for the account, clears the selection, switches the store and reloads.
    /// </summary>
    private void DrawScope(JobsStore store)
    {
        var bots = JobsServices.Bots();
        _scope.Visibility = bots.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        if (bots.Count < 2) return;
        var showing = store.Scope == "all" ? "All Bots" : JobsServices.BotName(store.Scope);
        _scope.Content = showing;
        AutomationProperties.SetName(_scope, "Showing " + showing + ". Change");
        var menu = new MenuFlyout();
        void item(string text, string scope)
        {
            // The shared GroupName makes the items a single radio set, and the check mark follows
            // the store's current scope.
            var i = new RadioMenuFlyoutItem { Text = text, IsChecked = store.Scope == scope, GroupName = "jobs-scope" };
            i.Click += (_, _) =>
            {
                JobsServices.SetScope(AppState.Client?.AccountId ?? "", scope);
                Select(null);
                store.SetScope(scope); Reload();
            };
            menu.Items.Add(i);
        }
        item("All Bots", "all");
        foreach (var b in bots) item(b.DisplayName, b.Name);
        _scope.Flyout = menu;
    }

    private UIElement SectionHeader(JobSection section, int count, bool open)
    {
        var grid = new Grid { Margin = new Thickness(4, 18, 4, 6) };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (section == JobSection.NeedsAttention) stack.Children.Add(JobsUi.Glyph("\uE7BA", 13, JobsUi.Red));
        if (section == JobSection.Running) stack.Children.Add(new ProgressRing { IsActive = true, Width = 12, Height = 12 });
        var title = JobWords.SectionTitle(section);
        // A collapsed Completed section shows its count on the Show link instead.
        var label = section == JobSection.Completed && !open ? title : $"{title} {count}";
        stack.Children.Add(JobsUi.Text(label, 13, JobsUi.Secondary, true, false, 0));
        grid.Children.Add(stack);
        AutomationProperties.SetAutomationId(grid, "jobs.section." + title);
        // Hide appears only when the user opened the section. During a search the section is
        // forced open, and Hide would change nothing.
        if (section == JobSection.Completed && open && _search.Text.Trim().Length == 0)
        {
            var hide = new HyperlinkButton { Content = "Hide", HorizontalAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(0) };
            hide.Click += (_, _) => { _completedOpen = false; Reload(); };
            grid.Children.Add(hide);
        }
        return grid;
    }

    private static UIElement PlainHeader(string title, int count)
    {
        // Blueprints get a header without the collapse handling that the job sections have.
        var header = JobsUi.Text($"{title} {count}", 13, JobsUi.Secondary, true, false, 0);
        header.Margin = new Thickness(4, 18, 4, 6);
        AutomationProperties.SetAutomationId(header, "jobs.section." + title);
        return header;
    }

    private Button Row(JobsStore store, CronJob job, DateTimeOffset now, JobSection section)
    {
        var failed = JobWords.LastRunFailed(job);
        // A job counts as running when either the store or the job's own state says so.
        var running = store.ShowsRunning(job) || JobWords.IsRunning(job);
        var paused = section == JobSection.Paused;
        var overdue = JobWords.NextRunOverdue(job, now).HasValue;
        var lead = JobWords.Lead(running, failed, overdue, paused);
        var edge = JobWords.Edge(job, now, running: running);
        var schedule = JobWords.RowSchedule(job, now, running: running);
        var title = store.Title(job);
        // The fit combines the Windows text scale, the app's scale and look, the owner and the
        // edge text. It decides the face, line counts, padding and minimum height used below.
        var fit = JobRowLayout.Fit(TextScale(),
            IxdaZo.Features.Settings.ThemeService.State.Scale,
            IxdaZo.Features.Settings.ThemeService.State.DesktopLook, job.Owner, edge);
        var host = new Grid();
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (fit.ShowsFace)
        {
            var face = JobsUi.Face(job.Owner, fit.FaceSize);
            face.Margin = new Thickness(0, fit.FaceTop, 10, 0);
            host.Children.Add(face);
        }
        var stack = new StackPanel { Spacing = 3 };
        stack.Children.Add(JobsUi.Text(title, 15, null, false, true, fit.TitleLines));
        var subtitle = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = fit.SubtitleLines,
            TextWrapping = fit.SubtitleLines == 1 ? TextWrapping.NoWrap : TextWrapping.Wrap };
        // One run per subtitle part, each with its own tone.
        foreach (var r in JobRowLayout.Subtitle(lead, schedule, edge, fit.Large))
        {
            var run = new Run { Text = r.Text, Foreground = ToneBrush(r.Tone) };
            if (r.Semibold) run.FontWeight = FontWeights.SemiBold;
            subtitle.Inlines.Add(run);
        }
        stack.Children.Add(subtitle);
        stack.WithColumn(1);
        host.Children.Add(stack);
        // The edge goes in the trailing column only when the fit asks for it; otherwise column 2
        // stays empty.
        if (fit.EdgeAtTrailing && edge != null)
        {
            var trailing = JobsUi.Text(edge.Text, 12, ToneBrush(JobRowLayout.EdgeTone(edge)), false, false, 0);
            trailing.VerticalAlignment = VerticalAlignment.Top;
            trailing.Margin = new Thickness(10, 2, 0, 0);
            trailing.WithColumn(2);
            host.Children.Add(trailing);
        }

        var selected = job.Key == _selected;
        // A Button per row, so each row has its own automation peer and keyboard focus.
        var button = new Button { Content = host, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center,
            // Scaled floor from the row fit.
            MinHeight = fit.MinHeight,
            Padding = new Thickness(fit.PadLeading, fit.PadTop, fit.PadTrailing, fit.PadBottom),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
            Background = selected ? JobsUi.Brush("SubtleFillColorSecondaryBrush") : new SolidColorBrush(Colors.Transparent) };
        // Gives screen readers one combined name instead of the separate text runs.
        AutomationProperties.SetName(button, JobRowLayout.AccessibleName(title, lead, schedule, edge));
        // The automation id uses job.Id, while selection and the click use job.Key.
        AutomationProperties.SetAutomationId(button, "jobs.row." + job.Id);
        var key = job.Key;
        button.Click += (_, _) => Select(key);
        // A menu is attached now and rebuilt on each context request from the store's current copy
        // of the job. If the store no longer has the job, the row's copy is used.
        button.ContextFlyout = _actions.Menu(job);
        button.ContextRequested += (_, _) => button.ContextFlyout =
            _actions.Menu(store.Job(key) ?? job);
        return button;
    }

    /// <summary>
    /// Any other tone falls back to the secondary text brush.
    /// </summary>
    private static Brush ToneBrush(JobRowTone tone) => tone switch
    {
        JobRowTone.Tint => JobsUi.Accent,
        JobRowTone.Red => JobsUi.Red,
        JobRowTone.Orange => JobsUi.Orange,
        _ => JobsUi.Secondary,
    };

    /// <summary>Nominal 1.0 only when the read fails.</summary>
    private double TextScale()
    {
        // Any exception while reading the setting yields 1, so rows are sized as at nominal scale.
        try { return _uiSettings.TextScaleFactor; } catch (Exception) { return 1; }
    }

    private UIElement BlueprintRow(Blueprint bp)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(JobsUi.Text(bp.Title, 15, null, false, true, 0));
        if (bp.Description.Length > 0) stack.Children.Add(JobsUi.Text(bp.Description, 12, JobsUi.Secondary, false, true, 2));
        var button = new Button { Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 8, 10, 8), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Colors.Transparent) };
        AutomationProperties.SetName(button, bp.Title);
        AutomationProperties.SetHelpText(button, "Starts a new job from this blueprint");
        // Starts the new-job flow seeded with this blueprint.
        button.Click += (_, _) => _actions?.NewJob(bp);
        return button;
    }

    private static string EmptyText(JobsStore store, bool blueprints)
    {
        // For example, scope "alpha" whose BotName is "Alpha" gives "Jobs run a prompt for Alpha
        // on a schedule."; the blueprint variant adds a read-only note or a hint about + and
        // blueprints.
        var where = store.Scope == "all" ? "" : " for " + JobsServices.BotName(store.Scope);
        if (!blueprints) return $"Jobs run a prompt{where} on a schedule.";
        return $"Jobs run a prompt{where} on a schedule. {(store.ReadOnlyGateway ? "Changes are off for this gateway." : "Click" + " + to make one, or start from a blueprint below.")}";
    }

    private void UpdateState(JobsStore store, int visibleCount, string words, bool blueprintsShown)
    {
        // The spinner covers only the first load; later refreshes keep the existing list without
        // it.
        _loading.IsActive = !store.HasList && store.Loading;
        _loading.Visibility = _loading.IsActive ? Visibility.Visible : Visibility.Collapsed;
        // && binds tighter than ||. The state hides when rows exist, while the first list is still
        // loading, or when blueprints show, since those rows are results of their own (and without
        // a search the blueprint block brings its own "No Jobs" heading).
        if (visibleCount > 0 || (!store.HasList && store.Loading || blueprintsShown))
        {
            HideState();
            return;
        }
        if (words.Length > 0)
        {
            // Shows the trimmed query, not the lower-cased copy used for matching.
            ShowState("No Results for “" + _search.Text.Trim() + "”", "Check the spelling, or try another word.", false);
            return;
        }
        // A load error is shown only before any list exists, with retry and copy buttons; later
        // refresh failures go to the toast through OnRefreshFailed.
        if (!store.HasList && store.LoadError != null) { ShowState("Couldn’t Load Jobs", store.LoadError, true); return; }
        if (store.HasList) ShowState("No Jobs", EmptyText(store, blueprints: false), false,
            newJob: !store.ReadOnlyGateway, glyph: "\uE81C");
        else HideState();
    }

    /// <summary>
    /// Clearing the children also drops the previous buttons and their handlers.
    /// </summary>
    private void HideState() { _state.Visibility = Visibility.Collapsed; _state.Children.Clear(); }

    /// <summary>
    /// Rebuilds the panel from nothing on each call: an optional glyph, the title, the text, and a
    /// button row only when retry or newJob adds a button.
    /// </summary>
    private void ShowState(string title, string text, bool retry, bool newJob = false, string glyph = null)
    {
        _state.Children.Clear();
        _state.Visibility = Visibility.Visible;
        if (glyph != null)
        {
            var g = JobsUi.Glyph(glyph, 36, JobsUi.Secondary);
            g.HorizontalAlignment = HorizontalAlignment.Center;
            _state.Children.Add(g);
        }
        var head = JobsUi.Text(title, 17, null, true, true, 0);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.TextAlignment = TextAlignment.Center;
        _state.Children.Add(head);
        var detail = JobsUi.Text(text, 13, JobsUi.Secondary, false, true, 0);
        detail.TextAlignment = TextAlignment.Center;
        _state.Children.Add(detail);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center };
        if (retry)
        {
            var again = new Button { Content = "Try Again" };
            again.Click += (_, _) => _store?.RefreshAsync();
            buttons.Children.Add(again);
            var copy = new Button { Content = "Copy Details" };
            copy.Click += (_, _) =>
            {
                var package = new DataPackage();
                package.SetText(title + "\n" + text);
                Clipboard.SetContent(package);
            };
            buttons.Children.Add(copy);
        }
        if (newJob)
        {
            var create = new Button { Content = "New Job…" };
            create.Click += (_, _) => _actions?.NewJob();
            buttons.Children.Add(create);
        }
        if (buttons.Children.Count > 0) _state.Children.Add(buttons);
    }

    /// <summary>
    /// Tears down first: it leaves the run reader, clears the pane and drops the old detail. A key
    /// whose job is gone still becomes _selected but opens nothing, and Reload then redraws the
    /// highlight and placeholder.
    /// </summary>
    private void Select(string key)
    {
        _selected = key;
        _runReader?.Leave();
        _pane.Children.Clear();
        _detail = null;
        if (key != null && _store != null && _actions != null && _store.Job(key) != null)
        {
            _detail = new JobDetailView(_store, _actions, key, OpenRun);
            _pane.Children.Add(_detail);
        }
        Reload();
    }

    /// <summary>
    /// Called by the detail view for one of its runs; any open document reader is left before the
    /// new view is built.
    /// </summary>
    private void OpenRun(CronJob job, CronRun run)
    {
        var store = _store;
        if (store == null) return;
        var title = store.Title(job);
        _runReader?.Leave();
        // Pushed over the detail view. The run's own conversation when it has one (in
        // its recorded profile, which may differ from the job's owner), otherwise its
        // document rendered as markdown.
        switch (run.Opens)
        {
            case RunOpens.Chat:
                // A new Frame hosts the chat page, with the transition suppressed so it appears in
                // place inside the pane.
                var chat = new Frame();
                chat.Navigate(typeof(ChatPage),
                    new ChatPage.Args(run.Profile ?? job.Owner, run.Id, title, "", false),
                    new SuppressNavigationTransitionInfo());
                ShowPushed(title, chat);
                break;
            case RunOpens.Document:
                var opening = JobRunDocument.Opening(job, run, title);
                // Without an opening nothing is pushed, and the pane keeps showing the detail.
                if (opening == null) break;
                var reader = RunReader(store).Open(opening);
                var view = new Features.Artifacts.ArtifactTextView(markdown: true, reader.LoadAsync)
                { Title = opening.Title };
                AutomationProperties.SetAutomationId(view, "job.run.document");
                ShowPushed(opening.BackTitle, view, view);
                break;
        }
    }

    private JobRunReader RunReader(JobsStore store)
    {
        // One reader is kept per store; a different store makes it leave the old reader and build
        // one on the new store's session.
        if (_runReader == null || _runReaderStore != store)
        {
            _runReader?.Leave();
            _runReader = new JobRunReader(new GatewayJobRunDocumentSource(store.Api.Session));
            _runReaderStore = store;
        }
        return _runReader;
    }

    /// <summary>Swaps the pane for a pushed view with a back button.</summary>
    private void ShowPushed(string backTitle, UIElement content, Features.Artifacts.ArtifactViewer viewer = null)
    {
        var root = new Grid();

        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var back = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { JobsUi.Glyph("\uE72B", 12), JobsUi.Text(backTitle, 13, null, false, false, 0) },
            },
            Style = JobsUi.Res<Style>("QuietButtonStyle"),
            Margin = new Thickness(8, 6, 0, 2),
        };
        AutomationProperties.SetName(back, "Back to " + backTitle);
        AutomationProperties.SetAutomationId(back, "job.run.back");
        // Captured now, so the back button restores the detail that was open when this view was
        // pushed and refreshes it with StoreChanged.
        var detail = _detail;
        back.Click += (_, _) =>
        {
            // Releases the document reader before the detail returns to the pane.
            _runReader?.Leave();
            _pane.Children.Clear();
            if (detail != null) { _pane.Children.Add(detail); detail.StoreChanged(); }
        };

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(back);
        if (viewer != null)
        {
            var titleText = JobsUi.Text(viewer.Title, 15, null, true, false, 0);
            titleText.VerticalAlignment = VerticalAlignment.Center;
            titleText.HorizontalAlignment = HorizontalAlignment.Center;
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            AutomationProperties.SetAutomationId(titleText, "job.run.title");
            titleText.WithColumn(1);
            header.Children.Add(titleText);

            // The viewer's mode switch, when it has modes.
            var trailing = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 12, 2), VerticalAlignment = VerticalAlignment.Center };
            trailing.WithColumn(2);
            header.Children.Add(trailing);
            // Rerun on each viewer Changed event, so the mode switch appears or disappears with
            // HasModes.
            void syncTrailing()
            {
                trailing.Children.Clear();
                if (viewer.HasModes) trailing.Children.Add(Features.Artifacts.Look.Modes(viewer.Mode, viewer.SetMode));
            }
            viewer.Changed += syncTrailing;
            syncTrailing();
        }
        root.Children.Add(header);

        content.WithRow(1);
        root.Children.Add(content);
        // The pushed view replaces the detail in the pane, but _detail stays set, so Reload does
        // not reopen the detail over it.
        _pane.Children.Clear();
        _pane.Children.Add(root);
    }
}
