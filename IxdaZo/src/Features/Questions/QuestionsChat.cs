/*
 * One open chat's questions. It links the chat to the client's QuestionCenter, binds the link to
 * the session's runtime as it becomes known, and draws what the link holds: approval cards and
 * question notes on the chat's shelf, the clarifying-question dock in the chat's dock slot, and a
 * value prompt as a sheet. Answers go back through the link; a refusal is shown and the prompt
 * stays answerable. The answered card of a settled clarify call is drawn by SettledCard, whose
 * Answer Now opens a late dock that sends the answers as a chat message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Questions;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Questions;

/// <summary>
/// Built once for each open chat. Every redraw runs on the page's dispatcher queue, and everything
/// subscribed or opened here is released when the chat's Closed event fires.
/// </summary>
internal sealed class QuestionsChat
{
    /// <summary>The chats open now, so a settled card can find the chat its message is in.</summary>
    static readonly List<QuestionsChat> Open = [];

    readonly ChatContext _ctx;
    readonly ChatQuestions _link;
    readonly DispatcherQueue _ui;
    readonly StackPanel _shelf = new() { Spacing = 8 };
    /// <summary>
    /// The cards from the last Render, kept so the one-second clock can rewrite their expiry text
    /// without rebuilding the shelf.
    /// </summary>
    readonly List<ApprovalCard> _cards = [];
    /// <summary>
    /// Sheets keyed by value-prompt id persist across renders, so each prompt is created and shown
    /// once. A sheet is dropped when its prompt leaves the link.
    /// </summary>
    readonly Dictionary<string, PromptSheet> _sheets = [];
    readonly DispatcherQueueTimer _clock;
    /// <summary>
    /// Null until ReadTimeoutAsync succeeds; until then, Expiry gives live approvals an empty
    /// countdown.
    /// </summary>
    TimeSpan? _timeout;
    /// <summary>
    /// Either the live clarify dock or a late one (Later true) opened from a settled card's Answer
    /// Now.
    /// </summary>
    QuestionDock? _dock;

    public QuestionsChat(ChatContext ctx, TaltedexClient client)
    {
        _ctx = ctx;
        _ui = ctx.Page.DispatcherQueue;
        _link = client.Questions.Link(ctx.Session.Profile);
        _link.InterruptedProbe = () => ctx.Session.TurnInterrupted;
        ctx.Shelf.Children.Add(_shelf);
        // Render starts this timer only while at least one approval card is drawn, and stops it
        // otherwise.
        _clock = _ui.CreateTimer();
        _clock.Interval = TimeSpan.FromSeconds(1);
        _clock.Tick += (_, _) => PaintExpiry();

        // Both handlers hop onto the UI queue before touching the link or the view. They are named
        // locals so Closed can unsubscribe the same delegates.
        void Changed() => _ui.TryEnqueue(Render);
        void Bound(string runtime) => _ui.TryEnqueue(() => { _link.Bind(runtime, ctx.Session.StoredId); _link.CameOnScreen(); });
        _link.Changed += Changed;
        ctx.Session.RuntimeBound += Bound;
        // If the runtime is already known, bind now; otherwise the RuntimeBound handler does the
        // same binding later.
        if (ctx.Session.RuntimeId is { } runtime) { _link.Bind(runtime, ctx.Session.StoredId); _link.CameOnScreen(); }
        Open.Add(this);
        ctx.Closed += () =>
        {
            Open.Remove(this);
            _link.Changed -= Changed;
            ctx.Session.RuntimeBound -= Bound;
            _clock.Stop();
            _dock?.Stop();
            foreach (var sheet in _sheets.Values) sheet.Drop();
            _link.Dispose();
        };
        // Not awaited: failures are logged inside, and the countdown simply stays blank.
        _ = ReadTimeoutAsync();
        Render();
    }

    XamlRoot? Root => _ctx.Page.XamlRoot;

    string BotName => ListsHub.Current?.Bots.Bot(_ctx.Session.Profile)?.Name ?? _ctx.Session.EffectiveBotName;

    /// <summary>The answered card of a settled clarify call, with Answer Now while it is answerable.</summary>
    public static UIElement SettledCard(ToolCall call, ChatMessage message)
    {
        // The open chat whose session holds this message. With none, the card is built from the
        // message alone and gets no Answer Now handler.
        var chat = Open.FirstOrDefault(q => q._ctx.Session.Messages.Any(m => m.Id == message.Id));
        IReadOnlyList<ChatMessage> messages = chat is null ? [message] : chat._ctx.Session.Messages;
        if (SettledClarify.Card(call, message, messages) is not { } card) return null!;
        return ClarifyNote.Settled(card, chat is null ? null! : chat.AnswerLater);
    }

    async Task ReadTimeoutAsync()
    {
        try { _timeout = await _link.ApprovalTimeoutAsync(fresh: false); }
        catch (Exception e) { AppLog.Error("questions", e); }
        // Repaints once the timeout is known, because Render may already have drawn the cards with
        // empty expiry text.
        _ui.TryEnqueue(PaintExpiry);
    }

    void Render()
    {
        var p = _link.Prompts;
        // Each render rebuilds the shelf from scratch; the dock and the value sheets live outside
        // it and are kept.
        _shelf.Children.Clear();
        _cards.Clear();

        // A question that is not in the dock (undelivered, sent, or tucked away) shows as a note.
        if ((p.Clarify is null || _dock is { Later: false, Draft.Minimized: true }) && ClarifyNote.Build(p) is { } note)
        {
            // For a minimized live dock, the note becomes a button. Clearing the flag and
            // re-rendering lets ShowDock put the dock back into its slot.
            if (_dock is { Later: false, Draft.Minimized: true } minimized)
            {
                var restore = new Button { Content = note, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
                AutomationProperties.SetName(restore, "Show the questions");
                restore.Click += (_, _) => { minimized.SetMinimized(false); Render(); };
                _shelf.Children.Add(restore);
            }
            else _shelf.Children.Add(note);
        }

        // The Count check matters because All is true on an empty list, which would mark a stack
        // with no approvals as expired.
        bool stackExpired = p.Approvals.Count > 0 && p.Approvals.All(a => a.Leaving);
        for (var i = 0; i < p.Approvals.Count; i++)
        {
            var approval = p.Approvals[i];
            // Positions are 1-based: the second approval of a stack of three is shown as 2 of 3.
            var state = new ApprovalCardState(approval, i + 1, p.ApprovalStackTotal, approval.Leaving, stackExpired, BotName);
            var card = new ApprovalCard(state, Expiry(approval), b => Tapped(approval, b), () => ShowAll(approval));
            _cards.Add(card);
            _shelf.Children.Add(card.View);
        }
        if (_cards.Count > 0) _clock.Start(); else _clock.Stop();

        RenderDock(p.Clarify);
        RenderValues(p.Values);
    }

    string Expiry(ApprovalPrompt a)
    {
        if (a.Leaving) return "Expired";
        if (_timeout is not { } timeout) return "";
        // Example: a 5-minute timeout seen 3:55 ago leaves 65 s, shown as "Expires in 1:05". The
        // cast truncates the minutes, and zero or less reads Expired.
        var left = a.FirstSeen + timeout - DateTimeOffset.UtcNow;
        return left <= TimeSpan.Zero ? "Expired" : $"Expires in {(int)left.TotalMinutes}:{left.Seconds:00}";
    }

    void PaintExpiry()
    {
        foreach (var card in _cards) card.SetExpiry(Expiry(card.State.Approval));
    }

    /// <summary>
    /// async void because it is a button callback; answer failures are shown as dialogs here rather
    /// than thrown.
    /// </summary>
    async void Tapped(ApprovalPrompt a, ApprovalButton button)
    {
        try
        {
            switch (button)
            {
                // Dismiss leaves before the choice mapping below, so it never sends an approval
                // answer.
                case ApprovalButton.Dismiss:
                    _link.DismissExpiredApproval(a.Id);
                    return;
                // Always needs a confirmation; declining returns without answering.
                case ApprovalButton.Always when !await Dialogs.ConfirmAsync(Root, "Always Allow?",
                    $"{BotName} will run commands like this one without asking again.", "Always Allow"):
                    return;
            }
            // Run falls to the default arm and becomes Once; Dismiss never reaches this switch.
            var choice = button switch
            {
                ApprovalButton.Reject => ApprovalChoice.Deny,
                ApprovalButton.Session => ApprovalChoice.Session,
                ApprovalButton.Always => ApprovalChoice.Always,
                _ => ApprovalChoice.Once,
            };
            await _link.AnswerApprovalAsync(a.Id, choice);
        }
        catch (PromptAnswerException e) { await Alert(QuestionCenter.ApprovalFailed, e.Message); }
        catch (Exception e) when (e is Taltedex.Core.Net.GatewayException or OperationCanceledException)
        {
            await Alert(QuestionCenter.ApprovalFailed, QuestionCenter.ApprovalOffline);
        }
    }

    async void ShowAll(ApprovalPrompt a)
    {
        // The description when the approval has one, otherwise the raw command in monospace.
        var text = QuestionUi.Text(a.ShowsDescription ? a.Description : a.Command, 12.5, selectable: true);
        if (!a.ShowsDescription) text.FontFamily = QuestionUi.Mono;
        await Dialogs.ShowAsync(new ContentDialog
        {
            Title = a.ShowsDescription ? "Command Details" : "Command",
            Content = new ScrollViewer { Content = text, MaxHeight = 480 },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        }, Root);
    }

    Task Alert(string title, string message) => Dialogs.ShowAsync(new ContentDialog
    {
        Title = title,
        Content = QuestionUi.Text(message),
        CloseButtonText = "OK",
    }, Root);

    // ---- the clarifying-question dock ----

    void RenderDock(ClarifyPrompt? live)
    {
        // A late dock stays until it is sent or cancelled; a live question takes the dock over.
        if (live is null)
        {
            // With no live question, only a live dock closes; a late dock stays until it is sent
            // or skipped.
            if (_dock is { Later: false }) CloseDock();
            return;
        }
        // A dock is rebuilt only for a new prompt id, so the same prompt keeps its dock and its
        // in-progress state across renders.
        if (_dock is null || _dock.Prompt.Id != live.Id)
        {
            CloseDock();
            var dock = new QuestionDock(live, _link.ClarifyDraft(live.Id) ?? ClarifyDraft.Empty, _ui);
            dock.MergeReplayed(live.LockedAnswers);
            // Saving on every change lets a rebuilt dock for this prompt start from the saved
            // draft.
            dock.OnDraftChanged = d => _link.SaveClarifyDraft(d.Prompt.Id, d.Draft);
            dock.OnSend = d => _ = SendAsync(d);
            dock.OnExplain = d => { d.StageExplainFirst(); _ = SendAsync(d); };
            dock.OnSkip = d => _ = SkipAsync(d);
            dock.OnMinimize = d => { d.SetMinimized(true); Render(); };
            _dock = dock;
        }
        ShowDock(_dock);
    }

    void ShowDock(QuestionDock dock)
    {
        if (dock.Draft.Minimized)
        {
            // Releases the slot only if this dock holds it, never another feature's content.
            if (ReferenceEquals(_ctx.Dock.Content, dock.View)) _ctx.Dock.Content = null;
            return;
        }
        // Another feature's surface in the dock slot keeps it; the question waits as a note.
        if (_ctx.Dock.Content is null)
        {
            _ctx.Dock.Content = dock.View;
            // Falls back to a height of 0 when the page has no XamlRoot yet.
            dock.SetViewportHeight(Root?.Size.Height ?? 0);
            dock.TakeKeys();
        }
    }

    void CloseDock()
    {
        if (_dock is null) return;
        // Stopped before it is detached and forgotten, so a replaced dock does no further work.
        _dock.Stop();
        if (ReferenceEquals(_ctx.Dock.Content, _dock.View)) _ctx.Dock.Content = null;
        _dock = null;
    }

    async Task SendAsync(QuestionDock dock)
    {
        // The finally block resets Sending on success and failure alike, so the dock never stays
        // stuck in its sending state.
        dock.Sending = DockSending.Send;
        try
        {
            var answers = dock.Answers.Where(a => a.Answer is not null).Select(a => (a.Qid, a.Answer!)).ToList();
            await _link.SendClarifyAsync(dock.Prompt.Id, answers);
        }
        catch (Exception e) when (e is PromptAnswerException or Taltedex.Core.Net.GatewayException)
        {
            await Alert(QuestionCenter.ClarifyFailed, e is PromptAnswerException ? e.Message : QuestionCenter.Offline);
        }
        finally { dock.Sending = DockSending.Idle; }
    }

    async Task SkipAsync(QuestionDock dock)
    {
        // A late dock has nothing to skip on the link, so Skip just closes it and redraws.
        if (dock.Later) { CloseDock(); Render(); return; }
        dock.Sending = DockSending.Skip;
        try { await _link.SkipClarifyAsync(dock.Prompt.Id); }
        catch (Exception e) when (e is PromptAnswerException or Taltedex.Core.Net.GatewayException)
        {
            await Alert(QuestionCenter.ClarifyFailed, e is PromptAnswerException ? e.Message : QuestionCenter.Offline);
        }
        finally { dock.Sending = DockSending.Idle; }
    }

    /// <summary>Answer Now on a settled card: the open questions in a late dock, sent as a message.</summary>
    void AnswerLater(SettledClarifyCard card)
    {
        // A live clarify question takes precedence, so Answer Now does nothing while one is
        // pending.
        if (SettledClarify.LaterPrompt(card) is not { } prompt || _link.Prompts.Clarify is not null) return;
        CloseDock();
        var dock = new QuestionDock(prompt, ClarifyDraft.Empty, _ui, later: true);
        dock.OnSkip = d => _ = SkipAsync(d);
        // A late dock keeps no saved draft, so minimizing closes it instead of tucking it away.
        dock.OnMinimize = d => { CloseDock(); Render(); };
        dock.OnSend = async d =>
        {
            // Only non-empty answers are sent, each paired with its question text rather than its
            // id.
            var answers = d.Answers
                .Where(a => a.Answer is { Length: > 0 })
                .Select(a => (d.Prompt.Questions.First(q => q.Qid == a.Qid).Question, a.Answer!))
                .ToList();
            // With nothing answered, returns before the dock is marked as sending.
            if (answers.Count == 0) return;
            d.Sending = DockSending.Send;
            var text = ClarifyLate.Message(card.Key, answers);
            var outcome = await _ctx.Session.SendAsync(text, display: ClarifyLate.BubbleWords(text));
            d.Sending = DockSending.Idle;
            // Only a Sent outcome closes the dock; any other outcome leaves it open with its
            // answers in place.
            if (outcome == SendOutcome.Sent) { CloseDock(); Render(); }
        };
        _dock = dock;
        ShowDock(dock);
    }

    // ---- value prompts ----

    void RenderValues(IReadOnlyList<ValuePrompt> values)
    {
        // Materialized first because entries are removed from the dictionary inside the loop.
        foreach (var gone in _sheets.Keys.Where(id => values.All(v => v.Id != id)).ToList())
        {
            _sheets[gone].Drop();
            _sheets.Remove(gone);
        }
        foreach (var value in values)
        {
            if (!_sheets.TryGetValue(value.Id, out var sheet))
            {
                sheet = new PromptSheet(value, BotName) { OnAnswer = (s, text) => _ = AnswerAsync(s, text) };
                _sheets[value.Id] = sheet;
                _ = ShowSheetAsync(sheet);
            }
            // A chip is added only when the sheet is not on screen and its prompt is not mid-send.
            if (!sheet.Showing && !value.Sending)
            {
                // A sheet closed without an answer, or one another dialog kept from showing, waits
                // as a chip that opens it again.
                var chip = QuestionUi.Capsule(sheet.Copy.Chip);
                chip.Click += (_, _) => _ = ShowSheetAsync(sheet);
                _shelf.Children.Add(chip);
            }
        }
    }

    /// <summary>Shows a sheet, then redraws so a sheet left unanswered gets its chip.</summary>
    async Task ShowSheetAsync(PromptSheet sheet)
    {
        if (Root is not { } root) return;
        await sheet.ShowAsync(root);
        // Redraws after the sheet closes so the chip logic sees the sheet's new state.
        _ui.TryEnqueue(Render);
    }

    async Task AnswerAsync(PromptSheet sheet, string value)
    {
        try { await _link.AnswerValueAsync(sheet.Prompt.Id, value); }
        catch (Exception e) when (e is PromptAnswerException or Taltedex.Core.Net.GatewayException)
        {
            // Reopened before the alert, so the failed prompt stays answerable.
            sheet.Reopen();
            await Alert(QuestionCenter.ValueFailed(sheet.Prompt.Kind), e is PromptAnswerException ? e.Message : QuestionCenter.Offline);
        }
    }
}
