using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// The gateway's whole config as one draft, shared by every screen.
/// Saves run one at a time, and edits made while a save is in flight queue up behind it.
/// </summary>
public sealed class GatewayConfigStore
{
    readonly IGatewayConfigApi _api;
    readonly bool _readOnly;
    JsonNode _baseline = new JsonObject();
    readonly object _lock = new();
    /// <summary>
    /// Serializes the debounced saves, Retry and WriteAsync.
    /// </summary>
    readonly SemaphoreSlim _chain = new(1, 1);
    CancellationTokenSource _pending;
    Task _inFlight;

    public GatewayConfigStore(IGatewayConfigApi api, bool readOnly = false)
    {
        _api = api;
        _readOnly = readOnly;
        Debounce = TimeSpan.FromMilliseconds(550);
    }

    /// <summary>Where the one shared file stands.</summary>
    public enum LoadPhase { Idle, Loading, Loaded, Failed }

    public LoadPhase Phase { get; private set; }
    public string LoadError { get; private set; }

    /// <summary>The draft the edits go into. Null until the first good load.</summary>
    public JsonNode Config { get; private set; }

    public SaveFailure Failure { get; private set; }

    /// <summary>Saves in flight.</summary>
    public int Saving { get; private set; }

    public TimeSpan Debounce { get; set; }

    public static Action<string> Log { get; set; }

    /// <summary>Fires after every observable change.</summary>
    public event Action Changed;

    void Notify() => Changed?.Invoke();

    public JsonNode Value(string key) { JsonNode c = Config; return c == null ? null : ConfigPath.Get(c, key); }

    /// <summary>Pull the file from the gateway. Joins the pull already underway rather than starting a second one, and an in-flight save wins the race for Config.</summary>
    public Task LoadAsync(bool force = false)
    {
        lock (_lock)
        {
            // This also joins reads started after a save, because those are stored in _inFlight
            // too.
            if (_inFlight is { IsCompleted: false } live) return live;
            // Within 30 seconds of a good load a plain LoadAsync does nothing. Pass force to skip
            // that window.
            if (!force && Phase == LoadPhase.Loaded && _loadedAt is { } stamp &&
                DateTime.UtcNow - stamp < TimeSpan.FromSeconds(30))
                return Task.CompletedTask;
            // A reload while a save is pending or in flight could throw a committed edit away, so it waits.
            if (_dirty || Saving > 0) return Task.CompletedTask;
            return _inFlight = ReadAsync();
        }
    }

    async Task ReadAsync()
    {
        // Phase shows Loading only before the first good load, so a refresh keeps the current
        // draft on screen.
        lock (_lock) { if (Config == null) Phase = LoadPhase.Loading; LoadError = null; }
        Notify();
        try
        {
            JsonNode config = await _api.ConfigAsync() ?? new JsonObject();
            lock (_lock)
            {
                _baseline = config.DeepClone();
                // The baseline always moves to the gateway's copy. The draft is replaced only when
                // no unsent edit would be lost.
                if (!_dirty) Config = config;
                _loadedAt = DateTime.UtcNow;
                Phase = LoadPhase.Loaded;
            }
        }
        catch (Exception error)
        {
            lock (_lock)
            {
                LoadError = SettingsErrorText.Load(error);
                // Once a draft exists, a failed refresh keeps it and only sets LoadError.
                if (Config == null) Phase = LoadPhase.Failed;
            }
        }
        Notify();
    }

    /// <summary>Put one edit in the draft and let the debounce send it.</summary>
    public void Set(string key, JsonNode value)
    {
        lock (_lock)
        {
            // Edits made before the first good load, or on a read-only store, are dropped.
            if (Config == null || _readOnly) return;
            Config = ConfigPath.Set(Config, key, value);
            _dirty = true;
            Failure = null;
            Schedule();
        }
        Notify();
    }

    /// <summary>Send the draft now instead of waiting out the pause.</summary>
    public Task Flush()
    {
        lock (_lock)
        {
            // With no timer waiting there is nothing to send. This does not wait for a save the
            // timer has already queued.
            if (_pending == null) return Task.CompletedTask;
            _pending.Cancel();
            _pending = null;
        }
        return EnqueueSave();
    }

