/*
 * Shows a warning InfoBar for one client's RPC link, but only once a link that had been open has
 * stayed down for the hold interval. RPC events are queued onto the UI dispatcher, where Changed
 * decides whether to clear the bar or start timing the drop. Two one-shot timers share the drop
 * start in _since: _hold forces the first display, and _turn re-renders once the offline threshold
 * passes. Render writes to the bar only when the computed text changes.
 */
using Taltedex.Core;
using Taltedex.Core.Offline;
using Taltedex.Core.Rpc;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Gateways;

/// <summary>One gateway's reconnect notice: a persistent InfoBar that appears only after the link has been down for a while, updates its wording as the dial loop retries, and clears the moment the link is back.</summary>
public sealed class ConnectionNotice : IDisposable
{
    /// <summary>
    /// Taken from the constructing thread, so the notice must be built on a UI thread; timers and
    /// queued work run there.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private readonly TaltedexClient _client;
    private readonly InfoBar _bar;
    private readonly DispatcherQueueTimer _hold;
    private readonly DispatcherQueueTimer _turn;
    /// <summary>
    /// Empty means the bar is hidden; Render and OnRetry use its length as the visibility flag.
    /// </summary>
    private string _shown = "";
    /// <summary>
    /// FailedDials baseline taken at the drop; for example 3 at the drop and 4 later makes Render
    /// report retrying.
    /// </summary>
    private int _failedAtDrop;
    /// <summary>
    /// Set only at the first non-open state and kept through later ones, so elapsed time counts
    /// from the original drop.
    /// </summary>
    private DateTimeOffset? _since;
    private bool _disposed;

    public ConnectionNotice(TaltedexClient client, InfoBar bar)
    {
        _client = client;
        _bar = bar;
        bar.IsClosable = false;
        bar.Severity = InfoBarSeverity.Warning;

        _hold = _ui.CreateTimer();
        _hold.Interval = ReconnectNotice.Hold;
        _hold.IsRepeating = false;
        // Forced, because nothing is shown yet and an unforced Render would return early.
        _hold.Tick += (_, _) => Render(true);

        _turn = _ui.CreateTimer();
        _turn.Interval = HeaderLink.OfflineAfter;
        _turn.IsRepeating = false;
        _turn.Tick += (_, _) => Render(false);

        client.Rpc.StateChanged += OnState;
        client.Rpc.RetryChanged += OnRetry;
        // Reads the current state now, since the events only report later changes.
        Changed();
    }

    private void OnState(ConnectionState _)
    {
        if (_disposed || AppShutdown.Stopping) return;
        _ui.TryEnqueue(Changed);
    }

    private void OnRetry()
    {
        if (_disposed || AppShutdown.Stopping) return;
        // The checks are repeated because queued work can run after Dispose; retries before the
        // hold elapses do not show the bar early.
        _ui.TryEnqueue(() => { if (!_disposed && !AppShutdown.Stopping && _shown.Length > 0) Render(false); });
    }

    private void Changed()
    {
        if (_disposed || AppShutdown.Stopping) return;
        var rpc = _client.Rpc;
        // A link that never opened gets no notice, so failures on the first connect stay silent.
        if (rpc.State == ConnectionState.Open || rpc.State == ConnectionState.SignedOut || !rpc.EverOpen)
        {
            _hold.Stop(); _turn.Stop(); _since = null;
            Clear();
            return;
        }
        if (_since is null)
        {
            _since = DateTimeOffset.UtcNow;
            _failedAtDrop = rpc.FailedDials;
            _hold.Start(); _turn.Start();
        }
        else if (_shown.Length > 0)
        {
            // Already on screen: the wording is recomputed in place.
            Render(false);
        }
    }

    private void Render(bool force)
    {
        if (_disposed || AppShutdown.Stopping || _since is not { } since) return;
        if (!force && _shown.Length == 0) return;

        var rpc = _client.Rpc;
        bool retrying = rpc.FailedDials > _failedAtDrop;
        // Uses the same interval as _turn, so the _turn tick is what flips this to true.
        bool pastTurn = DateTimeOffset.UtcNow - since >= HeaderLink.OfflineAfter;
        string text = ReconnectNotice.Text(false, rpc.LastFailure, retrying, pastTurn);
        if (text == _shown) return;
        _shown = text;
        _bar.Message = text;
        _bar.IsOpen = true;
    }

    private void Clear()
    {
        _shown = "";
        _bar.IsOpen = false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _hold.Stop();
        _turn.Stop();
        _client.Rpc.StateChanged -= OnState;
        _client.Rpc.RetryChanged -= OnRetry;
        // During shutdown the bar is left untouched.
        if (!AppShutdown.Stopping)
            Clear();
    }
}
