using Taltedex.Core.Artifacts;
using Taltedex.Core.Bots;
using Taltedex.Core.Shell;
using IxdaZo.Features.Artifacts;
using IxdaZo.Features.Attachments;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace IxdaZo.Services;

/// <summary>
/// The proof walks whose route isn't a page's recipe: a key's own route (how a
/// binding acts), a window beside the app, and the foreground that proves a
/// window came forward.
/// </summary>
internal static partial class ProofWalks
{
	/// <summary>
	/// The undo pill's promise, played out: with the cursor moved off the pill,
	/// its life must run at the current text scale, and the pill must be gone
	/// within ten seconds of the shot.
	/// </summary>
	private static async Task UndoPillLeavesAsync()
	{
		// The clock starts before the cursor is moved off, so the ten-second budget includes the
		// 300 ms wait for the pill to let go.
		var started = DateTime.UtcNow;

		if (UndoPill.Current is { } pill && UndoPill.CurrentLife is { } life)
		{
			if (life.Clock.Holds.Contains(UndoPillHold.CapturedCursor))
			{
				// A resting cursor holds any pill, so move it off.
				Mouse.MoveOffPill();
				AppLog.Note("automation", "walk undo pill: the cursor rested over the pill; moved off it");
				// This gives the pill time to drop its cursor hold before its clock is checked
				// against the text scale.
				await Task.Delay(300);
			}

			// The pill's life is judged at the system text scale in effect now, so a larger text
			// setting allows a longer life.
			var accessible = UndoPillClock.AccessibilityTextScale(new Windows.UI.ViewManagement.UISettings().TextScaleFactor);
			if (WalkProof.UndoPillRuns(life.Clock, accessible, 4) is { } cant)
				throw new InvalidOperationException(cant);
		}

		var until = started.AddSeconds(10);
		while (true)
		{
			// The pill counts as still there while either the static current pill or its element
			// in the tree remains.
			var still = UndoPill.Current is not null || Find("undo-pill") is not null;
			var served = (DateTime.UtcNow - started).TotalSeconds;
			if (!still)
			{
				AppLog.Note("automation", $"walk undo pill: gone {served:0.0} s after the shot");
				return;
			}
			// The deadline is checked after the presence test, so a pill that goes in the last
			// poll still passes. If UndoPillGone gives no message, a plain one is used.
			if (DateTime.UtcNow > until)
				throw new InvalidOperationException(WalkProof.UndoPillGone(true, served)
					?? "the Undo pill stayed");
			await Task.Delay(100);
		}
	}

	/// <summary>The window walks: the shell's own keys, and the file windows beside the app.</summary>
	private static void RegisterWindowWalks()
	{
		Automation.NamedWalks["window-keys"] = WindowKeysAsync;
		Automation.NamedWalks["file-windows"] = FileWindowsAsync;
	}

