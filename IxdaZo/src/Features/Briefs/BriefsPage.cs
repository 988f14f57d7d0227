// HQ/Briefs — read-only store page. It holds no client of its own; it only
// shows the store the hub has routed. A group is one job; a digest row is a
// run of entries collapsed into one expandable summary row.
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Briefs;
using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace IxdaZo.Features.Briefs;

/// <summary>
/// Shows the briefs store that BriefsHub currently holds as one card per job group, with digest
/// rows that expand in place. Navigating to the page attaches to the hub's store and subscribes to
/// store changes and client changes. Each change is queued onto the UI dispatcher, and Render then
/// clears and rebuilds every card from the store's groups. Which groups are collapsed and which
/// digests are expanded lives in two sets on the page, keyed by job name and digest key, so the
/// rebuild reads them back. Leaving the page detaches the store and marks it all read, and theme or
/// backdrop changes repaint and re-render.
/// </summary>
public sealed class BriefsPage : Page
{
    // Collapse state is per-group and per-digest. Expanded digests live here
    // (not on the rebuildable rows) so a re-render, which rebuilds the rows
    // wholesale, cannot collapse what the user opened.
    private readonly HashSet<string> _collapsedJobs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Job names compare case-insensitively, so "Nightly" and "nightly" share one collapse state,
    /// while digest keys must match exactly.
    /// </summary>
    private readonly HashSet<string> _expandedDigests = new(StringComparer.Ordinal);

    private readonly Grid _header;
    private readonly Button _markAllButton;
    private readonly ScrollViewer _scroller;
    private readonly StackPanel _groupsPanel;
    private readonly StackPanel _emptyState;

    /// <summary>
    /// This is the store whose Changed event is subscribed. It is null while the page is not
    /// navigated to or the hub has none. Only AttachStore assigns it, which keeps the subscription
    /// paired with the field.
    /// </summary>
    private BriefsStore? _store;
    /// <summary>
    /// The veil handle is kept so Unloaded can dispose it, and the ??= on Loaded keeps a repeated
    /// Loaded from attaching a second one.
    /// </summary>
    private IDisposable? _veil;

    public BriefsPage()
    {
        // With caching disabled, each navigation builds a new page instance, so both state sets
        // start empty on every visit.
        NavigationCacheMode = NavigationCacheMode.Disabled;
        // This initial brush is replaced by ApplyBackdrop once the page loads.
        Background = ThemeBrushes.Get("HQPageBrush");

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        _header = new Grid { Padding = Shell.PageBar.Padding(14, 10) };
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = "Briefs",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Shell.PageBar.Title(title, "briefs");
        _header.Children.Add(title);

        // The button starts hidden, and Render shows it only while the store reports at least one
        // unread entry.
        _markAllButton = new Button
        {
            Style = Application.Current.Resources["QuietButtonStyle"] as Style,
            Content = new TextBlock { Text = "Mark all read", FontSize = 12.5 },
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_markAllButton, "briefs.mark-all-read");
        // With no store attached the click does nothing; the visible state changes only on the
        // next Render, which re-reads the unread count.
        _markAllButton.Click += (_, _) => _store?.MarkAllRead();
        Grid.SetColumn(_markAllButton, 1);
        _header.Children.Add(_markAllButton);

        root.Children.Add(_header);

        _groupsPanel = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(20, 8, 20, 28),
        };

