/*
 * Shows token, session and estimated-cost usage for a chosen number of days, rebuilding the whole
 * page body from the model on every render instead of updating controls in place. Shown builds or
 * reuses a UsagePageModel for the current client and subscribes to its Changed event. Queue folds
 * bursts of changes into a single low-priority Render. Render chooses between loading, error, a
 * wide dashboard and a narrow list, and both layouts send the period choice back through SetDays.
 * The chart's tokens/sessions switch and hovered day live in page fields, so they survive each
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core;
using Taltedex.Core.Insights;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Insights;

/// <summary>More → Usage: tokens, sessions and estimated cost for the chosen period.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class UsagePage : InsightsPage, IKeyRefreshing
{
    /// <summary>
    /// Null until the first Shown that has a client; every handler below reaches the model through
    /// ?. so it does nothing before then.
    /// </summary>
    private UsagePageModel? _model;
    /// <summary>
    /// The client the current model was built for, so a change of client on a later Shown can be
    /// detected.
    /// </summary>
    private TaltedexClient? _client;
    /// <summary>
    /// The last layout decision (width of at least 740), kept so width changes only re-render when
    /// they cross that threshold.
    /// </summary>
    private bool _wide;
    /// <summary>
    /// True while a render is already waiting on the dispatcher, so further Changed events don't
    /// queue more.
    /// </summary>
    private bool _queued;
    /// Sessions instead of tokens, for the daily chart.
    private bool _sessions;
    /// The day under the pointer on the daily chart, if any.
    private UsageReport.Day? _hovered;

    public UsagePage()
    {
        AutomationProperties.SetAutomationId(this, "more-usage.page");
        BarActions.Children.Add(Kit.BarButton("\uE72C", "Refresh", () => _model?.ReadAsync()));
        KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(CommandCenterPage.Accel(Windows.System.VirtualKey.R, Windows.System.VirtualKeyModifiers.Control, () => _model?.ReadAsync()));
        // Re-renders only when the width crosses 740 in either direction: going from 739 to 741
        // rebuilds the page, while going from 800 to 900 does nothing.
        SizeChanged += (_, e) =>
        {
            var wide = e.NewSize.Width >= 740;
            if (wide != _wide) { _wide = wide; Render(); }
        };
    }

    protected override void Shown()
    {
        // With no client there is nothing to load, so the page keeps whatever body it already has.
        if (Client is not { } c) return;
        // The model is kept across visits to the page and is replaced only when the client differs
        // from the one it was created with.
        if (_model is null || _client != c)
        {
            _client = c;
            _model = new UsagePageModel(new CommandCenterApi(c.Session));
            _model.Changed += Queue;
        }
        // Width is read directly here so the first render uses the right layout without waiting
        // for a SizeChanged event.
        _wide = ActualWidth >= 740;
        // Rendering comes before Appear, so the model's current state is on screen right away.
        Render();
        _model.Appear();
    }

    public void KeyRefresh() => _model?.ReadAsync();

    /// <summary>
    /// Coalesces model changes into one deferred rebuild.
    /// </summary>
    private void Queue()
    {
        // Any number of Changed events that arrive before the queued callback runs lead to only
        // one Render.
        if (_queued) return;
        _queued = true;
        // The flag is cleared before Render runs, so a change raised during or after the render
        // queues a fresh one.
        Ui.TryEnqueue(DispatcherQueuePriority.Low, () => { _queued = false; Render(); });
    }

    private void Render()
    {
        // Until Shown has created a model there is nothing to draw.
        if (_model is not { } m) return;
        // Arm order matters. Loading and Failed take precedence over layout, and the wide layout
        // also needs Usage, so a wide page with no report yet falls back to the list.
        SetBody(m.State switch
        {
            UsagePageModel.Load.Loading => Kit.Loading("Loading Usage…", m.Retry),
            UsagePageModel.Load.Failed f => Kit.Error("Couldn’t Load Usage", f.Reason, m.Retry),
            _ when _wide && m.Usage is not null => Dashboard(m, m.Usage),
            _ => List(m),
        });
    }

    /// <summary>
    /// The narrow layout: a period row, an optional refresh-failed row, then totals, the chart and
    /// the lists when a report exists.
    /// </summary>
    private ScrollViewer List(UsagePageModel m)
    {
        var panel = Kit.Column(out var col, Kit.ReadableWidth);
        AutomationProperties.SetAutomationId(panel, "more-usage.list");
        var period = new ComboBox { MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
        foreach (var n in UsageFormat.Periods) period.Items.Add(new ComboBoxItem { Content = $"{n} Days", Tag = n });
        // Gives -1, meaning no selection, if m.Days is not one of the offered periods. It is set
        // before the handler is attached, so this initial selection never calls SetDays.
        period.SelectedIndex = Array.IndexOf(UsageFormat.Periods, m.Days);
        // Only items carrying an int Tag call SetDays, and every item built above has one.
        period.SelectionChanged += (_, _) => { if (period.SelectedItem is ComboBoxItem { Tag: int n }) m.SetDays(n); };
        AutomationProperties.SetName(period, "Period");
        AutomationProperties.SetAutomationId(period, "more-usage.period");
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Kit.Text("Period", 14, false, false, true) } };
        if (m.Busy) heading.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
        var row = new Grid { Padding = new Microsoft.UI.Xaml.Thickness(16, 6, 8, 6), MinHeight = 44 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(heading);
        Grid.SetColumn(period, 1);
        row.Children.Add(period);
        col.Children.Add(Kit.Section(null, [row]));
        if (m.RefreshFailed)
            col.Children.Add(Kit.Section(null, [RefreshFailedRow(m)]));
        // Without a report, only the period row (and the failure row, if there is one) is shown.
        if (m.Usage is not { } usage)
            return panel;
        if (usage.IsEmpty)
        {
            var empty = Kit.Empty("\uE9D2", "No Usage Yet", "Usage shows up after your bots have worked.");
            AutomationProperties.SetAutomationId(empty, "more-usage.empty");
            empty.Margin = new Microsoft.UI.Xaml.Thickness(0, 24, 0, 24);
            col.Children.Add(empty);
            return panel;
        }

        var totals = new Grid { ColumnSpacing = 8, Padding = new Microsoft.UI.Xaml.Thickness(16, 12, 16, 12) };
        // Each tile adds one star column and is placed in the column just added, so the three
        // tiles share the width equally.
        foreach (var (title, value, metric) in new[]
        {
            ("Tokens", UsageFormat.Compact(usage.Tokens), "tokens"),
            ("Sessions", usage.Sessions is { } s ? UsageFormat.Compact(s) : "—", "sessions"),
            ("Est. Cost", UsageFormat.Cost(usage.Cost), "cost"),
        })
        {
            totals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var stat = Kit.Text(value, 22, false, true, false);
            var cell = new StackPanel { Spacing = 3, Children = { stat, Kit.Text(title, 12, true, false, true) } };
            // The screen-reader name spells out the abbreviated cost title and appends the value,
            // for example "Estimated cost, " followed by the formatted cost.
            AutomationProperties.SetName(cell, (title == "Est. Cost" ? "Estimated cost" : title) + ", " + value);
            AutomationProperties.SetAutomationId(cell, "more-usage.tile." + metric);
            Grid.SetColumn(cell, totals.ColumnDefinitions.Count - 1);
            totals.Children.Add(cell);
        }
        col.Children.Add(Kit.Section(null, [totals]));

        // The chart is shown only when there are daily points; this narrow version shows tokens
        // unsplit with about four axis ticks.
        if (usage.Daily.Count > 0)
            col.Children.Add(Kit.Section("Daily Tokens", [new UsageChart(usage, false, split: false, dayFormat: "MMM d", desiredTicks: 4) { Height = 190, Margin = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8) }]));

        if (usage.Models.Count > 0)
        {
            // Only the first twelve models are listed, in the order the report gives them.
            var rows = usage.Models.Take(12).Select(r =>
            {
                var row = Kit.Row(r.Id, UsageFormat.Compact(r.Tokens), UsageFormat.ModelLine(r));
                AutomationProperties.SetName(row, r.Id + ", " + UsageFormat.Compact(r.Tokens) + " tokens" + ", " + UsageFormat.Sessions(r.Sessions));
                return (UIElement)row;
            });
            col.Children.Add(Kit.Section("By Model", rows));
        }

        if (usage.Skills.Count > 0)
            col.Children.Add(Kit.Section("Top Skills", usage.Skills.Take(12).Select(r => (UIElement)Kit.Row(r.Id, UsageFormat.Actions(r.Count)))));

        return panel;
    }

    /// The refresh-failed message with a Try Again button.
    private static Microsoft.UI.Xaml.FrameworkElement RefreshFailedRow(UsagePageModel m)
    {
        var retry = new Button { Content = "Try Again" };
        retry.Click += (_, _) => m.Retry();
        var row = Kit.Row(m.RefreshFailedText, trailing: retry);
        AutomationProperties.SetAutomationId(row, "more-usage.refresh-failed");
        return row;
    }

    /// The wide layout: the headline, a row of tiles (tokens, sessions, estimated cost, busiest day), the daily chart card, and the model and skill cards side by side.
    private Microsoft.UI.Xaml.FrameworkElement Dashboard(UsagePageModel m, UsageReport usage)
    {
        if (usage.IsEmpty)
        {
            var empty = new Microsoft.UI.Xaml.Controls.Grid { Padding = new Microsoft.UI.Xaml.Thickness(14, 4, 14, 20) };
            empty.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            empty.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            AutomationProperties.SetAutomationId(empty, "more-usage.dashboard");
            empty.Children.Add(Headline(m));
            var blank = Kit.Empty("\uE9D2", "No Usage Yet", "Usage shows up after your bots have worked.");
            AutomationProperties.SetAutomationId(blank, "more-usage.empty");
            Microsoft.UI.Xaml.Controls.Grid.SetRow(blank, 1);
            empty.Children.Add(blank);
            return empty;
        }
        var panel = new StackPanel { Spacing = 10, Padding = new Microsoft.UI.Xaml.Thickness(14, 4, 14, 20) };
        // Horizontal scrolling is off, so the tile row and the cards are laid out to the page
        // width rather than growing sideways.
        var page = new ScrollViewer { Content = panel, HorizontalScrollMode = ScrollMode.Disabled };
        AutomationProperties.SetAutomationId(page, "more-usage.dashboard");

        panel.Children.Add(Headline(m));

        // Peak may be null; the Busiest Day tile then shows a dash and no note.
        var peak = usage.Peak;
        var total = CommandCenterPage.DashTile("Tokens", UsageFormat.Compact(usage.Tokens), default, note: usage.TokensNote);
        AutomationProperties.SetAutomationId(total, "more-usage.tile.tokens");
        var sessions = CommandCenterPage.DashTile("Sessions", usage.Sessions is { } s ? UsageFormat.Compact(s) : "—", default, note: usage.SessionsNote);
        AutomationProperties.SetAutomationId(sessions, "more-usage.tile.sessions");
        var cost = CommandCenterPage.DashTile("Estimated Cost", UsageFormat.Cost(usage.Cost), default, note: usage.CostNote);
        AutomationProperties.SetAutomationId(cost, "more-usage.tile.cost");
        var day = CommandCenterPage.DashTile("Busiest Day", peak?.Date.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture) ?? "—", default, note: peak is not null ? UsageFormat.Compact(peak.Tokens) + " tokens · " + UsageFormat.Sessions(peak.Sessions) : null);
        AutomationProperties.SetAutomationId(day, "more-usage.tile.peak");
        panel.Children.Add(CommandCenterPage.TileRow(total, sessions, cost, day));

        if (usage.Daily.Count > 0)
            panel.Children.Add(ChartCard(usage));

        // Columns are added only for the cards that exist, so a single card spans the full width
        // and two cards split it evenly.
        var lists = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        var cards = new List<UIElement>();
        if (usage.Models.Count > 0) cards.Add(ModelsCard(usage));
        if (usage.Skills.Count > 0) cards.Add(SkillsCard(usage));
        for (var i = 0; i < cards.Count; i++)
        {
            lists.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Microsoft.UI.Xaml.Controls.Grid.SetColumn((Microsoft.UI.Xaml.FrameworkElement)cards[i], i);
            lists.Children.Add(cards[i]);
        }
        if (cards.Count > 0) panel.Children.Add(lists);

        return page;
    }

    /// The period's title and subtitle, a Try Again line when a refresh failed, a spinner while busy, and the period selector pinned right.
    private Microsoft.UI.Xaml.FrameworkElement Headline(UsagePageModel m)
    {
        // Three columns: the text takes the remaining space, and the spinner and selector are
        // auto-sized, so the spinner column takes no space when not busy.
        var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12, Padding = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Spacing = 1 };
        var title = Kit.Text(UsageFormat.Period(m.ShownDays), 18, false, true, true);
        title.FontWeight = FontWeights.Bold;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        left.Children.Add(title);
        left.Children.Add(Kit.Text("Every bot on this gateway, together.", 12, true, false, true));
        if (m.RefreshFailed)
        {
            var note = Kit.Text(m.RefreshFailedText, 11.5, false, false, true);
            note.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Kit.Orange);
            note.VerticalAlignment = VerticalAlignment.Center;
            var retry = new Button { Content = "Try Again" };
            retry.Click += (_, _) => m.Retry();
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { note, retry } };
            AutomationProperties.SetAutomationId(line, "more-usage.refresh-failed");
            left.Children.Add(line);
        }
        row.Children.Add(left);

        // The spinner appears whenever the model reports Busy, including during a refresh while
        // older figures are still shown.
        if (m.Busy)
        {
            var spinner = new ProgressRing { IsActive = true, Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(spinner, 1);
            row.Children.Add(spinner);
        }

        // Each option's value is the day count boxed as object; the callback unboxes it back to
        // int for SetDays.
        var period = Segmented("Period", [.. UsageFormat.Periods.Select(d => ($"{d} Days", (object)d))], m.Days, v => m.SetDays((int)v), 276);
        AutomationProperties.SetAutomationId(period, "more-usage.period");
        // The item status tells assistive technology which period is selected, since the control
        // itself is a group of toggle buttons.
        AutomationProperties.SetItemStatus(period, $"{m.Days} Days");
        period.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(period, 2);
        row.Children.Add(period);
        return row;
    }

    /// A pill segmented control: every option is a toggle button, the selected one checked. Clicking the selected segment
    /// keeps it checked; clicking another picks its value.
    internal static Microsoft.UI.Xaml.FrameworkElement Segmented(string name, IReadOnlyList<(string Label, object Value)> options, object selected, Action<object> pick, double width)
    {
        // The fixed width is split into equal star columns, one for each option.
        var grid = new Microsoft.UI.Xaml.Controls.Grid { Width = width, Padding = new Microsoft.UI.Xaml.Thickness(2), ColumnSpacing = 2 };
        var container = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Background = Kit.Brush("ControlAltFillColorSecondaryBrush"), BorderBrush = Kit.Brush("ControlStrokeColorDefaultBrush"), BorderThickness = new Microsoft.UI.Xaml.Thickness(1), Child = grid };
        for (var i = 0; i < options.Count; i++)
        {
            var (label, value) = options[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Object.Equals compares boxed values by value, so a boxed 30 built here matches a
            // separately boxed 30 passed as selected.
            var on = Equals(value, selected);
            var button = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
            {
                Content = label,
                IsChecked = on,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                FontSize = 11.5,
                Padding = new Microsoft.UI.Xaml.Thickness(5, 2, 5, 2),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                MinHeight = 24,
            };
            // Unselected segments lose their fill and border, so only the checked one looks raised
            // inside the pill.
            if (!on) { button.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent); button.BorderThickness = new Microsoft.UI.Xaml.Thickness(0); }
            // A ToggleButton unchecks itself when clicked again, so IsChecked is forced back to
            // true. Only an unselected segment calls pick. The previously selected segment stays
            // checked until the caller rebuilds the control.
            button.Click += (_, _) => { button.IsChecked = true; if (!on) pick(value); };
            AutomationProperties.SetName(button, label);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }
        AutomationProperties.SetName(container, name);
        return container;
    }

    /// The daily chart card: a read/written legend, or the hovered day's summary, and a tokens/sessions switch in its header.
    private Microsoft.UI.Xaml.FrameworkElement ChartCard(UsageReport usage)
    {
        // Built with the current _sessions choice; the wide chart splits tokens and aims for about
        // eight ticks.
        var chart = new UsageChart(usage, _sessions, split: true, dayFormat: "MMM d", desiredTicks: 8) { Height = 232 };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        // Hovering rebuilds only the header contents through Headers, not the whole page, so the
        // chart itself is not recreated while the pointer moves.
        chart.Hovered += day => { _hovered = day; Headers(); };
        void Headers()
        {
            heading.Children.Clear();
            // A hovered day replaces the legend with that day's date, token count and session
            // count.
            if (_hovered is { } f) { heading.Children.Add(Kit.Text(f.Date.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture) + " · " + UsageFormat.Compact(f.Tokens) + " tokens · " + UsageFormat.Sessions(f.Sessions), 11.5, false, false, false)); return; }
            // The read/written legend applies only to the token view; the sessions view shows no
            // legend at all.
            if (!_sessions) { heading.Children.Add(Key("Read", 1)); heading.Children.Add(Key("Written", 0.45)); }
        }
        // Fills the header once at build time. _hovered persists across renders, so a rebuild
        // while a day is still set shows that day's summary.
        Headers();
        // Switching metric clears the hovered day and re-renders the whole page, so the new card
        // title, chart and legend match the choice.
        var metric = Segmented("Show", [("Tokens", (object)false), ("Sessions", (object)true)], _sessions, v => { _sessions = (bool)v; _hovered = null; Render(); }, 180);
        AutomationProperties.SetAutomationId(metric, "more-usage.metric");
        return CommandCenterPage.DashCard(_sessions ? "Daily Sessions" : "Daily Tokens", chart, heading, metric);
    }

    /// A swatch and its caption, as the inline legend next to "Daily Tokens".
    private static Microsoft.UI.Xaml.FrameworkElement Key(string word, double opacity)
        => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children =
        {
            new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 9, Height = 9, RadiusX = 2, RadiusY = 2, Fill = Kit.Brush("AccentFillColorDefaultBrush"), Opacity = opacity, VerticalAlignment = VerticalAlignment.Center },
            Kit.Text(word, 11.5, true, false, false),
        } };

    /// "By Model": each model's share, by tokens. Capped at twelve.
    private static Microsoft.UI.Xaml.FrameworkElement ModelsCard(UsageReport usage)
    {
        var rows = usage.Models.Take(12).ToList();
        // The floor of 1 avoids dividing by zero when every shown row has zero tokens.
        var top = Math.Max(1, rows.Max(r => r.Tokens));
        // The sum covers every model, including those past the first twelve, so the percentages of
        // shown rows can add up to less than 100.
        var total = Math.Max(1L, usage.Models.Sum(r => r.Tokens));
        var list = new StackPanel { Spacing = 9 };
        foreach (var r in rows)
        {
            // Midpoints round up, so a 12.5% share reads as 13%.
            var pct = (int)Math.Round(r.Tokens / (double)total * 100, MidpointRounding.AwayFromZero);
            var parts = new List<string>();
            // Session and cost parts appear only when present, followed by the percentage, all
            // joined with middle dots.
            if (r.Sessions is { } sessions) parts.Add(UsageFormat.Sessions(sessions));
            if (r.Cost is { } cost) parts.Add(UsageFormat.Cost(cost));
            parts.Add(pct + "% of tokens");
            var row = ShareRow(r.Id, UsageFormat.Compact(r.Tokens), r.Tokens / (double)top, string.Join(" · ", parts));
            AutomationProperties.SetName(row, r.Id + ", " + UsageFormat.Compact(r.Tokens) + " tokens, " + UsageFormat.Sessions(r.Sessions));
            list.Children.Add(row);
        }
        // The header count covers every model, not just the twelve listed.
        return CommandCenterPage.DashCard("By Model", list, Kit.Text(usage.Models.Count + (usage.Models.Count == 1 ? " model" : " models"), 11.5, true, false, false));
    }

    /// "Top Skills": the skills bots used most. Capped at twelve.
    private static Microsoft.UI.Xaml.FrameworkElement SkillsCard(UsageReport usage)
    {
        // Like ModelsCard, this needs a non-empty Skills list. Bars are relative to the most-used
        // skill shown, so the top skill always fills its track.
        var rows = usage.Skills.Take(12).ToList();
        // The floor of 1 keeps the division defined when every count is zero, and each bar then
        // falls to its minimum width.
        var top = Math.Max(1L, rows.Max(r => r.Count));
        var list = new StackPanel { Spacing = 9 };
        foreach (var r in rows)
            list.Children.Add(ShareRow(r.Id, UsageFormat.Actions(r.Count), r.Count / (double)top));
        return CommandCenterPage.DashCard("Top Skills", list, Kit.Text("by how often bots used them", 11.5, true, false, false));
    }

    /// Name on the left, value on the right, a thin bar for the share below, and an optional note.
    private static Microsoft.UI.Xaml.FrameworkElement ShareRow(string name, string value, double share, string? note = null)
    {
        var top = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Kit.Text(name, 13, false, false, false));
        var amount = Kit.Text(value, 13, false, false, false);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(amount, 1);
        top.Children.Add(amount);
        var track = new Microsoft.UI.Xaml.Controls.Grid { Height = 5 };
        track.Children.Add(new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new Microsoft.UI.Xaml.CornerRadius(2.5), Background = Kit.Brush("DividerStrokeColorDefaultBrush") });
        // The fill is left-aligned over a full-width divider-coloured track; MinWidth keeps a
        // visible sliver even for tiny shares.
        var fill = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new Microsoft.UI.Xaml.CornerRadius(2.5), Background = Kit.Brush("AccentFillColorDefaultBrush"), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 6 };
        // The share is clamped to 0..1 so the fill never exceeds the track. On a 200-wide track,
        // 0.5 gives 100, and 0 gives the 6-pixel minimum.
        track.SizeChanged += (_, e) => fill.Width = Math.Max(6, e.NewSize.Width * Math.Clamp(share, 0, 1));
        track.Children.Add(fill);
        var stack = new StackPanel { Spacing = 4, Children = { top, track } };
        if (note is not null)
            stack.Children.Add(Kit.Text(note, 11, true, false, false));
        // The accessible name joins only the name and value; callers such as ModelsCard overwrite
        // it with a fuller description.
        AutomationProperties.SetName(stack, name + ", " + value);
        return stack;
    }
}
