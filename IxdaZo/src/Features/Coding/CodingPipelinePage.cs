/*
 * Shows a project's coding chats as a pull-request pipeline, with a header card of bucket counts
 * and repository health, a sectioned list of sessions and a side pane for the selected session.
 * The layout is built once in the constructor. After that, every user action or store change
 * updates a few fields (_filter, _sort, _selectedSessionKey, _expandedCollapsedSections, _loading)
 * and calls Render, which rebuilds the header, list and pane from _sessions and the store's
 * statuses. OnNavigatedTo subscribes to the store's Changed event and starts a refresh, and
 * OnNavigatedFrom must remove that subscription again. Merge, fix and open actions from the row
 * menu or the pane all go through HandleActionAsync.
 */
using Taltedex.Core.Coding;
using Taltedex.Core.Sessions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Kanban;
using IxdaZo.Services;
using IxdaZo.Shell;

namespace IxdaZo.Features.Coding;

/// <summary>Coding project pipeline.</summary>
public sealed class CodingPipelinePage : Page, IKeyRefreshing
{
    /// <summary>
    /// Comes from CodingFeature.GetStore and supplies repositories, project settings and PR
    /// statuses; its Changed event re-renders the page only while the page is navigated to.
    /// </summary>
    private readonly CodingStore _store;
    /// <summary>
    /// Captured when the page is constructed, so the page must be built on the UI thread;
    /// OnStoreChanged uses it to run Render on this thread whichever thread raises Changed.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// The "default" key makes MatchesProject accept every session, so a page opened without a
    /// context lists all recent chats.
    /// </summary>
    private CodingProjectContext _project = new("default", "Coding Pipeline", null, null);
    /// <summary>
    /// Hidden tile chats are always filtered out before sessions are stored here; if the list is
    /// still empty at refresh time, RefreshAsync fills it from the sidebar.
    /// </summary>
    private List<SessionSummary> _sessions = [];
    /// <summary>
    /// An immutable record that is replaced with `with` expressions; it holds the search text, the
    /// selected bucket and the bot filter.
    /// </summary>
    private CodingPipelineFilter _filter = new();
    private ProjectPageSort _sort = ProjectPageSort.LastActive;
    /// <summary>
    /// Matched against SessionSummary.Key; null, or a key that no longer matches any session,
    /// collapses the side pane on the next Render.
    /// </summary>
    private string? _selectedSessionKey;
    /// <summary>
    /// Ids of sections the user expanded among those collapsed by default; it lives only as long as
    /// this page instance.
    /// </summary>
    private readonly HashSet<string> _expandedCollapsedSections = new();
    private readonly Border _pane;
    private readonly TextBlock _pageTitle = new() { Text = "Coding Pipeline", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _searchBox = new()
    {
        PlaceholderText = "Filter branches, PRs, titles",
        Width = 220,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// The header area and the list below are cleared and refilled on every Render, so nothing kept
    /// in them survives a re-render.
    /// </summary>
    private readonly StackPanel _headerArea = new() { Spacing = 8, Padding = new(16, 4, 16, 8) };
    private readonly StackPanel _list = new() { Spacing = 4, Padding = new(16, 4, 16, 24) };
    /// <summary>
    /// Its Content is replaced with a new card view on each Render while a session is selected.
    /// </summary>
    private readonly ContentControl _paneHost = new()
    {
        IsTabStop = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    /// <summary>
    /// The notice bar shares the list's grid row, so it is drawn over the scrolling list.
    /// </summary>
    private readonly NoticeLine _notice = new();
    /// <summary>
    /// True for the whole of RefreshAsync; RenderHeader shows a progress ring while it is set.
    /// </summary>
    private bool _loading;

    public CodingPipelinePage()
    {
        _store = CodingFeature.GetStore();
        AutomationProperties.SetName(this, "Coding Pipeline");
        AutomationProperties.SetAutomationId(this, "coding.pipeline");
        PageBar.Title(_pageTitle, "coding-pipeline");

        // Every keystroke replaces the filter and rebuilds the whole page, with no debounce.
        _searchBox.TextChanged += (_, _) =>
        {
            _filter = _filter with { SearchQuery = _searchBox.Text };
            Render();
        };
        AutomationProperties.SetAutomationId(_searchBox, "coding.pipeline.search");

        var refreshButton = new Button { Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle") };
        ToolTipService.SetToolTip(refreshButton, "Refresh PR Status");
        AutomationProperties.SetName(refreshButton, "Refresh PR Status");
        // Forces a fresh PR status fetch, unlike the initial refresh on navigation.
        refreshButton.Click += (_, _) => RefreshAsync(true);

        var moreButton = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Style = PageKit.Style("QuietButtonStyle") };
        AutomationProperties.SetName(moreButton, "Project Actions");
        var moreMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The menu is refilled each time it opens, so the Coding Project toggle reflects the
        // settings current at that moment.
        moreMenu.Opening += (_, _) => FillMoreMenu(moreMenu);
        moreButton.Flyout = moreMenu;

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        trailing.Children.Add(_searchBox);
        trailing.Children.Add(refreshButton);
        trailing.Children.Add(moreButton);

        // The title takes the star column, and the search box and buttons sit in the auto column
        // at the right.
        var topGrid = new Grid { Padding = PageBar.Padding(12, 4), ColumnSpacing = 10 };
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topGrid.Children.Add(_pageTitle);
        Grid.SetColumn(trailing, 1);
        topGrid.Children.Add(trailing);

        // The rows are the top bar, the header card area and the star-sized scrolling list; the
        // notice bar is placed in the same row as the list.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(topGrid);
        Grid.SetRow(_headerArea, 1);
        content.Children.Add(_headerArea);
        var scroll = new ScrollViewer
        {
            Content = _list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(scroll, 2);
        content.Children.Add(scroll);
        Grid.SetRow(_notice.Bar, 2);
        content.Children.Add(_notice.Bar);

        // The pane has a fixed width and stays collapsed until RenderSelectedPane finds a selected
        // session; its only border is on the left.
        _pane = new Border
        {
            Width = 460,
            Visibility = Visibility.Collapsed,
            Child = _paneHost,
            BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Background = PageKit.Brush("LayerFillColorDefaultBrush"),
        };

        // The pane's column is auto-sized, so collapsing the pane gives the list the full width.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.Children.Add(content);
        Grid.SetColumn(_pane, 1);
        root.Children.Add(_pane);
        Content = root;
    }

    /// <summary>
    /// The IKeyRefreshing entry point always asks for fresh PR status.
    /// </summary>
    public void KeyRefresh() => RefreshAsync(fresh: true);

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The context may arrive wrapped in PlaceArgs.Argument or as the bare parameter. In both
        // cases hidden tile chats are dropped. If the context carries no Sessions, _sessions keeps
        // its value, so RefreshAsync will load from the sidebar while it is empty.
        if (e.Parameter is PlaceArgs args && args.Argument is CodingProjectContext context)
        {
            _project = context;
            if (context.Sessions is not null)
                _sessions = context.Sessions.Where(s => !IsTileChat(s)).ToList();
        }
        else if (e.Parameter is CodingProjectContext context2)
        {
            _project = context2;
            if (context2.Sessions is not null)
                _sessions = context2.Sessions.Where(s => !IsTileChat(s)).ToList();
        }

        // Subscribes before the first Render; OnNavigatedFrom removes the handler, so each visit
        // adds exactly one handler.
        _store.Changed += OnStoreChanged;
        Render();
        // Not awaited; the first Render already shows cached state, and RefreshAsync renders again
        // with its spinner.
        _ = RefreshAsync(fresh: false);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Without this, store changes would keep re-rendering a page that is no longer shown; the
        // rings are stopped so the detached spinners stop animating.
        _store.Changed -= OnStoreChanged;
        UiTree.DeactivateProgressRings(_headerArea);
        UiTree.DeactivateProgressRings(_list);
    }

    /// <summary>
    /// Render touches UI elements, so it is queued on the captured dispatcher instead of running on
    /// the thread that raised Changed.
    /// </summary>
    private void OnStoreChanged() => _ui.TryEnqueue(Render);

    /// <summary>
    /// Runs in order: show the spinner, refresh repositories, try to auto-link the project folder,
    /// load sessions from the sidebar if there are none, then refresh PR statuses. The finally
    /// block clears _loading and renders even when a step throws.
    /// </summary>
    private async Task RefreshAsync(bool fresh)
    {
        _loading = true;
        Render();
        try
        {
            await _store.RefreshReposAsync();
            // Auto-links only a project marked as coding that has no repository and whose earlier
            // auto-link has not been recorded as failed; a recorded failure stops the attempt from
            // repeating on every refresh.
            if (_store.SettingsFor(_project.ProjectKey).CodingProject &&
                _store.RepoFor(_project.ProjectKey) is null &&
                !_store.HasAutoLinkFailed(_project.ProjectKey))
            {
                await _store.LinkOwnFolderIfUnlinkedAsync(_project.ProjectKey, _project.RootFolder);
            }

            // The sidebar is read only when no sessions came with the context and a client is
            // available; otherwise the current list is kept.
            if (_sessions.Count == 0 && AppState.Client is { } client)
            {
                try
                {
                    var sidebar = await client.SessionsAsync();
                    var normalizedRoot = RepoPathHelpers.NormalizeFolderPath(_project.RootFolder);
                    // Copies each recent sidebar row into a SessionSummary field by field, then
                    // keeps only rows that are not hidden tile chats and that MatchesProject
                    // assigns to this project.
                    _sessions = sidebar.Recents.Rows
                        .Select(r => new SessionSummary
                        {
                            Id = r.Id,
                            Profile = r.Profile,
                            Title = r.Title,
                            Preview = r.Preview,
                            LastActive = r.LastActive,
                            Source = r.Source,
                            Unread = r.Unread,
                            Pinned = r.Pinned,
                            Archived = r.Archived,
                            Model = r.Model,
                            MessageCount = r.MessageCount,
                            Cwd = r.Cwd,
                            Branch = r.Branch,
                        })
                        .Where(s => !IsTileChat(s) && MatchesProject(s, normalizedRoot))
                        .ToList();
                }
                catch (Exception ex)
                {
                    // A failed sidebar read is logged by exception type only and leaves _sessions
                    // unchanged, so the PR status step below is skipped while the list is still
                    // empty.
                    AppLog.Note("coding", "sidebar read skipped: " + ex.GetType().Name);
                }
            }

            if (_sessions.Count > 0)
            {
                // At most the first 50 sessions, in list order, are sent. Hydration is requested
                // only for small batches: 3 sessions gives hydrate true, 10 gives false.
                var refs = _sessions.Select(s => (s.Profile, s.Id)).Take(50).ToList();
                await _store.RefreshPRStatusAsync(refs, fresh: fresh, detail: refs.Count <= 4);
            }
        }
        finally
        {
            _loading = false;
            Render();
        }
    }

    /// <summary>A chat that builds a tile, kept off the pipeline.</summary>
    private static bool IsTileChat(SessionSummary s) =>
        Taltedex.Core.Insights.TileChats.IsTileChat(s.Title, s.Id) || Taltedex.Core.Insights.TileChats.IsTileChat(s.Preview, s.Id);

    /// <summary>
    /// Returns true for the default project or an empty root. Otherwise it first tries the
    /// session-to-project key mapping and then falls back to comparing paths. With root
    /// "/work/app", a cwd of "/work/app/lib" matches, but "/work/app2" does not, because a
    /// separator is appended to the root before the prefix test.
    /// </summary>
    private bool MatchesProject(SessionSummary session, string normalizedRoot)
    {
        if (string.IsNullOrEmpty(normalizedRoot) || _project.ProjectKey == "default")
            return true;
        // When ListsHub.Current is null or the map is empty, the decision rests on the path
        // comparison alone.
        var projectsByProfile = ListsHub.Current?.Sessions.ProjectsByProfile;
        if (projectsByProfile is { Count: > 0 } &&
            string.Equals(
                SessionProjects.KeyOf(session.Cwd, session.Profile, projectsByProfile),
                _project.ProjectKey,
                StringComparison.Ordinal))
        {
            return true;
        }
        var norm = RepoPathHelpers.NormalizeFolderPath(session.Cwd);
        return norm.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase) ||
               norm.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase) ||
               norm.StartsWith(normalizedRoot + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The single rebuild point called after every state change. It rereads settings and the
    /// repository each time, so the title emoji and header follow the latest saved settings.
    /// </summary>
    private void Render()
    {
        var settings = _store.SettingsFor(_project.ProjectKey);
        var repo = _store.RepoFor(_project.ProjectKey);
        // Prepends the emoji and a space only when the emoji is not blank.
        var emoji = !string.IsNullOrWhiteSpace(settings.Look.Emoji) ? settings.Look.Emoji + " " : "";
        _pageTitle.Text = emoji + _project.Label;
        RenderHeader(settings, repo);
        RenderList(settings);
        RenderSelectedPane();
    }

    private void RenderHeader(ProjectSettings settings, SessionPRRepo? repo)
    {
        // Progress rings are deactivated before the children are removed, so old spinners do not
        // keep animating after they leave the tree.
        UiTree.DeactivateProgressRings(_headerArea);
        _headerArea.Children.Clear();
        // Only the bot filter and the search text are passed, not the selected bucket, so every
        // bucket keeps its own count while another is selected.
        var counts = CodingPipelineEngine.ComputeBucketCounts(
            _sessions, _store.Statuses, _filter.FilterByBot, _filter.SearchQuery, isHiddenSession: null);
        var card = new StackPanel { Spacing = 10 };

        var cardTop = new Grid { ColumnSpacing = 12 };
        cardTop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cardTop.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var repoParts = new List<string>();
        // Uses the linked repository's path when there is one, otherwise the project's root
        // folder.
        var folder = RepoPathHelpers.ShortFolder(repo?.Path ?? _project.RootFolder);
        if (!string.IsNullOrWhiteSpace(folder)) repoParts.Add(folder);
        var pub = repo?.PublicRepo;
        if (pub is { Length: > 0 }) repoParts.Add(pub);
        if (!string.IsNullOrWhiteSpace(repo?.Main)) repoParts.Add(repo.Main!);
        // Takes up to three distinct bot display names, in the order their sessions appear.
        var bots = _sessions
            .Select(s => PageKit.BotName(s.Profile))
            .Distinct(StringComparer.Ordinal)
            .Take(3)
            .ToList();
        if (bots.Count > 0) repoParts.Add(string.Join(", ", bots));

        // Joins the folder, public repository, main branch and bots with " · ", or falls back to
        // the "No linked repository yet" text when none are present.
        var metaLine = PageKit.Text(
            repoParts.Count > 0 ? string.Join(" · ", repoParts) : "No linked repository yet",
            12,
            color: PageKit.Secondary);
        metaLine.VerticalAlignment = VerticalAlignment.Center;
        cardTop.Children.Add(metaLine);

        var headerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The spinner appears only while RefreshAsync is running.
        if (_loading)
            headerActions.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        headerActions.Children.Add(BuildSortPicker());
        headerActions.Children.Add(BuildBotPicker());
        Grid.SetColumn(headerActions, 1);
        cardTop.Children.Add(headerActions);

        card.Children.Add(cardTop);
        card.Children.Add(BuildPipelineBar(counts));

        _headerArea.Children.Add(PageKit.Card(card, padding: 12));

        // Resolves a PR status for every session, unfiltered, so the health banner reflects the
        // whole project rather than the current filter.
        var prStatuses = _sessions.Select(s => CodingPipelineEngine.ResolvePR(s, _store.Statuses)).ToList();
        // A project counts as coding when its setting is on or a repository is linked. A null
        // result means there is no banner to show.
        var banner = CodingPipelineEngine.Health(
            settings.CodingProject || repo is not null,
            repo,
            _store.ReposState,
            _store.HasAutoLinkFailed(_project.ProjectKey),
            _store.IsPRRouteUnsupported,
            prStatuses);
        if (banner is not null)
        {
            var bannerGrid = new Grid { ColumnSpacing = 12 };
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel { Spacing = 2 };
            textStack.Children.Add(PageKit.Text(banner.Title, 13, bold: true, wrap: true));
            if (!string.IsNullOrWhiteSpace(banner.Detail))
                textStack.Children.Add(PageKit.Text(banner.Detail, 12, color: PageKit.Secondary, wrap: true));
            bannerGrid.Children.Add(textStack);

            // The exact label decides the button's effect: "Retry" starts a fresh refresh, and any
            // other label opens the project repository.
            if (banner.ActionLabel is { } label)
            {
                var actionButton = PageKit.Push(label, () =>
                {
                    if (label == "Retry")
                        RefreshAsync(true);
                    else
                        CodingFeature.OpenProjectRepository(_project);
                });
                actionButton.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(actionButton, 1);
                bannerGrid.Children.Add(actionButton);
            }

            _headerArea.Children.Add(PageKit.Card(bannerGrid, padding: 10));
        }
    }

    /// <summary>
    /// Builds one equal-width toggle per bucket, in CodingPipeline.AllBuckets order, so the bar's
    /// column count follows that list.
    /// </summary>
    private Grid BuildPipelineBar(IReadOnlyDictionary<CodingPipelineBucket, int> counts)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        for (var i = 0; i < CodingPipeline.AllBuckets.Count; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < CodingPipeline.AllBuckets.Count; i++)
        {
            var bucket = CodingPipeline.AllBuckets[i];
            var pickedBucket = bucket;
            var count = counts.GetValueOrDefault(bucket);
            var selected = _filter.SelectedBucket == bucket;
            // An empty bucket is disabled and dimmed unless it is the selected one, so a bucket
            // whose count drops to zero can still be clicked to clear the selection.
            var isZero = count == 0 && !selected;
            // Only Ready and NeedsYou get a colored dot, and only when their count is above
            // zero.
            var activeDot = bucket switch
            {
                CodingPipelineBucket.Ready => (Windows.UI.Color?)PageKit.Green,
                CodingPipelineBucket.NeedsYou => PageKit.Orange,
                _ => null,
            };

            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
            if (activeDot is { } dotColor && count > 0)
                inner.Children.Add(PageKit.Dot(dotColor, 6));
            // The count is tertiary when zero, secondary for an unselected Shipped bucket, and
            // otherwise uses the default color (null).
            inner.Children.Add(PageKit.Text(count.ToString(), 15, bold: true,
                color: isZero ? PageKit.Tertiary : bucket == CodingPipelineBucket.Shipped && !selected ? PageKit.Secondary : null));

            var labelStack = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
            labelStack.Children.Add(inner);
            labelStack.Children.Add(PageKit.Text(bucket.Label(), 11,
                bold: selected,
                color: selected ? null : PageKit.Secondary));

            // Pluralises for the screen reader and tooltip, for example "…, 1 chat" versus "…, 2
            // chats".
            var tooltip = $"{bucket.SectionTitle()}, {count} {(count == 1 ? "chat" : "chats")}";
            var button = new ToggleButton
            {
                Content = labelStack,
                IsChecked = selected,
                IsEnabled = !isZero,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(6, 6, 6, 6),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = selected
                    ? PageKit.Brush("TextFillColorSecondaryBrush")
                    : PageKit.Solid(Microsoft.UI.Colors.Transparent),
                Background = selected
                    ? PageKit.Brush("SubtleFillColorSecondaryBrush")
                    : PageKit.Solid(Microsoft.UI.Colors.Transparent),
            };
            ToolTipService.SetToolTip(button, tooltip);
            AutomationProperties.SetName(button, tooltip);
            AutomationProperties.SetAutomationId(button, $"coding.pipeline.bucket.{bucket.ToString().ToLowerInvariant()}");
            button.Click += (_, _) =>
            {
                // Clicking the selected bucket sets the bucket filter to null and shows all chats;
                // clicking any other bucket selects it.
                _filter = _filter with
                {
                    SelectedBucket = _filter.SelectedBucket == pickedBucket ? null : pickedBucket,
                };
                Render();
            };

            Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }

        return grid;
    }

    /// <summary>
    /// The picker is rebuilt on every Render, so the checked radio item and the button text always
    /// follow _sort.
    /// </summary>
    private DropDownButton BuildSortPicker()
    {
        var menu = new MenuFlyout();
        foreach (var order in new[]
        {
            ProjectPageSort.LastActive,
            ProjectPageSort.DateCreated,
            ProjectPageSort.Alphabetically,
        })
        {
            var pickedSort = order;
            var item = new RadioMenuFlyoutItem
            {
                Text = CodingPipelineEngine.SortLabel(pickedSort),
                GroupName = "coding-sort",
                IsChecked = _sort == pickedSort,
            };
            item.Click += (_, _) =>
            {
                _sort = pickedSort;
                Render();
            };
            menu.Items.Add(item);
        }

        var sortButton = new DropDownButton
        {
            Content = CodingPipelineEngine.SortLabel(_sort),
            Flyout = menu,
        };
        AutomationProperties.SetAutomationId(sortButton, "coding.pipeline.sort");
        return sortButton;
    }

    private DropDownButton BuildBotPicker()
    {
        // Lists each distinct profile once, ordered ordinally, after a leading "All Bots" item
        // that clears the filter.
        var botProfiles = _sessions.Select(s => s.Profile).Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
        var menu = new MenuFlyout();

        var allItem = new RadioMenuFlyoutItem
        {
            Text = "All Bots",
            GroupName = "coding-bot",
            IsChecked = _filter.FilterByBot is null,
        };
        allItem.Click += (_, _) =>
        {
            _filter = _filter with { FilterByBot = null };
            Render();
        };
        menu.Items.Add(allItem);

        foreach (var profile in botProfiles)
        {
            var botProfile = profile;
            var item = new RadioMenuFlyoutItem
            {
                Text = PageKit.BotName(botProfile),
                GroupName = "coding-bot",
                IsChecked = string.Equals(_filter.FilterByBot, botProfile, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) =>
            {
                _filter = _filter with { FilterByBot = botProfile };
                Render();
            };
            menu.Items.Add(item);
        }

        var picked = _filter.FilterByBot is null ? "All Bots" : PageKit.BotName(_filter.FilterByBot);
        var botButton = new DropDownButton
        {
            Content = picked,
            Flyout = menu,
        };
        AutomationProperties.SetAutomationId(botButton, "coding.pipeline.bot-filter");
        return botButton;
    }

    private void RenderList(ProjectSettings settings)
    {
        UiTree.DeactivateProgressRings(_list);
        _list.Children.Clear();

        // Unlike the header counts, the sections receive the full filter, including the selected
        // bucket.
        var sections = CodingPipelineEngine.BuildBucketSections(
            _sessions,
            _store.Statuses,
            _sort,
            _filter,
            isHiddenSession: null);

        // The empty-state wording depends on whether there are no sessions at all or whether the
        // filters removed every session.
        if (sections.Count == 0)
        {
            var empty = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 48, 24, 24),
                MaxWidth = 420,
            };
            empty.Children.Add(new FontIcon { Glyph = "\uE943", FontSize = 32, Foreground = PageKit.Tertiary });
            var emptyTitle = PageKit.Text(
                _sessions.Count == 0 ? "No Coding Sessions Yet" : "No Matching Chats",
                16,
                bold: true,
                wrap: true);
            emptyTitle.TextAlignment = TextAlignment.Center;
            empty.Children.Add(emptyTitle);
            var emptyBody = PageKit.Text(
                _sessions.Count == 0
                    ? "Start a coding chat in this project or link its Git repository to track branches, CI checks, and reviews."
                    : "Tap the selected pipeline bucket or adjust your bot filter above to see all chats.",
                13,
                color: PageKit.Secondary,
                wrap: true);
            emptyBody.TextAlignment = TextAlignment.Center;
            empty.Children.Add(emptyBody);
            _list.Children.Add(empty);
            return;
        }

        foreach (var section in sections)
        {
            // A section is collapsed only if it is collapsed by default and the user has not
            // expanded it; its header is still drawn, but its rows are not.
            var collapsed = section.CollapsedByDefault && !_expandedCollapsedSections.Contains(section.Id);
            _list.Children.Add(SectionHeader(section, collapsed));
            if (collapsed) continue;
            foreach (var row in section.Rows)
                _list.Children.Add(SessionPipelineRow(row, settings));
        }
    }

    /// <summary>
    /// The dot appears only when the section has a bucket that BucketDotColor colors; the number
    /// shown is the section's full row count.
    /// </summary>
    private FrameworkElement SectionHeader(CodingBucketSection section, bool collapsed)
    {
        var header = new Grid { Margin = new Thickness(4, 12, 4, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        if (section.Bucket is { } bucket && BucketDotColor(bucket) is { } dotColor)
            titleStack.Children.Add(PageKit.Dot(dotColor, 7));
        titleStack.Children.Add(PageKit.Text(section.Title, 14, bold: true, wrap: true));
        titleStack.Children.Add(PageKit.Text(section.Rows.Count.ToString(), 13, color: PageKit.Secondary, wrap: true));
        header.Children.Add(titleStack);

        // Only sections collapsed by default get a Show/Hide link.
        if (section.CollapsedByDefault)
        {
            var toggle = new HyperlinkButton
            {
                Content = collapsed ? "Show" : "Hide",
                Padding = new Thickness(8, 0, 0, 0),
            };
            toggle.Click += (_, _) =>
            {
                // HashSet.Add returns false when the id is already present, so one click expands
                // the section and the next removes the id and collapses it again.
                if (!_expandedCollapsedSections.Add(section.Id))
                    _expandedCollapsedSections.Remove(section.Id);
                Render();
            };
            Grid.SetColumn(toggle, 1);
            header.Children.Add(toggle);
        }

        return header;
    }

    /// <summary>
    /// Each row has three columns: the bucket dot, the title with a meta line, and the badges with
    /// a Chat link. The whole card is the tap target for selection.
    /// </summary>
    private FrameworkElement SessionPipelineRow(CodingBucketRow row, ProjectSettings settings)
    {
        var rowGrid = new Grid { ColumnSpacing = 12, Padding = new Thickness(10, 8, 10, 8) };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        rowGrid.Children.Add(PageKit.Dot(BucketColor(row.Bucket), 9));

        var middle = new StackPanel { Spacing = 2 };
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Prefers the PR title when a status is known, otherwise the chat title.
        var title = row.PrStatus?.Title ?? row.Session.Title;
        titleLine.Children.Add(PageKit.Text(title, 14,
            bold: row.Session.Unread || row.Bucket is CodingPipelineBucket.Ready or CodingPipelineBucket.NeedsYou,
            wrap: false));
        if (row.PrStatus?.Number is { } prNumber)
            titleLine.Children.Add(PageKit.Text($"#{prNumber}", 12, color: PageKit.Secondary, wrap: false));
        middle.Children.Add(titleLine);

        var meta = new List<string>();
        // The meta line is branch (when enabled in settings), bot, activity, review verdict and
        // comment count, joined with " · ", for example "feature/x · BotName · Needs your input ·
        // 3 comments".
        if (settings.Look.ShowBranchOnRows && !string.IsNullOrWhiteSpace(row.Branch))
            meta.Add(row.Branch!);
        meta.Add(PageKit.BotName(row.Session.Profile));
        // Needing input takes priority over running; a running session shows its current step, or
        // "Working…" when there is none.
        if (row.Session.Status == SessionStatus.NeedsInput)
            meta.Add("Needs your input");
        else if (row.Session.IsRunning || row.Session.Status == SessionStatus.Working)
            meta.Add(row.Session.Step ?? "Working…");
        if (row.PrStatus?.ReviewVerdict is { } reviewVerdict && reviewVerdict != PRReviewVerdict.None)
            meta.Add(reviewVerdict.LabelWord());
        if ((row.PrStatus?.CommentsCount ?? 0) > 0)
            meta.Add($"{row.PrStatus!.CommentsCount} comments");
        middle.Children.Add(PageKit.Text(string.Join(" · ", meta), 12, color: PageKit.Secondary));

        Grid.SetColumn(middle, 1);
        rowGrid.Children.Add(middle);

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only the first matching badge is shown: ready to merge with a PR number, then failing
        // checks, then a verdict, then the status label when the status draws a mark.
        if (row.IsReadyToMerge && row.PrStatus?.Number is { } mergePR)
            right.Children.Add(BadgePill($"✓ #{mergePR}", PageKit.Green));
        else if (row.HasFailingChecks)
        {
            // Always reports at least one failure: missing check data or a count of 0 gives 1.
            // With 3 failed checks on PR 12, the badge reads "✕ #12 · 3 failed".
            var failed = Math.Max(1, row.PrStatus?.Checks?.Failed ?? 1);
            var badgeText = row.PrStatus?.Number is { } prNum ? $"✕ #{prNum} · {failed} failed" : $"✕ {failed} failed";
            right.Children.Add(BadgePill(badgeText, PageKit.Red));
        }
        else if (row.Verdict is { } verdict)
            right.Children.Add(VerdictPill(verdict));
        else if (row.PrStatus?.DrawsMark == true)
        {
            // No generic label is drawn for an Unknown state whose reason is pending checks.
            if (row.PrStatus.State != SessionPRState.Unknown ||
                row.PrStatus.UnknownReason != SessionPRUnknownReason.Checking)
            {
                right.Children.Add(BadgePill(row.PrStatus.Label, BucketColor(row.Bucket)));
            }
        }

        // The size delta appears only beside ready-to-merge or failing rows.
        if ((row.IsReadyToMerge || row.HasFailingChecks) && row.PrStatus?.Size is { } size)
            right.Children.Add(PageKit.Text(size.FormattedDelta, 12, color: PageKit.Tertiary));

        var chatLink = PageKit.Quiet("Chat", () =>
            Navigator.Go(new ChatDestination(row.Session.Profile, row.Session.Id, row.Session.Title, "")));
        right.Children.Add(chatLink);
        Grid.SetColumn(right, 2);
        rowGrid.Children.Add(right);

        // The selected row gets the accent border and background wash.
        var selected = _selectedSessionKey == row.Session.Key;
        var card = new Border
        {
            Child = rowGrid,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = selected ? PageKit.Accent : PageKit.Brush("HQSoftCardStrokeBrush"),
            Background = selected ? PageKit.AccentWash(0.10) : PageKit.Brush("HQSoftCardBrush"),
            Margin = new Thickness(0, 2, 0, 2),
        };
        AutomationProperties.SetAutomationId(card, "coding.row." + row.Session.Id);

        // A context menu is attached only when the status draws a mark; its items are built each
        // time it opens.
        if (row.PrStatus is { DrawsMark: true } prStatus)
        {
            var rowMenu = new MenuFlyout();
            rowMenu.Opening += (_, _) => FillRowContextMenu(rowMenu, row.Session, prStatus);
            card.ContextFlyout = rowMenu;
        }

        // Selects the row, requests a hydrated status for just this session without awaiting it,
        // and re-renders so the pane appears; the fetched status arrives later through the store's
        // Changed event.
        card.Tapped += (_, _) =>
        {
            _selectedSessionKey = row.Session.Key;
            _ = _store.RefreshPRStatusAsync(new[] { (row.Session.Profile, row.Session.Id) }, fresh: false, detail: true);
            Render();
        };

        return card;
    }

    /// <summary>
    /// Offers at most one pull-request action, chosen in order merge, fix failing checks, open the
    /// PR, and each only if the card model offers it; Open Chat is always added.
    /// </summary>
    private void FillRowContextMenu(MenuFlyout menu, SessionSummary session, SessionPRStatus pr)
    {
        menu.Items.Clear();
        var botName = PageKit.BotName(session.Profile);
        var running = session.IsRunning || session.Status == SessionStatus.Working;
        // The same card model the pane uses supplies the actions, so the menu offers nothing the
        // model does not.
        var model = PullRequestCardModel.Build(session, pr);
        var comments = CodingFeature.GetCommentStore(session.Key);

        // When the session is ready but the model has no merge action, the chain falls through to
        // the failing-checks and open-PR checks.
        if (CodingPipeline.IsReadyToMerge(session, pr) &&
            model.Actions.FirstOrDefault(a => a.Kind == PullRequestQuickAction.Merge) is { } mergeAction)
        {
            var mergeItem = new MenuFlyoutItem
            {
                Text = "Merge PR…",
                Icon = new FontIcon { Glyph = "\uE73E" },
            };
            mergeItem.Click += (_, _) => _ = HandleActionAsync(session, pr, mergeAction, comments);
            menu.Items.Add(mergeItem);
        }
        else if (CodingPipeline.HasFailingChecks(session, pr) &&
                 model.Actions.FirstOrDefault(a => a.Kind == PullRequestQuickAction.AskBotToFixCI) is { } fixAction)
        {
            var fixItem = new MenuFlyoutItem
            {
                Text = "Fix Failing Checks…",
                Icon = new FontIcon { Glyph = "\uE90F" },
            };
            fixItem.Click += (_, _) => _ = HandleActionAsync(session, pr, fixAction, comments);
            menu.Items.Add(fixItem);
        }
        else if (model.Actions.FirstOrDefault(a => a.Kind == PullRequestQuickAction.OpenInBrowser) is { } openPrAction)
        {
            var openPrItem = new MenuFlyoutItem
            {
                Text = openPrAction.Label + "…",
                Icon = new FontIcon { Glyph = "\uE943" },
            };
            openPrItem.Click += (_, _) => _ = HandleActionAsync(session, pr, openPrAction, comments);
            menu.Items.Add(openPrItem);
        }

        var chatItem = new MenuFlyoutItem
        {
            Text = "Open Chat",
            Icon = new FontIcon { Glyph = "\uE8BD" },
        };
        chatItem.Click += (_, _) =>
            Navigator.Go(new ChatDestination(session.Profile, session.Id, session.Title, ""));
        menu.Items.Add(chatItem);
    }

    /// <summary>
    /// Collapses and empties the pane when nothing is selected or the selected key is no longer
    /// among _sessions.
    /// </summary>
    private void RenderSelectedPane()
    {
        var session = _selectedSessionKey is null
            ? null
            : _sessions.FirstOrDefault(s => s.Key == _selectedSessionKey);
        if (session is null)
        {
            _pane.Visibility = Visibility.Collapsed;
            _paneHost.Content = null;
            return;
        }

        // Uses the store's status first, then the session's own pull request, and finally an
        // Unknown/NotFetched placeholder that keeps the session's branch.
        var status = _store.StatusFor($"{session.Profile}:{session.Id}")
                     ?? session.PullRequest
                     ?? new SessionPRStatus(
                         SessionPRState.Unknown,
                         SessionPRUnknownReason.Checking,
                         Branch: session.Branch);

        var comments = CodingFeature.GetCommentStore(session.Key);
        // A new card view is built on every Render. Its actions use the status resolved here, and
        // closing it clears the selection.
        _paneHost.Content = new PullRequestCardView(
            session,
            status,
            _store,
            comments,
            onAction: action => _ = HandleActionAsync(session, status, action, comments),
            onClose: () =>
            {
                _selectedSessionKey = null;
                Render();
            },
            onOpenSession: null,
            botName: PageKit.BotName(session.Profile),
            running: session.IsRunning || session.Status == SessionStatus.Working,
            onOpenRepository: () => CodingFeature.OpenProjectRepository(_project));
        _pane.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Delegates to CodingFeature.ExecuteActionAsync and shows a notice only when that returns
    /// true; nothing is shown on false.
    /// </summary>
    private async Task HandleActionAsync(
        SessionSummary session,
        SessionPRStatus status,
        PullRequestActionItem action,
        DiffCommentStore comments)
    {
        var ok = await CodingFeature.ExecuteActionAsync(
            XamlRoot,
            session,
            status,
            action,
            _store,
            comments);
        if (ok)
            _notice.Show(action.Label.TrimEnd('…') + " sent.", 3);
    }

    /// <summary>
    /// Rebuilt from scratch on each opening.
    /// </summary>
    private void FillMoreMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        var repoItem = new MenuFlyoutItem
        {
            Text = "Repository…",
            Icon = new FontIcon { Glyph = "\uE8B7" },
        };
        repoItem.Click += (_, _) => CodingFeature.OpenProjectRepository(_project);
        menu.Items.Add(repoItem);

        var settingsItem = new MenuFlyoutItem
        {
            Text = "Project Settings…",
            Icon = new FontIcon { Glyph = "\uE713" },
        };
        // Re-renders after the settings dialog completes, so emoji and branch-display changes show
        // at once.
        settingsItem.Click += async (_, _) =>
        {
            await CodingFeature.OpenProjectSettingsAsync(
                XamlRoot,
                _project.ProjectKey,
                _project.Label,
                _project.RootFolder,
                _store);
            Render();
        };
        menu.Items.Add(settingsItem);

        // Read when the menu opens; the toggle's click flips CodingProject relative to this
        // snapshot.
        var settings = _store.SettingsFor(_project.ProjectKey);
        var toggleCoding = new ToggleMenuFlyoutItem
        {
            Text = "Coding Project",
            IsChecked = settings.CodingProject,
        };
        toggleCoding.Click += (_, _) =>
        {
            // Saves the flipped flag without an explicit Render; turning the flag on also starts
            // an auto-link of the root folder without awaiting it.
            var nowOn = !settings.CodingProject;
            _store.SaveSettings(settings with { CodingProject = nowOn });
            if (nowOn)
                _ = _store.LinkOwnFolderIfUnlinkedAsync(_project.ProjectKey, _project.RootFolder);
        };
        menu.Items.Add(toggleCoding);
    }

    /// <summary>
    /// Maps the verdict tone to a color (Active is shown in blue) and uses grey for any other
    /// tone.
    /// </summary>
    internal static FrameworkElement VerdictPill(PRVerdict verdict)
    {
        Windows.UI.Color color = verdict.Tone switch
        {
            PRVerdictTone.Positive => PageKit.Green,
            PRVerdictTone.Critical => PageKit.Red,
            PRVerdictTone.Active => PageKit.Blue,
            _ => PageKit.Rgb(142, 142, 147),
        };
        return BadgePill(verdict.Words, color);
    }

    /// <summary>
    /// The background is the same color at alpha 28 of 255, a light tint behind the bold text drawn
    /// in the full color.
    /// </summary>
    internal static FrameworkElement BadgePill(string text, Windows.UI.Color color)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(28, color.R, color.G, color.B)),
            Child = PageKit.Text(text, 12, bold: true, color: PageKit.Solid(color)),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Only Ready and NeedsYou get a dot color; section headers use this method, and the
    /// pipeline bar applies the same mapping inline.
    /// </summary>
    internal static Windows.UI.Color? BucketDotColor(CodingPipelineBucket bucket) => bucket switch
    {
        CodingPipelineBucket.Ready => PageKit.Green,
        CodingPipelineBucket.NeedsYou => PageKit.Orange,
        _ => null,
    };

    /// <summary>
    /// Gives every bucket a color, used by row dots and generic status badges; unlisted buckets are
    /// grey.
    /// </summary>
    internal static Windows.UI.Color BucketColor(CodingPipelineBucket bucket) => bucket switch
    {
        CodingPipelineBucket.Ready => PageKit.Green,
        CodingPipelineBucket.NeedsYou => PageKit.Orange,
        CodingPipelineBucket.InFlight => PageKit.Blue,
        CodingPipelineBucket.Shipped => PageKit.Rgb(175, 82, 222),
        _ => PageKit.Rgb(142, 142, 147),
    };

    /// <summary>
    /// Maps pipeline stages to colors, with NeedsYou in red here rather than the orange the bucket
    /// colors use; unlisted stages get a darker grey.
    /// </summary>
    internal static Windows.UI.Color StageColor(CodingPipelineStage stage) => stage switch
    {
        CodingPipelineStage.NeedsAttention => PageKit.Red,
        CodingPipelineStage.ReadyToMerge => PageKit.Green,
        CodingPipelineStage.InReview => PageKit.Blue,
        CodingPipelineStage.ChecksRunning => PageKit.Orange,
        CodingPipelineStage.Drafting => PageKit.Rgb(142, 142, 147),
        CodingPipelineStage.Merged => PageKit.Rgb(175, 82, 222),
        _ => PageKit.Rgb(108, 108, 112),
    };
}
