/*
 * Builds a rounded card holding two layers in one Grid cell: a live panel (live words, an inline
 * problem strip, and a bar with the visual, status texts and Route/Mute/center/End buttons) and a
 * notice panel. Each Update call stores the state's dock snapshot in _last, then either renders
 * the notice layer or fills the live controls from the snapshot. Click handlers read _last at
 * click time rather than the shown text, so every action follows the latest snapshot given to
 * Update. Commands go to the TalkController, and SetLevel lets a caller push audio levels between
 * full updates.
 */
using System;
using System.Threading.Tasks;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Voice;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Control bar: compact visual, live words, center action,
/// Route/Mute/End. Notices (problem or paused recovery) share the same shell.
/// </summary>
public sealed class TalkDockView : UserControl
{
    private readonly TalkController _controller;
    private readonly StackPanel _livePanel;
    private readonly LiveWordsView _liveWords;
    private readonly Border _inlineProblemBar;
    private readonly TextBlock _inlineProblemText;
    private readonly Button _inlineCopyBtn;
    private readonly TalkVisualView _visual;
    private readonly TextBlock _statusText;
    private readonly TextBlock _subText;
    private readonly TextBlock _elapsedText;
    private readonly Button _routeBtn;
    private readonly FontIcon _routeIcon;
    private readonly Button _muteBtn;
    private readonly FontIcon _muteIcon;
    private readonly Button _centerBtn;
    private readonly Button _endBtn;
    private readonly StackPanel _noticePanel;
    private readonly FontIcon _noticeGlyph;
    private readonly TextBlock _noticeTitle;
    private readonly TextBlock _noticeMessage;
    private readonly TextBlock _noticeDetail;
    private readonly Button _noticePrimaryBtn;
    private readonly Button _noticeCopyBtn;
    private readonly Button _noticeDoneBtn;
    /// <summary>
    /// Latest dock snapshot passed to Update; it stays null until the first Update, so the center
    /// action does nothing and the copy and primary handlers get a null notice before then.
    /// </summary>
    private TalkDockSnapshot? _last;

