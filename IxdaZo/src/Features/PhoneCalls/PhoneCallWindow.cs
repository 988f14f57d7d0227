/*
 * The phone call window: a form for a new call (number, who, goal, voicemail) and, once a call is
 * placed or picked, that call's live view (state, what happened, facts, the transcript, the
 * assistant's question to answer, mute, hold and hang up). The PhoneCallController does the work;
 * this window draws its records and polls the live call while one is active. One window at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Services;
using Taltedex.Core.PhoneCalls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using static IxdaZo.Features.Kanban.PageKit;

namespace IxdaZo.Features.PhoneCalls;

internal sealed class PhoneCallWindow : Window
{
    /// <summary>How often a live call is read back from Telnyx.</summary>
    static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    static PhoneCallWindow? _open;

    readonly PhoneCallController _controller;
    readonly StackPanel _body = new() { Spacing = 10, Padding = new Thickness(20), MaxWidth = 560 };
    readonly DispatcherQueueTimer _poll;
    /// <summary>
    /// Backing field for Show and CloseOpen. The constructor always points it at the newest window,
    /// and Closed clears it only if it still refers to that window.
    /// </summary>
    string? _callId;
    bool _reviewing;
    /// <summary>
    /// These values refill the form on every Render, because each Render rebuilds all controls.
    /// DialAsync and Call Again write them; Show resets them.
    /// </summary>
    PhoneStartIntent? _form;
    string? _problem;
    /// <summary>
    /// Set only while a dial is in flight. It disables the Call button, relabels it "Calling…", and
    /// makes PollAsync skip its refresh.
    /// </summary>
    bool _busy;

    /// <summary>Closes the open call window, if any.</summary>
    public static void CloseOpen() => _open?.Close();

    /// <summary>Shows the window for a call (by id), or the new-call form with <paramref name="prefill"/>;
    /// a window already open is reused and brought forward.</summary>
    public static void Show(PhoneCallController controller, PhoneStartIntent? prefill = null, string? callId = null, bool startInReview = false)
    {
        // An open window is reused only when it was built for this same controller; otherwise a
        // new window is created.
        var window = _open is { } open && open._controller == controller ? open : new PhoneCallWindow(controller);
        // A prefill with no call id always shows the form. Show(controller) with neither argument
        // shows the active call if there is one, else an empty form.
        window._callId = callId ?? (prefill is null ? controller.ActiveCall?.Id : null);
        window._form = prefill ?? new PhoneStartIntent("", "");
        window._reviewing = startInReview;
        window._problem = null;
        window.Render();
        window.Activate();
    }

    PhoneCallWindow(PhoneCallController controller)
    {
        _controller = controller;
        _open = this;
        Title = "Phone Call";
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        try
        {
            // The base size is multiplied by the main window's scale. At 1.5 this gives 840 by
            // 1080 pixels. Without a main window the scale is 1.0.
            double scale = App.Window?.Content?.XamlRoot?.RasterizationScale ?? 1.0;
            AppWindow.Resize(new SizeInt32((int)(560 * scale), (int)(720 * scale)));
        }
        catch (Exception ex) { AppLog.Note("phone", "window sizing failed (" + ex.GetType().Name + ")"); }
        _poll = DispatcherQueue.CreateTimer();
        _poll.Interval = PollEvery;
        // The task is discarded; PollAsync catches and logs its own failures, so none reach the
        // timer.
        _poll.Tick += (_, _) => _ = PollAsync();
        // Controller changes never render directly: OnChanged queues Render on this window's
        // dispatcher.
        _controller.Changed += OnChanged;
        // Stopping the timer and unsubscribing keeps a closed window from polling or rebuilding.
        // The _open check keeps a newer window registered.
        Closed += (_, _) =>
        {
            _poll.Stop();
            _controller.Changed -= OnChanged;
            if (_open == this) _open = null;
        };
    }

    void OnChanged() => DispatcherQueue.TryEnqueue(Render);

    async Task PollAsync()
    {
        // Skips the refresh while a dial is in flight.
        if (_busy) return;
        // The poll only asks the controller to refresh; it never calls Render itself.
        try { await _controller.RefreshActiveAsync(); }
        catch (Exception ex) { AppLog.Note("phone", "refresh failed: " + ex.GetType().Name); }
    }

    /// <summary>
    /// The controller's lookup by id comes first. The active call is used only when its id matches
    /// and FindCall returns null. A null id gives null, which Render turns into the form.
    /// </summary>
    PhoneCallRecord? Call => _callId is { } id ? _controller.FindCall(id) ?? (_controller.ActiveCall?.Id == id ? _controller.ActiveCall : null) : null;

    void Render()
    {
        // Everything is rebuilt, so text typed into a box but not yet stored in a field is gone
        // after this.
        _body.Children.Clear();
        if (Call is { } call) RenderCall(call);
        else RenderForm();
    }

    void RenderForm()
    {
        var form = _form ?? new PhoneStartIntent("", "");
        // No call is on screen, so there is nothing to poll.
        _poll.Stop();
        _body.Children.Add(Text(_reviewing ? "Review the Call" : "Place a Phone Call", 20, true));
        var to = new TextBox { Header = "Phone Number", Text = form.To, PlaceholderText = "+15550100123" };
        var name = new TextBox { Header = "Who (optional)", Text = form.TargetName ?? "" };
        var goal = new TextBox { Header = "What should the call accomplish?", Text = form.Goal, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96 };
        var voicemail = new ToggleSwitch { Header = "If voicemail answers", OnContent = "Leave a message", OffContent = "Hang up", IsOn = form.Voicemail == PhoneVoicemailChoice.LeaveMessage };
        AutomationProperties.SetAutomationId(to, "phone.form.to");
        AutomationProperties.SetAutomationId(goal, "phone.form.goal");
        _body.Children.Add(to);
        _body.Children.Add(name);
        _body.Children.Add(goal);
        _body.Children.Add(voicemail);
        if (!_controller.IsReady)
            _body.Children.Add(Text("Finish Phone Settings (API key, From number, Voice connection and Assistant) before calling.", 13, false, Caution));
        if (_problem is { } problem) _body.Children.Add(Text(problem, 13, false, Critical));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The intent is read from the boxes at the moment Call is pressed. The chat profile and
        // session carry over from the stored form unchanged, since this form has no fields for
        // them.
        var dial = Push(_busy ? "Calling…" : "Call", () => _ = DialAsync(new PhoneStartIntent(to.Text, goal.Text, name.Text,
            voicemail.IsOn ? PhoneVoicemailChoice.LeaveMessage : PhoneVoicemailChoice.HangUp, form.ChatProfile, form.ChatSessionId)), accent: true);
        dial.IsEnabled = !_busy;
        AutomationProperties.SetAutomationId(dial, "phone.form.call");
        actions.Children.Add(dial);
        actions.Children.Add(Quiet("Phone Settings…", () => { if (Content.XamlRoot is { } root) _ = PhoneCallsFeature.OpenSettingsAsync(root); }));
        actions.Children.Add(Quiet("Call History", () => { PhoneCallsFeature.OpenHistoryPage(); App.Window?.Activate(); }));
        _body.Children.Add(actions);
    }

    async Task DialAsync(PhoneStartIntent intent)
    {
        // Storing the intent first means the rerender during the dial, and any rerender after a
        // failure, keeps what the user typed.
        _form = intent;
        _busy = true;
        _problem = null;
        Render();
        try
        {
            var call = await _controller.DialAsync(intent);
            // A call id switches the next Render from the form to that call's view.
            _callId = call.Id;
            _reviewing = false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or TelnyxException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            // Only the listed exception types become the red message; the form is redrawn with it.
            _problem = ex.Message;
            // A dial that reached the controller is in history as could-not-connect; the form stays for another try.
            _callId = null;
        }
        finally
        {
            _busy = false;
            Render();
        }
    }

    void RenderCall(PhoneCallRecord call)
    {
        // The timer runs only while the shown call is active. The IsRunning check avoids
        // restarting a timer that is already running.
        if (call.IsActive) { if (!_poll.IsRunning) _poll.Start(); }
        else _poll.Stop();
        _body.Children.Add(Text(call.DisplayTarget, 20, true));
        var state = Text(PhoneCallPresentation.Title(call), 14, true, call.IsActive ? Accent : Secondary);
        AutomationProperties.SetAutomationId(state, "phone.call.state");
        _body.Children.Add(state);
        if (!call.IsActive) _body.Children.Add(Text(PhoneCallPresentation.WhatHappened(call), 14));
        // Facts are computed against the current UTC time, so values relative to now change on
        // every render.
        foreach (var (label, value) in PhoneCallPresentation.Facts(call, DateTimeOffset.UtcNow))
            _body.Children.Add(Text(label + ": " + value, 13, false, Secondary));

        // The question card appears only while the pending question is unanswered.
        if (call.PendingQuestion is { Answered: false } question)
        {
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(Text(question.Question, 14, true));
            foreach (var choice in question.Choices)
            {
                var picked = choice;
                panel.Children.Add(Push(picked, () => _ = RunAsync(() => _controller.AnswerQuestionAsync(question.ToolCallId, picked))));
            }
            var answer = new TextBox { PlaceholderText = "Your answer" };
            panel.Children.Add(answer);
            // The free-text answer is sent exactly as typed, untrimmed and even when empty.
            panel.Children.Add(Push("Answer", () => _ = RunAsync(() => _controller.AnswerQuestionAsync(question.ToolCallId, answer.Text)), accent: true));
            _body.Children.Add(TintedCard(panel, Orange));
        }

        if (call.Lines.Count > 0)
        {
            _body.Children.Add(Header("Transcript"));
            foreach (var line in call.Lines)
                _body.Children.Add(Text((line.Speaker switch { PhoneSpeaker.Them => call.DisplayTarget, PhoneSpeaker.You => "You", _ => "Assistant" }) + ": " + line.Text, 13, false, line.Pending ? Tertiary : null));
        }

        if (_problem is { } problem) _body.Children.Add(Text(problem, 13, false, Critical));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        if (call.IsActive)
        {
            var tell = new TextBox { PlaceholderText = "Tell the assistant…", MinWidth = 240 };
            _body.Children.Add(tell);
            // The text is trimmed first, and an empty result sends nothing.
            actions.Children.Add(Push("Send", () => { var words = tell.Text.Trim(); if (words.Length > 0) _ = RunAsync(() => _controller.TellAssistantAsync(words)); }));
            // The label names the action the press will take. For example, a muted call shows
            // "Unmute".
            actions.Children.Add(Push(call.IsMuted ? "Unmute" : "Mute", () => _ = RunAsync(() => _controller.ToggleMuteAsync())));
            actions.Children.Add(Push(call.IsOnHold ? "Resume" : "Hold", () => _ = RunAsync(() => _controller.ToggleHoldAsync())));
            var hangup = Push("Hang Up", () => _ = RunAsync(() => _controller.HangupAsync()), accent: true);
            AutomationProperties.SetAutomationId(hangup, "phone.call.hangup");
            actions.Children.Add(hangup);
        }
        else
        {
            actions.Children.Add(Push("Call Again", () =>
            {
                // The ended call's details go into the form in review mode without dialing; the
                // user still has to press Call.
                _form = new PhoneStartIntent(call.To, call.Goal, call.TargetName, call.Voicemail, call.ChatProfile, call.ChatSessionId);
                _callId = null;
                _reviewing = true;
                Render();
            }, accent: true));
            // A null form makes RenderForm start from an empty intent.
            actions.Children.Add(Quiet("New Call", () => { _form = null; _callId = null; _reviewing = false; Render(); }));
        }
        _body.Children.Add(actions);
    }

    /// <summary>
    /// This is the shared path for in-call actions. It clears the old message, runs the action, and
    /// keeps the message of a listed failure. Unlike DialAsync it sets no busy flag and does not
    /// catch ArgumentException.
    /// </summary>
    async Task RunAsync(Func<Task> action)
    {
        _problem = null;
        try { await action(); }
        catch (Exception ex) when (ex is InvalidOperationException or TelnyxException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            _problem = ex.Message;
        }
        // Renders after success and after a caught failure alike, so the message or the new state
        // appears.
        Render();
    }
}
