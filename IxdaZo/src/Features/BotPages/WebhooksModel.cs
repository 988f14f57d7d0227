using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.BotPages;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using WinRT.Interop;

namespace IxdaZo.Features.BotPages;

/// <summary>The Gateway/Webhooks screen.</summary>
internal sealed class WebhooksModel : Screen
{
	public override string Title => "Webhooks";

	/// <summary>
	/// Built on each use from the current gateway, so Host.Gateway must be set whenever it is used.
	/// </summary>
	internal WebhooksApi Api => new(Host.Gateway!);

	GatewayActionsApi Actions => new(Host.Gateway!);

	internal bool CanWrite => Host.Online;

	/// <summary>
	/// New webhooks need both a running receiver and a loaded list.
	/// </summary>
	internal bool CanCreate => ReceiverOn && _phase == Phase.Loaded;

	public override IEnumerable<UIElement> Bar()
	{
		_new.IsEnabled = CanCreate;
		// The search box is offered only once there is at least one webhook.
		_search.IsAvailable = Routes.Count > 0;
		return [_search, _new];
	}

	public override void Shown()
	{
		_search.FocusOn(Host);
		// Unsubscribing first keeps a repeated Shown from attaching the handler twice.
		Host.OnlineChanged -= Link;
		Host.OnlineChanged += Link;
		Reload();
	}

	public override void Left() => Host.OnlineChanged -= Link;
	/// <summary>
	/// Going offline leaves the page as it is; only coming back online reads again.
	/// </summary>
	void Link(bool online) { if (online) Reload(); }
	public override void Refresh() => Reload();

	internal void Reload() { if (Host.Gateway is not null) _ = Read(); }

	readonly PageSearchBox _search;
	readonly Button _new;

	GatewayActionRun? _restart;
	/// <summary>Lazily, because the run reads <see cref="Host"/>, which is only set once this page is shown.</summary>
	internal GatewayActionRun Restart => _restart ??= MakeRestart();

	GatewayActionRun MakeRestart()
	{
		var run = new GatewayActionRun(Actions);
		run.Changed += () => Host.Ui(() => Host.Top?.Redraw());
		// RestartNeeded is cleared only on success, so a failed restart keeps the notice; the list
		// is read again either way.
		run.Finished += ok => Host.Ui(() =>
		{
			if (ok) RestartNeeded = false;
			Reload();
		});
		return run;
	}

	/// <summary>Whether the receiver is currently up.</summary>
	internal bool ReceiverOn { get; private set; }
	internal IReadOnlyList<WebhookRoute> Routes { get; private set; } = [];
	/// <summary>An enable is in flight.</summary>
	internal bool Enabling { get; private set; }
	/// <summary>The gateway has to restart before the receiver comes online. Held until that restart succeeds.</summary>
	internal bool RestartNeeded { get; private set; }
	/// <summary>Also shown while a restart runs or after it finished, so its result stays visible.</summary>
	internal bool ShowsRestartNotice => RestartNeeded || Restart.Current is not GatewayActionRun.Phase.Idle;

	int _generation;
	/// <summary>Which webhooks have a request in flight.</summary>
	internal readonly HashSet<string> Busy = [];

	public WebhooksModel()
	{
		_search = new PageSearchBox("Search webhooks");
		_search.QueryChanged += _ => Host.Top?.Redraw();
		_new = new Button { Content = "New Webhook…" };
		_new.Click += NewWebhookClicked;
	}

	/// <summary>Until a read succeeds, a missing endpoint fails the whole page.</summary>
	bool _firstRead = true;