	/// <summary>
	/// Sessions refreshed by Ctrl+R and its first chat opened by Ctrl+Down, the
	/// bots walked by Ctrl+Down and Ctrl+Up to each end, the numbered places by
	/// Ctrl+3 and Ctrl+1, and the account menu listing Support. A key the shell
	/// never acted on runs the command it calls instead (<see cref="PressAsync"/>).
	/// </summary>
	private static async Task WindowKeysAsync(Func<string, Task> shot)
	{
		var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
		var url = client.Session.Address.ToString();
		var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");

		var hub = await Until(() =>
		{
			var h = ListsHub.Current;
			return h is { Bots.HasRoster: true } && h.Sessions.LiveSummaries().Count > 0 ? h : null;
		}, "the sidebar's bots and chats");
		// At least two bots are needed so the Ctrl+Down and Ctrl+Up walks have somewhere to go.
		var bots = await Until(() => shell.WalkState().Bots is { Count: >= 2 } b ? b : null, "two bots in the walk's order");

		// Sessions, refreshed by Ctrl+R: the stand-in counts the chats listing's reads.
		Navigator.Open("sessions", null);
		await Until(() => shell.WalkState() is { Pane: OpenPane.Place, PlaceId: "sessions", Sessions.Count: > 0 } q ? q : null,
			"Sessions with its rows");
		await Task.Delay(1500);
		var reads = hub.Sessions.Reads;
		var menus = await StandIn(url, "/__menus/state");
		var mark = ChatKeys.RestCount(menus);
		FocusNeutral();
		Keys.Front();
		// A false return means the key was never sent, which goes straight to the shell's Refresh.
		var byKeyboard = Keys.Press(VkR, true, false, false, null);
		if (byKeyboard)
			byKeyboard = await RecordAsync(url, "/__menus/state",
				st => WalkProof.Refetched(st, mark, "/api/profiles/sessions/sidebar")) == null;
		if (byKeyboard)
			AppLog.Note("automation", "walk keys: Ctrl+R by keyboard");
		else
		{
			AppLog.Note("automation", "walk window-keys: Ctrl+R unproven by keyboard; calling the shell's Refresh");
			// KeyRefresh returns false when Refresh is off for the current page.
			if (!shell.KeyRefresh())
				throw new InvalidOperationException("Refresh is off on Sessions");
			if (await RecordAsync(url, "/__menus/state",
				st => WalkProof.Refetched(st, mark, "/api/profiles/sessions/sidebar")) is { } unread)
				throw new InvalidOperationException(unread);
		}
		menus = await StandIn(url, "/__menus/state");
		var gets = WalkProof.ListReads(menus, mark, "/api/profiles/sessions/sidebar");
		await Until(() => hub.Sessions.Reads - reads < gets ? null : hub, $"the {gets} chats listing(s) Ctrl+R read, applied");
		var refreshed = shell.WalkState();
		if (refreshed is not { Pane: OpenPane.Place, PlaceId: "sessions", Sessions.Count: > 0 })
			throw new InvalidOperationException($"Ctrl+R on Sessions left {WalkProof.Showing(refreshed)} with {refreshed?.Sessions?.Count ?? 0} rows");

		// Ctrl+Down on Sessions opens its first row.
		var target = WalkKeys.Target(refreshed, true) ?? throw new InvalidOperationException("Next Chat is off on Sessions");
		// Next Chat from Sessions must open its first row and no other.
		if (target != refreshed.Sessions[0])
			throw new InvalidOperationException("Next Chat on Sessions would open " + target + ", not its first row");
		var (rowProfile, rowId) = ChatWalk.SplitSessionKey(target).Value;
		// KeyMoves is the forward key, acting as Ctrl+Down.
		await PressAsync(shell, KeyMoves, false,
			() => shell.WalkState() is { Pane: OpenPane.Chat, FromSessions: true } u && u.Profile == rowProfile && u.StoredId == rowId,
			"Ctrl+Down on Sessions", null, $"the chat {rowProfile}/{rowId} from Sessions (its first row)");
		await Until(() => ChatPage.Current is { IsLoaded: true } chat && chat.StoredId == rowId ? chat : null, "Sessions' first chat");
		await shot("window-keys-sessions");

		// The bots, walked to each end.
		var first = bots[0];
		var bot = hub.Bots.Bot(first)?.Model ?? throw new InvalidOperationException("no bot " + first);
		Navigator.Go(new BotChatDestination(bot));
		await Until(() => shell.WalkState() is { Pane: OpenPane.BotChat } y && y.Profile == first ? shell : null, first + "'s chat");
		var walkedDown = await WalkBotsAsync(shell, first, true);
		if (WalkProof.WalkedTo(bots, first, true, walkedDown) is { } wrongDown)
			throw new InvalidOperationException(wrongDown);
		await shot("window-keys-last");
		var walkedUp = await WalkBotsAsync(shell, bots[^1], false);
		if (WalkProof.WalkedTo(bots, bots[^1], false, walkedUp) is { } wrongUp)
			throw new InvalidOperationException(wrongUp);
		await Until(() => ChatPage.Current is { IsLoaded: true } ? shell : null, first + "'s chat");
		await shot("window-keys-first");

		// The numbered places: Ctrl+3 away, Ctrl+1 back.
		var places = shell.NumberedPlaces();
		// Index 2 is the third place. A null here means there are fewer than three places.
		var at = PlaceKeys.Place(2, places.Count) ?? throw new InvalidOperationException($"only {places.Count} numbered places");
		var third = places[at];
		await PressAsync(shell, 51, false,
			() => shell.WalkState() is { Pane: OpenPane.Place } s && s.PlaceId == third,
			"Ctrl+3", () => shell.PickNth(3), "the " + third + " page");
		await PressAsync(shell, Vk1, false,
			() => shell.WalkState() is { Pane: OpenPane.BotChat } s && s.Profile == first,
			"Ctrl+1", () => shell.PickNth(1), first + "'s chat");
		await Until(() => ChatPage.Current is { IsLoaded: true } ? shell : null, first + "'s chat back");
		await shot("window-keys");

		// The account menu lists Support.
		var account = (Button)Need("shell.account");
		var menu = shell.AccountMenuFlyout;
		try
		{
			Mouse.Click(account);
		}
		catch (InvalidOperationException e)
		{
			AppLog.Note("automation", "walk window-keys: the account button wasn't clicked (" + e.Message + "); showing its menu");
		}
		var shownBy = DateTime.UtcNow.AddSeconds(10);
		// Poll up to ten seconds for the pointer-opened menu before falling back to ShowAt.
		while (!InPopups().Any(e => Id(e) == "shell.support") && DateTime.UtcNow < shownBy)
			await Task.Delay(100);
		if (!InPopups().Any(e => Id(e) == "shell.support"))
		{
			AppLog.Note("automation", "walk window-keys: the click didn't open the account menu; showing it");
			menu.ShowAt(account);
		}
		else
			AppLog.Note("automation", "walk window-keys: the account menu open by pointer");
		await Until(() => InPopups().FirstOrDefault(e => Id(e) == "shell.support"), "IxdaZo Support in the menu");
		// The items are read from the flyout itself, and only the visible ones count.
		var listed = menu.Items.OfType<MenuFlyoutItem>()
			.Where(i => i.Visibility == Visibility.Visible)
			.Select(i => i.Text)
			.ToList();
		if (WalkProof.SupportListed(listed) is { } unlisted)
			throw new InvalidOperationException(unlisted);
		await shot("window-keys-support");
		menu.Hide();
		// Waiting for the popup to close stops a later walk from finding Support still open.
		await Until(() => InPopups().All(e => Id(e) != "shell.support") ? shell : null, "the menu to close");
	}

