using System;
using Taltedex.Core.Composer;
using Taltedex.Core.Voice;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Composer;

/// <summary>
/// Wires a profile's shared memo stash onto one chat: memos are sent through
/// <see cref="ChatMemoSend"/>, a saved memo draft counts as draft content, and a draft
/// handed back is put into the composer rather than sent.
/// </summary>
internal sealed class ComposerMemo : IMemoChatHost, IDisposable
{
    private readonly ChatContext _ctx;
    private readonly MemoAccountStores _stores;
    private readonly ChatMemoSend? _send;
    private readonly Action<string> _setText;
    private readonly Action<string> _notice;
    private readonly Func<bool> _hasDraft;

    public ComposerMemo(
        ChatContext ctx, ChatComposer composer, MemoAccountStores stores,
        MemoController controller, MemoPlayer player, Action<string> setText, Action<string> notice)
    {
        _ctx = ctx;
        _stores = stores;
        _setText = setText;
        _notice = notice;
        // The first composer to arrive installs its stores on the session. Later ones keep what is
        // already there.
        if (stores is not null && ctx.Session.MemoStores is null)
            ctx.Session.MemoStores = stores;
        // Without stores or a controller, _send stays null, so PrimarySend returns false and
        // MemoSend does nothing.
        if (stores is not null && controller is not null)
            _send = new ChatMemoSend(composer, controller, this, stores, player, null);
        // The delegate is kept in a field so Dispose removes the same instance that was added.
        _hasDraft = () => HasDraft;
        ctx.HasDraftContent.Add(_hasDraft);
        ctx.Session.Changed += OnChanged;
        ctx.Session.MemoDraftReturned += OnDraftReturned;
    }

    public bool HasDraft => _stores?.Drafts is { } drafts && drafts.Draft(Scope) is not null;

    /// <summary>
    /// A memo scope takes precedence over the draft scope. If both are null, null is passed to
    /// Draft.
    /// </summary>
    private string? Scope => _ctx.Session.MemoScope ?? _ctx.Session.DraftScope;

    public bool PrimarySend() => _send?.PrimarySend(() => _ctx.Composer.Text, () => _setText(""))
        ?? false;

    public bool IsOnScreen => _ctx.Page.IsLoaded && _ctx.Page.XamlRoot is not null;
    public bool CanSendMemo => IsOnScreen && _ctx.Dock.Content is null;

    public void MemoSend(MemoFile file, bool keyboardWasUp) => _send?.MemoSend(file, keyboardWasUp);
    /// <summary>
    /// Refreshes go through the page's dispatcher so the composer is touched only on its UI thread.
    /// </summary>
    public void MemoStateChanged() => _ctx.Page.DispatcherQueue.TryEnqueue(() => _ctx.RefreshComposer());
    public void MemoLevelChanged() { }
    public void MemoWordsChanged() { }
    public void MemoFocusStatus() { }
    /// <summary>
    /// Delete confirmations are always answered "no" by this host.
    /// </summary>
    public void MemoConfirmDelete(double seconds, bool recording, Action<bool> answer) => answer(false);
    public void MemoShowTip(MemoTip tip) { }
    public void MemoDismissTip() { }

    private void OnChanged() => _ctx.Page.DispatcherQueue.TryEnqueue(Update);
    private void Update() => _ctx.RefreshComposer();

    private void OnDraftReturned(string text, string reason) =>
        _ctx.Page.DispatcherQueue.TryEnqueue(() =>
        {
            // Sending isn't reversible, and the chat can be switched, backgrounded or left
            // running in a tray — so a returned draft is never sent for the user. Restore
            // it for them to see and send (or delete) in their own time.
            var current = _ctx.Composer.Text;
            // An empty box takes the draft as is. Otherwise the draft goes above the current text
            // unless it is already the whole text or its leading line. For example, "hi" with
            // "there" becomes "hi\nthere", while "hi\nthere" is left alone.
            if (current.Length == 0) _setText(text);
            else if (text.Length > 0 && current != text && !current.StartsWith(text + "\n", StringComparison.Ordinal))
                _setText(text + "\n" + current);
            // The reason is shown only while the session has no send failure recorded.
            if (_ctx.Session.SendFailure is null) _notice(reason);
            _ctx.RefreshComposer();
        });

    /// <summary>
    /// This unhooks what the constructor attached. The MemoStores set on the session stay in place.
    /// </summary>
    public void Dispose()
    {
        _ctx.Session.Changed -= OnChanged;
        _ctx.Session.MemoDraftReturned -= OnDraftReturned;
        _ctx.HasDraftContent.Remove(_hasDraft);
    }
}
