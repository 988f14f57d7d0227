/*
 * Draws a paged seven-day strip and reports paging, day picks and task drops to the hosting page
 * through callbacks. The constructor builds the fixed chrome once: the range title, the Today
 * pill, the previous and next buttons, and a seven-column grid. Render rebuilds every tile and the
 * button states, so the page must call it after each callback before the strip shows any change.
 * WeekOffset and PickedDay are written by Render and by the Today and paging buttons, but a tile
 * click only reports a key. A dropped task's id comes from the page's in-flight drag, or else from
 * a text payload that starts with DragPrefix.
 */
using System;
using System.Collections.Generic;
using Taltedex.Core.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// Upcoming's week navigation + the 7 clickable day tiles. The tiles double
/// as a mini-agenda — each shows its local date and a dot when tasks are due that day — and as
/// drag targets, so dropping a task onto a day hands it to <see cref="OnDropTaskOnDay"/>.
///
/// Offset 0 is the current week; each tile's data is its actual local date.
/// Owns no state beyond rendering; <see cref="OnWeekOffsetChanged"/>/<see cref="OnPickDay"/> let
/// the page rebuild its lanes, and <see cref="OnDropTaskOnDay"/> the reschedule.
/// </summary>
internal sealed class TodoWeekStripView : UserControl
{
    /// <summary>
    /// Whole weeks past today. Render's clamp and the paging guards keep it within 0 to
    /// MaxWeekOffset.
    /// </summary>
    public int WeekOffset { get; private set; }

    /// <summary>Local day key currently isolated, or null.</summary>
    public string? PickedDay { get; private set; }

    public Action<int>? OnWeekOffsetChanged { get; set; }
    /// <summary>
    /// Gets a day key, or null to clear the isolation.
    /// </summary>
    public Action<string?>? OnPickDay { get; set; }

    /// <summary>Set by the page while a chip drag is in flight.</summary>
    public Func<string?>? GetDraggingTaskId { get; set; }

    /// <summary>(task id, the tile's local start of day).</summary>
    public Action<string, DateTimeOffset>? OnDropTaskOnDay { get; set; }

    /// <summary>Hard clamp for paging ahead; the next button is disabled at the ceiling.</summary>
    public const int MaxWeekOffset = 52;

    /// <summary>Prefix of the text payload a dragged task carries.</summary>
    public const string DragPrefix = "hq-task:";

    /// <summary>
    /// Fixes day and month names to English whatever the user's culture, so tile labels, automation
    /// names and drag captions are always English.
    /// </summary>
    private static readonly System.Globalization.CultureInfo En = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    private readonly StackPanel _root = new() { Spacing = 8 };
    private readonly TextBlock _rangeTitle = Text("", 13, bold: true);
    private readonly Button _todayPill;
    private readonly Button _prevBtn = new()
    {
        Content = new FontIcon { Glyph = "\uE76B", FontSize = 12 },
        Style = Style("QuietButtonStyle"),
        Padding = new Thickness(6, 4, 6, 4)
    };
    private readonly Button _nextBtn = new()
    {
        Content = new FontIcon { Glyph = "\uE76C", FontSize = 12 },
        Style = Style("QuietButtonStyle"),
        Padding = new Thickness(6, 4, 6, 4)
    };
    private readonly Grid _daysGrid = new() { ColumnSpacing = 4 };

