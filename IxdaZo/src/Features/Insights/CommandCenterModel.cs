/*
 * Drives the Command Center page for one client. It loads gateway status and checks for updates,
 * and it starts restarts and maintenance runs only while online, not read-only and with no other
 * action busy. Appear subscribes to connection state, reconnects and the shared update center, but
 * loads only on the first call; Disappear removes those same handlers. Every change ends in
 * Changed, which Notify and OnUi deliver on the dispatcher thread. Update runs live in the shared
 * update center under the account id, and UpdateRun reads them from there each time.
 */
using IxdaZo.Features.Bots;
using IxdaZo.Features.Jobs;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Taltedex.Core.Rpc;
using Microsoft.UI.Dispatching;

namespace IxdaZo.Features.Insights;

/// <summary>
/// Holds Command Center state across reconnects and page revisits so navigation
/// does not reset in-flight actions.
/// </summary>
public sealed class CommandCenterModel
{
    private readonly DispatcherQueue _ui;

    /// <summary>
    /// Lets a caller decide read-only mode instead of the client's own answers.
    /// </summary>
    private readonly Func<bool>? _readOnlyOverride;

    /// <summary>
    /// Set by the first Appear; later calls subscribe again but skip the loads.
    /// </summary>
    private bool _appeared;
    /// <summary>
    /// The update-run end already handled, compared by reference, so UpdateEnded runs once for each
    /// end.
    /// </summary>
    private TaltedexUpdateEnd? _seenEnd;

    public CommandCenterModel(
        TaltedexClient client,
        DispatcherQueue ui,
        Func<bool>? readOnlyOverride = null)
    {
        Client = client;
        _ui = ui;
        _readOnlyOverride = readOnlyOverride;
        Api = new CommandCenterApi(client.Session);
        // A snapshot taken at construction; OnState keeps it current after that.
        Online = client.Rpc.State == ConnectionState.Open;

        Restart = new GatewayActionRun(Api.Actions);
        Maintenance = new GatewayActionRun(Api.Actions) { Interval = TimeSpan.FromMilliseconds(1200) };
        Restart.Changed += Notify;
        Maintenance.Changed += Notify;
        // Only a finished restart reloads status, through the UI thread; a finished maintenance
        // run reloads nothing here.
        Restart.OnFinish = _ => OnUi(() => LoadStatusAsync());
    }

    private void OnUi(Action a)
    {
        // Runs inline on the dispatcher thread, so handlers see the change before the caller
        // continues.
        if (_ui.HasThreadAccess)
        {
            a();
            return;
        }
        _ui.TryEnqueue(() => a());
    }

    private void Notify() => OnUi(() => Changed?.Invoke());

    /// <summary>
    /// Whether the connected gateway refuses edits: an environment override, the read-only
    /// flags in the ready handshake, or a read-only refusal seen by the lists or the jobs
    /// store of this client.
    /// </summary>
    public static bool IsReadOnlyGateway(TaltedexClient? client)
    {
        // Checked first, so either variable makes the gateway read-only whatever the client
        // reports.
        if (IsTruthyEnv("HQPagesReadOnly") || IsTruthyEnv("HQW_READ_ONLY"))
        {
            return true;
        }
        System.Text.Json.Nodes.JsonNode? ready = client?.Rpc.ReadyPayload;
        // Any one of five flags in the ready payload is enough: three top-level spellings, or
        // read_only under permissions or capabilities.
        if (ready?.Bool("read_only") == true || ready?.Bool("readOnly") == true ||
            ready?.Bool("read_only_gateway") == true ||
            ready?.Obj("permissions")?.Bool("read_only") == true ||
            ready?.Obj("capabilities")?.Bool("read_only") == true)
        {
            return true;
        }
        // The lists hub counts only when it belongs to this client; with a null client, whatever
        // hub is current counts.
        if (ListsHub.Current is { } hub && (client is null || ReferenceEquals(hub.Client, client))
            && (hub.Sessions.ReadOnly || hub.Bots.ReadOnly))
        {
            return true;
        }
        // The jobs store is the app-wide one, so it is consulted only when this client is the
        // current app client, or when no client is given.
        return (client is null || ReferenceEquals(AppState.Client, client))
               && JobsServices.Store?.ReadOnlyGateway == true;
    }

