/*
 * Builds the visual cells of the Quick Actions grid: an empty-state panel when nothing is shown,
 * and one element per tile, picked by the tile's kind and size. BuildCell sends section headers,
 * dashboard tiles, live cards and mini faces to the FavoriteTiles and FavoriteLiveCards builders,
 * and everything else to Tile, which lays a mark, a caption and a status overlay on a card button.
 * Every cell except a section header goes through WrapEditChrome, which in edit mode adds a remove
 * badge and, unless the plan is stacked, a resize handle that WireResizeHandle wires up. Cells
 * read _editing, _live and _list when they are built, so a change to those shows only after the
 * cells are rebuilt. Presses follow one rule throughout: in edit mode they open setup, and
 * otherwise they run the tile through RunLoggedAsync.
 */
using System;
using Taltedex.Core.QuickActions;
using Windows.Foundation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using KanbanPageKit = IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.QuickActions;

/// <summary>
/// The Quick Actions launcher grid.
/// </summary>
public sealed partial class QuickActionsPage : Page, IxdaZo.Shell.IKeyRefreshing
{
    /// <summary>
    /// Returns the placeholder shown when the current page has no tiles to show, whether because it
    /// is empty or because the search filters everything out.
    /// </summary>
    private FrameworkElement Empty()
    {
        // The empty state derives the SAME outer inset as the grid: one width formula, one inset.
        var gutter = QuickTileLayout.Key(_scroll.ActualWidth, TextScale()).Side;
        var panel = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(gutter, 72, gutter, 0),
        };
        // At accessibility scale the icon drops away - the action and the reason it is here are the
        // content, not the decoration.
        if (!QuickTileLayout.StackedAt(TextScale()))
        {
            panel.Children.Add(new FontIcon
            {
                Glyph = "\uE734", FontSize = 40,
                Foreground = KanbanPageKit.Secondary,
            });
        }
        // Any non-empty search text counts as a filtered view, and that decides both the copy and
        // whether presets are offered.
        var filtered = _searchQuery.Length > 0;
        // The heading checks conditions in order: a search wins, then a page other than "main",
        // then the plain empty case; for example, a search on a non-main page reads "No Matching
        // Favorites".
        panel.Children.Add(new TextBlock
        {
            Text = filtered ? "No Matching Favorites"
                : _currentPage != "main" ? "This Page Is Empty" : "No Favorites",
            FontSize = 20, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.WrapWholeWords,
        });
        // In the filtered case the query is echoed back inside quotes so the user can see which
        // text matched nothing.
        panel.Children.Add(new TextBlock
        {
            Text = filtered ? $"Nothing on this page matches “{_searchQuery}”."
                : "Add actions, live cards, Dashboard tiles, or pick a starter preset.",
            Foreground = KanbanPageKit.Secondary, HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.WrapWholeWords,
        });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0),
        };
        var add = new Button { Content = "Add Action", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        AutomationProperties.SetAutomationId(add, "quick-actions.empty.add");
        // The task from ShowAddAsync is discarded, so the click returns at once and the dialog
        // runs on its own.
        add.Click += (_, _) => ShowAddAsync();
        actions.Children.Add(add);
        // Presets only make sense with the search clear; on a filtered result the add verb is the
        // whole recovery story.
        if (!filtered)
        {
            var presets = new Button { Content = "Starter Presets…" };
            AutomationProperties.SetAutomationId(presets, "quick-actions.empty.presets");
            presets.Click += (_, _) => ShowPresetsAsync();
            actions.Children.Add(presets);
        }
        panel.Children.Add(actions);
        AutomationProperties.SetAutomationId(panel, "quick-actions.empty");
        return panel;
    }

    /// <summary>
    /// Picks the builder for one tile, and the order of the checks decides which one wins: section,
    /// dashboard tile, live-card kind, unstacked mini, then the generic Tile.
    /// </summary>
    private FrameworkElement BuildCell(QuickTile tile, QuickTileWorld world, QuickTileLayoutPlan plan)
    {
        // Section header: a grid-spanning label row in situ.
        if (tile.Known == QuickTileKind.Section)
        {
            // The header shows how many items the section holds on the current page, so the count
            // is per page and not across the whole list.
            var count = _list.SectionItemCount(tile.Id, _currentPage);
            // Section headers get their toggle, setup and remove callbacks straight from here and
            // skip WrapEditChrome, so they never receive the corner badge or the resize handle.
            var header = FavoriteLiveCards.BuildSectionHeader(tile, count, _editing,
                () => Change(l => l.ToggleSection(tile.Id)),
                () => ShowSetupAsync(tile, false),
                () => Remove(tile.Id));
            header.ContextFlyout = Menu(tile);
            return header;
        }

        // A non-null result marks the tile as unavailable in this world, and each builder receives
        // it so it can dim the tile and flag it.
        var missing = QuickTileRules.Missing(tile, world, QuickTileRules.Windows);
        if (tile.Known == QuickTileKind.DashboardTile)
        {
            // The second callback refreshes the tile: it looks up the tile's pin and forces a
            // fresh read, and does nothing when the pin cannot be found.
            var button = FavoriteTiles.BuildDashboardTile(tile, _dashboardTiles, _editing, missing,
                () =>
                {
                    if (_editing) ShowSetupAsync(tile, false); else _ = RunLoggedAsync(tile);
                },
                () => { var pin = _dashboardTiles.Pin(tile.Pin); if (pin is not null) _ = _dashboardTiles.ReadAsync(pin, fresh: true); });
            button.ContextFlyout = Menu(tile);
            return WrapEditChrome(button, tile, plan);
        }
        if (tile.Known is { } kind && kind.IsLiveCard())
        {
            var card = FavoriteLiveCards.BuildLiveCard(tile, _live, BuildLiveCardActions(),
                _editing, tile.EffectiveSize, plan.Stacked, missing);
            card.ContextFlyout = Menu(tile);
            return WrapEditChrome(card, tile, plan);
        }
        // A mini tile gets the compact face only when the layout is not stacked; a stacked mini
        // falls through to Tile, which hides both caption lines and leaves just the mark.
        if (tile.EffectiveSize == QuickTileSize.Mini && !plan.Stacked)
        {
            var mini = FavoriteLiveCards.BuildMiniFace(tile, _live, _editing, missing,
                () => { if (_editing) ShowSetupAsync(tile, false); else _ = RunLoggedAsync(tile); });
            mini.ContextFlyout = Menu(tile);
            return WrapEditChrome(mini, tile, plan);
        }
        return Tile(tile, world, plan);
    }

    /// <summary>Handlers the auto-refreshing live cards press (moved out for legibility).</summary>
    private FavoriteLiveCards.LiveCardActions BuildLiveCardActions() => new(
        OpenTile: t => { if (_editing) ShowSetupAsync(t, false); else _ = RunLoggedAsync(t); },
        ToggleTaskDone: id => _ = _live.ToggleTaskDoneAsync(id),
        QuickAddTask: profile => _ = RunLoggedAsync(QuickTile.Create(QuickTileKind.AddTask) with { Bot = profile }),
        OpenBotMemo: profile => _ = RunLoggedAsync(QuickTile.Create(QuickTileKind.Memo) with { Bot = profile }),
        OpenBotTalk: profile => _ = RunLoggedAsync(QuickTile.Create(QuickTileKind.Talk) with { Bot = profile }),
        OpenBotNewChat: profile => _ = RunLoggedAsync(QuickTile.Create(QuickTileKind.NewChat) with { Bot = profile }),
        RunJobNow: (tile, job) => _ = RunJobCardNowAsync(tile, job),
        OpenAttention: OpenAttentionTarget,
        ToggleSection: id => Change(l => l.ToggleSection(id)));

    /// <summary>
    /// Builds the generic tile: a mark (the bot's face or a tinted glyph), a caption, and at most
    /// one status overlay, all on a card-style button.
    /// </summary>
    private FrameworkElement Tile(QuickTile tile, QuickTileWorld world, QuickTileLayoutPlan plan)
    {
        var missing = QuickTileRules.Missing(tile, world, QuickTileRules.Windows);
        // The subtitle is built with the bot's display name, and it is reused in the automation
        // name below.
        var subtitle = tile.Subtitle(BotName(tile.Bot));
        // Stacked layouts and short tiles put the mark beside the label instead of above it.
        var isShort = tile.Short && !plan.Stacked;
        // Horizontal means the mark sits in an Auto column with the caption in a star column
        // beside it; otherwise they are stacked in two Auto rows.
        var horizontal = plan.Stacked || isShort;
        var mark = isShort ? 30 : 36;
        // Profile tiles show the bot's real face; a glyph mark only stands in when the tile opts out
        // (locked decision 5: avatar toggle off -> glyph mark).
        FrameworkElement avatar;
        // ShowAvatar is compared with true, so both null and false fall back to the glyph mark,
        // and so does a missing bot even when the avatar is switched on.
        if (tile.ShowAvatar == true && !string.IsNullOrEmpty(tile.Bot))
        {
            avatar = KanbanPageKit.Face(tile.Bot!, mark);
            avatar.HorizontalAlignment = HorizontalAlignment.Left;
            avatar.VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Top;
        }
        else
        {
            avatar = new Border
            {
                Width = mark, Height = mark,
                // 8 for regular tiles, 7 for the 30px short mark, keeping the same corner ratio.
                CornerRadius = new CornerRadius(isShort ? 7 : 8),
                Background = TileBrush(tile.Tint),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Top,
                Child = new FontIcon
                {
                    Glyph = Glyph(tile.Symbol), FontSize = isShort ? 15 : 18,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                },
            };
        }

        // The tile's caption: its name over its subtitle.
        StackPanel Caption(string name, string line2) => new()
        {
            Spacing = 2, VerticalAlignment = plan.Stacked || isShort ? VerticalAlignment.Center : VerticalAlignment.Top,
            Children =
            {
                new TextBlock
                {
                    // Both caption lines collapse for mini tiles, which leaves only the mark.
                    Text = name, TextAlignment = TextAlignment.Start, TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeights.SemiBold,
                    Visibility = tile.EffectiveSize == QuickTileSize.Mini ? Visibility.Collapsed : Visibility.Visible,
                },
                // At accessibility scale the subtitle drops first (decision 9).
                new TextBlock
                {
                    Text = line2,
                    Foreground = KanbanPageKit.Secondary, MaxLines = line2 == " " ? 1 : plan.SubtitleLines,
                    Visibility = tile.EffectiveSize == QuickTileSize.Mini || plan.DropSubtitle ? Visibility.Collapsed : Visibility.Visible,
                    TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Start, TextWrapping = TextWrapping.Wrap,
                },
            },
        };

        // An unavailable tile keeps its full size and meaning, just dimmed (locked decision 4).
        var content = new Grid
        {
            Opacity = missing == null ? 1 : 0.5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The ruler and the real caption go into this same one-cell grid, so they overlap and the
        // cell is at least as tall as the larger of the two.
        var captions = new Grid();
        if (horizontal)
        {
            content.ColumnSpacing = isShort ? 10 : 12;
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            captions.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(captions, 1);
        }
        else
        {
            // Only the vertical layout uses this RowSpacing; the horizontal branch above sets
            // ColumnSpacing instead.
            content.RowSpacing = 10;
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(captions, 1);
        }
        // Below the mark an invisible two-line ruler reserves the caption's height, so every tile's
        // label lines up whatever its own copy.
        if (!horizontal)
        {
            // A two-line name and a one-line subtitle match the tallest caption a tile can show,
            // apart from extra subtitle lines.
            var ruler = Caption("A\nA", "A");
            ruler.Opacity = 0;
            ruler.IsHitTestVisible = false;
            // Setting Raw hides the placeholder letters from screen readers, and turning off hit
            // testing keeps it from taking clicks.
            AutomationProperties.SetAccessibilityView(ruler, AccessibilityView.Raw);
            captions.Children.Add(ruler);
        }
        // An empty name becomes a single space so the name line still takes its height.
        captions.Children.Add(Caption(string.IsNullOrEmpty(tile.Name) ? " " : tile.Name, subtitle));
        content.Children.Add(avatar);
        content.Children.Add(captions);

        // Action feedback outranks everything, then the running state, then the page badge - and only
        // on Page tiles: the badge answers "what is on that page".
        if (_live.FeedbackByTile.TryGetValue(tile.Id, out var feedback))
        {
            content.Children.Add(FavoriteLiveCards.BuildFeedbackOverlay(feedback));
        }
        else if (_live.RunningTiles.Contains(tile.Id))
        {
            content.Children.Add(FavoriteLiveCards.BuildRunningOverlay());
        }
        else if (tile.Known == QuickTileKind.Page && _live.PageBadgeFor(tile.Page) is { } badge)
        {
            // Only a Page tile whose page has a badge reaches this branch, and then only when
            // the tile has no feedback and is not running.
            var pill = FavoriteLiveCards.BuildBadgePill(badge.Label, badge.Pulse);
            pill.HorizontalAlignment = HorizontalAlignment.Right; pill.VerticalAlignment = VerticalAlignment.Top;
            // In the horizontal layout the pill goes in the caption column so it sits at the
            // tile's top-right rather than over the mark column.
            if (horizontal) Grid.SetColumn(pill, 1);
            content.Children.Add(pill);
        }

        var button = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = isShort ? new Thickness(14, 10, 14, 10) : new Thickness(16, 14, 16, 14),
            CornerRadius = new CornerRadius(14),
            // Every tile shares the neutral card surface - the per-tile Tint is only the avatar wash above.
            Background = KanbanPageKit.Brush("HQSoftCardBrush"),
            BorderBrush = KanbanPageKit.Brush("HQSoftCardStrokeBrush"), BorderThickness = new Thickness(1),
        };
        // The automation id is the tile's stable handle.
        AutomationProperties.SetAutomationId(button, $"quick-tile-{tile.Id}");
        // A screen reader hears the name and the subtitle together, the same text the caption
        // shows.
        AutomationProperties.SetName(button, $"{tile.Name}, {subtitle}");
        if (missing != null)
        {
            // An unavailable tile is dimmed on screen and also reported as "Unavailable", so its
            // state does not depend on sight alone.
            AutomationProperties.SetItemStatus(button, "Unavailable");
        }
        // The tile captured here is the one from build time, so a click acts on that snapshot
        // until the grid is rebuilt.
        button.Click += (_, _) =>
        {
            if (_editing) ShowSetupAsync(tile, false); else _ = RunLoggedAsync(tile);
        };
        button.ContextFlyout = Menu(tile);
        return WrapEditChrome(button, tile, plan);
    }

    /// <summary>Decorates a tile's button with the edit-mode X badge and corner resize handle, so every
    /// tile kind gets the same affordances without duplicating the overlay markup.</summary>
    private FrameworkElement WrapEditChrome(Button button, QuickTile tile, QuickTileLayoutPlan plan)
    {
        // Outside edit mode the button is returned as it is, with no wrapper grid.
        if (!_editing) return button;
        // The grid overlays the badges on the button; their negative margins push them partly past
        // the card's corners.
        var layer = new Grid();
        layer.Children.Add(button);
        var remove = new Button
        {
            Content = new FontIcon { Glyph = "\uE738", FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)) },
            Width = 26, Height = 26, Padding = new Thickness(0), CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 59, 48)),
            BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-8, -8, 0, 0),
        };
        AutomationProperties.SetAutomationId(remove, BadgeId);
        AutomationProperties.SetName(remove, $"Remove {tile.Name}");
        // The badge removes the tile by id, the same call a section header receives as its remove
        // callback.
        remove.Click += (_, _) => Remove(tile.Id);
        layer.Children.Add(remove);
        // Stacked there is nothing to drag, so there is no resize handle.
        if (!plan.Stacked)
        {
            var resize = new Button
            {
                Content = new FontIcon { Glyph = "\uE740", FontSize = 10, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)) },
                Width = 24, Height = 24, Padding = new Thickness(0), CornerRadius = new CornerRadius(12),
                Background = KanbanPageKit.Brush("AccentFillColorDefaultBrush"), BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -6, -6),
            };
            AutomationProperties.SetAutomationId(resize, ResizeId);
            AutomationProperties.SetName(resize, $"Resize {tile.Name}");
            // The handle is wired against the whole layer, so the drag measures and dims the
            // button and its badges together.
            WireResizeHandle(resize, layer, tile);
            layer.Children.Add(resize);
        }
        return layer;
    }

    /// <summary>WinUI has no resize grip, so the corner gets an explicit press-drag: capture the pointer,
    /// track the drag, then commit the new size. A small drag stays a tap.</summary>
    private void WireResizeHandle(Button resize, FrameworkElement cell, QuickTile tile)
    {
        // Only the id is kept for commit time, because the captured tile may be out of date by the
        // time the drag ends.
        var id = tile.Id;
        uint? pointer = null;
        Point startPt = default;
        // Overflow compares against the real pre-drag sizes.
        var startWide = tile.Wide; var startShort = tile.Short;
        bool dragged = false;
        // These fallbacks are used only when the cell has no laid-out size yet when the press
        // begins.
        double startW = 160, startH = 100;
        resize.PointerPressed += (_, e) =>
        {
            // Pressing records which pointer owns the drag and where it started in window
            // coordinates, and resets the drag flag for the new press.
            pointer = e.Pointer.PointerId; startPt = e.GetCurrentPoint(null).Position; dragged = false;
            startW = cell.ActualWidth > 0 ? cell.ActualWidth : 160;
            startH = cell.ActualHeight > 0 ? cell.ActualHeight : 100;
            // Capturing the pointer keeps move and release events coming to the handle even after
            // the pointer leaves it; Handled stops the press from going any further.
            resize.CapturePointer(e.Pointer); e.Handled = true;
        };
        resize.PointerMoved += (_, e) =>
        {
            // Moves from any other pointer, or from before a press, are ignored.
            if (pointer != e.Pointer.PointerId) return;
            var p = e.GetCurrentPoint(null).Position;
            var dx = p.X - startPt.X; var dy = p.Y - startPt.Y;
            // The check uses squared distance against 40 squared: a move of (30, 20) gives 1300
            // and stays a tap, while (30, 30) gives 1800 and starts a drag; once set, the flag
            // stays on for the rest of the press.
            if (!dragged && dx * dx + dy * dy >= 1600) dragged = true; // 40 epx deadzone: taps stay taps
            // The cell dims live while the dragged size would overflow; a drag back un-dims it.
            if (dragged) cell.Opacity = QuickTileRules.Overflows(startW + dx, startH + dy, startWide, startShort) ? 0.45 : 1.0;
        };
        // One handler serves both release and capture loss, so a drag cancelled by losing capture
        // still resets the opacity and commits.
        PointerEventHandler release = (_, e) =>
        {
            if (pointer != e.Pointer.PointerId) return;
            // Clearing pointer first means that if both events fire for the same press, the second
            // one returns at the guard and nothing is committed twice.
            pointer = null; cell.Opacity = 1.0; resize.ReleasePointerCapture(e.Pointer);
            var p = e.GetCurrentPoint(null).Position;
            // Fresh size bits at commit time: the tile may have changed while the drag ran.
            var fresh = _list.Find(id);
            // If the tile has been removed in the meantime, the pre-drag size bits are used as the
            // base instead.
            var bits = fresh == null ? (startWide, startShort) : (fresh.Wide, fresh.Short);
            // The proposed size is the cell's start size plus the total drag offset, measured from
            // the release point rather than the last move.
            var (wide, shortH) = QuickTileRules.SizeFromDrag(startW + p.X - startPt.X, startH + p.Y - startPt.Y, bits.Item1, bits.Item2);
            // A press that never passed the deadzone commits nothing, even though a size was still
            // computed.
            if (dragged) SetDimensions(id, wide, shortH);
        };
        resize.PointerReleased += release;
        // PointerCaptureLost also runs the release handler, so an interrupted drag is handled the
        // same way as a normal release.
        resize.PointerCaptureLost += release;
        resize.Click += (_, _) => { };
    }

    /// <summary>Marks the tile that takes keyboard focus once its cell is materialised.</summary>
    private void FocusTileAfter(string id)
    {
        // The value must use the same "quick-tile-" format as the automation id Tile sets, since
        // it names the button that should take focus.
        _focusAfter = $"quick-tile-{id}";
    }
}
