/*
 * Wires dictation into the app around one shared DictationController. Register hooks chat opening
 * and client changes, and each opened chat page gets a DictationHost that shows a recording row
 * and listens to the controller. The StartDictation overloads stop read-aloud and any live talk
 * before starting a capture under a scope. Because every host subscribes to the same controller,
 * the scope is what ties a transcript or notice to one chat, and hosts filter by it and marshal
 * work onto their UI thread.
 */
using System;
using System.Collections.Generic;
using Taltedex.Core;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Voice;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;

namespace IxdaZo.Features.Voice
{
public static class DictationFeature
{
    /// <summary>
    /// Lazy builds the controller and its audio capture only on first use of Controller, and its
    /// default mode runs BuildController once even if threads race.
    /// </summary>
    private static readonly Lazy<DictationController> SharedController = new(BuildController);

    private static bool _registered;

    public static DictationController Controller => SharedController.Value;

    /// Register the chat-surface hook and the sign-out reset.
    public static void Register()
    {
        // Prevents a second registration, which would add a second chat hook and give each chat
        // two hosts.
        if (_registered) return;
        _registered = true;

        AppState.ClientChanged += OnClientChanged;
        ChatExtensions.OnOpen.Add(OnChatOpen);
    }

    private static void OnChatOpen(ChatContext ctx)
    {
        if (ctx.Page is not ChatPage) return;
        var host = new DictationHost(ctx);
        ctx.Closed += host.Dispose;
    }

    private static void OnClientChanged(TaltedexClient? client)
    {
        // Acts only on sign-out (a null client) and only if the controller exists, so a sign-out
        // never builds the controller just to reset it.
        if (client is null && SharedController.IsValueCreated)
            SharedController.Value.Reset();
    }

    internal static void StopForQuit()
    {
        AppState.ClientChanged -= OnClientChanged;
        if (SharedController.IsValueCreated)
            SharedController.Value.Reset();
    }

    public static void StartDictation(ChatContext ctx)
    {
        ReadAloudFeature.Center.Stop();
        if (TalkFeature.Controller.IsActive)
            TalkFeature.Controller.End(TalkEnd.Replaced);
        // The memo scope wins over the draft scope, the same rule DictationHost.Scope uses to
        // match this dictation's results back to the chat.
        string scope = ctx.Session.MemoScope ?? ctx.Session.DraftScope;
        _ = Controller.StartAsync(scope, ctx.Session.Profile);
    }

    /// <summary>Dictation for a field outside a chat, such as a Kanban comment: the same stops as
    /// above, then the controller runs under the field's own scope.</summary>
    public static void StartDictation(string scope)
    {
        ReadAloudFeature.Center.Stop();
        if (TalkFeature.Controller.IsActive)
            TalkFeature.Controller.End(TalkEnd.Replaced);
        _ = Controller.StartAsync(scope);
    }

    /// <summary>Splices dictated text into a field at its caret, as a chat's composer gets it.</summary>
    public static void InsertAtCaret(Microsoft.UI.Xaml.Controls.TextBox box, string dictated) =>
        DictationHost.InsertAtCaret(box, dictated);

    public static void CancelDictation()
    {
        if (SharedController.IsValueCreated) SharedController.Value.Cancel();
    }

    private static DictationController BuildController()
    {
        IDictationCapturing capture = WindowsVoiceAudio.CreateDictationCapture();
        ILiveWordsListening liveWords = WindowsVoiceAudio.CreateLiveWords();
        var wordFixes = new WordFixes(FilePreferences.Shared);
        return new DictationController(
            capture,
            new ActiveClientVoiceGateway(),
            liveWords,
            wordFixes,
            limitSeconds: 120);
    }

    /// <summary>Marshals controller events to the chat UI and inserts finished text.</summary>
    private sealed class DictationHost : IDisposable
    {
        private readonly ChatContext _ctx;
        private readonly DispatcherQueue _queue;
        private readonly DictationRowView _row;
        private bool _disposed;

