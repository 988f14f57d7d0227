/*
 * Turns a chat message that parses as a voice memo into a bubble whose controls drive a shared
 * player and a shared waveform-shape store, and redraws itself from a snapshot of both. TryCreate
 * accepts only user messages that parse; the constructor then builds the visual tree once and
 * wires the events. Everything visible is recomputed in Refresh from MemoBubbleLayout.Snapshot
 * rather than held in fields. Player and shape subscriptions are attached in Loaded and removed in
 * Unloaded, and their callbacks post Refresh to the dispatcher queue captured at construction. A
 * 100 ms timer keeps the clock and bar fill moving while playing, and the waveform is requested at
 * most once per instance on a background task.
 */
using System;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace IxdaZo.Features.Voice;

/// <summary>
/// The voice memo chat bubble: play/pause, a 48-bar waveform that seeks on tap,
/// drag or arrow keys, a collapsible transcript, speed, the clock text,
/// and a retry affordance for a failed load.
/// </summary>
public sealed class MemoBubbleView : UserControl
{
    /// <summary>
    /// The memo's Path is the key for every call into the player, the shape store and the shared
    /// waveform queue.
    /// </summary>
    private readonly VoiceMemo _memo;
    /// <summary>
    /// This field and the next one are never read here directly; they are only passed on to
    /// Snapshot on each Refresh.
    /// </summary>
    private readonly bool _pending;
    private readonly bool _sendFailed;
    private readonly string? _profile;
    private readonly IMemoGateway? _gateway;
    private readonly MemoAccountStores? _stores;
    private readonly MemoPlayer? _player;
    /// <summary>
    /// Captured on the constructing thread, so the constructor must run on a UI thread: this queue
    /// creates the progress timer and receives every posted Refresh and store update.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _queue;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _progressTimer;

    private readonly Button _playBtn;
    private readonly FontIcon _playIcon;
    private readonly ProgressRing _spinner;
    private readonly ContentControl _waveHost;
    /// <summary>
    /// The literal 48 matches Bars; the loops index this array by Bars, so the two must change
    /// together.
    /// </summary>
    private readonly Rectangle[] _bars = new Rectangle[48];
    private readonly TextBlock _clock;
    private readonly Button _speedBtn;
    private readonly StackPanel _errorRow;
    private readonly TextBlock _transcript;
    private readonly Button _toggleTranscriptBtn;
    private readonly TextBlock _restText;
    /// <summary>
    /// Survives every Refresh and changes only when the More/Less button is clicked.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// True from a press until release, cancel or lost capture; pointer moves seek only while it is
    /// set.
    /// </summary>
    private bool _scrubbing;
    /// <summary>
    /// Set once and never cleared, so the waveform is requested at most once per instance;
    /// OnUnloaded also reads it to decide whether to call Leave on the shared queue.
    /// </summary>
    private bool _waveformRequested;
    private const int Bars = 48;

    /// <summary>
    /// Returns null for non-user messages and for text that VoiceMemo.Parse rejects. The stores
    /// come from the session when it has them, otherwise from the feature, while the player is
    /// always the feature-wide one.
    /// </summary>
    public static FrameworkElement? TryCreate(ChatMessage message, ChatSession? session = null)
    {
        if (message.Role != Role.User)
        {
            return null;
        }
        var memo = VoiceMemo.Parse(message.Text);
        if (memo == null)
        {
            return null;
        }
        var stores = session?.MemoStores ?? VoiceMemosFeature.Stores;
        var player = VoiceMemosFeature.Player;
        return new MemoBubbleView(
            memo,
            message.IsPending,
            sendFailed: message.Error != null,
            profile: session?.Profile,
            gateway: session?.MemoGateway,
            stores: stores,
            player: player);
    }