	internal async Task Read()
	{
		// Each read takes a new number; an answer whose number is no longer current is dropped, so
		// an older read that finishes late never overwrites a newer one.
		var mine = ++_generation;
		try
		{
			var answer = await Api.ListAsync();
			Host.Ui(() =>
			{
				if (mine != _generation) return;
				_firstRead = false;
				ReceiverOn = answer.Enabled;
				// A refresh must not put back the switch the user has since moved but the call has not finished.
				Routes = answer.Subscriptions.Select(r => Busy.Contains(r.Name) && Route(r.Name) is { } shown
					? r with { Enabled = shown.Enabled } : r).ToList();
				_phase = Phase.Loaded;
				RedrawBar();
				Host.Top?.Redraw();
			});
		}
		catch (Exception e)
		{
			Host.Ui(() =>
			{
				if (mine != _generation) return;
				// Only before any read has succeeded does a missing endpoint give the fixed "not
				// available" message; after that it is treated like any other failure.
				if (_firstRead && PagesRest.IsNotAvailable(e)) { _phase = Phase.Failed; _failure = "Not available on this Taltedex. Updating Taltedex may add it."; }
				// A refresh that fails keeps what it has; the error is the whole screen only the first time.
				else if (_phase != Phase.Loaded) { _phase = Phase.Failed; _failure = PagesRest.Reason(e); }
				RedrawBar();
				Redraw();
			});
		}
	}

	internal WebhookRoute? Route(string name) => Routes.FirstOrDefault(r => r.Name == name);

	internal async Task TurnOn()
	{
		if (!CanWrite || Enabling) return;
		Enabling = true;
		Redraw();

		WebhookEnableResult result;
		try { result = await Api.EnableAsync(); }
		catch (Exception e)
		{
			// Enabling is cleared only after the failure message has been awaited, so the button
			// stays disabled until then.
			await Kit.Failure(Root, "Couldn’t Turn On Webhooks", PagesRest.Reason(e));
			Host.Ui(() => { Enabling = false; Host.Top?.Redraw(); });
			return;
		}

		// The list is read before the flags below are set, so ReceiverOn ends up true even when
		// this read still reports the receiver off.
		await Read();
		Host.Ui(() =>
		{
			ReceiverOn = true;
			Enabling = false;
			// A restart notice takes precedence; the delayed re-read happens only when the gateway
			// has already started restarting on its own.
			if (result.ShowsRestartNotice) RestartNeeded = true;
			else if (result.RestartStarted)
			{
				Host.Hud("Webhooks Are On");
				// The gateway is restarting; read again once it has had time to come back.
				_ = Task.Delay(4000).ContinueWith(_ => Host.Ui(Reload));
			}
			RedrawBar();
			Host.Top?.Redraw();
		});
	}

	/// <summary>
	/// Restart the gateway so the webhook platform starts. Asks first.
	/// </summary>
	internal async Task AskRestart()
	{
		if (!CanWrite || Restart.IsBusy) return;
		if (!await Kit.ConfirmRestart(Root)) return;

		Restart.Start(ct => Actions.RestartAsync(ct: ct));
	}

	/// <summary>
	/// Turns one webhook on or off.
	///
	/// The row is moved to its new value at once, and moved back if the call fails.
	/// </summary>
	internal async Task SetEnabled(string name, bool on)
	{
		// Does nothing when offline, when the name is unknown, when the route already has this
		// value, or while another request for it is in flight.
		if (!CanWrite || Route(name) is not { } route || route.Enabled == on || Busy.Contains(name)) return;

		// The row shows the new value before the call, and Busy makes Read keep that value while
		// the call runs.
		Routes = Routes.Select(x => x.Name == name ? x with { Enabled = on } : x).ToList();
		Busy.Add(name);
		Host.Top?.Redraw();

		try { await Api.SetEnabledAsync(name, on); }
		catch (Exception e)
		{
			Host.Ui(() =>
			{
				Busy.Remove(name);
				// Because the guard required route.Enabled != on, setting !on restores exactly the
				// value the row had before.
				Routes = Routes.Select(x => x.Name == name ? x with { Enabled = !on } : x).ToList();
				Host.Top?.Redraw();
			});
			await Kit.Failure(Root, WebhookWords.ToggleFailure(name, on), PagesRest.Reason(e));
			return;
		}

		Host.Ui(() => { Busy.Remove(name); Host.Top?.Redraw(); });
	}

	/// <summary>
	/// Copies the address a webhook has to be sent to.
	/// </summary>
	internal void CopyUrl(WebhookRoute route)
	{
		// With an empty URL nothing is copied and no "Copied" message appears.
		if (route.Url.Length == 0) return;
		Kit.CopyText(route.Url);
		Host.Hud("Copied");
	}

