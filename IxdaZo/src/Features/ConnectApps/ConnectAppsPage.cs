/*
 * Drives a drawer that walks from the Composio setup or home screen into bots, categories, the
 * whole catalogue, one app, one account and an app's action list. Navigation is a stack of Route
 * records: Push and GoBack change it, OnEnterRoute resets the fields the new route reads and
 * starts its loads, and Render clears the column and rebuilds it for the route on top. Loads run
 * fire-and-forget, write page fields and then call Render. The shared search box is routed by the
 * top route, and allAppsGen throws away answers that arrive after a newer search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxdaZo.Controls;
using IxdaZo.Features.Capabilities;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Composio;
using Taltedex.Core.Model;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace IxdaZo.Features.ConnectApps;

public sealed partial class ConnectAppsPage : Page, IKeyRefreshing
{
	// MARK: - navigation

	/// <summary>The route on top of the stack.</summary>
	private Route Top => stack[^1];

	/// <summary>
	/// OnEnterRoute runs before Render so that the first build of the new route already sees its
	/// reset fields and its started loads. The scroll jumps to the top because the new page has
	/// nothing to do with the old one's offset.
	/// </summary>
	private void Push(Route route)
	{
		stack.Add(route);
		OnEnterRoute(route);
		scroll.ChangeView(null, 0, null, disableAnimation: true);
		Render();
	}

	private void GoBack()
	{
		// With only Root left there is nothing to pop, so Back leaves the drawer for the
		// capabilities page instead.
		if (stack.Count <= 1)
		{
			Navigator.Open("capabilities");
			return;
		}

		// Leaving drops out of the connect wait (the browser window is left alone).
		if (Top is Route.AppDetail) { model?.CancelConnect(); }
		// Popping happens after the cancel, because the check above needs the app page still on
		// top.
		stack.RemoveAt(stack.Count - 1);
		// Coming back to the home screen re-reads its lists, so a connect or disconnect made
		// deeper in the stack shows up there.
		if (Top is Route.Root && model?.Phase == ComposioPhase.Ready) { _ = model.LoadHomeAsync(); }
		Render();
	}

	/// <summary>
	/// Each case resets the fields its builder reads, so a second visit never shows the first
	/// visit's filter, items, error or busy marks. Each case then starts that route's loads, and
	/// each load calls Render when it finishes.
	/// </summary>
	private void OnEnterRoute(Route route)
	{
		switch (route)
		{
			case Route.Category c:
				categoryFilter = "";
				categoryItems = null;
				categoryError = null;
				_ = LoadCategoryAsync(c.Value);
				break;
			case Route.AllApps:
				allAppsQuery = "";
				allAppsItems = null;
				// An empty cursor means "no further page", and BuildAllApps offers Show More only
				// when this is non-empty.
				allAppsNext = "";
				allAppsError = null;
				allAppsLoadingMore = false;
				_ = LoadAllAppsAsync(reset: true);
				break;
			case Route.AppDetail d:
				// This starts as the row's copy and is replaced by RefreshDetailToolkitAsync once
				// the catalogue answers. Render and RouteTitle prefer it over the copy held in the
				// route.
				detailToolkit = d.Toolkit;
				detailTools = null;
				disconnecting = false;
				disconnectError = null;
				askingPrompt = null;
				addingAccount = false;
				accountNotice = null;
				busyAccountId = null;
				// Make sure the created-date fallback is current, then ask the
				// gateway who's signed in to this app.
				model?.ReadIdentities();
				_ = LoadAppDetailAsync(d.Toolkit);
				break;
			case Route.AccountDetail a:
				accountNotice = null;
				disconnecting = false;
				busyAccountId = null;
				// Identities are fetched only for an account that is already in the cached account
				// list for this app, matched by its id. The last argument says whether that
				// account's identity is still missing from the cache.
				if (model?.AppAccounts.TryGetValue(a.Toolkit.Slug, out var listed) == true
					&& listed.FirstOrDefault(x => x.Id == a.AccountId) is { } fresh)
				    {
				        _ = model.LoadIdentitiesAsync(a.Toolkit.Slug, [fresh], !model.Identities.ContainsKey(fresh.Id));
				    }
				break;
			// The tools travel in the route itself, so only the filter needs resetting.
			case Route.Actions:
				actionsFilter = "";
				break;
		}
	}

	// MARK: - the search box

	private void OnSearchChanged(object sender, TextChangedEventArgs e)
	{
		// Only a person typing counts - ours writes the box when the drawer opens.
		if (suppressSearchEvent || model is null) { return; }
		// The same box serves four routes, so the route on top decides where the text goes.
		var text = search.Text;
		switch (Top)
		{
			case Route.Root: model.SetQuery(text); break;
			// The category filter is applied locally in BuildCategory, so one re-render is enough.
			case Route.Category: categoryFilter = text; Render(); break;
			case Route.AllApps:
				allAppsQuery = text;
				// The search runs on the server, so wait a beat between keys.
				var mine = ++allAppsGen;
				_ = Task.Run(async () =>
				{
					await Task.Delay(300);
					// The delay runs on a pool thread. The check and the load are sent back to the
					// UI thread, because they read page fields and touch controls.
					DispatcherQueue.TryEnqueue(() =>
					{
						// A newer keystroke (or a page change) has taken over since.
						if (mine == allAppsGen) { _ = LoadAllAppsAsync(reset: true); }
					});
				});
				break;
			case Route.Actions: actionsFilter = text; Render(); break;
		}
	}

	// MARK: - rendering

	private void Render()
	{
		// A null model means the page has been navigated away from, and every builder assumes a
		// model is present.
		if (model is null || AppShutdown.Stopping) { return; }
		UpdateChrome();
		// The offset is captured before the column is emptied, so a re-render of the same route,
		// such as a load finishing, keeps the reader's place.
		var saved = scroll.VerticalOffset;
		UiTree.ClearPanel(column);

		switch (Top)
		{
			case Route.Root:
				BuildRoot();
				break;
			case Route.Bots:
				BuildBots();
				break;
			case Route.Category c:
				BuildCategory(c.Value);
				break;
			case Route.AllApps:
				BuildAllApps();
				break;
			case Route.AppDetail d:
				// Use the copy loaded with the page, not the one the row came
				// from, so the page that's loading one moment is its real state.
				BuildAppDetail(detailToolkit ?? d.Toolkit);
				break;
			case Route.AccountDetail a:
				// detailToolkit was set when the app page beneath this one was entered, so the
				// account page shows the freshest copy of the app too.
				BuildAccountDetail(detailToolkit ?? a.Toolkit, a.AccountId);
				break;
			case Route.Actions act:
				BuildActions(act.Tools);
				break;
		}

		// Size at the new width now, so the offset we restore is truthful.
		scroll.UpdateLayout();
		// For Push this restores whatever offset was current when Render began.
		scroll.ChangeView(null, saved, null, disableAnimation: true);
	}

	private void UpdateChrome()
	{
		// The back label names the route underneath. At the root it names the page that GoBack
		// opens.
		backWords.Text = stack.Count > 1 ? RouteTitle(stack[^2]) : "Capabilities";
		title.Text = RouteTitle(Top);
		// The account menu belongs only to the home screen.
		moreBtn.Visibility = Top is Route.Root ? Visibility.Visible : Visibility.Collapsed;

		string? prompt = null;
		var value = "";
		switch (Top)
		{
			// The home screen gets a search box only once the model is Ready. Setup, loading and
			// failure leave the prompt null, which hides the box.
			case Route.Root when model?.Phase == ComposioPhase.Ready:
				prompt = "Search apps"; value = model.Query; break;
			case Route.Category c:
				prompt = "Search " + c.Value.Title; value = categoryFilter; break;
			case Route.AllApps:
				prompt = "Search apps"; value = allAppsQuery; break;
			case Route.Actions:
				prompt = "Search actions"; value = actionsFilter; break;
		}

		// The flag makes OnSearchChanged ignore the TextChanged raised by the writes below.
		suppressSearchEvent = true;
		search.Visibility = prompt is null ? Visibility.Collapsed : Visibility.Visible;
		search.PlaceholderText = prompt ?? "";
		// Writing Text fires TextChanged, so only write when the route
		// actually carries a different query.
		if (search.Text != value) { search.Text = value; }
		AutomationProperties.SetName(search, prompt ?? "Search");
		suppressSearchEvent = false;
	}

	private string RouteTitle(Route route) => route switch
	{
		Route.Root => "Composio",
		Route.Bots => "Bots",
		Route.Category c => c.Value.Title,
		Route.AllApps => "All Apps",
		Route.AppDetail d => (detailToolkit ?? d.Toolkit).Name,
		Route.AccountDetail => "Account",
		Route.Actions act => act.AppName + " Actions",
		_ => "Composio",
	};

	/// <summary>
	/// The page's own menu: which key is in use, and how to reach
	/// Composio - plus, once there's a key to take away, removing it.
	/// </summary>
	private void ShowAccountMenu()
	{
		// The menu is rebuilt on every click, so it reflects the current phase.
		if (model is null) { return; }
		var menu = new MenuFlyout();
		if (model.Phase == ComposioPhase.Ready)
		{
			// Say which key is in use - never the key itself.
			var last = model.Keys.Status(model.AccountId).Item2 ?? "";
			var saved = last.Length == 0 ? "Composio Key — Saved on this PC" : "Composio Key — •••• " + last;
			// A disabled item with an empty action serves as a label.
			menu.Items.Add(Kit.Item(saved, "\uE8D7", static () => { }, enabled: false));
			menu.Items.Add(Kit.Item("Open Composio", "\uE8A7",
				() => Kit.Open(ComposioSignIn.Dashboard.ToString())));
			menu.Items.Add(new MenuFlyoutSeparator());

			menu.Items.Add(Kit.Item("Remove Composio", "\uE711",
				() => _ = ConfirmRemoveComposioAsync()));
		}
		else
		{
			menu.Items.Add(Kit.Item("Open Composio", "\uE8A7",
				() => Kit.Open(ComposioSignIn.Dashboard.ToString())));
		}

		menu.ShowAt(moreBtn);
	}

	/// <summary>
	/// Asks first, then turns the integration off. Connected apps stay
	/// signed in, so putting it back on later picks up where it left off.
	/// </summary>
	private async Task ConfirmRemoveComposioAsync()
	{
		// The model is checked again after the dialog, because leaving the page while the dialog
		// is open disposes the model and sets the field to null.
		if (model is null) { return; }
		var yes = await Kit.Confirm(XamlRoot, "Remove Composio?",
			"Your bots lose these apps, and this PC forgets the key. Connected accounts stay in your Composio project.",
			"Remove");
		if (!yes || model is null) { return; }

		await model.RemoveAsync();
		// The stack is rebuilt with only Root, because routes below it described apps and accounts
		// under the removed key.
		stack.Clear();
		stack.Add(new Route.Root());
		Render();
	}

	private void BuildRoot()
	{
		// The local copy reads the field once and asserts it is non-null; Render only runs with a
		// model.
		var model = this.model!;
		switch (model.Phase)
		{
			case ComposioPhase.Loading:
				column.Children.Add(Kit.Section(null, [Kit.Busy("Loading…")]));
				break;
			case ComposioPhase.Setup:
				BuildSetup(model);
				break;
			case ComposioPhase.Ready:
				BuildHome(model);
				break;
			case ComposioPhase.Failed:
				// In the Failed phase FailedReason is taken as set. Retry runs the whole
				// StartAsync again.
				column.Children.Add(Kit.LoadError("Couldn’t Load Composio", model.FailedReason!, () => _ = model.StartAsync()));
				break;
		}
	}

	/// <summary>
	/// Before a key is accepted, the setup card is the whole drawer.
	/// </summary>
	private void BuildSetup(ComposioModel model)
	{
		// The setup screen is the whole drawer: hero logos, headline, an optional gateway-key
		// button, the key box, Continue, and a sign-up row.
		var panel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(12, 16, 12, 16) };
		var logos = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
		foreach (var heroSlug in ComposioCatalog.Hero)
		    {
		        // Hero entries have only a slug, so it also serves as the name, and an empty logo
		        // lets the mark come from the slug.
		        logos.Children.Add(AppLogo(heroSlug, heroSlug, "", 44));
		    }
		panel.Children.Add(logos);

		var headline = Kit.Text("Let your bots use your apps", 20, bold: true);
		headline.HorizontalTextAlignment = TextAlignment.Center;
		panel.Children.Add(headline);

		var body = Kit.Text("All it takes is your Composio API key. Paste it to connect Gmail, Calendar, GitHub and hundreds more, then choose which bots can use them.", 13, secondary: true);
		body.HorizontalTextAlignment = TextAlignment.Center;
		panel.Children.Add(body);
		column.Children.Add(panel);

		// The gateway shortcut exists only when the model found a gateway key profile.
		if (model.GatewayKeyProfile is not null)
		{
			var button = Kit.Button(
				model.SettingUp ? "Setting Up…" : "Use the Key on Your Gateway",
				() =>
				{
					// The flag records that the current setup attempt used the gateway key. The
					// shared notice is then shown under the gateway button instead of under the
					// key box. The call passes null rather than the draft.
					triedGatewayKey = true;
					pasteNotice = null;
					_ = model.SetUpAsync(null);
				},
				true,
				!model.SettingUp
			);
			AutomationProperties.SetAutomationId(button, "connect-apps.use-gateway-key");
			button.HorizontalAlignment = HorizontalAlignment.Center;
			column.Children.Add(Kit.Section(null, [Kit.Pad(button, 12)], "Your gateway already has a Composio key. To use a different one, paste it below."));
			// The error shows here only when the last attempt was the gateway one.
			if (triedGatewayKey && model.SetupNotice is { } gatewayError)
			{
				column.Children.Add(NoticeCard(gatewayError, "connect-apps.notice"));
			}
		}

		// Paste fills the box.
		var row = new Grid { ColumnSpacing = 10 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// Every Render rebuilds this box. Seeding it from setupKeyDraft, and writing each change
		// back, keeps the typed key across rebuilds.
		var pwd = new PasswordBox { PlaceholderText = "Composio API key", Password = setupKeyDraft };
		AutomationProperties.SetName(pwd, "Composio API key");
		AutomationProperties.SetAutomationId(pwd, "connect-apps.key");
		pwd.PasswordChanged += (_, _) => setupKeyDraft = pwd.Password;
		pwd.KeyDown += (_, args) =>
		{
			// Enter submits only a non-blank draft and only while no setup is running, so repeated
			// Enter presses do not start overlapping checks.
			if (args.Key == VirtualKey.Enter && !string.IsNullOrWhiteSpace(setupKeyDraft) && !model.SettingUp)
			{
				triedGatewayKey = false; _ = model.SetUpAsync(setupKeyDraft);
			}
		};
		row.Children.Add(pwd);

		var paste = Kit.Button("Paste", () => _ = PasteKeyAsync(model, pwd));
		AutomationProperties.SetAutomationId(paste, "connect-apps.paste");
		Grid.SetColumn(paste, 1);
		row.Children.Add(paste);

		column.Children.Add(Kit.Section("Your Composio API Key", [Kit.Pad(row, 10)]));
		// The notice shows once. After a gateway attempt it already appeared under the gateway
		// button, so here it is dropped and only a paste notice can show. Otherwise the model's
		// notice wins over the paste notice.
		var shownNotice = model.GatewayKeyProfile is not null && triedGatewayKey ? null : model.SetupNotice;
		shownNotice ??= pasteNotice;
		if (shownNotice is { } notice)
		{
			column.Children.Add(NoticeCard(notice, "connect-apps.notice"));
		}

		// The label and the enabled state both follow SettingUp, so the button greys out for as
		// long as the key check runs.
		var continueButton = Kit.Button(
			model.SettingUp ? "Checking your key…" : "Continue",
			() =>
			{
				triedGatewayKey = false;
				_ = model.SetUpAsync(setupKeyDraft);
			},
			true,
			!model.SettingUp
		);
		AutomationProperties.SetAutomationId(continueButton, "connect-apps.continue");
		continueButton.HorizontalAlignment = HorizontalAlignment.Right;
		column.Children.Add(Kit.Section(null,
			[Kit.Pad(continueButton, 10)], "Your key stays encrypted on this PC (Windows Credential Locker). Nothing changes on your gateway until you turn on a bot."));

		var open = Kit.RowAction("Open", () => Kit.Open(ComposioSignIn.Dashboard.ToString()));
		AutomationProperties.SetAutomationId(open, "connect-apps.open-composio");
		column.Children.Add(Kit.Section(null,
			[Kit.Row("Don’t have a key?", "Composio is free. Sign up, then copy a key from Settings › API Keys.", null, open)]));
	}

	/// <summary>
	/// Pasting counts as the user acting, so both setup notices and the gateway flag are cleared
	/// before the clipboard is read.
	/// </summary>
	private async Task PasteKeyAsync(ComposioModel model, PasswordBox pwd)
	{
		// A shown error stays until someone does something - pasting is that.
		model.SetupNotice = null;
		triedGatewayKey = false;
		var text = await Kit.Paste();
		// A blank or whitespace clipboard leaves the draft alone and shows a non-error notice
		// instead.
		if (string.IsNullOrWhiteSpace(text))
		{
			pasteNotice = new ComposioNotice("Nothing to Paste", "Copy your key in Composio first, then click Paste.", false);
			Render();
			return;
		}

		pasteNotice = null;
		// The key is trimmed, because copied keys often carry stray spaces or line breaks.
		setupKeyDraft = text.Trim();
		// Setting the box fires PasswordChanged, which writes the same value back into the draft.
		// The Render below rebuilds the box from the draft anyway.
		pwd.Password = setupKeyDraft;
		Render();
	}

	/// <summary>
	/// The order of sections is fixed: summary, bots row, load error, Connected, Popular, Browse. A
	/// non-blank query replaces all of them with search results.
	/// </summary>
	private void BuildHome(ComposioModel model)
	{
		// With something typed, the whole screen is the answer.
		if (!string.IsNullOrWhiteSpace(model.Query)) { BuildSearchResults(model); return; }

		// "None connected yet" is the success case - never an error banner.
		var connectedApps = model.Connected;
		// A null list has not loaded yet and shows a placeholder. An empty list is a real answer
		// and gets the first-app intro.
		if (connectedApps is not null)
		{
			if (connectedApps.Count == 0)
			{
				var intro = new StackPanel { Spacing = 4 };
				intro.Children.Add(Kit.Text("Connect your first app", 16, bold: true));
				intro.Children.Add(Kit.Text("Click an app below to sign in to it. Then choose which bots can use it.", 13, secondary: true));
				column.Children.Add(Kit.Section(null, [Kit.Pad(intro, 12)]));
			}
			else
			{
				var summary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
				var faces = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
				// At most three logos, followed by the full count. For example, five apps show
				// three faces and "5 apps connected".
				foreach (var t in connectedApps.Take(3))
				    {
				        faces.Children.Add(AppLogo(t.Slug, t.Name, t.Logo, 28));
				    }
				summary.Children.Add(faces);
				summary.Children.Add(Kit.Text(connectedApps.Count == 1 ? "1 app connected" : $"{connectedApps.Count} apps connected", 15, bold: true));
				var headerRow = Kit.Pad(summary, 10);
				AutomationProperties.SetAutomationId(headerRow, "connect-apps.count");
				column.Children.Add(Kit.Section(null, [headerRow]));
			}
		}
		else
		{
			column.Children.Add(Kit.Skeletons(1, null));
		}

		// Bots that can't take the drawer yet say what needs doing - the row
		// takes the accent when one of them needs attention.
		var (rowTitle, rowDetail, needsAttention) = model.BotsRowWords;
		var botsList = model.OnBots;
		UIElement botsTile;
		// With no bots on, a plus tile stands in for the heads.
		if (botsList.Count == 0) { botsTile = Kit.Tile("\uE710", 30); }
		else
		{
			var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
			foreach (var b in botsList.Take(3)) { strip.Children.Add(new BotHead { Bot = b, Width = 26, Height = 26 }); }
			botsTile = strip;
		}

		var botsRow = Kit.Row(rowTitle, rowDetail, botsTile, null,
			() => Push(new Route.Bots()), true, null, false,
			needsAttention ? Kit.Accent : null);
		AutomationProperties.SetAutomationId(botsRow, "connect-apps.bots-row");
		column.Children.Add(Kit.Section(null, [botsRow]));

		// A load error is shown, but the sections below are still built from whatever the model
		// holds.
		if (model.ConnectedError is { } connectedError)
		        {
		            column.Children.Add(Kit.LoadError("Couldn’t Load Your Apps", connectedError, () => _ = model.LoadHomeAsync()));
		        }

		// YOUR APPS - every app already signed in.
		if (model.Connected is { Count: > 0 } owned)
		        {
		            column.Children.Add(Kit.Section("Connected", owned.Select(t => ToolkitRow(t, connectedStyle: true))));
		        }
		else if (model.Connected is null)
		        {
		            column.Children.Add(Kit.Skeletons(2, "Connected"));
		        }

		// POPULAR - four to a row.
		if (model.Popular is null)
		        {
		            column.Children.Add(Kit.Skeletons(2, "Popular"));
		        }
		else if (model.PopularShown.Count == 0)
		        {
		            column.Children.Add(Kit.Section("Popular",
		                [Kit.Row("You’ve connected every popular app", "Find more under Browse.")]));
		        }
		else
		        {
		            var popularScopes = new Grid { ColumnSpacing = 10, RowSpacing = 10, Padding = new Thickness(12) };
		            for (var col = 0; col < 4; col++)
		            {
		                popularScopes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		            }

		            // The row count is the tile count divided by four, rounded up. For example,
		            // six tiles give (6+3)/4 = 2 rows, and tile index 5 goes to row 1, column 1.
		            var rows = (model.PopularShown.Count + 3) / 4;
		            for (var r = 0; r < rows; r++)
		            {
		                popularScopes.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		            }

		            for (var tileIndex = 0; tileIndex < model.PopularShown.Count; tileIndex++)
		            {
		                // The toolkit is declared inside the loop body, so each button's click
		                // handler captures its own app.
		                var toolkit = model.PopularShown[tileIndex];
		                var tile = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
		                tile.Children.Add(AppLogo(toolkit.Slug, toolkit.Name, toolkit.Logo, 40));

		                var caption = Kit.Text(toolkit.Name, 12, false, false, false);
		                caption.HorizontalTextAlignment = TextAlignment.Center;
		                tile.Children.Add(caption);
		                var button = new Button
		                {
		                    Content = tile,
		                    HorizontalAlignment = HorizontalAlignment.Stretch,
		                    Background = new SolidColorBrush(Colors.Transparent),
		                    BorderThickness = new Thickness(0),
		                    Padding = new Thickness(6, 10, 6, 10),
		                };
		                AutomationProperties.SetName(button, toolkit.Name);
		                AutomationProperties.SetAutomationId(button, "connect-app-tile-" + toolkit.Slug);
		                button.Click += (_, _) => Push(new Route.AppDetail(toolkit));
		                Grid.SetRow(button, tileIndex / 4);
		                Grid.SetColumn(button, tileIndex % 4);
		                popularScopes.Children.Add(button);
		            }
		            column.Children.Add(Kit.Section("Popular", [popularScopes]));
		        }

		// BROWSE - every category first, then one all-apps row.
		var browseRows = new List<UIElement>();
		// Categories keep the catalogue's order, and All Apps always comes last.
		foreach (var cat in ComposioCatalog.Categories)
		{
			var row = Kit.Row(cat.Title, null, ColorTile(cat.Glyph, cat.Color), null,
				() => Push(new Route.Category(cat)), true);
			AutomationProperties.SetAutomationId(row, "connect-category-" + cat.Id);
			browseRows.Add(row);
		}

		// The All Apps tile has an empty glyph on the fixed grey 0x636366.
		var allRow = Kit.Row("All Apps", null, ColorTile("", 0x63_63_66), null,
			() => Push(new Route.AllApps()), true);
		AutomationProperties.SetAutomationId(allRow, "connect-apps.all");
		browseRows.Add(allRow);

		column.Children.Add(Kit.Section("Browse", browseRows));
	}

	private void BuildSearchResults(ComposioModel model)
	{
		// A search error replaces the results completely. A null result list still loading shows
		// three placeholder rows.
		if (model.SearchError is { } searchError) { column.Children.Add(NoticeCard(new ComposioNotice("Couldn’t Search", searchError, true), null)); return; }
		if (model.Results is { } results)
		        {
		            if (results.Count == 0)
		            {
		                column.Children.Add(Kit.Section("Results",
		                    [Kit.Plain("No Results for “" + model.Query.Trim() + "”", secondary: true)]));
		            }
		            else
		            {
		                column.Children.Add(Kit.Section("Results", results.Select(t => ToolkitRow(t, connectedStyle: false))));
		            }
		        }
		else
		        {
		            column.Children.Add(Kit.Skeletons(3, "Results"));
		        }
	}

	/// <summary>
	/// One category is one call - its response lists every app in it -
	/// re-sorted into the category's own slug order. On a failure, say so
	/// rather than leaving a blank drawer.
	/// </summary>
	private async Task LoadCategoryAsync(ComposioCategory category)
	{
		// Without a session there is nothing to query, and the category stays on its placeholder.
		// The sign-in rules load alongside, without being awaited.
		if (this.model?.Session is not { } session) { return; }
		_ = model!.LoadSignInRulesAsync();
		try
		{
			// One request asks for exactly the category's slugs, up to 30, with an empty cursor
			// for the first page.
			var page = await model.Client.ToolkitsAsync(session.Id, "", category.Slugs, "", 30);
			// The dictionary maps each slug to its position in the category, and OrderBy sorts by
			// that position. Unknown slugs get 99 and land after every listed one. For example,
			// with slugs [gmail, slack], an answer of slack, gmail gives gmail 0 and slack 1.
			var order = category.Slugs.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i, StringComparer.Ordinal);
			categoryItems = [.. page.Items.OrderBy(t => order.GetValueOrDefault(t.Slug, 99))];
			categoryError = null;
		}
		catch (ComposioException ex) { categoryError = ex.Message; }
		Render();
	}

	private void BuildCategory(ComposioCategory category)
	{
		if (categoryError is not null)
		{
			column.Children.Add(Kit.LoadError("Couldn’t Load Apps", categoryError!, () => _ = LoadCategoryAsync(category)));
			return;
		}

		if (categoryItems is not { } items) { column.Children.Add(Kit.Skeletons(3, null)); return; }
		var filter = categoryFilter.Trim();
		// The model's Shown pass runs first. The typed filter is then a case-insensitive name
		// match in the current culture, and a blank filter keeps every app.
		var shown = (model?.Shown(items) ?? items)
			.Where(t => filter.Length == 0 || t.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
		// The empty message depends on whether a filter is typed: "No Apps" without one, "No
		// Results for …" with one.
		var rows = shown.Count > 0 ? shown.Select(t => ToolkitRow(t)).ToList() : [Kit.Plain(filter.Length == 0 ? "No Apps" : "No Results for “" + filter + "”", secondary: true)];
		column.Children.Add(Kit.Section(null, rows, "Click an app to see what your bots can do with it, then connect it."));
	}

	/// <summary>
	/// One page of the whole catalogue, in the order the gateway returns it.
	/// The server does the search. A failed page after some have loaded
	/// keeps what's there and offers Show More.
	/// </summary>
	private async Task LoadAllAppsAsync(bool reset)
	{
		if (this.model?.Session is not { } session) { return; }
		// A second Show More while a page is still out is ignored. A reset always goes through.
		if (!reset && allAppsLoadingMore) { return; }
		var mine = allAppsGen; // keys can land while this page is still out, so pin it here
		// A reset clears items, cursor and error, so Render shows placeholders. A Show More keeps
		// the list and marks the load in progress.
		if (reset) { allAppsItems = null; allAppsNext = ""; allAppsError = null; }
		else { allAppsLoadingMore = true; }
		Render();
		try
		{
			// A reset asks for the first page with an empty cursor. Show More passes the stored
			// cursor.
			var page = await model!.Client.ToolkitsAsync(session.Id, allAppsQuery.Trim(), null, reset ? "" : allAppsNext, 30);
			// A newer search has started since this request went out, so this answer is dropped.
			// Returning still runs the finally below.
			if (mine != allAppsGen) { return; }
			// Show More appends to a copy of the loaded list. Slugs already seen, compared
			// ordinally, are skipped, so an app repeated across pages is listed once.
			List<ComposioToolkit> shown = reset ? [] : [.. allAppsItems ?? []];
			var seen = shown.Select(t => t.Slug).ToHashSet(StringComparer.Ordinal);
			foreach (var t in page.Items)
			    if (seen.Add(t.Slug))
			    {
			        shown.Add(t);
			    }

			allAppsItems = shown;
			// The next cursor is stored for Show More, and an empty one ends paging.
			allAppsNext = page.Next;
		}
		catch (ComposioException ex)
		{
			// An error from a stale request is dropped like a stale answer.
			if (mine != allAppsGen) { return; }
			allAppsError = ex.Message;
		}
		finally
		{
			// The loading flag is cleared on every path, including the stale returns, so Show More
			// comes back.
			allAppsLoadingMore = false;
			Render();
		}
	}

	private void BuildAllApps()
	{
		// The full-screen error is used only when nothing has loaded. A Show More that fails keeps
		// the list, and since the cursor did not change, Show More asks for the same page again.
		if (allAppsError is not null && allAppsItems is null)
		{
			column.Children.Add(Kit.LoadError("Couldn’t Load Apps", allAppsError!, () => _ = LoadAllAppsAsync(reset: true)));
			return;
		}
		if (allAppsItems is not { } items) { column.Children.Add(Kit.Skeletons(3, null)); return; }
		var shown = model?.Shown(items) ?? items;
		List<UIElement> rows = [];
		if (shown.Count == 0)
		{
			var query = allAppsQuery.Trim();
			rows.Add(Kit.Plain(query.Length == 0 ? "No Apps" : "No Results for “" + query + "”", secondary: true));
		}
		else
		{
			rows.AddRange(shown.Select(t => ToolkitRow(t)));
		}

		// While a page is loading, a busy row takes the place of Show More.
		if (allAppsLoadingMore)
		{
			rows.Add(Kit.Busy("Loading more"));
		}
		else if (!string.IsNullOrEmpty(allAppsNext))
		{
			var showMore = Kit.Button("Show More", () => _ = LoadAllAppsAsync(reset: false));
			AutomationProperties.SetAutomationId(showMore, "connect-apps.show-more");
			rows.Add(Kit.Pad(showMore, 10));
		}
		column.Children.Add(Kit.Section(null, rows));
	}

	private void BuildBots()
	{
		var model = this.model!;
		// On a read-only gateway the all-bots switch is replaced by an explanation. The per-bot
		// rows still show, without switches.
		if (model.ReadOnly)
		{
			column.Children.Add(Kit.Section(null, [Kit.Plain("This gateway is read-only. Turn bots on from a gateway you can change.", secondary: true)]));
		}
		else
		{
			if (model.BotsNotice is { } notice) { column.Children.Add(NoticeCard(notice, "connect-apps.bots-notice")); }

			// While the all-bots change is being applied, a spinner replaces the switch. The
			// switch is enabled only once bot states have loaded.
			Microsoft.UI.Xaml.UIElement allSwitch = model.ApplyingAll ? Kit.Spinner(16)
				: Kit.Switch(model.AllBots, "All bots can use your apps", on => _ = model.SetAllBotsAsync(on), model.BotStates is not null);
			var allRow = Kit.Row("All Bots", "Includes bots you create later", ColorTile("", 0x0A_84_FF), allSwitch);
			AutomationProperties.SetAutomationId(allRow, "connect-apps.all-bots");
			column.Children.Add(Kit.Section(null,
				[allRow], model.AllBots
					? "Every bot can use your apps. When you add a bot, IxdaZo gives it your apps too; a bot made on another computer gets them the next time IxdaZo opens."
					: "Or choose bots one by one. A bot that’s on can use every app you connect."));
		}

		var countWord = model.Bots.Count == 1 ? "1 bot" : $"{model.Bots.Count} bots";
		if (model.BotStates is not { } states)
		{
			// Placeholder rows follow the bot count, kept between 3 and 5: one bot shows 3 rows,
			// eight bots show 5.
			column.Children.Add(Kit.Skeletons(Math.Clamp(model.Bots.Count, 3, 5), countWord));
			return;
		}

		var rows = model.Bots.Select(bot =>
		{
			// A bot missing from the states is treated as off.
			var state = states.GetValueOrDefault(bot.Name) ?? new ComposioBotState.Off();
			var enabled = state is ComposioBotState.On;

			var face = new BotHead { Bot = bot, Width = 28, Height = 28 };

			// A bot that fails names it and offers the one thing it can offer.
			UIElement? detail = null;
			// A failed change names the direction it was trying. Try Again repeats that same
			// direction, and only where changes are allowed.
			if (state is ComposioBotState.Failed failed)
			{
				var failure = new StackPanel { Spacing = 4 };
				failure.Children.Add(Kit.Text("Couldn’t turn " + (failed.IntendedOn ? "on" : "off") + ": " + failed.Reason, 12, color: Kit.Critical));
				if (!model.ReadOnly)
				{
					var retry = Kit.RowAction("Try Again", () => model.SetBotAsync(bot, failed.IntendedOn));
					retry.HorizontalAlignment = HorizontalAlignment.Left;
					AutomationProperties.SetAutomationId(retry, "connect-bot-retry-" + bot.Name);
					failure.Children.Add(retry);
				}
				detail = failure;
			}

			UIElement? trailing = null;
			// The trailing control is chosen in order: busy spinner, then a read-only check shown
			// only for bots that are on, then a check for bots covered by All Bots, then a switch.
			if (model.BotBusy.Contains(bot.Name))
			{
				trailing = Kit.Spinner(16);
			}
			else if (model.ReadOnly)
			{
				trailing = enabled ? Kit.Glyph("\uE73E", 14, Kit.Accent) : null;
			}
			else if (model.AllBots && enabled)
			{
				trailing = Kit.Glyph("\uE73E", 14, Kit.Accent);
			}
			else
			{
				var toggle = Kit.Switch(enabled, bot.DisplayName + " can use your apps", next => model.SetBotAsync(bot, next), true);
				AutomationProperties.SetAutomationId(toggle, "connect-bot-switch-" + bot.Name);
				trailing = toggle;
			}

			return Kit.Row(bot.DisplayName, null, face, trailing, null, false, null, false, null, detail);
		});
		column.Children.Add(Kit.Section(countWord, rows,
			model.ReadOnly ? null : "Turning a bot on adds Composio to it on your gateway. Turning it off takes Composio away again; your connected apps stay."
		));
	}

	/// <summary>
	/// The app's actions need their own list call; a failure leaves the
	/// list empty. Then the app itself is read again.
	/// </summary>
	private async Task LoadAppDetailAsync(ComposioToolkit toolkit)
	{
		if (model is null) { return; }
		try
		{
			// Any failure leaves an empty list, which the page shows as "no actions". The app is
			// re-read whether or not the tools loaded.
			detailTools = await model.Client.ToolsAsync(toolkit.Slug);
		}
		catch (Exception) { detailTools = []; }

		await RefreshDetailToolkitAsync(toolkit.Slug);
	}

	/// <summary>
	/// Re-reads the toolkit from the catalogue so its account record is the
	/// freshest there is, then loads its accounts when it's connected.
	/// </summary>
	private async Task RefreshDetailToolkitAsync(string slug)
	{
		if (model?.Session is not { } session) { return; }
		try
		{
			// The catalogue is asked for this one slug. The copy is replaced only when an item
			// matches the slug exactly. On failure the previous copy stays.
			var page = await model.Client.ToolkitsAsync(session.Id, "", [slug], "", 5);
			if (page.Items.FirstOrDefault(t => t.Slug == slug) is { } fresh) { detailToolkit = fresh; }
		}
		catch (Exception) { }

		// Accounts are loaded only for a connected app, and their failures are swallowed. For an
		// app that is not connected, the cached accounts for the slug are cleared.
		if (detailToolkit?.Connected == true)
		{
			try { await model.LoadAccountsAsync(slug); } catch (Exception) { }
		}
		else
		{
			model.SetAccounts(slug, null);
		}

		Render();
	}

	private void BuildAppDetail(ComposioToolkit toolkit)
	{
		var model = this.model!;
		var account = toolkit.Account;
		// Only an active account counts as connected. An inactive account falls to the sign-in or
		// description branches below.
		var active = account is { IsActive: true };
		var panel = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(12, 12, 12, 14) };
		panel.Children.Add(AppLogo(toolkit.Slug, toolkit.Name, toolkit.Logo, 64));

		var name = Kit.Text(toolkit.Name, 20, bold: true);
		name.HorizontalTextAlignment = TextAlignment.Center;
		panel.Children.Add(name);

		if (active)
		{
			var connected = Kit.Text("Connected", 14, bold: true, color: Kit.Success);
			connected.HorizontalTextAlignment = TextAlignment.Center;
			AutomationProperties.SetAutomationId(connected, "connect-app.connected");
			panel.Children.Add(connected);

			// The usage line names the bots that are on, or says all bots or none.
			var used = model.AllBots ? "All your bots can use it now."
				: model.OnBots.Count == 0 ? "No bots use your apps yet."
				: ComposioCatalog.NameList(model.OnBots.Select(b => b.DisplayName).ToList()) + " can use it now.";
			var line = Kit.Text(used, 13, secondary: true);
			line.HorizontalTextAlignment = TextAlignment.Center;
			panel.Children.Add(line);
		}
		else if (toolkit.NeedsSignIn)
		{
			var needs = Kit.Text("Needs a new sign-in", 14, bold: true, color: Kit.Caution);
			needs.HorizontalTextAlignment = TextAlignment.Center;
			panel.Children.Add(needs);
			var hint = Kit.Text(string.IsNullOrEmpty(toolkit.Account?.Reason)
				? "Your bots can’t use " + toolkit.Name + " until you sign in again." : toolkit.Account!.Reason!, 13, secondary: true);
			hint.HorizontalTextAlignment = TextAlignment.Center;
			panel.Children.Add(hint);
		}
		else if (!string.IsNullOrEmpty(toolkit.Description))
		{
			var description = Kit.Text(toolkit.Description, 13, secondary: true);
			description.HorizontalTextAlignment = TextAlignment.Center;
			panel.Children.Add(description);
		}
		column.Children.Add(panel);

		// Not signed in: one button, and Cancel while a sign-in is under way.
		if (!active)
		{
			// An app with no sign-in gets a note instead of a Connect button.
			if (toolkit.NoAuth)
			{
				column.Children.Add(Kit.Section(null,
					[Kit.Plain("No sign-in needed. Bots that use your apps can use " + toolkit.Name + " already.", secondary: true)]));
			}
			else
			{
				var signIn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
				// A label from the model replaces the default while a connect is in progress. The
				// button is enabled only when the connect phase is Idle, and Cancel appears
				// otherwise.
				var connectButton = Kit.Button(
					model.ConnectLabel ?? (toolkit.NeedsSignIn ? "Sign In to " + toolkit.Name + " Again" : "Connect " + toolkit.Name),
					() => StartConnectAsync(toolkit),
					true,
					model.ConnectPhase == ComposioConnectPhase.Idle);
				AutomationProperties.SetAutomationId(connectButton, "connect-app.connect");
				signIn.Children.Add(connectButton);
				if (model.ConnectPhase != ComposioConnectPhase.Idle)
				{
					signIn.Children.Add(Kit.Button("Cancel", () => model.CancelConnect()));
				}

				UIElement status;
				// While an account is being added, the outcome belongs to the account section's
				// footer, so it is hidden here.
				var outcome = addingAccount ? null : model.ConnectOutcome;
				if (outcome is ComposioConnectOutcome.Failed failed)
				    {
				        status = Kit.Text(failed.Reason, 12, color: Kit.Critical);
				    }
				else if (outcome is ComposioConnectOutcome.Unfinished)
				    {
				        status = Kit.Text("Sign-in not finished. Click Connect to try again.", 12, secondary: true);
				    }
				else if (outcome is ComposioConnectOutcome.NeedsOwnApp)
				    {
				        status = OwnAppFooter(toolkit.Name);
				    }
				else
				    {
				        status = Kit.Text("You sign in to " + toolkit.Name + " in a secure browser window. Composio keeps the sign-in; IxdaZo never sees your password.", 12, secondary: true);
				    }
				column.Children.Add(Kit.Section(null, [Kit.Pad(signIn, 12)], null, null, status));
			}
		}

		// The first bot you'd use, so "Try It" names a real one.
		if (active)
		{
			// Try It appears only when at least one bot is on, and the first such bot is named.
			var bot = model.OnBots.FirstOrDefault();
			if (bot is not null)
			{
				var prompts = ComposioCatalog.TryIt(toolkit.Slug, toolkit.Name)
					.Select((prompt, idx) =>
					{
						// Same prompt still being placed: that row spins.
						UIElement trailing = askingPrompt == prompt
							? Kit.Spinner(14)
							: Kit.Text("Ask " + bot.DisplayName, 13, false, false, false, Kit.Accent);
						// While any prompt is being sent, every row loses its click, so only one
						// prompt is in flight at a time.
						var r = Kit.Row("\u201c" + prompt + "\u201d", null, null, trailing,
							askingPrompt is null ? () => { _ = TryPromptAsync(bot, prompt); } : null);
						AutomationProperties.SetAutomationId(r, $"connect-app.try-{idx}");
						return r;
					});
				column.Children.Add(Kit.Section("Try It", prompts));
			}
		}

		// WHAT YOUR BOTS CAN DO - empty is a real answer, so it gets its own line.
		if (detailTools is null) { column.Children.Add(Kit.Skeletons(3, "What Your Bots Can Do")); }
		else if (detailTools.Count == 0)
		{
			column.Children.Add(Kit.Section("What Your Bots Can Do",
				[Kit.Plain("Composio lists no actions for this app yet", secondary: true)]));
		}
		else
		{
			List<UIElement> rows = [.. detailTools.Take(3).Select(t => Kit.Row(t.Name, null, Kit.Glyph("\uE73E", 13, Kit.Accent)))];
			if (detailTools.Count > 3)
			{
				var browse = Kit.BrowseRow("See All Actions", detailTools.Count,
					() => Push(new Route.Actions(toolkit.Name, detailTools)));
				AutomationProperties.SetAutomationId(browse, "connect-app.actions");
				rows.Add(browse);
			}
			column.Children.Add(Kit.Section("What Your Bots Can Do", rows));
		}

		// Only offered while not connected.
		if (!active)
		{
			// Null BotStates means bot states have not loaded, so a placeholder shows. With none
			// on, the row links to the Bots page.
			if (model.BotStates is not null)
			    {
			        if (model.OnBots.Count == 0)
			        {
			            column.Children.Add(Kit.Section("Bots That Will Use It",
			                [Kit.Row("No bots use your apps yet", "Choose Bots", null, null, () => Push(new Route.Bots()), true, null, false, Kit.Accent)]));
			        }
			        else
			        {
			            column.Children.Add(Kit.Section("Bots That Will Use It", model.OnBots.Select(b => Kit.Row(b.DisplayName, null, new BotHead { Bot = b, Width = 26, Height = 26 })),
			                "These are the bots you turned on. Change them under Bots on the Composio page."));
			        }
			    }
			else
			    {
			        column.Children.Add(Kit.Skeletons(1, "Bots That Will Use It"));
			    }
			}

		// SIGNED IN ACCOUNTS - every connected account gets its own row.
		if (account is not null && toolkit.Connected)
		{
			// The cached account list for the slug is used when it is non-empty. Otherwise the
			// toolkit's own account stands as a one-item list.
			var list = model.AppAccounts.GetValueOrDefault(toolkit.Slug) is { Count: > 0 } found ? found : [account];
			List<UIElement> accountRows = [];
			for (var i = 0; i < list.Count; i++)
			{
				// Numbers are 1-based and feed the account's title and automation ids.
				accountRows.Add(BuildAccountRow(toolkit, list[i], i + 1, several: list.Count > 1, list));
			}

			if (!toolkit.NoAuth)
			{
				// The connect label replaces "Add Another Account" only while this page's add is
				// running.
				var addLabel = !addingAccount || model.ConnectPhase == ComposioConnectPhase.Idle
					? "Add Another Account"
					: model.ConnectLabel ?? "Add Another Account";
				var add = Kit.Row(addLabel, null,
					addingAccount && model.ConnectPhase != ComposioConnectPhase.Idle ? Kit.Spinner(16) : Kit.Glyph("\uE710", 14, Kit.Accent),
					null,
					model.ConnectPhase == ComposioConnectPhase.Idle && busyAccountId is null ? () => { _ = PromptAddAccountAsync(toolkit, list); } : null);
				AutomationProperties.SetAutomationId(add, "connect-app.add-account");
				accountRows.Add(add);
			}

			// One footer owns the account section: a notice about what was
			// just done beats the standing lines.
			UIElement? footer = null;
			// Only one footer shows: a fresh notice first, then an add-account outcome, then the
			// standing hint for several accounts or for one.
			if (!string.IsNullOrEmpty(accountNotice))
			    {
			        footer = Kit.Text(accountNotice!, 12, color: Kit.Critical);
			    }
			else if (addingAccount && model.ConnectOutcome is ComposioConnectOutcome.Failed failed)
			    {
			        footer = Kit.Text(failed.Reason, 12, color: Kit.Critical);
			    }
			else if (addingAccount && model.ConnectOutcome is ComposioConnectOutcome.NeedsOwnApp)
			    {
			        footer = OwnAppFooter(toolkit.Name);
			    }
			else if (addingAccount && model.ConnectOutcome is ComposioConnectOutcome.Unfinished)
			    {
			        footer = Kit.Text("Sign-in not finished. Click Add Another Account to try again.", 12, secondary: true);
			    }
			else if (list.Count > 1)
			    {
			        footer = Kit.Text("Your bots pick an account by its name.", 12, secondary: true);
			    }
			else if (!toolkit.NoAuth)
			    {
			        footer = Kit.Text("Add a second " + toolkit.Name + " account, like a work one, under its own name.", 12, secondary: true);
			    }
			column.Children.Add(Kit.Section(list.Count == 1 ? "Account" : "Accounts", accountRows, null, null, footer));

			// Offered singly here; with several, every row has its own
			// Disconnect in its ⋯ menu.
			if (list.Count == 1)
			    {
			        var disconnect = Kit.Button(disconnecting ? "Disconnecting…" : "Disconnect " + toolkit.Name,
			            () => _ = ConfirmDisconnectSingleAsync(toolkit, list[0]), false, !disconnecting);
			        disconnect.Foreground = Kit.Critical;
			        AutomationProperties.SetAutomationId(disconnect, "connect-app.disconnect");
			        column.Children.Add(Kit.Section(null,
			            [Kit.Pad(disconnect, 10)], disconnectError is null ? "Your bots lose access to this account. You can connect it again anytime." : "Couldn’t disconnect: " + disconnectError));
			    }
			}
	}

	/// <summary>One signed-in account of the app, with its own page
	/// and ⋯ menu.</summary>
	private UIElement BuildAccountRow(ComposioToolkit toolkit, ComposioAccount account, int number, bool several, List<ComposioAccount> all)
	{
		// The row shows the account's title, an email line, and then either "Needs a new sign-in"
		// or its connected date.
		var model = this.model!;
		var identity = model.Identities.GetValueOrDefault(account.Id);
		var title = account.Title(number, identity);

		var caption = new StackPanel { Spacing = 2 };
		if (account.EmailLine(identity) is { } email) { caption.Children.Add(Kit.Text(email, 12, true, false, false)); }
		if (account.NeedsSignIn) { caption.Children.Add(Kit.Text("Needs a new sign-in", 12, false, false, false, Kit.Caution)); }
		else
		{
			var connected = ComposioCatalog.ConnectedDate(account.CreatedAt);
			caption.Children.Add(Kit.Text(string.IsNullOrEmpty(connected) ? "Connected" : "Connected " + connected, 12, true, false, false));
		}

		UIElement trailing;
		// While this account is renaming or disconnecting, a spinner replaces the ⋯ button.
		if (busyAccountId == account.Id) { trailing = Kit.Spinner(16); }
		else
		{
			var optBtn = new Button { Content = Kit.Glyph("\uE712", 14, Kit.Accent) };
			optBtn.Background = new SolidColorBrush(Colors.Transparent);
			optBtn.BorderThickness = new Thickness(0);
			optBtn.Padding = new Thickness(6);
			AutomationProperties.SetName(optBtn, title + " Options");
			AutomationProperties.SetAutomationId(optBtn, $"connect-app.account-menu-{number}");
			optBtn.Click += (_, _) =>
			{
				// The menu is built on each click. Disconnect appears only with several accounts,
				// because a lone account has the page button.
				var menu = new MenuFlyout();
				menu.Items.Add(Kit.Item(
					string.IsNullOrEmpty(account.Alias) ? "Name This Account…" : "Rename…",
					"\uE70F", () => _ = PromptRenameAccountAsync(toolkit, account, number, all)));
				if (several)
					{
					    menu.Items.Add(Kit.Item("Disconnect", "\uE711",
					        () => _ = ConfirmDisconnectAccountAsync(toolkit, account, title, popAfter: false)));
					}
				menu.ShowAt(optBtn);
			};
			trailing = optBtn;
		}
		// Clicking the row opens its page, carrying the id so the page can look the account up
		// again on each render.
		var row = Kit.Row(title, null, null, trailing,
			() => Push(new Route.AccountDetail(toolkit, account.Id)), true, null, false, null, caption);
		AutomationProperties.SetAutomationId(row, $"connect-app.account-{number}");
		return row;
	}

	/// <summary>
	/// One account on its own page: its name, who's signed in, and
	/// removing it.
	/// </summary>
	private void BuildAccountDetail(ComposioToolkit toolkit, string accountId)
	{
		var model = this.model!;
		// The account is looked up by id on every render. If it is gone from the list, for example
		// after a refresh, the page says so instead of failing.
		var list = model.AppAccounts.GetValueOrDefault(toolkit.Slug) ?? [];
		var index = list.FindIndex(a => a.Id == accountId);
		if (index < 0)
		{
			column.Children.Add(Kit.Section(null, [Kit.Plain("This account is no longer connected.", secondary: true)]));
			return;
		}

		var account = list[index];
		var number = index + 1;
		var identity = model.Identities.GetValueOrDefault(account.Id);
		var title = account.Title(number, identity);

		var header = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(12) };
		header.Children.Add(AppLogo(toolkit.Slug, toolkit.Name, toolkit.Logo, 56));
		var titleText = Kit.Text(title, 18, bold: true);
		titleText.HorizontalTextAlignment = TextAlignment.Center;
		header.Children.Add(titleText);

		// A needed sign-in wins over active, and any other state shows the raw status in the
		// secondary colour.
		var status = Kit.Text(account.NeedsSignIn ? "Needs a new sign-in" : account.IsActive ? "Connected" : account.Status, 14, bold: true,
			color: account.NeedsSignIn ? Kit.Caution : account.IsActive ? Kit.Success : Kit.Secondary);
		status.HorizontalTextAlignment = TextAlignment.Center;
		header.Children.Add(status);
		column.Children.Add(header);

		if (account.NeedsSignIn && !toolkit.NoAuth)
		{
			var sign = Kit.Button(model.ConnectLabel ?? "Sign In Again",
				() => StartConnectAsync(toolkit), true, model.ConnectPhase == ComposioConnectPhase.Idle);
			AutomationProperties.SetAutomationId(sign, "connect-account.sign-in");
			sign.HorizontalAlignment = HorizontalAlignment.Center;
			column.Children.Add(Kit.Section(null, [Kit.Pad(sign, 10)], "You sign in to " + toolkit.Name + " again in a secure browser window."));
		}

		List<UIElement> rows = [];
		// The rename link turns into a spinner while this account is busy.
		UIElement rename = busyAccountId == account.Id ? Kit.Spinner(14)
			: Kit.Link(string.IsNullOrEmpty(account.Alias) ? "Name This Account…" : "Rename…",
				() => _ = PromptRenameAccountAsync(toolkit, account, number, list));
		rows.Add(Kit.Row("Name", string.IsNullOrEmpty(account.Alias) ? "Not named" : ComposioAlias.Shown(account.Alias), null, rename));
		if (identity is not null && !string.IsNullOrEmpty(identity.Email)) { rows.Add(Kit.Row("Email", identity.Email)); }
		if (identity is not null && !string.IsNullOrEmpty(identity.Name)) { rows.Add(Kit.Row("Name in " + toolkit.Name, identity.Name)); }
		var connectedDate = ComposioCatalog.ConnectedDate(account.CreatedAt);
		if (!string.IsNullOrEmpty(connectedDate)) { rows.Add(Kit.Row("Connected", connectedDate)); }

		// A fresh notice replaces the standing footer. The Composio code is added only when the
		// account has one.
		var code = !string.IsNullOrEmpty(accountNotice) ? accountNotice
			: !string.IsNullOrEmpty(account.WordId) ? "Your bots pick an account by its name. Composio code: " + account.WordId
			: "Your bots pick an account by its name.";
		column.Children.Add(Kit.Section(null, rows, code));

		// Removal confirms first and backs out to the list - the account is
		// gone then, so the page can't stay.
		var disconnect = Kit.Button(disconnecting ? "Disconnecting…" : "Disconnect This Account",
			() => _ = ConfirmDisconnectAccountAsync(toolkit, account, title, popAfter: true), false, !disconnecting && busyAccountId is null);
		disconnect.Foreground = Kit.Critical;
		AutomationProperties.SetAutomationId(disconnect, "connect-account.disconnect");
		column.Children.Add(Kit.Section(null,
			[Kit.Pad(disconnect, 10)], "Your bots lose access to this " + toolkit.Name + " account. You can connect it again anytime."));
	}

	// MARK: - one app's drawer

	/// <summary>Runs the sign-in, then re-reads the app and the home lists.
	/// Alias set: another account is being added, not this one.</summary>
	private async Task StartConnectAsync(ComposioToolkit toolkit, string? alias = null,
		Func<Task<string>>? prepare = null)
	{
		if (model is null) { return; }
		// A non-null alias marks an added account. The flag stays set until the next app page is
		// entered, so the outcome keeps showing in the account footer.
		addingAccount = alias is not null;
		await model.ConnectAppAsync(toolkit.Slug, alias, prepare);

		// After the sign-in, the app and then the home lists are re-read. Each step is awaited, so
		// they run one after another.
		await RefreshDetailToolkitAsync(toolkit.Slug);
		await model.LoadHomeAsync();
	}

	/// <summary>Sends one example prompt to the bot in a new chat.</summary>
	private async Task TryPromptAsync(Bot bot, string prompt)
	{
		// askingPrompt makes the matching row spin and disables the others until the call returns.
		// An error is shown only after the page has re-rendered.
		askingPrompt = prompt;
		Render();
		var err = await ComposioModel.OpenTryItAsync(bot, prompt);
		askingPrompt = null;
		Render();
		if (err is not null)
		{
			Kit.Fail(XamlRoot, "Couldn’t Open " + bot.DisplayName, err);
		}
	}

	/// <summary>Asks for a name, then takes the app through its sign-in again
	/// under a fresh session - the one the new account will carry. An invalid
	/// or taken name stops here.</summary>
	private async Task PromptAddAccountAsync(ComposioToolkit toolkit, List<ComposioAccount> existing)
	{
		if (model is null) { return; }
		accountNotice = null;

		// The 32-character limit is enforced by the box itself.
		var input = new TextBox { PlaceholderText = "work", MaxLength = 32 };
		AutomationProperties.SetName(input, "Account name");
		AutomationProperties.SetAutomationId(input, "connect-app.alias");
		var form = new StackPanel { Spacing = 8 };
		form.Children.Add(Kit.Text("Give it a short name, like “work”. Your bots use the name to pick the account.", 13, secondary: true));
		form.Children.Add(input);

		var dialog = new ContentDialog
		{
			Title = "Add Another " + toolkit.Name + " Account",
			Content = form,
			PrimaryButtonText = "Continue",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
		};
		// Anything but Continue, including Cancel, abandons the add without changing the notice.
		if (await Kit.Show(XamlRoot, dialog) != ContentDialogResult.Primary) { return; }

		// The name is normalised before both checks. A null result is an invalid name and stops
		// here with a notice.
		var alias = ComposioAlias.Normalized(input.Text);
		if (alias is null)
		{
			accountNotice = "Use letters or numbers in the name.";
			Render();
			return;
		}

		// Duplicates are compared on the normalised alias against this app's existing accounts, so
		// the same name cannot be used twice.
		if (existing.Any(a => a.Alias == alias))
		{
			accountNotice = $"You already have a {toolkit.Name} account named “{ComposioAlias.Shown(alias)}”.";
			Render();
			return;
		}

		// The connect receives a callback that yields the id of a fresh multi-account session for
		// the model to use.
		await StartConnectAsync(toolkit, alias, async () => (await model.MultiAccountSessionAsync()).Id);
	}

	/// <summary>Pre-fills from who's signed in (or suggests one), and marks the
	/// name taken locally when another of the app's accounts already has it.</summary>
	private async Task PromptRenameAccountAsync(ComposioToolkit toolkit, ComposioAccount account, int number, List<ComposioAccount> all)
	{
		if (model is null) { return; }
		accountNotice = null;
		var identity = model.Identities.GetValueOrDefault(account.Id);
		// Names taken by the app's other accounts are collected, excluding this account's own, so
		// keeping the current name is allowed.
		var taken = all.Where(a => a.Id != account.Id && !string.IsNullOrEmpty(a.Alias)).Select(a => a.Alias!).ToHashSet(StringComparer.Ordinal);
		// A suggestion drawn from the signed-in email is offered only to an unnamed account whose
		// identity is known, and it avoids taken names.
		var prefill = string.IsNullOrEmpty(account.Alias) && identity is not null ? ComposioAlias.Suggestion(identity.Email, taken) : null;

		var input = new TextBox { PlaceholderText = "work", MaxLength = 32, Text = prefill ?? account.Alias! };
		AutomationProperties.SetName(input, "Account name");
		AutomationProperties.SetAutomationId(input, "connect-app.alias");
		var form = new StackPanel { Spacing = 8 };
		form.Children.Add(Kit.Text("A short name, like “work”. Your bots use the name to pick the account.", 13, secondary: true));
		form.Children.Add(input);

		var dialog = new ContentDialog
		{
			Title = string.IsNullOrEmpty(account.Alias) ? "Name This Account" : "Rename " + account.Title(number, identity),
			Content = form,
			PrimaryButtonText = "Save",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
		};
		if (await Kit.Show(XamlRoot, dialog) != ContentDialogResult.Primary) { return; }

		var alias = ComposioAlias.Normalized(input.Text);
		if (alias is null)
		{
			accountNotice = "Use letters or numbers in the name.";
			Render();
			return;
		}

		if (taken.Contains(alias))
		{
			accountNotice = $"You already have a {toolkit.Name} account named “{ComposioAlias.Shown(alias)}”.";
			Render();
			return;
		}

		// The busy id makes this account's controls spin and blocks adds and other actions until
		// the rename ends.
		busyAccountId = account.Id;
		Render();
		try
		{
			await model.RenameAccountAsync(toolkit.Slug, account.Id, alias);
		}
		catch (ComposioException ex) { accountNotice = "Couldn’t save the name: " + ex.Message; }
		finally
		{
			busyAccountId = null;
			Render();
		}
	}

	/// <summary>For an app with one account: the same confirm-and-remove as
	/// the per-account menu, without leaving the page the button is on.</summary>
	private async Task ConfirmDisconnectSingleAsync(ComposioToolkit toolkit, ComposioAccount account)
	{
		if (model is null) { return; }
		var yes = await Kit.Confirm(XamlRoot, "Disconnect " + toolkit.Name + "?", "Your bots lose access to this " + toolkit.Name + " account. You can connect it again anytime.", "Disconnect");
		if (!yes || model is null) { return; }

		disconnecting = true;
		disconnectError = null;
		Render();
		try
		{
			await model.DisconnectAccountAsync(toolkit.Slug, account.Id);
			// The account is cleared on the local copy first, so the page stops showing it
			// connected even if the refresh below fails.
			if (detailToolkit is not null) { detailToolkit = detailToolkit with { Account = null }; }
			await RefreshDetailToolkitAsync(toolkit.Slug);
		}
		catch (ComposioException ex) { disconnectError = ex.Message; }
		finally
		{
			disconnecting = false;
			Render();
		}
	}

	/// <summary>
	/// Confirms, then removes that one account's access. The rest of this
	/// toolkit's accounts are left alone. With popAfter, the account page
	/// closes after (it no longer exists).
	/// </summary>
	private async Task ConfirmDisconnectAccountAsync(ComposioToolkit toolkit, ComposioAccount account, string title, bool popAfter)
	{
		if (model is null) { return; }
		var yes = await Kit.Confirm(XamlRoot, "Disconnect “" + title + "”?", "Your bots lose access to this " + toolkit.Name + " account. You can connect it again anytime.", "Disconnect");
		if (!yes || model is null) { return; }

		accountNotice = null;
		busyAccountId = account.Id;
		// Only the account page's button shows "Disconnecting…". A menu disconnect shows the row
		// spinner through busyAccountId instead.
		disconnecting = popAfter;
		Render();
		try
		{
			await model.DisconnectAccountAsync(toolkit.Slug, account.Id);
			// A row pop is always from AccountDetail to its toolkit page.
			if (popAfter && stack.Count > 1) { stack.RemoveAt(stack.Count - 1); }
			await RefreshDetailToolkitAsync(toolkit.Slug);
		}
		catch (ComposioException ex) { accountNotice = "Couldn’t disconnect: " + ex.Message; }
		finally
		{
			busyAccountId = null;
			disconnecting = false;
			Render();
		}
	}

	private void BuildActions(IReadOnlyList<ComposioTool> tools)
	{
		// The filter matches name or description. Actions is pushed only with more than three
		// tools, so an empty result can only come from the filter.
		var filter = actionsFilter.Trim();
		var shown = tools.Where(t => filter.Length == 0
		    || t.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
		    || t.Description.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
		if (shown.Count == 0) { column.Children.Add(Kit.Section(null, [Kit.Plain("No Results for “" + filter + "”", secondary: true)])); return; }

		column.Children.Add(Kit.Section(null,
			shown.Select(t => Kit.Row(t.Name, t.Description))));
	}
}
