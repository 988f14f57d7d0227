/*
 * Connects one chat pane's composer to the voice memo core as its IMemoChatHost. The constructor
 * publishes the account's memo stores on the session when none are set. It builds a ChatMemoSend
 * only when both stores and a controller exist, and it subscribes to session changes, returned
 * drafts and the context's draft-content checks, which Dispose removes again. Session callbacks
 * are queued onto the page's dispatcher before they touch the composer. Without a ChatMemoSend,
 * sends do nothing and PrimarySend returns false.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Voice;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Linq;

namespace IxdaZo.Features.Composer;

/// Exposes the composer memo seam to core and translates send intent into chat-target decisions.
internal sealed class ComposerMemo : IMemoChatHost, System.IDisposable
{
    readonly ChatContext _ctx;
    readonly MemoAccountStores _stores;
    readonly Taltedex.Core.Voice.ChatMemoSend _send;
    readonly System.Action<string> _setText;
    readonly System.Action<string> _notice;
    readonly System.Func<bool> _hasDraft;

    public ComposerMemo(ChatContext ctx, ChatComposer composer, MemoAccountStores stores,
                        MemoController controller, MemoPlayer player, System.Action<string> setText, System.Action<string> notice)
    {
        _ctx = ctx; _stores = stores; _setText = setText; _notice = notice;
        // The open account's view store is this pane's drafts, tags, and templates - published before anything reads them.
        if (stores is not null && ctx.Session.MemoStores is null) ctx.Session.MemoStores = stores;
        // A translated memo action calls back into this pane's host.
        if (stores is not null && controller is not null)
            _send = new(composer, controller, this, stores, player);
        // The delegate is kept in a field so that Dispose removes the same instance it added; a
        // new lambda there would match nothing.
        _hasDraft = () => HasDraft;
        ctx.HasDraftContent.Add(_hasDraft);
        ctx.Session.Changed += OnChanged;
        ctx.Session.MemoDraftReturned += OnDraftReturned;
    }

    /// Whether this pane's scope holds a memo draft.
    public bool HasDraft
    {
        // False when there are no stores or no draft store; otherwise it asks the draft store
        // whether this pane's scope holds a draft.
        get { var s = _stores?.Drafts; return s is not null && s.Draft(Scope) is not null; }
    }

    /// This pane's draft scope - recording carries it, so a send always comes from the pane that recorded.
    string Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;

    /// Send or Resume from chat text input.
    public bool PrimarySend() => _send?.PrimarySend(() => _ctx.Composer.Text, () => _setText("")) ?? false;

    // screen and send-permission state for the pane
    public bool IsOnScreen => _ctx.Page.IsLoaded && _ctx.Page.XamlRoot is not null;
    /// <summary>
    /// A memo can be sent only while the page is loaded with a XamlRoot and nothing occupies the
    /// dock.
    /// </summary>
    public bool CanSendMemo => IsOnScreen && _ctx.Dock.Content is null;

    // send - the composer owns what sending means
    public void MemoSend(MemoFile file, bool keyboardWasUp) => _send?.MemoSend(file, keyboardWasUp);

    /// Recording changed - the capsule in this pane must show it.
    public void MemoStateChanged() => _ctx.Page.DispatcherQueue.TryEnqueue(() => _ctx.RefreshComposer());

    /// The composer only asks for UI on state changes and explicit gestures.
    public void MemoLevelChanged() { }
    public void MemoWordsChanged() { }

    public void MemoFocusStatus() { }

    /// Deletion is never confirmed from here; the answer is always no.
    public void MemoConfirmDelete(double seconds, bool recording, System.Action<bool> answer) => answer(false);

    public void MemoShowTip(Taltedex.Core.Voice.MemoTip tip) { }
    public void MemoDismissTip() { }

    /// <summary>
    /// The refresh is queued on the page's dispatcher rather than run inside the handler, so the
    /// composer is always touched from the UI thread.
    /// </summary>
    void OnChanged() => _ctx.Page.DispatcherQueue.TryEnqueue(Update);

    void Update() => _ctx.RefreshComposer();

    /// A draft this pane's stop returned. Typing already in the input stays behind it.
    void OnDraftReturned(string text, string reason)
        => _ctx.Page.DispatcherQueue.TryEnqueue(() =>
        {
            // Merge rules, with "hi" returned: an empty input becomes "hi"; an input of "hi" or
            // "hi\nmore" is left alone; an input of "more" becomes "hi\nmore". An empty returned
            // draft never changes typed text.
            var typed = _ctx.Composer.Text;
            if (typed.Length == 0) _setText(text);
            else if (text.Length > 0 && typed != text && !typed.StartsWith(text + "\n", System.StringComparison.Ordinal))
                _setText(text + "\n" + typed);
            // The reason is shown only when the session has no send failure recorded.
            if (_ctx.Session.SendFailure is null) _notice(reason);
            _ctx.RefreshComposer();
        });

    /// <summary>
    /// Undoes exactly what the constructor subscribed; the stores published on the session and the
    /// ChatMemoSend are left as they are.
    /// </summary>
    public void Dispose()
    {
        _ctx.Session.Changed -= OnChanged;
        _ctx.Session.MemoDraftReturned -= OnDraftReturned;
        _ctx.HasDraftContent.Remove(_hasDraft);
    }
}
