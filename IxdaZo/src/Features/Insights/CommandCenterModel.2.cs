using Taltedex.Core;
using Taltedex.Core.Insights;
using Taltedex.Core.Rpc;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using System;
using System.Threading.Tasks;

namespace IxdaZo.Features.Insights;

/// Holds the command-center read and the two actions that mutate, keeping the
/// page as little more than layout.
public sealed class CommandCenterModel
{
	public TaltedexClient Client { get; }
	public CommandCenterApi Api { get; }
	public bool Online { get; private set; }

	/// Failed is only set while no report has loaded. Once a report has
	/// loaded, a later probe that fails keeps that report on screen; taking
	/// the page back to a spinner would discard numbers that were correct a
	/// moment earlier.
	public abstract record Load
	{
		public sealed record Loading : Load;
		public sealed record Ready : Load;
		public sealed record Failed(string Reason) : Load;
	}

	public Load StatusLoad { get; private set; } = new Load.Loading();

	public GatewayStatusReport Status { get; private set; }
	public bool StatusRefreshFailed { get; private set; }
	public TaltedexUpdateCheck Update { get; private set; }
	public bool UpdateChecked { get; private set; }
	public GatewayActionRun Restart { get; }
	public GatewayActionRun Maintenance { get; }
	public MaintenanceAction? MaintenanceAction { get; private set; }

	private readonly DispatcherQueue _ui;
	private bool _appeared;
	private TaltedexUpdateEnd _seenEnd;

	public event Action Changed;

	public CommandCenterModel(TaltedexClient client, DispatcherQueue ui)
	{
		Client = client;
		_ui = ui;
		Api = new(client.Session);
		Online = client.Rpc.State == ConnectionState.Open;
		Restart = new(Api.Actions);
		// Maintenance runs are polled every 1.2 s.
		Maintenance = new(Api.Actions) { Interval = TimeSpan.FromMilliseconds(1200) };
		Restart.Changed += Notify;
		Maintenance.Changed += Notify;
		// Whether the restart succeeded or failed, the status is reloaded on the UI thread to show
		// what the gateway is now.
		Restart.OnFinish = ok => OnUi(() => { _ = LoadStatusAsync(); });
	}

	private void OnUi(Action a)
	{
		// On the UI thread the action runs inline, keeping its order with the caller. Otherwise it
		// is posted, and it is dropped if the queue refuses it.
		if (_ui.HasThreadAccess) a();
		else _ = _ui.TryEnqueue(() => a());
	}

	private void Notify() => OnUi(() => Changed?.Invoke());

	// Every account opened here can be controlled here.
	public bool ReadOnly => false;
	public string AccountKey => Client.AccountId;

	public TaltedexUpdate UpdateRun => TaltedexUpdateCenter.Shared.Run(AccountKey);
	public bool Updating => UpdateRun?.IsRunning ?? false;
	public bool AnyActionBusy => Restart.IsBusy || Updating;
	/// <summary>
	/// A running maintenance blocks the other actions too, and a restart or update blocks
	/// maintenance.
	/// </summary>
	public bool CanStartAction => !ReadOnly && Online && !AnyActionBusy && !Maintenance.IsBusy;
	public bool CanStartMaintenance => CanStartAction;

	public void Appear()
	{
		// Subscriptions are repeated on every Appear and paired with Disappear. Only the first
		// Appear loads.
		Client.Rpc.StateChanged += OnState;
		TaltedexUpdateCenter.Shared.Changed += OnUpdateCenter;
		OnState(Client.Rpc.State);
		if (_appeared) return;
		_appeared = true;
		_ = LoadStatusAsync();
		_ = CheckUpdateAsync(false);
		if (!ReadOnly) _ = ResumeActionsAsync();
	}

	public void Disappear()
	{
		Client.Rpc.StateChanged -= OnState;
		TaltedexUpdateCenter.Shared.Changed -= OnUpdateCenter;
	}

	/// A run ends the page's load even when this page started it: the page can
	/// be away and back while the child finishes, and nobody should be sitting
	/// at a spinner over a run that has already ended.
	private void OnUpdateCenter(string key)
	{
		if (key != AccountKey) return;
		OnUi(() =>
		{
			var end = UpdateRun?.End;
			// Change notifications can repeat the same end. Only a new end object triggers a
			// reload, and only once.
			if (end != null && !ReferenceEquals(end, _seenEnd))
			{
				_seenEnd = end;
				UpdateEnded();
			}
			Changed?.Invoke();
		});
	}

