using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Taltedex.Core.Capabilities;

namespace IxdaZo.Features.Capabilities;

// ManagedScreens, which are the Quavavan connectors.
//
// A connector either works or it doesn't, and a person shouldn't have to say the word OAuth to switch one on: you open the app, tell Taltedex
// to connect, a browser tab appears, and when you say Done the tool works. That shape leaves little to decide, so this screen is short.

// ---------------------------------------------------------
// A managed app
//
// The state is written out and the one thing to do about it sits under the heading. A sign-in that is waiting can open its link again, so a tile
// that failed to open a browser tab can be tried again without restarting anything.
// ---------------------------------------------------------

internal sealed class ManagedAppScreen : Screen
{
	/// <summary>
	/// The app is looked up again on each use rather than stored, so a catalog reload is reflected
	/// on the next render.
	/// </summary>
	private CapabilitiesModel Cap;
	private string _slug;

	private ConnectorToolsResult _tools;
	private string _toolsError;
	private bool _toolsRead;
	private string _search;

	public ManagedAppScreen(CapabilitiesModel model, string slug)
	{
		Cap    = model;
		_slug  = slug;
		_search = "";
	}

	/// <summary>
	/// The fallback title comes from the slug, so the heading still reads while the app is missing
	/// from the catalog.
	/// </summary>
	public override string Title => App?.Name ?? ManagedWire.Title(_slug);

	private ManagedApp App => Cap.Managed?.App(_slug);

	public override System.Collections.Generic.IEnumerable<MenuFlyoutItemBase> Menu()
	{
		// Refresh reloads the catalog and also asks for a fresh tool list, not the one already
		// held.
		yield return Kit.Item("Refresh", "\uE72C",  () => { Cap.ReloadManaged(); _ = ReadTools(refresh: true); });
		// Captured once so Disconnect acts on the app that was shown when the menu was built.
		var a = App;
		if (a is { Connected: true } && !Cap.ReadOnly)
			yield return Kit.Item("Disconnect…", "\uE8D8", () => Disconnect(a));
	}

	/// <summary>
	/// Subscribing here and unsubscribing in Hidden keeps one Render handler per showing. The tool
	/// list is read only on the first showing that finds a managed model.
	/// </summary>
	public override void Shown()
	{
		Cap.Changed += Render;
		if (!_toolsRead) _ = ReadTools(refresh: false);
	}

	public override void Hidden() => Cap.Changed -= Render;

	// ---------------------------------------------------------
	// Reading
	// ---------------------------------------------------------

	private async Task ReadTools(bool refresh)
	{
		var m = Cap.Managed;
		// With no managed model, _toolsRead stays false, so the next Shown tries again.
		if (m is null) return;
		// Set before the await so a second Shown during the read does not start another one.
		_toolsRead = true;
		// A failure leaves any earlier _tools in place, and Tools checks _tools before the error,
		// so a previously read list stays on screen.
		try    { _tools = await m.Api.ToolsAsync(_slug, refresh, m.Profile); _toolsError = null; }
		catch (System.Exception e) { _toolsError = ConnectorFailure.From(e).Words("Tool list unavailable."); }
		Render();
	}

	private async void Disconnect(ManagedApp app)
	{
		if (await Kit.Confirm(Root!, $"Disconnect {app.Name}?",
		     "Taltedex stops acting as this account. You can connect again at any time.",
		     "Disconnect", destructive: true) is false)
			return;
		// Accounts are copied first so the loop does not walk the collection while removals run.
		// Removals are awaited one at a time.
		foreach (var a in System.Linq.Enumerable.ToList(app.Accounts)) await Cap.ManagedRemove(a);
	}