	/// <summary>
	/// Removes a webhook. Asks first, and says which webhook.
	/// </summary>
	internal async Task AskDelete(WebhookRoute route, Action? then = null)
	{
		if (!CanWrite) return;
		if (!await Kit.Confirm(Root, "Delete Webhook?", WebhookWords.DeleteMessage(route.Name), "Delete", destructive: true)) return;
		// Checked after the confirmation, since another request for this webhook may have started
		// while the dialog was open.
		if (Busy.Contains(route.Name)) return;

		Busy.Add(route.Name);
		Host.Top?.Redraw();

		try { await Api.DeleteAsync(route.Name); }
		catch (Exception e)
		{
			Host.Ui(() => { Busy.Remove(route.Name); Host.Top?.Redraw(); });
			await Kit.Failure(Root, WebhookWords.DeleteFail(route.Name), PagesRest.Reason(e));
			return;
		}

		Host.Ui(() =>
		{
			Busy.Remove(route.Name);
			// The row is removed locally at once; the Reload below then replaces the list with the
			// gateway's.
			Routes = Routes.Where(r => r.Name != route.Name).ToList();
			// Whatever was open from here, so Back does not land on a route that no longer exists.
			then?.Invoke();
			Host.Hud("Webhook Deleted");
			Reload();
			Host.Top?.Redraw();
		});
	}

	// ——— Building —————————————————————————————————————————————————————

	enum Phase { Loading, Loaded, Failed }
	Phase _phase;
	string? _failure;

	void Link(string url) => Redraw();

	void NewWebhookClicked(object sender, RoutedEventArgs _) => NewWebhookDialog.ShowAsync(this);

	public override UIElement Build()
	{
		if (_phase == Phase.Loading) return Kit.Loading("Loading webhooks…", Reload);
		if (_phase == Phase.Failed) return Kit.Error("Couldn’t Load Webhooks", _failure, Reload);

		// The full-screen empty state appears only with the receiver on, no routes and no restart
		// notice; otherwise the smaller hint card below stands in for it.
		if (ReceiverOn && Routes.Count == 0 && !ShowsRestartNotice)
		{
			var actions = new List<Button>();
			if (CanCreate)
			{
				var np = Kit.Push("New Webhook…", () => { NewWebhookDialog.ShowAsync(this); }, accent: true);
				np.IsEnabled = Host.Online;
				AutomationProperties.SetAutomationId(np, "webhooks.empty.new");
				actions.Add(np);
			}
			return Kit.State("\uE71B", "No Webhooks Yet", "A webhook lets another service start a bot.", actions.ToArray());
		}

		var col = Kit.Column(out var panel, width: 680d);

		if (!ReceiverOn)
		{
			// A switch on a webhook has nothing to toggle until the platform exists.
			var receiver = new StackPanel { Spacing = 6 };
			var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			head.Children.Add(new FontIcon { Glyph = "\uE945", FontSize = 14, Foreground = Kit.Orange });
			head.Children.Add(Kit.Text("Webhook Receiver Is Off", 15, bold: true));
			receiver.Children.Add(head);
			receiver.Children.Add(Kit.Text("Turn it on to let other services send events to your bots.", 13, Kit.Secondary));
			AutomationProperties.SetAutomationId(receiver, "webhooks.receiver-off");

			var turnOn = Kit.Push(Enabling ? "Turning On…" : "Turn On Webhooks", () => { _ = TurnOn(); }, accent: true);
			turnOn.IsEnabled = CanWrite && !Enabling;
			turnOn.HorizontalAlignment = HorizontalAlignment.Left;
			turnOn.Margin = new Thickness(0, 6, 0, 0);
			AutomationProperties.SetAutomationId(turnOn, "webhooks.turn-on");
			receiver.Children.Add(turnOn);
			panel.Children.Add(Kit.Card(Kit.Row(receiver)));

			if (!Host.Online)
				panel.Children.Add(Kit.Footer("You can change this once your gateway is back."));
			panel.Children.Add(new Border { Height = 16 });
		}

		if (ShowsRestartNotice)
		{
			// Marked done only when the last run succeeded and RestartNeeded has been cleared.
			var restartDone = Restart.Current is GatewayActionRun.Phase.Finished { Ok: true } && !RestartNeeded;
			panel.Children.Add(Kit.RestartNotice(
				"Webhooks are enabled, but the gateway still needs a restart before the receiver can come online.",
				Restart, CanWrite, () => { _ = AskRestart(); }, onlyProgress: restartDone));
			panel.Children.Add(new Border { Height = 16 });
		}

		if (ReceiverOn && Routes.Count == 0)
		{
			var hint = new StackPanel { Spacing = 3 };
			hint.Children.Add(Kit.Text("No Webhooks Yet", 14));
			hint.Children.Add(Kit.Text("A webhook lets another service start a bot.", 13, Kit.Secondary));
			panel.Children.Add(Kit.Card(Kit.Row(hint)));
		}

		if (Routes.Count > 0)
		{
			var shown = Routes.Where(r => r.Matches(_search.Query)).ToList();
			// Returns early, so when the search matches nothing the footer is left out.
			if (shown.Count == 0) { panel.Children.Add(Kit.SearchMiss(_search.Query)); return col; }

			var label = Kit.SectionLabel("");
			label.Inlines.Add(new Run { Text = "Webhooks " });
			label.Inlines.Add(new Run
			{
				Text = Routes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
				Foreground = Kit.Secondary,
				FontWeight = FontWeights.Normal
			});
			panel.Children.Add(label);
			panel.Children.Add(Kit.Card(shown.Select(RowView).ToArray()));
			panel.Children.Add(Kit.Footer(Host.Online
				? "Changes take effect right away once the receiver is running. A webhook that is off rejects incoming events."
				: "You can change this once your gateway is back."));
		}

		return col;
	}