	/// The probes fetch nothing while the connection is gone, and record a
	/// timeout when they try, so reconnecting must ask again or the numbers
	/// stay the ones from the moment the connection dropped.
	private void OnState(ConnectionState state)
	{
		OnUi(async () =>
		{
			var online = state == ConnectionState.Open;
			if (online == Online) return;
			Online = online;
			Changed?.Invoke();
			var blocked = StatusLoad is Load.Failed;
			// Reload only when there is a report to refresh or a failed load to recover. While an
			// action is busy, its own finish reloads.
			if (online && (Status != null || blocked) && !AnyActionBusy)
			{
				// A status that never loaded also needs its update check
				// asked again.
				if (blocked)
				{
					StatusLoad = new Load.Loading();
					Changed?.Invoke();
					_ = CheckUpdateAsync(false);
				}
				await LoadStatusAsync();
			}
		});
	}

	public async Task RefreshAsync()
	{
		await LoadStatusAsync();
		await CheckUpdateAsync(true);
	}

	public async Task LoadStatusAsync()
	{
		try
		{
			var s = await Api.StatusAsync();
			Status = s;
			StatusLoad = new Load.Ready();
			StatusRefreshFailed = false;
			AppLog.Note("pages", $"status & maintenance: status {s.VersionWords}, gateway {s.GatewayWords}, {s.Platforms.Count} platforms");
		}
		catch (Exception e)
		{
			// With no report, show the failure. With one, keep it, and flag the refresh only when
			// no action is busy, since a restart makes probes fail.
			if (Status == null) StatusLoad = new Load.Failed(InsightsWire.Reason(e));
			else StatusRefreshFailed = !AnyActionBusy;
		}

		Changed?.Invoke();
	}

	public void RetryStatus()
	{
		StatusLoad = new Load.Loading();
		Changed?.Invoke();
		// Status and update check run at the same time.
		_ = Task.WhenAll(LoadStatusAsync(), CheckUpdateAsync(false));
	}

	public async Task CheckUpdateAsync(bool force)
	{
		try
		{
			var u = await Api.UpdateCheckAsync(force);
			Update = u;
			// The sidebar reads the same state, kept per account.
			TaltedexUpdateCenter.Shared.Note(u, AccountKey);
		}
		catch (Exception)
		{ // leave whatever (if anything) was there before the check failed
		}

		// Set even when the check fails, so the page stops waiting on it.
		UpdateChecked = true;
		Changed?.Invoke();
	}

	public void UpdateEnded()
	{
		_ = Task.WhenAll(LoadStatusAsync(), CheckUpdateAsync(true));
	}

	/// The check is the one request this page makes that fails soft by
	/// design, so "could not check" and "up to date" need a way back.
	public void RetryUpdateCheck()
	{
		UpdateChecked = false;
		// Drop a "could not check" result so the retry shows as pending rather than as the old
		// failure.
		if (Update?.CouldNotCheck == true) Update = null;
		Changed?.Invoke();
		_ = CheckUpdateAsync(true);
	}

	private async Task ResumeActionsAsync()
	{
		try
		{
			// IsBusy is checked again after the await, since a restart may have started meanwhile.
			// Start is given the existing action id, so it follows that run rather than launching
			// a new restart.
			if (!Restart.IsBusy && await Api.Actions.StatusAsync("gateway-restart", 200) is { } r && r.Running && !Restart.IsBusy)
				Restart.Start(() => Task.FromResult("gateway-restart"));
		}
		catch (Exception)
		{ // ignore resume failures
		}

		try
		{
			if (!Updating && await Api.Actions.StatusAsync("taltedex-update", 200) is { } u && u.Running && !Updating)
				// Attach only: the update is already running.
				TaltedexUpdateCenter.Shared.Attach(AccountKey, () => UpdateSheet.MakeRun(Client, AccountKey));
		}
		catch (Exception)
		{ // ignore resume failures
		}
	}

	public void StartRestart()
	{
		if (!CanStartAction) return;
		AppLog.Note("command-center", "restart gateway");
		var actions = Api.Actions;
		Restart.Start(() => actions.RestartAsync());
	}

	/// Whether the Messaging place has a real page rather than a placeholder.
	public static bool CanOpenMessaging =>
		Places.Get("messaging").Page != typeof(PlaceholderPage);

	public void Run(MaintenanceAction action)
	{
		if (!CanStartMaintenance) return;
		AppLog.Note("command-center", "maintenance " + Taltedex.Core.Insights.Maintenance.Id(action));
		MaintenanceAction = action;
		// Clear the previous run's result before starting, so it never shows against the new
		// action.
		Maintenance.Reset();
		var actions = Api.Actions;
		Maintenance.Start(() => Taltedex.Core.Insights.Maintenance.StartAsync(action, actions));
	}
}
