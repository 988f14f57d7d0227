/*
 * Drives the master-detail sessions screen from the shared lists hub. Navigating to the page
 * subscribes to the hub's, ring and density change events, and navigating away unsubscribes from
 * them. Rebuild redraws everything from store state each time: the filter button, the strip, the
 * header variants, the page header and a fresh list of items. Each row is first a small record
 * (header, project, chat or "more") and then a ListViewItem tagged with that record, so click
 * handlers read the record back to decide what to change. Some handlers call Rebuild themselves;
 * others only change store state without calling it directly. Opening a chat navigates the
 * right-hand frame to ChatPage.
 */
using System.Runtime.InteropServices;
using Taltedex.Core.Bots;
using Taltedex.Core.Settings;
using Taltedex.Core.Sessions;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Coding;
using IxdaZo.Features.NewChat;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Sessions;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace IxdaZo.Pages;

/// <summary>The master-detail Sessions screen: a header filter strip, the chat
/// list, and the open chat's page in a frame on the right.</summary>
public sealed partial class SessionsPage : Page, IKeyRefreshing
{
        /// <summary>
        /// Set on each navigation to the page; while it is null every method returns early, so the
        /// page shows nothing but its constructor content.
        /// </summary>
        ListsHub? _hub;
        /// <summary>
        /// Built with a lambda for XamlRoot, so the root is read when an action runs rather than
        /// when the page is navigated to.
        /// </summary>
        SessionActions? _actions;
        /// <summary>
        /// Trimmed search text; any non-empty value switches Rebuild from grouped output to a
        /// single flat search group.
        /// </summary>
        string _query = "";
        /// <summary>
        /// "profile/id" key of the chat shown in the frame; Rebuild uses it to reselect that row
        /// and Open uses it to skip reopening the same chat.
        /// </summary>
        string? _openId;
        /// <summary>
        /// One prebuilt header per entry in SessionsHeaderRow.Variants, indexed the same way as
        /// _headerIdeals and HeaderVariant.
        /// </summary>
        IReadOnlyList<SessionsHeaderRowPanel> _headerRows = [];
        /// <summary>
        /// Measured widths of the header variants; null means the current set has not been measured
        /// yet.
        /// </summary>
        IReadOnlyList<double>? _headerIdeals;
        /// <summary>
        /// Index of the variant now in HeaderHost, or -1 before any variant has been shown.
        /// </summary>
        internal int HeaderVariant { get; private set; } = -1;
        /// <summary>
        /// Shared by item padding, the header margins and the working-ring wrap so that rows and
        /// header line up horizontally.
        /// </summary>
        const double RowInset = 6;

        /// <summary>
        /// Only fixed content is set here; hub, actions and subscriptions wait for OnNavigatedTo.
        /// </summary>
        public SessionsPage()
        {
                InitializeComponent();
                PageBar.Title(BarTitle, "sessions");
                ChatPlaceholder.Children.Add(IxdaZo.Controls.DetailPlaceholder.Make(
                        "No Chat Open", "Choose a chat from the list."));
        }

        SessionStore? Store => _hub?.Sessions;

        #region Lifecycle

