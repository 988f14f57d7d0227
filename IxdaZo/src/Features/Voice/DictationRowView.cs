/*
 * Builds a compact recording card in code and drives it entirely from the DictationState passed to
 * Update. The card stays hidden unless the dictation targets this chat and is past a quick start.
 * It shows a spinner while starting or transcribing. While recording, it shows the clock, enables
 * Done and animates five level bars from a 50 ms dispatcher timer. The cancel and Done buttons
 * only raise events, and the owner decides what they do.
 */
using System;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;

namespace IxdaZo.Features.Voice;

/// <summary>
/// Recording surface above the composer: [✕ | animated bars | clock | Done] with
/// muted live-words beneath, inside a rounded card. Own instance per chat open;
/// stops its animation timer on unload so nothing leaks.
/// </summary>
public sealed class DictationRowView : UserControl
{
    /// <summary>
    /// One rectangle per bar; PaintBars reads one height per bar from DictationBarsMath.
    /// </summary>
    private const int BarCount = 5;

    private readonly LiveWordsView _liveWords;
    private readonly Button _cancelBtn;
    private readonly FontIcon _micIcon;
    private readonly ProgressRing _spinner;
    private readonly TextBlock _statusText;
    private readonly TextBlock _clockText;
    private readonly Rectangle[] _bars;
    private readonly Button _doneBtn;
    private readonly DispatcherQueueTimer _animTimer;

    /// <summary>
    /// Kept so that timer ticks, which receive no state, can read the latest Level.
    /// </summary>
    private DictationState _state = DictationState.Idle;
    /// <summary>
    /// Animation clock in seconds. It advances 0.05 per 50 ms tick while the timer runs and is
    /// never reset, so the bars continue from where they stopped after a pause.
    /// </summary>
    private double _phaseSeconds;

    public event System.Action? CancelClicked;
    public event System.Action? DoneClicked;

    public DictationRowView()
    {
        Margin = new Thickness(0, 0, 0, 6);
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "dictation.row");

        _liveWords = new LiveWordsView(2);

