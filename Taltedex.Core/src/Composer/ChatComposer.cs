/*
 * Connects one chat session to its composer. Text from Send either runs as a slash command or goes
 * into ComposerQueue, which calls back through IQueueHost to send, steer or stop the session. The
 * model, provider, reasoning effort, Fast, YOLO and approval mode live in one ChatModelState
 * record guarded by _lock. SetState changes it optimistically, ApplyInfo updates it from session
 * info, and a failed config.set call reverts it. Model switches run PerformSwitch, then
 * SendSwitch, which use the static PendingSwitches set and the _switchPending flag. Slash commands
 * write their results through SlashOutput rows, and btw/background side tasks finish later in
 * OnEvent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using Taltedex.Core.Models;
using Taltedex.Core.Net;
using Taltedex.Core.Rpc;
using Taltedex.Core.Screen;
using Taltedex.Core.Voice;

namespace Taltedex.Core.Composer;

/// <summary>
/// The composer of one open chat. It sends and queues messages and voice
/// memos, runs slash commands, and changes the session's model, reasoning
/// effort, Fast, approval mode and YOLO.
///
/// A model switch while a reply is running is shown at once and applied
/// when the turn ends.
/// </summary>
public sealed class ChatComposer : IQueueHost, IDisposable
{
    /// <summary>
    /// Timeout for the complete.slash and complete.path calls that feed the suggestion dropdown.
    /// </summary>
    public static readonly TimeSpan CompletionTimeout = TimeSpan.FromSeconds(5);

    /// <summary>One model switch per session at a time, process-wide.</summary>
    private static readonly ConcurrentDictionary<string, byte> PendingSwitches = new();

    public ChatSession Session { get; }
    public TaltedexClient Client => Session.Client;
    public ModelPrefs Prefs { get; }
    public ComposerQueue Queue { get; }
    /// <summary>
    /// Model catalog cache, the shared instance unless one is injected; entries are looked up by
    /// ModelKey.
    /// </summary>
    private readonly ModelCatalogCache _models;
    /// <summary>
    /// Slash command catalog cache, keyed by account plus CommandsScope, with a per-profile latest
    /// entry as fallback.
    /// </summary>
    private readonly CommandsCatalogCache _commands;
    /// <summary>
    /// Set by SendSwitch for the length of a switch call and read by ApplyInfo; while it is true,
    /// incoming info does not overwrite the model and provider that Paint has just shown.
    /// </summary>
    private volatile bool _switchPending;
    /// <summary>
    /// Set and cleared only by RunSlashAsync around a /compress run, so a second /compress while
    /// one is running returns silently.
    /// </summary>
    private bool _compressing;

    /// <summary>Whether this is a bot's own chat.</summary>
    public bool IsBotChat { get; }
    /// <summary>
    /// Used only for queued items whose Payload is non-null and not a MemoFile; when it is null,
    /// IQueueHost.SendAsync falls back to Session.SendAsync.
    /// </summary>
    public Func<QueuedMessage, bool, Task<SendOutcome>> Sender { get; set; } = null!;

    /// <summary>The host's actions.</summary>
    public SlashHooks Hooks { get; } = new();

    /// <summary>When a slash command's placeholder becomes visible, if the
    /// real output has not arrived by then — long enough that an instant
    /// answer never flashes it. Set it to 0 to show it at once.</summary>
    public TimeSpan RunningPlaceholderAfter { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Returns the current record under the lock; SetState replaces the whole record rather than
    /// editing it, so a caller's copy does not change afterwards.
    /// </summary>
    public ChatModelState ModelState
    {
        get { lock (_lock) return _state; }
    }

    /// <summary>
    /// Raised after a real change to ModelState, and also directly after a model list load or a
    /// compress changes Usage.
    /// </summary>
    public event Action? StateChanged;
    public event Action<string>? Notice;

    /// <summary>
    /// Wires the queue and the RPC connection to the session's events; Dispose removes the session,
    /// queue Taken and RPC subscriptions made here.
    /// </summary>
    public ChatComposer(ChatSession session, ModelPrefs prefs, bool isBotChat = false,
        ModelCatalogCache? models = null, CommandsCatalogCache? commands = null)
    {
        Session = session;
        Prefs = prefs;
        // A chat titled exactly "Bot Chat" counts as a bot chat even when isBotChat is false.
        IsBotChat = isBotChat || session.Title == "Bot Chat";
        _models = models ?? ModelCatalogCache.Shared;
        _commands = commands ?? CommandsCatalogCache.Shared;
        Queue = new ComposerQueue(this);
        // Queue notices surface through the composer's own Notice event, so hosts subscribe in one
        // place.
        Queue.Notice += m => Notice?.Invoke(m);
        session.InfoChanged += ApplyInfo;
        // The queue learns about turn ends and stops from the session, which is when it can send
        // its next item.
        session.TurnEnded += Queue.TurnEnded;
        session.Stopped += Queue.Stopped;
        Queue.Taken += MemoRowTaken;
        // Every RPC event arrives here; OnEvent keeps only side-task completions for this chat's
        // runtime session.
        Client.Rpc.Event += OnEvent;
    }

    public void Dispose()
    {
        Session.InfoChanged -= ApplyInfo;
        Session.TurnEnded -= Queue.TurnEnded;
        Session.Stopped -= Queue.Stopped;
        Queue.Taken -= MemoRowTaken;
        Client.Rpc.Event -= OnEvent;
    }

    // voice memos

    public void SendMemo(MemoFile memo, string typed)
    {
        // QueuesNextSend is a one-shot flag, read and reset here so it affects only this memo.
        var queue = Queue.QueuesNextSend;
        Queue.QueuesNextSend = false;
        // Unless the user asked to queue, a memo that the session says can steer goes into the
        // running turn instead of waiting in the queue.
        if (!queue && Session.MemoSteers(typed, Queue.RedirectUnsupported))
        {
            _ = SteerMemo(memo, typed);
            return;
        }
        // The memo travels as the item's payload, so IQueueHost.SendAsync routes it to
        // SendMemoAsync and MemoRowTaken recognises it when it leaves the queue.
        Queue.Send(typed, null, 0, null, memo, false);
    }

    /// <summary>
    /// Starts a local steer row, begins staging the memo in the background, and lets the queue
    /// finish the steer. The callback tells the session whether the running turn took the memo, so
    /// it can settle the local row either way.
    /// </summary>
    public Task SteerMemo(MemoFile memo, string typed)
    {
        var local = Session.BeginMemoSteer(memo, typed);
        var staged = Session.StageMemoSteerAsync(local);
        return Queue.SteerStaged(local, staged, typed, memo, taken =>
        {
            if (taken) Session.MemoSteerTaken(local);
            else Session.MemoSteerNotTaken(local);
        });
    }

    /// <summary>
    /// Called whenever the queue removes an item; only memo payloads need the session told,
    /// discarded and sent-or-removed being reported differently.
    /// </summary>
    private void MemoRowTaken(QueuedMessage item, bool discarded)
    {
        if (item.Payload is not MemoFile memo) return;
        if (discarded) Session.MemoQueueItemDiscarded(memo);
        else Session.MemoQueueItemRemoved(memo);
    }

    /// <summary>
    /// Pulls every queued memo out of the queue and hands them to the session as drafts, keeping
    /// each memo's typed text.
    /// </summary>
    public void MemoQueueLeaving()
    {
        // ToList copies the matches first, because Drop changes Queue.Items while the loop runs.
        var memos = Queue.Items.Where(i => i.Payload is MemoFile).ToList();
        if (memos.Count == 0) return;
        foreach (var item in memos) Queue.Drop(item.Id);
        Session.MemoQueueLeaving([.. memos.Select(i => new MemoDraft((MemoFile)i.Payload, i.Text))]);
    }

    // screen sharing setup

    public bool HasQueuedScreenSetup =>
        Queue.Items.Any(m => m.Text.StartsWith(ScreenSetupPrompt.Text, StringComparison.Ordinal));

    /// <summary>
    /// Builds the setup prompt from the reference text and bundle, records a short title for it,
    /// and sends it through the queue. It throws NotQueued only when the prompt is neither waiting
    /// in the queue nor followed by a new user message.
    /// </summary>
    public void SendScreenSetup(string refText, ScreenSetupBundle bundle)
    {
        var text = ScreenSetupPrompt.Message(refText, bundle.Sha256, bundle.HelperApp);
        // Message count before sending; a user message past this index means the queue sent the
        // prompt at once.
        var before = Session.Messages.Count;
        Session.SentTitles.Note(text, "Set up live screen sharing on my Mac and verify it.");
        Queue.Send(text, "Set up live screen sharing on my Mac and verify it.");
        var queued = Queue.Items.Any(m => m.Text == text);
        var messages = Session.Messages;
        // Example: before is 10 and the session now holds 11 messages, the last with Role.User, so
        // sent is true.
        var sent = messages.Count > before && messages.Skip(before).Any(m => m.Role == Role.User);
        if (!queued && !sent)
            throw new ScreenSetupError(ScreenSetupFailure.NotQueued, null);
    }

    /// <summary>
    /// Any connection state other than Open counts as offline, including states between closed and
    /// open.
    /// </summary>
    public bool Offline => Client.Rpc.State != ConnectionState.Open;

    /// <summary>
    /// Mirrors Session.Busy; /stop and /compress use it to decide whether a reply is in progress.
    /// </summary>
    public bool Running => Session.Busy;

    bool IQueueHost.Busy => Session.Busy;
    bool IQueueHost.CanSteerNow => Session.CanSteerNow;

    /// <summary>
    /// Memos go first, then custom payloads through Sender, then plain text with its display
    /// string.
    /// </summary>
    Task<SendOutcome> IQueueHost.SendAsync(QueuedMessage message, bool queued) =>
        message.Payload is MemoFile memo
            ? Session.SendMemoAsync(memo, message.Text, queued)
            : message.Payload is not null && Sender is not null
                ? Sender(message, queued)
                : Session.SendAsync(message.Text, queued: queued, display: message.Display);

    /// <summary>
    /// The stop runs in the background; the queue does not wait for it to finish.
    /// </summary>
    void IQueueHost.Stop() => _ = Session.StopAsync();
    /// <summary>
    /// A steer starts with a local row for the shown text, and the queue later finishes it through
    /// RedirectAsync with that row's id.
    /// </summary>
    string IQueueHost.BeginSteer(string shown) => Session.BeginSteer(shown);
    Task<(SteerOutcome, bool)> IQueueHost.FinishSteerAsync(string localId, string text) =>
        Session.RedirectAsync(localId, text);

    /// <summary>
    /// The composer's send button or Return (the Send menu's queue option
    /// passes queue = true). Slash commands run here and send nothing;
    /// everything else goes through the queue.
    /// </summary>
    public void Send(string text, bool queue = false)
    {
        // Text is normalised first; empty text does nothing, and a slash command runs with
        // recordInput true, so its row shows "/name".
        var t = ComposerText.SendText(text);
        if (t.Length == 0) return;
        if (SlashCommand.Matches(t))
        {
            _ = RunSlashAsync(t, true);
            return;
        }
        // The Send menu's queue option sets the one-shot queue flag, which the queue consumes on
        // this send.
        if (queue) Queue.QueuesNextSend = true;
        // In the "default" profile, SentTitles may turn the text into a fuller prompt; the prompt
        // is sent and the typed text t becomes its display.
        if (Session.Profile == "default" && Session.SentTitles.Prompt(t) is { } prompt)
        {
            Queue.Send(prompt, t);
            return;
        }
        Queue.Send(t);
    }

    /// <summary>
    /// Guards _state, _sideTasks and _sideDone; SetState, ModelState, OnEvent and SlashSide all
    /// take it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Starts with empty strings and both flags false until ApplyInfo or a setter fills it.
    /// </summary>
    private ChatModelState _state = new("", "", "", false, false, "");

    /// <summary>
    /// Applies change to the current record under the lock and compares the result by record value
    /// equality. StateChanged is raised outside the lock and only when something differs, so a
    /// no-op update never raises it.
    /// </summary>
    private void SetState(Func<ChatModelState, ChatModelState> change)
    {
        bool changed;
        lock (_lock)
        {
            var next = change(_state);
            changed = next != _state;
            _state = next;
        }
        if (changed) StateChanged?.Invoke();
    }

    public string? Cwd { get; private set; }
    public JsonNode? Usage { get; private set; }

    /// <summary>
    /// Merges session info into the composer; a key missing from info leaves its value as it was.
    /// </summary>
    public void ApplyInfo(JsonNode info)
    {
        // DeepClone detaches the usage object from the info tree, since a JsonNode can have only
        // one parent.
        if (J.Get(info, "usage") is JsonObject u) Usage = u.DeepClone();
        var cwd = J.Text(info, "cwd");
        if (cwd is not null) Cwd = cwd;
        SetState(s =>
        {
            var model = s;
            // While a switch is in flight, info reporting the old model is ignored for model and
            // provider only; the other fields still update.
            if (!_switchPending)
            {
                if (J.Str(info, "model") is { } m) model = model with { Model = m };
                if (J.Str(info, "provider") is { } p) model = model with { Provider = p };
            }
            if (J.Str(info, "reasoning_effort") is { } re) model = model with { ReasoningEffort = re };
            if (J.Bool(info, "fast") is { } fa) model = model with { Fast = fa };
            if (J.Bool(info, "yolo") is { } y) model = model with { Yolo = y };
            // Approval mode is stored lowercased, so later comparisons see one spelling.
            if (J.Text(info, "approval_mode") is { } a) model = model with { ApprovalMode = a.ToLowerInvariant() };
            return model;
        });
    }

    /// <summary>Calls through the session, which brings its runtime back
    /// first when the request needs it.</summary>
    private async Task<JsonNode?> Call(string method, JsonObject p, TimeSpan timeout,
        SessionNeed need, CancellationToken ct = default)
    {
        // Optional calls go through even offline and leave it to the session; any other need fails
        // fast with the offline error.
        if (Offline && need != SessionNeed.Optional) throw new GatewayException("offline", "You’re offline.");
        return await Session.CallAsync(method, p, timeout, need, ct);
    }

    /// <summary>
    /// Handles btw.complete and background.complete for this runtime only. It marks the task done
    /// before anything else, so SlashSide can tell that a completion arrived before it registered
    /// the task.
    /// </summary>
    private void OnEvent(RpcEvent e)
    {
        if (e.Type is not ("btw.complete" or "background.complete")
            || e.SessionId != Session.RuntimeId) return;
        var kind = e.Type == "btw.complete" ? "btw" : "bg";
        var taskId = J.Text(e.Payload, "task_id") ?? "";
        (string Kind, string? Asked, string? RowId) task;
        lock (_lock)
        {
            _sideDone.Add(taskId);
            // For an unregistered task id, task stays the default tuple with a null question and
            // row, so the question comes from the payload and a new row is added.
            _sideTasks.Remove(taskId, out task);
        }
        var result = (J.Str(e.Payload, "text") ?? "").Trim();
        // Example: text "error: timed out" becomes failed with result "timed out", titled
        // "Couldn’t answer: …" for a btw.
        var failed = result.StartsWith("error: ", StringComparison.Ordinal);
        if (failed) result = result["error: ".Length..].Trim();
        // An empty answer still produces a row, with a placeholder sentence.
        if (result.Length == 0) result = "No answer came back.";
        var asked = task.Asked ?? J.Str(e.Payload, "question") ?? "";
        var part = new SideResultPart(kind, SideTitle(kind, asked, failed), result);
        // A registered task replaces its "started" row with the result; otherwise a new system row
        // is appended.
        if (task.RowId is { } rowId) Session.UpdateLocalRow(rowId, part);
        else Session.AddLocalRow(Role.System, part);
    }

    /// <summary>
    /// Whitespace runs collapse to one space and the question is cut to 400 characters plus an
    /// ellipsis. Example: kind "bg", asked "  run\n  tests ", failed false gives "Background task
    /// finished: run tests".
    /// </summary>
    public static string SideTitle(string kind, string asked, bool failed)
    {
        var trimmed = Regex.Replace(asked.Trim(), @"\s+", " ");
        if (trimmed.Length > 400) trimmed = trimmed[..400] + "…";
        var label = kind == "btw"
            ? (failed ? "Couldn’t answer" : "By the way")
            : (failed ? "Background task failed" : "Background task finished");
        return trimmed.Length == 0 ? label : label + ": " + trimmed;
    }

    // slash suggestions

    /// <summary>Suggestions for the command dropdown.</summary>
    public async Task<ComposerDrawer.Answer> CompleteSlashAsync(string text, CancellationToken ct = default)
    {
        // Optional need, so suggestions are requested even offline and never force the runtime to
        // resume.
        var raw = await Call("complete.slash", new JsonObject { ["text"] = text }, CompletionTimeout,
            SessionNeed.Optional, ct);
        return ComposerDrawer.ParseAnswer(raw, text);
    }

    /// <summary>Path completions; the cwd, when known, resolves relative paths.</summary>
    public async Task<ComposerDrawer.Answer> CompletePathAsync(string word, CancellationToken ct = default)
    {
        var p = new JsonObject { ["word"] = word };
        // The cwd goes along only once ApplyInfo has seen one; without it the host resolves
        // relative paths by its own rules.
        if (Cwd is not null) p["cwd"] = Cwd;
        var raw = await Call("complete.path", p, CompletionTimeout, SessionNeed.Optional, ct);
        return ComposerDrawer.ParseAnswer(raw, word);
    }

    // slash commands

    /// <summary>Per resumed session once we have one; otherwise per profile.</summary>
    private string CommandsScope => Session.RuntimeId is { } rid ? "session:" + rid : "profile:" + Session.Profile;

    /// <summary>The freshest list of slash commands we have, whatever its age.</summary>
    public CommandsCatalog? LatestCommands =>
        _commands.Cached(Client.AccountId, CommandsScope) ?? _commands.Latest(Client.AccountId, Session.Profile);

    /// <summary>
    /// Uses a fresh cached catalog unless fresh is true; otherwise it fetches and stores the result
    /// under both the scope and the profile. The fallback is read before fetching, so offline or a
    /// gateway error returns it, and an error is rethrown only when there is none.
    /// </summary>
    public async Task<CommandsCatalog?> LoadCommandsAsync(bool fresh = false, CancellationToken ct = default)
    {
        if (!fresh && _commands.Fresh(Client.AccountId, CommandsScope) is { } hit) return hit;
        var fallback = LatestCommands;
        if (Offline && fallback is not null) return fallback;
        try
        {
            // The empty collection expression becomes an empty JsonObject of parameters.
            var raw = await Call("commands.catalog", [], TimeSpan.FromSeconds(30),
                SessionNeed.Optional, ct);
            // A non-object reply is turned into a GatewayException, so the catch below can still
            // fall back to the cached list.
            if (raw is not JsonObject)
                throw new GatewayException("rpc", "Taltedex sent its list of commands in a shape this app doesn't read.");
            var catalog = CommandsCatalog.Parse(raw);
            _commands.Store(catalog, Client.AccountId, CommandsScope, Session.Profile);
            return catalog;
        }
        catch (GatewayException) when (fallback is not null)
        {
            return fallback;
        }
    }

    /// <summary>
    /// ResumeFirst: the session brings its runtime back before asking for usage.
    /// </summary>
    public Task<JsonNode?> SessionUsageAsync(CancellationToken ct = default) =>
        Call("session.usage", [], TimeSpan.FromSeconds(30), SessionNeed.ResumeFirst, ct);

    /// <summary>
    /// Runs "/usage" through slash.exec and returns its output text, or "" when there is none.
    /// </summary>
    public async Task<string> UsageReportAsync(CancellationToken ct = default) =>
        J.Str(await Call("slash.exec", new JsonObject { ["command"] = "usage" },
            TimeSpan.FromSeconds(60), SessionNeed.ResumeFirst, ct), "output") ?? "";

    /// <summary>
    /// Goes straight to the RPC connection, not through the session, with only the profile as
    /// scope.
    /// </summary>
    public Task<JsonNode?> BillingStateAsync(CancellationToken ct = default) =>
        Client.Rpc.RequestAsync("billing.state", new JsonObject { ["profile"] = Session.Profile },
            TimeSpan.FromSeconds(60), ct);

    // model catalog

    public ModelCatalogCache.Key ModelKey =>
        new(Client.AccountId, Session.Profile, Session.RuntimeId ?? "global");

    /// <summary>
    /// Cached options under ModelKey, which uses the runtime id or "global" before one exists; null
    /// until a load succeeds.
    /// </summary>
    public ModelOptions? Options => _models.Cached(ModelKey);

    /// <summary>
    /// True only when nothing is cached and the last load for this key was marked failed.
    /// </summary>
    public bool ModelsLoadFailed => Options is null && _models.LoadFailed(ModelKey);

    /// <summary>
    /// Without a catalog, DescribeWith builds the choice from the id and provider alone.
    /// </summary>
    public ModelChoice Describe(string? id, string? provider) =>
        Options?.Describe(id, provider) ?? ModelOptions.DescribeWith(id, provider, null);

    public IReadOnlyList<ModelChoice> Models() => Options?.Choices ?? [];

    /// <summary>
    /// Chooses the picker selection from the composer's state and, when options are cached, their
    /// own model and provider, then describes it.
    /// </summary>
    public ModelChoice Current()
    {
        var s = ModelState;
        var cache = Options is { } o ? (o.Model, o.Provider) : ((string, string)?)null;
        var (id, provider) = ModelNames.CurrentPickerSelection((s.Model, s.Provider), cache);
        return Describe(id, provider);
    }

    public ModelCapabilities? CapabilitiesOf(ModelChoice model) => Options?.CapabilitiesOf(model.Provider, model.Id);

    /// <summary>
    /// Three cases. A model with native Fast reports the state's Fast flag. A model with both a
    /// base id and a "-fast" twin in its provider row reports the pair, on when the current id is
    /// the twin. Otherwise it reports available only while the state says Fast is on, so it can
    /// still be turned off.
    /// </summary>
    public (bool Available, bool On, (string Normal, string Fast)? Pair) FastControl()
    {
        var model = Current();
        var active = ModelState.Fast;
        if (CapabilitiesOf(model)?.Fast == true) return (true, active, null);
        var models = Options?.Row(model.Provider)?.Models ?? [];
        // Strips one trailing "-fast", ignoring case; example: "abc-FAST" gives "abc" and fast
        // "abc-fast".
        var normal = Regex.Replace(model.Id, @"-fast$", "", RegexOptions.IgnoreCase);
        var fast = normal + "-fast";
        // Example: row lists "abc" and "abc-fast" and the current id is "abc", giving (true,
        // false, ("abc", "abc-fast")).
        return models.Contains(normal) && models.Contains(fast)
            ? (true, model.Id == fast, (normal, fast))
            : (active, active, null);
    }

    public string? ProfileDefaultEffort => _models.ProfileEffort(Client.AccountId, Session.Profile);

    /// <summary>The account's Favorite Models.</summary>
    public IReadOnlyList<ModelChoice> FavoriteModels() =>
        (Options?.Choices ?? _models.Sibling(ModelKey)?.Choices) is { } choices
            ? ModelSheetModel.FavoriteRows(choices, Prefs.Favorites)
            : [];

    /// <summary>
    /// Everything the composer's model menu and sheet show, as one value.
    /// </summary>
    public ModelMenuInput MenuInput()
    {
        // Current is computed once and reused, so every field describes the same model.
        var model = Current();
        var capabilities = CapabilitiesOf(model);
        var catalog = Models();
        // Recents not found in the loaded catalog are dropped; with no catalog the list is empty.
        var recents = Prefs.Recents.Select(r => catalog.FirstOrDefault(c => c.Id == r.Id && c.Provider == r.Provider))
            .OfType<ModelChoice>()
            .ToList();
        var effort = ModelState.ReasoningEffort;
        var fast = FastControl();
        // No effort levels when the model is known not to reason or no model is selected yet.
        var efforts = capabilities?.Reasoning == false || model.Id.Length == 0
            ? Array.Empty<string>() : ModelNames.ReasoningEfforts;
        // ReasoningCurrent falls back from the session's effort to the profile default, then
        // "medium". CanTurnOff is true unless capabilities say explicitly false, including when
        // they are unknown.
        return new ModelMenuInput(
            Current: model,
            Recents: recents,
            Favorites: FavoriteModels(),
            ReasoningLevels: efforts,
            ReasoningCurrent: effort.Length != 0 ? effort : (ProfileDefaultEffort ?? "medium"),
            CanTurnOff: capabilities?.CanDisableReasoning != false,
            FastSupported: fast.Available,
            FastOn: fast.On,
            Offline: Offline,
            ApprovalMode: ModelState.ApprovalMode,
            Yolo: ModelState.Yolo);
    }

    /// <summary>
    /// Offline returns the cached list or throws when there is none. A fresh cache satisfies a
    /// plain call. refresh also asks the host to refresh, while reread only skips the cache.
    /// </summary>
    public async Task<IReadOnlyList<ModelChoice>> LoadModelsAsync(bool refresh = false, bool reread = false, CancellationToken ct = default)
    {
        if (Offline)
        {
            if (Options is null) throw new GatewayException("offline", "You’re offline.");
            return Models();
        }
        if (!refresh && !reread && _models.Fresh(ModelKey) is not null) return Models();

        for (var attempt = 1; ; attempt++)
        {
            // The key is captured before the await, so the result and the failure flag land under
            // the key the request was made for, even if the runtime id appears meanwhile.
            var key = ModelKey;
            try
            {
                // explicit_only is always sent; refresh is added only when requested.
                var p = new JsonObject { ["explicit_only"] = true };
                if (refresh) p["refresh"] = true;
                var next = ModelOptions.Parse(await Session.CallAsync("model.options", p, OptionsTimeout,
                    SessionNeed.Optional, ct));
                _models.Store(next, key);
                _models.SetLoadFailed(false, key);
                // Raised directly because a new catalog does not change ModelState, so SetState
                // would not raise it.
                StateChanged?.Invoke();
                return Models();
            }
            catch (Exception e) when (e is GatewayException or OperationCanceledException)
            {
                // A retry needs all of: first attempt, no cancellation, still online, and an error
                // that ModelLoad says a second try can help.
                if (attempt < 2 && !ct.IsCancellationRequested && !Offline
                    && ModelLoad.SecondTryHelps(e))
                {
                    continue; // ONE second try
                }
                // Cancellation is rethrown without marking the key failed, so leaving a screen
                // does not leave a failure behind.
                if (e is not OperationCanceledException) _models.SetLoadFailed(true, key);
                throw;
            }
        }
    }

    /// <summary>
    /// Starts the profile default and model list loads in the background when they are missing;
    /// failures are swallowed here and show up through ModelsLoadFailed.
    /// </summary>
    public void WarmUp()
    {
        if (Offline) return;
        if (ProfileDefaultEffort is null) _ = LoadProfileDefaultAsync();
        if (Options is null)
            _ = Task.Run(async () =>
            {
                try
                {
                    await LoadModelsAsync();
                }
                catch
                {
                    // ignore
                }
            });
    }

    /// <summary>
    /// Reads the profile's reasoning setting, normalises it, and caches it per account and profile.
    /// A gateway error or an unusable value returns whatever was cached, which may be null.
    /// </summary>
    public async Task<string?> LoadProfileDefaultAsync()
    {
        if (Offline) return ProfileDefaultEffort;
        try
        {
            var raw = J.Get(await Client.Rpc.RequestAsync("config.get",
                new JsonObject { ["key"] = "reasoning", ["profile"] = Session.Profile }, TimeSpan.FromSeconds(10)), "value");
            if (ModelNames.NormalizeConfigEffort(raw) is { } value)
            {
                _models.StoreProfileEffort(Client.AccountId, Session.Profile, value);
                return value;
            }
        }
        catch (GatewayException)
        {
        }
        return ProfileDefaultEffort;
    }

    // changing the selected model

    private void AssertWritable()
    {
        // The offline check comes first, so offline wins over "still loading".
        if (Offline) throw new GatewayException("offline", "You’re offline.");
        if (Session.RuntimeId is null)
            throw new GatewayException("loading", "This chat is still loading. Try again when it is ready.");
    }

    /// <summary>How long a control waits for its chat to load before
    /// saying "try again".</summary>
    public TimeSpan OpeningWait { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Returns at once when the runtime exists or the client is offline. Otherwise it shows a
    /// waiting notice and polls every 100 ms until the runtime appears, the connection drops or
    /// OpeningWait passes. AssertWritable then decides the outcome.
    /// </summary>
    private async Task UntilWritable(IModelSwitchUi? ui)
    {
        if (Session.RuntimeId is not null || Offline)
        {
            AssertWritable();
            return;
        }
        ui?.SwitchNotice("Waiting for the chat to load…", persistent: true);
        var until = DateTimeOffset.UtcNow + OpeningWait;
        while (Session.RuntimeId is null && !Offline && DateTimeOffset.UtcNow < until)
        {
            await Task.Delay(100);
        }
        ui?.HideSwitchNotice();
        AssertWritable();
    }

    /// <summary>
    /// Cancellation is not reported; every other error goes to the ui as readable text.
    /// </summary>
    private static void Report(Exception e, IModelSwitchUi? ui)
    {
        if (e is OperationCanceledException) return; // navigated away
        ui?.ModelChangeFailed(MenusText.Of(e));
    }

    /// <summary>
    /// A "busy" error must contain both phrases, in any case; callers treat it as a switch that
    /// will apply after the current turn.
    /// </summary>
    public static bool IsBusySwitch(Exception e)
    {
        var message = MenusText.Of(e);
        return message.Contains("session busy", StringComparison.OrdinalIgnoreCase)
            && message.Contains("switching models", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>How long a notice stays before it clears itself.</summary>
    public static readonly TimeSpan NoticeFor = TimeSpan.FromSeconds(5);

    /// <summary>Picks a model for this session only; a failure is
    /// reported to the ui and returns false.</summary>
    public async Task<bool> SwitchModelAsync(ModelChoice picked, IModelSwitchUi? ui, bool restorePreset = true)
    {
        // Only gateway errors and cancellation are caught and reported; any other exception still
        // propagates.
        try { return await PerformSwitch(picked, ui, restorePreset); }
        catch (Exception e) when (e is GatewayException or OperationCanceledException)
        {
            Report(e, ui);
            return false;
        }
    }

    /// <summary>
    /// Shows the pick at once, then switches the runtime session. Only one
    /// switch per session runs at a time; a switch while the runtime is
    /// busy is shown now and applied when the turn ends. With restorePreset
    /// the model's remembered Fast and reasoning effort come back too.
    /// Returns false when nothing was done.
    /// </summary>
    private async Task<bool> PerformSwitch(ModelChoice picked, IModelSwitchUi? ui, bool restorePreset)
    {
        // Waits for the runtime first, so the id below is non-null; a second switch on the same
        // runtime returns false without painting.
        await UntilWritable(ui);
        var runtimeId = Session.RuntimeId!;
        if (PendingSwitches.ContainsKey(runtimeId)) return false;

        // The shown model before the switch, used to repaint on refusal and remembered afterwards.
        var previous = Current();
        // The picked model's preset, read before anything is written, supplies the Fast and effort
        // to restore.
        var prior = Prefs.Preset(picked.Provider, picked.Id);
        var caps = CapabilitiesOf(picked);

        // Apply the destination's remembered Fast with its id.
        var models = Options?.Row(picked.Provider)?.Models ?? [];
        // Example: picking "abc" whose preset has Fast on, with no native Fast and "abc-fast" in
        // the provider row, switches to "abc-fast" instead.
        var toPick = restorePreset && caps?.Fast != true && prior.Fast == true
            && models.Contains(picked.Id + "-fast")
            ? Describe(picked.Id + "-fast", picked.Provider)
            : picked;
        // Painted before the call, so the menu shows the pick at once; each branch below repaints
        // as needed.
        Paint(toPick);
        // Example: id "abc" with provider "xyz" gives "abc --provider xyz"; provider "moa", in any
        // case, also gets " --session".
        var effective = toPick.Id + " --provider " + toPick.Provider
            + (toPick.Provider.Equals("moa", StringComparison.OrdinalIgnoreCase) ? " --session" : "");

        try
        {
            // The first attempt is unconfirmed; the host may answer that confirmation is required.
            var applied = await SendSwitch(runtimeId, toPick.Id, toPick.Provider, effective, confirmed: false, ui);
            // While waiting for confirmation the previous model is shown again. No ui or a refusal
            // ends with false, and the model must not have changed during the prompt, or the
            // switch is abandoned with an error.
            if (J.Bool(applied, "confirm_required") == true)
            {
                Paint(previous);
                var confirm = ModelSwitchWording.Plain(J.Str(applied, "confirm_message") ?? "");
                if (ui is null || !await ui.ConfirmModelChange(confirm)) return false;
                AssertWritable();
                var now = Current();
                if (now.Id != previous.Id || now.Provider != previous.Provider)
                    throw new GatewayException("rpc", "The model changed. Choose it again.");
                // Resent with confirmation to the current runtime id, falling back to the original
                // one; a second confirmation request is an error.
                applied = await SendSwitch(Session.RuntimeId ?? runtimeId, toPick.Id, toPick.Provider, effective,
                    confirmed: true, ui);
                if (J.Bool(applied, "confirm_required") == true)
                {
                    var msg = J.Str(applied, "confirm_message") ?? "";
                    throw new GatewayException("rpc",
                        msg.Length == 0 ? "The model switch still requires confirmation." : msg);
                }
            }
            Paint(toPick);
            // A deferred switch keeps the catalog as is; an applied one marks it stale so the next
            // load refetches for the new model.
            if (J.Bool(applied, "deferred") != true) _models.MarkStale(ModelKey);
        }
        catch (GatewayException e)
        {
            // A busy refusal is the one gateway error that keeps the new pick and carries on to
            // preset restore; any other refusal repaints the previous model and rethrows.
            if (!IsBusySwitch(e))
            {
                // The host never applied it.
                Paint(previous);
                throw;
            }
            Paint(toPick); // displayed now; takes effect when the turn ends
        }

        // Both models are remembered, previous first, even when the switch is deferred.
        Prefs.Remember(previous);
        Prefs.Remember(toPick);

        // Restore the picked model's remembered reasoning effort and Fast.
        if (restorePreset && caps?.Reasoning != false)
        {
            var want = prior.Effort ?? ProfileDefaultEffort ?? await LoadProfileDefaultAsync();
            if (want is not null)
            {
                await PatchOption(want, null, toPick, ui);
            }
        }
        // Fast is sent only for models with native Fast; a preset without a Fast value turns it
        // off.
        if (restorePreset && caps?.Fast is true)
            await PatchOption(null, prior.Fast == true, toPick, ui);
        return true;
    }

    /// <summary>Shows the model as the current pick.</summary>
    private void Paint(ModelChoice model)
    {
        // Updates the composer state and the cache's painted model together, so Current agrees
        // with itself whether or not options are cached.
        SetState(s => s with { Model = model.Id, Provider = model.Provider });
        _models.Paint(ModelKey, model.Id, model.Provider);
    }

    /// <summary>
    /// Marks the switch pending in the process-wide set and the instance flag, shows a persistent
    /// notice, and sends the change. If the ready payload grants session_authority, ModelMutation
    /// sends it; otherwise config.set does, with ModelMutation as a fallback when config.set is
    /// refused. Both marks are cleared in finally, whatever happens.
    /// </summary>
    private async Task<JsonNode?> SendSwitch(string runtimeId, string model, string provider, string value,
        bool confirmed, IModelSwitchUi? ui)
    {
        // Example: a blank model gives "the selected model"; otherwise the trimmed id is formatted
        // as a pill label.
        var label = model.Trim().Length == 0 ? "the selected model" : ModelNames.FormatModelPillLabel(model.Trim());
        PendingSwitches[runtimeId] = 0;
        _switchPending = true;
        ui?.SwitchNotice("Switching to " + label + "…", persistent: true);
        try
        {
            JsonNode? result;
            if (J.Bool(Client.Rpc.ReadyPayload, "session_authority") == true)
            {
                result = await ModelMutation.SendAsync(this, Session.RuntimeId ?? runtimeId,
                    model, provider, confirmed, SwitchTimeout);
            }
            else
            {
                try
                {
                    // The value is the full "effective" string from PerformSwitch, provider flag
                    // included.
                    var parameters = new JsonObject { ["key"] = "model", ["value"] = value };
                    if (confirmed) parameters["confirm_expensive_model"] = true;
                    result = await Session.CallAsync("config.set", parameters, SwitchTimeout, SessionNeed.Required);
                }
                catch (GatewayException e) when (ModelMutation.IsRefusal(e))
                {
                    result = await ModelMutation.SendAsync(this, Session.RuntimeId ?? runtimeId,
                        model, provider, confirmed, SwitchTimeout);
                }
            }
            // A confirmation request hides the notice, since the caller shows its own prompt;
            // deferred and applied results each show a notice for NoticeFor.
            if (J.Bool(result, "confirm_required") == true)
                ui?.HideSwitchNotice();
            else if (J.Bool(result, "deferred") == true)
                ui?.SwitchNotice(label + " will be used for your next message.", NoticeFor);
            else
                ui?.SwitchNotice("Model changed to " + label + ".", NoticeFor);
            return result;
        }
        catch (GatewayException e)
        {
            // A busy refusal is announced as applying to the next message before the error is
            // rethrown.
            if (IsBusySwitch(e))
                ui?.SwitchNotice(label + " will be used for your next message.", NoticeFor);
            else
                ui?.HideSwitchNotice();
            throw;
        }
        finally
        {
            // Removes the key it added under the original runtime id, even if the call used a
            // newer id.
            PendingSwitches.TryRemove(runtimeId, out _);
            _switchPending = false;
        }
    }

    /// <summary>
    /// Adjusts only Fast or reasoning effort for the model — never a model
    /// switch. Changing one of the two leaves the other as it was; when the
    /// host refuses, the requested changes are reverted and the error is rethrown.
    /// </summary>
    private async Task PatchOption(string? effort, bool? fast, ModelChoice? model, IModelSwitchUi? ui)
    {
        // Records the previous state and preset, writes the new preset and state at once, then
        // sends effort before Fast. On a gateway error only the requested halves go back to their
        // previous values and the error is rethrown.
        await UntilWritable(ui);
        var target = model ?? Current();
        var previous = ModelState;
        var previousPreset = Prefs.Preset(target.Provider, target.Id);
        // The preset is built from both arguments as given, with null for the one not being
        // changed.
        Prefs.SetPreset(target.Provider, target.Id, new ModelPreset(effort, fast));
        SetState(s => s with
        {
            ReasoningEffort = effort ?? s.ReasoningEffort,
            Fast = fast ?? s.Fast,
        });
        try
        {
            if (effort is not null)
            {
                // Effort is sent as the "reasoning" config key.
                await Session.CallAsync("config.set",
                    new JsonObject { ["key"] = "reasoning", ["value"] = effort },
                    OptionTimeout, SessionNeed.Required);
            }
            if (fast is { } on)
            {
                // Fast is sent as the "fast" key with "fast" or "normal"; example: on false sends
                // "normal".
                await Session.CallAsync("config.set",
                    new JsonObject { ["key"] = "fast", ["value"] = on ? "fast" : "normal" },
                    OptionTimeout, SessionNeed.Required);
            }
        }
        catch (GatewayException)
        {
            // Only the halves that were requested are reverted.
            var reverted = Prefs.Preset(target.Provider, target.Id);
            if (effort is not null)
            {
                // The earlier preset value wins; when it had none, the earlier state value is used
                // instead.
                reverted = reverted with { Effort = previousPreset.Effort ?? previous.ReasoningEffort };
            }
            if (fast is not null)
            {
                reverted = reverted with { Fast = previousPreset.Fast ?? previous.Fast };
            }
            // ReplacePreset writes the rebuilt preset, so halves that were not requested keep
            // their current values.
            Prefs.ReplacePreset(target.Provider, target.Id, reverted);
            SetState(s => s with
            {
                ReasoningEffort = effort is not null ? previous.ReasoningEffort : s.ReasoningEffort,
                Fast = fast is not null ? previous.Fast : s.Fast,
            });
            throw;
        }
    }

    /// <summary>
    /// Returns false after reporting a gateway error or cancellation, instead of throwing.
    /// </summary>
    public async Task<bool> SetReasoningAsync(string level, IModelSwitchUi? ui)
    {
        try { await PatchOption(level, null, null, ui); return true; }
        catch (Exception e) when (e is GatewayException or OperationCanceledException)
        {
            Report(e, ui);
            return false;
        }
    }

    /// <summary>
    /// Fast either switches between a model's base and "-fast" ids or toggles native Fast; models
    /// that have neither are refused with an error.
    /// </summary>
    public async Task<bool> SetFastAsync(bool on, IModelSwitchUi? ui)
    {
        try
        {
            await UntilWritable(ui);
            var fast = FastControl();
            var model = Current();
            if (!fast.Available)
                throw new GatewayException("rpc", "Fast is unavailable for this model.");
            if (fast.Pair is { } pair)
            {
                // Example: on true with pair ("abc", "abc-fast") switches to "abc-fast", without
                // restoring the target's own preset.
                var target = Describe(on ? pair.Fast : pair.Normal, model.Provider);
                var ok = await SwitchModelAsync(target, ui, restorePreset: false);
                // The choice is stored under the base id's preset, which PerformSwitch reads when
                // the base model is picked later and may turn into the "-fast" id.
                if (ok) Prefs.SetPreset(model.Provider, pair.Normal, new ModelPreset(null, on));
                return ok;
            }
            // Effort passes through unchanged.
            await PatchOption(null, on, null, ui);
            return true;
        }
        catch (Exception e) when (e is GatewayException or OperationCanceledException)
        {
            Report(e, ui);
            return false;
        }
    }

    /// <summary>Sets this session's approval mode. "" means the default.</summary>
    public async Task SetApprovalModeAsync(string mode)
    {
        // Shows the new mode at once. When the host reports the mode it kept, that value replaces
        // the requested one; a gateway error restores the previous mode and rethrows.
        if (Offline) throw new GatewayException("offline", "You’re offline.");
        var previous = ModelState.ApprovalMode;
        SetState(s => s with { ApprovalMode = mode });
        try
        {
            var result = await Session.CallAsync("config.set", ModelSettingsFoot.ApprovalModeSet(mode),
                OptionTimeout, SessionNeed.Optional);
            if (ModelSettingsFoot.KeptApprovalMode(result) is { } kept)
                SetState(s => s with { ApprovalMode = kept });
        }
        catch (GatewayException)
        {
            SetState(s => s with { ApprovalMode = previous });
            throw;
        }
    }

    /// <summary>Turns YOLO on or off for this session only.</summary>
    public async Task SetYoloAsync(bool on)
    {
        // Unlike the approval mode, YOLO is not shown early; the state takes whatever value the
        // host reports after the call.
        if (Offline) throw new GatewayException("offline", "You’re offline.");
        var result = await Session.CallAsync("config.set", ModelSettingsFoot.YoloSet(on),
            OptionTimeout, SessionNeed.ResumeFirst);
        SetState(s => s with { Yolo = ModelSettingsFoot.KeptYolo(result) });
    }

    /// <summary>Loads the approval mode unless one is already known; a
    /// failure leaves it as it was.</summary>
    public async Task LoadApprovalModeAsync(CancellationToken ct = default)
    {
        // Skips the call when ShouldLoadApprovals says no, given the current mode and connection;
        // errors and cancellation are ignored.
        if (!ModelSettingsFoot.ShouldLoadApprovals(ModelState.ApprovalMode, Offline)) return;
        JsonNode? result;
        try
        {
            result = await Session.CallAsync("config.get", ModelSettingsFoot.ApprovalModeGet(),
                OptionTimeout, SessionNeed.Optional, ct);
        }
        catch (Exception e) when (e is GatewayException or OperationCanceledException)
        {
            return;
        }
        var mode = ModelSettingsFoot.KeptApprovalMode(result);
        // Applied only if the mode is still empty after the await, so a mode set meanwhile is not
        // overwritten.
        if (mode is not null && ModelState.ApprovalMode.Length == 0)
            SetState(s => s with { ApprovalMode = mode });
    }

    // native slash commands

    /// <summary>Adds one slash command output row to the chat.</summary>
    private void AppendSlashRow(string? command, string output) =>
        Session.AddLocalRow(Role.System, new SlashOutputPart(command, output));

    /// <summary>Runs a slash command typed or picked in the composer.</summary>
    public async Task RunSlashAsync(string commandText, bool recordInput)
    {
        // Three stages: answers that need no runtime are settled in the first switch; the runtime
        // is then ensured; commands needing it are dispatched in the second switch, and everything
        // else falls to RunExec.
        var command = commandText.Trim();
        var (name, arg) = SlashCommand.Parse(command);
        if (name.Length == 0)
        {
            // /? and bare "/" — one mistyped character should not send the slash away.
            if (command.TrimStart('/').Trim().Length > 0) Hooks.Prefill?.Invoke(command);
            AppendSlashRow(null, "empty slash command");
            return;
        }
        // The row shows "/name" only for commands the user entered; alias reruns pass recordInput
        // false and get no label.
        var row = recordInput ? "/" + name : null;
        var catalog = LatestCommands;

        if (SlashCatalog.NativeUnsupported.Contains(name))
        {
            AppendSlashRow(row, $"/{name} isn't available in IxdaZo yet.");
            return;
        }
        // Only renaming is refused in a bot chat; a bare /title still runs through exec.
        if (name == "title" && arg.Length > 0 && IsBotChat)
        {
            AppendSlashRow(row, "A bot's own chat keeps its name. Rename the bot instead.");
            return;
        }
        // A null spec means the catalog does not know the command; it skips both switches and goes
        // to exec.
        var spec = SlashCatalog.Resolve("/" + name, catalog);
        switch (spec?.Surface)
        {
            case SlashSurface.Unavailable u:
                AppendSlashRow(row, SlashCatalog.UnavailableMessage(u.Reason, SlashCatalog.Canonical("/" + name, catalog)));
                return;
            case SlashSurface.Picker p when p.Name == "model":
                // /model opens the model picker.
                Hooks.OpenModels?.Invoke(arg.Length == 0 ? null : arg);
                return;
            case SlashSurface.Picker:
                AppendSlashRow(row, $"/{name} isn't available in IxdaZo yet.");
                return;
            case SlashSurface.Action { Name: "help" }:
                // /help opens the command list.
                Hooks.OpenCommands?.Invoke();
                return;
            case SlashSurface.Action { Name: "btw" } when arg.Length == 0:
                // A bare side label is never a question.
                AppendSlashRow(row, SlashResults.SideUsage("btw"));
                return;
            case SlashSurface.Action { Name: "background" } when arg.Length == 0:
                AppendSlashRow(row, SlashResults.SideUsage("bg"));
                return;
            case SlashSurface.Action { Name: "new" }:
                // A missing hook and a false result both count as failure.
                if (Hooks.NewChat?.Invoke(arg) != true)
                    AppendSlashRow(row, "Couldn’t start a new chat with this bot.");
                return;
            // The running check comes before the in-progress check, so while a reply runs a tap
            // always gets the wait message.
            case SlashSurface.Action { Name: "compress" } when Running:
                // Compressing needs the reply to be finished.
                AppendSlashRow(row, "Wait for this reply to finish, then compress.");
                return;
            case SlashSurface.Action { Name: "compress" } when _compressing:
                return; // a second tap must not fire a second compression
            case SlashSurface.Action { Name: "skin" or "wake" or "pet" or "branch" or "profile"
                or "handoff" or "browser" or "journey" or "hatch" }:
                AppendSlashRow(row, $"/{name} isn't available in IxdaZo yet.");
                return;
        }

        // Set before the try and cleared in finally, so every exit, including the early returns
        // below, clears it.
        var compress = spec?.Surface is SlashSurface.Action { Name: "compress" };
        if (compress) _compressing = true;
        try
        {
            // A slash command can run before the first message, so make
            // sure the runtime session exists.
            var output = new SlashOutput(this, row, RunningPlaceholderAfter, compress ? SlashResults.Compressing(arg) : "Running…");
            if (Session.RuntimeId is null)
            {
                // A command can be the first thing typed in a chat, so its runtime may not exist
                // yet; failing to start it writes an error row.
                try { await Session.EnsureRuntimeAsync(); }
                catch (GatewayException)
                {
                    output.Finish("error: " + "Couldn’t reach this chat." );
                    return;
                }
            }
            switch (spec?.Surface)
            {
                case SlashSurface.Action { Name: "stop" }:
                    await SlashStop(output); return;
                // /title with no argument skips this case and runs through exec.
                case SlashSurface.Action { Name: "title" } when arg.Length > 0:
                    await SlashTitle(arg, output); return;
                case SlashSurface.Action { Name: "reasoning" }:
                    await SlashReasoning(name, arg, command, output); return;
                case SlashSurface.Action { Name: "yolo" }:
                    await SlashYolo(output); return;
                case SlashSurface.Action { Name: "btw" }:
                    await SlashSide("btw", name, arg, command, output); return;
                case SlashSurface.Action { Name: "background" }:
                    await SlashSide("bg", name, arg, command, output); return;
                case SlashSurface.Action { Name: "compress" }:
                    await SlashCompress(name, arg, command, output); return;
                // Catalog entries backed by a plain RPC method call it directly.
                case SlashSurface.Rpc r:
                    await SlashRpc(r.Method, name, arg, command, output); return;
            }
            // Reached by every command not handled above, including ones the catalog does not
            // know.
            await RunExec(name, arg, command, output);
        }
        finally
        {
            if (compress) _compressing = false;
        }
    }

    /// <summary>A slash command's call, resuming the session first.</summary>
    private Task<JsonNode?> Slash(string method, JsonObject p, TimeSpan timeout) =>
        Session.CallAsync(method, p, timeout, SessionNeed.ResumeFirst);

    /// <summary>exec first, then dispatch for what exec can not run.</summary>
    private async Task RunExec(string name, string arg, string command, SlashOutput output)
    {
        // Runs the command body through slash.exec. A directive reply goes to HandleDirective;
        // otherwise the output, or a "no output" line, is written with any warning on a first
        // line. Example: warning "w" and output "o" give "warning: w\no".
        try
        {
            var body = command.TrimStart('/');
            var exec = await Slash("slash.exec", new JsonObject { ["command"] = body }, TimeSpan.FromSeconds(60));
            if (SlashResults.Directive(exec) is { } directive)
            {
                await HandleDirective(directive, name, arg, output);
                return;
            }
            var text = J.Str(exec, "output") is { Length: > 0 } o ? o : "/" + name + ": no output";
            output.Finish(J.Str(exec, "warning") is { Length: > 0 } w ? "warning: " + w + "\n" + text : text);
        }
        catch (GatewayException execError)
        {
            // Fall back to command.dispatch; if that does not know the
            // command either, report the exec error.
            try
            {
                var dispatch = await Slash("command.dispatch", new JsonObject { ["name"] = name, ["arg"] = arg },
                    TimeSpan.FromSeconds(60));
                if (SlashResults.Directive(dispatch) is not { } directive)
                {
                    output.Finish("error: invalid response: command.dispatch");
                    return;
                }
                await HandleDirective(directive, name, arg, output);
            }
            catch (GatewayException e)
            {
                var message = MenusText.Of(e);
                output.Finish(SlashResults.NotACommand.IsMatch(message)
                    ? "error: /" + name + " failed: " + MenusText.Of(execError)
                    : "error: " + message);
            }
        }
    }

    /// <summary>
    /// exec and plugin write their output, and alias reruns its target with the same argument.
    /// Other directive types may prefill the composer or queue the directive's message as a new
    /// user message.
    /// </summary>
    private async Task HandleDirective(JsonNode d, string name, string arg, SlashOutput output)
    {
        switch (J.Str(d, "type") ?? "")
        {
            case "exec":
            case "plugin":
                output.Finish(J.Str(d, "output") ?? "(no output)");
                return;
            case "alias":
                output.Cancel();
                var target = J.Str(d, "target") ?? name;
                // Example: "/foo bar" aliased to "baz" cancels the row and runs "/baz bar", with
                // no recorded input label.
                await RunSlashAsync("/" + target + (arg.Length == 0 ? "" : " " + arg), recordInput: false);
                return;
        }
        var queued = false;
        // A send or prefill notice is written as the row; queued then means the row already holds
        // text, so it is not cancelled later.
        if (J.Str(d, "type") is "send" or "prefill" && J.Str(d, "notice")?.Trim() is { Length: > 0 } n)
        {
            output.Finish(n);
            queued = true;
        }
        var message = (J.Str(d, "message") ?? "").Trim();
        if (J.Str(d, "type") == "prefill")
        {
            if (!queued) output.Cancel();
            if (message.Length > 0) Hooks.Prefill?.Invoke(message);
            return;
        }
        if (message.Length == 0)
        {
            // A skill directive without a message gets its own wording; every other type gets
            // "empty message".
            output.Finish("/" + name + ": " + (J.Str(d, "type") == "skill" ? "skill payload missing message" : "empty message"));
            return;
        }
        var display = J.Str(d, "display")?.Trim() ?? "";
        // An explicit display wins; otherwise a skill payload shows as its /skill invocation, and
        // plain text gets a null display.
        var shown = display.Length == 0 ? SkillInvocationText(message) : display;
        // && binds tighter than ||: busy, or items waiting in a queue that is not parked.
        var run = Running || Queue.Items.Count > 0 && !Queue.Parked;
        // Forces the queue path, so the message waits behind the turn and any queued items instead
        // of steering.
        Queue.QueuesNextSend = true;
        Queue.Send(message, shown);
        // When a notice was already written, this Finish adds the busy note as a second row,
        // because Finish after finishing appends.
        if (run)
            output.Finish("session busy — message queued to send when the current turn finishes");
        else if (!queued)
            output.Cancel();
    }

    /// <summary>The /skill invocation a skill payload came from, for
    /// display. Null for ordinary prompt text.</summary>
    public static string? SkillInvocationText(string text)
    {
        // Reads the quoted skill name after the fixed prefix and adds a leading "/" if it lacks
        // one. It then appends the user's instruction from one of two layouts, collapsing
        // whitespace; text in neither layout gives the bare command.
        if (!text.StartsWith("[IMPORTANT: The user has invoked the ", StringComparison.Ordinal)) return null;
        var quoted = text[ "[IMPORTANT: The user has invoked the ".Length..];
        if (quoted.Length == 0 || quoted[0] != '"') return null;
        // The search starts at 1 to skip the opening quote; no closing quote means this is not a
        // skill payload.
        var close = quoted.IndexOf('"', 1);
        if (close < 0) return null;
        var name = quoted[1..close].Trim();
        if (name.Length == 0) return null;
        var command = name.StartsWith('/') ? name : "/" + name;
        // Example: a payload naming "review" in a skill bundle whose instruction line is "fix
        // tests" gives "/review fix tests".
        var rest = text.Contains(" skill bundle,")
            ? Between("\nUser instruction: ", "\n\n[Loaded as part of the ", fromEnd: false)
            : text.Contains("The full skill content is loaded below.]")
                ? Between("The user has provided the following instruction alongside the skill invocation: ", "\n\n[Runtime note:", fromEnd: true)
                : "";
        return rest.Length == 0
            ? command
            : command + " " + Regex.Replace(rest, @"\s+", " ").Trim();

        // Empty when the marker is absent; when the end marker is absent, everything after the
        // marker is taken.
        string Between(string marker, string endMarker, bool fromEnd)
        {
            var index = fromEnd ? text.LastIndexOf(marker, StringComparison.Ordinal) : text.IndexOf(marker, StringComparison.Ordinal);
            if (index < 0) return "";
            var tail = text[(index + marker.Length)..];
            var end = tail.IndexOf(endMarker, StringComparison.Ordinal);
            return (end >= 0 ? tail[..end] : tail).Trim();
        }
    }

    /// <summary>
    /// Calls the catalog's method with no parameters and renders the reply. A host without the
    /// method falls back to exec; any other error is written as the row.
    /// </summary>
    private async Task SlashRpc(string method, string name, string arg, string command, SlashOutput output)
    {
        try
        {
            var text = SlashResults.Render(await Slash(method, [], TimeSpan.FromSeconds(30)));
            output.Finish(text.Length == 0 ? "/" + name + ": no output" : text);
        }
        catch (GatewayException e)
        {
            // A host without this method runs it as a slash command
            // instead; any other error is reported.
            if (SlashResults.IsMissingMethod(e))
                await RunExec(name, arg, command, output);
            else output.Finish("error: " + MenusText.Of(e));
        }
    }

    /// <summary>
    /// Stops the turn locally when one is running, otherwise asks the host to interrupt, then asks
    /// it to stop background processes either way. Each outcome adds a line, and the lines become
    /// one row.
    /// </summary>
    private async Task SlashStop(SlashOutput output)
    {
        var lines = new List<string>();
        if (Running)
        {
            // Not awaited, so the row says "Stopped" even before the stop completes.
            _ = Session.StopAsync();
            lines.Add("Stopped the active turn.");
        }
        else
        {
            // Not running here; ask the host to interrupt anyway.
            try
            {
                await Slash("session.interrupt", [], TimeSpan.FromSeconds(40));
                lines.Add("Stopped the active turn.");
            }
            catch (GatewayException e)
            {
                lines.Add("Couldn’t stop the active turn: " + MenusText.Of(e));
            }
        }
        try
        {
            // Runs even after a failed interrupt, so background processes are stopped regardless.
            var note = SlashResults.Render(await Slash("process.stop", [], TimeSpan.FromSeconds(30)));
            if (note.Length > 0) lines.Add(note);
        }
        catch (GatewayException e)
        {
            lines.Add($"Couldn’t stop background processes: {MenusText.Of(e)}");
        }
        output.Finish(string.Join("\n", lines));
    }

    /// <summary>
    /// The host's title is preferred over the typed one. TitleApplied fires only for a non-empty
    /// title, and a pending reply adds a note that the title is queued.
    /// </summary>
    private async Task SlashTitle(string arg, SlashOutput output)
    {
        try
        {
            var raw = await Slash("session.title", new JsonObject { ["title"] = arg }, TimeSpan.FromSeconds(30));
            var pending = J.Bool(raw, "pending") == true;
            var title = (J.Str(raw, "title") is { Length: > 0 } t ? t : arg).Trim();
            if (title.Length > 0) Hooks.TitleApplied?.Invoke(title);
            output.Finish(title.Length == 0
                ? "Session title cleared."
                : "Session title set: " + title + (pending ? " (queued while session initializes)" : ""));
        }
        catch (GatewayException e) { output.Finish("error: " + MenusText.Of(e)); }
    }

    /// <summary>
    /// With a parsable argument it sets reasoning, optionally scoped, and updates local state only
    /// when the reported value is a known effort level. Without one it shows the current effort and
    /// display, defaulting to "medium" and "hide".
    /// </summary>
    private async Task SlashReasoning(string name, string arg, string command, SlashOutput output)
    {
        try
        {
            if (SlashResults.ReasoningParams(arg) is { } rp)
            {
                var p = new JsonObject { ["key"] = "reasoning", ["value"] = rp.Value };
                if (rp.Scope is { } scope) p["scope"] = scope;
                var set = await Slash("config.set", p, TimeSpan.FromSeconds(15));
                var value = J.Str(set, "value") is { Length: > 0 } v ? v : rp.Value;
                if (ModelNames.ReasoningEffortValues.Contains(value.ToLowerInvariant()))
                    SetState(s => s with { ReasoningEffort = value.ToLowerInvariant() });
                output.Finish("reasoning: " + value);
            }
            else
            {
                var config = await Slash("config.get", new JsonObject { ["key"] = "reasoning" }, TimeSpan.FromSeconds(15));
                var effort = J.Str(config, "value") is { Length: > 0 } v ? v : "medium";
                var display = J.Str(config, "display") is { Length: > 0 } d ? d : "hide";
                output.Finish("reasoning: " + effort + " · display " + display);
            }
        }
        catch (GatewayException e)
        {
            // A missing config method makes the command run through exec instead.
            if (SlashResults.IsMissingMethod(e)) { await RunExec(name, arg, command, output); return; }
            output.Finish("error: " + MenusText.Of(e));
        }
    }

    /// <summary>
    /// Starts a btw or background prompt and ties its task id to the "started" row, so OnEvent can
    /// replace it with the answer. A completion can arrive at any point, so _sideDone is checked
    /// twice.
    /// </summary>
    private async Task SlashSide(string kind, string name, string arg, string command, SlashOutput output)
    {
        try
        {
            var raw = await Slash(kind == "btw" ? "prompt.btw" : "prompt.background",
                new JsonObject { ["text"] = arg }, TimeSpan.FromSeconds(30));
            // Without a task id the start is shown but not tracked, and any later answer becomes a
            // new row.
            if (J.Text(raw, "task_id") is not { } taskId)
            {
                output.Finish(SlashResults.SideStarted(kind));
                return;
            }
            bool done;
            lock (_lock)
            {
                done = _sideDone.Contains(taskId);
            }
            // The answer already arrived and OnEvent added its own row, so no "started" row is
            // written.
            if (done) { output.Cancel(); return; }
            output.Finish(SlashResults.SideStarted(kind));
            lock (_lock)
            {
                done = _sideDone.Contains(taskId);
                // Registered under the same lock OnEvent uses, so the completion either finds this
                // entry or has already been recorded as done.
                if (!done) _sideTasks[taskId] = (kind, arg, output.RowId);
            }
            // A completion that came between the two checks added its own row, so the "started"
            // row is removed.
            if (done && output.RowId is { } startedRow) Session.UpdateLocalRow(startedRow, null);
        }
        catch (GatewayException e)
        {
            if (SlashResults.IsMissingMethod(e)) { await RunExec(name, arg, command, output); return; }
            output.Finish(SlashResults.SideCouldNotStart(kind, MenusText.Of(e)));
        }
    }

    /// <summary>
    /// Side tasks still running, by task id: kind, question and the row to replace; guarded by
    /// _lock.
    /// </summary>
    private readonly Dictionary<string, (string Kind, string? Asked, string? RowId)> _sideTasks = [];
    /// <summary>
    /// Task ids whose completion event has arrived; guarded by _lock and checked by SlashSide.
    /// </summary>
    private readonly HashSet<string> _sideDone = [];

    /// <summary>
    /// Sends an optional focus topic and applies returned info, or just the usage when only that
    /// comes back.
    /// </summary>
    private async Task SlashCompress(string name, string arg, string command, SlashOutput output)
    {
        var focus = arg.Trim();
        try
        {
            var p = focus.Length != 0 ? new JsonObject { ["focus_topic"] = focus } : new JsonObject();
            var raw = await Slash("session.compress", p, SlashResults.CompressTimeout);
            if (J.Obj(raw, "info") is { } info) ApplyInfo(info);
            else if (J.Obj(raw, "usage") is { } usage) Usage = usage.DeepClone();
            // Raised directly because a usage-only change does not pass through SetState.
            StateChanged?.Invoke();
            output.Finish(SlashResults.CompressText(raw));
        }
        catch (GatewayException e)
        {
            if (SlashResults.IsMissingMethod(e)) { await RunExec(name, arg, command, output); return; }
            output.Finish(SlashResults.CompressError(e));
        }
    }

    /// <summary>One slash command's output row. If the result takes longer
    /// than the placeholder delay, a running placeholder shows first and
    /// the result then replaces it.</summary>
    private sealed class SlashOutput
    {
        /// <summary>
        /// The "/name" label, or null for unlabelled rows.
        /// </summary>
        public string? Command { get; }
        /// <summary>
        /// The chat row id, set by the placeholder or by the first Finish; OnEvent and SlashSide
        /// use it to replace or remove the row.
        /// </summary>
        public string? RowId { get; private set; }
        private readonly ChatComposer _chat;
        /// <summary>
        /// Serialises the placeholder task against Finish and Cancel, so the running row is never
        /// added after the result.
        /// </summary>
        private readonly object _lock = new();
        private readonly CancellationTokenSource _placeholder = new();
        /// <summary>
        /// Once true, the placeholder is never added, Cancel leaves the row alone, and a further
        /// Finish appends a new row.
        /// </summary>
        private bool _finished;
        public SlashOutput(ChatComposer chat, string? command, TimeSpan? placeholderAfter, string running)
        {
            _chat = chat;
            Command = command;
            // Example: after 250 ms with no result, a "Running…" row appears; a zero delay adds it
            // at once, before the result.
            if (placeholderAfter is { } after) _ = Task.Run(async () =>
            {
                try { await Task.Delay(after, _placeholder.Token); }
                catch (OperationCanceledException) { return; }
                lock (_lock)
                {
                    if (_finished || RowId is not null) return;
                    RowId = _chat.Session.AddLocalRow(Role.System, new SlashOutputPart(Command, running));
                }
            });
        }
        public void Finish(string output)
        {
            _placeholder.Cancel();
            lock (_lock)
            {
                // A showing placeholder is replaced in place; otherwise, including after an
                // earlier Finish, a new row is appended.
                if (RowId is { } id && !_finished) _chat.Session.UpdateLocalRow(id, new SlashOutputPart(Command, output));
                else RowId = _chat.Session.AddLocalRow(Role.System, new SlashOutputPart(Command, output));
                _finished = true;
            }
        }
        /// <summary>Ends without output, removing the placeholder if it is showing.</summary>
        public void Cancel()
        {
            _placeholder.Cancel();
            lock (_lock)
            {
                // Removes only an unfinished placeholder; after Finish the written row stays and
                // its id is kept.
                if (RowId is { } id && !_finished) _chat.Session.UpdateLocalRow(id, null);
                if (!_finished) RowId = null;
                _finished = true;
            }
        }
    }

    /// <summary>
    /// Flips the state's YOLO and keeps whatever the host reports, where "1" means on; a failure
    /// writes no row and alerts instead.
    /// </summary>
    private async Task SlashYolo(SlashOutput output)
    {
        var next = !ModelState.Yolo;
        try
        {
            var result = await Slash("config.set", new JsonObject { ["key"] = "yolo", ["value"] = next ? "1" : "0" },
                TimeSpan.FromSeconds(15));
            var active = J.Str(result, "value") == "1";
            SetState(s => s with { Yolo = active });
            output.Finish("YOLO " + (active ? "on" : "off") + " for this session");
        }
        catch (GatewayException)
        {
            output.Cancel();
            Hooks.Alert?.Invoke("YOLO", "Couldn’t turn YOLO on or off.");
        }
    }

    /// <summary>
    /// Timeout for model.options loads.
    /// </summary>
    public static readonly TimeSpan OptionsTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Timeout for each model switch call, whichever path sends it.
    /// </summary>
    public static readonly TimeSpan SwitchTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Timeout for config.set and config.get calls for effort, Fast, approval mode and YOLO.
    /// </summary>
    public static readonly TimeSpan OptionTimeout = TimeSpan.FromSeconds(15);
}