	public override void Build(StackPanel page)
	{
		var app = App;
		if (app is null)
		{
			page.Children.Add(Kit.Plain("This app is no longer in the catalog.", true));
			return;
		}

		var waiting = Cap.Managed?.Waiting(_slug) ?? false;
		page.Children.Add(Kit.Header(app.Name,
			logo: Kit.Logo(app.LogoUrl, app.Name, 56),
			chip: (waiting ? "Connecting" : app.StateWord, app.Tone(waiting)),
			subtitle: "Managed by Quavavan",
			detail: app.Description));

		var operation = Cap.Managed?.OperationFor(_slug);
		var busy = Cap.ManagedBusy.Contains(_slug);
		var actions = new List<UIElement>();

		// Waiting with no operation falls through to no action at all, because the last branch
		// also requires not waiting.
		if (waiting && operation is not null)
		{
			// Exactly two things: wait, or stop waiting. Nothing else on this tile can help, so nothing else is offered.
			var row = new StackPanel { Spacing = 8 };
			row.Children.Add(Kit.Text("Finish the sign-in in your browser.", 14));

			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			if (operation.Link is { } link)
				buttons.Children.Add(Kit.Button("Open the Link Again", () => Cap.OpenManagedLink(link, _slug)));
			buttons.Children.Add(Kit.Button("Stop Waiting", () => Cap.ManagedStopWaiting(_slug)));
			row.Children.Add(buttons);
			actions.Add(Kit.Pad(row, 10));
		}
		else if ((operation?.Target(_slug) is { State: ConnectionTargetState.Failed or ConnectionTargetState.Expired } stopped
		           && operation!.Settled && app!.State != ManagedState.Connected))
		{
			// After a failed or expired attempt, the person gets an explanation and one action that actually helps (starting over), rather than a disabled button and a vague
			// state. The reason is the server's own words. Once the app is connected a stale attempt is no longer news.
			var note = new StackPanel { Spacing = 6 };
			note.Children.Add(Kit.Text(stopped.State == ConnectionTargetState.Expired
				? "The sign-in link expired." : "The sign-in did not finish.", 14, bold: true));
			// The server's detail wins whenever it is non-empty; the fixed wording covers an empty
			// one.
			note.Children.Add(Kit.Text(
				stopped.Detail.Length > 0 ? stopped.Detail
				: stopped.State == ConnectionTargetState.Expired
					? "Links stay open for a short while. Start again to get a new one."
					: "Nothing was connected.", 13, secondary: true));
			note.Children.Add(Kit.Also(Kit.Button(busy ? "Starting…" : "Try Again", () => Cap.ManagedConnect(_slug, reauthorize: true), false, !busy),
				b => b.HorizontalAlignment = HorizontalAlignment.Left));
			actions.Add(Kit.Pad(note, 10));
		}
		else if (app.Verb is { } verb && !Cap.ReadOnly && !waiting)
		{
			if (app.Reason is { } reason) actions.Add(Kit.Plain(reason, true));

			// While busy, only Connect changes its label; other verbs keep their title and are
			// just disabled.
			var button = new Button { Content = Kit.Text(busy && verb == ManagedVerb.Connect ? "Opening sign-in…" : ManagedApp.VerbTitle(verb),
				14, bold: true), Style = Kit.Res<Style>("AccentButtonStyle"),
				HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = !busy };
			button.Click += (_, _) =>
			{
				switch (verb)
				{
					case ManagedVerb.StopWaiting: Cap.ManagedStopWaiting(_slug); break;
					case ManagedVerb.Enable:      Cap.ManagedSetEnabled(_slug, true); break;
					default:
						// Connect and every other verb end up here. Anything but Connect
						// reauthorizes, reusing the first account's connection id, or null when
						// there are no accounts.
						Cap.ManagedConnect(_slug, reauthorize: verb != ManagedVerb.Connect, connectionId: app.Accounts.FirstOrDefault()?.ConnectionId);
						break;
				}
			};
			actions.Add(Kit.Pad(button, 10));
		}

		var note2 = Cap.ManagedNotices.GetValueOrDefault(_slug);
		if (note2 is not null) actions.Add(Kit.Notice(note2, "\uE7BA", Kit.Caution));

		// The section is added only when there is a prompt or notice, so a settled app shows none.
		if (actions.Count > 0) page.Children.Add(Kit.Section(null, actions));

		if (app.Connected || app.State == ManagedState.Disabled)
		{
			// Switching off is the one thing a person should always be able to do, unless the organisation made the call. The note says who made that call.
			var lockable = !Cap.ReadOnly && Cap.Managed?.PolicyFailure is null && Cap.Managed?.Policy.MemberRevision is not null;
			var locked   = !app.OrgLocked && lockable;
			var note3 = app.OrgLocked ? $"Your organisation turned {app.Name} off."
				: Cap.Managed?.PolicyFailure is { } f ? f.Words("Rules cannot be changed right now.")
				: Cap.ReadOnly ? "This gateway is read-only."
				: "Follows the Quavavan account " + Cap.BotName + " is signed in with. Bots on the same account share it.";

			page.Children.Add(Kit.Section(null,
				[Kit.SwitchRow($"Taltedex can use {app.Name}", app.Enabled && !app.OrgLocked,
					on => Cap.ManagedSetEnabled(_slug, on), locked && !busy)],
				note3));
		}

		if (app.Accounts.Count > 0)
		{
			var rows = System.Linq.Enumerable.Select(app.Accounts, a =>
			{
				// Status words take precedence; the label is shown only when it differs from the
				// name.
				var others = a.StatusWords ?? (a.Label != a.Name ? a.Label : null);
				UIElement remove = Cap.ReadOnly ? null
					: Kit.Also(Kit.Button("Disconnect", async () =>
					  { if (await Kit.Confirm(Root!, AccountWords.RemoveTitle(app.Name, a.Name),
					      "Taltedex stops acting as this account. Your other accounts stay connected.",
					      "Remove", destructive: true)) await Cap.ManagedRemove(a); }),
					  x => x.Foreground = Kit.Critical);
				return (UIElement)Kit.Row(a.Name, others, trailing: remove,
					accent: a.NeedsReconnect ? Kit.Caution : null);
			});
			page.Children.Add(Kit.Section(app.Accounts.Count == 1 ? "Account" : "Accounts", rows.ToList()));
		}

		Tools(page, app);
	}