    public TodoWeekStripView()
    {
        IsTabStop = false;
        Margin = new Thickness(0, 4, 0, 8);
        AutomationProperties.SetAutomationId(this, "tasks.upcoming.week-strip");

        // Resets both the offset and the pick locally, then invokes the week callback before the
        // day callback.
        _todayPill = Quiet("Today", () =>
        {
            WeekOffset = 0;
            PickedDay = null;
            OnWeekOffsetChanged?.Invoke(0);
            OnPickDay?.Invoke(null);
        });
        _todayPill.Padding = new Thickness(8, 2, 8, 2);
        AutomationProperties.SetAutomationId(_todayPill, "tasks.upcoming.today-pill");

        AutomationProperties.SetName(_prevBtn, "Previous Week");
        AutomationProperties.SetAutomationId(_prevBtn, "tasks.upcoming.prev-week");
        _prevBtn.Click += (_, _) =>
        {
            // IsEnabled only changes in the next Render, so this guard keeps the offset in range
            // on clicks that arrive before then.
            if (WeekOffset <= 0) return;
            WeekOffset--;
            OnWeekOffsetChanged?.Invoke(WeekOffset);
        };

        AutomationProperties.SetName(_nextBtn, "Next Week");
        AutomationProperties.SetAutomationId(_nextBtn, "tasks.upcoming.next-week");
        _nextBtn.Click += (_, _) =>
        {
            // At 52 the click returns without raising the callback; at 51 it moves to 52 and
            // reports it.
            if (WeekOffset >= MaxWeekOffset) return;
            WeekOffset++;
            OnWeekOffsetChanged?.Invoke(WeekOffset);
        };

        var nav = new Grid { ColumnSpacing = 6 };
        // The title's star column takes the spare width, and the Auto column fits the three
        // controls.
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _rangeTitle.VerticalAlignment = VerticalAlignment.Center;
        nav.Children.Add(_rangeTitle);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        controls.Children.Add(_todayPill);
        controls.Children.Add(_prevBtn);
        controls.Children.Add(_nextBtn);
        Grid.SetColumn(controls, 1);
        nav.Children.Add(controls);

        // Seven equal star columns give every tile the same width.
        for (var i = 0; i < 7; i++) _daysGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _root.Children.Add(nav);
        _root.Children.Add(_daysGrid);

        Content = new Border
        {
            Padding = new Thickness(10, 8, 10, 10),
            CornerRadius = new CornerRadius(10),
            Background = Brush("HQSoftCardBrush"),
            BorderBrush = Brush("HQSoftCardStrokeBrush"),
            BorderThickness = new Thickness(1),
            Child = _root
        };
    }

