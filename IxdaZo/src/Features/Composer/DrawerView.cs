/*
 * The drawer above the composer: the slash-command, skill and @-mention rows that ComposerDrawer
 * builds, in titled sections. One row at a time may be marked, moved with the arrow keys and
 * picked with Return or Tab; a click picks any pickable row. A command row's context menu adds it
 * to the favourites or takes it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core.Composer;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Composer;

internal sealed class DrawerView
{
    readonly StackPanel _rows = new() { Spacing = 1, Padding = new Thickness(4) };
    readonly ScrollViewer _scroll;
    readonly Border _view;
    /// <summary>The pickable rows in the order shown, each with the button that draws it.</summary>
    readonly List<(ComposerDrawer.Row Row, Button Button)> _pickable = [];
    int _marked = -1;

    public DrawerView()
    {
        _scroll = new ScrollViewer { Content = _rows, MaxHeight = 280, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _view = new Border
        {
            Child = _scroll,
            Visibility = Visibility.Collapsed,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.Res<Brush>("CardStrokeColorDefaultBrush"),
            Background = Ui.Res<Brush>("CardBackgroundFillColorDefaultBrush"),
            Margin = new Thickness(0, 0, 0, 4),
        };
        AutomationProperties.SetName(_view, "Suggestions");
    }

    public UIElement View => _view;
    public bool IsOpen => _view.Visibility == Visibility.Visible;

    /// <summary>The row Return or Tab would pick; null when none is marked.</summary>
    public ComposerDrawer.Row? Marked => _marked >= 0 && _marked < _pickable.Count ? _pickable[_marked].Row : null;

    public Action<ComposerDrawer.Row>? OnPick { get; set; }
    /// <summary>Whether a command is among the favourites, for the row menu's wording.</summary>
    public Func<string, bool>? IsFavorite { get; set; }
    public Action<string>? ToggleFavorite { get; set; }

    /// <summary>
    /// Draws the sections, or closes for none. The row marked before stays marked when it is still
    /// there; otherwise the first pickable row is marked only when <paramref name="marksFirstMatch"/>.
    /// </summary>
    public void Show(IReadOnlyList<ComposerDrawer.Section>? sections, bool marksFirstMatch)
    {
        if (sections is null || sections.All(s => s.Rows.Count == 0)) { Close(); return; }
        var keep = Marked?.Id;
        _rows.Children.Clear();
        _pickable.Clear();
        _marked = -1;
        foreach (var section in sections)
        {
            if (section.Title is { Length: > 0 } title) _rows.Children.Add(Ui.Header(title));
            foreach (var row in section.Rows) _rows.Children.Add(RowView(row));
        }
        _marked = _pickable.FindIndex(p => p.Row.Id == keep);
        if (_marked < 0 && marksFirstMatch && _pickable.Count > 0) _marked = 0;
        _view.Visibility = Visibility.Visible;
        Paint();
    }

    public void Close()
    {
        _view.Visibility = Visibility.Collapsed;
        _rows.Children.Clear();
        _pickable.Clear();
        _marked = -1;
    }

    /// <summary>Moves the mark by <paramref name="step"/> rows, wrapping at either end.</summary>
    public void Move(int step)
    {
        if (_pickable.Count == 0) return;
        _marked = _marked < 0
            ? (step > 0 ? 0 : _pickable.Count - 1)
            : ((_marked + step) % _pickable.Count + _pickable.Count) % _pickable.Count;
        Paint();
        _pickable[_marked].Button.StartBringIntoView();
    }

    FrameworkElement RowView(ComposerDrawer.Row row)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (row.Spinner) content.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
        var title = Ui.Text(row.Title, 13, wrap: false);
        if (row.RefFace) title.FontFamily = new FontFamily("Consolas");
        content.Children.Add(title);
        if (row.Detail.Length > 0) content.Children.Add(Ui.Text(row.Detail, 12, secondary: true, wrap: false));
        if (!row.Pickable)
        {
            content.Margin = new Thickness(8, 6, 8, 6);
            return content;
        }
        var button = Ui.Row(content, (_, _) => OnPick?.Invoke(row));
        AutomationProperties.SetName(button, row.SpokenLabel);
        AutomationProperties.SetAutomationId(button, "composer.drawer." + row.Id);
        if (ComposerDrawer.FavoriteCommand(row) is { } command && ToggleFavorite is { } toggle)
        {
            var favorite = new MenuFlyoutItem { Text = ComposerDrawer.FavoriteActionTitle(IsFavorite?.Invoke(command) == true) };
            favorite.Click += (_, _) => toggle(command);
            button.ContextFlyout = new MenuFlyout { Items = { favorite } };
        }
        _pickable.Add((row, button));
        return button;
    }

    /// <summary>Only the marked row wears the selection fill.</summary>
    void Paint()
    {
        for (var i = 0; i < _pickable.Count; i++)
            _pickable[i].Button.Background = i == _marked
                ? Ui.Res<Brush>("SubtleFillColorSecondaryBrush")
                : new SolidColorBrush(Colors.Transparent);
    }
}
