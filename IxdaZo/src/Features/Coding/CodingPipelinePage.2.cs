/*
 * Builds a WinUI page that lists a project's coding sessions grouped into pipeline stages. It has
 * a pinned header of counts, sort and bot pickers and filter chips, and a side pane for the
 * selected session's pull request. Most interactions replace one of a few fields (_filter, _sort,
 * _selectedSessionKey, the expanded-section set) and then call Render, which rebuilds the title,
 * header, list and pane from _sessions and the shared CodingStore. Navigation seeds the project
 * and sessions, subscribes to the store's Changed event and starts RefreshAsync, which reloads
 * repositories, fills _sessions from the client's session sidebar when empty and requests PR
 * statuses.
 */
using Taltedex.Core.Coding;
using Taltedex.Core.Sessions;
using IxdaZo.Features.Kanban;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace IxdaZo.Features.Coding;

/// <summary>
/// The project coding pipeline — an agent on a git branch, tracked through the whole long road
/// to a PR: branches, commits, checks, review, address, review again, ready to merge.
///
/// Sessions are grouped into stage sections; sections that are collapsed by default are tucked
/// behind a Show/Hide row. Clicking a row opens the PR inspector in the side pane; the Chat
/// button opens the session's chat.
/// </summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class CodingPipelinePage : Page, IKeyRefreshing
{
    /// <summary>
    /// Shared store supplying settings, repositories, PR statuses and the Changed event; Render
    /// reads from it each time instead of this page caching that data.
    /// </summary>
    private readonly CodingStore _store;
    /// <summary>
    /// Dispatcher of the thread that constructs the page; OnStoreChanged queues Render onto it so
    /// store notifications rebuild controls on that thread.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// Placeholder context until navigation supplies one; its key "default" makes MatchesProject
    /// accept every session.
    /// </summary>
    private CodingProjectContext _project = new("default", "Coding Pipeline", null, null);
    /// <summary>
    /// Sessions shown on the page, copied from the navigation context or, when that leaves the list
    /// empty, loaded by RefreshAsync.
    /// </summary>
    private List<SessionSummary> _sessions = new();
    private ProjectPageSort _sort = ProjectPageSort.FilesNewest;
    private CodingPipelineFilter _filter = new();
    /// <summary>
    /// Key of the session whose PR card is open in the side pane; null hides the pane.
    /// </summary>
    private string? _selectedSessionKey;
    /// <summary>
    /// Ids of collapsed-by-default sections the user has expanded; it lives as long as the page
    /// instance, so the choice survives every Render.
    /// </summary>
    private readonly HashSet<string> _expandedCollapsedSections = new();
    private readonly Border _pane;
    private readonly TextBlock _pageTitle = new() { Text = "Coding Pipeline", VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _searchBox = new() { PlaceholderText = "Filter branches, PRs, titles", Width = 220, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _headerArea = new() { Spacing = 8, Padding = new Thickness(16, 4, 16, 8) };
    private readonly StackPanel _list = new() { Spacing = 4, Padding = new Thickness(16, 4, 16, 24) };
    private readonly ContentControl _paneHost = new()
    {
        IsTabStop = false,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch
    };
    private readonly NoticeLine _notice = new();
    /// <summary>
    /// True while RefreshAsync runs; RenderHeader adds a progress ring while it is set.
    /// </summary>
    private bool _loading;

    public CodingPipelinePage()
    {
        // The store comes from the feature rather than being created here, so the page reads the
        // same instance the rest of the feature uses.
        _store = CodingFeature.GetStore();
        AutomationProperties.SetName(this, "Coding Pipeline");
        AutomationProperties.SetAutomationId(this, "coding.pipeline");
        PageBar.Title(_pageTitle, "coding-pipeline");
        // Each keystroke replaces the immutable filter record with a copy carrying the new query
        // and rebuilds the whole page.
        _searchBox.TextChanged += (_, _) => { _filter = _filter with { SearchQuery = _searchBox.Text }; Render(); };
        AutomationProperties.SetAutomationId(_searchBox, "coding.pipeline.search");
        var status = new Button
        {
            Content = new FontIcon { Glyph = "\uE72C", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle")
        };
        ToolTipService.SetToolTip(status, "Refresh PR Status");
        AutomationProperties.SetName(status, "Refresh PR Status");
        // Manual refresh forces a PR status reload; the returned task is not awaited, so the click
        // handler returns at once.
        status.Click += (_, _) => RefreshAsync(fresh: true);
        var moreBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Style = PageKit.Style("QuietButtonStyle")
        };
        AutomationProperties.SetName(moreBtn, "Project Actions");
        var moreMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The menu is refilled every time it opens, so the Coding Project toggle shows the
        // settings as they are at that moment.
        moreMenu.Opening += (_, _) => FillMoreMenu(moreMenu);
        moreBtn.Flyout = moreMenu;

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbar.Children.Add(_searchBox);
        toolbar.Children.Add(status);
        toolbar.Children.Add(moreBtn);

        // Title row: the title takes the star column and the toolbar sizes to its content on the
        // right.
        var doc = new Grid { Padding = PageBar.Padding(12, 4), ColumnSpacing = 10 };
        doc.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        doc.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        doc.Children.Add(_pageTitle);
        Grid.SetColumn(toolbar, 1); doc.Children.Add(toolbar);

        // Sticky header (toolbar + project stats + sort/bot + filter chips) stays above the scroll so
        // the controls don't jump when the list grows.
        var headerGrid = new Grid();
        headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        headerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        headerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        headerGrid.Children.Add(doc);
        Grid.SetRow(_headerArea, 1); headerGrid.Children.Add(_headerArea);
        // Only the (possibly long) session list scrolls; the header stays pinned.
        var scroll = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled };
        Grid.SetRow(scroll, 2); headerGrid.Children.Add(scroll);
        // The notice bar shares row 2 with the scrolling list; because it is added later it is
        // drawn over the list rather than pushing it down.
        Grid.SetRow(_notice.Bar, 2); headerGrid.Children.Add(_notice.Bar);

        // The inspector pane sits in the second column beside the list.
		_pane = new Border
		{
			Width = 460,
			Visibility = Visibility.Collapsed,
			Child = _paneHost,
			BorderThickness = new Thickness(1, 0, 0, 0),
			BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
			Background = PageKit.Brush("LayerFillColorDefaultBrush")
		};
        // Outer layout: the list column stretches and the pane column is Auto, so while the
        // 460-wide pane is collapsed the list gets the full width.
        var host = new Grid();
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        host.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        host.Children.Add(headerGrid);
        Grid.SetColumn(_pane, 1); host.Children.Add(_pane);
        Content = host;
    }

    // "Refresh" from the app menu.
    public void KeyRefresh() => RefreshAsync(true);

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The parameter may arrive wrapped in PlaceArgs or as the context itself. Both paths copy
        // the context's session list, and a null list leaves _sessions unchanged so RefreshAsync
        // can fill it.
        if (e.Parameter is PlaceArgs pa && pa.Argument is CodingProjectContext ctx)
        {
            _project = ctx;
            if (ctx.Sessions is not null) _sessions = ctx.Sessions.ToList();
        }
        else if (e.Parameter is CodingProjectContext direct)
        {
            _project = direct;
            if (direct.Sessions is not null) _sessions = direct.Sessions.ToList();
        }
        // Paired with the unsubscribe in OnNavigatedFrom, so a page that has been navigated away
        // from stops rebuilding on store changes.
        _store.Changed += OnStoreChanged;
        // Render once with whatever is cached, then start a non-forced refresh that renders again
        // when it finishes.
        Render();
        RefreshAsync(false);
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _store.Changed -= OnStoreChanged;
    }

    /// <summary>
    /// Render is queued on the page's dispatcher instead of running inline, so it executes on the
    /// UI thread whichever thread raises Changed.
    /// </summary>
    private void OnStoreChanged() => _ui.TryEnqueue(Render);

    private async Task RefreshAsync(bool fresh)
    {
        // Rendering with _loading set shows the spinner before any awaited work begins.
        _loading = true;
        Render();
        try
        {
            await _store.RefreshReposAsync();
            // Sessions are fetched from the client only when the list is empty; once it has
            // entries, later refreshes reuse it.
            if (_sessions.Count == 0)
            {
                var client = Services.AppState.Client;
                if (client is not null)
                {
                    try
                    {
                        // A failure reading the sidebar is logged by exception type only and
                        // leaves _sessions empty; an exception from RefreshReposAsync is not
                        // caught here and propagates after the finally block.
                        var sidebar = await client.SessionsAsync();
                        // The root is normalized once so MatchesProject can compare it with each
                        // normalized session cwd.
                        var projectRoot = RepoPathHelpers.NormalizeFolderPath(_project.RootFolder);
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
                            })
                            .Where(s => MatchesProject(s, projectRoot))
                            .ToList();
                    }
                    catch (Exception x)
                    {
                        Services.AppLog.Note("coding", $"sidebar read skipped: {x.GetType().Name}");
                    }
                }
            }

            if (_sessions.Count > 0)
            {
                // At most the first 50 sessions are sent. The third argument is true only for
                // small batches: 3 sessions give ids.Count 3 and true, while 10 give false.
                var ids = _sessions.Select(s => (s.Profile, s.Id)).Take(50).ToList();
                await _store.RefreshPRStatusAsync(ids, fresh, ids.Count <= 4);
            }
        }
        finally
        {
            // The finally block clears the spinner and re-renders even when an await above throws.
            _loading = false;
            Render();
        }
    }

    private bool MatchesProject(SessionSummary session, string normalizedRoot)
    {
        // An empty root or the placeholder "default" project matches every session.
        if (string.IsNullOrEmpty(normalizedRoot) || _project.ProjectKey == "default") return true;
        var cwd = RepoPathHelpers.NormalizeFolderPath(session.Cwd);
        // A session belongs when its cwd equals the root or lies beneath it, ignoring case. With
        // root C:/src/app, both C:/src/app and C:/src/app/lib match, but C:/src/apple does not,
        // because the appended separator prevents a bare prefix match.
        return cwd.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || cwd.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase)
            || cwd.StartsWith(normalizedRoot + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private void Render()
    {
        // Settings and repo are read from the store on every render rather than held in fields.
        var settings = _store.SettingsFor(_project.ProjectKey);
        var repo = _store.RepoFor(_project.ProjectKey);
        // The emoji and a trailing space are prefixed only when an emoji is set; blank or
        // whitespace yields just the label.
        var emoji = !string.IsNullOrWhiteSpace(settings.Look.Emoji) ? settings.Look.Emoji + " " : "";
        _pageTitle.Text = emoji + _project.Label;
        // Each step clears and rebuilds its own region, so nothing from the previous render is
        // kept.
        RenderHeader(settings, repo);
        RenderList(settings);
        RenderSelectedPane();
    }

    // MARK: Header — personality strip, ready count, repo line, sort, bot filter, filter chips.

    private void RenderHeader(ProjectSettings settings, SessionPRRepo? repo)
    {
        _headerArea.Children.Clear();
        // Counts cover all sessions narrowed only by the bot filter, not by search or chips, so
        // chip numbers do not depend on which chip is active.
        var counts = CodingPipelineEngine.ComputeCounts(_sessions, _store.Statuses, _filter.FilterByBot);

        var statsCard = new StackPanel { Spacing = 8 };
        var top = new Grid { ColumnSpacing = 12 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Left stack (repo · stats).
        var repoBits = new List<string>();
        // The repo line joins whichever of public repo name, path and base branch are present,
        // e.g. "org/app · C:/src/app · base main"; with none it shows a placeholder sentence.
        var repoName = repo?.PublicRepo;
        if (repoName is { Length: > 0 }) repoBits.Add(repoName);
        // Without a linked repo, the project's root folder is used as the path.
        var path = repo?.Path ?? _project.RootFolder;
        if (!string.IsNullOrWhiteSpace(path)) repoBits.Add(path);
        if (!string.IsNullOrWhiteSpace(repo?.Main)) repoBits.Add("base " + repo!.Main);
        var repoLine = repoBits.Count > 0
            ? string.Join(" · ", repoBits)
            : "No linked repository yet";
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(PageKit.Text(repoLine, 12, false, PageKit.Secondary));
        left.Children.Add(PageKit.Text(
            $"{counts.ReadyToMerge} ready to merge · {counts.NeedsAttention} needs attention · {counts.InReview} in review · {counts.ChecksRunning} checks running",
            13, false, PageKit.Secondary, true));
        top.Children.Add(left);

        // Right stack (spinner · sort · bot).
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (_loading) right.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        right.Children.Add(BuildSortPicker());
        right.Children.Add(BuildBotPicker());
        Grid.SetColumn(right, 1);
        top.Children.Add(right);
        statsCard.Children.Add(top);

        // Filter chips.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // All Active is lit only when neither a PR state nor a status chip is selected; clicking
        // it clears both but leaves the Drafts, Merged and Closed switches as they are.
        chips.Children.Add(FilterChip($"All Active", _filter.SelectedPRState is null && _filter.StatusChip is null,
            () => { _filter = _filter with { SelectedPRState = null, StatusChip = null }; Render(); }));
        // Open toggles: clicking it while Open is selected sets the PR state back to null.
        chips.Children.Add(FilterChip($"Open ({counts.OpenPRs})", _filter.SelectedPRState == SessionPRState.Open,
            () => { _filter = _filter with { SelectedPRState = _filter.SelectedPRState == SessionPRState.Open ? null : SessionPRState.Open }; Render(); }));
        // Drafts, Merged and Closed each flip their own boolean and also clear any selected PR
        // state.
        chips.Children.Add(FilterChip($"Drafts ({counts.Draft})", _filter.ShowDrafts,
            () => { _filter = _filter with { ShowDrafts = !_filter.ShowDrafts, SelectedPRState = null }; Render(); }));
        chips.Children.Add(FilterChip($"Merged ({counts.Merged})", _filter.ShowMerged,
            () => { _filter = _filter with { ShowMerged = !_filter.ShowMerged, SelectedPRState = null }; Render(); }));
        chips.Children.Add(FilterChip($"Closed ({counts.Closed})", _filter.ShowClosed,
            () => { _filter = _filter with { ShowClosed = !_filter.ShowClosed, SelectedPRState = null }; Render(); }));
        // Needs You appears only when at least one session counts toward it, and toggles the
        // Blocked status chip on and off.
        if (counts.NeedsYou > 0)
        {
            chips.Children.Add(FilterChip($"Needs You ({counts.NeedsYou})", _filter.StatusChip == SessionStatusChip.Blocked,
                () => { _filter = _filter with { StatusChip = _filter.StatusChip == SessionStatusChip.Blocked ? null : SessionStatusChip.Blocked }; Render(); }));
        }
        // Chips sit in a horizontal-only ScrollViewer with a hidden scrollbar, so a long row pans
        // instead of wrapping.
        statsCard.Children.Add(new ScrollViewer { Content = chips, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled });

        _headerArea.Children.Add(PageKit.Card(statsCard, 12));

        // Repo health banner when relevant.
        var health = CodingPipelineEngine.Health(settings.CodingProject || repo is not null, repo, _store.ReposState);
        if (health is not null)
        {
            var healthRow = new Grid { ColumnSpacing = 12 };
            healthRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            healthRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var copy = new StackPanel { Spacing = 2 };
            copy.Children.Add(PageKit.Text(health.Title, 13, bold: true, wraps: true));
            copy.Children.Add(PageKit.Text(health.Detail, 12, false, PageKit.Secondary, true));
            healthRow.Children.Add(copy);
            // Only banners with an action label get a button, which calls OpenProjectRepository
            // for this project.
            if (health.ActionLabel is not null)
            {
                var actionBtn = PageKit.Push(health.ActionLabel, () => CodingFeature.OpenProjectRepository(_project));
                actionBtn.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(actionBtn, 1);
                healthRow.Children.Add(actionBtn);
            }
            _headerArea.Children.Add(PageKit.Card(healthRow, 10));
        }
    }

    private DropDownButton BuildSortPicker()
    {
        var menu = new MenuFlyout();
        // Three fixed sort options; the checked one matches the current _sort, and picking one
        // stores it and re-renders.
        foreach (var option in new[] { ProjectPageSort.FilesNewest, ProjectPageSort.ActivityNewest, ProjectPageSort.SessionOrder })
        {
            var picked = option;
            var item = new RadioMenuFlyoutItem { Text = CodingPipelineEngine.SortLabel(picked), GroupName = "coding-sort", IsChecked = _sort == picked };
            item.Click += (_, _) => { _sort = picked; Render(); };
            menu.Items.Add(item);
        }
        // The button's label is the label of the current sort.
        var button = new DropDownButton { Content = CodingPipelineEngine.SortLabel(_sort), Flyout = menu };
        AutomationProperties.SetAutomationId(button, "coding.pipeline.sort");
        return button;
    }

    private DropDownButton BuildBotPicker()
    {
        // Bot choices are the distinct session profiles in ordinal order, rebuilt from the current
        // sessions on each render.
        var profiles = _sessions.Select(s => s.Profile).Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList();
        var menu = new MenuFlyout();
        var all = new RadioMenuFlyoutItem { Text = "All Bots", GroupName = "coding-bot", IsChecked = _filter.FilterByBot is null };
        all.Click += (_, _) => { _filter = _filter with { FilterByBot = null }; Render(); };
        menu.Items.Add(all);
        foreach (var profile in profiles)
        {
            var copy = profile;
            // Checked when the filter names this profile, compared ignoring case.
            var item = new RadioMenuFlyoutItem
            {
                Text = PageKit.BotName(copy),
                GroupName = "coding-bot",
                IsChecked = string.Equals(_filter.FilterByBot, copy, StringComparison.OrdinalIgnoreCase)
            };
            item.Click += (_, _) => { _filter = _filter with { FilterByBot = copy }; Render(); };
            menu.Items.Add(item);
        }
        // The button shows the chosen bot's display name, or All Bots when no bot filter is set.
        var label = _filter.FilterByBot is null ? "All Bots" : PageKit.BotName(_filter.FilterByBot);
        var button = new DropDownButton { Content = label, Flyout = menu };
        AutomationProperties.SetAutomationId(button, "coding.pipeline.bot-filter");
        return button;
    }

    /// <summary>A filter chip — a compact, rounded ToggleButton.</summary>
    private static ToggleButton FilterChip(string text, bool active, Action onClick)
    {
        // Active chips get bold text as well as the checked state. The toggle flips itself on
        // click, but the Render in onClick replaces it with a chip built from the new filter.
        var button = new ToggleButton
        {
            Content = PageKit.Text(text, 12, active),
            IsChecked = active,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 4, 10, 4)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    // MARK: List

    private void RenderList(ProjectSettings settings)
    {
        _list.Children.Clear();
        // The engine groups, sorts and filters; an empty result shows the empty state instead of
        // any section.
        var sections = CodingPipelineEngine.BuildSections(_sessions, _store.Statuses, _sort, _filter);
        if (sections.Count == 0)
        {
            // Empty state: centered icon, title and detail, capped width.
            var empty = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 48, 24, 24),
                MaxWidth = 420,
            };
            empty.Children.Add(new FontIcon { Glyph = "\uE943", FontSize = 32, Foreground = PageKit.Tertiary });
            // Title and hint distinguish having no sessions at all from having sessions that the
            // filters hide.
            var title = PageKit.Text(_sessions.Count == 0 ? "No Coding Sessions Yet" : "No Matching Pull Requests", 16, bold: true, wraps: true);
            title.TextAlignment = TextAlignment.Center;
            empty.Children.Add(title);
            var hint = PageKit.Text(_sessions.Count == 0
                ? "Start a coding chat in this project or link its Git repository to track branches, CI checks, and reviews."
                : "Adjust your Merged, Drafts, or Bot filters above to see more sessions.", 13, false, PageKit.Secondary, true);
            hint.TextAlignment = TextAlignment.Center;
            empty.Children.Add(hint);
            _list.Children.Add(empty);
            // Returning here leaves the list holding only the empty state.
            return;
        }

        foreach (var section in sections)
        {
            // A collapsed-by-default section stays collapsed unless its id is in the expanded set;
            // its header still renders with the count, and only its rows are skipped.
            var collapsed = section.CollapsedByDefault && !_expandedCollapsedSections.Contains(section.Id);
            _list.Children.Add(SectionHeader(section, collapsed));
            if (collapsed) continue;
            foreach (var row in section.Rows)
                _list.Children.Add(SessionPipelineRow(row, settings));
        }
    }

    /// <summary>Section header — a stage dot + the title + a count, with a Show/Hide toggle for collapsible sections.</summary>
    private FrameworkElement SectionHeader(CodingPipelineSection section, bool collapsed)
    {
        var headerGrid = new Grid
        {
            Margin = new Thickness(4, 12, 4, 4)
        };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Sections without a stage get no dot.
        if (section.Stage is { } stage) row.Children.Add(PageKit.Dot(StageColor(stage), 8));
        row.Children.Add(PageKit.Text(section.Title, 14, bold: true, wraps: true));
        // The count covers all rows in the section and is shown even while the section is
        // collapsed.
        row.Children.Add(PageKit.Text(section.Rows.Count.ToString(), 13, false, PageKit.Secondary, true));
        headerGrid.Children.Add(row);
        if (section.CollapsedByDefault)
        {
            var toggle = new HyperlinkButton { Content = collapsed ? "Show" : "Hide", Padding = new Thickness(8, 0, 0, 0) };
            toggle.Click += (_, _) =>
            {
                // HashSet.Add returns false when the id is already present, so one click adds it
                // (expand) and the next removes it (collapse).
                if (!_expandedCollapsedSections.Add(section.Id)) _expandedCollapsedSections.Remove(section.Id);
                Render();
            };
            Grid.SetColumn(toggle, 1);
            headerGrid.Children.Add(toggle);
        }
        return headerGrid;
    }

    /// <summary>A row — the PR-first design: branch and PR state dominate, verdict and Chat on the right.</summary>
    private FrameworkElement SessionPipelineRow(CodingSessionRow row, ProjectSettings settings)
    {
        var rowGrid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(10, 8, 10, 8)
        };
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Stage dot in the first Auto column, text stack in the star column, actions in the last
        // Auto column.
        var dot = PageKit.Dot(StageColor(row.Stage), 10);
        rowGrid.Children.Add(dot);

        var left = new StackPanel { Spacing = 2 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The PR title is shown in place of the session title when a status with a title is known.
        titleRow.Children.Add(PageKit.Text(row.PrStatus?.Title ?? row.Session.Title, 14, bold: true));
        if (row.PrStatus?.Number is { } number) titleRow.Children.Add(PageKit.Text($"#{number}", 12, false, PageKit.Secondary));
        left.Children.Add(titleRow);

        var details = new List<string>();
        // Details are joined with dots, e.g. branch · bot · verdict word · "3 comments". The
        // branch appears only when the project's look enables it, the verdict only when it is not
        // None, and comments only above zero.
        if (settings.Look.ShowBranchOnRows && !string.IsNullOrWhiteSpace(row.Branch)) details.Add(row.Branch);
        details.Add(PageKit.BotName(row.Session.Profile));
        if (row.PrStatus?.ReviewVerdict is { } reviewVerdict && reviewVerdict != PRReviewVerdict.None)
            details.Add(reviewVerdict.LabelWord());
        if ((row.PrStatus?.CommentsCount ?? 0) > 0) details.Add($"{row.PrStatus!.CommentsCount} comments");
        left.Children.Add(PageKit.Text(string.Join(" · ", details), 12, false, PageKit.Secondary));
        Grid.SetColumn(left, 1);
        rowGrid.Children.Add(left);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A review verdict pill takes priority; otherwise a state badge in the stage color appears
        // only when the PR status sets DrawsMark.
        if (row.Verdict is { } verdict) actions.Children.Add(VerdictPill(verdict));
        else if (row.PrStatus?.DrawsMark == true) actions.Children.Add(BadgePill(row.PrStatus.State.LabelWord(), StageColor(row.Stage)));
        // Chat navigates to the session's chat destination and does not change the selection.
        var openBtn = PageKit.Quiet("Chat", () => Navigator.Go(new ChatDestination(row.Session.Profile, row.Session.Id, row.Session.Title, "")));
        actions.Children.Add(openBtn);
        Grid.SetColumn(actions, 2);
        rowGrid.Children.Add(actions);

        // Selection is matched by session key; the selected row gets an accent border and a light
        // accent wash.
        var selected = _selectedSessionKey == row.Session.Key;
        var border = new Border
        {
            Child = rowGrid,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = selected ? PageKit.Accent : PageKit.Brush("CardStrokeColorDefaultBrush"),
            Background = selected ? PageKit.AccentWash(0.10) : PageKit.Brush("CardBackgroundFillColorDefaultBrush"),
            Margin = new Thickness(0, 2, 0, 2)
        };
        AutomationProperties.SetAutomationId(border, "coding.row." + row.Session.Id);
        // Tapping selects the row and starts a non-forced status refresh for this session alone
        // without awaiting it. It then renders at once, so the pane opens with whatever status is
        // cached; any Changed the store raises re-renders through OnStoreChanged.
        border.Tapped += (_, _) =>
        {
            _selectedSessionKey = row.Session.Key;
            _store.RefreshPRStatusAsync(new[] { (row.Session.Profile, row.Session.Id) }, force: false, freshList: true);
            Render();
        };
        return border;
    }

    // MARK: Detail pane

    private void RenderSelectedPane()
    {
        // The selected key is looked up in the current sessions; if that session is no longer
        // present, the pane collapses and its content is dropped.
        var session = _selectedSessionKey is not null
            ? _sessions.FirstOrDefault(s => s.Key == _selectedSessionKey)
            : null;
        if (session is null)
        {
            _pane.Visibility = Visibility.Collapsed;
            _paneHost.Content = null;
            return;
        }

        // Without a stored status, the card gets a fallback marked Unknown with reason NoBranch,
        // carrying the session's branch, a None verdict and zero comments.
        var status = _store.StatusFor(session.Key) ?? new SessionPRStatus(
            SessionPRState.Unknown, SessionPRUnknownReason.NoBranch, null, session.Branch, null, null, false,
            null, null, null, PRReviewVerdict.None, 0, null, null, null);
        // The comment store is looked up by session key and handed both to the card and to action
        // handling.
        var comments = CodingFeature.GetCommentStore(session.Key);

        // The card is rebuilt on each render. Its action callback discards the task from
        // HandleActionAsync, and its close callback clears the selection and re-renders, which
        // hides the pane.
        _paneHost.Content = new PullRequestCardView(
            session,
            status,
            _store,
            comments,
            action => _ = HandleActionAsync(session, status, action, comments),
            () => { _selectedSessionKey = null; Render(); });
        _pane.Visibility = Visibility.Visible;
    }

    private async Task HandleActionAsync(SessionSummary session, SessionPRStatus status, PullRequestActionItem action, DiffCommentStore comments)
    {
        // Actions with a confirmation title ask first and reuse the action label as the confirm
        // button; cancelling returns before anything runs.
        if (action.ConfirmationTitle is not null)
        {
            var ok = await PageKit.ConfirmAsync(XamlRoot, action.ConfirmationTitle, action.ConfirmationMessage ?? "", action.Label, "Cancel");
            if (!ok) return;
        }
        // The action runs through the feature's default handler, then a notice reports that it was
        // triggered, passing 3 to Show.
        CodingFeature.ExecuteDefaultAction(session, status, action, _store, comments);
        _notice.Show($"{action.Label} triggered.", 3);
    }

    private void FillMoreMenu(MenuFlyout menu)
    {
        // Items are cleared first because this runs on every opening of the same flyout.
        menu.Items.Clear();

        var repoItem = new MenuFlyoutItem
        {
            Text = "Repository…",
            Icon = new FontIcon { Glyph = "\uE8B7" }
        };
        repoItem.Click += (_, _) => CodingFeature.OpenProjectRepository(_project);
        menu.Items.Add(repoItem);

        var settingsItem = new MenuFlyoutItem
        {
            Text = "Project Settings…",
            Icon = new FontIcon { Glyph = "\uE713" }
        };
        // Re-renders after the awaited settings call returns, so changed look or repo settings
        // appear on the page.
        settingsItem.Click += async (_, _) =>
        {
            await CodingFeature.OpenProjectSettingsAsync(XamlRoot, _project.ProjectKey, _project.Label, _project.RootFolder, _store);
            Render();
        };
        menu.Items.Add(settingsItem);

        var settings = _store.SettingsFor(_project.ProjectKey);
        var codingToggle = new ToggleMenuFlyoutItem { Text = "Coding Project", IsChecked = settings.CodingProject };
        // The handler captures the settings read when the menu opened and saves a copy with the
        // flag flipped; the health banner reads that flag on the next Render.
        codingToggle.Click += (_, _) => _store.SaveSettings(settings with { CodingProject = !settings.CodingProject });
        menu.Items.Add(codingToggle);
    }

    // MARK: Palette — the verdict/stage colors.

    /// <summary>A status pill labelled with <paramref name="verdict"/>.Words and tinted with its color.</summary>
    internal static FrameworkElement VerdictPill(PRVerdict verdict)
    {
        // Tone maps to green, red or blue; any other tone falls back to a neutral gray.
        var color = verdict.Tone switch
        {
            PRVerdictTone.Success => PageKit.Green,
            PRVerdictTone.Error => PageKit.Red,
            PRVerdictTone.Info => PageKit.Blue,
            _ => PageKit.Rgb(142, 142, 147)
        };
        // The pill text is the verdict's words, drawn in the tone color over a faint tint of it.
        return BadgePill(verdict.Words, color);
    }

    /// <summary>A plain colored pill.</summary>
    internal static FrameworkElement BadgePill(string text, Color color) => new Border
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 2),
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B)),
        Child = PageKit.Text(text, 12, bold: true, color: PageKit.Solid(color)),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>The stage → color mapping the row dot uses.</summary>
    internal static Color StageColor(CodingPipelineStage stage) => stage switch
    {
        CodingPipelineStage.NeedsAttention => PageKit.Red,
        CodingPipelineStage.ReadyToMerge => PageKit.Green,
        CodingPipelineStage.InReview => PageKit.Blue,
        CodingPipelineStage.Working => PageKit.Orange,
        CodingPipelineStage.Closed => PageKit.Rgb(142, 142, 147), // systemGray
        CodingPipelineStage.Merged => PageKit.Rgb(175, 82, 222),
        _ => PageKit.Rgb(108, 108, 112)
    };
}
