using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Taltedex.Core.Bots;
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.Settings;
using IxdaZo.Shell;
using Microsoft.UI.Xaml.Media.Animation;
using Task = System.Threading.Tasks.Task;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// The Tasks board. Queries come from the core; only controls live
/// here. Lists favor scanning, so rows do not use the board-card chrome.
/// </summary>
public sealed partial class TasksPage : Page, IKeyRefreshing
{
    /// <summary>One row for one task. Done rows keep their final state.</summary>
    private FrameworkElement RowView(
        TodoTask task,
        TodoGroupKind kind,
        DateTimeOffset now,
        bool arranging = false,
        bool allowDayDrag = false)
    {
        // The body is built first because its accessible name is copied onto the focus wrapper
        // below.
        var body = RowBody(task, kind, now, arranging, allowDayDrag);
        // Keyboard users activate the row with Enter or Space. A
        // ContentControl supplies focus and press behavior without adding a
        // second nested tab stop.
        var focus = new ContentControl
        {
            Content = body,
            IsTabStop = true,
            UseSystemFocusVisuals = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        AutomationProperties.SetAutomationId(focus, $"tasks.key.{task.Id}");
        // The wrapper is what takes keyboard focus, so it carries the row's spoken name; otherwise
        // a screen reader would announce an unnamed control.
        AutomationProperties.SetName(focus, AutomationProperties.GetName(body));
        focus.KeyDown += (_, e) =>
        {
            // Any other key is left unhandled so it keeps its normal routing.
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Space))
                return;
            e.Handled = true;
            // This mirrors the surface's Tapped handlers: picking mode toggles the pick, otherwise
            // the task opens.
            if (_selection.Active)
                TogglePicked(task.Id);
            else
                OpenTask(task.Id);
        };
        return focus;
    }

    private FrameworkElement RowBody(
        TodoTask task,
        TodoGroupKind kind,
        DateTimeOffset now,
        bool arranging,
        bool allowDayDrag)
    {
        // The computed row summary supplies Steps, Repeats, Tags, When, Late, Note, Dot and Tone
        // for everything below.
        var row = TodoViews.Row(task, kind, now, Zone, PageKit.BotName);

        var grid = new Grid
        {
            ColumnSpacing = 12
        };
        // Column 0 holds the done or pick circle, and column 1 takes the remaining width for the
        // title block.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A narrow pane wraps calm rows instead of laying them out as a table.
        var table = ActualWidth <= 0
            || TasksNavigationLayout.ShouldUseTable(
                true,
                PaneWidthForSidebar() - (_sidebar.Visibility == Visibility.Visible ? 216 : 0));
        // Before the page is laid out, ActualWidth is 0 and the table layout is the default. When
        // the sidebar is visible, 216 is taken from the pane width, so a pane of 900 is tested as
        // 684.
        grid.Padding = new Thickness(6, table ? 5 : 6, 8, table ? 5 : 6);
        // Table rows add date and owner columns (2 and 3); compact rows add a single side column
        // (2).
        if (table)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        // In picking mode the done circle is replaced by a pick circle, so tapping it cannot
        // complete a task by mistake.
        grid.Children.Add(_selection.Active
            ? PickCircle(task)
            : Circle(task, () => ToggleDone(task)));

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            FontSize = table ? 14 : 15,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Only open tasks show a priority mark. If PriorityColor gives no color, the mark falls
        // back to red.
        if (!task.IsDone && TodoViews.PriorityMark(task.Priority) is { } mark)
        {
            title.Inlines.Add(new Run
            {
                Text = mark + " ",
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeService.Ink(PriorityColor(task.Priority) ?? PageKit.Red)
            });
        }
        title.Inlines.Add(new Run
        {
            Text = task.Title.Length > 0 ? task.Title : "Untitled Task",
            Foreground = task.IsDone ? PageKit.Secondary : PageKit.Brush("TextFillColorPrimaryBrush")
        });
        // The accessible name below turns a value such as 2/5 into "2 of 5 steps".
        if (row.Steps is { } steps)
        {
            title.Inlines.Add(new Run
            {
                Text = $"   ☰ {steps}",
                FontSize = 12,
                Foreground = PageKit.Secondary
            });
        }
        if (row.Repeats)
        {
            title.Inlines.Add(new Run
            {
                Text = "  ↻",
                FontSize = 12,
                Foreground = PageKit.Secondary
            });
        }
        // Each tag becomes its own accent-colored run after the title, so tags wrap together with
        // the title text.
        foreach (var tag in row.Tags)
        {
            title.Inlines.Add(new Run
            {
                Text = "  #" + tag,
                FontSize = 12,
                Foreground = PageKit.Accent
            });
        }
        text.Children.Add(title);
        // Without a store there is no goal, and neither layout shows a goal mark.
        var goal = _store is { } sg ? GoalViews.MarkGoal(task, sg.Goals) : null;
        if (table)
        {
            var statusText = CalmStatusLabel(task, row);
            var details = CalmDetailText(task, row);
            // The subtitle is only added when there is something to show, and the separator only
            // appears when both the status and the details are present.
            if (statusText is not null || details.Length > 0)
            {
                var subtitle = new TextBlock
                {
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                if (statusText is not null)
                {
                    subtitle.Inlines.Add(new Run
                    {
                        Text = statusText,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeService.Ink(ToneColor(row.Tone))
                    });
                    if (details.Length > 0)
                        subtitle.Inlines.Add(new Run { Text = "  ·  ", Foreground = PageKit.Tertiary });
                }
                if (details.Length > 0)
                    subtitle.Inlines.Add(new Run { Text = details, Foreground = PageKit.Secondary });
                text.Children.Add(subtitle);
            }
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            var dates = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Late dates use the critical color in both layouts.
            if (row.When is { } when)
                dates.Children.Add(PageKit.Text(when, 12.5,
                    color: row.Late ? PageKit.Critical : PageKit.Secondary));
            if (goal is not null)
                dates.Children.Add(GoalMarkView(goal, task.IsDone));
            Grid.SetColumn(dates, 2);
            grid.Children.Add(dates);
            // Each row is its own grid, so the Auto owner column is sized per row. MinWidth gives
            // it a common floor.
            var ownerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 96
            };
            if (task.Helper is { } helper)
            {
                ownerPanel.Children.Add(PageKit.Face(helper, 18));
                // A bot-only task shows just the bot's name. A shared task reads "You & " plus the
                // name, and a task with no helper reads "You".
                var owner = task.WhoKind == TodoWho.Bot ? PageKit.BotName(helper) : "You & " + PageKit.BotName(helper);
                ownerPanel.Children.Add(PageKit.Text(owner, 12.5, color: PageKit.Secondary));
            }
            else
            {
                ownerPanel.Children.Add(PageKit.Text("You", 12.5, color: PageKit.Secondary));
            }
            Grid.SetColumn(ownerPanel, 3);
            grid.Children.Add(ownerPanel);
        }
        else
        {
            // The compact layout has no subtitle. It shows the row note beneath the title, tinted
            // by the row tone.
            if (row.Note is { } note)
                text.Children.Add(PageKit.Text(note, 12,
                    color: ThemeService.Ink(ToneColor(row.Tone))));
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var side = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (row.When is { } whenText)
                side.Children.Add(PageKit.Text(whenText, 12,
                    color: row.Late ? PageKit.Critical : PageKit.Secondary));

            if (goal is not null)
                side.Children.Add(GoalMarkView(goal, task.IsDone));

            if (task.Helper is { } facedBot)
            {
                // A face with a corner dot for a bot that needs you.
                var marked = new Grid { Width = 22, Height = 22 };
                marked.Children.Add(PageKit.Face(facedBot, 22));
                // The corner dot is green for "ready" and red for "question". Any other tone value
                // is blue.
                if (row.Dot is { } tone)
                {
                    marked.Children.Add(new Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Fill = PageKit.Solid(
                            tone == "ready" ? PageKit.Green
                                : tone == "question" ? PageKit.Red
                                    : PageKit.Blue),
                        Stroke = PageKit.Brush("LayerFillColorDefaultBrush"),
                        StrokeThickness = 1
                    });
                }
                side.Children.Add(marked);
            }

            Grid.SetColumn(side, 2);
            grid.Children.Add(side);
        }

        // The current _selected row gets an accent wash. The hover handlers re-check _selected
        // when they run, so they never clear that wash.
        var selected = _selected == task.Id;
        var surface = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(6),
            Background = selected
                ? PageKit.AccentWash(0.14)
                : PageKit.Solid(Colors.Transparent)
        };
        // List rows are scanned before they are acted on; they must read as
        // one flat surface rather than card-on-card.
        AutomationProperties.SetName(surface,
            $"{task.Title}. " + string.Join(", ", new[] { row.When, row.Steps is null ? null : row.Steps.Replace("/", " of ") + " steps", row.Note, goal is null ? null : GoalViews.MarkWords(goal) }.OfType<string>()));
        // The automation id includes the task id, so every row can be told apart.
        AutomationProperties.SetAutomationId(surface, $"tasks.row.{task.Id}");
        surface.PointerEntered += (_, _) =>
        {
            if (_selected != task.Id)
                surface.Background = PageKit.Brush(
                    "SubtleFillColorSecondaryBrush");
        };
        surface.PointerExited += (_, _) =>
        {
            if (_selected != task.Id)
                surface.Background = PageKit.Solid(Colors.Transparent);
        };
        // Picking mode returns early, so the row has no context menu, does not open on tap, and
        // cannot be arranged or dragged.
        if (_selection.Active)
        {
            var picked = _selection.IsPicked(task.Id);
            // An unpicked row reports an empty item status rather than a "not selected" label.
            AutomationProperties.SetItemStatus(surface, picked ? "Selected" : "");
            surface.Tapped += (_, _) => TogglePicked(task.Id);
            return surface;
        }
        surface.Tapped += (_, _) => OpenTask(task.Id);
        surface.ContextFlyout = RowMenu(task);
        // Arranging takes precedence over day dragging. Done tasks are never offered for day
        // dragging.
        if (arranging)
        {
            AllowArrange(surface, task);
        }
        else if (allowDayDrag && !task.IsDone)
        {
            surface.CanDrag = true;
            surface.DragStarting += (_, e) =>
            {
                // _dragging records which task is in flight while the drag runs, and DropCompleted
                // clears it whether or not the drop succeeds.
                _dragging = task.Id;
                // The payload is the task id prefixed with "hq-task:", offered as a move rather
                // than a copy.
                e.Data.SetText("hq-task:" + task.Id);
                e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            };
            surface.DropCompleted += (_, _) => _dragging = null;
        }
        return surface;
    }
}
