/*
 * Declares the drawer's routes and state, builds its fixed chrome once, and owns the model's
 * lifetime. Each navigation to the page creates a new ComposioModel, resets the stack to Root,
 * subscribes Render to the model's Changed event and starts the model. Leaving the page stops the
 * spinners, unsubscribes and disposes the model, and sets the field to null, which the route logic
 * checks after every await. Ctrl+F and Alt+Left give keyboard access to search and Back, and
 * KeyRefresh either refreshes a Ready model or starts it again.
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
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace IxdaZo.Features.ConnectApps;

public sealed partial class ConnectAppsPage : Microsoft.UI.Xaml.Controls.Page, IxdaZo.Shell.IKeyRefreshing
{
	// MARK: - routes

	/// <summary>Where the drawer is inside the app.</summary>
	private abstract record Route
	{
		/// <summary>
		/// The routes are records, so each carries its own data, and Render, RouteTitle and
		/// OnEnterRoute dispatch on the type.
		/// </summary>
		public sealed record Root : Route;

		public sealed record Bots : Route;

		public sealed record Category(ComposioCategory Value) : Route;

		public sealed record AllApps : Route;

		public sealed record AppDetail(ComposioToolkit Toolkit) : Route;

		public sealed record AccountDetail(ComposioToolkit Toolkit, string AccountId) : Route;

		public sealed record Actions(string AppName, IReadOnlyList<ComposioTool> Tools) : Route;
	}

	/// <summary>
	/// The stack is never empty: GoBack leaves the page instead of popping Root, and every Clear is
	/// followed by adding Root. Top relies on this.
	/// </summary>
	private readonly List<Route> stack = [new Route.Root()];

	// The page's fixed chrome, built once: every Render clears the column's
	// panel and rebuilds the drawer into it.
	private readonly Button backBtn;
	private readonly TextBlock backWords;
	private readonly TextBlock title;
	private readonly TextBox search;
	private readonly Button moreBtn;
	private readonly ScrollViewer scroll;
	private readonly StackPanel column;

	/// <summary>
	/// Null before the first navigation and after leaving the page, and replaced on each arrival.
	/// </summary>
	private ComposioModel? model;
	/// <summary>
	/// Holds the typed key between rebuilds, because Render recreates the password box each time.
	/// </summary>
	private string setupKeyDraft = "";
	private ComposioNotice? pasteNotice;
	private bool triedGatewayKey;
	private string categoryFilter = "";
	private List<ComposioToolkit>? categoryItems;
	private string? categoryError;
	private string allAppsQuery = "";
	private List<ComposioToolkit>? allAppsItems;
	/// <summary>
	/// The catalogue's next-page cursor, where empty means no more pages.
	/// </summary>
	private string allAppsNext = "";
	private string? allAppsError;
	private bool allAppsLoadingMore;
	/// <summary>
	/// Bumped on each keystroke in All Apps. Loads and delayed searches compare against it to drop
	/// stale work.
	/// </summary>
	private int allAppsGen;
	private string actionsFilter = "";
	/// <summary>
	/// Shared by the app page and the account page above it, and refreshed from the catalogue.
	/// </summary>
	private ComposioToolkit? detailToolkit;
	private List<ComposioTool>? detailTools;
	private bool disconnecting;
	private string? disconnectError;
	private string? askingPrompt;
	private bool addingAccount;
	private string? accountNotice;
	/// <summary>
	/// Id of the account being renamed or disconnected, with null meaning none. It disables
	/// overlapping account actions.
	/// </summary>
	private string? busyAccountId;

	public ConnectAppsPage()
	{
		backBtn = new Button { Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(6, 4, 10, 4) };
		backWords = new TextBlock { FontSize = 14 };
		title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
		search = new TextBox { Width = 240, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
		moreBtn = new Button { Content = Kit.Glyph("\uE712", 14), Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0), Padding = new Thickness(8, 6, 8, 6) };
		scroll = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		column = new StackPanel { Padding = new Thickness(24, 16, 24, 32), HorizontalAlignment = HorizontalAlignment.Stretch };

		// With caching off, each navigation gets a fresh page instead of an old stack.
		NavigationCacheMode = NavigationCacheMode.Disabled;
		AutomationProperties.SetName(this, "Connect Apps");
		AutomationProperties.SetAutomationId(this, "connect-apps.page");

		var leading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
		leading.Children.Add(Kit.Glyph("\uE72B", 12));
		leading.Children.Add(backWords);
		backBtn.Content = leading;
		AutomationProperties.SetName(backBtn, "Back");
		backBtn.Click += (_, _) => GoBack();
		PageBar.Title(title, "connect-apps");

		search.TextChanged += OnSearchChanged;
		AutomationProperties.SetName(moreBtn, "Account Options");
		AutomationProperties.SetAutomationId(moreBtn, "connect-apps.account");
		ToolTipService.SetToolTip(moreBtn, "Account Options");
		moreBtn.Click += (_, _) => ShowAccountMenu();

		var header = new Grid { Padding = PageBar.Padding(10, 10), ColumnSpacing = 8 };
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.Children.Add(backBtn);
		Grid.SetColumn(title, 1);
		header.Children.Add(title);
		Grid.SetColumn(search, 2);
		header.Children.Add(search);
		Grid.SetColumn(moreBtn, 3);
		header.Children.Add(moreBtn);

		scroll.Content = column;
		scroll.SizeChanged += (_, _) =>
		{
			// The wrapping layouts need a bounded width.
			if (scroll.ViewportWidth > 0) { column.Width = scroll.ViewportWidth; }
		};

		var frame = new Grid();
		frame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		frame.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		frame.Children.Add(header);
		Grid.SetRow(scroll, 1);
		frame.Children.Add(scroll);
		Content = frame;

		// Focus search from anywhere, and a mouse-free way back.
		KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
		// Ctrl+F is handled only while a search box is visible. Otherwise it passes on.
		var find = new KeyboardAccelerator { Key = Windows.System.VirtualKey.F, Modifiers = Windows.System.VirtualKeyModifiers.Control };
		find.Invoked += (_, e) =>
		{
			if (search.Visibility == Visibility.Visible)
			{
				search.Focus(FocusState.Programmatic);
				e.Handled = true;
			}
		};
		KeyboardAccelerators.Add(find);
		var back = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Left, Modifiers = Windows.System.VirtualKeyModifiers.Menu };
		back.Invoked += (_, e) =>
		{
			GoBack();
			e.Handled = true;
		};
		KeyboardAccelerators.Add(back);
	}

	// MARK: - page lifecycle

	protected override void OnNavigatedTo(NavigationEventArgs e)
	{
		base.OnNavigatedTo(e);

		// A fresh instance is a fresh start, like every page.
		model?.Dispose();
		model = new ComposioModel(null);
		// Every model change re-renders the whole drawer.
		model.Changed += Render;
		stack.Clear();
		stack.Add(new Route.Root());
		setupKeyDraft = "";
		pasteNotice = null;
		Render();
		// Rendering first shows the Loading phase while the model starts.
		_ = model.StartAsync();
	}

	protected override void OnNavigatedFrom(NavigationEventArgs e)
	{
		base.OnNavigatedFrom(e);

		// Stop the spinners' animations before the page goes.
		UiTree.DeactivateProgressRings(column);

		if (model is not null)
		{
			// The handler is detached before disposing, so a late Changed cannot render into a
			// page that has been left.
			model.Changed -= Render;
			model.Dispose();
			model = null;
		}
	}

	public void KeyRefresh()
	{
		if (model is null) { return; }

		// Ready refreshes in place; every other state is still starting or
		// failing, so the same attempt runs again.
		if (model.Phase == ComposioPhase.Ready) { _ = RefreshReadyAsync(); }
		else { _ = model.StartAsync(); }
	}

	/// <summary>
	/// One refresh, the apps and the bots together.
	/// </summary>
	private async Task RefreshReadyAsync()
	{
		if (model is null) { return; }
		// Apps and bots reload at the same time, and the task finishes when both are done.
		await Task.WhenAll(model.LoadHomeAsync(), model.LoadBotsAsync());
	}

	// MARK: - the search box

	private bool suppressSearchEvent;

	/// <summary>One row per app: its mark, its name, and a line about its
	/// state. Clicking it opens the app's page.</summary>
	private UIElement ToolkitRow(ComposioToolkit toolkit, bool connectedStyle = false)
	{
		string intro;
		Microsoft.UI.Xaml.Media.Brush? introColor = null;
		UIElement? connected;
		// The second line is chosen in order: a needed sign-in in the caution colour, the
		// connected date in the Connected list, and the app's description anywhere else.
		if (toolkit.NeedsSignIn)
		{
			// Broken, not merely signed out - say so where "Connected" sits.
			intro = "Needs a new sign-in";
			introColor = Kit.Caution;
		}
		else if (connectedStyle)
		        {
		            var date = ComposioCatalog.ConnectedDate(toolkit.Account?.CreatedAt, true);
		            intro = string.IsNullOrEmpty(date) ? "Connected" : "Connected " + date;
		        }
		else
		{
			intro = toolkit.Description;
		}

		// Outside the connected list, a signed-in app says so on the right.
		connected = !connectedStyle && toolkit.Connected && !toolkit.NeedsSignIn ? Kit.Text("Connected", 13, true, false, false) : null;

		var row = Kit.Row(toolkit.Name, intro, AppLogo(toolkit.Slug, toolkit.Name, toolkit.Logo, 34),
			connected,
			() => Push(new Route.AppDetail(toolkit)),
			true, null, false, introColor, null, false, 1);
		AutomationProperties.SetAutomationId(row, "connect-app-row-" + toolkit.Slug);
		return row;
	}
}