        _cancelBtn = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
            MinWidth = 30, MinHeight = 30, Padding = new Thickness(4), CornerRadius = new CornerRadius(15),
            Style = ThemeBrushes.Res<Style>("QuietButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_cancelBtn, "dictation.cancel");
        AutomationProperties.SetName(_cancelBtn, "Cancel dictation");
        ToolTipService.SetToolTip(_cancelBtn, "Cancel dictation");
        // The buttons only raise events; DictationHost turns them into Cancel and DoneAsync calls
        // on the controller.
        _cancelBtn.Click += (_, _) => CancelClicked?.Invoke();

        _micIcon = new FontIcon { Glyph = "\uE720", FontSize = 14, Foreground = ThemeBrushes.Get("AccentFillColorDefaultBrush"), VerticalAlignment = VerticalAlignment.Center };
        // The spinner and the mic icon share one slot, and Update shows exactly one of them.
        _spinner = new ProgressRing { Width = 14, Height = 14, IsActive = false, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        _statusText = new TextBlock { Text = "Dictating", FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_statusText, "dictation.status");
        _clockText = new TextBlock
        {
            Text = "0:00", FontSize = 12,
            FontFamily = ThemeBrushes.Res<FontFamily>("CodeFont"),
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(_clockText, "dictation.clock");

        var barsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        _bars = new Rectangle[BarCount];
        for (int i = 0; i < BarCount; i++)
        {
            // Bars start at height 4, the same minimum passed to DictationBarsMath and restored
            // when recording stops.
            var bar = new Rectangle
            {
                Width = 3, Height = 4, RadiusX = 1.5, RadiusY = 1.5,
                Fill = ThemeBrushes.Get("AccentFillColorDefaultBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _bars[i] = bar;
            barsPanel.Children.Add(bar);
        }

        _doneBtn = new Button
        {
            Content = "Done", FontSize = 12, Padding = new Thickness(12, 4, 12, 4), CornerRadius = new CornerRadius(14),
            Style = ThemeBrushes.Res<Style>("AccentButtonStyle"),
        };
        AutomationProperties.SetAutomationId(_doneBtn, "dictation.done");
        _doneBtn.Click += (_, _) => DoneClicked?.Invoke();

        // [cancel | icon/spinner/status/clock] | bars | done
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center,
        };
        left.Children.Add(_cancelBtn);
        left.Children.Add(_micIcon);
        left.Children.Add(_spinner);
        left.Children.Add(_statusText);
        left.Children.Add(_clockText);

        // The star column gives the status group the spare width, which keeps the bars and Done at
        // their natural size on the right edge.
        var row = new Grid { ColumnSpacing = 10, MinHeight = 32 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(barsPanel, 1);
        Grid.SetColumn(_doneBtn, 2);
        row.Children.Add(left);
        row.Children.Add(barsPanel);
        row.Children.Add(_doneBtn);

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(_liveWords);
        stack.Children.Add(row);

        Content = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 8, 10, 8),
            BorderThickness = new Thickness(1),
            Background = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            Child = stack,
        };

        // The timer belongs to the thread that creates the view, so the view must be built on the
        // UI thread; its ticks then run there and can set bar heights directly.
        _animTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _animTimer.Interval = TimeSpan.FromMilliseconds(50);
        _animTimer.Tick += (_, _) =>
        {
            _phaseSeconds += 0.05;
            PaintBars();
        };
        // Stops the timer when the view leaves the tree; a later Update in the Recording phase
        // starts it again.
        Unloaded += (_, _) => _animTimer.Stop();
    }

    public void Update(DictationState state, bool activeHere)
    {
        _state = state;
        // A state for another chat's scope, or an idle state, hides the card and clears its live
        // words.
        if (!activeHere || state.Phase == DictationPhase.Idle)
        {
            Visibility = Visibility.Collapsed;
            _animTimer.Stop();
            _liveWords.Reset();
            return;
        }
        // When StartingShown is false the method returns before touching the other elements, so
        // they keep their last values until a visible phase arrives.
        if (state.Phase == DictationPhase.Starting && !state.StartingShown)
        {
            // Quick grabs never flash "Starting…"; keep the row collapsed.
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;

        // Starting and Transcribing show the spinner in place of the mic icon, while Recording
        // shows the icon with the status "Dictating".
        bool busy = state.Phase is DictationPhase.Starting or DictationPhase.Transcribing;
        _spinner.IsActive = busy;
        _spinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        _micIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        _statusText.Text = state.Phase switch
        {
            DictationPhase.Starting => "Starting…",
            DictationPhase.Transcribing => "Transcribing…",
            _ => "Dictating",
        };
        _clockText.Text = state.Clock;
        _clockText.Visibility = state.Phase == DictationPhase.Recording ? Visibility.Visible : Visibility.Collapsed;
        _clockText.Foreground = ThemeBrushes.Get(state.IsWarningCountdown
            ? "SystemFillColorCautionBrush"
            : "TextFillColorSecondaryBrush");
        // Done is enabled only while recording, so it cannot be pressed during start-up or
        // transcription.
        _doneBtn.IsEnabled = state.Phase == DictationPhase.Recording;

        _liveWords.Update(state.LiveWords);

        if (state.Phase == DictationPhase.Recording)
        {
            // The IsRunning check avoids restarting the timer on every state update, and painting
            // now shows the new level without waiting for a tick.
            if (!_animTimer.IsRunning) _animTimer.Start();
            PaintBars();
        }
        else
        {
            _animTimer.Stop();
            foreach (var bar in _bars) bar.Height = 4;
        }
    }

    private void PaintBars()
    {
        // Passes the level, the phase and the bounds 4 and 20; 20 matches the bars panel's height.
        var heights = DictationBarsMath.Heights(_state.Level, _phaseSeconds, 4, 20);
        for (int i = 0; i < _bars.Length; i++) _bars[i].Height = heights[i];
    }
}
