/*
 * Shows a recorded draft memo as a compact chip with a play button, a title and status text, a row
 * of 18 level bars, and Send and Remove buttons. The constructor builds the visual tree once and
 * leaves the chip collapsed. Update binds the chip to a draft and a shared player and redraws
 * every part from them; the chip never refreshes on its own, so the owner must call Update again
 * whenever playback state changes. The play button goes through TogglePlay to the stored player,
 * while Send and Remove only raise events for the owner.
 */
using System;
using Taltedex.Core.Voice;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The draft chip: a recorded memo awaiting an explicit Send, shown above the
/// composer input. Its play/pause previews the memo locally through the shared
/// <see cref="MemoPlayer"/>; Send and Remove defer the actual upload/discard to
/// the owning page.
/// </summary>
public sealed class MemoDraftChip : UserControl
{
    /// <summary>
    /// Number of bars in the waveform row; it sizes _bars, the height request to BarHeights and the
    /// progress fraction in Update.
    /// </summary>
    const int MiniBars = 18;

    readonly Button _playBtn;
    readonly FontIcon _playIcon;
    readonly ProgressRing _spinner;
    readonly TextBlock _title, _status;
    /// <summary>
    /// Kept so Update can restyle the existing rectangles in place instead of rebuilding the panel.
    /// </summary>
    readonly Rectangle[] _bars;
    readonly Button _sendBtn, _removeBtn;

    /// <summary>
    /// Set on every Update call, including a null draft, so TogglePlay always sees the latest
    /// binding.
    /// </summary>
    MemoFile? _draft;
    MemoPlayer? _player;

    /// <summary>Fires when the draft should be transcribed and sent. The
    /// owning page performs or confirms; this chip never uploads itself.</summary>
    public event Action? SendClicked;

    /// <summary>Fires when the draft should be discarded.</summary>
    public event Action? RemoveClicked;

    public MemoDraftChip()
    {
        Margin = new Thickness(0, 0, 0, 6);
        HorizontalAlignment = HorizontalAlignment.Left;
        // The chip stays hidden until Update is called with a non-null draft.
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "memo.chip");

        _playIcon = new FontIcon { Glyph = "\uE768", FontSize = 12 }; // Play
        _spinner = new ProgressRing { Width = 14, Height = 14, IsActive = false, Visibility = Visibility.Collapsed };
        // The icon and spinner share one grid cell, and Update shows exactly one of them at a
        // time.
        var playStack = new Grid();
        playStack.Children.Add(_playIcon);
        playStack.Children.Add(_spinner);
        _playBtn = new Button
        {
            Content = playStack,
            Width = 30,
            Height = 30,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(15),
            Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_playBtn, "memo.chip.play");
        _playBtn.Click += (_, _) => TogglePlay();

