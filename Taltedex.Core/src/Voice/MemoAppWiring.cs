using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Voice;

/// <summary>
/// Voice memos, assembled.
///
/// The piece each platform glue had to restate: the one shared filesystem and
/// the one audio channel, the account switch (stores, controller, player and
/// upload bookkeeping), and the session that stops the player when recording
/// starts.
///
/// Not here, deliberately: a **session** (that moves with the signed-in
/// account and is created by the host that owns it), the **server upload**
/// (it writes onto the session), and **rendering** the list (it belongs to the
/// surface that shows it).
/// </summary>
public sealed class MemoAppWiring
{
    public MemoAppWiring(
        MemoAccountStores stores,
        MemoController controller,
        MemoPlayer? player = null,
        MemoUploadState? uploads = null)
    {
        Stores = stores;
        Paths = stores.Paths;
        Controller = controller;
        Player = player;
        Uploads = uploads ?? MemoUploadState.Shared;
    }

    public MemoPaths Paths { get; }

    public MemoAccountStores Stores { get; }

    public MemoController Controller { get; }

    public MemoPlayer? Player { get; }

    public MemoUploadState Uploads { get; }

    public static MemoAppWiring Build(
        MemoPaths paths,
        IMemoAudioInput input,
        IMemoAudioOutput output,
        IMemoSystemEvents events,
        IPreferences prefs,
        IKeyValueStore playerDefaults,
        Func<bool> appActive,
        MemoAudioSessions? sessions = null,
        MemoUploadState? uploads = null,
        Func<string, IEnumerable<string>>? queuedMemoPaths = null,
        SynchronizationContext? context = null)
    {
        // Every piece built here posts to this one context, so without it construction fails
        // rather than running on an unknown thread.
        context ??= SynchronizationContext.Current
            ?? throw new InvalidOperationException(
                "MemoAppWiring is one-thread: build it on the UI thread or pass its context.");
        // The recorder and player must share one sessions object, or recording could not preempt
        // playback.
        sessions ??= new MemoAudioSessions();

        var stores = new MemoAccountStores(paths, queuedMemoPaths);
        // Playback before the controller, so the recorder can name it.
        var player = new MemoPlayer(output, sessions.Playback, events, playerDefaults, context);
        var recorder = new MemoRecorder(input, sessions.Recording, events, paths, appActive, context: context);
        var controller = new MemoController(recorder, stores, prefs, player);

        return new MemoAppWiring(stores, controller, player, uploads);
    }

    public bool IsActive => Stores.Key is not null;

    /// <summary>
    /// Swaps to `accountId`.
    ///
    /// Whatever the previous account had live is torn down first, and
    /// pending writes are flushed before the directory changes beneath them.
    /// </summary>
    public void SignedIn(string accountId)
    {
        // Signing in again to the same account is a no-op and leaves any live recording running.
        if (Stores.AccountId == accountId) return;
        if (Stores.AccountId is not null)
        {
            // The target is the *old* account's memory: re-arming it on the
            // next press would write a memo into a world the user just left.
            // Per-account upload bookkeeping likewise must not surface
            // another account's deferral on this server.
            TearDown();
        }
        // Flushed before Activate, so no pending write lands under the new account's directory.
        MemoDisk.Flush();
        Stores.Activate(accountId);
    }

    /// <summary>
    /// Stops whatever is live — controller, playback and uploads — before
    /// any directory it holds a path into can change beneath it.
    /// </summary>
    public void TearDown()
    {
        // Order matters: everything holding a path is stopped first, and the stores are
        // deactivated last.
        Controller.Reset();
        Player?.Stop();
        // A transfer deferred by the departing account belongs to it: its
        // in-memory waiter would otherwise settle on the new account.
        Uploads.Reset();
        Stores.Deactivate(purge: false);
    }

    /// <summary>
    /// Tears down whichever account is active, even one other than `accountId`, then purges
    /// `accountId`.
    /// </summary>
    public void SignedOut(string accountId)
    {
        if (Stores.AccountId is not null)
        {
            TearDown();
        }
        // The account's files go too — no deck left to delete them from.
        Purge(accountId);
    }

    public void Forget(string accountId)
    {
        // Only the active account is torn down. Forgetting any other account leaves live work
        // running.
        if (Stores.AccountId == accountId)
        {
            TearDown();
        }
        Purge(accountId);
    }

    private void Purge(string accountId)
    {
        // Pending writes are flushed before the account's directory is purged.
        MemoDisk.Flush();
        Paths.Purge(accountId);
    }
}

/// <summary>The microphone for a build with no audio input at all.</summary>
public sealed class UnavailableMemoAudioInput : IMemoAudioInput
{
    public static readonly UnavailableMemoAudioInput Instance = new();

    /// <summary>
    /// Permission reads as granted, so the missing microphone surfaces at Create as
    /// MemoAudioUnavailableException rather than as a denial.
    /// </summary>
    public MemoMicPermission Permission => MemoMicPermission.Granted;

    public Task<bool> RequestPermissionAsync() => Task.FromResult(true);

    public IMemoAudioTake Create(string file) => throw new MemoAudioUnavailableException("microphone");
}