    public MemoBubbleView(
        VoiceMemo memo,
        bool pending,
        bool sendFailed,
        string? profile,
        IMemoGateway? gateway,
        MemoAccountStores? stores,
        MemoPlayer? player)
    {
        _memo = memo;
        _pending = pending;
        _sendFailed = sendFailed;
        _profile = profile;
        _gateway = gateway;
        _stores = stores;
        _player = player;
        // GetForCurrentThread ties the bubble to the thread that builds it.
        _queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

        MinWidth = 260;
        MaxWidth = 380;
        AutomationProperties.SetAutomationId(this, "memo.bubble");

        _playIcon = new FontIcon { Glyph = "\uE768", FontSize = 14 };
        _playIcon.Foreground = ThemeBrushes.Get("HQMeTextBrush");
        // The spinner shares a grid cell with the icon, and Refresh shows only one of them at a
        // time.
        _spinner = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
        var playHost = new Grid();
        playHost.Children.Add(_playIcon);
        playHost.Children.Add(_spinner);
        _playBtn = new Button
        {
            Content = playHost,
            Width = 36,
            Height = 36,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(18),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_playBtn, "memo.bubble.play");
        // Click only forwards to TogglePlay; the icon and the automation name follow whatever
        // state the player reports back through Refresh.
        _playBtn.Click += (_, _) => TogglePlay();

        // Waveform: 48 bars on a transparent grid so a tap hits even between bars.
        var waveGrid = new Grid { MinHeight = 30, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), VerticalAlignment = VerticalAlignment.Center };
        var barsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = 26, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < Bars; i++)
        {
            // The height of 5 lasts only until the first Refresh, which sets every bar's height
            // from BarHeights.
            var bar = new Rectangle { Width = 2.5, Height = 5, RadiusX = 1.2, RadiusY = 1.2, VerticalAlignment = VerticalAlignment.Center };
            _bars[i] = bar;
            barsPanel.Children.Add(bar);
        }
        waveGrid.Children.Add(barsPanel);
        // IsTabStop lets the waveform take keyboard focus so OnWaveKeyDown receives the arrow,
        // Enter and Space keys.
        _waveHost = new ContentControl
        {
            MinHeight = 30,
            IsTabStop = true,
            UseSystemFocusVisuals = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Content = waveGrid,
        };
        AutomationProperties.SetAutomationId(_waveHost, "memo.bubble.waveform");
        AutomationProperties.SetName(_waveHost, "Voice memo waveform. Use Left and Right arrows to seek.");
        _waveHost.PointerPressed += OnWavePressed;
        _waveHost.PointerMoved += OnWaveMoved;
        _waveHost.PointerReleased += OnWaveReleased;
        // Release, cancel and lost capture all share one handler, so an interrupted drag cannot
        // leave _scrubbing set.
        _waveHost.PointerCanceled += OnWaveReleased;
        _waveHost.PointerCaptureLost += OnWaveReleased;
        _waveHost.KeyDown += OnWaveKeyDown;

        _clock = new TextBlock
        {
            Text = "0:00",
            FontSize = 11,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("HQMeTextBrush"),
            Opacity = 0.85,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _speedBtn = new Button
        {
            Content = "1×",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(7, 2, 7, 2),
            MinHeight = 22,
            MinWidth = 34,
            CornerRadius = new CornerRadius(10),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_speedBtn, "memo.bubble.speed");
        AutomationProperties.SetName(_speedBtn, "Playback speed");
        // Without a player the click does nothing.
        _speedBtn.Click += (_, _) => _player?.CycleSpeed();

        var metaGrid = new Grid();
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        metaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_clock, 0);
        Grid.SetColumn(_speedBtn, 1);
        metaGrid.Children.Add(_clock);
        metaGrid.Children.Add(_speedBtn);

        var scrubRow = new StackPanel { Spacing = 3 };
        scrubRow.Children.Add(_waveHost);
        scrubRow.Children.Add(metaGrid);

        var controlRow = new Grid { ColumnSpacing = 10 };
        controlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controlRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_playBtn, 0);
        Grid.SetColumn(scrubRow, 1);
        controlRow.Children.Add(_playBtn);
        controlRow.Children.Add(scrubRow);

        var errorText = new TextBlock
        {
            Text = "Couldn’t load audio",
            FontSize = 12,
            Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var retryBtn = new Button
        {
            Content = "Try Again",
            FontSize = 12,
            Padding = new Thickness(6, 2, 6, 2),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(retryBtn, "memo.bubble.retry");
        retryBtn.Click += (_, _) => RetryLoad();
        _errorRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _errorRow.Children.Add(errorText);
        _errorRow.Children.Add(retryBtn);

        _transcript = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeBrushes.Get("HQMeTextBrush"),
            Opacity = 0.92,
            Margin = new Thickness(0, 8, 0, 0),
        };
        AutomationProperties.SetAutomationId(_transcript, "memo.bubble.transcript");
        _toggleTranscriptBtn = new Button
        {
            Content = "More",
            FontSize = 11,
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 2, 0, 0),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(_toggleTranscriptBtn, "memo.bubble.toggleTranscript");
        _toggleTranscriptBtn.Click += (_, _) =>
        {
            _expanded = !_expanded;
            ApplyTranscriptCollapse();
        };

        // Filled once from memo.Rest and never updated by Refresh; null or whitespace keeps it
        // collapsed.
        _restText = new TextBlock
        {
            Text = memo.Rest,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = ThemeBrushes.Get("HQMeTextBrush"),
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = string.IsNullOrWhiteSpace(memo.Rest) ? Visibility.Collapsed : Visibility.Visible,
        };

        var column = new StackPanel();
        column.Children.Add(controlRow);
        column.Children.Add(_errorRow);
        column.Children.Add(_transcript);
        column.Children.Add(_toggleTranscriptBtn);
        column.Children.Add(_restText);

        Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10, 12, 10),
            Background = ThemeBrushes.Get("HQMeBubbleBrush"),
            BorderBrush = ThemeBrushes.Get("HQMeBorderBrush"),
            BorderThickness = new Thickness(1),
            Child = column,
        };

        // The timer only calls Refresh; Refresh itself starts and stops it according to the play
        // state.
        _progressTimer = _queue.CreateTimer();
        _progressTimer.Interval = TimeSpan.FromMilliseconds(100);
        _progressTimer.Tick += (_, _) => Refresh();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Runs before any subscription exists, so the bubble shows its initial state even before
        // it is loaded.
        Refresh();
    }

    /// <summary>
    /// Subscriptions live only while the bubble is in the tree. The Refresh here picks up changes
    /// made while it was unloaded, and the waveform request follows.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_player != null)
        {
            _player.Changed += OnPlayerChanged;
        }
        if (_stores?.Shapes != null)
        {
            _stores.Shapes.Changed += OnShapeChanged;
        }
        Refresh();
        EnsureWaveformLoaded();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stopping here keeps ticks from reaching a bubble that has left the tree; Refresh
        // restarts the timer if playback is still running.
        _progressTimer.Stop();
        if (_player != null)
        {
            _player.Changed -= OnPlayerChanged;
        }
        if (_stores?.Shapes != null)
        {
            _stores.Shapes.Changed -= OnShapeChanged;
        }
        if (_waveformRequested)
        {
            MemoWaveformQueue.Shared.Leave(_memo.Path);
        }
    }

    private void OnPlayerChanged(string? path)
    {
        // A null path is treated as a change that affects every bubble. Refresh is posted rather
        // than called directly, so it runs on the thread that owns the controls whichever thread
        // raised the event.
        if (path == null || path == _memo.Path)
        {
            _queue.TryEnqueue(Refresh);
        }
    }

    private void OnShapeChanged(string path)
    {
        if (path == _memo.Path)
        {
            _queue.TryEnqueue(Refresh);
        }
    }

    private void Refresh()
    {
        // The snapshot merges player state, cached shape, pending and send-failure flags into one
        // value that everything below reads.
        var snap = MemoBubbleLayout.Snapshot(_memo, _player, _stores?.Shapes, _pending, _sendFailed);

        var loading = snap.PlayState == MemoPlayState.Loading;
        _spinner.IsActive = loading;
        _spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        _playIcon.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
        _playIcon.Glyph = snap.PlayState == MemoPlayState.Playing ? "\uE769" : "\uE768";
        AutomationProperties.SetName(_playBtn, snap.PlayState == MemoPlayState.Playing ? "Pause voice memo" : "Play voice memo");

        if (snap.PlayState == MemoPlayState.Playing)
        {
            // The IsRunning check avoids restarting the timer on every Refresh during playback;
            // any state other than Playing stops it.
            if (!_progressTimer.IsRunning)
            {
                _progressTimer.Start();
            }
        }
        else
        {
            _progressTimer.Stop();
        }

        _clock.Text = snap.ClockText;
        _speedBtn.Content = snap.SpeedLabel;
        _errorRow.Visibility = snap.LoadFailed ? Visibility.Visible : Visibility.Collapsed;

        // Heights are recomputed for all Bars on each pass; Fill is the same brush for every bar,
        // so only Opacity separates played from unplayed bars.
        var heights = MemoBubbleLayout.BarHeights(snap.Peaks, Bars, 3, 22);
        var active = ThemeBrushes.Get("HQMeTextBrush");
        for (var i = 0; i < Bars; i++)
        {
            _bars[i].Height = heights[i];
            _bars[i].Fill = active;
            // A bar is filled when its centre lies at or before the progress fraction. For
            // example, with 48 bars and progress 0.5, bars 0 to 23 are filled (23.5/48 ≈ 0.49). In
            // any state other than Playing or Paused, every bar is dimmed.
            var filled = (snap.PlayState is MemoPlayState.Playing or MemoPlayState.Paused) &&
                        ((i + 0.5) / Bars) <= snap.Progress;
            _bars[i].Opacity = filled ? 1.0 : 0.4;
        }

        _transcript.Text = snap.WordsText;
        // The transcript text can change between refreshes, so the collapse rule is reapplied each
        // time.
        ApplyTranscriptCollapse();
    }

    private void ApplyTranscriptCollapse()
    {
        // A transcript counts as long when it exceeds 130 characters or contains a line break. For
        // example, a 100-character single line hides the toggle, while a 40-character text with
        // one newline shows it.
        var long_ = _transcript.Text.Length > 130 || _transcript.Text.Contains('\n');
        // MaxLines 0 removes the limit. _expanded is not reset when the text gets short, so an
        // expanded transcript stays unlimited even after its toggle is hidden.
        _transcript.MaxLines = _expanded ? 0 : 3;
        _toggleTranscriptBtn.Visibility = long_ ? Visibility.Visible : Visibility.Collapsed;
        _toggleTranscriptBtn.Content = _expanded ? "Less" : "More";
    }

    /// <summary>
    /// Produces a deferred function that yields a file path; a fresh one is built for every action.
    /// With both stores and player it goes through MemoResolve.Through with the profile and
    /// gateway, otherwise it uses the memo path as a local file.
    /// </summary>
    private Func<System.Threading.Tasks.Task<string>> MakeResolver()
    {
        if (_stores != null && _player != null)
        {
            return MemoResolve.Through(_stores, _memo.Path, _profile, _gateway, _player);
        }
        return MemoResolve.LocalFile(_memo.Path);
    }

    private void TogglePlay()
    {
        _player?.Toggle(_memo.Path, MakeResolver());
    }

    private void RetryLoad()
    {
        // The player's failure record and the shape store's failed mark are both cleared first, so
        // Play actually attempts the load again.
        if (_player == null) return;
        _player.ForgetFailure(_memo.Path);
        _stores?.Shapes?.UnmarkFailed(_memo.Path);
        _player.Play(_memo.Path, MakeResolver());
    }

    private void EnsureWaveformLoaded()
    {
        // A request is made only once, only with a shape store, and only when no shape is cached
        // and the path is not already marked failed.
        if (!_waveformRequested && _stores?.Shapes is { } shapes && shapes.Shape(_memo.Path) == null && !shapes.Failed.Contains(_memo.Path))
        {
            _waveformRequested = true;
            var resolve = MakeResolver();
            // The store and path are copied into locals so the background task does not read the
            // instance fields.
            var path = _memo.Path;
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                MemoPeaks? result;
                try
                {
                    // The shared queue is keyed by path, and the loader it runs resolves the file,
                    // checks for cancellation and then computes the peaks with the WAV decoder.
                    result = await MemoWaveformQueue.Shared.Load(path, async ct =>
                    {
                        var file = await resolve();
                        ct.ThrowIfCancellationRequested();
                        return MemoWaveform.Compute(file, WavMemoAudio.Decoder, ct);
                    });
                }
                catch (OperationCanceledException)
                {
                    // A cancelled load ends quietly and does not mark the path failed.
                    return;
                }
                catch (Exception)
                {
                    // Any other failure is recorded on the UI queue, which stops later
                    // EnsureWaveformLoaded calls from trying again until RetryLoad clears it.
                    _queue.TryEnqueue(() => shapes.MarkFailed(path));
                    return;
                }
                var peaks = result.Value;
                // Success stores peaks and duration on the UI queue, so the store is only changed
                // from that thread.
                _queue.TryEnqueue(() => shapes.Remember(path, peaks.Peaks, peaks.Seconds));
            });
        }
    }

    private void OnWavePressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _scrubbing = true;
        // Capturing the pointer keeps moves and the release coming to the waveform even if the
        // drag leaves it; Handled stops the events from reaching parent elements.
        _waveHost.CapturePointer(e.Pointer);
        SeekAt(e);
        e.Handled = true;
    }

    private void OnWaveMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_scrubbing) return;
        SeekAt(e);
        e.Handled = true;
    }

    private void OnWaveReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_scrubbing) return;
        _scrubbing = false;
        _waveHost.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void SeekAt(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_player == null) return;
        // The pointer's x position inside the waveform host and the host's width become a
        // fraction, which goes to Seek together with a resolver, as Toggle and Play also receive
        // one.
        var fraction = MemoBubbleLayout.ClampFraction(e.GetCurrentPoint(_waveHost).Position.X, _waveHost.ActualWidth);
        _player.Seek(_memo.Path, fraction, MakeResolver());
    }

    private void OnWaveKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (_player == null) return;
        // The duration comes from the player when this memo is current and reports a positive
        // value, otherwise from the cached shape, otherwise 0. With no known duration the handler
        // returns early, so Enter and Space do nothing either.
        var duration = _player.IsCurrent(_memo.Path) && _player.Duration > 0
            ? _player.Duration
            : (_stores?.Shapes?.Shape(_memo.Path)?.Seconds ?? 0);
        if (duration <= 0) return;
        var current = _player.CurrentTime(_memo.Path);
        switch (e.Key)
        {
            case VirtualKey.Left:
                // Arrows move five seconds and the target becomes a clamped fraction. At 12 s of
                // 60 s, Left gives 7/60 ≈ 0.117; at 3 s it gives −2/60, clamped to 0; at 58 s,
                // Right gives 63/60, clamped to 1.
                _player.Seek(_memo.Path, Math.Clamp((current - 5) / duration, 0, 1), MakeResolver());
                e.Handled = true;
                break;
            case VirtualKey.Right:
                _player.Seek(_memo.Path, Math.Clamp((current + 5) / duration, 0, 1), MakeResolver());
                e.Handled = true;
                break;
            // Keys not listed here stay unhandled and go on to parent elements.
            case VirtualKey.Enter or VirtualKey.Space:
                TogglePlay();
                e.Handled = true;
                break;
        }
    }
}
