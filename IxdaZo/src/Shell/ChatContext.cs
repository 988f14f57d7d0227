/*
 * Hands one open chat surface's session and live UI anchors to each feature, and holds the state
 * those features share while the surface lives. The surface moves OpenPhase through SetPhase and
 * the reply-owed flag through SetWaitsOnUser, and each raises its own event so listeners re-derive
 * what they show. Features add predicates and handlers to the HasDraftContent, HoldsSend,
 * SendHandlers and ComposerKeys lists while attached, so whoever holds the context can ask every
 * contributor at once. Close is the last call: it fires Closed exactly once and then empties it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Taltedex.Core.Chat;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace IxdaZo.Shell;

/// <summary>
/// What a feature is given when it extends a chat surface: the session it renders, and anchors in the
/// live UI to add to, open, close, or start holding send. Built by the surface that just opened (the
/// full transcript, or the in-conversation window), handed to each feature's
/// <see cref="ChatExtensions.OnOpen"/> handler, and closed with that surface — so a feature never
/// reaches into the view itself and never needs to know which surface it landed on.
/// </summary>
public sealed class ChatContext
{
    /// <summary>
    /// Set by the first Close and never cleared, so any later Close returns at once and no Closed
    /// handler can run twice.
    /// </summary>
    private bool _closed;

    /// <summary>The session being rendered — transcript, composer, and send all travel with it.</summary>
    public required ChatSession Session { get; init; }

    /// <summary>The page the chat surface is in; the anchor for placing modal cards with <c>XamlRoot</c>.</summary>
    public required Page Page { get; init; }

    /// <summary>The chip shelf above the composer — features render their status chips here.</summary>
    public required StackPanel Shelf { get; init; }

    /// <summary>The control row's leading lane.</summary>
    public required StackPanel ComposerLeading { get; init; }

    /// <summary>The control row's trailing lane.</summary>
    public required StackPanel ComposerTrailing { get; init; }

    /// <summary>Opens the surface's model picker; null where the surface has none.</summary>
    internal Action? OpenModelPicker { get; set; }

    /// <summary>
    /// The session's dock slot: a full-width band drawn immediately above the composer, below the chip
    /// <see cref="Shelf"/> — never collapsed, always visible. Hosts status surfaces concerned with an
    /// actively-running session, such as the Instance Deployment live row; distinct from the Shelf
    /// (which is interactive chips) and the composer itself.
    /// </summary>
    public required ContentControl Dock { get; init; }

    /// <summary>
    /// The ⋯ flyout: every per-session lifecycle/power action other controls reach for —
    /// export, export-as-bot, retry/fork, pause, save for later.
    /// </summary>
    public required MenuFlyout MoreMenu { get; init; }

    /// <summary>The header's trailing lane — features add their header controls here.</summary>
    public required StackPanel HeaderTrailing { get; init; }

    /// <summary>Full surface only: the commit-on-close spec/preview inspector — feature-owned (open/close).</summary>
    public required ContentControl Inspector { get; init; }

    /// <summary>Shows or hides the feature-owned <see cref="Inspector"/> host.</summary>
    public required Action<bool> ShowInspector { get; init; }

    /// <summary>True for the bot-creation spine: automation skips private title enrichment on commit.</summary>
    public bool IsBotChat { get; init; }

    /// <summary>The draft any feature may preload before attach/resume.</summary>
    public required TextBox Composer { get; init; }

    /// <summary>The thread column's bottom band (located right above the composer).</summary>
    public required StackPanel TranscriptFooter { get; init; }

    /// <summary>The history region overlay host (above ListView, below the composer).</summary>
    public required Grid TranscriptOverlay { get; init; }

    /// <summary>The chat transcript surface (full-height history behind the composer glass).</summary>
    public required ListView Transcript { get; init; }

    /// <summary>One-line state feedback — the full surface's status strip; a no-op where the surface has none.</summary>
    public required Action<string> SetStatus { get; init; }

    /// <summary>The empty-state panel the surface's own vocabulary writes; features may toggle it off (it overlaps controls).</summary>
    public required Grid TranscriptEmpty { get; init; }

    /// <summary>
    /// Where the open sequence stands — read/write as the surface advances: Attaching throughout
    /// <see cref="ChatExtensions.OnOpen"/>; Replaying (retained rows load + first render); Ready IS a dispatch. Setting it
    /// raises <see cref="TranscriptChanged"/> (empty panel / open button / write gating read it).
    /// </summary>
    public ChatOpenPhase OpenPhase { get; private set; }

    /// <summary>Fires when the open phase moves (and so when entries transition) — features/the surface re-derive their surfaces.</summary>
    public event Action? TranscriptChanged;

    /// <summary>Advance the open phase and raise <see cref="TranscriptChanged"/>.</summary>
    internal void SetPhase(ChatOpenPhase phase) { this.OpenPhase = phase; this.TranscriptChanged?.Invoke(); }

    /// <summary>Raise <see cref="TranscriptChanged"/> without moving the phase — after replay/unreplayed/drop row mutations so the empty panel and open button re-read under any holder.</summary>
    internal void RaiseTranscriptChanged() => this.TranscriptChanged?.Invoke();

    /// <summary>
    /// True while someone else is on the hook to reply: the newest row by <c>CreatedAt</c> is a user message.
    /// </summary>
    public bool WaitsOnUser { get; private set; }

    /// <summary>Fires when <see cref="WaitsOnUser"/> actually flips — after replay, after each send, after streaming.</summary>
    public event Action? WaitsOnUserChanged;

    /// <summary>Sets <see cref="WaitsOnUser"/>, raising <see cref="WaitsOnUserChanged"/> only when it changes.</summary>
    internal void SetWaitsOnUser(bool waits)
    {
        // An unchanged value raises nothing, so WaitsOnUserChanged listeners hear only real flips:
        // setting true twice in a row raises once.
        if (this.WaitsOnUser == waits)
        {
            return;
        }

        // The property is assigned before the event fires, so handlers that read WaitsOnUser see
        // the new value.
        this.WaitsOnUser = waits;
        this.WaitsOnUserChanged?.Invoke();
    }

    /// <summary>Optional send interception — returns true when it has handled the text.</summary>
    public Func<string, bool>? SendHandler { get; set; }

    /// <summary>Fires once when the surface closes.</summary>
    public event Action? Closed;

    /// <summary>
    /// Closes the context once: detaches every <see cref="Closed"/> handler and runs each, then rethrows the first
    /// failure after all have had their turn.
    /// </summary>
    internal void Close()
    {
        // Once closed, Close is a no-op, so handlers subscribed after the first Close are never
        // run.
        if (this._closed)
        {
            return;
        }

        // Marked closed before any handler runs, so a handler that calls Close again re-enters as
        // a no-op instead of recursing.
        this._closed = true;
        // The snapshot is taken before the event is emptied, so a handler that subscribes while
        // the loop runs lands on the emptied event and is never invoked.
        Action? handlers = this.Closed;
        // Setting the event to null inside the class drops every subscriber at once, so the
        // context holds no handler targets after close.
        this.Closed = null;
        Exception? first = null;
        // EnumerateInvocationList yields each handler on its own, and nothing when the snapshot is
        // null, so a throwing handler does not stop the rest as it would when invoking the
        // multicast delegate directly.
        foreach (Action handler in Delegate.EnumerateInvocationList(handlers))
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                // Only the first failure is kept and later ones are dropped: with handlers A, B
                // and C where A and C throw, all three run and A's exception is the one that
                // surfaces.
                first ??= ex;
            }
        }

        if (first != null)
        {
            // ExceptionDispatchInfo.Throw rethrows with the handler's original stack trace, so the
            // caller sees where the handler failed rather than this line.
            ExceptionDispatchInfo.Throw(first);
        }
    }

    /// <summary>
    /// Global model chip — the connected Taltedex model; empty hides.
    /// </summary>
    internal Action<string> SetModelChip { get; set; } = _ => { };

    /// <summary>
    /// Read/write accessors onto the surface's own transcript state,
    /// for features that decide "and then? what does the user still owe". Surfaces that don't wire these
    /// leave the defaults (false / 0 / false).
    /// </summary>
    public Func<bool> IsInspectorShown { get; init; } = () => false;
    /// <summary>The number of rows in this surface's transcript.</summary>
    public Func<int> RowCount { get; init; } = () => 0;
    /// <summary>True while older retained rows are hidden.</summary>
    public Func<bool> HasHiddenRows { get; init; } = () => false;

    /// <summary>
    /// Every "does the composer say anything worth losing" check any feature contributed while this session
    /// was attached; empty = nothing unsent anywhere. Lets a close-action policy ask the same questions the
    /// surface's per-feature close funnel asks, without re-deriving them.
    /// </summary>
    public List<Func<bool>> HasDraftContent { get; } = new();

    /// <summary>
    /// Every "is a turn finishing that can't just be canceled" check any feature contributed while this
    /// session was attached; empty = send cancels a streaming turn as it always has.
    /// </summary>
    public List<Func<bool>> HoldsSend { get; } = new();

    /// <summary>
    /// Every send handler contributed while this session was attached.
    /// </summary>
    public List<Func<string, bool>> SendHandlers { get; } = new();

    /// <summary>
    /// Redraws the compose band in place. Empty ⇒ the band's mode chrome
    /// doesn't depend on the text.
    /// </summary>
    public Action RefreshComposer { get; internal set; } = () => { };

    /// <summary>Fires the same path Return in the composer fires — message send, or a pending question's answer.</summary>
    public Action Submit { get; internal set; } = () => { };

    /// <summary>
    /// "The keyboard" across surfaces: every feature's composer-key interception contributes here on
    /// attach — the same protocol-selector keys regardless of whether the surface is the full transcript or an
    /// expanded thread.
    /// </summary>
    public List<Func<KeyRoutedEventArgs, bool>> ComposerKeys { get; } = new();
}