/// <summary>The player's output for a build with no audio output.</summary>
public sealed class UnavailableMemoAudioOutput : IMemoAudioOutput
{
    public static readonly UnavailableMemoAudioOutput Instance = new();

    /// <summary>
    /// Returns a faulted task instead of throwing, so the failure appears where the caller awaits.
    /// </summary>
    public Task<IMemoAudioTrack> OpenAsync(string file)
        => Task.FromException<IMemoAudioTrack>(new MemoAudioUnavailableException("audio output"));
}

public sealed class MemoAudioUnavailableException : Exception
{
    public MemoAudioUnavailableException(string what) : base($"no {what} on this build") { }
}

public sealed class NoMemoSystemEvents : IMemoSystemEvents
{
    public static readonly NoMemoSystemEvents Instance = new();

    public event Action<MemoSystemEvent>? Raised
    {
        // Handlers are dropped, so Raised never fires.
        add { }
        remove { }
    }
}

/// <summary>
/// The one audio channel, shared by the recorder and the player.
///
/// Whoever acquires it becomes its holder; when recording takes it from
/// playback, playback is told it was preempted.
/// </summary>
public sealed class MemoAudioSessions
{
    private enum Owner { Recording, Playback }

    private Owner? _holder;
    private readonly object _gate = new();

    public MemoAudioSessions()
    {
        Recording = new Handle(this, Owner.Recording);
        Playback = new Handle(this, Owner.Playback);
    }

    public IMemoAudioSession Recording { get; }

    public IMemoAudioSession Playback { get; }

    /// <summary>Held as text so a log line can't depend on the shape.</summary>
    public string? Holder
    {
        get { lock (_gate) return _holder?.ToString(); }
    }

    private void Acquire(Owner owner)
    {
        Action? preempted = null;
        lock (_gate)
        {
            // Re-acquiring by the current holder changes nothing. Only recording taking the
            // channel from playback notifies anyone, and playback taking it from recording
            // replaces it silently.
            if (_holder is { } holder && holder != owner)
            {
                if (holder == Owner.Playback) preempted = Playback.PlaybackPreempted;
            }
            _holder = owner;
        }
        // Invoked after the lock is released, so the handler never runs while holding the gate.
        preempted?.Invoke();
    }

    private void Release(Owner owner)
    {
        lock (_gate)
        {
            // A release from a non-holder is ignored, so a late release from preempted playback
            // cannot free recording's channel.
            if (_holder == owner) _holder = null;
        }
    }

    private void Reset()
    {
        // Clears the channel whoever holds it, and either handle can call it.
        lock (_gate) _holder = null;
    }

    private sealed class Handle : IMemoAudioSession
    {
        private readonly MemoAudioSessions _sessions;
        private readonly Owner _owner;

        public Handle(MemoAudioSessions sessions, Owner owner)
        {
            _sessions = sessions;
            _owner = owner;
        }

        public Action? PlaybackPreempted { get; set; }

        public Task AcquireAsync()
        {
            // Synchronous: the channel is held before the caller's `await`
            // resumes.
            _sessions.Acquire(_owner);
            return Task.CompletedTask;
        }

        public void Release() => _sessions.Release(_owner);

        public void Reset() => _sessions.Reset();
    }
}

/// <summary>
/// Which account a memo's target was pointed at, with what host and what
/// session.
///
/// Weak, because the controller is app-level and outlives every session; `Armed`
/// counts a dead target as unarmed, and `Scope` keeps a re-arm on a new session
/// under the same account from reading as the old one.
///
/// Host and session are one value precisely so the record could not say which
/// account this memo was intended for while naming something else (the
/// account-consistency demand).
///
/// A UI-thread object like `ChatSessionViewModel`: immutable, but handed around
/// only between UI-thread callers.
/// </summary>
public sealed class MemoTarget
{
    private readonly WeakReference<IMemoChatHost>? _host;
    private readonly WeakReference<IMemoChatSession>? _session;

    public MemoTarget(string? scope, IMemoChatHost? host, IMemoChatSession? session, string? botName, string? accountKey)
    {
        // Weak references: Host and Session read null once the host or session has been collected.
        _host = host is null ? null : new WeakReference<IMemoChatHost>(host);
        _session = session is null ? null : new WeakReference<IMemoChatSession>(session);
        Scope = scope;
        BotName = botName;
        AccountKey = accountKey;
    }

    /// <summary>
    /// The key of the session this memo was pointed at, read before the
    /// reference is allowed to go. Null when there was none: a memo onto a
    /// session that is still being resolved. Two such targets under one account
    /// must still read as different ones, or a re-arm spins past `Arming` onto a
    /// target the user never chose.
    /// </summary>
    public string? Scope { get; }

    public string? BotName { get; }

    /// <summary>
    /// The account this memo is aimed at, named without holding the account
    /// record. Sweep-only — never part of `Armed` or `Scope` — so naming it
    /// cannot change readiness; it is the singular upload deck's lane key.
    /// </summary>
    public string? AccountKey { get; }

    public IMemoChatHost? Host =>
        _host is not null && _host.TryGetTarget(out var host) ? host : null;

    /// <summary>The conversation this memo is aimed at.</summary>
    public IMemoChatSession? Session =>
        _session is not null && _session.TryGetTarget(out var session) ? session : null;
}