        _emptyState = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(32, 80, 32, 32),
            Visibility = Visibility.Collapsed,
        };
        _emptyState.Children.Add(new FontIcon
        {
            Glyph = "\uE8A1",
            FontSize = 32,
            Foreground = ThemeBrushes.Get("HQLabel3Brush"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        _emptyState.Children.Add(new TextBlock
        {
            Text = "No briefs yet",
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        _emptyState.Children.Add(new TextBlock
        {
            Text = "Scheduled cron job deliveries routed out of Bot Chat will appear here, grouped by job.",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 380,
            Foreground = ThemeBrushes.Get("HQLabel2Brush"),
        });

        // Groups and empty state overlay in one pane, so the scroller stays
        // the single source of the header veil.
        var content = new Grid();
        content.Children.Add(_groupsPanel);
        // Both panels share the grid's single cell. When Render shows the empty state it has
        // already cleared _groupsPanel, so the two never show content at the same time.
        content.Children.Add(_emptyState);

        _scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content,
        };
        Grid.SetRow(_scroller, 1);
        root.Children.Add(_scroller);

        Content = root;

        Loaded += (_, _) =>
        {
            // Each Changed handler is removed before it is added because Loaded can fire again on
            // the same instance; this keeps exactly one handler, so a single change never renders
            // twice.
            _veil ??= Shell.PageBar.AttachScrollVeil(_header, _scroller);
            ApplyBackdrop();
            ThemeService.Changed -= OnLookChanged;
            ThemeService.Changed += OnLookChanged;
            BackdropPrefs.Changed -= OnLookChanged;
            BackdropPrefs.Changed += OnLookChanged;
        };
        // Unhooking these static events stops theme and backdrop changes from reaching the page
        // and rendering it while it is off screen.
        Unloaded += (_, _) =>
        {
            ThemeService.Changed -= OnLookChanged;
            BackdropPrefs.Changed -= OnLookChanged;
            _veil?.Dispose();
            _veil = null;
        };
    }

    private void ApplyBackdrop()
    {
        // When the painter returns no brush for the app backdrop, the plain theme page brush is
        // used instead.
        Background = BackdropPainter.CreateBrush(BackdropPlace.App) ?? ThemeBrushes.Get("HQPageBrush");
    }

    private void OnLookChanged()
    {
        ApplyBackdrop();
        // Every element reads its brushes from ThemeBrushes at build time, so a full rebuild is
        // how the rows pick up new theme colours.
        Render();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // This uses the same remove-then-add guard as Loaded, so repeated navigation to this
        // instance keeps one ClientChanged handler.
        AppState.ClientChanged -= OnClientChanged;
        AppState.ClientChanged += OnClientChanged;
        // The page follows whatever store the hub holds now; if it is the same store, AttachStore
        // does nothing.
        AttachStore(BriefsHub.Current);
        Render();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        AppState.ClientChanged -= OnClientChanged;
        // Leaving the page marks everything read.
        var store = _store;
        // The store is detached before it is marked read, so any Changed event raised by
        // MarkAllRead no longer reaches this page and triggers a render as it leaves.
        AttachStore(null);
        store?.MarkAllRead();
    }

    private void OnClientChanged(TaltedexClient? _)
    {
        // Shutdown is checked before queuing and again inside the queued callback, because
        // shutdown can begin between the enqueue and the run.
        if (AppShutdown.Stopping)
        {
            return;
        }
        // The handler may be raised off the UI thread, so reattaching and rendering are queued
        // onto the page's dispatcher.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (AppShutdown.Stopping)
            {
                return;
            }
            AttachStore(BriefsHub.Current);
            Render();
        });
    }

    /// <summary>
    /// Swaps the store subscription. Reattaching the same store does nothing, which prevents a
    /// double Changed subscription. The old store is unsubscribed before the swap, so a replaced
    /// store no longer drives renders. Passing null simply detaches.
    /// </summary>
    private void AttachStore(BriefsStore? store)
    {
        if (ReferenceEquals(_store, store))
        {
            return;
        }
        if (_store is not null)
        {
            _store.Changed -= OnStoreChanged;
        }
        _store = store;
        if (_store is not null)
        {
            _store.Changed += OnStoreChanged;
        }
    }

    private void OnStoreChanged()
    {
        if (AppShutdown.Stopping)
        {
            return;
        }
        // Store changes are queued onto the dispatcher the same way as client changes, because
        // Render touches UI elements.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!AppShutdown.Stopping)
            {
                Render();
            }
        });
    }

    private void Render()
    {
        // Render rebuilds everything from scratch, which is why all collapse and expand state
        // lives in the page's sets rather than on the rows.
        _groupsPanel.Children.Clear();
        // With no store attached this falls back to an empty array, which leads to the empty
        // state.
        var groups = _store?.Groups() ?? Array.Empty<BriefJobGroup>();
        var unread = _store?.TotalUnreadCount ?? 0;
        // Button visibility is set before the early return so it is updated on both paths.
        _markAllButton.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (groups.Count == 0)
        {
            _emptyState.Visibility = Visibility.Visible;
            return;
        }

        _emptyState.Visibility = Visibility.Collapsed;
        foreach (var group in groups)
        {
            _groupsPanel.Children.Add(BuildJobGroupCard(group));
        }
    }

    private Border BuildJobGroupCard(BriefJobGroup group)
    {
        // The collapsed state is looked up by job name, ignoring case.
        var collapsed = _collapsedJobs.Contains(group.JobName);

        var stack = new StackPanel();
        stack.Children.Add(BuildGroupHeader(group, collapsed));

        if (!collapsed)
        {
            var rows = new StackPanel();
            // A divider comes before every row, including the first, which separates that row from
            // the header. For example, three rows produce six children.
            for (var i = 0; i < group.Rows.Count; i++)
            {
                rows.Children.Add(new Border { Height = 1, Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush") });
                // Row types other than digest and single render as an empty Grid, so only their
                // divider shows.
                rows.Children.Add(group.Rows[i] switch
                {
                    BriefDigestRow digest => BuildDigestRow(digest),
                    BriefSingleRow single => BuildEntryRow(single.Entry, indented: false),
                    _ => new Grid(),
                });
            }
            stack.Children.Add(rows);
        }

        return new Border
        {
            Background = ThemeBrushes.Get("HQSoftCardBrush"),
            BorderBrush = ThemeBrushes.Get("HQSoftCardStrokeBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = stack,
        };
    }

    // Header button toggles the group and marks it read. The count badge shows
    // the group's unread entries.
    private Button BuildGroupHeader(BriefJobGroup group, bool collapsed)
    {
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(14, 10, 14, 10),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The three columns are the chevron, the name with its badge filling the remaining space,
        // and the count with the time at its natural width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chevron = new FontIcon
        {
            Glyph = collapsed ? "\uE76C" : "\uE70D",
            FontSize = 10,
            Foreground = ThemeBrushes.Get("HQLabel2Brush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(chevron);

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        nameRow.Children.Add(new TextBlock
        {
            Text = group.JobName,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The badge is added only when the group has unread entries, for example "3 new".
        if (group.UnreadCount > 0)
        {
            nameRow.Children.Add(new Border
            {
                Background = ThemeBrushes.Get("AccentFillColorDefaultBrush"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = $"{group.UnreadCount} new",
                    FontSize = 11,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush"),
                },
            });
        }
        Grid.SetColumn(nameRow, 1);
        grid.Children.Add(nameRow);

        // The count is the group's total entries, not its rows, so a digest holding five entries
        // adds five.
        var meta = new TextBlock
        {
            Text = $"{group.Entries.Count} · {ListTime.Format(group.LatestTimestamp)}",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrushes.Get("HQLabel2Brush"),
        };
        Grid.SetColumn(meta, 2);
        grid.Children.Add(meta);

        var button = new Button
        {
            Style = Application.Current.Resources["QuietButtonStyle"] as Style,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(10, 10, collapsed ? 10 : 0, collapsed ? 10 : 0),
            Content = grid,
        };
        // The accessible name carries the unread count, for example "Backup, 3 new", and is just
        // the job name when nothing is unread.
        AutomationProperties.SetName(button, group.UnreadCount > 0 ? $"{group.JobName}, {group.UnreadCount} new" : group.JobName);
        button.Click += (_, _) =>
        {
            // HashSet.Add returns false if the name is already present, so a single call toggles
            // the state: a successful add collapses the group, and a failed add falls through to
            // Remove, which expands it.
            if (!_collapsedJobs.Add(group.JobName))
            {
                _collapsedJobs.Remove(group.JobName);
            }
            // The group is marked read on both collapse and expand. Render is then called
            // directly, so the chevron flips even if the store raises no Changed event.
            _store?.MarkJobRead(group.JobName);
            Render();
        };
        return button;
    }

    // Collapsed digest header is the rollup summary; expanding shows the
    // run's rows indented inside the same card.
    private UIElement BuildDigestRow(BriefDigestRow digest)
    {
        // Expansion is looked up by the digest's CollapseKey, which must match exactly.
        var expanded = _expandedDigests.Contains(digest.CollapseKey);

        var stack = new StackPanel();

        var grid = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(14, 9, 14, 9),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new FontIcon
        {
            Glyph = expanded ? "\uE70D" : "\uE76C",
            FontSize = 9,
            Foreground = ThemeBrushes.Get("HQLabel3Brush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var summary = new TextBlock
        {
            Text = digest.Summary,
            FontSize = 13,
            Foreground = ThemeBrushes.Get("HQLabel2Brush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(summary, 1);
        grid.Children.Add(summary);

        var time = new TextBlock
        {
            Text = ListTime.Format(digest.LatestTimestamp),
            FontSize = 11.5,
            Foreground = ThemeBrushes.Get("HQLabel3Brush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(time, 2);
        grid.Children.Add(time);

        var button = new Button
        {
            Style = Application.Current.Resources["QuietButtonStyle"] as Style,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Content = grid,
        };
        AutomationProperties.SetName(button, digest.Summary);
        // The toggle works like the group header's, but it does not mark anything read.
        button.Click += (_, _) =>
        {
            if (!_expandedDigests.Add(digest.CollapseKey))
            {
                _expandedDigests.Remove(digest.CollapseKey);
            }
            Render();
        };
        stack.Children.Add(button);

        if (expanded)
        {
            foreach (var entry in digest.Entries)
            {
                // Faded dividers start 28 in from the left, lining up with the left padding of the
                // indented entry rows.
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(28, 0, 0, 0),
                    Background = ThemeBrushes.Get("DividerStrokeColorDefaultBrush"),
                    Opacity = 0.5,
                });
                stack.Children.Add(BuildEntryRow(entry, indented: true));
            }
        }

        return stack;
    }

    /// <summary>
    /// Depends only on the entry, so it is static. An indented entry is padded 28 on the left
    /// instead of 14 to sit under its digest.
    /// </summary>
    private static Grid BuildEntryRow(BriefEntry entry, bool indented)
    {
        var grid = new Grid
        {
            Padding = new Thickness(indented ? 28 : 14, 10, 14, 10),
            RowSpacing = 4,
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var timestamp = new TextBlock
        {
            Text = ListTime.Format(entry.Timestamp),
            FontSize = 11.5,
            Foreground = ThemeBrushes.Get("HQLabel3Brush"),
        };
        grid.Children.Add(timestamp);

        // A blank or whitespace-only body shows a placeholder and switches to the dimmer label
        // brush.
        var body = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(entry.Body) ? "(no output)" : entry.Body,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = ThemeBrushes.Get(string.IsNullOrWhiteSpace(entry.Body) ? "HQLabel3Brush" : "HQLabelBrush"),
        };
        Grid.SetRow(body, 1);
        grid.Children.Add(body);

        return grid;
    }
}
