/*
 * Builds a voice memo recorder strip in code and redraws it from a MemoController on every Refresh
 * call, so the host must call Refresh whenever recorder state, levels or playback change. The
 * constructor stacks a transcript view above two rows: one for a held press, and one shared by the
 * locked and review phases. One pool of 48 rectangles serves both a 36-bar live meter and a 48-bar
 * review waveform. Delete, stop and send clicks go to the controller as MemoInput values, while
 * play/pause and waveform drags go straight to the optional MemoPlayer, with a _scrubbing flag
 * linking the press, move and release handlers.
 */
using Taltedex.Core.Voice;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace IxdaZo.Features.Voice;

// The voice memo composer bar. Three shapes:
//   holding — dot·clock · live transcript · slide hints
//   locked  — discard · live waveform · timer · stop · send
//   review  — play/pause · seekable waveform · mm:ss, alongside the words
// Every button reaches the same MemoController; the state machine, bar
// shaping and playback live in the core library.
public sealed class MemoRecorderBar : UserControl
{
    /// <summary>
    /// Must not exceed ReviewBarCount, because the bar array is sized by ReviewBarCount and the
    /// live branch of Refresh shows indices below LiveBarCount and collapses the rest.
    /// </summary>
    private const int LiveBarCount = 36;
    private const int ReviewBarCount = 48;

    private readonly MemoController _controller;
    /// <summary>
    /// May be null; then the play button does nothing, scrubbing never starts, review time reads as
    /// 0, and duration comes only from the file's own seconds.
    /// </summary>
    private readonly MemoPlayer? _player;

    private readonly LiveWordsView _liveWords;

    private readonly Grid _holdingRow;
    private readonly Ellipse _redDot;
    private readonly TextBlock _holdClock;
    private readonly TextBlock _slideHint;
    private readonly TextBlock _lockHint;

    private readonly Grid _lockedRow;
    private readonly Button _deleteBtn;
    private readonly Button _playReviewBtn;
    private readonly FontIcon _playReviewIcon;
    private readonly Grid _waveHost;
    private readonly StackPanel _waveBars;
    /// <summary>
    /// Created once in the constructor and reused by both waveforms; Refresh changes only each
    /// bar's height, fill and visibility, never the count.
    /// </summary>
    private readonly Rectangle[] _bars;
    private readonly TextBlock _lockedClock;
    private readonly Button _stopBtn;
    private readonly Button _sendBtn;

    /// <summary>
    /// Set when a press starts a seek in review and cleared on release, cancel or capture loss;
    /// pointer moves seek only while it is true.
    /// </summary>
    private bool _scrubbing;
    /// <summary>
    /// Cycles 0 to 15, advancing one step per Refresh while holding, so the dot's pulse rate
    /// follows how often the host calls Refresh.
    /// </summary>
    private int _pulsePhase;

    public MemoRecorderBar(MemoController controller, MemoPlayer? player)
    {
        _controller = controller;
        _player = player;
        base.Margin = new Thickness(0, 0, 0, 6);
        // Starts hidden; only Refresh makes the bar visible, once the controller is active and
        // past Pressing.
        base.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "memo.recorder");

        _liveWords = new LiveWordsView(2);
        // Edits to the transcript go back to the controller.
        _liveWords.WordsEdited += text => _controller.ReviseWords(text);