    public void Render(int weekOffset, string? pickedDay, IReadOnlySet<string> busyDays, DateTimeOffset now, TimeZoneInfo zone)
    {
        // A request of 60 becomes 52 and a request of -3 becomes 0, so the buttons and tiles never
        // go past the ceiling.
        WeekOffset = Math.Clamp(weekOffset, 0, MaxWeekOffset);
        PickedDay = pickedDay;

        var today = TodoDates.LocalDay(now, zone);
        // The first tile is today's local day moved seven days per offset step: offset 2 starts
        // the row 14 days after today.
        var monday = today.AddDays(WeekOffset * 7);

        var weekStarts = new List<DateTimeOffset>(7);
        // Each tile keeps its start of day in zone, and that instant is what a drop passes to
        // OnDropTaskOnDay.
        for (var i = 0; i < 7; i++) weekStarts.Add(TodoDates.StartOfDay(monday.AddDays(i), zone));
        _rangeTitle.Text = TodoViews.WeekRangeTitle(weekStarts, zone);

        _prevBtn.IsEnabled = WeekOffset > 0;
        _nextBtn.IsEnabled = WeekOffset < MaxWeekOffset;

        // The pill only shows when there is something to reset: another week is shown or a day is
        // picked.
        _todayPill.Visibility = (WeekOffset != 0 || pickedDay is not null) ? Visibility.Visible : Visibility.Collapsed;

        // Tiles and their handlers are rebuilt from scratch, so old closures over earlier dates
        // are dropped.
        _daysGrid.Children.Clear();
        var todayKey = TodoViews.DayKey(today);
        for (var col = 0; col < 7; col++)
        {
            var weekDateStart = weekStarts[col];
            var local = TodoDates.LocalDay(weekDateStart, zone);
            var key = TodoViews.DayKey(local);
            // Only a tile in the current week can match today's key, so other weeks have no today
            // highlight.
            var isToday = key == todayKey;
            // A picked key outside this week matches no tile.
            var isPicked = key == pickedDay;
            var hasTasks = busyDays.Contains(key);

            var dayStack = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
            // The colour order is picked, then today, then the secondary brush.
            dayStack.Children.Add(new TextBlock
            {
                Text = local.ToString("ddd", En).ToUpperInvariant(),
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = isPicked ? Brush("TextOnAccentFillColorPrimaryBrush") : isToday ? Accent : Secondary,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            dayStack.Children.Add(new TextBlock
            {
                Text = local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 14,
                FontWeight = (isToday || isPicked) ? FontWeights.Bold : FontWeights.SemiBold,
                Foreground = isPicked ? Brush("TextOnAccentFillColorPrimaryBrush") : isToday ? Accent : Brush("TextFillColorPrimaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            // The dot is always added and only turns transparent when there are no tasks, so every
            // tile keeps the same height.
            dayStack.Children.Add(new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = hasTasks
                    ? (isPicked ? Brush("TextOnAccentFillColorPrimaryBrush") : Accent)
                    : Solid(Microsoft.UI.Colors.Transparent),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            // This background is saved so that the drag handlers can restore it after a hover.
            var normalBg = isPicked ? Brush("AccentFillColorDefaultBrush") : isToday ? AccentWash(0.10) : Solid(Microsoft.UI.Colors.Transparent);
            var tile = new Border
            {
                Child = dayStack,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4, 6, 4, 6),
                Background = normalBg,
                BorderThickness = new Thickness(1),
                BorderBrush = Solid(Microsoft.UI.Colors.Transparent),
                AllowDrop = true
            };

            var capturedKey = key;
            var capturedDay = weekDateStart;
            var btn = new Button
            {
                Content = tile,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Style = Style("QuietButtonStyle")
            };
            AutomationProperties.SetName(btn, local.ToString("dddd, MMMM d", En) + (hasTasks ? ", has tasks" : ""));
            AutomationProperties.SetAutomationId(btn, "tasks.upcoming.day." + key);
            // Clicking the picked tile again sends null, which acts as a toggle. PickedDay is read
            // when the click happens, not when the tile is built.
            btn.Click += (_, _) => OnPickDay?.Invoke(PickedDay == capturedKey ? null : capturedKey);

            tile.DragOver += (_, e) =>
            {
                // When there is no drag id from the page and no text in the data, the handler
                // returns without setting AcceptedOperation, so the tile refuses the drop and
                // shows no highlight.
                var drag = GetDraggingTaskId?.Invoke();
                if (drag is null && !e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
                e.AcceptedOperation = DataPackageOperation.Move;
                e.DragUIOverride.Caption = "Move to " + local.ToString("ddd, MMM d", En);
                e.DragUIOverride.IsCaptionVisible = true;
                // The hover wash of 0.20 is stronger than today's 0.10, so a hovered today tile
                // still changes visibly.
                tile.BorderBrush = Accent;
                tile.Background = AccentWash(0.20);
                e.Handled = true;
            };
            // Puts back the border and the background that Render chose.
            tile.DragLeave += (_, _) =>
            {
                tile.BorderBrush = Solid(Microsoft.UI.Colors.Transparent);
                tile.Background = normalBg;
            };
            tile.Drop += async (_, e) =>
            {
                // The highlight is cleared first, so the tile looks normal again whether or not
                // the drop is used.
                tile.BorderBrush = Solid(Microsoft.UI.Colors.Transparent);
                tile.Background = normalBg;
                // The page's drag id wins, and the text payload is only read when the page reports
                // none.
                var id = GetDraggingTaskId?.Invoke();
                if (id is null && e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                {
                    try
                    {
                        var text = await e.DataView.GetTextAsync();
                        // For example, "hq-task:42" gives "42". A bare prefix or any other text
                        // leaves id null.
                        if (text.StartsWith(DragPrefix, StringComparison.Ordinal) && text.Length > DragPrefix.Length)
                            id = text[DragPrefix.Length..];
                    }
                    catch { }
                }
                // With no usable id the event stays unhandled and nothing is rescheduled.
                if (string.IsNullOrEmpty(id)) return;
                e.Handled = true;
                // Passes the tile's start-of-day instant in zone, captured when the tile was
                // built.
                OnDropTaskOnDay?.Invoke(id, capturedDay);
            };

            // Puts each tile button in its own column, left to right in date order.
            Grid.SetColumn(btn, col);
            _daysGrid.Children.Add(btn);
        }
    }
}