        /// <summary>
        /// Subscriptions are made before the first Rebuild so that no change raised after the
        /// initial draw is missed.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
                _hub = ListsHub.Current;
                if (_hub == null)
                        return;
                _actions = new SessionActions(_hub, () => XamlRoot, PillHost);
                _hub.Changed += Rebuild;
                WorkingRing.Changed += OnWorkingRing;
                DensitySizes.Changed += OnDensity;
                // A string argument names a bot card: in Projects mode the grouping is first
                // switched to Time, then that bot becomes the bot filter.
                if (e.Parameter is PlaceArgs p && p.Argument is string botCard)
                {
                        if (_hub.Sessions.Prefs.Pills == SessionPills.Projects)
                                _hub.Sessions.ApplyFilter(
                                        new SessionFilterAction(SessionFilterActionKind.SetGroupBy,
                                                SessionGroupBy.Time), botCard);
                        _hub.Sessions.BotFilter = botCard;
                }
                // Archived chats are loaded only when they can be shown, that is when ShowArchived
                // is on or the Projects pills are active; the task is not awaited.
                if (_hub.Sessions.Prefs.ShowArchived ||
                    _hub.Sessions.Prefs.Pills == SessionPills.Projects)
                        _ = _hub.Sessions.LoadArchivedAsync();
                // Draws whatever the store already holds straight away, then starts a refresh only
                // if the store has not loaded yet.
                Rebuild();
                if (!_hub.Sessions.Loaded)
                        _ = _hub.Sessions.RefreshAsync();
        }

        /// <summary>
        /// Removes exactly the three handlers added in OnNavigatedTo; without this the page would
        /// keep rebuilding after it has left the screen.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
                if (_hub == null)
                        return;
                _hub.Changed -= Rebuild;
                WorkingRing.Changed -= OnWorkingRing;
                DensitySizes.Changed -= OnDensity;
                // KeepNew is filled by Open, so chats kept while this page was showing are
                // released when it is left.
                _hub.Sessions.KeepNew.Clear();
        }

        /// <summary>
        /// Fallback chain: the profile of the selected chat, then the first bot in the flat layout,
        /// then the literal "default".
        /// </summary>
        string HomeBot => Store?.Selected?.Item1 ?? _hub?.Bots.Layout.Flat.FirstOrDefault()?.Id ?? "default";

        void OnWorkingRing() => Rebuild();

        void OnDensity() => Rebuild();

        #endregion

        #region Build

        /// <summary>
        /// Recreates every list item on each call with no diffing, so the selection and visibility
        /// states are set again here each time.
        /// </summary>
        void Rebuild()
        {
                var store = Store;
                if (store == null || _hub == null)
                        return;
                var prefs = store.Prefs;
                var filter = store.FilterState();
                var input = store.Input(useNew: true);

                // The filter glyph takes the accent brush whenever at least one filter is counted,
                // and the normal text brush otherwise.
                FilterGlyph.Foreground = ThemeBrushes.Get(
                        SessionFilterWords.FilterCount(filter) > 0
                                ? "AccentTextFillColorPrimaryBrush"
                                : "TextFillColorPrimaryBrush");
                ToolTipService.SetToolTip(FilterButton, SessionFilterWords.ButtonLabel(filter));
                StripText.Text = SessionFilterWords.StripText(filter) ?? "";
                // A null strip text becomes "", so the strip is collapsed exactly when there are
                // no words to show.
                Strip.Visibility = StripText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

                // In search mode the single "all" group is dropped when Search finds nothing,
                // which leaves groups empty and leads to the "No Results" state.
                var groups = _query.Length > 0
                        ? new List<SessionGroup>
                        {
                                new() { Id = "all", Sessions = store.Search(_query) }
                        }.Where(g => g.Sessions.Count > 0).ToList()
                        : SessionListPipeline.Groups(input);

                // A group with id "page" is never a list row; it fills the page header above the
                // list and also tells DrawHeader that a page is open.
                var page = groups.FirstOrDefault(g => g.Id == "page");
                DrawHeader(store, input, onPage: page != null);
                PageHeader.Visibility = page != null ? Visibility.Visible : Visibility.Collapsed;
                if (page != null)
                {
                        PageTitle.Text = page.LatestTitle ?? "";
                        var summary = new List<string>();
                        // With Needs 1 this gives "1 needs you"; with Needs 2 it gives "2 need
                        // you".
                        if (page.Needs > 0) summary.Add($"{page.Needs} need{(page.Needs == 1 ? "s" : "")} you");
                        if (page.Ready > 0) summary.Add($"{page.Ready} new");
                        if (page.Busy > 0) summary.Add($"{page.Busy} working");
                        if (page.Branch != null) summary.Add(page.Branch);
                        // With no profiles the join yields "", which the filter on the next
                        // statement removes.
                        summary.Add(string.Join(", ", page.Profiles
                                .Select(p => SessionRules.OwnerName(p, store.BotNames))));
                        // Example: Needs 2, Ready 0, Busy 1, no branch and no profiles gives "2
                        // need you · 1 working".
                        PageLine.Text = string.Join(" · ", summary.Where(p => p.Length > 0));
                }

                var rows = new List<Row>();
                var recentRows = prefs.RecentRows;
                var searching = _query.Length > 0;
                // Each group becomes an optional title row (a project row for project groups, a
                // header row only when the title is non-empty), then its chats, then a "more" row
                // when chats are hidden or the group is already expanded.
                foreach (var g in groups.Where(g => g.Id != "page"))
                {
                        if (SessionListPipeline.IsProject(g.Id))
                                rows.Add(new ProjectRow(g));
                        else if (g.Title.Length > 0)
                                rows.Add(new HeaderRow(g));
                        // Chats in the "yesterday" group show a clock time instead of a relative
                        // time; search output never gets this.
                        var yesterday = !searching && g.Id == "yesterday";
                        rows.AddRange(g.Sessions.Select(
                                s => new ChatRow(s, recentRows, yesterday)));
                        if (g.More > 0 || g.Expanded)
                                rows.Add(new MoreRow(g));
                }
                var items = rows.Select(r => Make(r, store)).ToList();
                SessionList.ItemsSource = items;
                // Matches the row whose "profile/id" equals _openId, so the open chat stays
                // selected across rebuilds; with no match, selection is cleared.
                SessionList.SelectedItem = items.FirstOrDefault(i =>
                        i.Tag is ChatRow c && $"{c.Chat.Profile}/{c.Chat.Id}" == _openId);
                // The spinner runs until the store reports it has loaded.
                ListLoading.IsActive = !store.Loaded;
                Empty(store, filter, items.Count == 0);
        }

        /// <summary>
        /// Projects mode names a project only when exactly one picked key still exists among the
        /// project entries. Example: ProjectFilter {a, b} gives "All Projects", and {a, stale}
        /// gives a's label because Intersect drops the stale key.
        /// </summary>
        static string ScopeWords(SessionStore store)
        {
                if (store.Prefs.Pills == SessionPills.Projects)
                {
                        var picked = store.Prefs.ProjectFilter
                                .Intersect(store.ProjectEntries().Select(p => p.Key)).ToList();
                        return picked.Count == 1
                                ? store.ProjectEntries().FirstOrDefault(p => p.Key == picked[0])?.Label
                                  ?? "All Projects"
                                : "All Projects";
                }
                var bot = store.BotFilter;
                return bot == null ? "All Bots" : SessionRules.OwnerName(bot, store.BotNames);
        }

        /// <summary>
        /// Built anew each time the header asks for it, so the checked states reflect the store at
        /// the moment the menu opens.
        /// </summary>
        MenuFlyout ScopeMenu(SessionStore store)
        {
                var menu = new MenuFlyout();

                // Every item runs its pick action and then Rebuild, so each choice is redrawn even
                // when the store raises no event.
                void Add(string text, bool on, Action pick)
                {
                        var item = new ToggleMenuFlyoutItem { Text = text, IsChecked = on };
                        item.Click += (_, _) =>
                        {
                                pick();
                                Rebuild();
                        };
                        menu.Items.Add(item);
                }

                if (store.Prefs.Pills == SessionPills.Projects)
                {
                        // The "home" entry is left out of the choices.
                        var locations = store.ProjectEntries().Where(p => p.Key != "home").ToList();

                        // "All Projects" is checked only when no project is picked.
                        Add("All Projects", store.Prefs.ProjectFilter.Count == 0, () =>
                        {
                                store.Prefs.ProjectFilter.Clear();
                        });
                        if (locations.Count > 0)
                                menu.Items.Add(new MenuFlyoutSeparator());
                        // A project is checked only when the filter holds exactly that key;
                        // picking it goes through OpenProject, which also switches the grouping
                        // when needed.
                        foreach (var p in locations)
                                Add(p.Label, store.Prefs.ProjectFilter.SetEquals([p.Key]),
                                        () => OpenProject(p.Key));
                }
                else
                {
                        Add("All Bots", store.BotFilter == null, () => store.BotFilter = null);
                        menu.Items.Add(new MenuFlyoutSeparator());
                        // Hidden bots are skipped and the rest are ordered case-insensitively by
                        // current culture; picking a bot also starts a refresh, while "All Bots"
                        // does not.
                        foreach (var b in _hub!.Bots.Rows.Where(b => !b.Hidden)
                                         .OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
                                Add(b.Name, store.BotFilter == b.Id,
                                        () =>
                                        {
                                                store.BotFilter = b.Id;
                                                _ = store.RefreshAsync();
                                        });
                }
                return menu;
        }

        /// <summary>
        /// Rebuilds the whole set of header variants for the current state and then lets
        /// PlaceHeader choose one for the available width.
        /// </summary>
        void DrawHeader(SessionStore store, SessionListInput input, bool onPage)
        {
                var chips = new List<(SessionStatusChip Chip, int Count, bool On, Action Pick)>();
                if (SessionsHeaderRow.ShowsCounts(onPage))
                {
                        var counts = SessionListPipeline.ChipCounts(input);
                        foreach (var chip in Enum.GetValues<SessionStatusChip>())
                        {
                                var n = counts[chip];
                                // Chips with a zero count are skipped unless they are the active
                                // chip, so the active chip always stays visible and can be turned
                                // off.
                                if (n == 0 && store.StatusChip != chip)
                                        continue;
                                var c = chip;
                                chips.Add((c, n, store.StatusChip == c, () =>
                                {
                                        // Clicking the active chip clears it to null; clicking any
                                        // other chip makes that chip active.
                                        store.StatusChip = store.StatusChip == c ? null : c;
                                        Rebuild();
                                }));
                        }
                }
                var projects = store.Prefs.Pills == SessionPills.Projects;
                var header = new SessionsHeaderInput(
                        Counts: true,
                        Projects: projects,
                        OnSwitch: () =>
                        {
                                // The switch always moves to the other mode by calling the
                                // matching click handler directly.
                                if (projects) ChatsSwitch_Click(this, new RoutedEventArgs());
                                else ProjectsSwitch_Click(this, new RoutedEventArgs());
                        },
                        ScopeWords: ScopeWords(store),
                        ScopeMenu: () => ScopeMenu(store),
                        Chips: chips);
                // The right and left insets depend on whether the menu ends the row, which in turn
                // depends on the page state and the number of chips.
                var (insetLeft, insetRight) = SessionsHeaderRow.Insets(RowInset,
                        SessionsHeaderRow.MenuEndsRow(true, onPage, chips.Count));
                HeaderHost.Margin = new Thickness(insetLeft, 0, insetRight, 0);
                // Emptying the host lets PlaceHeader treat it as having no child, so before layout
                // it shows variant 0 of the new set rather than keeping a stale row.
                HeaderHost.Child = null;
                _headerRows = [.. SessionsHeaderRow.Variants
                        .Select(v => SessionsHeaderBar.Build(header, v))];
                // Forces the new variants to be measured before one is picked.
                _headerIdeals = null;
                PlaceHeader();
        }

        void HeaderHost_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceHeader();

        /// <summary>
        /// Runs after each DrawHeader and on every size change of the host.
        /// </summary>
        void PlaceHeader()
        {
                if (_headerRows.Count == 0)
                        return;
                var width = HeaderHost.ActualWidth;
                // Before layout the width is 0; variant 0 is shown as a placeholder, but only if
                // the host is empty, so an existing row is not swapped out.
                if (width <= 0 || !HeaderHost.IsLoaded)
                {
                        if (HeaderHost.Child == null)
                                Show(0);
                        return;
                }
                // Measures again when no ideals exist or when any ideal is non-positive, as it is
                // when measured before layout. The host is emptied first because a XAML element
                // can have only one parent, and the probe needs the rows.
                if (_headerIdeals == null || _headerIdeals.Any(w => w <= 0))
                {
                        HeaderHost.Child = null;
                        _headerIdeals = SessionsHeaderBar.Ideals(_headerRows, HeaderProbe);
                }
                // Returns early when the same row object is already shown; otherwise it detaches
                // the old child before attaching the new one, keeping each row under one parent.
                void Show(int index)
                {
                        if (HeaderVariant == index && HeaderHost.Child == _headerRows[index])
                                return;
                        HeaderHost.Child = null;
                        HeaderHost.Child = _headerRows[index];
                        HeaderVariant = index;
                }
                // SessionsHeaderRow.Pick decides the variant from the measured ideals and the
                // current width.
                Show(SessionsHeaderRow.Pick(_headerIdeals, width));
        }

        /// <summary>
        /// The chat placeholder shows only when the list has rows and no chat is open. The empty
        /// message shows only after loading. All three buttons are hidden first and then re-enabled
        /// by the single case that applies.
        /// </summary>
        void Empty(SessionStore store, SessionFilterState filter, bool empty)
        {
                ChatPlaceholder.Visibility = !empty && _openId == null
                        ? Visibility.Visible : Visibility.Collapsed;
                ListEmpty.Visibility = empty && store.Loaded ? Visibility.Visible : Visibility.Collapsed;
                EmptyCompose.Visibility = EmptyClear.Visibility = RetryButton.Visibility = Visibility.Collapsed;
                if (!empty)
                        return;
                // Cases are tried in order: load failure, then search, then bot with no chats,
                // then active filters, then the generic empty state; the first match wins.
                var failure = store.Failure;
                if (failure != null)
                {
                        ListEmptyTitle.Text = "Couldn’t Load Sessions";
                        ListEmptyText.Text = failure;
                        RetryButton.Visibility = Visibility.Visible;
                        return;
                }
                if (_query.Length > 0)
                {
                        ListEmptyTitle.Text = "No Results";
                        ListEmptyText.Text = "No chats match “" + _query + "”.";
                        return;
                }
                // The bot-specific message is used only when no status filter or chip could be the
                // cause of the empty list.
                if (store.BotFilter != null && filter.Prefs.StatusFilter.Count == 0 &&
                    store.StatusChip == null)
                {
                        var name = SessionRules.OwnerName(store.BotFilter, store.BotNames);
                        ListEmptyTitle.Text = name + " Has No Chats Yet";
                        ListEmptyText.Text = "New chats you start with " + name + " appear here.";
                        EmptyCompose.Visibility = EmptyClear.Visibility = Visibility.Visible;
                        return;
                }
                // This case offers only the clear button, since a new chat would not help when
                // filters hide existing ones.
                if (SessionFilterWords.FiltersActive(filter) || store.StatusChip != null)
                {
                        ListEmptyTitle.Text = "No Matching Chats";
                        ListEmptyText.Text = "No chats match these filters.";
                        EmptyClear.Visibility = Visibility.Visible;
                        return;
                }
                ListEmptyTitle.Text = "No Chats Yet";
                ListEmptyText.Text = "Chats you start with your bots appear here.";
                EmptyCompose.Visibility = Visibility.Visible;
        }

        static Brush Res(string key) => ThemeBrushes.Get(key);

        #endregion

        #region Rows

        /// <summary>
        /// The row record is stored in Tag so that SessionList_ItemClick can recover it. Chat rows
        /// take their minimum height from the density sizes, and every other row gets 26.
        /// </summary>
        ListViewItem Make(Row row, SessionStore store)
        {
                UIElement content = row switch
                {
                        HeaderRow h => HeaderView(h.Group),
                        ProjectRow p => ProjectView(p.Group, store),
                        MoreRow m => new TextBlock
                        {
                                Text = m.Group.Expanded
                                        ? "Show Less" : $"Show More ({m.Group.More})",
                                FontSize = 13,
                                Margin = new Thickness(30, 4, 0, 4),
                                Foreground = Res("AccentTextFillColorPrimaryBrush")
                        },
                        ChatRow c => ChatView(c, store),
                        _ => new Border()
                };
                var item = new ListViewItem
                {
                        Content = content,
                        Tag = row,
                        Padding = new Thickness(RowInset, 0, RowInset, 0),
                        MinHeight = row is ChatRow
                                ? DensitySizes.Sessions(ThemeService.State.Compact).Row
                                : 26,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                };
                if (row is MoreRow more)
                        AutomationProperties.SetName(item,
                                SessionRowWords.ShowMoreLabel(more.Group.Expanded ? 0 : more.Group.More));
                // Only project groups whose id yields a project key get the context menu.
                if (row is ProjectRow proj && SessionListPipeline.ProjectKey(proj.Group.Id) is { } projKey)
                {
                        var cm = new MenuFlyout();
                        // "home" and keys starting with "id:" carry no folder; any other key is
                        // passed on as the folder itself.
                        string? folder = projKey != "home" && !projKey.StartsWith("id:") ? projKey : null;
                        var pipe = new MenuFlyoutItem { Text = "Open Coding Pipeline", Icon = new FontIcon { Glyph = "\uE943" } };
                        // Each click builds its context from the group captured when this row was
                        // made, so it reflects that rebuild's sessions.
                        pipe.Click += (_, _) =>
                                CodingFeature.OpenProjectPipeline(
                                        new CodingProjectContext(projKey, proj.Group.Title, folder, proj.Group.Sessions));
                        var repo = new MenuFlyoutItem { Text = "Project Repository…", Icon = new FontIcon { Glyph = "\uE8B7" } };
                        repo.Click += (_, _) =>
                                CodingFeature.OpenProjectRepository(
                                        new CodingProjectContext(projKey, proj.Group.Title, folder, proj.Group.Sessions));
                        var settings = new MenuFlyoutItem { Text = "Project Settings…", Icon = new FontIcon { Glyph = "\uE713" } };
                        settings.Click += (_, _) =>
                                CodingFeature.OpenProjectSettingsAsync(XamlRoot, projKey, proj.Group.Title, folder);
                        cm.Items.Add(pipe);
                        cm.Items.Add(repo);
                        cm.Items.Add(settings);
                        item.ContextFlyout = cm;
                }
                if (row is ChatRow chat)
                {
                        var menu = new MenuFlyout();
                        // The menu is filled by the actions object each time it opens, so its
                        // items match the chat's state at that moment.
                        menu.Opening += (_, _) => _actions?.FillRowMenu(menu.Items, chat.Chat);
                        item.ContextFlyout = menu;
                        var detail = store.Prefs.ShownDetail;
                        // Uses the same clock-or-relative choice as ChatView, so the spoken label
                        // matches the visible time.
                        var trailing = chat.YesterdayGroup
                                ? ListTime.FormatClock(chat.Chat.LastActive)
                                : ListTime.Format(chat.Chat.LastActive);
                        AutomationProperties.SetName(item, SessionRowWords.AccessibilityLabel(
                                chat.Chat.Title, chat.Chat,
                                SessionRules.OwnerName(chat.Chat.Profile, store.BotNames),
                                detail, trailing, _hub?.Bots.MuteOf(chat.Chat.Profile) != null));
                }
                return item;
        }

        /// <summary>
        /// A chevron appears only for groups that fold; a collapsed group also shows its size.
        /// Example: Total 12 and Unread 3 gives "12 · 3 unread", and Unread 0 gives "12".
        /// </summary>
        static UIElement HeaderView(SessionGroup g)
        {
                var panel = new StackPanel
                {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Padding = new Thickness(0, DensitySizes.HeaderAbove(ThemeService.State.Compact), 0, 2)
                };
                panel.Children.Add(new TextBlock
                {
                        Text = g.Title,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Res("TextFillColorSecondaryBrush")
                });
                if (SessionListPipeline.Folds(g))
                        panel.Children.Add(new FontIcon
                        {
                                Glyph = g.Collapsed ? "\uE76C" : "\uE70D", FontSize = 9,
                                Foreground = Res("TextFillColorTertiaryBrush")
                        });
                if (g.Collapsed)
                        panel.Children.Add(new TextBlock
                        {
                                Text = g.Unread > 0 ? $"{g.Total} · {g.Unread} unread" : $"{g.Total}",
                                FontSize = 12,
                                Foreground = Res("TextFillColorTertiaryBrush")
                        });
                return panel;
        }

        /// <summary>
        /// Uses a three-column grid: an auto-sized icon, a star-sized name column and an auto-sized
        /// meta column, spaced and padded by the project density sizes.
        /// </summary>
        static UIElement ProjectView(SessionGroup g, SessionStore store)
        {
                var sz = DensitySizes.Project(ThemeService.State.Compact);
                var grid = new Grid { ColumnSpacing = sz.Gap, Padding = new Thickness(0, sz.Pad, 0, sz.Pad) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The home project gets its own icon; every other project shares one.
                var home = SessionListPipeline.ProjectKey(g.Id) == "home";
                grid.Children.Add(new FontIcon
                {
                        Glyph = home ? "\uE80F" : "\uE8B7", FontSize = sz.Folder,
                        VerticalAlignment = VerticalAlignment.Center
                });
                var name = new StackPanel
                {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center
                };
                name.Children.Add(new TextBlock
                {
                        Text = g.Title, FontSize = sz.Name, FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis
                });
                name.Children.Add(new TextBlock
                {
                        Text = $"{g.Total}", Foreground = Res("TextFillColorSecondaryBrush"),
                        VerticalAlignment = VerticalAlignment.Center
                });
                name.Children.Add(new FontIcon
                {
                        Glyph = "\uE76C", FontSize = 10,
                        Foreground = Res("TextFillColorTertiaryBrush")
                });
                Grid.SetColumn(name, 1);
                grid.Children.Add(name);
                var meta = new StackPanel
                {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center
                };
                // The unread badge appears only when there are unread chats, and then the time
                // also switches to the accent brush.
                if (g.Unread > 0)
                        meta.Children.Add(new Border
                        {
                                Background = Res("AccentFillColorDefaultBrush"),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(6, 0, 6, 0),
                                Child = new TextBlock
                                {
                                        Text = $"{g.Unread}", FontSize = 11,
                                        Foreground = Res("TextOnAccentFillColorPrimaryBrush")
                                }
                        });
                meta.Children.Add(new TextBlock
                {
                        Text = ListTime.Format(g.Newest), FontSize = 12,
                        Foreground = Res(g.Unread > 0
                                ? "AccentTextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush")
                });
                Grid.SetColumn(meta, 2);
                grid.Children.Add(meta);
                return grid;
        }

        /// <summary>
        /// Lays out a chat row as an optional bot face, a title and detail stack, and trailing meta
        /// icons, then wraps it in the working ring when the ring applies.
        /// </summary>
        static UIElement ChatView(ChatRow row, SessionStore store)
        {
                var s = row.Chat;
                var on = store.Prefs;
                var detail = on.ShownDetail;
                var owner = SessionRules.OwnerName(s.Profile, store.BotNames);
                var sz = DensitySizes.Sessions(ThemeService.State.Compact);
                var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, sz.Pad, 0, sz.Pad) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The face takes column 0 by default; when faces are off, that auto column stays
                // empty.
                if (on.BotFaces)
                        grid.Children.Add(new BotHead
                        {
                                DisplayName = owner, Width = sz.Face, Height = sz.Face,
                                VerticalAlignment = VerticalAlignment.Center
                        });
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // Unread chats get a bold title, and all other chats get semibold.
                text.Children.Add(new TextBlock
                {
                        Text = s.Title, TextTrimming = TextTrimming.CharacterEllipsis,
                        FontWeight = s.Unread ? FontWeights.Bold : FontWeights.SemiBold
                });
                var status = SessionRowWords.StatusWords(s.Status, s.Step);
                // Status words always win. Without status, a recent row shows no detail unless
                // Message is among the shown details. Example: Recent true, status null, detail
                // without Message gives null, so only the title shows.
                var detailText = status ?? (row.Recent && !detail.Contains(SessionRowDetail.Message)
                        ? null : SessionRowWords.DetailText(s, detail));
                // A pending message replaces the detail line, but only where a detail line would
                // have been shown; the detail text itself is then not used.
                if (status == null && s.Pending is { } pending && detailText != null)
                {
                        var line = new TextBlock
                        {
                                FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                                Foreground = Res("TextFillColorSecondaryBrush")
                        };
                        // Recent rows omit the owner prefix here, as they do on the plain detail
                        // line.
                        if (!row.Recent)
                                line.Inlines.Add(new Run { Text = owner + " · " });
                        line.Inlines.Add(new Run
                        {
                                Text = pending.Prefix, FontWeight = FontWeights.SemiBold,
                                Foreground = Res(pending.Failed ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush")
                        });
                        line.Inlines.Add(new Run { Text = " " + pending.Text });
                        text.Children.Add(line);
                }
                else if (detailText != null)
                        text.Children.Add(new TextBlock
                        {
                                Text = row.Recent ? detailText : owner + " · " + detailText,
                                FontSize = 12,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                Foreground = Res(s.Status == SessionStatus.Error
                                        ? "SystemFillColorCautionBrush"
                                        : s.Status == SessionStatus.Busy
                                                ? "AccentTextFillColorPrimaryBrush"
                                                : "TextFillColorSecondaryBrush")
                        });
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);
                var meta = new StackPanel
                {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center
                };
                // The pin icon is hidden in recent-rows mode even for pinned chats.
                if (s.Pinned && !on.RecentRows)
                        meta.Children.Add(new FontIcon
                        {
                                Glyph = "\uE718", FontSize = 10,
                                Foreground = Res("TextFillColorTertiaryBrush")
                        });
                if (s.Archived)
                        meta.Children.Add(new FontIcon
                        {
                                Glyph = "\uE7B8", FontSize = 10,
                                Foreground = Res("TextFillColorTertiaryBrush")
                        });
                var trailing = row.YesterdayGroup
                        ? ListTime.FormatClock(s.LastActive)
                        : ListTime.Format(s.LastActive);
                // Trailing may return null, in which case no time text is added.
                if (SessionRowWords.Trailing(s, detail, trailing) is { } meta2)
                        meta.Children.Add(new TextBlock
                        {
                                Text = meta2, FontSize = 12,
                                Foreground = Res("TextFillColorSecondaryBrush")
                        });
                if (s.Unread)
                        meta.Children.Add(new Ellipse
                        {
                                Width = 7, Height = 7, Fill = Res("AccentFillColorDefaultBrush")
                        });
                Grid.SetColumn(meta, 2);
                grid.Children.Add(meta);
                // The ring wrap uses RowInset margins so the ring lines up with the item padding.
                return WorkingRingView.Wrap(grid,
                        WorkingRing.ShowsChatRing(s, WorkingRing.IsOn),
                        new Thickness(RowInset, 1, RowInset, 1),
                        WorkingRing.RowCorner(ThemeService.State.DesktopLook));
        }

        #endregion

        #region Events

        /// <summary>
        /// ClickedItem may be the ListViewItem itself or its content, so the record is taken from
        /// the item's Tag or found by matching Content. A row that cannot be resolved, or a header
        /// that does not fold, does nothing.
        /// </summary>
        void SessionList_ItemClick(object sender, ItemClickEventArgs e)
        {
                var store = Store;
                if (store == null)
                        return;
                var item = e.ClickedItem as ListViewItem;
                var row = (item?.Tag as Row)
                        ?? (SessionList.Items.OfType<ListViewItem>().FirstOrDefault(i => i.Content == e.ClickedItem))?.Tag as Row;
                switch (row)
                {
                        case HeaderRow h when SessionListPipeline.Folds(h.Group):
                                // OpenGroups and the collapsed flag are changed together, so the
                                // two stay in agreement for this group.
                                if (h.Group.Collapsed)
                                {
                                        store.OpenGroups.Add(h.Group.Id);
                                        store.SetCollapsed(h.Group.Id, false);
                                }
                                else
                                {
                                        store.OpenGroups.Remove(h.Group.Id);
                                        store.SetCollapsed(h.Group.Id, true);
                                }
                                break;
                        case ProjectRow p when SessionListPipeline.ProjectKey(p.Group.Id) is { } key:
                                OpenProject(key);
                                break;
                        case MoreRow m:
                                // Adds the group to ExpandedGroups or removes it, flipping between
                                // "Show More" and "Show Less".
                                store.Toggle(store.ExpandedGroups, m.Group.Id);
                                break;
                        case ChatRow c:
                                Open(c.Chat);
                                break;
                }
        }

        /// <summary>
        /// Leaves the page unchanged if no hub is set; otherwise it switches to Agent grouping when
        /// not in Projects mode, then narrows the project filter to exactly this key.
        /// </summary>
        void OpenProject(string key)
        {
                var store = Store;
                if (store == null)
                        return;
                if (store.Prefs.Pills != SessionPills.Projects)
                        store.ApplyFilter(new SessionFilterAction(
                                SessionFilterActionKind.SetGroupBy, SessionGroupBy.Agent), HomeBot);
                store.Prefs.ProjectFilter.Clear();
                store.Prefs.ProjectFilter.Add(key);
                // Archived chats are loaded because the project view can include them; Changed_
                // then signals the changed filter.
                _ = store.LoadArchivedAsync();
                store.Changed_();
        }

        /// <summary>
        /// Both calls are null-conditional, so a click before the hub is set does nothing.
        /// </summary>
        void PageBack_Click(object sender, RoutedEventArgs e)
        {
                Store?.Prefs.ProjectFilter.Clear();
                Store?.Changed_();
        }

        /// <summary>
        /// Uses the first picked project, if any, and the bot filter or else HomeBot, and derives
        /// the folder by the same rule as the project context menu.
        /// </summary>
        void PageCompose_Click(object sender, RoutedEventArgs e)
        {
                var store = Store;
                if (store == null || _actions == null)
                        return;
                var project = store.Prefs.ProjectFilter.FirstOrDefault();
                var bot = store.BotFilter ?? HomeBot;
                string? folder = project != null && project != "home" && !project.StartsWith("id:") ? project : null;
                _ = _actions.NewChatAsync(bot, folder);
        }

        /// <summary>
        /// Skips everything when the chat is already open, so clicking the selected row again does
        /// not reload the frame.
        /// </summary>
        void Open(SessionSummary s)
        {
                var store = Store;
                if (store == null)
                        return;
                var id = $"{s.Profile}/{s.Id}";
                if (id == _openId)
                        return;
                _openId = id;
                store.Selected = (s.Profile, s.Id);
                // Adds the chat to KeepNew, which OnNavigatedFrom clears.
                store.KeepNew.Add(SessionListPipeline.Key(s));
                _ = store.OpenedAsync(s.Profile, s.Id);
                ChatPlaceholder.Visibility = Visibility.Collapsed;
                ChatFrame.Navigate(typeof(ChatPage),
                        new ChatPage.Args(s.Profile, s.Id, s.Title, ""),
                        new SuppressNavigationTransitionInfo());
                // The frame is navigated without a transition and its back stack is cleared
                // afterwards, so it only ever holds the current chat.
                ChatFrame.BackStack.Clear();
        }

        /// <summary>
        /// The filter menu is built on each click for the current HomeBot.
        /// </summary>
        void Filter_Click(object sender, RoutedEventArgs e) =>
                _actions?.FilterMenu(HomeBot).ShowAt(FilterButton);

        /// <summary>
        /// Hiding the search clears both the box and _query and redraws, returning the list to
        /// grouped mode.
        /// </summary>
        void SearchToggle_Click(object sender, RoutedEventArgs e)
        {
                var show = SearchBox.Visibility != Visibility.Visible;
                SearchBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show)
                        SearchBox.Focus(FocusState.Programmatic);
                else
                {
                        SearchBox.Text = "";
                        _query = "";
                        Rebuild();
                }
        }

        void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
                // Trimming means a whitespace-only entry keeps the list in grouped mode.
                _query = SearchBox.Text.Trim();
                Rebuild();
        }

        /// <summary>
        /// Switches to Time grouping only when not already in Chats mode; otherwise it just
        /// redraws, and with no store that redraw returns at once.
        /// </summary>
        void ChatsSwitch_Click(object sender, RoutedEventArgs e)
        {
                var store = Store;
                if (store != null && store.Prefs.Pills != SessionPills.Chats)
                        store.ApplyFilter(new SessionFilterAction(
                                SessionFilterActionKind.SetGroupBy, SessionGroupBy.Time), HomeBot);
                else
                        Rebuild();
        }

        /// <summary>
        /// Entering Projects mode also starts the project and archived loads without awaiting them;
        /// already being in Projects mode only redraws.
        /// </summary>
        void ProjectsSwitch_Click(object sender, RoutedEventArgs e)
        {
                var store = Store;
                if (store == null)
                        return;
                if (store.Prefs.Pills != SessionPills.Projects)
                {
                        store.ApplyFilter(new SessionFilterAction(
                                SessionFilterActionKind.SetGroupBy, SessionGroupBy.Agent), HomeBot);
                        _ = store.LoadProjectsAsync(force: false);
                        _ = store.LoadArchivedAsync();
                }
                else
                        Rebuild();
        }

        /// <summary>
        /// Shared by the strip's clear and the empty-state clear button. The project filter
        /// survives in Projects mode, and the bot filter is cleared only when the click comes from
        /// EmptyClear.
        /// </summary>
        void StripClear_Click(object sender, RoutedEventArgs e)
        {
                var store = Store;
                if (store == null)
                        return;
                store.Prefs.StatusFilter.Clear();
                if (store.Prefs.Pills != SessionPills.Projects)
                        store.Prefs.ProjectFilter.Clear();
                store.StatusChip = null;
                if (sender == EmptyClear)
                        store.BotFilter = null;
                // Passes the sort already in Prefs, so the call applies the cleared state without
                // choosing a different sort.
                store.ApplyFilter(new SessionFilterAction(
                        SessionFilterActionKind.SetSort, store.Prefs.SortBy), HomeBot);
        }

        /// <summary>
        /// The new-chat sheet opens with the current bot filter as its starting choice.
        /// </summary>
        void Compose_Click(object sender, RoutedEventArgs e)
        {
                var store = Store;
                if (store != null)
                        NewChatSheet.Show(XamlRoot, store.BotFilter, groupByBot: true);
        }

        void Refresh_Click(object sender, RoutedEventArgs e) => _ = Store?.RefreshAsync();

        /// <summary>
        /// Keyboard refresh does the same thing as the refresh button.
        /// </summary>
        public void KeyRefresh() => _ = Store?.RefreshAsync();

        #endregion

        #region Rows' own data

        /// <summary>
        /// Per-row data kept in each ListViewItem's Tag; the concrete type decides both the view
        /// Make builds and the action a click takes.
        /// </summary>
        abstract record Row;

        sealed record HeaderRow(SessionGroup Group) : Row;

        /// <summary>
        /// Recent comes from the RecentRows preference, and YesterdayGroup switches the time to
        /// clock form.
        /// </summary>
        sealed record ChatRow(SessionSummary Chat, bool Recent, bool YesterdayGroup = false) : Row;

        sealed record MoreRow(SessionGroup Group) : Row;

        sealed record ProjectRow(SessionGroup Group) : Row;

        #endregion
}