	// ---------------------------------------------------------
	// Tools
	//
	// Short, and reworded: connector, scope, profile and refresh do not appear. A badge has to explain itself, so these say what a
	// tool does rather than which firewall class it is filed under.
	// ---------------------------------------------------------

	private void Tools(StackPanel page, ManagedApp app)
	{
		var rows = new List<UIElement>();

		if (_tools is { } r)
		{
			if (r.Tools.Count > 8)
			{
				var box = new TextBox { PlaceholderText = $"Search {r.Tools.Count} tools", Text = _search };
				// Render rebuilds this box with Text = _search. The comparison stops that from
				// triggering another render.
				box.TextChanged += (_, _) => { if (_search != box.Text) { _search = box.Text; Render(); } };
				rows.Add(Kit.Pad(box, 8));
			}

			var q = _search.Trim();
			// Deprecated tools are always hidden, so an app with only deprecated tools reports no
			// match even with an empty search.
			var shown = r.Tools.Where(t => !t.Deprecated && (q.Length == 0
				|| t.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase)
				|| t.Description.Contains(q, System.StringComparison.OrdinalIgnoreCase))).ToList();

			if (shown.Count == 0)
				rows.Add(Kit.Plain(r.Tools.Count == 0 ? app.Name + " brings no tools." : "No tool matches these filters.", true));

			var off = new System.Collections.Generic.HashSet<string>(app.DisabledTools);
			// With no managed model there is no policy, so no tool counts as org-locked.
			var orgLocked = Cap.Managed?.Policy.OrgLockedTools(_slug, r.Tools) ?? new System.Collections.Generic.HashSet<string>();

			// Inserted at index 0 so the organisation notice sits above the search box.
			if (orgLocked.Count > 0)
				rows.Insert(0, Kit.Row($"Your organisation turned {orgLocked.Count} tool{(orgLocked.Count == 1 ? "" : "s")} off.",
					trailing: Kit.Button("Open the Connectors Admin", () => Kit.Open("https://portal.connectors.example/connectors"))));

			foreach (var t in shown)
			{
				var word = Kit.Text(ManagedToolWords.Facet(t.Facet), 11, false, true, false,
					t.Facet == "destructive" ? Kit.Critical : Kit.Secondary);
				ToolTipService.SetToolTip(word, ManagedToolWords.FacetLong(t.Facet));

				var end = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
				end.Children.Add(word);
				if (off.Contains(t.Slug) || orgLocked.Contains(t.Slug))
					end.Children.Add(Kit.Text("Off", 13, secondary: true));

				rows.Add(Kit.Row(t.Name, t.Description, trailing: end));
			}
		}
		else if (_toolsError is { } te)
		{
			rows.Add(Kit.Plain(te, true));
		}
		else rows.Add(Kit.Busy("Reading the tool list"));

		// Footer order: disabled-but-connected first, then a stale list, then the default.
		var note = app.State == ManagedState.Disabled && app.Connected
			? "Turn " + app.Name + " on to change its tools."
			: _tools?.Stale == true ? "Sign in to read the latest tool list."
			: "Quavavan apps follow your account, not the bot.";

		page.Children.Add(Kit.Section(app.Connected ? "What Taltedex May Do with " + app.Name : "What Taltedex Could Do Once You Connect",
			rows, footer: note));
	}

}
