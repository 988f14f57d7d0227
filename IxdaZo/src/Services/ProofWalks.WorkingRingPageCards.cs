using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Groups;
using Taltedex.Core.Bots;
using Taltedex.Core.Cloud;
using Taltedex.Core.Chat;
using Taltedex.Core.Shell;
using Taltedex.Core.Voice;
using Markdig;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Gateways;
using IxdaZo.Features.Groups;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Transcript;
using IxdaZo.Controls;
using IxdaZo.Pages;
using IxdaZo.Shell;
using WinRT.Interop;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
	/// <summary>
	/// Flips Working Ring in its Settings window and checks that the working bot and
	/// session rows gain and lose their rings with it.
	/// </summary>
	private static async Task CheckWorkingRingAsync(ShellPage shell, Func<string, Task> shot)
	{
		// The row checks below expect the fixture's "Ivy" bot and "Trip ideas" session, so only
		// the loopback fixture at this address will do.
		var client = AppState.Client?.Session.Address.Base;
		if (!Automation.Enabled || client?.AbsoluteUri != "http://127.0.0.1:9838/")
			throw new InvalidOperationException("Working Ring proof requires the row-steps loopback fixture.");

		var previous = Taltedex.Core.Settings.WorkingRing.Store;
		// The fixture must start with no stored working-ring value, because the first check
		// expects the walk's store to have recorded nothing.
		if (SettingsWindow.OpenCount != 0 || previous == null || previous.Get("hqn.workingRing") != null)
			throw new InvalidOperationException("Working Ring proof requires fresh fixture settings and no Settings window.");

		var previousCategory = FilePreferences.Shared.Get("hqn.settings.lastCategory");
		var preferences = new RingWalkPreferences();
		Window? window = null;
		// Swap in a recording store so each check can see what the toggle wrote, as "true" or
		// "false".
		Taltedex.Core.Settings.WorkingRing.Store = preferences;
		try
		{
			if (!SettingsWindow.Open("row:working-ring") || (window = SettingsWindow.Showing) == null)
				throw new InvalidOperationException("Working Ring did not open in its own Settings window.");
			// The toggle lives in a popup of the Settings window, so search that window's open
			// popups and not the shell's tree.
			var toggle = await Until(() =>
				VisualTreeHelper.GetOpenPopupsForXamlRoot(window.Content.XamlRoot).SelectMany(p => Shown(p.Child)).OfType<ToggleSwitch>().FirstOrDefault(t => Id(t) == "setting.working-ring"),
				"Working Ring on Appearance", 15);
			toggle.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });

			async Task AssertState(bool on, string? preference)
			{
				// RingWalkRows returns null only when both rows show the expected wording, dots
				// and ring count.
				await Until(() => toggle.IsOn == on && RingWalkVisible(toggle) && preferences.Value == preference && RingWalkRows(shell, on) == null ? toggle : null,
					"working-ring state", 6);
			}

			await AssertState(false, null);
			await ShotOfAsync(window, () => { shell.UpdateLayout(); return Task.CompletedTask; });
			await shot("working-ring-rows-off");

			// Toggle through the automation pattern instead of clicking, so the switch flips
			// regardless of where it sits on screen.
			Pattern<IToggleProvider>(toggle, PatternInterface.Toggle).Toggle();
			await AssertState(true, "true");
			await ShotOfAsync(window, () => { shell.UpdateLayout(); return Task.CompletedTask; });
			await shot("working-ring-rows-on");

			Pattern<IToggleProvider>(toggle, PatternInterface.Toggle).Toggle();
			await AssertState(false, "false");
		}
		finally
		{
			// The nested finally restores the store and closes the window even if turning the ring
			// off throws. The ring is set off while the walk's store is still in place, so this
			// write lands there.
			try { Taltedex.Core.Settings.WorkingRing.IsOn = false; }
			finally
			{
				Taltedex.Core.Settings.WorkingRing.Store = previous;
				window?.Close();
				// Put back the category remembered before the walk, writing only when it has
				// changed.
				if (FilePreferences.Shared.Get("hqn.settings.lastCategory") != previousCategory)
					FilePreferences.Shared.Set("hqn.settings.lastCategory", previousCategory);
			}
		}
	}

	private static bool RingWalkVisible(FrameworkElement element)
	{
		// An element that is unloaded or has zero size counts as not visible.
		if (!element.IsLoaded || element.ActualWidth <= 0 || element.ActualHeight <= 0 || element.XamlRoot?.Content is not FrameworkElement content)
			return false;
		// Visibility is judged by the element's centre alone.
		var center = new Point(element.ActualWidth / 2, element.ActualHeight / 2);
		for (DependencyObject? node = element; node != null; node = VisualTreeHelper.GetParent(node))
		{
			if (node is not FrameworkElement ancestor) continue;
			// Any collapsed or fully transparent ancestor hides the element.
			if (ancestor.Visibility != Visibility.Visible || ancestor.Opacity <= 0) return false;
			// Clip only at the actual scroll viewport (and at the window root).
			if (ancestor is ScrollContentPresenter || ancestor == content)
			{
				var point = element.TransformToVisual(ancestor).TransformPoint(center);
				if (point.X < 0 || point.Y < 0 || point.X >= ancestor.ActualWidth || point.Y >= ancestor.ActualHeight)
					return false;
			}
			if (ancestor == content) return true;
		}
		// Reaching the top without meeting the window's content means the element is not in this
		// window.
		return false;
	}

	private static string? RingWalkRows(ShellPage shell, bool on)
	{
		var bot = Shown(shell.SidebarList).OfType<ListViewItem>()
			.FirstOrDefault(i => i.Tag is SidebarBot b && b.Bot.Id == "ivy");
		// The session row is matched by the prefix of its automation name, using an ordinal
		// comparison.
		var session = Shown(Root).OfType<SessionsPage>().FirstOrDefault()?.FindName("SessionList") is ListView rows
			? Shown(rows).OfType<ListViewItem>()
			.FirstOrDefault(i => AutomationProperties.GetName(i)?.StartsWith("Trip ideas. ", StringComparison.Ordinal) == true)
			: null;
		// Each problem is returned as a message, and null means the rows are as expected.
		if (bot == null || session == null || !RingWalkVisible(bot) || !RingWalkVisible(session)) return "missing visible bot or session row";
		var botRow = Drawn(bot);
		var sessionRow = Drawn(session);
		var wordingProblem = RowStepsWalkProof.BotRow(botRow.Name, botRow.Texts, "Ivy", "Reading package.json…")
			?? RowStepsWalkProof.SessionRow(sessionRow.Name, sessionRow.Texts, "Trip ideas", "Running npm test…");
		if (wordingProblem != null) return wordingProblem;
		// Whatever the ring's state, the working bot must keep exactly three filled, visible dots.
		if (!Shown(bot).OfType<StackPanel>().Any(p => p.Children.Count == 3 && p.Children.All(dot => dot is Ellipse e && e.Fill != null && RingWalkVisible(e))))
			return "the working bot lost its three visible dots";
		foreach (var row in new ListViewItem[] { bot, session })
		{
			var rings = Shown(row).OfType<Border>().Where(r => Equals(r.Tag, "working-ring")).ToList();
			// Each row must have exactly one ring when the setting is on and none when it is off.
			if (rings.Count != (on ? 1 : 0)) return "working row has the wrong number of rings";
			// A ring counts as drawn only if it is visible, has a left border thicker than 0 and
			// has a gradient with at least one stop that is not fully transparent.
			if (on && (!RingWalkVisible(rings[0]) || rings[0].BorderThickness.Left <= 0
				|| rings[0].BorderBrush is not LinearGradientBrush rainbow
				|| !rainbow.GradientStops.Any(s => s.Color.A > 0)))
				return "the ring has no visible stroke";
		}
		return null;
	}

	private static readonly FileDeviceStore SidebarDisk = new(ListsHub.DevicePath);

	/// <summary>
	/// The About panes: the automation id each is found by and the text it must show.
	/// </summary>
	private static (string Id, string Marker) Pane(AboutPane pane) => pane switch
	{
		AboutPane.Notice => ("license.text", "Taltedex Agent (Quavavan Research)"),
		AboutPane.Licenses => ("licenses.intro", "Open-Source Licenses"),
		AboutPane.Detail => ("about.version", "About"),
		AboutPane.Category => ("settings.about", "About"),
		_ => throw new ArgumentOutOfRangeException(nameof(pane)),
	};
	/// <summary>
	/// Where an element draws, relative to the probe's root: its top-left corner and size.
	/// </summary>
	private static (double X, double Y, double Width, double Height) Placed(FrameworkElement e, ref Probe probe)
	{
		// The element's top-left corner, mapped into the probe root's coordinates.
		var at = e.TransformToVisual(probe.root).TransformPoint(new Windows.Foundation.Point(0, 0));
		return (at.X, at.Y, e.ActualWidth, e.ActualHeight);
	}

	/// <summary>Every visual under <paramref name="at"/>, depth-first.</summary>
	internal static IEnumerable<DependencyObject> Tree(DependencyObject? at)
	{
		// Each child is yielded before its own descendants.
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(at!); i++)
		{
			var child = VisualTreeHelper.GetChild(at!, i);
			yield return child;
			foreach (var nested in Tree(child)) yield return nested;
		}
	}

	internal static bool Writes(DependencyObject f) =>
		f is TextBox || f is RichEditBox || f is PasswordBox || f is RichTextBlock || f is TextBlock;

	internal static bool HasButtonRow() => Find("shell.tools") is StackPanel;

	internal static bool HasToolbar() => Find("shell.tools") is Grid;

	internal static ToggleSwitch? LogSwitch() =>
		Shown(Root).OfType<ToggleSwitch>().FirstOrDefault(t => Id(t) == "about.detailed-log");

	/// <summary>
	/// A toggle button in the open popups, found by its automation id.
	/// </summary>
	internal static ToggleButton? ToggleNamed(string id) =>
		InPopups().OfType<ToggleButton>().FirstOrDefault(p => Id(p) == id);

	/// <summary>
	/// What the Activity dialog shows: each row's text and time.
	/// </summary>
	internal static List<(string Text, string Time)> DialogRows() =>
		GroupActivityDialog.ShownRows.Select(r => (r.Text, r.Time)).ToList();

	/// <summary>
	/// Opens a room from its sidebar row and waits for the room's chat page.
	/// </summary>
	internal static async Task<GroupRoomPage> OpenRoom(string key)
	{
		// Click the sidebar's row with the pointer, as a person would.
		var row = await Until(() => Find("sidebar.room." + key), key + "'s sidebar row", 15);
		// After the wait, look the row up again and use the current element. Fall back to the
		// first one if the lookup now finds nothing.
		await Task.Delay(300);
		row = Find("sidebar.room." + key) ?? row;
		try { Mouse.Click(row); AppLog.Note("automation", "walk group-room-activity: " + key + "'s row clicked by pointer"); }
		catch (InvalidOperationException e)
		{
			// Belt and braces: the synthetic pointer missed, so open the room as the
			// click does, and say so.
			AppLog.Note("automation", $"walk group-room-activity: {key}'s row wasn't clicked ({e.Message}); opening the room as the click does");
			// If the pointer missed, open the room the same way the click would.
			Navigator.Go(new RoomDestination(key));
		}
		return await Until(() =>
		{
			var room = GroupRoomPage.Current;
			// Wait for a loaded page showing this key, because the current page may still be
			// another room.
			return room != null && room.IsLoaded && room.RoomKey == key ? room : null;
		}, key + "'s chat", 20);
	}

	/// <summary>
	/// One focus stop, checked: it must sit on screen and draw a focus visual. What is
	/// wrong goes into <paramref name="found"/>; the stop's name is returned.
	/// </summary>
	internal static string Reach(DependencyObject element, List<string> found)
	{
		var name = FocusKey(element);
		if (element is FrameworkElement fe)
		{
			var at = fe.TransformToVisual(Root).TransformPoint(new Windows.Foundation.Point(0, 0));
			var offScreen = KeyboardOnlyWalkProof.OnScreen(name, fe.ActualWidth, fe.ActualHeight, at.X, at.Y, Root.ActualWidth, Root.ActualHeight);
			if (offScreen != null) found.Add(offScreen);
		}
		if (element is not Control draw)
			found.Add($"{name} ({element.GetType().Name}) takes the focus but isn't a control that draws it");
		else if (!KeyboardOnlyWalkProof.DrawsFocus(draw.UseSystemFocusVisuals, draw is TextBox, draw.BorderThickness.Bottom))
			found.Add($"{name} ({draw.GetType().Name}) has the focus but draws no focus visual");
		return name;
	}

	/// <summary>
	/// The text an element shows: a text block's own, or a border's text blocks, one per line.
	/// </summary>
	internal static string Text(FrameworkElement e) => e switch
	{
		TextBlock t => t.Text ?? "",
		Border b => string.Join("\n", Shown(b).OfType<TextBlock>().Select(t => t.Text)),
		_ => "",
	};

	/// <summary>
	/// How a maths picture scored: for a matrix, its size, scale, inked pixels and whether
	/// its ink matches the words' colour; any other run is recorded as drawn.
	/// </summary>
	private static void ScorePicture(object element, Taltedex.Core.Transcripts.MathRun run, ref DrawnMaths a)
	{
		if (run.Kind == Taltedex.Core.Transcripts.MathRunKind.Picture
			&& element is InlineUIContainer { Child: Image matrixPicture }
			&& MathPictures.Of(matrixPicture) is { } matrix)
		{
			var ink = 0;
			if (matrix.Picture is { } pixels)
				for (var i = 3; i < pixels.Bgra.Length; i += 4) if (pixels.Bgra[i] != 0) ink++;
			a.found.Add(new MathWalkProof.Drawn(
				run.Kind, run.Block, run.Source.Trim(), run.Width, run.Height,
				matrix.Picture?.Width ?? 0, matrix.Picture?.Height ?? 0, matrix.Scale, ink,
				WordsColour(element) is SolidColorBrush walkWords && Same(matrix.Ink, walkWords)));
			return;
		}
		// Runs that are not matrices get zeros for picture size, scale and ink, and are recorded
		// as matching the words' colour.
		a.found.Add(new MathWalkProof.Drawn(run.Kind, run.Block, run.Source.Trim(), run.Width, run.Height, 0, 0, 0, 0, true));
	}


	/// <summary>
	/// Every maths run among a rendered cell's inlines, scored: a matrix's rides as an
	/// <see cref="InlineUIContainer"/>, and spans are searched for more.
	/// </summary>
	private static void WalkAlignedPictures(IEnumerable<Inline> inlines, ref DrawnMaths a)
	{
		foreach (var inline in inlines)
		{
			// A maths run is scored as a whole and not searched further. Only spans are descended
			// into.
			if (MarkdownRenderer.PlanOf(inline) is { } run)
			{
				ScorePicture(inline, run, ref a);
				continue;
			}
			if (inline is Span span)
				WalkAlignedPictures(span.Inlines, ref a);
		}
	}

	private static void RegisterPageCardsWalks() => Automation.NamedWalks["page-cards"] = PageCardsAsync;

	/// <summary>
	/// The page cards of a chat that hands over one page twice: the earlier card folded and the
	/// newest full, each reading its face; the newest card's picture arriving without moving the
	/// card; and the card's menu.
	/// </summary>
	private static async Task PageCardsAsync(Func<string, Task> shot)
	{
		if (AppState.Client is null) throw new InvalidOperationException("not signed in");
		Navigator.Go(new ChatDestination(PageCardsWalkProof.Bot, PageCardsWalkProof.Session, PageCardsWalkProof.Title, ""));
		var chat = await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == PageCardsWalkProof.Session
			&& c.MessageCount > 0 ? c : null, "the release page's chat", 20);
		var list = await Until(() => FindIn(chat, "chat.transcript") as ListView, "the transcript");
		// The newest message is brought into view, so both cards below the earlier one are drawn.
		if (list.Items.Count > 0) list.ScrollIntoView(list.Items[^1], ScrollIntoViewAlignment.Leading);
		var cards = await Until(() => Shown(list).OfType<PageCardView>().ToList() is { Count: >= 2 } drawn ? drawn : null,
			"the page's cards", 20);
		Anchor(PageCardsWalkProof.Cards([.. cards.Select(Seen)], PageCardView.CardHeight, PageCardView.FoldedCardHeight));
		await shot("page-cards");

		// The newest card's picture, within its wait, and the card keeping its height.
		var newest = cards[^1];
		var by = DateTime.UtcNow + PageCardsWalkProof.PictureWait;
		while (newest.PictureShown is null && DateTime.UtcNow < by) await Task.Delay(200);
		newest.UpdateLayout();
		Anchor(PageCardsWalkProof.Pictured(newest.PictureShown, newest.PictureTook ?? PageCardsWalkProof.PictureWait,
			newest.HeightBeforePicture ?? 0, newest.ActualHeight, PageCardView.CardHeight));
		await Task.Delay(400);
		await shot("page-cards-picture");

		// The card's menu, before anything is pinned.
		var menu = newest.ContextFlyout as MenuFlyout ?? throw new InvalidOperationException("the page card has no menu");
		menu.ShowAt(newest);
		var titles = await Until(() => InPopups().OfType<MenuFlyoutItem>().Select(i => i.Text).ToList() is { Count: > 0 } t ? t : null,
			"the page card's menu");
		Anchor(PageCardsWalkProof.MenuReads(titles, pinned: false));
		await shot("page-cards-menu");
		menu.Hide();
	}

	/// <summary>What one rendered card put on screen, read by an automation walk.</summary>
	internal static PageCardsWalkProof.Card Seen(PageCardView v) =>
		new PageCardsWalkProof.Card(v.PagePath, v.Folded, v.ActualHeight, v.NameShown, v.HintShown, v.PinShown);

	/// <summary>
	/// Throws when a walk's check found something wrong.
	/// </summary>
	internal static void Anchor(string? wrong)
	{
		if (wrong != null) throw new InvalidOperationException(wrong);
	}

	/// <summary>
	/// Picks a menu item through its automation peer; a toggle item, or one without an
	/// invoke pattern, closes the open popups and shows the chosen notice instead.
	/// </summary>
	private static void Choose(ref ScrollVisit a)
	{
		// Toggle items are never invoked. They fall through to closing the popups and showing the
		// notice.
		if (a.item is not ToggleMenuFlyoutItem
			&& FrameworkElementAutomationPeer.CreatePeerForElement(a.item) is IInvokeProvider invoker)
		{
			invoker.Invoke();
			return;
		}
		if (Root.XamlRoot is { } xamlRoot)
			foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
				popup.IsOpen = false;
		a.chat.ShowNotice(a.act(), Taltedex.Core.Voice.ReadRepliesAloud.NoticeDuration, false);
	}

	/// <summary>The gateway foot's numbers for one text scale, asked at that scale.</summary>
	private static void CheckFootAtScale(string at, ref Gateway a)
	{
		var foot = a.shell.FootGateway;
		var line = Shown(foot).OfType<GatewayFoot>().FirstOrDefault()
			?? throw new InvalidOperationException("the sidebar's foot has no gateway line");
		var run = Shown(line).OfType<TextBlock>().FirstOrDefault(t => Id(t) == "shell.gateway")
			?? throw new InvalidOperationException("the gateway's name isn't showing in the sidebar's foot");
		// Every value here is an x position in the shell's coordinates. The name is measured at
		// its run's right edge, the foot at its right edge, and the gear at its left edge. For
		// example, a name ending at 180 in a foot ending at 200, with the gear at 190, ends 20
		// inside its room and 10 before the gear.
		var nameLeft = FootX(run, run.ActualWidth, ref a);
		var footRight = FootX(foot, foot.ActualWidth, ref a);
		var gear = FootX(a.shell.FootSettingsButton, 0, ref a);
		var shown = run.Text ?? "";
		const string p = "automation";
		AppLog.Note(p, $"walk text-scale: foot {at}: sidebar {a.shell.SidebarList.ActualWidth:0} wide, name {line.WholeName.Length} characters shows {shown.Length}{(shown != line.WholeName ? " (cut in the middle)" : "")}, {run.ActualWidth:0.#} wide, ends {footRight - nameLeft:0.#} inside its room and {gear - nameLeft:0.#} before the gear{(run.IsTextTrimmed ? ", cut at its end" : "")}");
		// Judge returns null when the name fits. Any other value describes the problem.
		var wrong = Taltedex.Core.Gateways.GatewayFootFit.Judge(line.WholeName, shown, nameLeft, footRight, gear, run.IsTextTrimmed);
		// A misfit is recorded with its scale instead of thrown.
		if (wrong != null) { AppLog.Note("automation", $"walk text-scale: foot {at}: {wrong}"); a.findings.Add($"{wrong} ({at})"); }
	}

	/// <summary>
	/// Where a point along <paramref name="e"/> draws, in the shell's own coordinates.
	/// </summary>
	private static double FootX(FrameworkElement e, double x, ref Gateway a) =>
		e.TransformToVisual(a.shell).TransformPoint(new Windows.Foundation.Point(x, 0)).X;

	private sealed partial record RestWrite(string Method, string Path, string Query, bool? Archived);

	/// <summary>What placements are measured against: the probe's root.</summary>
	private struct Probe { public UIElement root; }

	/// <summary>The maths runs scored so far in one reading of the transcript.</summary>
	private struct DrawnMaths { public List<MathWalkProof.Drawn> found; }

	/// <summary>A menu choice in a chat: the item, the chat it acts on, and the notice it gives.</summary>
	private struct ScrollVisit { public MenuFlyoutItemBase item; public ChatPage chat; public Func<string> act; }

	/// <summary>The shell whose sidebar foot is measured, and what the measuring found.</summary>
	private struct Gateway { public ShellPage shell; public List<string> findings; }
}