        _title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_title, "memo.chip.title");
        _status = new TextBlock
        {
            FontSize = 11,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            Visibility = Visibility.Collapsed,
        };

        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _bars = new Rectangle[MiniBars];
        for (var i = 0; i < MiniBars; i++)
        {
            var bar = new Rectangle
            {
                Width = 2.5,
                Height = 4,
                RadiusX = 1.2,
                RadiusY = 1.2,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = ThemeBrushes.Get("AccentFillColorDefaultBrush"),
            };
            _bars[i] = bar;
            bars.Children.Add(bar);
        }

        var textStack = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(_title);
        textStack.Children.Add(_status);

        _sendBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE724", FontSize = 12 }, // Send
            MinWidth = 28,
            MinHeight = 28,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(14),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_sendBtn, "memo.chip.send");
        AutomationProperties.SetName(_sendBtn, "Send voice memo");
        ToolTipService.SetToolTip(_sendBtn, "Send voice memo");
        // Send and Remove only raise events; with no subscribers, a click does nothing.
        _sendBtn.Click += (_, _) => SendClicked?.Invoke();

        _removeBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 11 }, // Cancel
            MinWidth = 28,
            MinHeight = 28,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(14),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_removeBtn, "memo.chip.remove");
        AutomationProperties.SetName(_removeBtn, "Remove voice memo");
        ToolTipService.SetToolTip(_removeBtn, "Remove voice memo");
        _removeBtn.Click += (_, _) => RemoveClicked?.Invoke();

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(_playBtn);
        row.Children.Add(textStack);
        row.Children.Add(bars);
        row.Children.Add(_sendBtn);
        row.Children.Add(_removeBtn);

        Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 6, 6, 6),
            BorderThickness = new Thickness(1),
            Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            Child = row,
        };
    }

    /// <summary>Binds the chip to a draft (or hides it with null) and refreshes
    /// the play/pause and status affordances from the shared player.</summary>
    public void Update(MemoFile? draft, MemoPlayer? player)
    {
        _draft = draft;
        _player = player;
        // A null draft only collapses the chip; the title, status and bars keep their old values
        // until the next non-null draft.
        if (draft is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        _title.Text = MemoDraftChipText.Title(draft);

        // With no player, the draft counts as idle and not failed.
        var playState = player?.StateOf(draft.Path) ?? MemoPlayState.Idle;
        // Comparing with true turns the null that a missing player produces into false.
        var failed = player?.Failed.Contains(draft.Path) == true;
        var status = MemoDraftChipText.Status(playState, failed);
        _status.Text = status;
        // When Status returns an empty string, the second text line collapses and the title is the
        // only text shown.
        _status.Visibility = status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _status.Foreground = ThemeBrushes.Get(failed
            ? "SystemFillColorCriticalBrush"
            : "TextFillColorSecondaryBrush");

        var loading = playState == MemoPlayState.Loading;
        _spinner.IsActive = loading;
        _spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // During loading, the spinner replaces the icon, but the glyph below is still updated for
        // when loading ends.
        _playIcon.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
        _playIcon.Glyph = failed ? "\uE72C" : playState == MemoPlayState.Playing ? "\uE769" : "\uE768";
        AutomationProperties.SetName(_playBtn, MemoDraftChipText.PlayLabel(playState, failed));

        var heights = MemoBubbleLayout.BarHeights(draft.Peaks, MiniBars, 3, 16);
        // The player's duration is used only when it is current on this path and reports more than
        // zero; otherwise the draft's stored seconds are used.
        var duration = player is not null && player.IsCurrent(draft.Path) && player.Duration > 0
            ? player.Duration
            : draft.Seconds;
        var currentTime = player?.CurrentTime(draft.Path) ?? 0;
        // For example, 6 seconds played of 12 gives 0.5. Clamp keeps overshoot inside 0 to 1, and
        // a zero duration gives 0 instead of dividing by zero.
        var progress = duration > 0 ? Math.Clamp(currentTime / duration, 0, 1) : 0;
        var played = ThemeBrushes.Get("AccentFillColorDefaultBrush");
        var unplayed = ThemeBrushes.Get("ControlStrongFillColorDefaultBrush");
        for (var i = 0; i < MiniBars; i++)
        {
            _bars[i].Height = heights[i];
            // The is-pattern binds tighter than &&, so a bar is accent-filled only while playing
            // or paused and only when its centre (i + 0.5) / 18 is at or before progress. At 0.5,
            // bars 0 to 8 fill, since 8.5 / 18 ≤ 0.5 but 9.5 / 18 > 0.5. At 0, no bar fills.
            _bars[i].Fill = playState is MemoPlayState.Playing or MemoPlayState.Paused
                && (i + 0.5) / MiniBars <= progress ? played : unplayed;
        }
    }

    void TogglePlay()
    {
        // The fields are copied to locals, so the null check and the calls below use the same
        // pair.
        var draft = _draft;
        var player = _player;
        // A click before any Update call, or after an Update that passed null, does nothing.
        if (draft is null || player is null) return;
        // A press on a failed draft first clears its failure entry, then toggles like any other
        // press.
        if (player.Failed.Contains(draft.Path)) player.ForgetFailure(draft.Path);
        player.Toggle(draft.Path, MemoResolve.LocalFile(draft.Path));
    }
}
