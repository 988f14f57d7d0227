/*
 * Builds the WinUI element trees for quick-action tiles on this page. BuildLiveCard chooses a body
 * builder from the tile's resolved kind, stacks an optional feedback or running overlay on it, and
 * wraps the result in one full-card Button whose tap opens the tile. Each body reads data the
 * FavoritesLiveModel already holds (task and goal snapshots, hub bot, group and session rows, job,
 * status and usage reports) once, at build time, with no bindings, so a change only appears when
 * the card is built again. Every user action goes out through the LiveCardActions callbacks or the
 * delegates passed in, so the builders keep no state of their own. Tile size sets row caps and
 * compact variants, and edit mode disables or hides the inner actions, while the shared header,
 * pill, tag and overlay helpers keep the styling the same across kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Insights;
using Taltedex.Core.Jobs;
using Taltedex.Core.Kanban;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Sessions;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Features.QuickActions;

// Kind-specific live bodies for the Quick Actions cards. Each reads the data FavoritesLiveModel
// already shapes and builds a compact card; the whole face is the tap target that opens the tile.
internal static class FavoriteLiveCards
{
    /// <summary>
    /// Callbacks the page supplies for every tap a card can make. The builders below never act on
    /// data themselves: ticks pass a task id, the bot pills pass a profile key, QuickAddTask gets
    /// the tile's bot (possibly null), and RunJobNow gets both the tile and the job to run.
    /// </summary>
    public sealed record LiveCardActions(
        Action<QuickTile> OpenTile,
        Action<string> ToggleTaskDone,
        Action<string> QuickAddTask,
        Action<string> OpenBotMemo,
        Action<string> OpenBotTalk,
        Action<string> OpenBotNewChat,
        Action<QuickTile, CronJob> RunJobNow,
        Action<FavoritesLiveModel.AttentionTarget> OpenAttention,
        Action<string> ToggleSection);

    // ----- builders -----------------------------------------------------------

    public static Button BuildLiveCard(QuickTile tile, FavoritesLiveModel live, LiveCardActions actions, bool editing, QuickTileSize size, bool stacked, string missingReason)
    {
        // Dispatch on the tile's resolved kind. Only builders with inner buttons receive actions
        // and the editing flag, and each one picks its own caps from size. An unknown kind falls
        // back to the tile's name, so the card still has content and can still be tapped.
        FrameworkElement content = tile.Known switch
        {
            QuickTileKind.Tasks => BuildTasksCard(tile, live, actions, editing, size, stacked),
            QuickTileKind.Goal => BuildGoalCard(tile, live, actions, editing, size),
            QuickTileKind.NeedsYou => BuildNeedsYouCard(tile, live, actions, editing, size),
            QuickTileKind.BotCard => BuildBotCard(tile, live, actions, editing, size),
            QuickTileKind.GroupChat => BuildGroupChatCard(tile, live, size),
            QuickTileKind.ChatSession => BuildChatSessionCard(tile, live, size),
            QuickTileKind.JobCard => BuildJobCard(tile, live, actions, editing, size),
            QuickTileKind.KanbanQuick => BuildKanbanCard(tile, live, size),
            QuickTileKind.GatewayStatus => BuildGatewayStatusCard(tile, live, size),
            QuickTileKind.UsageWindow => BuildUsageCard(tile, live, size),
            // A kind this build doesn't know yet: never a blank hole.
            _ => new TextBlock { Text = tile.Name },
        };
        // A non-null missingReason dims the whole face to half opacity but leaves it clickable.
        // The reason text itself is never shown; it only marks the button as unavailable for
        // automation below.
        var grid = new Grid { Opacity = missingReason == null ? 1.0 : 0.5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        grid.Children.Add(content);
        // Feedback takes precedence over the running spinner, so at most one overlay sits in the
        // top-right corner. Both are added after the content so they draw above it.
        if (live.FeedbackByTile.TryGetValue(tile.Id, out var fb)) grid.Children.Add(BuildFeedbackOverlay(fb));
        else if (live.RunningTiles.Contains(tile.Id)) grid.Children.Add(BuildRunningOverlay());

        // The card is one Button stretched to fill its cell. Inner ticks, pills and row buttons
        // are separate controls nested inside its content grid.
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(14),
            Background = PageKit.Brush("HQSoftCardBrush"),
            BorderBrush = PageKit.Brush("HQSoftCardStrokeBrush"),
            BorderThickness = new Thickness(1),
        };
        // The automation id is 'quick-tile-' plus the tile id, the same scheme BuildMiniFace and
        // BuildSectionHeader use, so one id finds the tile whichever shape it is rendered in.
        AutomationProperties.SetAutomationId(button, "quick-tile-" + tile.Id);
        // The accessible name joins the tile name with its subtitle. The subtitle receives the
        // bot's display name as the live model resolves it from the tile's bot profile.
        AutomationProperties.SetName(button, tile.Name + ", " + tile.Subtitle(live.BotName(tile.Bot)));
        if (missingReason != null) AutomationProperties.SetItemStatus(button, "Unavailable");
        // A tap anywhere not taken by an inner control opens the tile. The handler is attached in
        // edit mode as well.
        button.Click += (_, _) => actions.OpenTile(tile);
        return button;
    }

    // Tasks: the open count in the header, up to N actionable rows each with its own ✓, and an
    // add button in the header (skipped in edit mode).
    private static FrameworkElement BuildTasksCard(QuickTile tile, FavoritesLiveModel live, LiveCardActions actions, bool editing, QuickTileSize size, bool stacked)
    {
        // Row cap by size: Small 2, Wide or Tall 6, Large 5, and any other size 3, or 4 when
        // stacked. The cap goes to TasksSnapshot, which returns the rows to draw and the
        // RemainingCount used for the '+N more' line.
        int cap = size switch { QuickTileSize.Small => 2, QuickTileSize.Wide or QuickTileSize.TallCard => 6, QuickTileSize.Large => 5, _ => stacked ? 4 : 3 };
        var frame = live.TasksSnapshot(tile, cap);
        // Two rows: an auto-height header, then a star-sized body that takes the rest of the
        // card's height.
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The open count is shown only when it is positive. Passing null makes CardHeader omit the
        // badge rather than show 0.
        var header = CardHeader(frame.Title, "\uE9D5", PageKit.Rgb(255, 149, 0), frame.OpenCount > 0 ? frame.OpenCount.ToString() : null, false);
        if (!editing)
        {
            // The add button goes into the header's third column. It sends the tile's bot profile
            // to QuickAddTask.
            var add = SmallIconButton("\uE710", "Add Task", () => actions.QuickAddTask(tile.Bot));
            header.Children.Add(add);
            Grid.SetColumn(add, 2);
        }
        grid.Children.Add(header);

        var body = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
        // Three states, checked in order: loading text, then an empty note (the snapshot's own
        // note, else 'Nothing due.'), then the rows.
        if (frame.Loading) body.Children.Add(PageKit.Text("Loading tasks…", 12, false, PageKit.Secondary));
        else if (frame.Rows.Count == 0) body.Children.Add(PageKit.Text(frame.EmptyNote ?? "Nothing due.", 12, false, PageKit.Secondary));
        else
        {
            // The clock and local zone are read once before the loop, so every row's due words are
            // computed against the same instant.
            var now = DateTimeOffset.Now;
            var tz = TimeZoneInfo.Local;
            foreach (var task in frame.Rows)
            {
                string taskId = task.Id;
                // While a completion for this task is in flight, the check shows a wash and a tick
                // and is disabled, so the same tick can't be sent twice. Edit mode disables it
                // too.
                bool tickInFlight = live.TickingTasks.Contains(taskId);
                var words = TodoViews.Row(task, TodoGroupKind.Today, now, tz, live.BotName);
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var check = new Button
                {
                    Width = 22, Height = 22, Padding = new Thickness(0), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1.5),
                    BorderBrush = words.Late ? PageKit.Solid(PageKit.Red) : PageKit.Secondary,
                    Background = tickInFlight ? PageKit.AccentWash(0.18) : new SolidColorBrush(Colors.Transparent),
                    Content = tickInFlight ? new FontIcon { Glyph = "\uE73E", FontSize = 10 } : null,
                    IsEnabled = !editing && !tickInFlight,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The accessible name uses the raw title, so a blank title reads as just
                // 'Complete'.
                AutomationProperties.SetName(check, "Complete " + task.Title);
                check.Click += (_, _) => actions.ToggleTaskDone(taskId);
                row.Children.Add(check);

                // A blank or whitespace title is drawn as 'Untitled Task'. One line, trimmed with
                // an ellipsis, so long titles never push the due column out.
                var name = new TextBlock { Text = string.IsNullOrWhiteSpace(task.Title) ? "Untitled Task" : task.Title, FontSize = 13, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(name, 1);
                row.Children.Add(name);

                // The due text is added only when there is some. Without it the third auto column
                // measures to zero width and the title takes the row.
                if (!string.IsNullOrEmpty(words.When))
                {
                    var when = new TextBlock { Text = words.When, FontSize = 11, Foreground = words.Late ? PageKit.Solid(PageKit.Red) : PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(when, 2);
                    row.Children.Add(when);
                }
                body.Children.Add(row);
            }
            // The overflow line appears only when the snapshot reports rows beyond the cap.
            if (frame.RemainingCount > 0) body.Children.Add(PageKit.Text($"+{frame.RemainingCount} more", 11, false, PageKit.Secondary));
        }
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    /// <summary>
    /// Goal card: a progress ring beside the goal name, its status line and an optional pace tag,
    /// plus a next-step row with its own tick on every size but Small.
    /// </summary>
    private static FrameworkElement BuildGoalCard(QuickTile tile, FavoritesLiveModel live, LiveCardActions actions, bool editing, QuickTileSize size)
    {
        var data = live.GoalData(tile);
        // A missing goal or tint falls back to the 'blue' tint name before it is turned into RGB
        // parts.
        var (gr, gg, gb) = GoalTints.Rgb(data.Goal?.Tint ?? "blue");
        var color = PageKit.Rgb(gr, gg, gb);
        var stack = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The ring is 40 px on Small and 48 px elsewhere. BuildGoalRing shrinks its label font
        // below 44 px.
        row.Children.Add(BuildGoalRing(data.Fraction, color, size == QuickTileSize.Small ? 40 : 48));

        var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Only on Small does the name wrap to two lines; elsewhere it is trimmed on one line. With
        // no goal, the tile's own name is shown.
        copy.Children.Add(new TextBlock { Text = data.Goal?.Shown ?? tile.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, MaxLines = size == QuickTileSize.Small ? 2 : 1, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap });
        copy.Children.Add(new TextBlock { Text = data.Line, FontSize = 12, Foreground = PageKit.Secondary, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        if (data.Pace is { } pace)
        {
            // Pace tone maps Behind to orange and Late to red; any other tone is green.
            var paceColor = pace.Tone switch { GoalPaceTone.Behind => PageKit.Orange, GoalPaceTone.Late => PageKit.Red, _ => PageKit.Green };
            copy.Children.Add(BuildSmallTag(pace.Words, paceColor));
        }
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        stack.Children.Add(row);

        // The next-step row needs both a next task and a size other than Small.
        if (data.NextTask is { } next && size != QuickTileSize.Small)
        {
            var nextRow = new Grid { ColumnSpacing = 8 };
            nextRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            nextRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Same in-flight rule as the task rows: while a completion for this id is pending, the
            // tick is filled and disabled.
            bool tick = live.TickingTasks.Contains(next.Id);
            var check = new Button
            {
                Width = 20, Height = 20, Padding = new Thickness(0), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5),
                BorderBrush = PageKit.Solid(color),
                Background = tick ? PageKit.AccentWash(0.18) : new SolidColorBrush(Colors.Transparent),
                Content = tick ? new FontIcon { Glyph = "\uE73E", FontSize = 9 } : null,
                IsEnabled = !editing && !tick,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The id is copied out of the pattern variable so the click lambda captures a plain
            // string.
            string nextId = next.Id;
            AutomationProperties.SetName(check, "Complete next step " + next.Title);
            check.Click += (_, _) => actions.ToggleTaskDone(nextId);
            nextRow.Children.Add(check);
            var nextText = new TextBlock { Text = "Next: " + (string.IsNullOrWhiteSpace(next.Title) ? "Untitled Task" : next.Title), FontSize = 12, Foreground = PageKit.Secondary, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nextText, 1);
            nextRow.Children.Add(nextText);
            stack.Children.Add(nextRow);
        }
        return stack;
    }

    // Goal ring: a faint track plus a fraction arc, centre %.
    private static Grid BuildGoalRing(double? fraction, Windows.UI.Color color, double side)
    {
        var grid = new Grid { Width = side, Height = side, VerticalAlignment = VerticalAlignment.Center };
        double thickness = 4.5;
        grid.Children.Add(new Ellipse { Width = side, Height = side, Stroke = PageKit.Brush("ControlStrongStrokeColorDefaultBrush"), StrokeThickness = thickness, Opacity = 0.25 });
        // A null fraction is drawn as 0, and values outside 0..1 are clamped before the arc is
        // computed.
        double clamped = Math.Clamp(fraction ?? 0, 0, 1);
        // At 0.999 and above a full ellipse replaces the arc, because an arc whose end point
        // equals its start point draws nothing. At 0.005 and below no arc is added, so only the
        // faint track shows.
        if (clamped >= 0.999)
        {
            grid.Children.Add(new Ellipse { Width = side, Height = side, Stroke = PageKit.Solid(color), StrokeThickness = thickness });
        }
        else if (clamped > 0.005)
        {
            // Centre-line radius: half a stroke in from the edge, so the stroke stays inside the ring's box.
            double radius = (side - thickness) / 2;
            double cx = side / 2, cy = side / 2;
            // The arc starts at 12 o'clock and sweeps clockwise through fraction × 2π. The end
            // uses sin for x and −cos for y, so angle 0 is the top. Example: side 48 and thickness
            // 4.5 give radius 21.75 and centre (24, 24); a fraction of 0.25 gives angle π/2 and
            // end point (45.75, 24), the 3 o'clock point.
            var angle = clamped * 2 * Math.PI;
            var start = new Windows.Foundation.Point(cx, cy - radius);
            var end = new Windows.Foundation.Point(cx + radius * Math.Sin(angle), cy - radius * Math.Cos(angle));
            var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = start, IsClosed = false };
            // Two arcs join any two points on the circle, so IsLargeArc picks the longer one once
            // the fraction passes one half. Round caps soften both ends.
            figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment { Point = end, Size = new Windows.Foundation.Size(radius, radius), IsLargeArc = clamped > 0.5, SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise });
            grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = new Microsoft.UI.Xaml.Media.PathGeometry { Figures = { figure } }, Stroke = PageKit.Solid(color), StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        }
        // The label floors the unclamped fraction, so 0.426 reads 42%, and a null
        // fraction shows a dash. The font is 10 on rings narrower than 44 px, which means the 40
        // px Small ring.
        grid.Children.Add(new TextBlock
        {
            Text = fraction is { } f ? GoalViews.Percent(f) : "—",
            FontSize = side < 44 ? 10 : 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    // Needs You: up to `cap` items, a red count header when anything is critical/warning;
    // tapping a row opens its target.
    private static FrameworkElement BuildNeedsYouCard(QuickTile tile, FavoritesLiveModel live, LiveCardActions actions, bool editing, QuickTileSize size)
    {
        // Visible row cap by size: Small 2, Wide or Tall 6, Large 5, anything else 3.
        int cap = size switch { QuickTileSize.Small => 2, QuickTileSize.Wide or QuickTileSize.TallCard => 6, QuickTileSize.Large => 5, _ => 3 };
        // Asks for four more items than it shows, so the header count and the '+N more' line can
        // go past the visible rows. Example: the default size caps at 3 and asks for 7; with 7
        // items back, the header reads 7, three rows render and '+4 more' follows.
        var items = live.AttentionItems(cap + 4);
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Urgency is judged over every fetched item, not only the visible ones. A hidden critical
        // item still turns the header red.
        bool urgent = items.Any(i => i.Tone is FavoritesLiveModel.AttentionTone.Critical or FavoritesLiveModel.AttentionTone.Warning);
        // The header tile is red when anything is critical or warning and green otherwise. The
        // count badge is solid red only when urgent and is omitted at zero.
        grid.Children.Add(CardHeader(tile.Name, "\uEA8F", urgent ? PageKit.Red : PageKit.Green,
            items.Count > 0 ? items.Count.ToString() : null, urgent));

        var body = new StackPanel { Spacing = 4 };
        // With nothing waiting, a green check and an all-clear line replace the list.
        if (items.Count == 0)
        {
            static TextBlock Empty(string text) => PageKit.Text(text, 12, false, PageKit.Secondary);
            var calm = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };
            calm.Children.Add(new FontIcon { Glyph = "\uE73E", Foreground = PageKit.Solid(PageKit.Green), FontSize = 14 });
            calm.Children.Add(Empty("All clear — nothing waiting on you."));
            body.Children.Add(calm);
        }
        else
        {
            foreach (var attention in items.Take(cap))
            {
                // Row tint by tone: Critical red, Warning orange, Working green, any other tone
                // blue. The same tint colours the dot and the badge tag.
                var tint = attention.Tone switch
                {
                    FavoritesLiveModel.AttentionTone.Critical => PageKit.Red,
                    FavoritesLiveModel.AttentionTone.Warning => PageKit.Orange,
                    FavoritesLiveModel.AttentionTone.Working => PageKit.Green,
                    _ => PageKit.Blue,
                };
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(PageKit.Dot(tint, 7));
                var copy = new StackPanel();
                copy.Children.Add(new TextBlock { Text = attention.Title, FontSize = 12.5, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
                copy.Children.Add(new TextBlock { Text = attention.Subtitle, FontSize = 11, Foreground = PageKit.Secondary, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
                Grid.SetColumn(copy, 1);
                row.Children.Add(copy);
                var badge = BuildSmallTag(attention.Badge, tint);
                Grid.SetColumn(badge, 2);
                row.Children.Add(badge);
                // Outside edit mode each row is wrapped in its own transparent, borderless Button
                // that opens that item's target. In edit mode the row is added bare and has no tap
                // of its own.
                if (!editing)
                {
                    // The target is read into a local before the lambda is built, so each row
                    // button opens its own item.
                    var target = attention.Target;
                    var rowButton = new Button
                    {
                        Content = row,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Padding = new Thickness(4, 3, 4, 3),
                        Background = new SolidColorBrush(Colors.Transparent),
                        BorderThickness = new Thickness(0),
                    };
                    rowButton.Click += (_, _) => actions.OpenAttention(target);
                    body.Children.Add(rowButton);
                }
                else body.Children.Add(row);
            }
            // Overflow counts only fetched items beyond the cap, so it is at most four.
            if (items.Count > cap) body.Children.Add(PageKit.Text($"+{items.Count - cap} more", 11, false, PageKit.Secondary));
        }
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    // One bot: head with a status dot, name, state line, and the action pills.
    private static FrameworkElement BuildBotCard(QuickTile tile, FavoritesLiveModel live, LiveCardActions actions, bool editing, QuickTileSize size)
    {
        // A tile with no bot profile is treated as the 'default' profile. That same key is sent to
        // all three pill actions.
        string profile = tile.Bot ?? "default";
        // The bot row comes from the hub's bot list. With no hub or no match it is null, and the
        // card falls back to names stored on the tile and to neutral states.
        var row = live.Hub?.Bots.Bot(profile);
        // Name fallback: the hub model's display name, then the tile's stored bot name, then the
        // tile name.
        string name = row?.Model.DisplayName ?? tile.BotName ?? tile.Name;
        var grid = new Grid { RowSpacing = 8 };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var bubbleWrap = new Grid { Width = 38, Height = 38, VerticalAlignment = VerticalAlignment.Top };
        var bubble = new Controls.BotHead { Width = 38, Height = 38 };
        // With a live row the bubble is given the full model; otherwise only the resolved name.
        if (row != null) bubble.Bot = row.Model;
        else bubble.DisplayName = name;
        bubbleWrap.Children.Add(bubble);
        // The status dot follows one priority: pending input (orange) over working (green) over
        // unread (blue). A null row matches none of the property patterns, so it gets no dot.
        Windows.UI.Color? dotColor = row switch
        {
            { NeedsInput: { Length: > 0 } } => PageKit.Orange,
            { IsWorking: true } => PageKit.Green,
            { Unread: true } => PageKit.Blue,
            _ => null,
        };
        if (dotColor is { } dot)
            bubbleWrap.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = PageKit.Solid(dot), Stroke = PageKit.Brush("CardBackgroundFillColorDefaultBrush"), StrokeThickness = 1.5, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom });
        head.Children.Add(bubbleWrap);

        // State text follows the same priority: the pending-input prompt, then the current step
        // (or 'Working…' when there is no step), then the latest preview text, then 'Ready to
        // chat'.
        string stateText = row switch
        {
            { NeedsInput: { Length: > 0 } } => row.NeedsInput!,
            _ when (row?.IsWorking ?? false) => row.Step is { Length: > 0 } step ? step : "Working…",
            _ when row?.Preview?.Text is { Length: > 0 } p => row.Preview!.Text,
            _ => "Ready to chat",
        };
        // Only the input and working states are coloured; preview text and the idle line use the
        // secondary brush.
        var stateBrush = row switch
        {
            { NeedsInput: { Length: > 0 } } => PageKit.Solid(PageKit.Orange),
            _ when row?.IsWorking == true => PageKit.Solid(PageKit.Green),
            _ => PageKit.Secondary,
        };
        var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = name, FontSize = 14, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        // State text wraps to two lines except on Small, where it gets one.
        copy.Children.Add(new TextBlock { Text = stateText, FontSize = 12, Foreground = stateBrush, MaxLines = size == QuickTileSize.Small ? 1 : 2, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(copy, 1);
        head.Children.Add(copy);

        // The 'New' badge shows only for a live row marked unread.
        if (row is { Unread: true })
        {
            var badge = BuildBadgePill("New", false);
            Grid.SetColumn(badge, 2);
            head.Children.Add(badge);
        }
        grid.Children.Add(head);

        // Memo / Talk / New Chat action pills.
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // On Small the pills drop their labels and show only the glyph, while the accessible name
        // passed alongside keeps each one named. All three are disabled in edit mode.
        pills.Children.Add(QuickPill("\uE720", size == QuickTileSize.Small ? null : "Memo", "Voice Memo", !editing, () => actions.OpenBotMemo(profile)));
        pills.Children.Add(QuickPill("\uE8D6", size == QuickTileSize.Small ? null : "Talk", "Talk", !editing, () => actions.OpenBotTalk(profile)));
        pills.Children.Add(QuickPill("\uE70F", size == QuickTileSize.Small ? null : "New", "New Chat", !editing, () => actions.OpenBotNewChat(profile)));
        Grid.SetRow(pills, 1);
        grid.Children.Add(pills);
        return grid;
    }

    // Group chat: a named multi-bot room — faces, member count / running state, unread, last line.
    private static FrameworkElement BuildGroupChatCard(QuickTile tile, FavoritesLiveModel live, QuickTileSize size)
    {
        // An empty RoomKey skips the hub lookup. Otherwise the first group row whose id equals the
        // key is used, or null when there is no hub or no match.
        var row = string.IsNullOrEmpty(tile.RoomKey)
            ? null
            : live.Hub?.Groups.Rows().FirstOrDefault(r => r.Id == tile.RoomKey);
        // Title fallback: the live room name, then the name stored on the tile, then the tile
        // name.
        string title = row?.Name ?? tile.RoomName ?? tile.Name;
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var top = new Grid { ColumnSpacing = 8 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The negative spacing makes the avatar faces overlap.
        var faces = new StackPanel { Orientation = Orientation.Horizontal, Spacing = -6 };
        // Up to three member faces are drawn; a room with no row or no faces gets one generic tile
        // badge instead.
        if (row is { Faces: { Count: > 0 } } rowWithFaces)
        {
            foreach (var face in rowWithFaces.Faces.Take(3))
                faces.Children.Add(PageKit.Face(face.Profile, 24));
        }
        else faces.Children.Add(SmallTileBadge("\uE902", PageKit.Rgb(48, 176, 199)));
        top.Children.Add(faces);

        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        // Meta line: 'Group chat' with no row, 'Active now' while running, else the member count
        // with singular handling, e.g. 1 gives '1 bot' and 3 gives '3 bots'.
        string meta = row is null ? "Group chat"
            : row.Running ? "Active now"
            : $"{row.MemberCount} {(row.MemberCount == 1 ? "bot" : "bots")}";
        // The meta text is green only while the room is running.
        copy.Children.Add(new TextBlock { Text = meta, FontSize = 11, Foreground = row?.Running == true ? PageKit.Solid(PageKit.Green) : PageKit.Secondary });
        Grid.SetColumn(copy, 1);
        top.Children.Add(copy);

        if (row is { Unread: true })
        {
            var badge = BuildBadgePill("Unread", false);
            Grid.SetColumn(badge, 2);
            top.Children.Add(badge);
        }
        grid.Children.Add(top);

        // The last line of the room, or a prompt to open it when the row has none.
        string line = row?.Line is { Length: > 0 } l ? l : "Open room to chat with the group.";
        var body = new TextBlock { Text = line, FontSize = 12, Foreground = PageKit.Secondary, MaxLines = size == QuickTileSize.Small ? 2 : 3, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    // Pinned chat session: bot + resolved title + a status tag + the latest line, resolved
    // through the hub's live session summaries.
    private static FrameworkElement BuildChatSessionCard(QuickTile tile, FavoritesLiveModel live, QuickTileSize size)
    {
        // Matched by session id and, when the tile names a bot, by that profile as well. A tile
        // with no bot accepts the session from any profile.
        var session = string.IsNullOrEmpty(tile.SessionId)
            ? null
            : live.Hub?.Sessions.LiveSummaries().FirstOrDefault(s => s.Id == tile.SessionId && (string.IsNullOrEmpty(tile.Bot) || s.Profile == tile.Bot));
        // The live session's profile wins over the tile's bot for the face and the meta line.
        string profile = session?.Profile ?? tile.Bot;
        // A non-blank tile name always wins over the session's own title. The fallbacks are the
        // live title, then the title stored on the tile, then 'Chat'.
        string title = string.IsNullOrWhiteSpace(tile.Name) ? session?.Title ?? tile.SessionTitle ?? "Chat" : tile.Name;
        var grid = new Grid { RowSpacing = 6 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var top = new Grid { ColumnSpacing = 8 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(PageKit.Face(profile, 28));
        var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        // Meta joins the bot's display name and the branch with ' · '. OfType drops the nulls, so
        // one part shows alone, and with neither the line reads 'Pinned chat'.
        string meta = string.Join(" · ", new[] { string.IsNullOrEmpty(profile) ? null : live.BotName(profile), string.IsNullOrEmpty(session?.Branch) ? null : session!.Branch }.OfType<string>());
        copy.Children.Add(new TextBlock { Text = meta.Length > 0 ? meta : "Pinned chat", FontSize = 11, Foreground = PageKit.Secondary, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(copy, 1);
        top.Children.Add(copy);

        // At most one status marker, by priority: blocked shows 'Needs you', then running shows
        // 'Working', then unread shows 'New'.
        if (session is not null)
        {
            if (session.Status == SessionStatus.NeedsInput)
            {
                var tag = BuildSmallTag("Needs you", PageKit.Orange);
                Grid.SetColumn(tag, 2);
                top.Children.Add(tag);
            }
            else if (session.IsRunning)
            {
                var tag = BuildSmallTag("Working", PageKit.Green);
                Grid.SetColumn(tag, 2);
                top.Children.Add(tag);
            }
            else if (session.Unread)
            {
                var badge = BuildBadgePill("New", false);
                Grid.SetColumn(badge, 2);
                top.Children.Add(badge);
            }
        }
        grid.Children.Add(top);

        // The conditional binds looser than ??, so each branch is a whole fallback chain. A
        // running session tries step, then preview, then metadata; any other tries preview, then
        // metadata. Both end at 'Resume conversation', and each empty string counts as missing.
        string line = session?.IsRunning == true ? (session!.Step is { Length: > 0 } s ? s : null)
            ?? (session.Preview is { Length: > 0 } p ? p : null)
            ?? (session.Metadata is { Length: > 0 } m ? m : null) ?? "Resume conversation"
            : (session?.Preview is { Length: > 0 } pp ? pp : null) ?? (session?.Metadata is { Length: > 0 } mm ? mm : null) ?? "Resume conversation";
        var body = new TextBlock { Text = line, FontSize = 12, Foreground = PageKit.Secondary, MaxLines = size == QuickTileSize.Small ? 2 : 3, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    // Job: a named job's status line + one tap to run it now; an unpinned tile shows the
    // soonest jobs, each runnable separately.
    private static FrameworkElement BuildJobCard(QuickTile tile, FavoritesLiveModel live, LiveCardActions actions, bool editing, QuickTileSize size)
    {
        // A tile pinned to a named job shows that job alone. A tile without one falls through to
        // the upcoming-jobs list below.
        if (!string.IsNullOrEmpty(tile.Job))
        {
            var job = live.JobData(tile);
            // Dot tint priority: running green, then failed or overdue red, then paused grey,
            // otherwise blue.
            var tint = job.Running ? PageKit.Green : job.Failed || job.Overdue ? PageKit.Red : job.Paused ? PageKit.Rgb(142, 142, 147) : PageKit.Blue;
            var grid = new Grid { RowSpacing = 8 };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var copy = new StackPanel { Spacing = 4 };
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(PageKit.Dot(tint, 8));
            header.Children.Add(new TextBlock { Text = job.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
            copy.Children.Add(header);
            // The subtitle turns red on failure or when overdue and wraps to two lines.
            copy.Children.Add(new TextBlock { Text = job.Subtitle, FontSize = 12, Foreground = job.Failed || job.Overdue ? PageKit.Solid(PageKit.Red) : PageKit.Secondary, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(copy);

            // The run pill appears only when the job data carries a job object to run.
            if (job.Job is { } cron)
            {
                // While running, the pill reads 'Running…' and is disabled; edit mode also
                // disables it.
                var runButton = QuickPill("\uE768", job.Running ? "Running…" : "Run Now", "Run " + job.Title, !editing && !job.Running, () => actions.RunJobNow(tile, cron));
                runButton.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetRow(runButton, 1);
                grid.Children.Add(runButton);
            }
            return grid;
        }

        // List cap: Small 2, Wide or Tall 5, any other size (Large included) 3.
        int cap = size switch { QuickTileSize.Small => 2, QuickTileSize.Wide or QuickTileSize.TallCard => 5, _ => 3 };
        var upcoming = live.UpcomingJobs(cap);
        var outer = new Grid { RowSpacing = 6 };
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The header count is the number of listed jobs, and it turns urgent if any of them failed
        // or is overdue.
        outer.Children.Add(CardHeader(tile.Name, "\uE823", PageKit.Rgb(255, 149, 0), upcoming.Count > 0 ? upcoming.Count.ToString() : null, upcoming.Any(j => j.Failed || j.Overdue)));
        var body = new StackPanel { Spacing = 4 };
        if (upcoming.Count == 0)
        {
            // With nothing listed, the note depends on whether a job list is held. Without one the
            // user is pointed to the Jobs page rather than told there are no jobs.
            string note = live.Jobs?.HasList == true ? "No active scheduled jobs." : "Open Jobs to load schedule.";
            body.Children.Add(PageKit.Text(note, 12, false, PageKit.Secondary));
        }
        else foreach (var row in upcoming)
        {
            // List rows have no paused colour: running green, failed or overdue red, else blue.
            var tint = row.Running ? PageKit.Green : row.Failed || row.Overdue ? PageKit.Red : PageKit.Blue;
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(PageKit.Dot(tint, 7));
            var name = new TextBlock { Text = row.Title, FontSize = 12.5, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            line.Children.Add(name);
            // Each row's run button is hidden in edit mode and for rows with no job object to run.
            if (!editing && row.Job is { } cron)
            {
                var run = SmallIconButton("\uE768", "Run " + row.Title, () => actions.RunJobNow(tile, cron));
                Grid.SetColumn(run, 2);
                line.Children.Add(run);
            }
            body.Children.Add(line);
        }
        Grid.SetRow(body, 1);
        outer.Children.Add(body);
        return outer;
    }

    // Kanban: the board's open count, per-column counts, and a few of its top cards.
    private static FrameworkElement BuildKanbanCard(QuickTile tile, FavoritesLiveModel live, QuickTileSize size)
    {
        // Top-card cap: Small 0, so no card lines at all, then Wide or Tall 4, Large 3, anything
        // else 2.
        int cardCap = size switch { QuickTileSize.Small => 0, QuickTileSize.Wide or QuickTileSize.TallCard => 4, QuickTileSize.Large => 3, _ => 2 };
        var data = live.KanbanData(tile, cardCap);
        var grid = new Grid { RowSpacing = 8 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Columns are (key, label, count) tuples. With no 'blocked' column, FirstOrDefault yields
        // the default tuple and its count of 0, so the header stays calm.
        int blocked = data.Columns.FirstOrDefault(c => c.Item1 == "blocked").Item3;
        grid.Children.Add(CardHeader(data.BoardTitle, "\uE8FD", PageKit.Rgb(88, 86, 214),
            data.TotalOpen > 0 ? data.TotalOpen.ToString() : null, blocked > 0));

        // While the board loads, only the header and a loading line are shown, and the method
        // returns early.
        if (data.Loading)
        {
            var loading = PageKit.Text("Loading board…", 12, false, PageKit.Secondary);
            Grid.SetRow(loading, 1);
            grid.Children.Add(loading);
            return grid;
        }

        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Count pills are built for populated columns only, up to 3 on Small and 5 elsewhere. When
        // every column is empty, the first three are shown with their zero counts so the row is
        // never blank.
        var populated = data.Columns.Where(c => c.Item3 > 0).Take(size == QuickTileSize.Small ? 3 : 5).ToList();
        if (populated.Count == 0) populated = data.Columns.Take(3).ToList();
        // Each pill is coloured by PageKit.Tone of the column key; the card dots below use the
        // same mapping on the card's status.
        foreach (var (key, label, count) in populated)
            pills.Children.Add(BuildSmallTag($"{label} {count}", PageKit.Tone(key)));
        Grid.SetRow(pills, 1);
        grid.Children.Add(pills);

        // The card lines get the star row so they sit under the pills.
        if (data.TopCards.Count > 0)
        {
            var cards = new StackPanel { Spacing = 3 };
            foreach (var card in data.TopCards)
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                line.Children.Add(PageKit.Dot(PageKit.Tone(card.Status), 6));
                line.Children.Add(new TextBlock { Text = card.Title, FontSize = 12, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
                cards.Children.Add(line);
            }
            Grid.SetRow(cards, 2);
            grid.Children.Add(cards);
        }
        return grid;
    }

    // Gateway Status: a health summary, plus version / sessions and per-platform tags once a
    // report has been loaded.
    private static FrameworkElement BuildGatewayStatusCard(QuickTile tile, FavoritesLiveModel live, QuickTileSize size)
    {
        // Status is null until a report has loaded; StatusLoading tells a pending check apart from
        // no report at all.
        var status = live.GatewayStatus;
        var grid = new Grid { RowSpacing = 8 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Header tint: grey when there is no report or the running state is unknown, red when
        // stopped, orange when any platform is down, else green.
        var tint = status?.GatewayRunning == null ? PageKit.Rgb(142, 142, 147)
            : status.GatewayRunning == false ? PageKit.Red
            : status.Platforms.Any(p => p.IsDown) ? PageKit.Orange
            : PageKit.Green;
        // Summary badge: 'Checking…' or 'Offline' with no report, then 'Stopped', 'Attention' when
        // a platform is down, else 'Healthy'.
        string summary = status is null ? (live.StatusLoading ? "Checking…" : "Offline")
            : status.GatewayRunning == false ? "Stopped"
            : status.Platforms.Any(p => p.IsDown) ? "Attention"
            : "Healthy";
        // The badge is solid red only when the gateway is reported stopped.
        grid.Children.Add(CardHeader(tile.Name, "\uE9D9", tint, summary, status?.GatewayRunning == false));

        var body = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Bottom };
        // Version, session count and platform tags need a loaded report; otherwise one hint line
        // is shown.
        if (status is not null)
        {
            var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            top.Children.Add(PageKit.Text(status.VersionWords, 12, true));
            top.Children.Add(PageKit.Text($"{status.SessionsWords} sessions", 12, false, PageKit.Secondary));
            // The live tag appears only when the active subagent count is positive.
            if (live.ActiveSubagents > 0) top.Children.Add(BuildSmallTag($"{live.ActiveSubagents} live", PageKit.Green));
            body.Children.Add(top);

            if (status.Platforms.Count > 0)
            {
                var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                // At most 2 platform tags on Small and 5 elsewhere, taken in report order.
                foreach (var platform in status.Platforms.Take(size == QuickTileSize.Small ? 2 : 5))
                {
                    // Platform tag: red when down, green when up, grey when neither flag is set.
                    var c = platform.IsDown ? PageKit.Red : platform.IsUp ? PageKit.Green : PageKit.Rgb(142, 142, 147);
                    dots.Children.Add(BuildSmallTag(platform.Name, c));
                }
                body.Children.Add(dots);
            }
        }
        else body.Children.Add(PageKit.Text(live.StatusLoading ? "Checking gateway health…" : "Open Status & Maintenance to inspect.", 12, false, PageKit.Secondary));
        Grid.SetRow(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    // Usage: tokens / cost / sessions for the pinned period + a daily sparkline.
    private static FrameworkElement BuildUsageCard(QuickTile tile, FavoritesLiveModel live, QuickTileSize size)
    {
        // Only 7, 30 or 90 days are accepted; any other value, or none, uses 7. For example Days =
        // 14 shows the 7-day report.
        int days = tile.Days is 7 or 30 or 90 ? tile.Days!.Value : 7;
        // A missing key leaves report null; the loading set then decides between the loading text
        // and the no-data text.
        live.UsageByDays.TryGetValue(days, out var report);
        bool loading = live.UsageLoadingDays.Contains(days);
        var grid = new Grid { RowSpacing = 8 };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The header badge always shows the period, e.g. '30d'.
        grid.Children.Add(CardHeader(tile.Name, "\uE9D2", PageKit.Rgb(48, 176, 199), $"{days}d", false));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        if (report is not null)
        {
            // Tokens and cost go through UsageFormat's compact and cost formats. The session count
            // is left out on Small and when the report has none.
            row.Children.Add(KpiBlock(UsageFormat.Compact(report.Tokens), "tokens"));
            row.Children.Add(KpiBlock(UsageFormat.Cost(report.Cost), "est. cost"));
            if (size != QuickTileSize.Small && report.Sessions is { } n) row.Children.Add(KpiBlock(n.ToString(), "sessions"));
        }
        else row.Children.Add(PageKit.Text(loading ? "Loading usage…" : "No usage data yet.", 12, false, PageKit.Secondary));
        Grid.SetRow(row, 1);
        grid.Children.Add(row);

        // The sparkline is drawn only when the report has daily entries, which also keeps
        // BuildSparkline's Max call off an empty list.
        if (report?.Daily is { Count: > 0 } daily)
        {
            // Small shows the last 7 days and other sizes the last 14.
            var spark = BuildSparkline(daily, size == QuickTileSize.Small ? 7 : 14);
            Grid.SetRow(spark, 2);
            grid.Children.Add(spark);
        }
        return grid;
    }

    /// <summary>
    /// One KPI: the value in large semibold text over its small secondary label.
    /// </summary>
    private static StackPanel KpiBlock(string value, string label) => new()
    {
        Children =
        {
            new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = label, FontSize = 11, Foreground = PageKit.Secondary },
        },
    };

    /// <summary>
    /// Caller must pass a non-empty list: the bars are sized against the largest day, and Max
    /// throws on an empty list.
    /// </summary>
    private static Grid BuildSparkline(IReadOnlyList<UsageReport.Day> daily, int maxBars)
    {
        // Only the newest maxBars days are kept; e.g. 30 days with maxBars 14 skips the first 16.
        var bars = daily.Count > maxBars ? daily.Skip(daily.Count - maxBars).ToList() : daily.ToList();
        // The maximum is at least 1, so an all-zero period divides safely and every bar falls to
        // the floor height.
        long max = Math.Max(1, bars.Max(d => d.Tokens));
        var grid = new Grid { ColumnSpacing = 3, Height = 34, VerticalAlignment = VerticalAlignment.Bottom };
        for (int i = 0; i < bars.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Bar height is the day's share of the maximum scaled to 34 px, never under 3.
            // Example: 500 tokens against a 2000 maximum gives 0.25, 8.5 px, which Math.Round's
            // default midpoint-to-even rounding makes 8.
            double fraction = (double)bars[i].Tokens / max;
            double height = Math.Max(3, Math.Round(fraction * 34));
            var bar = new Border
            {
                Height = height,
                CornerRadius = new CornerRadius(2),
                Background = PageKit.Brush("AccentFillColorDefaultBrush"),
                Opacity = fraction > 0 ? 0.35 + 0.65 * fraction : 0.18,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            Grid.SetColumn(bar, i);
            grid.Children.Add(bar);
        }
        return grid;
    }

    // A section header tile — a label that collapses its group, not a launcher. In edit mode it
    // carries edit / remove buttons and a tap edits it.
    public static FrameworkElement BuildSectionHeader(QuickTile section, int itemCount, bool editing, Action onToggle, Action onEdit, Action onRemove)
    {
        // A section with no collapsed flag counts as expanded; the chevron glyph and the
        // accessible name both follow this value.
        bool collapsed = section.Collapsed ?? false;
        var row = new Grid { ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Five columns: chevron, name, count badge, a star-width divider, then the edit buttons.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var chevron = new FontIcon { Glyph = collapsed ? "\uE76C" : "\uE70D", FontSize = 11, Foreground = PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(chevron);

        var name = new TextBlock { Text = string.IsNullOrWhiteSpace(section.Name) ? "Section" : section.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        // Collapsed headers show how many items the section holds.
        if (collapsed && itemCount > 0)
        {
            var count = BuildBadgePill(itemCount.ToString(), false);
            Grid.SetColumn(count, 2);
            row.Children.Add(count);
        }

        // The divider fills the star column, so it stretches across whatever width the name and
        // badge leave.
        var divider = new Border { Height = 1, Background = PageKit.Brush("DividerStrokeColorDefaultBrush"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        Grid.SetColumn(divider, 3);
        row.Children.Add(divider);

        // The edit and remove buttons exist only in edit mode; their names use the raw section
        // name.
        if (editing)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            actions.Children.Add(SmallIconButton("\uE70F", "Edit " + section.Name, onEdit));
            actions.Children.Add(SmallIconButton("\uE738", "Remove " + section.Name, onRemove));
            Grid.SetColumn(actions, 4);
            row.Children.Add(actions);
        }

        // The header is a transparent, borderless Button so the whole row is one tap target.
        var button = new Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(4, 2, 4, 2),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetAutomationId(button, "quick-tile-" + section.Id);
        // The accessible name states the state, and when collapsed the item count, e.g. 'Inbox,
        // collapsed, 4 items'.
        AutomationProperties.SetName(button, collapsed ? $"{section.Name}, collapsed, {itemCount} items" : section.Name + ", expanded");
        // One tap does different things by mode: in edit mode it opens the editor, otherwise it
        // toggles collapse.
        button.Click += (_, _) => { if (editing) onEdit(); else onToggle(); };
        return button;
    }

    // Compact tile's mini face: avatar bubble (or tile swatch) + name under.
    public static Button BuildMiniFace(QuickTile tile, FavoritesLiveModel live, bool editing, string missingReason, Action onClick)
    {
        // As in the live card, a missing reason only dims the face to half opacity; it stays
        // tappable.
        var stack = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = missingReason == null ? 1 : 0.5 };
        // The bot's face is used only when the tile opts into an avatar and names a bot. Otherwise
        // a rounded swatch in the tile's tint carries the tile's glyph.
        if ((tile.ShowAvatar ?? false) && !string.IsNullOrEmpty(tile.Bot))
        {
            var head = PageKit.Face(tile.Bot!, 28);
            head.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(head);
        }
        else
        {
            stack.Children.Add(new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
                Background = QuickActionsPage.TileBrush(tile.Tint),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new FontIcon { Glyph = QuickActionsPage.Glyph(tile.Symbol), FontSize = 14, Foreground = new SolidColorBrush(Colors.White) },
            });
        }
        // A blank name is drawn as a single space rather than an empty string.
        stack.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(tile.Name) ? " " : tile.Name, FontSize = 11.5, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center });

        var layered = new Grid();
        layered.Children.Add(stack);
        // Same overlay precedence as BuildLiveCard: feedback over the running spinner, never both.
        if (live.FeedbackByTile.TryGetValue(tile.Id, out var fb)) layered.Children.Add(BuildFeedbackOverlay(fb));
        else if (live.RunningTiles.Contains(tile.Id)) layered.Children.Add(BuildRunningOverlay());

        var button = new Button
        {
            Content = layered,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(12),
            Background = PageKit.Brush("HQSoftCardBrush"),
            BorderBrush = PageKit.Brush("HQSoftCardStrokeBrush"),
            BorderThickness = new Thickness(1),
        };
        AutomationProperties.SetAutomationId(button, "quick-tile-" + tile.Id);
        AutomationProperties.SetName(button, tile.Name + ", " + tile.Subtitle(live.BotName(tile.Bot)));
        if (missingReason != null) AutomationProperties.SetItemStatus(button, "Unavailable");
        // Unlike the live card, the tap goes to the supplied delegate rather than to
        // LiveCardActions.OpenTile.
        button.Click += (_, _) => onClick();
        return button;
    }

    // ----- shared small primitives --------------------------------------------

    public static Border BuildBadgePill(string text, bool urgent) => new()
    {
        Padding = new Thickness(7, 2, 7, 2),
        CornerRadius = new CornerRadius(10),
        VerticalAlignment = VerticalAlignment.Center,
        Background = urgent ? PageKit.Solid(PageKit.Red) : PageKit.AccentWash(0.16),
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = urgent ? new SolidColorBrush(Colors.White) : PageKit.Accent },
    };

    // The card header: a rounded tile with a glyph, the name, and a count/state badge.
    private static Grid CardHeader(string title, string glyph, Windows.UI.Color tint, string? badgeText, bool urgent)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(SmallTileBadge(glyph, tint));
        var name = new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);
        // A null or empty badge text omits the badge; callers pass null to hide a zero count.
        if (!string.IsNullOrEmpty(badgeText))
        {
            var badge = BuildBadgePill(badgeText!, urgent);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }
        return grid;
    }

    /// <summary>
    /// The square tinted tile behind a card header's glyph, also used for the group-chat fallback
    /// face.
    /// </summary>
    private static Border SmallTileBadge(string glyph, Windows.UI.Color tint) => new()
    {
        Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = PageKit.Solid(tint), VerticalAlignment = VerticalAlignment.Center,
        Child = new FontIcon { Glyph = glyph, FontSize = 12, Foreground = new SolidColorBrush(Colors.White) },
    };

    /// <summary>
    /// The tag background is the tint at alpha 36 of 255, about 14 percent, with the full tint on
    /// the text, so one colour value gives a soft fill and readable text.
    /// </summary>
    private static Border BuildSmallTag(string text, Windows.UI.Color tint) => new()
    {
        Padding = new Thickness(6, 2, 6, 2),
        CornerRadius = new CornerRadius(6),
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, tint.R, tint.G, tint.B)),
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = PageKit.Solid(tint) },
    };

    /// <summary>
    /// A null or empty label gives an icon-only pill. The accessible name is always set, so screen
    /// readers still hear a name.
    /// </summary>
    private static Button QuickPill(string glyph, string? label, string accessibleName, bool enabled, Action onClick)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 11 });
        if (!string.IsNullOrEmpty(label)) stack.Children.Add(new TextBlock { Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold });
        var button = new Button
        {
            Content = stack,
            Padding = new Thickness(8, 3, 8, 3),
            MinHeight = 24,
            CornerRadius = new CornerRadius(12),
            IsEnabled = enabled,
        };
        AutomationProperties.SetName(button, accessibleName);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The tooltip and the accessible name share one string, so hover text and screen-reader text
    /// match.
    /// </summary>
    private static Button SmallIconButton(string glyph, string tip, Action onClick)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 11 },
            Width = 26, Height = 26, Padding = new Thickness(0), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        // Transparent, borderless and 26 px square, so it sits inside headers and rows without
        // adding a frame.
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => onClick();
        return button;
    }

    // Per-tile feedback pill ("✓ …" / "! …").
    internal static Border BuildFeedbackOverlay(FavoritesLiveModel.TileFeedback fb) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Padding = new Thickness(7, 2, 7, 2),
        CornerRadius = new CornerRadius(10),
        Background = PageKit.Solid(fb.Ok ? PageKit.Green : PageKit.Red),
        IsHitTestVisible = false,
        Child = new TextBlock { Text = (fb.Ok ? "✓ " : "! ") + fb.Message, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White), MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis },
    };

    /// <summary>
    /// Top-right spinner for a tile whose action is running. Like the feedback pill, it ignores hit
    /// testing, so taps on that corner still reach the card underneath.
    /// </summary>
    internal static Border BuildRunningOverlay() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Padding = new Thickness(4),
        CornerRadius = new CornerRadius(10),
        Background = PageKit.Brush("SolidBackgroundFillColorBaseBrush"),
        IsHitTestVisible = false,
        Child = new ProgressRing { IsActive = true, Width = 14, Height = 14 },
    };
}