        // -- holding: pulsing red dot · clock · live transcript · hints
        _redDot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Fill = ThemeBrushes.Get("SystemFillColorCriticalBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _holdClock = new TextBlock
        {
            Text = "0:00",
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_holdClock, "memo.recorder.clock");
        _slideHint = new TextBlock
        {
            Text = "‹ Slide left to cancel",
            FontSize = 13,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _lockHint = new TextBlock
        {
            Text = "↑ Slide up to lock",
            FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var dotClock = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        dotClock.Children.Add(_redDot);
        dotClock.Children.Add(_holdClock);
        // The auto columns size the dot/clock and the lock hint, and the star column between them
        // gives the cancel hint all remaining width.
        _holdingRow = new Grid
        {
            ColumnSpacing = 12,
            MinHeight = 36,
            Visibility = Visibility.Collapsed,
        };
        _holdingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _holdingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _holdingRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(dotClock, 0);
        Grid.SetColumn(_slideHint, 1);
        Grid.SetColumn(_lockHint, 2);
        _holdingRow.Children.Add(dotClock);
        _holdingRow.Children.Add(_slideHint);
        _holdingRow.Children.Add(_lockHint);

        // -- locked / review: discard · waveform · clock · stop · send
        _deleteBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(6),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_deleteBtn, "memo.recorder.delete");
        AutomationProperties.SetName(_deleteBtn, "Delete recording");
        ToolTipService.SetToolTip(_deleteBtn, "Delete recording");
        _deleteBtn.Click += (_, _) => _controller.Input(new MemoInput.Delete());

        _playReviewIcon = new FontIcon { Glyph = "\uE768", FontSize = 13 };
        _playReviewBtn = new Button
        {
            Content = _playReviewIcon,
            MinWidth = 32,
            MinHeight = 32,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(16),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_playReviewBtn, "memo.recorder.play");
        AutomationProperties.SetName(_playReviewBtn, "Play voice memo");
        // Playback bypasses the controller and toggles the player directly.
        _playReviewBtn.Click += (_, _) => ToggleReviewPlayback();

        // Live: plain bars (no per-bar animation) until a finished durable
        // file appears — then the same bars scrub it.
        _bars = new Rectangle[ReviewBarCount];
        _waveBars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Every bar starts at height 4 with the accent fill; Refresh overwrites both before the
        // row is shown.
        for (var i = 0; i < ReviewBarCount; i++)
        {
            var bar = new Rectangle
            {
                Width = 3,
                Height = 4,
                RadiusX = 1.5,
                RadiusY = 1.5,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = ThemeBrushes.Get("AccentFillColorDefaultBrush"),
            };
            _bars[i] = bar;
            _waveBars.Children.Add(bar);
        }

        _waveHost = new Grid
        {
            MinHeight = 32,
            // hit-testing surface so review scrubbing has Background to land
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _waveHost.Children.Add(_waveBars);
        // Cancel and capture loss share the release handler, so _scrubbing cannot stay set when
        // the pointer ends some other way.
        _waveHost.PointerPressed += OnWavePointerPressed;
        _waveHost.PointerMoved += OnWavePointerMoved;
        _waveHost.PointerReleased += OnWavePointerReleased;
        _waveHost.PointerCanceled += OnWavePointerReleased;
        _waveHost.PointerCaptureLost += OnWavePointerReleased;

        _lockedClock = new TextBlock
        {
            Text = "0:00",
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 38,
            TextAlignment = TextAlignment.Center,
        };
        _stopBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE71A", FontSize = 13 },
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(17),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_stopBtn, "memo.recorder.stop");
        AutomationProperties.SetName(_stopBtn, "Stop recording to review");
        ToolTipService.SetToolTip(_stopBtn, "Stop to review before sending");
        _stopBtn.Click += (_, _) => _controller.Input(new MemoInput.Stop());

        _sendBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE724", FontSize = 14 },
            MinWidth = 34,
            MinHeight = 34,
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(17),
            Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_sendBtn, "memo.recorder.send");
        AutomationProperties.SetName(_sendBtn, "Send voice memo");
        ToolTipService.SetToolTip(_sendBtn, "Send voice memo");
        _sendBtn.Click += (_, _) => _controller.Input(new MemoInput.Send());

        var leftTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        leftTools.Children.Add(_deleteBtn);
        leftTools.Children.Add(_playReviewBtn);

        var rightTools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rightTools.Children.Add(_lockedClock);
        rightTools.Children.Add(_stopBtn);
        rightTools.Children.Add(_sendBtn);

        // Uses the same three-column layout as the holding row, which puts the waveform host in
        // the star column; its ActualWidth is therefore the width that seeking divides by.
        _lockedRow = new Grid
        {
            ColumnSpacing = 10,
            MinHeight = 36,
            Visibility = Visibility.Collapsed,
        };
        _lockedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _lockedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _lockedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(leftTools, 0);
        Grid.SetColumn(_waveHost, 1);
        Grid.SetColumn(rightTools, 2);
        _lockedRow.Children.Add(leftTools);
        _lockedRow.Children.Add(_waveHost);
        _lockedRow.Children.Add(rightTools);

        // The transcript sits above whichever row Refresh makes visible; both rows start
        // collapsed.
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(_liveWords);
        stack.Children.Add(_holdingRow);
        stack.Children.Add(_lockedRow);

        base.Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(1),
            Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            Child = stack,
        };
    }

    /// <summary>Whether the composer's '+' stays beside the review row: attachments can still be
    /// staged to go with the memo until it is being sent.</summary>
    public bool RecorderKeepsPlus => _controller.State.Phase != MemoPhase.Ending;

    /// <summary>The review state's automation default button: send.</summary>
    public void FocusPrimary() => _sendBtn.Focus(FocusState.Programmatic);

    /// <summary>Folds controller state into the visuals (idempotent — safe
    /// to call repeatedly).</summary>
    public void Refresh(IMemoChatHost host, bool attachmentsPreparing = false)
    {
        // An inactive controller hides the bar and also resets the transcript view; the
        // Pressing/Idle branch below hides it without that reset.
        if (!_controller.IsActive(host))
        {
            Visibility = Visibility.Collapsed;
            _liveWords.Reset();
            return;
        }

        // Layout is chosen from ShownPhase, while the submitting check, the clock and the hints
        // read State, so the two can differ.
        var state = _controller.State;
        var shown = _controller.ShownPhase;

        // Pressing / Idle mount nothing.
        if (shown is MemoPhase.Pressing or MemoPhase.Idle)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        var submitting = state.Phase == MemoPhase.Ending;
        // Clamped at zero so the clock never counts negative; with a Limit of 60 and 52 seconds
        // recorded, remaining is 8, which is 10 or less, so the clock takes the caution brush
        // while recording.
        var remaining = Math.Max(0, _controller.Limit - state.Seconds);
        var clockBrush = ThemeBrushes.Get(
            state.IsRecording && remaining <= 10 ? "SystemFillColorCautionBrush" : "TextFillColorPrimaryBrush");

        if (shown == MemoPhase.Holding)
        {
            _holdingRow.Visibility = Visibility.Visible;
            _lockedRow.Visibility = Visibility.Collapsed;

            _liveWords.UpdatePlain(_controller.Words, editable: false);
            // Opacity runs from 0.1 to 1.0: phase 4 gives sin(π/2) = 1, so opacity 1.0; phase 12
            // gives −1, so opacity 0.1; phases 0 and 8 give 0.55.
            _pulsePhase = (_pulsePhase + 1) % 16;
            _redDot.Opacity = 0.55 + 0.45 * Math.Sin(_pulsePhase * Math.PI / 8);
            _holdClock.Text = MemoPolicy.Length(state.Seconds);
            _holdClock.Foreground = clockBrush;
            // Both hints switch their text and brush together, from the armed and near flags the
            // controller computes for the drag.
            _slideHint.Text = state.CancelArmed ? "Release to Cancel" : "‹ Slide left to cancel";
            _slideHint.Foreground = ThemeBrushes.Get(
                state.CancelArmed ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            _lockHint.Text = state.LockNear ? "Release to Lock" : "↑ Slide up to lock";
            _lockHint.Foreground = ThemeBrushes.Get(
                state.LockNear ? "AccentFillColorDefaultBrush" : "TextFillColorTertiaryBrush");
            return;
        }

        // Locked and review: one row, state-driven content.
        _holdingRow.Visibility = Visibility.Collapsed;
        _lockedRow.Visibility = Visibility.Visible;

        var reviewing = shown == MemoPhase.Review;
        // While Ending, delete, stop and send are disabled, but play/pause and scrubbing stay
        // available.
        _deleteBtn.IsEnabled = !submitting;
        _stopBtn.IsEnabled = !submitting;
        // Send also waits while staged attachments are still preparing, since they go with the memo.
        _sendBtn.IsEnabled = !submitting && !attachmentsPreparing;
        // In review, stop gives way to play in the same toolbar, so the right-hand tools shrink to
        // clock and send.
        _stopBtn.Visibility = reviewing ? Visibility.Collapsed : Visibility.Visible;
        _playReviewBtn.Visibility = reviewing ? Visibility.Visible : Visibility.Collapsed;

        // Edits are allowed only in review; they reach the controller through the WordsEdited
        // handler wired in the constructor.
        _liveWords.UpdatePlain(_controller.Words, editable: reviewing);

        // Needs both Review shown and a file; Review without a file falls through to the live
        // meter branch below.
        if (reviewing && _controller.File is { } review)
        {
            // Guarded the moment the durable file exists (REVIEWING only).
            var playState = _player?.StateOf(review.Path) ?? MemoPlayState.Idle;
            var currentTime = _player?.CurrentTime(review.Path) ?? 0;
            // Prefers the file's own length and falls back to the player's duration; for example,
            // 15 s played of 60 gives a fraction of 0.25, and a zero duration gives 0 instead of
            // dividing.
            var duration = review.Seconds > 0 ? review.Seconds : _player?.Duration ?? 0;
            var fraction = duration > 0 ? Math.Clamp(currentTime / duration, 0, 1) : 0;

            _playReviewIcon.Glyph = playState == MemoPlayState.Playing ? "\uE769" : "\uE768";
            AutomationProperties.SetName(
                _playReviewBtn,
                playState == MemoPlayState.Playing ? "Pause voice memo" : "Play voice memo");

            // Reads as (Playing or Paused) and duration > 0; then the clock shows the time left,
            // 60 − 15 = 45 s in the example, and otherwise it shows the total length.
            _lockedClock.Text = playState is MemoPlayState.Playing or MemoPlayState.Paused && duration > 0
                ? MemoPolicy.Length(Math.Max(0, duration - currentTime))
                : MemoPolicy.Total(duration);
            _lockedClock.Foreground = ThemeBrushes.Get("TextFillColorPrimaryBrush");

            // Spreads the file's stored peaks over all 48 bars, using the same 3 and 24 arguments
            // as the live meter so both fit the 28-high strip.
            var heights = MemoBubbleLayout.BarHeights(
                review.Peaks, ReviewBarCount, 3, 24);
            var playedBrush = ThemeBrushes.Get("AccentFillColorDefaultBrush");
            var unplayedBrush = ThemeBrushes.Get("ControlStrongFillColorDefaultBrush");
            for (var i = 0; i < ReviewBarCount; i++)
            {
                // Visibility is reset here because the live branch collapses bars 36 to 47.
                _bars[i].Visibility = Visibility.Visible;
                _bars[i].Height = heights[i];
                // A bar counts as played when its centre, (i + 0.5) / 48, is at or below the
                // fraction; at 0.25, bars 0 to 11 are played (bar 11 centre ≈ 0.240, bar 12 ≈
                // 0.260).
                _bars[i].Fill = (i + 0.5) / ReviewBarCount <= fraction
                    ? playedBrush
                    : unplayedBrush;
            }
            return;
        }

        // Live: plain bars (no animation) until a durable file exists.
        _lockedClock.Text = MemoPolicy.Length(state.Seconds);
        // Unlike review, the live clock uses clockBrush, so it turns to the caution colour in the
        // last 10 seconds of recording.
        _lockedClock.Foreground = clockBrush;

        // Shapes the live levels into the 36-bar look.
        var liveHeights = MemoLiveWaveMath.Shape(
            _controller.Levels, LiveBarCount, 3, 24);
        var liveBrush = ThemeBrushes.Get("SystemFillColorCriticalBrush");
        // Walks all 48 bars but reads liveHeights only below LiveBarCount; bars beyond it are
        // collapsed so the meter shows 36 bars.
        for (var i = 0; i < ReviewBarCount; i++)
        {
            if (i < LiveBarCount)
            {
                _bars[i].Visibility = Visibility.Visible;
                _bars[i].Height = liveHeights[i];
                _bars[i].Fill = liveBrush;
            }
            else
            {
                _bars[i].Visibility = Visibility.Collapsed;
            }
        }
    }

    private void ToggleReviewPlayback()
    {
        // Does nothing without a player or a finished file.
        if (_player is null || _controller.File is not { } review)
        {
            return;
        }

        // The path is the key the player tracks state by, and the resolved local file is what it
        // plays.
        _player.Toggle(review.Path, MemoResolve.LocalFile(review.Path));
    }

    private void OnWavePointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // A scrub starts only in review with both a file and a player; otherwise the press is left
        // unhandled.
        if (_controller.ShownPhase != MemoPhase.Review
            || _controller.File is not { } review
            || _player is null)
        {
            return;
        }

        _scrubbing = true;
        // Capturing keeps the move and release events coming to this host even when the drag
        // leaves the waveform.
        _waveHost.CapturePointer(e.Pointer);
        // The press itself seeks, so a tap jumps straight to that position.
        SeekFromPointer(e, review);
        e.Handled = true;
    }

    private void OnWavePointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Rechecks the file and player on each move, because either could be gone since the press.
        if (!_scrubbing || _controller.File is not { } review || _player is null)
        {
            return;
        }

        SeekFromPointer(e, review);
        e.Handled = true;
    }

    private void OnWavePointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_scrubbing)
        {
            return;
        }

        _scrubbing = false;
        // Releasing capture here also runs when capture was already lost, since that event routes
        // to this handler.
        _waveHost.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void SeekFromPointer(PointerRoutedEventArgs e, MemoFile review)
    {
        var position = e.GetCurrentPoint(_waveHost).Position;
        // The pointer X is taken relative to the waveform host and turned into a playback fraction
        // against its current width.
        var fraction = MemoBubbleLayout.ClampFraction(position.X, _waveHost.ActualWidth);
        _player?.Seek(review.Path, fraction, MemoResolve.LocalFile(review.Path));
    }
}
