/*
 * Builds a compact voice pill in code that starts hidden. An indicator visual with title, elapsed
 * and subtitle text forms one button that raises ReturnClicked, and a separate icon button raises
 * EndClicked; both sit inside a rounded, bordered container. Callers drive it through Update,
 * which shows or collapses the pill from a TalkAwayPillContent snapshot and configures the visual.
 * SetLevel only forwards a new level to the visual between full updates.
 */
using System;
using Taltedex.Core.Voice;
using IxdaZo.Features.Voice;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Voice;

/// <summary>The away-from-transcript voice pill, with Return and End actions.</summary>
public sealed class TalkAwayPillView : UserControl
{
    private readonly TalkVisualView _visual;
    private readonly TextBlock _title;
    private readonly TextBlock _elapsed;
    private readonly TextBlock _subtitle;
    private readonly Button _returnBtn;
    private readonly Button _endBtn;

    /// <summary>
    /// Both events carry no arguments and are raised through a null-conditional invoke, so a click
    /// with no subscriber does nothing.
    /// </summary>
    public event Action? ReturnClicked;
    public event Action? EndClicked;

    public TalkAwayPillView()
    {
        Margin = new Thickness(12, 10, 12, 10);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        // The pill stays invisible until Update receives content marked visible.
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "talk.awayPill");

        _visual = new TalkVisualView(TalkVisualSize.Indicator);
        _title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _elapsed = new TextBlock
        {
            FontSize = 12,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center
        };
        _subtitle = new TextBlock
        {
            FontSize = 11,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleRow.Children.Add(_title);
        titleRow.Children.Add(_elapsed);
        var text = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(titleRow);
        text.Children.Add(_subtitle);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(_visual);
        content.Children.Add(text);
        // The whole visual-and-text block is this button's content, so a click anywhere on it
        // raises ReturnClicked. That content is not plain text, so the automation name is set
        // explicitly below.
        _returnBtn = new Button
        {
            Content = content,
            Padding = new Thickness(4, 2, 6, 2),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle")
        };
        AutomationProperties.SetAutomationId(_returnBtn, "talk.awayPill.return");
        AutomationProperties.SetName(_returnBtn, "Return to active voice conversation");
        _returnBtn.Click += (_, _) => ReturnClicked?.Invoke();

        _endBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
            MinWidth = 28,
            MinHeight = 28,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(14),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle")
        };
        AutomationProperties.SetAutomationId(_endBtn, "talk.awayPill.end");
        AutomationProperties.SetName(_endBtn, "End voice conversation");
        // The button shows only a glyph, so the tooltip gives sighted users the same label that
        // assistive technology gets.
        ToolTipService.SetToolTip(_endBtn, "End voice conversation");
        _endBtn.Click += (_, _) => EndClicked?.Invoke();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        actions.Children.Add(_returnBtn);
        actions.Children.Add(_endBtn);

        Content = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(12, 6, 8, 6),
            BorderThickness = new Thickness(1),
            Background = ThemeBrushes.Get("AcrylicInAppFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            Child = actions
        };
    }

    public void Update(TalkAwayPillContent pill, double level)
    {
        // Hiding also resets the visual to Bars with activity off. The text fields keep their last
        // values until the next visible update overwrites them.
        if (!pill.Visible)
        {
            Visibility = Visibility.Collapsed;
            _visual.SetVisual(TalkDockVisual.Bars, false);
            return;
        }
        Visibility = Visibility.Visible;
        _title.Text = pill.Title;
        _elapsed.Text = pill.Elapsed;
        _subtitle.Text = pill.Subtitle;
        // Only the title changes colour in the error state; the elapsed and subtitle text keep the
        // secondary brush.
        _title.Foreground = ThemeBrushes.Get(pill.IsError ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush");
        // The visual is active only when the pill is neither paused nor in error; for example,
        // IsPaused false with IsError true passes false.
        _visual.SetVisual(pill.Visual, !pill.IsPaused && !pill.IsError);
        _visual.SetLevel(level);
    }

    /// <summary>
    /// Forwards the level without touching text or visibility, and does not check whether the pill
    /// is currently shown.
    /// </summary>
    public void SetLevel(double level) => _visual.SetLevel(level);
}