    public TalkDockView(TalkController controller)
    {
        _controller = controller;
        AutomationProperties.SetAutomationId(this, "talk.dock");

        _liveWords = new LiveWordsView(2);

        _inlineProblemText = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.Get("SystemFillColorCautionBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _inlineCopyBtn = new Button
        {
            Content = "Copy Details",
            FontSize = 11,
            Padding = new Thickness(8, 2, 8, 2),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        // The lambda reads _last when clicked, not when built, so it copies whatever inline
        // problem is current. The button is passed in so its label can switch to "Copied".
        _inlineCopyBtn.Click += async (_, _) => await CopyNoticeAsync(_last?.InlineProblem, _inlineCopyBtn);
        // The star column takes the remaining width so the problem text wraps there, while the
        // Auto column keeps the copy button at its natural size.
        var inlineRow = new Grid { ColumnSpacing = 8 };
        inlineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inlineRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_inlineProblemText, 0);
        Grid.SetColumn(_inlineCopyBtn, 1);
        inlineRow.Children.Add(_inlineProblemText);
        inlineRow.Children.Add(_inlineCopyBtn);
        // Starts collapsed; Update shows it only when the snapshot carries an inline problem, and
        // hides it again otherwise.
        _inlineProblemBar = new Border
        {
            Child = inlineRow,
            Padding = new Thickness(8, 4, 8, 4),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
            Visibility = Visibility.Collapsed,
        };

        _visual = new TalkVisualView(TalkVisualSize.Dock);

        // Held to one line with an ellipsis so a long status trims instead of making the bar
        // taller.
        _statusText = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        AutomationProperties.SetAutomationId(_statusText, "talk.dock.status");
        _subText = new TextBlock { FontSize = 12, Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1 };
        _elapsedText = new TextBlock { FontSize = 12, FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"), Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_elapsedText, "talk.dock.elapsed");
        var subRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        subRow.Children.Add(_subText);
        subRow.Children.Add(_elapsedText);
        var texts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(_statusText);
        texts.Children.Add(subRow);

        // The starting glyph is the same one Update uses for speaker on; each live Update replaces
        // it based on SpeakerActive.
        _routeIcon = new FontIcon { Glyph = "\uE767", FontSize = 14 };
        _routeBtn = new Button
        {
            Content = _routeIcon,
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(17),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_routeBtn, "talk.dock.route");
        AutomationProperties.SetName(_routeBtn, "Audio route and speaker");
        ToolTipService.SetToolTip(_routeBtn, "Audio output and speaker");
        // A new flyout is built from the controller on every click and anchored to the route
        // button.
        _routeBtn.Click += (_, _) => TalkRouteMenu.BuildAudioRouteFlyout(_controller).ShowAt(_routeBtn);

        _muteIcon = new FontIcon { Glyph = "\uE720", FontSize = 14 };
        _muteBtn = new Button
        {
            Content = _muteIcon,
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(17),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_muteBtn, "talk.dock.mute");
        AutomationProperties.SetName(_muteBtn, "Mute microphone");
        ToolTipService.SetToolTip(_muteBtn, "Mute / Unmute");
        // Only asks the controller to toggle; the icon and automation name change when the next
        // Update arrives with the new IsMuted.
        _muteBtn.Click += (_, _) => _controller.ToggleMute();

        // Has no content and stays collapsed until Update supplies CenterLabel and a Center value
        // other than None.
        _centerBtn = new Button
        {
            FontSize = 12,
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(16),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_centerBtn, "talk.dock.center");
        _centerBtn.Click += (_, _) => OnCenterAction();

        _endBtn = new Button
        {
            Content = "End",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 5, 14, 5),
            CornerRadius = new CornerRadius(16),
            Background = ThemeBrushes.Get("SystemFillColorCriticalBrush"),
            Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush"),
        };
        AutomationProperties.SetAutomationId(_endBtn, "talk.dock.end");
        AutomationProperties.SetName(_endBtn, "End voice conversation");
        // The End button always reports a user-initiated end, whatever phase the dock is in.
        _endBtn.Click += (_, _) => _controller.End(TalkEnd.User);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tools.Children.Add(_routeBtn);
        tools.Children.Add(_muteBtn);
        tools.Children.Add(_centerBtn);
        tools.Children.Add(_endBtn);

        // Visual and tools take their natural width and the middle column takes the rest, which is
        // what gives the status lines a bounded width to trim against.
        var bar = new Grid { ColumnSpacing = 12, MinHeight = 42 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_visual, 0);
        Grid.SetColumn(texts, 1);
        Grid.SetColumn(tools, 2);
        bar.Children.Add(_visual);
        bar.Children.Add(texts);
        bar.Children.Add(tools);

        // Vertical order is live words, then the inline problem strip, then the control bar.
        _livePanel = new StackPanel { Spacing = 6 };
        _livePanel.Children.Add(_liveWords);
        _livePanel.Children.Add(_inlineProblemBar);
        _livePanel.Children.Add(bar);

        // ---- notice dock ----
        _noticeGlyph = new FontIcon
        {
            Glyph = "\uE7BA",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        _noticeTitle = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(_noticeTitle, "talk.notice.title");
        _noticeMessage = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        };
        _noticeDetail = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            Visibility = Visibility.Collapsed,
        };
        _noticePrimaryBtn = new Button
        {
            FontSize = 12,
            Padding = new Thickness(12, 5, 12, 5),
            Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_noticePrimaryBtn, "talk.notice.primary");
        _noticePrimaryBtn.Click += (_, _) => OnNoticePrimaryAction();
        _noticeCopyBtn = new Button
        {
            Content = "Copy Details",
            FontSize = 12,
            Padding = new Thickness(10, 5, 10, 5),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_noticeCopyBtn, "talk.notice.copy");
        _noticeCopyBtn.Click += async (_, _) => await CopyNoticeAsync(_last?.Notice, _noticeCopyBtn);
        _noticeDoneBtn = new Button
        {
            Content = "Done",
            FontSize = 12,
            Padding = new Thickness(12, 5, 12, 5),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_noticeDoneBtn, "talk.notice.done");
        // Done acts on the controller's state at click time: an active session is ended as a user
        // end, otherwise only the notice is dismissed.
        _noticeDoneBtn.Click += (_, _) =>
        {
            if (_controller.IsActive)
                _controller.End(TalkEnd.User);
            else
                _controller.DismissNotice();
        };

        var noticeActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
        };
        noticeActions.Children.Add(_noticePrimaryBtn);
        noticeActions.Children.Add(_noticeCopyBtn);
        noticeActions.Children.Add(_noticeDoneBtn);