        public DictationHost(ChatContext ctx)
        {
            _ctx = ctx;
            // Captures the dispatcher of the thread that opens the chat, so the constructor must
            // run on the UI thread; controller events are later queued back onto it.
            _queue = DispatcherQueue.GetForCurrentThread();
            _row = new DictationRowView();
            _row.CancelClicked += () => Controller.Cancel();
            _row.DoneClicked += () => _ = Controller.DoneAsync();
            ctx.Shelf.Children.Add(_row);

            Controller.Changed += OnStateChanged;
            Controller.Completed += OnCompleted;
            Controller.NoticePosted += OnNoticePosted;
            // Syncs the row with the controller's current state at once, so a dictation that is
            // already running shows up without waiting for the next Changed event.
            UpdateRow(Controller.State);
        }

        private string? Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;

        private void OnStateChanged(DictationState state)
        {
            // Controller events are queued onto the UI thread. The _disposed checks inside the
            // queued work cover a chat that closes before that work runs.
            _queue.TryEnqueue(() => UpdateRow(state));
        }

        private void UpdateRow(DictationState state)
        {
            if (_disposed) return;
            // Each open chat's host receives every state change, and activeHere lets the row show
            // only in the chat whose scope the dictation targets.
            _row.Update(state, activeHere: state.TargetScope == Scope);
        }

        private void OnCompleted(string? scope, string text)
        {
            if (scope != Scope) return;
            _queue.TryEnqueue(() =>
            {
                if (_disposed) return;
                InsertAtCaret(_ctx.Composer, text);
                _ctx.Composer.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                _ctx.RefreshComposer();
            });
        }

        private void OnNoticePosted(string? scope, MemoNotice notice)
        {
            if (scope != Scope) return;
            _queue.TryEnqueue(() =>
            {
                if (_disposed) return;
                // Notices go to the voice memos controller when that feature has one; otherwise
                // they fall back to a four-second notice on the chat page.
                MemoController? memos = VoiceMemosFeature.Controller;
                if (memos is not null)
                {
                    memos.Post(notice, scope);
                    return;
                }

                if (_ctx.Page is ChatPage page)
                    page.ShowNotice($"{notice.Title}: {notice.Message}", TimeSpan.FromSeconds(4), false);
            });
        }

        /// Splice dictated text into the composer at the caret, space-padding as needed.
        public static void InsertAtCaret(Microsoft.UI.Xaml.Controls.TextBox box, string dictated)
        {
            string text = dictated.Trim();
            if (text.Length == 0) return;

            string existing = box.Text ?? "";
            // Clamping keeps start and start+length within the text, so the slices below cannot
            // throw even if the selection values are out of range.
            int start = Math.Clamp(box.SelectionStart, 0, existing.Length);
            int length = Math.Clamp(box.SelectionLength, 0, existing.Length - start);
            string before = existing[..start];
            string after = existing[(start + length)..];
            // Example: with the text "hello world", the caret after "hello" and the dictated text
            // " there ", the trimmed "there" gets a leading space because "o" is not whitespace.
            // It gets no trailing space because " world" starts with one, so the result is "hello
            // there world" with the caret at 11, right after "there". Any selected text is
            // replaced.
            bool padBefore = before.Length > 0 && !char.IsWhiteSpace(before[^1]);
            bool padAfter = after.Length > 0 && !char.IsWhiteSpace(after[0]);
            string inserted = (padBefore ? " " : "") + text + (padAfter ? " " : "");

            box.Text = before + inserted + after;
            box.SelectionStart = before.Length + inserted.Length;
            box.SelectionLength = 0;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Cancels only a dictation aimed at this chat's scope, so closing one chat leaves
            // another chat's dictation running. Unsubscribing afterwards stops the shared
            // controller from holding a reference to this host.
            if (Controller.IsActiveIn(Scope)) Controller.Cancel();
            Controller.Changed -= OnStateChanged;
            Controller.Completed -= OnCompleted;
            Controller.NoticePosted -= OnNoticePosted;
            _ctx.Shelf.Children.Remove(_row);
        }
    }
}
}
