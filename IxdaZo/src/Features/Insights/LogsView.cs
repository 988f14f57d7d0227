/*
 * Shows the command-center log model: a level filter, a loading or error screen, an optional
 * refresh-failed banner with retry, and the log lines or an empty message. Each model Changed
 * event rebuilds everything through Render on the UI dispatcher queue, including the level menu,
 * so the filter button reflects the model's current Level. Detach must be called to stop updates.
 * BarItems returns the same level button every time, together with a new share button.
 */
using Taltedex.Core.Insights;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace IxdaZo.Features.Insights;

internal sealed class LogsView : UserControl
{
    private readonly CommandCenterLogsModel _model;
    private readonly DropDownButton _level;
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    public LogsView(CommandCenterLogsModel model)
    {
        _model = model;
        // Built once and kept across renders; Render only swaps its flyout and glyph and casts
        // Content back to FontIcon, so Content must stay a FontIcon.
        _level = new DropDownButton { Content = new FontIcon { Glyph = "\uE71C", FontSize = 15 } };
        AutomationProperties.SetName(_level, "Level");
        AutomationProperties.SetAutomationId(_level, "command-center.logs.level");
        model.Changed += OnChanged;
        Render();
    }

    void OnChanged() => _ui.TryEnqueue(Render);

    public void Detach() => _model.Changed -= OnChanged;

    public UIElement[] BarItems()
    {
        // Shares the model's Text rather than joining Lines, but only when there is at least one
        // line.
        var share = Kit.BarButton("\uE72D", "Share", () => { if (_model.Lines.Count > 0) _ = Share.TextFileAsync(_model.Text, "Taltedex Logs"); });
        AutomationProperties.SetAutomationId(share, "command-center.logs.share");
        return [_level, share];
    }

    void Render()
    {
        var menu = new MenuFlyout();
        // The menu is rebuilt on each render, with the item matching the model's Level checked.
        foreach (var level in LogLevels.Cases)
        {
            var item = new RadioMenuFlyoutItem { Text = LogLevels.Title(level), IsChecked = level == _model.Level, GroupName = "level" };
            item.Click += (_, _) => _model.SetLevel(level);
            menu.Items.Add(item);
        }
        _level.Flyout = menu;
        ((FontIcon)_level.Content).Glyph = _model.Level == LogLevelFilter.All ? "\uE71C" : "\uE16E";
        AutomationProperties.SetItemStatus(_level, LogLevels.Title(_model.Level));

        // Loading and Failed replace the whole view and return early; any other state falls
        // through to the list.
        switch (_model.State)
        {
            case CommandCenterLogsModel.Load.Loading:
                Content = Kit.Loading("Loading logs…", _model.Retry);
                return;
            case CommandCenterLogsModel.Load.Failed failed:
                Content = Kit.Error("Couldn’t Load Logs", failed.Reason, _model.Retry);
                return;
        }
        var column = new StackPanel { Padding = new Thickness(16, 4, 16, 16) };
        // When a refresh fails, the banner sits above the lines already loaded instead of
        // replacing them.
        if (_model.RefreshFailed)
        {
            var retry = new Button { Content = "Try Again" };
            retry.Click += (_, _) => _model.Retry();
            var bar = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 3, 0, 3) };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.Children.Add(Kit.Text(_model.RefreshFailedText, 13, secondary: true, wrap: true));
            Grid.SetColumn(retry, 1);
            bar.Children.Add(retry);
            column.Children.Add(bar);
        }
        if (_model.Lines.Count == 0)
        {
            // The empty title uses ShownLevel, not the selected Level.
            var empty = Kit.Empty("\uE8A5", LogLines.EmptyTitle(_model.ShownLevel), _model.EmptyText);
            AutomationProperties.SetAutomationId(empty, "command-center.logs.empty");
            column.Children.Add(empty);
        }
        else
        {
            var i = 0;
            foreach (var line in _model.Lines)
            {
                // Each row starts limited to 6 lines and gets its position as index.
                var row = CommandCenterPage.LogLine(line, 6, i++);
                // Only lines over 120 characters toggle MaxLines between 6 and 0 when tapped; the
                // toggle is lost on the next render because rows are rebuilt.
                if (line.Length > 120)
                {
                    row.Tapped += (_, _) => row.MaxLines = row.MaxLines == 0 ? 6 : 0;
                    AutomationProperties.SetHelpText(row, "Shows the whole line");
                }
                column.Children.Add(row);
            }
        }
        // Horizontal scrolling is off, so rows are laid out to the viewer's width.
        var scroll = new ScrollViewer { Content = column, HorizontalScrollMode = ScrollMode.Disabled };
        AutomationProperties.SetAutomationId(scroll, "command-center.logs.list");
        Content = scroll;
    }
}