        var noticeText = new StackPanel { Spacing = 2 };
        noticeText.Children.Add(_noticeTitle);
        noticeText.Children.Add(_noticeMessage);
        noticeText.Children.Add(_noticeDetail);
        noticeText.Children.Add(noticeActions);

        var noticeRow = new Grid { ColumnSpacing = 10 };
        noticeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        noticeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_noticeGlyph, 0);
        Grid.SetColumn(noticeText, 1);
        noticeRow.Children.Add(_noticeGlyph);
        noticeRow.Children.Add(noticeText);

        // Starts collapsed while the live panel keeps its default Visible, so before the first
        // Update the live layer shows with empty texts.
        _noticePanel = new StackPanel { Visibility = Visibility.Collapsed };
        _noticePanel.Children.Add(noticeRow);

        // Both panels sit in the same single cell and overlap; Update sets their Visibility so
        // only one shows inside the shared card.
        var layered = new Grid();
        layered.Children.Add(_livePanel);
        layered.Children.Add(_noticePanel);

        Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(1),
            Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            Child = layered,
        };
    }

    public void Update(TalkState state)
    {
        // The dock snapshot drives every control here except the visual's level, which comes from
        // state.Level.
        var d = state.Dock;
        _last = d;
        // The Notice phase returns early, so the live texts, buttons and inline strip keep their
        // last values until a later non-notice Update overwrites them. The visual lives inside the
        // collapsed live panel but is still reset to Muted with false.
        if (d.Phase == TalkDockPhase.Notice)
        {
            _livePanel.Visibility = Visibility.Collapsed;
            _noticePanel.Visibility = Visibility.Visible;
            _visual.SetVisual(TalkDockVisual.Muted, false);
            RenderNoticeDock(d.Notice);
            return;
        }

        _noticePanel.Visibility = Visibility.Collapsed;
        _livePanel.Visibility = Visibility.Visible;
        // The second argument is true only in the Live phase; every other non-notice phase shows
        // the visual with false.
        _visual.SetVisual(d.Visual, d.Phase == TalkDockPhase.Live);
        _visual.SetLevel(state.Level);
        _statusText.Text = d.StatusText;
        _subText.Text = d.SubText;
        _elapsedText.Text = d.ElapsedText;
        _elapsedText.Visibility = d.ShowElapsed ? Visibility.Visible : Visibility.Collapsed;
        _liveWords.Update(d.LiveWords, false);

        var inline = d.InlineProblem;
        if (inline != null)
        {
            // A title of "Mic lost" and a message of "Reconnecting" render as "Mic lost:
            // Reconnecting".
            _inlineProblemText.Text = $"{inline.Title}: {inline.Message}";
            // Copy Details on the strip shows only when the problem's Copies flag is set; the
            // strip itself shows either way.
            _inlineCopyBtn.Visibility = inline.Copies ? Visibility.Visible : Visibility.Collapsed;
            _inlineProblemBar.Visibility = Visibility.Visible;
        }
        else
        {
            _inlineProblemBar.Visibility = Visibility.Collapsed;
        }

        var c = d.Controls;
        _routeBtn.Visibility = c.ShowSpeaker ? Visibility.Visible : Visibility.Collapsed;
        _routeIcon.Glyph = c.SpeakerActive
            ? "\uE767"   // speaker on
            : "\uE74F";  // speaker muted
        // The tooltip joins the route label and the speaker state; with SpeakerActive false it
        // ends in " · Replies muted".
        ToolTipService.SetToolTip(_routeBtn,
            $"{TalkDockState.RouteLabel(d.ActiveRoute)} · {(c.SpeakerActive ? "Replies spoken" : "Replies muted")}");

        _muteBtn.Visibility = c.ShowMute ? Visibility.Visible : Visibility.Collapsed;
        _muteIcon.Glyph = c.IsMuted
            ? "\uEC54"   // mic off
            : "\uE720";  // mic
        // The automation name states what a click will do, so it reads "Unmute microphone" while
        // muted.
        AutomationProperties.SetName(_muteBtn, c.IsMuted ? "Unmute microphone" : "Mute microphone");

        _centerBtn.Content = c.CenterLabel;
        // Visibility comes from Center, text from CenterLabel and enablement from CenterEnabled,
        // so a shown button can still be disabled.
        _centerBtn.Visibility = c.Center != TalkDockCenter.None
            ? Visibility.Visible
            : Visibility.Collapsed;
        _centerBtn.IsEnabled = c.CenterEnabled;
    }

    /// <summary>
    /// Updates only the visual's level, leaving every other control untouched, for level changes
    /// between full updates.
    /// </summary>
    public void SetLevel(double level) => _visual.SetLevel(level);

    // ---- notice dock ----

    private void RenderNoticeDock(TalkNotice? notice)
    {
        // Title and Message each fall back on their own when null, so a null notice renders as a
        // paused-recovery message.
        _noticeTitle.Text = notice?.Title ?? "Voice Chat Paused";
        _noticeMessage.Text = notice?.Message
            ?? "Click Resume to keep talking, or Done to close.";
        // Whitespace-only detail counts as absent, so the block stays hidden even though its text
        // is still assigned.
        var hasDetail = !string.IsNullOrWhiteSpace(notice?.Detail);
        _noticeDetail.Text = notice?.Detail ?? "";
        _noticeDetail.Visibility = hasDetail ? Visibility.Visible : Visibility.Collapsed;

        // Glyph tracks fatal vs recoverable.
        _noticeGlyph.Glyph = notice?.Fatal == true ? "\uEA39" : "\uE7BA";
        _noticeGlyph.Foreground = ThemeBrushes.Get(
            notice?.Fatal == true ? "SystemFillColorCriticalBrush" : "SystemFillColorCautionBrush");

        // With a null notice the primary and copy buttons both hide, leaving Done as the only
        // action.
        var hasPrimary = !string.IsNullOrEmpty(notice?.ActionTitle);
        _noticePrimaryBtn.Content = notice?.ActionTitle ?? "";
        _noticePrimaryBtn.Visibility = hasPrimary ? Visibility.Visible : Visibility.Collapsed;
        _noticeCopyBtn.Visibility = notice?.Copies == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCenterAction()
    {
        // The switch reads Center from the last snapshot, not the button label; a Center of None
        // matches no case and does nothing.
        if (_last == null) return;
        switch (_last.Controls.Center)
        {
            case TalkDockCenter.SendNow:
                _controller.SendNow();
                break;
            // Stop and Interrupt both stop the current turn through the same call.
            case TalkDockCenter.Stop:
            case TalkDockCenter.Interrupt:
                _controller.Interrupt();
                break;
            case TalkDockCenter.Unmute:
                _controller.ToggleMute();
                break;
        }
    }

    private async Task CopyNoticeAsync(TalkNotice? notice, Button button)
    {
        // The text is built from the notice plus the controller's Events; a null or empty result
        // returns without touching the clipboard or the label.
        var text = TalkDockState.CopyText(notice, _controller.Events);
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            // Restores the old label after 1.5 s only if it still reads "Copied". Example: clicks
            // at 0 s and 1 s; the second captures "Copied" as prev; at 1.5 s the first restores
            // "Copy Details"; at 2.5 s the check fails, so "Copied" is not put back.
            var prev = button.Content;
            button.Content = "Copied";
            await Task.Delay(1500);
            if (button.Content as string == "Copied") button.Content = prev;
        }
        catch
        {
            // Clipboard failures are ignored.
        }
    }

    private void OnNoticePrimaryAction()
    {
        // A null snapshot, a null notice, or an action with no matching case does nothing.
        switch (_last?.Notice?.Action)
        {
            case TalkNoticeAction.OpenSettings:
                VoiceMemosFeature.OpenMicrophoneSettings();
                break;
            case TalkNoticeAction.VoiceSettings:
                SettingsWindows.Show("voice");
                break;
            case TalkNoticeAction.Resume:
            case TalkNoticeAction.Retry:
                // The resume task is discarded, so the click returns at once and nothing here
                // observes how the resume completes.
                _ = _controller.ResumeAsync();
                break;
            case TalkNoticeAction.SwitchToClassic:
                // The preferred engine is set first and the resume is started after it, in that
                // order.
                _controller.SetPreferredEngine(TalkEngine.Classic);
                _ = _controller.ResumeAsync();
                break;
            case TalkNoticeAction.Dismiss:
                _controller.DismissNotice();
                break;
        }
    }
}
