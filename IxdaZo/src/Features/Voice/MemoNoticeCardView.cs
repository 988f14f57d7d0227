/*
 * Builds a dismissible notice card entirely in code. The card stays hidden until Update gets a
 * non-null notice, which fills in the title, message, an optional monospace detail, an icon chosen
 * by tone, and an optional row with action and copy buttons. The constructor creates every element
 * once and wires the clicks. Action raises ActionClicked with the stored notice's action, close
 * raises DismissClicked, and copy puts MemoNoticeCard.CopyText on the clipboard. The click
 * handlers read the _notice field that Update sets, and the card never hides itself on dismiss;
 * the listener of DismissClicked decides that.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Voice;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The voice notice card — one per <see cref="MemoNotice"/> the turn layer raised
/// (the model declined a permission, the pipeline misbehaved, …). Dismissible.
/// The word "memo" never surfaces.
///
/// A <c>Detail</c> line (raw and monospace — a requested shell command, a CLI error)
/// shows only when the notice carries one. The action button is rendered only when
/// the turn layer declared an action, the copy button only while there is something
/// worth copying (<see cref="MemoNoticeCard.ShowsCopy"/>), and automation ids follow
/// <c>memo.notice.*</c>.
/// </summary>
public sealed class MemoNoticeCardView : UserControl
{
    private readonly FontIcon _glyph;
    private readonly TextBlock _title;
    private readonly TextBlock _message;
    private readonly TextBlock _detail;
    private readonly Button _actionBtn;
    private readonly Button _copyBtn;
    private readonly Button _closeBtn;
    private readonly StackPanel _actionsRow;
    /// <summary>
    /// Holds the notice last passed to Update. The action and copy handlers read it when clicked,
    /// so they always act on the notice currently shown.
    /// </summary>
    private MemoNotice? _notice;

    /// <summary>Raised when the notice's action (Review in Settings, …) is clicked.</summary>
    public event Action<MemoNoticeAction>? ActionClicked;

    /// <summary>Raised when the user dismisses the card.</summary>
    public event Action? DismissClicked;

    public MemoNoticeCardView()
    {
        Margin = new Thickness(0, 0, 0, 6);
        // Starts collapsed, so the card takes no space until Update receives a notice.
        Visibility = Visibility.Collapsed;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(this, "memo.notice");

        _glyph = new FontIcon { FontSize = 16, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        _title = new TextBlock { FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_title, "memo.notice.title");
        _message = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_message, "memo.notice.message");
        _detail = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 2, 0, 0),
        };

        _actionBtn = new Button { FontSize = 12, Padding = new Thickness(10, 4, 10, 4), Visibility = Visibility.Collapsed };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_actionBtn, "memo.notice.action");
        // Reads Action, not ActionTitle, when clicked. A notice with a title but a null Action
        // shows the button, but clicking it raises nothing.
        _actionBtn.Click += (_, _) => { if (_notice?.Action is { } a) ActionClicked?.Invoke(a); };

        _copyBtn = new Button
        {
            Content = "Copy Details",
            FontSize = 12,
            Padding = new Thickness(10, 4, 10, 4),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            Visibility = Visibility.Collapsed,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_copyBtn, "memo.notice.copy");
        // Any clipboard failure is swallowed inside CopyDetailsAsync, so this async handler never
        // surfaces an exception.
        _copyBtn.Click += async (_, _) => await CopyDetailsAsync();

        _actionsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // Both buttons share one row, and Update collapses the row when neither is shown. This
        // keeps the row's top margin from adding empty space.
        _actionsRow.Children.Add(_actionBtn);
        _actionsRow.Children.Add(_copyBtn);

        _closeBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
            MinWidth = 28,
            MinHeight = 28,
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Top,
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_closeBtn, "memo.notice.close");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_closeBtn, "Close");
        ToolTipService.SetToolTip(_closeBtn, "Close");
        _closeBtn.Click += (_, _) => DismissClicked?.Invoke();

        var textStack = new StackPanel { Spacing = 2 };
        textStack.Children.Add(_title);
        textStack.Children.Add(_message);
        textStack.Children.Add(_detail);
        textStack.Children.Add(_actionsRow);

        // The icon and close button columns size to their content, and the middle star column
        // gives the text all remaining width to wrap in.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_glyph, 0);
        Grid.SetColumn(textStack, 1);
        Grid.SetColumn(_closeBtn, 2);
        grid.Children.Add(_glyph);
        grid.Children.Add(textStack);
        grid.Children.Add(_closeBtn);

        Content = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 10, 10),
            BorderThickness = new Thickness(1),
            Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            Child = grid,
        };
    }

    public void Update(MemoNotice? notice)
    {
        _notice = notice;
        // A null notice only collapses the card. The old title and message stay assigned but are
        // not visible, and clicks do nothing because _notice is null.
        if (notice is null) { Visibility = Visibility.Collapsed; return; }
        Visibility = Visibility.Visible;
        _title.Text = notice.Title;
        _message.Text = notice.Message;
        // Whitespace-only detail counts as absent, so a Detail of "  " is written to the block but
        // stays collapsed.
        var hasDetail = !string.IsNullOrWhiteSpace(notice.Detail);
        _detail.Text = notice.Detail ?? "";
        _detail.Visibility = hasDetail ? Visibility.Visible : Visibility.Collapsed;
        // Each tone sets both the glyph and its brush, so switching from an Error notice to an
        // info notice replaces the red styling completely.
        switch (notice.Tone)
        {
            case MemoNoticeTone.Error:
                _glyph.Glyph = "\uEA39";
                _glyph.Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush");
                break;
            case MemoNoticeTone.Warning:
                _glyph.Glyph = "\uE7BA";
                _glyph.Foreground = ThemeBrushes.Get("SystemFillColorCautionBrush");
                break;
            // Any tone other than Error or Warning gets the accent styling.
            default:
                _glyph.Glyph = "\uE946";
                _glyph.Foreground = ThemeBrushes.Get("AccentFillColorDefaultBrush");
                break;
        }
        // Only null or empty hides the action button. Unlike Detail, an ActionTitle of " " still
        // shows a button with blank content.
        var hasAction = !string.IsNullOrEmpty(notice.ActionTitle);
        _actionBtn.Content = notice.ActionTitle ?? "";
        _actionBtn.Visibility = hasAction ? Visibility.Visible : Visibility.Collapsed;
        var hasCopy = MemoNoticeCard.ShowsCopy(notice);
        // Resets the label in case a "Copied" confirmation from the previous notice was still
        // showing.
        _copyBtn.Content = "Copy Details";
        _copyBtn.Visibility = hasCopy ? Visibility.Visible : Visibility.Collapsed;
        // For example, with no action title and ShowsCopy false, both buttons and the row
        // collapse. If either one is present, the row shows.
        _actionsRow.Visibility = (hasAction || hasCopy) ? Visibility.Visible : Visibility.Collapsed;
    }

    // Copies the notice's raw detail text (or message) and gives brief feedback.
    private async Task CopyDetailsAsync()
    {
        // Uses the notice current at click time. Null or empty text returns early and leaves both
        // the clipboard and the label untouched.
        var text = MemoNoticeCard.CopyText(_notice);
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            // If this throws, control jumps to the catch before the label changes, so the button
            // keeps "Copy Details".
            Clipboard.SetContent(package);
            _copyBtn.Content = "Copied";
            // Reverts only if the label is still "Copied", so it does not overwrite content set in
            // the meantime. After a second click during the wait, the first wait's timer restores
            // the label early.
            await Task.Delay(1500);
            if (_copyBtn.Content as string == "Copied") _copyBtn.Content = "Copy Details";
        }
        catch (Exception)
        {
            // Clipboard can be unavailable in non-interactive sessions.
        }
    }
}