	/// <summary>
	/// A webhook's row: the name, its summary and description, and a switch for whether it is on.
	///
	/// The context menu copies the address and, when changes are possible, deletes the webhook.
	/// </summary>
	UIElement RowView(WebhookRoute route)
	{
		var body = new StackPanel { Spacing = 3 };
		body.Children.Add(Kit.Text(route.Name, 14));
		var subtitle = Kit.Text(route.Summary, 13, Kit.Secondary, maxLines: 2);
		AutomationProperties.SetName(subtitle, route.SpokenSummary);
		body.Children.Add(subtitle);
		if (route.Description.Length > 0) body.Children.Add(Kit.Text(route.Description, 12, Kit.Secondary, maxLines: 2));

		var link = Kit.LinkRow(body, () => Host.Push(new WebhookDetail(this, route.Name)), name: route.Name);
		link.Padding = new Thickness(14, 8, 4, 8);
		AutomationProperties.SetHelpText(link, "Opens the webhook");
		AutomationProperties.SetAutomationId(link, "webhooks.row." + route.Name);

		// The switch sits beside the row's button, not inside it, so it has to be hit directly and pressing
		// it does not open the webhook.
		var toggle = new ToggleSwitch
		{
			IsOn = route.Enabled, OnContent = "", OffContent = "",
			MinWidth = 0, Margin = new Thickness(0, 0, 4, 0),
			IsEnabled = CanWrite && !Busy.Contains(route.Name),
			VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetName(toggle, route.Name);
		AutomationProperties.SetAutomationId(toggle, "webhooks.switch." + route.Name);
		// Only a switch that differs from the value the row was built with calls SetEnabled, which
		// ignores it again if the route already holds that value or is busy.
		toggle.Toggled += (_, _) => { if (toggle.IsOn != route.Enabled) _ = SetEnabled(route.Name, toggle.IsOn); };

		var row = new Grid();
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.Children.Add(link);
		Grid.SetColumn(toggle, 1);
		row.Children.Add(toggle);

		var flyout = new MenuFlyout();
		var copy = new MenuFlyoutItem { Text = "Copy URL", Icon = new FontIcon { Glyph = "\uE8C8" } };
		copy.Click += (_, _) => CopyUrl(route);
		flyout.Items.Add(copy);
		if (CanWrite)
		{
			var del = new MenuFlyoutItem { Text = "Delete", Icon = new FontIcon { Glyph = "\uE74D" } };
			del.Click += (_, _) => _ = AskDelete(route);
			flyout.Items.Add(del);
		}
		row.ContextFlyout = flyout;

		return row;
	}
}
