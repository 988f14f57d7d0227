/*
 * The turn's "is thinking…" row at the foot of the transcript. ThinkingRow in Core decides whether
 * a running turn owes one and what it reads; this view places it in the chat's transcript footer,
 * counts the seconds since the turn's wait began, and opens the steps when the row offers them.
 */
using System;
using Taltedex.Core.Transcripts;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Transcript;

public sealed class ThinkingRowView
{
    readonly ChatContext _ctx;
    readonly Action _openSteps;
    readonly HyperlinkButton _row = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(4, 2, 4, 2) };
    readonly TextBlock _text = new() { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly DispatcherQueueTimer _tick;
    WaitingRow? _wait;
    /// <summary>The turn the clock counts for, and when this view first saw it wait.</summary>
    string? _turn;
    DateTimeOffset _since;

    /// <summary>The words the row shows now; null while it is hidden.</summary>
    public string? Shown => _wait is null ? null : _text.Text;

    ThinkingRowView(ChatContext ctx, Action openSteps)
    {
        _ctx = ctx;
        _openSteps = openSteps;
        _text.Foreground = IxdaZo.ThemeBrushes.Res<Brush>("TextFillColorSecondaryBrush");
        _row.Content = _text;
        AutomationProperties.SetAutomationId(_row, ThinkingRow.AutomationId);
        _row.Click += (_, _) => { if (_wait?.OpensSteps == true) _openSteps(); };
        _tick = ctx.Page.DispatcherQueue.CreateTimer();
        _tick.Interval = TimeSpan.FromSeconds(1);
        _tick.Tick += (_, _) => Paint();
    }

    /// <summary>Puts the row in the chat's transcript footer and keeps it in step with the session.</summary>
    public static ThinkingRowView Attach(ChatContext ctx, Action openSteps)
    {
        var view = new ThinkingRowView(ctx, openSteps);
        ctx.TranscriptFooter.Children.Add(view._row);
        void Changed() => ctx.Page.DispatcherQueue.TryEnqueue(view.Update);
        ctx.Session.Changed += Changed;
        ctx.WaitsOnUserChanged += view.Update;
        ctx.Closed += () =>
        {
            ctx.Session.Changed -= Changed;
            ctx.WaitsOnUserChanged -= view.Update;
            view._tick.Stop();
        };
        view.Update();
        return view;
    }

    void Update()
    {
        var session = _ctx.Session;
        _wait = ThinkingRow.Build(new ThinkingRow.Input(session.Messages, session.Busy, session.EffectiveBotName)
        {
            WaitsOnUser = _ctx.WaitsOnUser,
        });
        if (_wait is null)
        {
            _turn = null;
            _tick.Stop();
            _row.Visibility = Visibility.Collapsed;
            return;
        }
        // The clock restarts only when the wait belongs to a new turn.
        if (_wait.Turn != _turn) { _turn = _wait.Turn; _since = DateTimeOffset.UtcNow; }
        _row.Visibility = Visibility.Visible;
        ToolTipService.SetToolTip(_row, _wait.OpensSteps ? ThinkingRow.StepsTip : null);
        if (!_tick.IsRunning) _tick.Start();
        Paint();
    }

    void Paint()
    {
        if (_wait is null) return;
        _text.Text = ThinkingRow.Words(_wait.Label, _wait.LongLabel, (DateTimeOffset.UtcNow - _since).TotalSeconds, _wait.Doing);
        AutomationProperties.SetName(_row, _text.Text);
    }
}