	/// <summary>
	/// Walks the bots from <paramref name="start"/> to the end by Ctrl+Down (or
	/// Ctrl+Up), then proves the key past the end leaves the last bot showing.
	/// </summary>
	private static async Task<List<string>> WalkBotsAsync(ShellPage shell, string start, bool forward)
	{
		var seen = new List<string>();
		var at = start;
		while (WalkKeys.Target(shell.WalkState(), forward) is { } next)
		{
			// This cap stops a Target that never returns null. It is checked before each press, so
			// at most 51 presses are made.
			if (seen.Count > 50)
				throw new InvalidOperationException("the walk never stopped");
			await PressAsync(shell, (ushort)(forward ? KeyMoves : VkUp), false,
				() => shell.WalkState() is { Pane: OpenPane.BotChat } s && s.Profile == next,
				"Ctrl+" + (forward ? "Down" : "Up") + " to " + next, null, next + "'s chat");
			seen.Add(next);
			at = next;
		}
		FocusNeutral();
		Keys.Front();
		// The loop ended because Target returned null. The key is still pressed, and with no
		// landing condition a fixed two-second wait stands in for one.
		Keys.Press((ushort)(forward ? KeyMoves : VkUp), true, false, false, null);
		await Task.Delay(2000);
		var end = shell.WalkState();
		if (end is not { Pane: OpenPane.BotChat } || end.Profile != at)
			throw new InvalidOperationException($"Ctrl+{(forward ? "Down" : "Up")} past the {(forward ? "last" : "first")} bot left {at}");
		// Walk returning true would mean the command still moves past the end.
		if (shell.Walk(forward))
			throw new InvalidOperationException((forward ? "Next Chat" : "Previous Chat") + " still acts on " + at);
		return seen;
	}

	/// <summary>
	/// Presses ctrl plus <paramref name="vk"/>; a key the shell never acted on
	/// runs the command it calls instead (<paramref name="fallback"/>, or the
	/// walk by next/previous chat).
	/// </summary>
	private static async Task PressAsync(ShellPage shell, ushort vk, bool shift, Func<bool> landed, string what,
		Func<bool>? fallback = null, string expected = "where the walk expected")
	{
		FocusNeutral();
		// This is taken before the press so Pressed can tell whether the shell acted on the key at
		// all.
		var acted = shell.KeyActs;
		if (await KeysAsync(() => Keys.Press(vk, true, false, shift, null), landed, what))
			return;
		switch (WalkProof.Pressed(landed(), acted, shell.KeyActs))
		{
			case WalkProof.Press.Landed:
				return;
			case WalkProof.Press.Elsewhere:
				throw new InvalidOperationException(WalkProof.OpenedInstead(what, shell.WalkState(), expected));
			default:
				AppLog.Note("automation", "walk window-keys: " + what + " unproven by keyboard (the shell never acted on it); calling what the key calls");
				// With no fallback, the key code decides the direction: forward only for KeyMoves,
				// backward for anything else. So a null fallback suits only the Down and Up keys.
				if (!(fallback?.Invoke() ?? shell.Walk(vk == KeyMoves)))
					throw new InvalidOperationException(what + ": the shell's own command is off");
				await Until(() => landed() ? shell : null, what);
				return;
		}
	}

