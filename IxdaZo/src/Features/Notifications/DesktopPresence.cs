/*
 * Reports to the server which chat the desktop window is showing, over a control WebSocket with an
 * HTTP POST fallback, and clears that report when nothing should be shown. Poke moves to the UI
 * thread, starts a repeating 20-second timer and runs Tick at once. Tick asks ViewingRules what
 * should be shown and what step that needs, then runs at most one RunStepAsync at a time, using
 * _sending and _again to fold in ticks that arrive meanwhile. Reset and StopForQuit bump a
 * generation counter, and async work that finishes late then drops its results. Back-off deadlines
 * are shared between Tick and the send paths, and a semaphore serializes every use of the socket.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Notifications;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Windows.UI.Core;

namespace IxdaZo.Features.Notifications;

// Tells the server which chat the desktop app is showing while HQ is in front and the
// user is active. It re-reports on a timer so the server can hold back notifications
// for what the user is already looking at.
internal sealed class DesktopPresence
{
    /// <summary>
    /// These delegates are called on every tick, so the current client, foreground state and open
    /// chat are always read fresh.
    /// </summary>
    private readonly Func<TaltedexClient?> _client;
    private readonly Func<bool> _inFront;
    private readonly Func<ViewingChat?> _openChat;
    private readonly string _deviceId;
    private DispatcherQueue? _ui;
    private DispatcherQueueTimer? _timer;
    private ViewingChat? _reported;   // what HQ has reported to the agent this run
    /// <summary>
    /// _sending is true while a step runs; _again records a tick that arrived during it, so that
    /// tick runs once when the step ends.
    /// </summary>
    private bool _sending;
    private bool _again;
    /// <summary>
    /// Async work captures this value when it starts and writes shared state only if the value
    /// still matches, so results from before a Reset or quit are dropped.
    /// </summary>
    private int _generation;

    // Back-off windows after the server refused a report or could not be reached.
    private DateTimeOffset _httpAbsentUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// MinValue means no back-off, because every UtcNow comparison against it passes at once.
    /// </summary>
    private DateTimeOffset _wsAbsentUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _allUnsupportedUntil = DateTimeOffset.MinValue;
    private ClientWebSocket? _ws;
    private Uri? _wsUri;
    /// <summary>
    /// A single slot guards _ws and _wsUri, so concurrent sends and closes never replace the socket
    /// under each other.
    /// </summary>
    private readonly SemaphoreSlim _wsLock = new SemaphoreSlim(1, 1);

    public DesktopPresence(Func<TaltedexClient?> client, Func<bool> inFront, Func<ViewingChat?> openChat)
    {
        _client = client;
        _inFront = inFront;
        _openChat = openChat;
        // Read once here and used for every HTTP route and socket URI.
        _deviceId = DesktopPresencePrefs.DeviceId(FilePreferences.Shared);
    }

    // Called on app start and after every poll: the timer drives itself from here
    // (start while HQ is in front, stop when it is not or the user is active).
    public void Poke()
    {
        if (AppShutdown.Stopping) return;
        // Keeps the queue of the first thread that pokes, or else the main window's queue; without
        // either, nothing can be scheduled.
        _ui ??= DispatcherQueue.GetForCurrentThread() ?? App.Window?.DispatcherQueue;
        if (_ui == null) return;
        // Re-enters on the UI thread so that the timer, _sending and _again are only touched
        // there.
        if (!_ui.HasThreadAccess) { _ui.TryEnqueue(Poke); return; }
        // StopForQuit sets the timer to null, so a later poke builds a new one.
        if (_timer == null)
        {
            _timer = _ui.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(20);
            _timer.IsRepeating = true;
            _timer.Tick += (_, _) => Tick();
        }
        if (!_timer.IsRunning) _timer.Start();
        // Runs a tick at once instead of waiting 20 seconds for the first one.
        Tick();
    }

    // Sign-out / server switch: stop reporting; the next poke starts fresh for the new
    // principal. No DELETE is sent to the server being left.
    public void Reset()
    {
        // Bumping the generation first stops in-flight sends from writing _reported or back-offs
        // after this reset.
        Interlocked.Increment(ref _generation);
        _timer?.Stop();
        _reported = null;
        _httpAbsentUntil = _wsAbsentUntil = _allUnsupportedUntil = DateTimeOffset.MinValue;
        // Runs without waiting; it takes the lock, so it closes the socket only after any send
        // that holds it.
        _ = CloseSocketAsync();
    }

    // Process quit: clear a live report while the session still exists. Best effort;
    // the DELETE is bounded by a short timeout.
    public void StopForQuit()
    {
        Interlocked.Increment(ref _generation);
        _timer?.Stop();
        _timer = null;
        // A DELETE goes out only when something was reported during this run.
        var hadReport = _reported != null;
        _reported = null;
        if (hadReport)
        {
            var client = _client();
            if (client != null) _ = ClearQuietlyAsync(client);
        }
        _ = CloseSocketAsync();
    }

    private void Tick()
    {
        if (AppShutdown.Stopping) return;
        // A tick during a send is deferred, not dropped; the finally in RunStepAsync replays it.
        if (_sending) { _again = true; return; }

        var client = _client();
        if (client == null) { _timer?.Stop(); return; }

        var mode = DesktopPresencePrefs.Load(FilePreferences.Shared);
        var focus = _openChat();
        var inFront = _inFront();
        var idle = IdleSeconds();
        // For example, if all-chats is refused at 12:00, _allUnsupportedUntil becomes 13:00, and
        // ticks before then report the focused chat instead.
        var allTemporarilyUnavailable = mode == DesktopPresenceMode.AllChats && DateTimeOffset.UtcNow < _allUnsupportedUntil;
        var effectiveMode = allTemporarilyUnavailable ? DesktopPresenceMode.CurrentChat : mode;
        var shown = ViewingRules.Shown(inFront, focus, effectiveMode, idle);
        // Step compares the wanted state with _reported and gives Nothing when they already match.
        var step = ViewingRules.Step(shown, _reported);

        // Nothing to send: the timer only keeps running while a later tick could have work.
        if (step.Kind == ViewingStepKind.Nothing)
        {
            // Stops only when no later tick could have work: HQ is not in front, presence is off,
            // or focused mode has no chat open. Otherwise idle time or the open chat may still
            // change.
            if (!inFront || mode == DesktopPresenceMode.Off || (mode == DesktopPresenceMode.CurrentChat && focus == null))
                _timer?.Stop();
            return;
        }

        _sending = true;
        // Captured on the UI thread before the async step begins, so later checks can see a Reset
        // or quit that happens during the step.
        var gen = Volatile.Read(ref _generation);
        _ = RunStepAsync(client, step, focus, gen);
    }

    private async Task RunStepAsync(TaltedexClient client, ViewingStep step, ViewingChat? fallbackChat, int gen)
    {
        try
        {
            if (step.Kind == ViewingStepKind.Report && step.Chat is { } chat)
            {
                var ok = await SendReportAsync(client, chat, gen).ConfigureAwait(false);
                // A server that refused all-chats gets one retry as a focus report.
                if (!ok && Volatile.Read(ref _generation) == gen &&
                    chat == ViewingRules.AllChatsTarget &&
                    DateTimeOffset.UtcNow < _allUnsupportedUntil && fallbackChat != null)
                {
                    chat = fallbackChat;
                    ok = await SendReportAsync(client, chat, gen).ConfigureAwait(false);
                }
                // A failed report leaves _reported null, so the next Step sees a difference and
                // tries again.
                ViewingChat? reported = ok ? chat : null;
                _ui?.TryEnqueue(() =>
                {
                    if (Volatile.Read(ref _generation) == gen)
                        _reported = reported;
                });
            }
            else if (step.Kind == ViewingStepKind.Clear)
            {
                await SendClearAsync(client, gen).ConfigureAwait(false);
                if (Volatile.Read(ref _generation) == gen) _reported = null;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Note("notify", $"desktop presence step failed: {ex.GetType().Name}");
        }
        finally
        {
            // Back on the UI thread: free the send slot and run a tick that came in meanwhile.
            _ui?.TryEnqueue(() =>
            {
                _sending = false;
                if (_again && !AppShutdown.Stopping)
                {
                    _again = false;
                    Tick();
                }
            });
        }
    }

    // WebSocket first, HTTP as the fallback: true when the server accepted the report.
    private async Task<bool> SendReportAsync(TaltedexClient client, ViewingChat chat, int gen)
    {
        var payload = ViewingRules.ViewingBody(chat, DesktopSidebarDomain.HqSessionId);
        // Skips the socket while its back-off window is open.
        if (DateTimeOffset.UtcNow >= _wsAbsentUntil)
        {
            var ws = await TrySendWsAsync(client, payload, gen).ConfigureAwait(false);
            if (ws == WsResult.Ok)
            {
                // Any accepted report clears all three back-offs.
                if (Volatile.Read(ref _generation) == gen)
                    _httpAbsentUntil = _wsAbsentUntil = _allUnsupportedUntil = DateTimeOffset.MinValue;
                return true;
            }
            // Returns false without trying HTTP; _allUnsupportedUntil now lies in the future,
            // which lets RunStepAsync retry with the focused chat.
            if (ws == WsResult.InvalidWildcard)
            {
                if (Volatile.Read(ref _generation) == gen)
                    _allUnsupportedUntil = DateTimeOffset.UtcNow.AddHours(1);
                return false;
            }
        }
        // An Unavailable socket result falls through to HTTP unless HTTP has its own back-off
        // open.
        if (DateTimeOffset.UtcNow < _httpAbsentUntil) return false;
        try
        {
            var ans = await client.Session.SendAsync(HttpMethod.Post, ViewingRules.ViewingRoute(_deviceId),
                                                     null, payload, TimeSpan.FromSeconds(15)).ConfigureAwait(false);
            if (ans.Status == (int)System.Net.HttpStatusCode.Forbidden)
            {
                // The server refuses this report: back off all-chats for an hour and
                // HTTP reporting for a day.
                if (Volatile.Read(ref _generation) == gen)
                {
                    if (chat == ViewingRules.AllChatsTarget)
                        _allUnsupportedUntil = DateTimeOffset.UtcNow.AddHours(1);
                    _httpAbsentUntil = DateTimeOffset.UtcNow.AddHours(24);
                }
                return false;
            }
            // A non-403 answer ends the HTTP back-off even when it fails; only success also
            // reopens the socket and all-chats.
            var ok = ans.Ok;
            if (Volatile.Read(ref _generation) == gen)
            {
                _httpAbsentUntil = DateTimeOffset.MinValue;
                if (ok) _wsAbsentUntil = _allUnsupportedUntil = DateTimeOffset.MinValue;
            }
            return ok;
        }
        catch (Exception)
        {
            return false;   // not-signed-in / auth / transport: the next tick retries
        }
    }

    private async Task SendClearAsync(TaltedexClient client, int gen)
    {
        var ws = _ws;
        // Clears over the socket only if one is already open, never opening one just to clear; the
        // socket is closed afterwards either way, and HTTP DELETE follows unless the socket
        // confirmed.
        if (ws is { State: WebSocketState.Open })
        {
            var clear = new JsonObject { ["active"] = false };
            var result = await TrySendWsAsync(client, clear, gen).ConfigureAwait(false);
            await CloseSocketAsync().ConfigureAwait(false);
            if (result == WsResult.Ok) return;
        }
        await ClearQuietlyAsync(client).ConfigureAwait(false);
    }

    private async Task ClearQuietlyAsync(TaltedexClient client)
    {
        // Respects the HTTP back-off; the DELETE itself gets 5 seconds.
        if (DateTimeOffset.UtcNow < _httpAbsentUntil) return;
        try
        {
            await client.Session.SendAsync(HttpMethod.Delete, ViewingRules.ViewingRoute(_deviceId),
                                           null, null, TimeSpan.FromSeconds(5), true).ConfigureAwait(false);
        }
        catch (Exception) { }   // logout / 404 — nothing left to clear
    }

    // One push down the (lazily opened, swap-guarded) control socket; mints a fresh
    // WebSocket ticket on every (re)connect.
    private enum WsResult { Ok, Unavailable, InvalidWildcard }

    private async Task<WsResult> TrySendWsAsync(TaltedexClient client, JsonObject payload, int gen)
    {
        // Built without a ticket so it can be compared with _wsUri, because the ticketed URI
        // changes on every connect.
        var baseUri = ViewingRules.ViewingSocketUri(client.Session.Address.Base, _deviceId, client.Session.Address.BasePath, null);
        if (baseUri == null) return WsResult.Unavailable;
        await _wsLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked after the lock is taken, because the wait may span a Reset.
            if (Volatile.Read(ref _generation) != gen) return WsResult.Unavailable;
            // Reconnects when there is no socket, the socket is not open, or the server address
            // changed.
            if (_ws == null || _ws.State != WebSocketState.Open || _wsUri != baseUri)
            {
                await DisposeSocketLockedAsync().ConfigureAwait(false);
                // One 8-second budget covers both minting the ticket and connecting.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                string? ticket = null;
                try { ticket = await client.Session.MintTicketAsync(TimeSpan.FromSeconds(5), cts.Token).ConfigureAwait(false); }
                catch (Exception) { /* anonymous / token gone — the open decides */ }
                if (Volatile.Read(ref _generation) != gen) return WsResult.Unavailable;
                var uri = ViewingRules.ViewingSocketUri(client.Session.Address.Base, _deviceId, client.Session.Address.BasePath, ticket);
                if (uri == null) return WsResult.Unavailable;
                var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                var cookie = client.Session.CookieHeader(uri);
                if (!string.IsNullOrEmpty(cookie)) ws.Options.SetRequestHeader("Cookie", cookie);
                try { await ws.ConnectAsync(uri, cts.Token).ConfigureAwait(false); }
                catch (WebSocketException)
                {
                    ws.Dispose();
                    // Only a WebSocketException on connect backs the socket off for an hour;
                    // timeouts and other errors let the next report try again.
                    if (Volatile.Read(ref _generation) == gen) _wsAbsentUntil = DateTimeOffset.UtcNow.AddHours(1);
                    return WsResult.Unavailable;
                }
                catch (Exception) { ws.Dispose(); return WsResult.Unavailable; }
                _ws = ws; _wsUri = baseUri;
            }
            var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
            // One 5-second budget covers the send and the single reply read.
            using var sendCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, sendCts.Token).ConfigureAwait(false);
            var buffer = new byte[512];
            var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), sendCts.Token).ConfigureAwait(false);
            // A close from the server drops the socket and reports Unavailable, so the caller
            // falls back to HTTP.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await DisposeSocketLockedAsync().ConfigureAwait(false);
                return WsResult.Unavailable;
            }
            var reply = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)) as JsonObject;
            // Only an explicit "ok": false counts as a refusal; it is InvalidWildcard when the
            // payload's session is "*". A reply without that field counts as Ok.
            if (reply is not null && reply["ok"]?.GetValue<bool>() == false)
                return payload["session"]?.GetValue<string>() == "*"
                    ? WsResult.InvalidWildcard
                    : WsResult.Unavailable;
            return WsResult.Ok;
        }
        catch (Exception)
        {
            // Any failure, including a timeout or unparsable reply, drops the socket so the next
            // send reconnects.
            await DisposeSocketLockedAsync().ConfigureAwait(false);
            return WsResult.Unavailable;
        }
        finally { _wsLock.Release(); }
    }

    private async Task CloseSocketAsync()
    {
        await _wsLock.WaitAsync().ConfigureAwait(false);
        try { await DisposeSocketLockedAsync().ConfigureAwait(false); }
        finally { _wsLock.Release(); }
    }

    private async Task DisposeSocketLockedAsync()
    {
        // Callers must hold _wsLock. The fields are cleared first, and a close handshake is tried
        // only on an open socket, within 2 seconds; the socket is disposed in every case.
        if (_ws == null) return;
        var ws = _ws;
        _ws = null; _wsUri = null;
        try
        {
            if (ws.State == WebSocketState.Open)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "away", cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception) { }
        finally { ws.Dispose(); }
    }

    private static double? IdleSeconds()
    {
        try
        {
            // Win32 requires cbSize to hold the struct's size before GetLastInputInfo will fill
            // it.
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return null;
            // dwTime is a 32-bit tick count, so truncating TickCount64 and subtracting unsigned
            // stays right across wraparound: now 5 and dwTime 4294967291 give 10 ms, or 0.01
            // seconds.
            return (unchecked((uint)Environment.TickCount64) - info.dwTime) / 1000.0;
        }
        catch (Exception) { return null; }
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
