using System;
using System.Collections.Generic;
using System.Linq;
using Taltedex.Core;
using Taltedex.Core.Questions;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;

namespace IxdaZo.Features.Questions;

/// Composition + shell wiring for the standing queue. Observation is pushed through
/// `QuestionCenter`, and the inline cards are ordinary `ChatExtensions.ToolRenderers`
/// entries.
///
/// `Register()` starts the `WaitingBots` model, whose `ClientChanged` subscription
/// rebinds whenever the client behind the window is replaced.
public static class QuestionsFeature
{
    public static WaitingBots WaitingBots { get; } = new WaitingBots();

    public static void Register()
    {
        // Register must run on the UI thread, because the queue captured here is where every later
        // map update is posted.
        WaitingBots.Start(DispatcherQueue.GetForCurrentThread());

        // Only the `clarify` tool gets the answered card.
        ChatExtensions.ToolRenderers["clarify"] = QuestionsChat.SettledCard;

        ChatExtensions.OnOpen.Add(ctx =>
        {
            // A chat opened while no client is connected gets no question wiring.
            if (AppState.Client is { } client) new QuestionsChat(ctx, client);
        });
    }

    /// Unhooks the waiting-bots model on the quit path.
    internal static void StopForQuit() => WaitingBots.StopForQuit();
}

/// Which installed bots are parked on a user, keyed by runtime id so every view
/// reads one map. `Changed` is posted to the UI thread.
public sealed class WaitingBots : System.ComponentModel.INotifyPropertyChanged
{
    public event Action? Changed;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private DispatcherQueue? _ui;
    private QuestionCenter? _center;
    private readonly Dictionary<string, (string Profile, string StoredId, NeedsInput Kind)> _byRuntime = [];
    private readonly Action<string, string, string, NeedsInput?> _handler;

    public WaitingBots() =>
        // The hub may announce from its own process handler; hop before touching UI.
        _handler = (runtime, profile, stored, kind) =>
            Post(() => Set(runtime, profile, stored, kind));

    internal void Start(DispatcherQueue ui)
    {
        _ui = ui;
        AppState.ClientChanged += Watch;
        // The subscription only reports later replacements, so the current client is bound at
        // once.
        Watch(AppState.Client);
    }

    /// Blank our handlers and clear the map before the runtimes die.
    internal void StopForQuit()
    {
        AppState.ClientChanged -= Watch;
        if (_center is not null) _center.NeedsInputChanged -= _handler;
        _center = null;
        _ui = null;
        _byRuntime.Clear();
    }

    // Stale posts in the gap after quit must not re-hook the center.
    private void Watch(TaltedexClient? client)
    {
        if (AppShutdown.Stopping) return;
        Post(() =>
        {
            if (AppShutdown.Stopping) return;
            // The old center is unhooked before the new one is hooked, so only one center feeds
            // the map. Its entries are dropped, and Raise runs even when the map was already
            // empty.
            if (_center is not null) _center.NeedsInputChanged -= _handler;
            _center = client?.Questions;
            _byRuntime.Clear();
            if (_center is not null) _center.NeedsInputChanged += _handler;
            Raise();
        });
    }

    private void Post(Action a)
    {
        if (AppShutdown.Stopping) return;
        // Code runs inline before Start, after quit, or when already on the UI thread. Queued work
        // rechecks Stopping because quit can begin between enqueue and run.
        if (_ui is null || _ui.HasThreadAccess) { a(); return; }
        _ui.TryEnqueue(() => { if (!AppShutdown.Stopping) a(); });
    }

    private void Set(string runtime, string profile, string storedId, NeedsInput? kind)
    {
        // A kind adds or overwrites the runtime's entry and null removes it. Clearing an absent
        // runtime returns without raising, so repeated clears never notify.
        if (kind is { } k) _byRuntime[runtime] = (profile, storedId, k);
        else if (!_byRuntime.Remove(runtime)) return;
        Raise();
    }

    private void Raise()
    {
        Changed?.Invoke();
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
    }

    /// Most consequential parked kind for `profile` (an approval outranks a reply
    /// outranks waiting); null when none. A named `storedId` also requires the
    /// entry to carry that id.
    public NeedsInput? For(string profile, string? storedId = null)
    {
        NeedsInput? best = null;
        foreach (var (p, stored, k) in _byRuntime.Values)
        {
            if (p != profile) continue;
            if (storedId is not null && stored != storedId) continue;
            // Ties keep the first entry seen. For example, Reply and Approval entries under one
            // profile yield Approval.
            if (best is not { } b || Rank(k) > Rank(b)) best = k;
        }
        return best;
    }

    /// The sidebar line while a bot is parked; null when it isn't.
    public string? StatusText(string profile, string? storedId = null)
        => For(profile, storedId) is { } k ? NeedsInputText.StatusText(k) : null;

    /// <summary>
    /// Several runtimes can share a profile, hence Distinct. Each read builds a new list.
    /// </summary>
    public IReadOnlyCollection<string> Profiles => _byRuntime.Values.Select(v => v.Profile).Distinct().ToList();

    /// <summary>
    /// Every kind other than Approval and Reply ranks lowest, so waiting never outranks them.
    /// </summary>
    private static int Rank(NeedsInput k) => k switch
    {
        NeedsInput.Approval => 3,
        NeedsInput.Reply => 2,
        _ => 1,
    };
}