    // "1", "true" or "yes" (case-insensitive) count as set.
    private static bool IsTruthyEnv(string name)
    {
        string? raw = Environment.GetEnvironmentVariable(name)?.Trim();
        // " Yes " trims to "Yes" and counts; "0", "on" or an unset variable do not.
        return !string.IsNullOrEmpty(raw)
               && (raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether this client is in read-only mode, on whichever answer the caller was built with.</summary>
    public bool ReadOnly => _readOnlyOverride?.Invoke() ?? IsReadOnlyGateway(Client);

    /// <summary>Which account the shared update state is recorded for, and matched against the token.</summary>
    public string AccountKey => Client.AccountId;

    /// <summary>
    /// This account's update run, read from the shared update center each time rather
    /// than copied.
    /// </summary>
    public TaltedexUpdate? UpdateRun => TaltedexUpdateCenter.Shared.Run(AccountKey);

    /// <summary>Whether this account's update is running.</summary>
    public bool Updating => UpdateRun?.IsRunning ?? false;

    /// <summary>No two device actions ever run at once.</summary>
    public bool AnyActionBusy => Restart.IsBusy || Updating;

    /// <summary>
    /// A running maintenance blocks new actions here, but it is not part of AnyActionBusy, so it
    /// does not hold back OnState reloads or StatusRefreshFailed.
    /// </summary>
    public bool CanStartAction => !ReadOnly && Online && !AnyActionBusy && !Maintenance.IsBusy;

    public bool CanStartMaintenance => CanStartAction;

    // MARK: document state

    public TaltedexClient Client { get; }

    public CommandCenterApi Api { get; }

    public bool Online { get; private set; }

    public GatewayStatusReport? Status { get; private set; }

    public bool StatusRefreshFailed { get; private set; }

    public TaltedexUpdateCheck? Update { get; private set; }

    public bool UpdateChecked { get; private set; }

    public GatewayActionRun Restart { get; }

    public GatewayActionRun Maintenance { get; }

    /// <summary>The maintenance action last started from this page.</summary>
    public MaintenanceAction? MaintenanceAction { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Starts as Loading, so the page shows progress before the first status read returns.
    /// </summary>
    public Load StatusLoad { get; private set; } = new Load.Loading();

    /// <summary>Subscribes to the connection and the update center; loads on the first call only.</summary>
    public void Appear()
    {
        // Subscribes on every call, so each Appear needs a matching Disappear, or the handlers
        // pile up.
        Client.Rpc.StateChanged += OnState;
        Client.Rpc.Reconnected += OnReconnected;
        TaltedexUpdateCenter.Shared.Changed += OnUpdateCenter;
        OnState(Client.Rpc.State);
        if (_appeared)
        {
            return;
        }
        _appeared = true;
        LoadStatusAsync();
        _ = CheckUpdateAsync(false);
        // No running actions are resumed in read-only mode, because a read-only page cannot act on
        // them.
        if (!ReadOnly)
        {
            _ = ResumeActionsAsync();
        }
    }

    /// <summary>
    /// A reconnect can change read-only mode without a state change, so the page redraws.
    /// </summary>
    private void OnReconnected(bool resumed) => Notify();

    // Update runs belong to an account; only this account's run concerns this page.
    private void OnUpdateCenter(string key)
    {
        if (key != AccountKey)
        {
            return;
        }
        OnUi(() =>
        {
            // Several notifications can report the same finished run; only a new end object
            // triggers the reload and forced check.
            if (UpdateRun?.End is { } end && !ReferenceEquals(end, _seenEnd))
            {
                _seenEnd = end;
                UpdateEnded();
            }
            Changed?.Invoke();
        });
    }

    /// Called from disappear.
    public void Disappear()
    {
        Client.Rpc.StateChanged -= OnState;
        Client.Rpc.Reconnected -= OnReconnected;
        TaltedexUpdateCenter.Shared.Changed -= OnUpdateCenter;
    }

    // Refreshes when the connection comes back, so a page that loaded while offline does
    // not sit on the failure tile until a manual Retry.
    private void OnState(ConnectionState state)
    {
        OnUi(async () =>
        {
            bool online = state == ConnectionState.Open;
            // Only a real change between open and not open passes; repeated states are ignored.
            if (online == Online)
            {
                return;
            }
            Online = online;
            Changed?.Invoke();
            bool statusFailed = StatusLoad is Load.Failed;
            // Reloads only when a status is shown or the first load failed, so a first load still
            // running is not doubled, and never while a restart or update is running.
            if (online && (Status != null || statusFailed) && !AnyActionBusy)
            {
                // After a failed first load the page shows loading again and rechecks
                // the update as well.
                if (statusFailed)
                {
                    StatusLoad = new Load.Loading();
                    Changed?.Invoke();
                    _ = CheckUpdateAsync(false);
                }
                await LoadStatusAsync();
            }
        });
    }

    /// <summary>
    /// Reloads status and forces a fresh update check.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadStatusAsync();
        await CheckUpdateAsync(true);
    }

    public async Task LoadStatusAsync()
    {
        try
        {
            // Uses no cancellation token, so a read still running after Disappear still updates
            // this model.
            GatewayStatusReport report = await Api.StatusAsync(CancellationToken.None);
            Status = report;
            StatusLoad = new Load.Ready();
            StatusRefreshFailed = false;
            AppLog.Note("pages", $"status & maintenance: status {report.VersionWords}, gateway {report.GatewayWords}, {report.Platforms.Count} platforms");
        }
        catch (Exception e)
        {
            // A failed first load shows the failure tile, while a failed refresh keeps the old
            // status and is flagged only when no restart or update would explain an unreachable
            // gateway.
            if (Status == null)
            {
                StatusLoad = new Load.Failed(InsightsWire.Reason(e));
            }
            else
            {
                StatusRefreshFailed = !AnyActionBusy;
            }
        }
        Changed?.Invoke();
    }

    public void RetryStatus()
    {
        StatusLoad = new Load.Loading();
        Changed?.Invoke();
        // The status read and the update check run together, and neither waits for the other.
        _ = Task.WhenAll(LoadStatusAsync(), CheckUpdateAsync(false));
    }

    /// <summary>Loaded off the status read - it must not hold up hardware/OS/network detail.</summary>
    public async Task CheckUpdateAsync(bool force)
    {
        try
        {
            TaltedexUpdateCheck check = await Api.UpdateCheckAsync(force, CancellationToken.None);
            Update = check;
            TaltedexUpdateCenter.Shared.Note(check, AccountKey);
        }
        catch (Exception)
        {
            // A check that could not run keeps the last result.
        }
        // Set even when the check failed, so the page stops showing a check in progress.
        UpdateChecked = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Reloads status and forces an update check once an update run has ended.
    /// </summary>
    public void UpdateEnded()
    {
        _ = Task.WhenAll(LoadStatusAsync(), CheckUpdateAsync(true));
    }

    /// <summary>
    /// Forgets a check that could not run and checks again.
    /// </summary>
    public void RetryUpdateCheck()
    {
        UpdateChecked = false;
        // Only a could-not-check result is dropped; a real earlier result stays on screen while
        // the new check runs.
        if (Update?.CouldNotCheck == true)
        {
            Update = null;
        }
        Changed?.Invoke();
        _ = CheckUpdateAsync(true);
    }

    /// <summary>
    /// Picks up a restart or an update that is still running on the gateway, so the page
    /// follows work it did not start itself.
    /// </summary>
    private async Task ResumeActionsAsync()
    {
        try
        {
            // Busy is tested before and after the await, because a restart may have started while
            // the probe was waiting.
            bool probe = !Restart.IsBusy && (await Api.Actions.StatusAsync("gateway-restart")).Running;
            if (probe && !Restart.IsBusy)
            {
                // Passes the action's name instead of calling RestartAsync, so this path sends no
                // new restart request.
                Restart.Start(() => Task.FromResult("gateway-restart"));
            }
        }
        catch (Exception) { }

        // A running update is attached to the shared update center for this account.
        try
        {
            bool probe = !Updating && (await Api.Actions.StatusAsync("taltedex-update")).Running;
            if (probe && !Updating)
            {
                // The factory builds the run only if the update center attaches one for this
                // account.
                TaltedexUpdateCenter.Shared.Attach(AccountKey, () => UpdateSheet.MakeRun(Client, AccountKey));
            }
        }
        catch (Exception) { }
    }

    public void StartRestart()
    {
        if (!CanStartAction)
        {
            return;
        }
        AppLog.Note("command-center", "restart gateway");
        GatewayActionsApi actions = Api.Actions;
        Restart.Start(() => actions.RestartAsync());
    }

    /// <summary>Whether the host has a messaging page to open.</summary>
    public static bool CanOpenMessaging => Places.Get("messaging").Page != typeof(IxdaZo.Pages.PlaceholderPage);

    public void Run(MaintenanceAction action)
    {
        if (!CanStartMaintenance)
        {
            return;
        }
        AppLog.Note("command-center", $"maintenance {Taltedex.Core.Insights.Maintenance.Id(action)}");
        // Recorded before the start so the page can name the action; Reset clears the result of
        // the previous run.
        MaintenanceAction = action;
        Maintenance.Reset();
        GatewayActionsApi actions = Api.Actions;
        Maintenance.Start(() => Taltedex.Core.Insights.Maintenance.StartAsync(action, actions));
    }

    /// <summary>The state of the status load shown on the page.</summary>
    public abstract record Load
    {
        /// <summary>
        /// The page switches on these three cases; only Failed carries a reason to show.
        /// </summary>
        public sealed record Loading : Load;

        public sealed record Ready : Load;

        public sealed record Failed(string Reason) : Load;
    }
}