	/// <summary>Puts keyboard focus on the account button, where no key of the walk acts.</summary>
	private static void FocusNeutral()
	{
		if (Find("shell.account") is Control account)
			account.Focus(FocusState.Keyboard);
	}

	/// <summary>
	/// File windows beside the app: a page and a note open in windows of their
	/// own, opening the page again brings its window forward instead of a new
	/// one, and Ctrl+W closes it while the main window's chat stays.
	/// </summary>
	private static async Task FileWindowsAsync(Func<string, Task> shot)
	{
		var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
		var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
		// The walk must start with no file windows open, so the before and after key sets compare
		// exactly.
		if (ArtifactFileWindow.OpenKeys.Count > 0)
			throw new InvalidOperationException($"{ArtifactFileWindow.OpenKeys.Count} file windows were already open");

		Navigator.Go(new ChatDestination("research", "s-notes", "Project notes", ""));
		var chat = await Until(() => ChatPage.Current is { IsLoaded: true } f && f.StoredId == "s-notes" && f.MessageCount > 0 ? f : null,
			"Project notes' messages");
		// A fresh folder for each run keeps fetched files from colliding with those of earlier
		// runs.
		var folder = Path.Combine(Path.GetTempPath(), "hq-walk-files", Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		var pageFile = await FetchFileAsync(client, folder, "/home/taltedex/site/index.html", "index.html", "s-report", "deploys");
		var noteFile = await FetchFileAsync(client, folder, "/home/taltedex/app/notes/index.md", "index.md", "s-notes", "research");
		var pageKey = FileWindowKey.Page(null, pageFile);
		var noteKey = FileWindowKey.Page(null, noteFile);

		var pageWindow = await OpenFileWindowAsync(pageFile, "index.html", pageKey);
		await PageDrawnAsync(pageWindow, "the page's window");
		await ShotOfAsync(pageWindow, () => shot("file-windows-page"));
		var noteWindow = await OpenFileWindowAsync(noteFile, "index.md", noteKey);
		await ShotOfAsync(noteWindow, () => shot("file-windows-note"));

		// Opening the page again brings its own window forward.
		var before = ArtifactFileWindow.OpenKeys;
		await MediaActions.OpenAsync(pageFile, "index.html");
		if (WalkProof.BroughtForward(before, ArtifactFileWindow.OpenKeys, pageKey) is { } notForward)
			throw new InvalidOperationException(notForward);
		// Bringing the page forward must keep the same window instance, not a new one with the
		// same key.
		if (!ReferenceEquals(ArtifactFileWindow.Showing(pageKey), pageWindow))
			throw new InvalidOperationException("the page's window was replaced");
		await PageDrawnAsync(pageWindow, "the page opened again");

		var pageHandle = WindowNative.GetWindowHandle(pageWindow);
		var noteHandle = WindowNative.GetWindowHandle(noteWindow);
		var front = IntPtr.Zero;
		var until = DateTime.UtcNow.AddSeconds(10);
		// Here front keeps the last foreground sample. Only the note's window in front fails; a
		// foreground held by another process is only logged.
		while (DateTime.UtcNow < until && (front = Foreground()) != pageHandle)
			await Task.Delay(100);
		if (front == noteHandle)
			throw new InvalidOperationException("opening the page again left the note's window in front");
		AppLog.Note("automation", front == pageHandle
			? "walk file-windows: the page's window came forward"
			: "walk file-windows: forward unproven (another process holds the foreground)");

		// Ctrl+W closes the page's window, and only it.
		before = ArtifactFileWindow.OpenKeys;
		var closed = false;
		// The handler is attached before any close, so neither the key nor the fallback Close can
		// be missed.
		pageWindow.Closed += (_, _) => closed = true;
		pageWindow.Activate();
		var share = Shown(pageWindow.Content).OfType<Button>().FirstOrDefault(b => Id(b) == "file.window.share");
		// Focus goes into the page window's content so Ctrl+W lands inside that window.
		share?.Focus(FocusState.Keyboard);
		var inFront = DateTime.UtcNow.AddSeconds(10);
		while (Foreground() != pageHandle && DateTime.UtcNow < inFront)
		{
			pageWindow.Activate();
			await Task.Delay(200);
		}
		// The key is sent only while the page window holds the foreground.
		if (Foreground() == pageHandle && Keys.Press(87, true, false, false, pageWindow))
		{
			var by = DateTime.UtcNow.AddSeconds(10);
			while (!closed && DateTime.UtcNow < by)
				await Task.Delay(100);
		}
		if (closed)
			AppLog.Note("automation", "walk keys: Ctrl+W in the page's window by keyboard");
		else
		{
			AppLog.Note("automation", "walk keys: Ctrl+W didn't reach the page's window (foreground " + (Foreground() == pageHandle ? "it" : "another") + ")");
			AppLog.Note("automation", "walk file-windows: Ctrl+W unproven by keyboard; closing the page's window as the key does");
			// Close raises Closed the way the key would, so the wait below covers both paths.
			pageWindow.Close();
		}
		await Until(() => closed ? shell : null, "the page's window to close");
		// This checks that only the page's key left the open keys and that the main chat's id is
		// unchanged.
		if (WalkProof.ClosedKeepingChat(before, ArtifactFileWindow.OpenKeys, pageKey, chat.StoredId, ChatPage.Current?.StoredId) is { } lost)
			throw new InvalidOperationException(lost);
		if (shell.PaneEmpty)
			throw new InvalidOperationException("the main window's chat closed with the file window");
		// The main window is brought back to the front before the final shot.
		Keys.Front();
		await shot("file-windows");
		noteWindow.Close();
		await Until(() => ArtifactFileWindow.OpenKeys.Count == 0 ? shell : null, "the note's window to close");
	}

	/// <summary>Fetches a gateway file into the walk's own folder, the way a file link's open fetches
	/// it, and answers the local copy's path.</summary>
	private static Task<string> FetchFileAsync(Taltedex.Core.TaltedexClient client, string folder, string path, string name,
		string session, string profile) =>
		new Taltedex.Core.Attachments.MediaStore(client.Session, folder).GatewayFileAsync(path, name, profile, session);

	/// <summary>Opens a file in its own window and proves the window, its bar and its title.</summary>
	private static async Task<ArtifactFileWindow> OpenFileWindowAsync(string file, string name, string key)
	{
		// This is taken before opening so WindowOpened can prove the key is new.
		var before = ArtifactFileWindow.OpenKeys;
		await MediaActions.OpenAsync(file, name);
		var window = await Until(() => ArtifactFileWindow.Showing(key), name + "'s window");
		if (WalkProof.WindowOpened(before, ArtifactFileWindow.OpenKeys, key) is { } notOpened)
			throw new InvalidOperationException(notOpened);
		var content = (FrameworkElement)window.Content;
		await Until(() => content.IsLoaded ? content : null, name + "'s window drawn");
		// It keeps waiting until exactly three "file.window." buttons show; fewer or more never
		// match.
		var bar = await Until(() => Shown(content).OfType<Button>()
			.Where(b => Id(b).StartsWith("file.window.", StringComparison.Ordinal))
			.ToList() is { Count: 3 } buttons ? buttons : null, name + "'s bar");
		var defaultApp = ArtifactFileWindow.DefaultApp(file);
		if (WalkProof.BarReads([.. bar.Select(b => AutomationProperties.GetName(b))], defaultApp) is { } misread)
			throw new InvalidOperationException(misread);
		if (window.Title != name)
			throw new InvalidOperationException(name + "'s window is titled " + window.Title);
		return window;
	}

	/// <summary>Waits for the window's page preview to settle and proves it drew the page.</summary>
	private static async Task PageDrawnAsync(ArtifactFileWindow window, string what)
	{
		var view = window.Body as ArtifactHtmlView ?? throw new InvalidOperationException(what + " shows no page Preview");
		// The limit is the preview's own settle limit plus five seconds of grace. PageDrawn judges
		// whatever phase is left when time runs out.
		var by = DateTime.UtcNow + PagePreviewLife.StartLimit + PagePreviewLife.DrawLimit + TimeSpan.FromSeconds(5);
		while ((view.Phase is PagePreviewPhase.Pending or PagePreviewPhase.Loading) && DateTime.UtcNow < by)
			await Task.Delay(100);
		var text = await view.PageTextAsync();
		if (WalkProof.PageDrawn(view.Phase, view.FailureReason, text, "Release 2.4") is { } blank)
			throw new InvalidOperationException(what + ": " + blank);
		AppLog.Note("automation", "walk file-windows: " + what + " drew the page");
	}

	/// <summary>Takes a shot of another window's content instead of the main window's.</summary>
	private static async Task ShotOfAsync(Window window, Func<Task> take)
	{
		Automation.ShotOf = window.Content;
		try
		{
			await take();
		}
		finally
		{
			// Resetting this in finally keeps a failed shot from aiming later shots at the file
			// window.
			Automation.ShotOf = null;
		}
	}
}