    void Schedule()
    {
        // Each edit restarts the pause. With 550 ms, edits at 0 and 400 ms go out as one save at
        // about 950 ms.
        _pending?.Cancel();
        CancellationTokenSource cts = new();
        _pending = cts;
        TimeSpan delay = Debounce;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay, cts.Token); }
            catch (OperationCanceledException) { return; }
            // Checked again under the lock because a cancel or a newer Schedule can land just as
            // the delay ends.
            lock (_lock) { if (cts.IsCancellationRequested || _pending != cts) return; _pending = null; }
            await EnqueueSave();
        });
    }

    async Task EnqueueSave()
    {
        await _chain.WaitAsync();
        try { await SaveDraft(); }
        finally { _chain.Release(); }
    }

    async Task SaveDraft()
    {
        JsonObject patch;
        lock (_lock)
        {
            // An earlier save may already have sent these edits and cleared the flag.
            if (!_dirty) return;
            patch = null;
            // The patch holds only leaves that differ from the baseline. Values are cloned, so
            // edits made during the send can't change it.
            foreach (KeyValuePair<string, JsonNode> leaf in ConfigDiff.Leaves(_baseline, Config))
            {
                patch ??= new JsonObject();
                ConfigPath.Set(patch, leaf.Key, ConfigPath.Get(Config, leaf.Key)?.DeepClone());
            }
            // Cleared before sending, so an edit made during the request marks the draft dirty
            // again.
            _dirty = false;
        }
        try
        {
            // When nothing differs, no request and no reread happen.
            if (patch == null) return;
            lock (_lock) Saving++;
            Notify();
            try { await _api.SaveConfigAsync(patch); }
            finally { lock (_lock) Saving--; Notify(); }
            Log?.Invoke("config saved");
            lock (_lock)
            {
                // Stays dirty if an edit was made during the send or another edit is waiting on its timer.
                _dirty |= _pending != null;
                // Merging into the baseline keeps the next diff from sending these leaves again.
                _baseline = ConfigPath.Merge(_baseline, patch);
                if (Config != null && !_dirty) Config = ConfigPath.Merge(Config, patch);
            }
        }
        catch (Exception error)
        {
            // The patch is kept in Failure so Retry can resend it.
            Fail(patch, SettingsErrorText.Save(error), SettingsErrorText.Detail(error));
            return;
        }
        Notify();
        Task flying;
        lock (_lock) { flying = _inFlight is { IsCompleted: false } f ? f : null; }
        if (flying != null) await flying;
        Task loading;
        // The file is read back only when no edit is waiting and no save is in flight, so the read
        // can't overwrite the draft.
        lock (_lock) loading = !_dirty && Saving == 0 ? _inFlight = ReadAsync() : null;
        if (loading != null) await loading;
    }

    DateTime? _loadedAt;
    bool _dirty;

    void Fail(JsonObject patch, string text, string detail)
    {
        lock (_lock)
        {
            Failure = new(text, detail, patch);
            // Edits made after the failed save stay; otherwise the draft falls back to what the gateway has.
            if (!_dirty) Config = _baseline.DeepClone();
        }
        Notify();
    }

    /// <summary>Put the failed change back on top of the draft, then send it again.</summary>
    public Task Retry()
    {
        lock (_lock)
        {
            if (Failure is not { } fail || Config == null) return Task.CompletedTask;
            Failure = null;
            // The failed values go on top, so they replace any later edit to the same keys.
            Config = ConfigPath.Merge(Config, fail.Patch);
            _dirty = true;
        }
        Notify();
        return EnqueueSave();
    }

    public void DismissFailure() { Failure = null; Notify(); }

    public sealed record SaveFailure(string Text, string Detail, JsonObject Patch);

    public Task<JsonNode> FreshAsync() => _api.ConfigAsync();
    public Task<JsonNode> DefaultsAsync() => _api.DefaultsAsync();

    /// <summary>
    /// Write a change immediately, and keep the draft consistent with it afterwards. The draft is saved first so this write can't undo a pending edit, then the change is folded into the draft.
    /// </summary>
    public async Task WriteAsync(JsonObject patch)
    {
        // A read-only store refuses before anything is flushed or sent.
        if (_readOnly) throw new SettingsReadOnly();
        // Pending edits go out first so they can't be sent after this patch and undo it.
        await Flush();
        // One write at a time.
        await _chain.WaitAsync();
        try
        {
            // An empty patch sends nothing and skips the read-back.
            if (patch.Count == 0) return;
            lock (_lock) Saving++;
            Notify();
            // Sent exactly as given, without diffing against the baseline.
            try { await _api.SaveConfigAsync(patch); }
            finally { lock (_lock) Saving--; Notify(); }
            Log?.Invoke("config replaced");
            lock (_lock)
            {
                _dirty = _pending != null;
                _baseline = ConfigPath.Merge(_baseline, patch);
                if (Config != null) Config = ConfigPath.Merge(Config, patch);
            }
        }
        finally { _chain.Release(); }
        Notify();
        // Wait for any read already running, then read the file back.
        Task flying;
        lock (_lock) { flying = _inFlight is { IsCompleted: false } f ? f : null; }
        if (flying != null) await flying;
        Task loading;
        lock (_lock) loading = !_dirty && Saving == 0 ? _inFlight = ReadAsync() : null;
        if (loading != null) await loading;
    }
}
