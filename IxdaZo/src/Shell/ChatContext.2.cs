using Taltedex.Core.Chat;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Shell;

/// <summary>The surface a feature extends while a conversation is open: its composer row, its places in the
/// transcript, the shelf above the composer, and the lifetime of whatever it started.
/// Exposes controls, not ChatPage, so the page's internals stay unbound.
///
/// <para>A feature that outlives the open request (recording, playback) listens for
/// <see cref="Closed"/> rather than polling whether the page has unloaded.
/// <see cref="Close"/> fires it exactly once, at page unload.</para></summary>
public sealed class ChatContext
{
    public required ChatSession Session { get; init; }
    public required Page Page { get; init; }
    /// <summary>The shelf above the composer.</summary>
    public required StackPanel Shelf { get; init; }
    /// <summary>The composer row's left and right ends.</summary>
    public required StackPanel ComposerLeading { get; init; }
    public required StackPanel ComposerTrailing { get; init; }

    /// Opens the model picker; ChatPage owns the wiring.
    internal Action? OpenModelPicker { get; set; }
    public required ContentControl Dock { get; init; }
    public required MenuFlyout MoreMenu { get; init; }
    public required StackPanel HeaderTrailing { get; init; }
    public required ContentControl Inspector { get; init; }
    public required Action<bool> ShowInspector { get; init; }
    public required TextBox Composer { get; init; }
    public required StackPanel TranscriptFooter { get; init; }
    public required Grid TranscriptOverlay { get; init; }
    public required ListView Transcript { get; init; }
    public required Action<string> SetStatus { get; init; }
    public required Grid TranscriptEmpty { get; init; }
    /// How far the open has come; every change raises <see cref="TranscriptChanged"/>.
    public ChatOpenPhase OpenPhase { get; private set; }
    public event Action? TranscriptChanged;
    /// <summary>
    /// Raises even when the phase is unchanged.
    /// </summary>
    internal void SetPhase(ChatOpenPhase phase) { OpenPhase = phase; TranscriptChanged?.Invoke(); }
    /// <summary>
    /// Raises without moving the phase.
    /// </summary>
    internal void RaiseTranscriptChanged() => TranscriptChanged?.Invoke();

    /// <summary>Set when this conversation's own surfaces account for the last reply: a choice
    /// offered, a confirmation asked. The surfaces that hold the conversation's attention
    /// subscribe to <see cref="WaitsOnUserChanged"/> and consult this.</summary>
    public bool WaitsOnUser { get; private set; }
    public event Action? WaitsOnUserChanged;
    internal void SetWaitsOnUser(bool waits)
    {
        // Unlike SetPhase, an unchanged value raises nothing.
        if (WaitsOnUser == waits)
            return;
        WaitsOnUser = waits;
        WaitsOnUserChanged?.Invoke();
    }

    /// <summary>A handler that takes over the page's send path.</summary>
    public Func<string, bool>? SendHandler { get; set; }
    public event Action? Closed;

    /// Raises <see cref="Closed"/> once, at page unload, and drops every listener.
    internal void Close()
    {
        if (_closed)
            return;
        // Set before any listener runs, so a Close called from inside a listener returns at once.
        _closed = true;
        // The handlers are taken and Closed is cleared before the loop. A listener added during
        // the loop is never invoked, and no handler can fire twice.
        var handlers = Closed;
        Closed = null;
        // Run every listener even when one throws, then rethrow the first failure.
        Exception? first = null;
        // With no subscribers, handlers is null and the empty list makes the loop a no-op.
        foreach (var handler in handlers?.GetInvocationList() ?? [])
        {
            // The cast holds because Closed only ever carries Action delegates.
            try { ((Action)handler)(); }
            catch (Exception ex) { first ??= ex; }
        }
        // Rethrown with its original stack trace; later failures are dropped.
        if (first is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(first);
    }
    /// <summary>
    /// Never reset, so a closed context cannot fire Closed again.
    /// </summary>
    bool _closed;

    /// Replaces the model picker's label once a model resolves.
    internal Action<string> SetModelChip { get; set; } = _ => { };
    /// Counts every tile the transcript shows.
    public Func<int> RowCount { get; init; } = () => 0;
    /// True when some row's text is shortened.
    public Func<bool> HasHiddenRows { get; init; } = () => false;
    /// The composer's gate. Anything that changes it must add itself here — nothing else watches.
    public List<Func<bool>> HasDraftContent { get; } = new();
    public List<Func<bool>> HoldsSend { get; } = new();
    /// Send handlers contributed by features.
    public List<Func<string, bool>> SendHandlers { get; } = new();
    /// A feature that writes the composer's text without going through its TextChanged handler
    /// (a voice memo's transcript does) has to ask for the gate to catch up — nothing else watches.
    // The page assigns handlers, a feature calls them.
    public Action RefreshComposer { get; internal set; } = () => { };
    /// Submits the composer exactly as the send button does.
    public Action Submit { get; internal set; } = () => { };
    /// The composer is a TextBox, so KeyDown — bubbled — is the single seam where a feature sees
    /// every key the user presses. A handler returns true to swallow the key.
    public List<Func<Microsoft.UI.Xaml.Input.KeyRoutedEventArgs, bool>> ComposerKeys { get; } = new();
}
