/*
 * Registers the tasks place and the task-tool card once, then keeps a single task store and ideas
 * store bound to whichever client is live. Both stores are rebuilt when the client changes and
 * torn down on sign-out. Server "tasks.changed" events, reconnects, window activation and card
 * refetch requests all reach the store through RunOnUi, which runs them on the dispatcher captured
 * at first setup. When the store reports an accepted plan for an open goal that has a lead, the
 * goal and offer pair is recorded and saved before a prompt goes to the lead's chat, so each offer
 * is told at most once, even across restarts.
 */
using IxdaZo.Services;
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Kanban;
using Taltedex.Core.Rpc;
using Taltedex.Core.Tasks;
using IxdaZo.Shell;
using Windows.Foundation;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// The built-in Tasks feature.
/// Registers the "tasks" rail place and wires the assistant's task tool to its inline card.
/// </summary>
public static class TasksFeature
{
    /// <summary>
    /// Set on the first call so that later calls add no second handlers and no second renderer.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;                                              // idempotent
        _registered = true;

        Places.Register("tasks", typeof(TasksPage));
        // The assistant's task tool, shown as a card in its chat.
        ChatExtensions.ToolRenderers["tasks_update"] = TodoCloseCardView.Render;

        // Subscribing before the check below means a client that arrives later is still picked up;
        // a repeated Use for the same client just returns the existing store.
        AppState.ClientChanged += TasksHub.Use;
        TodoTaskStates.Wanted += TasksHub.OnTaskStateWanted;                  // asks for a refetch
        if (AppState.Client is { } client) TasksHub.Use(client);              // already past login
    }

    /// <summary>
    /// The hub is dropped first so both stores are forgotten before their cache folder goes; a
    /// missing or locked folder only leaves files behind and never fails sign-out.
    /// </summary>
    public static void SignedOut(string accountKey)
    {
        TasksHub.Drop();
        try { Directory.Delete(TasksHub.CacheDirectory(accountKey), recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The one shared task store: ensures it for the live connection, and runs its lifecycle.</summary>
internal static class TasksHub
{
    /// <summary>
    /// Guards _client, _store, _ideas and _window inside For and Drop; the event handlers read
    /// _store without taking it.
    /// </summary>
    private static readonly object Gate = new();
    private static TaltedexClient? _client;
    private static TasksStore? _store;
    private static TaskIdeasStore? _ideas;
    /// <summary>
    /// Captured from the thread of the first For call and reused by RunOnUi for every later hop.
    /// </summary>
    private static Microsoft.UI.Dispatching.DispatcherQueue? _ui;
    private static Microsoft.UI.Xaml.Window? _window;

    /// <summary>Hand a goal-plan offer's approval to the lead, once per taken offer (it sticks across a restart).</summary>
    private static readonly IKeyValueStore PlanToldPrefs = new JsonFileStore(Path.Combine(AppPaths.Root, "tasks-plan-told.json"));
    /// <summary>
    /// Holds the goal and offer pairs already told in memory; it is filled from the file lazily,
    /// once.
    /// </summary>
    private static readonly GoalPlanTold PlanTold = new();
    private static bool _planToldLoaded;

    /// <summary>This account's task cache directory.</summary>
    public static string CacheDirectory(string accountKey)
        => Path.Combine(AppPaths.Root, "tasks", new string(accountKey.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()));

    /// <summary>The store + ideas for the live connection, setting it up on first use (null before login).</summary>
    public static (TasksStore Store, TaskIdeasStore Ideas)? Current => For(AppState.Client);

    /// <summary>
    /// Returns the cached pair only when it is the same client instance and both stores exist,
    /// re-hooking the window in case it appeared since. Otherwise it tears the old setup down and
    /// builds both stores on one TasksApi and one cache folder, preparing them before any handler
    /// is attached.
    /// </summary>
    public static (TasksStore Store, TaskIdeasStore Ideas)? For(TaltedexClient? client)
    {
        if (client is null) return null;
        lock (Gate)
        {
            if (ReferenceEquals(_client, client) && _store is not null && _ideas is not null)
            {
                HookWindowLocked();
                return (_store, _ideas);
            }

            DropLocked();
            // ??= keeps the first dispatcher found; a first call off the UI thread leaves it null,
            // so a later call can fill it.
            _ui ??= Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            _client = client;
            var dir = CacheDirectory(client.AccountId);
            var api = new TasksApi(new GatewaySessionRest(client.Session));
            _store = new TasksStore(api, dir);
            _ideas = new TaskIdeasStore(api, dir);
            _store.Prepare();
            _ideas.Prepare();
            _store.PlanTaken += OnPlanTaken;
            client.Rpc.Event += OnRpcEvent;
            client.Rpc.Reconnected += OnRpcReconnected;
            HookWindowLocked();
            AppLog.Note("tasks", "hub store ready");
            return (_store, _ideas);
        }
    }

    /// <summary>
    /// A null client means there is no live connection, so the stores are released rather than
    /// kept.
    /// </summary>
    public static void Use(TaltedexClient? client)
    {
        if (client is null) { Drop(); return; }
        For(client);
    }

    public static void Drop()
    {
        lock (Gate) DropLocked();
    }

    /// <summary>
    /// Callers must hold Gate. The old client's RPC events are unhooked first so the old connection
    /// can no longer push into stores built for a newer one.
    /// </summary>
    private static void DropLocked()
    {
        if (_client is not null)
        {
            _client.Rpc.Event -= OnRpcEvent;
            _client.Rpc.Reconnected -= OnRpcReconnected;
        }
        if (_store is not null) { _store.PlanTaken -= OnPlanTaken; _store.Forget(); }
        _ideas?.Forget();
        _store = null;
        _ideas = null;
        _client = null;
        // the window hook stays — the next client reuses it
    }

    /// <summary>Follow the main window's activation so the store knows whether it is in the foreground.</summary>
    private static void HookWindowLocked()
    {
        // The window may not exist yet; later For calls retry, and the handler moves only when the
        // window instance changes.
        var window = App.Window;
        if (window is null || ReferenceEquals(_window, window)) return;
        if (_window is not null) _window.Activated -= OnWindowActivated;
        _window = window;
        _window.Activated += OnWindowActivated;
    }

    private static void OnWindowActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
    {
        if (AppShutdown.Stopping) return;
        // Foreground means the IxdaZo window is *active* — not merely that it's visible.
        bool active = e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated;
        RunOnUi(() => _store?.SetForeground(active));
    }

    private static void OnRpcEvent(RpcEvent ev)
    {
        // Ideas are refreshed only if already loaded, so a change event never triggers a first
        // load of ideas nobody opened.
        if (ev.Type == "tasks.changed") RunOnUi(() => { _store?.ApplyTasksChangedEvent(); if (_ideas is { Loaded: true } ideas) _ = ideas.RefreshAsync(force: true); });
    }

    /// <summary>
    /// The resumed flag is not read: the store is told the gateway is ready either way.
    /// </summary>
    private static void OnRpcReconnected(bool resumed)
        => RunOnUi(() => _ = _store?.GatewayReadyAsync());

    /// <summary>A task's state is wanted — refetch so the card shows the truth.</summary>
    internal static void OnTaskStateWanted(string taskId)
        => RunOnUi(() => _ = _store?.RefreshAsync(true)); // force: the task just moved

    /// <summary>
    /// Take-the-plan → the lead, once, in the chat. Stamp-first so a restart doesn't duplicate the note.
    /// </summary>
    private static void OnPlanTaken(TodoOffer offer)
    {
        if (offer.Kind != "plan" || offer.Status != "accepted"
            || string.IsNullOrEmpty(offer.GoalId)) return;                      // not a plan, declined, or no goal
        // Fields are copied to locals so a concurrent Drop cannot null them partway through.
        var client = _client;
        var store = _store;
        if (client is null || store is null) return;
        // Only a live goal's plan — a past goal's plan is history, not direction.
        if (store.FindGoal(offer.GoalId) is not { State: GoalState.Active } g) return;
        if (string.IsNullOrEmpty(g.Lead)) return;                            // an assistant's own goal: nobody to hand a plan to

        EnsurePlanToldLoaded();
        // Remember-then-save, before the tell.
        if (!PlanTold.Remember(g.Id, offer.Id)) return;                      // already handed off
        PersistPlanTold(g.Id, offer.Id);
        // With made=2 and added=3 both counts are joined with "and" plus "are on it now"; with
        // made=1 and added=0 it reads "is"; with both zero, the set-up wording is used instead.
        int made = offer.Plan?.Milestones.Count ?? 0, added = offer.Plan?.Tasks.Count ?? offer.AllTasks.Count;    // what's NEW
        var parts = new List<string>();
        if (made > 0) parts.Add(GoalOffers.MilestoneCount(made));
        if (added > 0) parts.Add(TodoOfferRules.Count(added));
        string onIt = parts.Count == 0 ? "nothing new is on it, only its set-up"
            : string.Join(" and ", parts) + (made + added == 1 ? " is" : " are") + " on it now";
        string prompt = $"I took your plan for “{g.Shown}”: {onIt}. Start your own tasks under it now, then tell me where it stands in one line (goals_update with stands). (Goal id {g.Id})";

        // Fire-and-forget: NotifyLeadAsync catches and logs its own failures.
        _ = NotifyLeadAsync(client, g, g.Lead, prompt);
    }

    /// <summary>
    /// Tells the lead in its stored chat for the goal, or else in the lead's own chat; with neither, nothing is sent.
    /// </summary>
    private static async Task NotifyLeadAsync(TaltedexClient client, Goal goal, string lead, string prompt)
    {
        try
        {
            // A stored chat means the lead's conversation already belongs to the plan — tell THAT session
            // (resumed); otherwise the lead's own chat.
            string? storedId = goal.Chat?.SessionId;
            // With no stored chat, it looks up the bot whose Name equals the lead; if none
            // matches, storedId stays empty and nothing is sent.
            if (string.IsNullOrEmpty(storedId))
            {
                var bot = client.Bots?.FirstOrDefault(b => b.Name == lead);
                if (bot is not null) storedId = await client.BotChatIdAsync(bot);
            }
            if (string.IsNullOrEmpty(storedId)) return;
            // session.resume may answer with a different session_id; that one is used when
            // present, otherwise the stored id. Resume waits up to 30 seconds, submit up to 60.
            string id = Taltedex.Core.J.Text(await client.Rpc.RequestAsync("session.resume", new System.Text.Json.Nodes.JsonObject { ["session_id"] = storedId, ["profile"] = lead }, TimeSpan.FromSeconds(30)), "session_id") ?? storedId;
            await client.Rpc.RequestAsync("prompt.submit", new System.Text.Json.Nodes.JsonObject { ["session_id"] = id, ["profile"] = lead, ["text"] = prompt }, TimeSpan.FromSeconds(60));
            AppLog.Note("tasks", "goal plan taken notified lead " + lead);
        }
        catch (Exception ex) { AppLog.Note("tasks", "goal plan taken notify skipped: " + ex.GetType().Name); }
    }

    private static void EnsurePlanToldLoaded()   // once: an unreadable file reads as "nothing told"
    {
        if (_planToldLoaded) return;
        _planToldLoaded = true;
        var told = PlanToldPrefs.Get("told") ?? "";
        foreach (var line in told.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first colon and skips lines where it is first or last; for example
            // "g1:o2" gives c=2, goal "g1" and offer "o2".
            int c = line.IndexOf(':');
            if (c > 0 && c < line.Length - 1) PlanTold.Remember(line[..c], line[(c + 1)..]);
        }
    }

    private static void PersistPlanTold(string goalId, string offerId)
    {
        string line = goalId + ":" + offerId;
        // Re-reads the saved lines rather than the in-memory set, so only the file is capped; at
        // 201 lines the oldest one is removed.
        var told = (PlanToldPrefs.Get("told") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!told.Contains(line, StringComparer.Ordinal))
        {
            told.Add(line);
            if (told.Count > 200) told.RemoveRange(0, told.Count - 200);   // keep the most recent 200
            PlanToldPrefs.Set("told", string.Join('\n', told));
        }
    }

    /// <summary>Any thread → the UI thread (fire-and-forget); dropped once the app is shutting down.</summary>
    private static void RunOnUi(Action action)
    {
        if (AppShutdown.Stopping) return;
        // Falls back to the calling thread's queue when none was captured.
        var queue = _ui ?? Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // With no queue, or when already on the UI thread, the action runs inline.
        if (queue is null || queue.HasThreadAccess) { action(); return; }
        // Shutdown is checked again when the queued item runs; a failed enqueue is ignored.
        queue.TryEnqueue(() => { if (!AppShutdown.Stopping) action(); });
    }
}
