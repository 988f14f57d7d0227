/*
 * Shows one group chat room over the session that GroupRooms.Open returns for the navigation key.
 * The session's change callbacks only mark the page dirty and queue a single Apply on the
 * dispatcher. Apply then redraws the title, status and avatar, keeps one MessageView per message
 * id, and refreshes the typing strips, the empty-room layout, find and the composer. Keys in the
 * composer go first to the mention drawer; after that, Enter sends or stops and Escape closes find
 * or stops the room. Leaving the page unhooks and disposes the session, and many public members
 * exist only as handles for tests.
 */
using Taltedex.Core.Groups;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.ChatFind;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Groups;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using IxdaZo.ViewModels;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.Graphics;

namespace IxdaZo.Pages;

/// <summary>
/// A group chat: one transcript, several bots, one composer.
/// The page is the room's view over its session.
/// </summary>
public sealed class GroupRoomPage : Page {
	/// <summary>
	/// Set only when a room actually opens, and cleared on leaving only while it still points at
	/// this page, so a newer page's value survives; Stop and CantSend compare against it to tell
	/// whether this page is still the one shown.
	/// </summary>
	public static GroupRoomPage? Current { get; private set; }

	/// <summary>
	/// The navigation parameter; any other parameter, or a Key that GroupRooms.Open can't find,
	/// leaves the page with the "isn't on this PC" status and no session.
	/// </summary>
	public sealed record Args(string Key);

	// ── automation ids ──────────────────────────────────────────

	public const string TitleId = "room.title";
	public const string AvatarId = "room.avatar";
	/// <summary>
	/// Set on every typing strip, so several elements share this id when several senders type at
	/// once.
	/// </summary>
	public const string TypingId = "chat.typing";
	public const string MoreId = "room.more";
	public const string EmptyId = "room.empty";
	public const string NoticeId = "room.notice";

	/// <summary>
	/// Null before a room opens and again after leaving, so readers copy it to a local and check it
	/// first.
	/// </summary>
	GroupRoomSession session;
	/// <summary>
	/// Set by Dirty and cleared at the start of Apply, so any number of session changes between two
	/// dispatcher turns cost one redraw.
	/// </summary>
	bool dirty;
	/// <summary>
	/// Keeps Stop from running twice while its await is pending; reset in Stop's finally.
	/// </summary>
	bool stopping;
	/// <summary>
	/// Keyed by message id, so a message already drawn is updated in place rather than getting a
	/// new view; Apply drops ids the model no longer holds, and the find host's Owns searches these
	/// views.
	/// </summary>
	readonly Dictionary<string, (MessageItem item, MessageView view)> rows = [];

	readonly TextBlock title;
	readonly TextBlock status;
	readonly Grid avatar;
	/// <summary>
	/// The image text last drawn in the header avatar; together with ShownFaces it decides whether
	/// ShowAvatar rebuilds the head.
	/// </summary>
	string? avatarImage;
	readonly Button more;
	readonly MenuFlyout moreMenu;
	readonly Grid emptyRoom;
	readonly StackPanel emptyContent;
	readonly Grid emptyAvatar;
	/// <summary>
	/// Room key, image and face profiles joined into one string; the empty-room mosaic is rebuilt
	/// only when this changes.
	/// </summary>
	string? emptyAvatarKey;
	readonly TextBlock emptyName;
	readonly TextBlock emptyMembers;
	readonly TextBlock emptyHint;
	/// <summary>
	/// May stay null, so every use goes through a null-conditional call.
	/// </summary>
	ChatFindBar? find;
	readonly StackPanel transcript;
	readonly ScrollViewer scroller;
	readonly StackPanel typing;
	readonly TextBlock notice;
	readonly TextBox composer;
	readonly Button send;
	readonly FontIcon sendGlyph;
	/// <summary>
	/// The storyboards of the dots now animating; StopWaves stops and clears them before strips are
	/// rebuilt and when the page is left, and DotsNow reads them.
	/// </summary>
	readonly List<Storyboard> waves = [];
	/// <summary>
	/// Its AnimationsEnabled value decides whether the typing dots move, and its two change events
	/// feed the handlers below.
	/// </summary>
	readonly UISettings ui = new();

	/// <summary>
	/// FindChanged is raised at the end of every Apply and FindClosed on leaving the page;
	/// RoomFindHost hands both to the find bar.
	/// </summary>
	event Action? FindChanged;
	event Action? FindClosed;

	/// <summary>
	/// Theme brushes are looked up by resource key each time an element is built or repainted.
	/// </summary>
	static Microsoft.UI.Xaml.Media.Brush Brush(string key) => ThemeBrushes.Get(key);

	/// <summary>
	/// The work is queued onto the page's dispatcher, and shutdown, loaded state and session are
	/// checked again there because they can change before it runs.
	/// </summary>
	void OnAnimationsChanged(UISettings sender, UISettingsAnimationsEnabledChangedEventArgs args) {
		if (AppShutdown.Stopping) return;
		DispatcherQueue.TryEnqueue(() => {
			if (AppShutdown.Stopping || !IsLoaded || session is not { } s) return;
			ShownTyping = [];   // forget the strips so the dots are built again
			ShowTyping(s.Typing);
		});
	}

	/// <summary>
	/// A new text scale changes the measured text heights, so the empty-room fit is worked out
	/// again at the current size.
	/// </summary>
	void OnTextScaleChanged(UISettings sender, object args) {
		if (AppShutdown.Stopping) return;
		DispatcherQueue.TryEnqueue(() => {
			if (AppShutdown.Stopping || !IsLoaded) return;
			LayoutEmpty(emptyRoom.ActualWidth, emptyRoom.ActualHeight);
		});
	}

	// ── the tests' handles ──────────────────────────────────────

	public string? RoomKey => session?.RoomKey;
	public string ShownTitle => session?.Title ?? "";
	/// <summary>
	/// Fills the menu first, so the ids match the session's present state; items whose automation
	/// id is empty, such as separators, are dropped.
	/// </summary>
	public IReadOnlyList<string> MoreIds() {
		FillMore();
		return [.. moreMenu.Items.Select(i => AutomationProperties.GetAutomationId(i)).Where(i => i.Length > 0)];
	}
	public IReadOnlyList<string> ShownFaces { get; private set; } = [];
	/// <summary>
	/// True when the send button's glyph is the stop form that SendButton returns for true.
	/// </summary>
	public bool StopShown => sendGlyph.Glyph == GroupRoomChrome.SendButton(true).Glyph;

	public bool RoomRunning => session?.RoomRunning ?? false;
	public string ComposerText => composer.Text;
	public void AutomationFindInChat() => find?.Open();
	/// <summary>
	/// Fire and forget: the dialog's task is discarded, and nothing happens without a session and a
	/// hub.
	/// </summary>
	public void AutomationActivity() {
		var s = session;
		var hub = IxdaZo.Features.Bots.ListsHub.Current;
		if (s is not null && hub is not null) _ = ShowActivity(hub, s.RoomKey);
	}
	/// <summary>
	/// A snapshot for tests: the animation setting, whether each dot storyboard is Active, and how
	/// far into its clock each one is.
	/// </summary>
	public (bool animations, IReadOnlyList<bool> running, IReadOnlyList<double> times) DotsNow() {
		var animates = ui.AnimationsEnabled;
		var running = waves.Select(w => w.GetCurrentState() == ClockState.Active).ToList();
		var times = waves.Select(w => w.GetCurrentTime().TotalSeconds).ToList();
		return (animates, running, times);
	}
	/// <summary>Typing is per sender: several strips can stand at once, each with
	/// its own label, face and wave.</summary>
	public IReadOnlyList<(string label, string? profile)> ShownTyping { get; private set; } = [];
	/// <summary>
	/// Counts three dots per strip whether or not they animate, since every strip builds three.
	/// </summary>
	public int DotsShown => typing.Children.Count * 3;
	public bool EmptyShown => emptyRoom.Visibility == Visibility.Visible;
	public RoomEmptyFit.Layout? EmptyFit { get; private set; }
	public ChatFindBar? FindBar => find;
	/// <summary>The tests' handles on the empty group's words.</summary>
	public string EmptyName => emptyName.Text;
	public string EmptyMembers => emptyMembers.Text;
	public string EmptyHint => emptyHint.Text;
	public void CloseMore() => moreMenu.Hide();
	/// <summary>
	/// Views without an item are skipped, and any role other than User or Assistant reads as
	/// "system".
	/// </summary>
	public IReadOnlyList<(string speaker, string who, string text)> ShownRows() => transcript.Children.OfType<MessageView>()
		.Where(v => v.Item is not null)
		.Select(v => (SenderShown(v), v.Item!.Role == Role.User ? "user" : v.Item.Role == Role.Assistant ? "assistant" : "system", v.Item.Text))
		.ToList();

	/// <summary>The label a message shows above itself, found by walking the
	/// visual tree for the named text.</summary>
	static string? SenderShown(DependencyObject root) {
		// Depth-first over the visual tree; the first matching text wins, and null comes back when
		// no message label is drawn beneath root.
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
			var child = VisualTreeHelper.GetChild(root, i);
			if (child is TextBlock t && AutomationProperties.GetAutomationId(t) == "chat.sender.name") return t.Text;
			var shown = SenderShown(child);
			if (shown != null) return shown;
		}
		return null;
	}
	public void AutomationSend(string text) { composer.Text = text; SendOrStop(); }

	// ── lifecycle ───────────────────────────────────────────────

	protected override void OnNavigatedTo(NavigationEventArgs e) {
		// Without an Args parameter, Open is not called and the page takes the same "not on this
		// PC" path as a missing room.
		var args = e.Parameter as Args;
		var open = args is null ? null : GroupRooms.Open(args.Key);
		if (open is null) {
			title.Text = "";
			status.Text = "This group chat isn't on this PC anymore.";
			return;
		}
		Current = this;
		session = open;
		// With no client the room reads as Offline.
		open.ConnectionProvider = () => AppState.Client?.Rpc.State ?? ConnectionState.Offline;
		open.OnChange = _ => Dirty();
		open.OnChromeChange = Dirty;   // who is selected has no transcript change to wake this page
		// Deletion can be reported off the UI thread, so the status and composer change is queued
		// onto the dispatcher.
		open.OnRoomGone = name => DispatcherQueue.TryEnqueue(() => {
			status.Text = $"“{name}” was deleted.";
			composer.IsEnabled = false;              // for good; there's nothing to keep sending to
		});
		composer.PlaceholderText = GroupRoomChrome.Placeholder(open.Title);
		GroupRoomChrome.Open(open);
		Apply();
		ScrollToEnd();
		// If focus can't be taken yet, it is asked for once more when the page loads; the local
		// handler removes itself first so later loads leave focus alone.
		if (!composer.Focus(FocusState.Programmatic)) Loaded += AskCaret;
		void AskCaret(object sender, RoutedEventArgs a) { Loaded -= AskCaret; composer.Focus(FocusState.Programmatic); }
	}

	protected override void OnNavigatedFrom(NavigationEventArgs e) {
		// Another page may already have become Current, so only this page's own reference is
		// cleared.
		if (ReferenceEquals(Current, this)) Current = null;
		// The dot storyboards are stopped and strips cleared before the session is torn down, so
		// nothing keeps animating on a page that is gone.
		StopWaves();
		ShownTyping = [];
		typing.Children.Clear();
		find?.Close();
		FindClosed?.Invoke();
		// The callbacks are unhooked before Dispose, so a late change or deletion from the session
		// can no longer reach this page's controls.
		if (session is { } s) {
			s.StopObserving();
			s.OnChange = null;
			s.OnChromeChange = null;
			s.OnRoomGone = null;
			s.Dispose();
		}
		session = null!;
	}

	/// <summary>
	/// Three changes arriving in one dispatcher turn queue a single Apply, because only the first
	/// finds dirty false.
	/// </summary>
	void Dirty() {
		if (dirty) return;
		dirty = true;
		DispatcherQueue.TryEnqueue(Apply);
	}

	// ── drawing ─────────────────────────────────────────────────

	void Apply() {
		// Cleared before anything is read, so a change arriving during this redraw queues another
		// one instead of being lost.
		dirty = false;
		var s = session;
		if (s is null) return;
		// The view follows new messages only if it was already within 60 pixels of the bottom:
		// with ScrollableHeight 1000, an offset of 950 follows and 900 stays put.
		var follow = scroller.VerticalOffset >= scroller.ScrollableHeight - 60;

		title.Text = s.Title.ToUpperInvariant();
		status.Text = s.RoomStatusLine;
		ShowAvatar(s);

		var model = s.Messages;
		var nodes = new List<MessageView>(model.Count);
		var seen = new HashSet<string>();
		var fewer = ChatDisplaySettings.FewerTimestamps;              // read once per redraw
		DateTimeOffset previous = DateTimeOffset.Now;                 // "yesterday" is measured from wall time
		DateTimeOffset? lastShown = null;                             // the last stamped one actually displayed, not the last seen
		// Only messages with a timestamp and either parts or an error can get a day heading or
		// move lastShown, so empty placeholders never split days.
		for (var i = 0; i < model.Count; i++) {
			var message = model[i];
			seen.Add(message.Id);
			// The break test compares against the previous displayed stamp before lastShown moves
			// on to this message.
			var heading = message.Timestamp is { } at && (message.Parts.Count > 0 || message.Error != null) && DayLines.NeedsBreak(lastShown, at, fewer)
				? DayLines.Label(at, previous) : null;
			if (message.Timestamp is { } stamp && (message.Parts.Count > 0 || message.Error != null)) lastShown = stamp;
			// The reply context falls back to the room title for a message without a sender, and
			// MessageRuns and ShowsSenderName both learn whether a heading now opens this message.
			var display = new MessageDisplay(heading, MessageRuns.At(model, i, fewer, heading != null), new ReplyContext { BotName = message.Sender?.Name ?? s.Title }, null)
				{ ShowsSender = GroupRoomChrome.ShowsSenderName(model, i, heading != null) };
			// An existing row gets the new message and display; only unseen ids create an item and
			// its view.
			if (rows.TryGetValue(message.Id, out var pair)) pair.item.Update(message, display);
			else {
				var item = new MessageItem(message, null, display);
				pair = (item, new MessageView { Item = item });
				rows[message.Id] = pair;
			}
			nodes.Add(pair.view);
		}
		// Copied to a list first, because the dictionary can't be changed while its keys are being
		// enumerated.
		foreach (var key in rows.Keys.Where(k => !seen.Contains(k)).ToList()) rows.Remove(key);
		// The panel is rebuilt only when the views or their order differ, so an ordinary redraw
		// keeps the existing elements and their state.
		if (!transcript.Children.OfType<MessageView>().SequenceEqual(nodes)) {
			transcript.Children.Clear();
			foreach (var node in nodes) transcript.Children.Add(node);
			transcript.Children.Add(typing);   // last, always
		}

		ShowTyping(s.Typing);
		ShowEmpty(s, model);
		FindChanged?.Invoke();
		UpdateComposer();
		// The follow decision was taken before the redraw, since the new content changes
		// ScrollableHeight.
		if (follow) ScrollToEnd();
	}

	/// <summary>
	/// Nothing is rebuilt when the same label and profile pairs are already shown as the same
	/// number of strips; clearing ShownTyping or the panel forces a rebuild.
	/// </summary>
	void ShowTyping(IReadOnlyList<RoomTyping> indicators) {
		var shown = indicators.Select(i => (i.Label, profile: i.Sender?.Profile)).ToList();
		if (shown.SequenceEqual(ShownTyping) && typing.Children.Count == shown.Count) return;   // same strips
		ShownTyping = shown;
		StopWaves();
		typing.Children.Clear();
		// Reduced motion keeps the strip but stops the dots.
		var animates = TypingDots.Animates(ui.AnimationsEnabled);
		// Seconds since the system started, read once so every dot in every strip is phased
		// against the same moment.
		var clock = Environment.TickCount64 / 1000.0;
		// The gap above the typing area appears only while at least one strip stands.
		typing.Margin = new Thickness(0, indicators.Count > 0 ? 8 : 0, 0, 0);
		foreach (var indicator in indicators) {
			var line = new StackPanel {
				Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(24, 0, 24, 0),
			};
			// The strip names the bot who is typing, so each one gets their face.
			AutomationProperties.SetAutomationId(line, TypingId);
			AutomationProperties.SetName(line, indicator.Label);   // the label needs to reach a screen reader
			var face = new BotHead { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
			if (indicator.Sender is { } sender) {
				// The face uses the bot's model when the hub knows the profile, otherwise it shows
				// the profile name.
				var bot = IxdaZo.Features.Bots.ListsHub.Current?.Bots.Bot(sender.Profile)?.Model;
				if (bot is not null) face.Bot = bot; else face.DisplayName = sender.Profile;
				AutomationProperties.SetAutomationId(face, "chat.typing.face");
			} else face.Visibility = Visibility.Collapsed;   // the label's text carries the name
			line.Children.Add(face);
			var wave = new StackPanel {
				Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center,
			};
			// Dots are collected only when they animate; under reduced motion none are added, so
			// no storyboard is made for them.
			var dots = new List<(UIElement dot, int index)>();
			for (var i = 0; i < 3; i++) {
				var dot = new Ellipse {
					Width = 6, Height = 6, Fill = Brush("TextFillColorSecondaryBrush"), Opacity = 0.6,
				};
				AutomationProperties.SetAutomationId(dot, $"chat.typing.dot.{i}");
				wave.Children.Add(dot);
				if (animates) dots.Add((dot, i));
			}
			line.Children.Add(new Border {
				CornerRadius = new CornerRadius(14), Height = 28, Padding = new Thickness(12, 0, 12, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Background = Brush("CardBackgroundFillColorSecondaryBrush"),
				Child = wave,
			});
			line.Children.Add(new TextBlock {
				Text = indicator.Label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
				Foreground = Brush("TextFillColorSecondaryBrush"),
			});
			typing.Children.Add(line);
			// Each storyboard starts after its strip is in the panel, and a failed start costs
			// only that dot's motion.
			foreach (var (dot, i) in dots) {
				try { waves.Add(Wave(dot, i, clock)); }
				// WinUI has begun no animation yet. The dot stays still rather
				// than losing the rest of the strip's bookkeeping.
				catch (System.Runtime.InteropServices.COMException) { AppLog.Note("groups", "a typing dot's wave didn't start; the dot stays still"); }
			}
		}
	}

	/// <summary>
	/// Builds an opacity keyframe animation from TypingDots.Keys: the first frame is discrete, and
	/// each later frame is linear or eased as the curve of the segment leading to it says, because
	/// Curves[i - 1] describes the step from frame i - 1 to frame i.
	/// </summary>
	internal static Storyboard Wave(UIElement dot, int index, double clock) {
		var animation = new DoubleAnimationUsingKeyFrames();
		for (var i = 0; i < TypingDots.Keys.Count; i++) {
			var (time, value) = TypingDots.Keys[i];
			var frame = i == 0 ? new DiscreteDoubleKeyFrame() as DoubleKeyFrame
				: TypingDots.Curves[i - 1] == TypingDots.Curve.Linear ? new LinearDoubleKeyFrame()
				: new SplineDoubleKeyFrame {
					KeySpline = new KeySpline {
						ControlPoint1 = new Windows.Foundation.Point(TypingDots.EaseInEaseOut.X1, TypingDots.EaseInEaseOut.Y1),
						ControlPoint2 = new Windows.Foundation.Point(TypingDots.EaseInEaseOut.X2, TypingDots.EaseInEaseOut.Y2),
					},
				};
			// Key times are multiplied by the 1.2-second cycle set on the storyboard, so a key at
			// 0.5 lands at 0.6 seconds.
			frame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(time * 1.2));
			frame.Value = value;
			animation.KeyFrames.Add(frame);
		}
		Storyboard.SetTarget(animation, dot);
		Storyboard.SetTargetProperty(animation, "Opacity");
		var board = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, Duration = new(TimeSpan.FromSeconds(1.2)) };
		board.Children.Add(animation);
		board.Begin();
		board.Seek(TimeSpan.FromSeconds(TypingDots.Offset(index, clock)));   // dots start at what they'd be had they always been running
		return board;
	}

	/// <summary>
	/// Every running wave is stopped and the list emptied, so the next strips start from a clean
	/// list.
	/// </summary>
	void StopWaves() {
		foreach (var w in waves) w.Stop();
		waves.Clear();
	}

	/// <summary>
	/// A room that isn't empty only hides the overlay and drops any clip; the words, mosaic and fit
	/// are worked out only while it shows.
	/// </summary>
	void ShowEmpty(GroupRoomSession session, IReadOnlyList<ChatMessage> messages) {
		var empty = GroupRoomChrome.IsEmpty(messages, session.Typing);
		emptyRoom.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
		if (!empty) { emptyRoom.Clip = null; return; }
		var flame = RoomEmptyFit.Words(session.Title, session.MemberNames);
		emptyName.Text = flame.Name;
		emptyMembers.Text = flame.Members;
		emptyHint.Text = flame.Hint;
		var hub = IxdaZo.Features.Bots.ListsHub.Current;
		var stored = hub?.Groups.Room(session.RoomKey);
		// The mosaic needs both the stored room and its row; without them, whatever mosaic was
		// there stays.
		if (stored is not null) {
			var row = hub!.Groups.Rows().FirstOrDefault(r => r.Id == session.RoomKey);
			if (row is not null) {
				// Rebuild the mosaic only when its key moves: Apply runs on every
				// typing tick, and recreating each head loads its image again.
				var faces = GroupRoomChrome.Faces(hub.Groups, stored);
				// For example, a room with two faces gives its key, a newline, the image, a
				// newline and the two profiles separated by a comma.
				var key = $"{session.RoomKey}\n{row.Image}\n{string.Join(",", faces.Select(f => f.Profile))}";
				if (key != emptyAvatarKey) {
					emptyAvatarKey = key;
					emptyAvatar.Children.Clear();
					emptyAvatar.Children.Add(
						new GroupAvatar(row with { Faces = faces }, 56, p => hub.Bots.Bot(p)?.Model));
				}
			}
		}
		// Laid out at the overlay's present size; before it has a size, LayoutEmpty returns
		// without a fit.
		LayoutEmpty(emptyRoom.ActualWidth, emptyRoom.ActualHeight);
	}

	/// <summary>Let the words meet their own wrapping before a height is settled.</summary>
	void LayoutEmpty(double width, double height) {
		// Does nothing while the overlay is hidden or when both width and height are zero or less.
		if (emptyRoom.Visibility != Visibility.Visible || width <= 0 && height <= 0) return;
		var column = RoomEmptyFit.Column(width);
		// Each text is made visible and stripped of its margin before measuring at the column
		// width with unbounded height, so a part the previous fit collapsed is still measured at
		// its natural height.
		double Measured(TextBlock text) {
			text.Visibility = Visibility.Visible;
			text.Margin = new Thickness();
			text.Measure(new(column, double.PositiveInfinity));
			return text.DesiredSize.Height;
		}
		emptyContent.Width = column;
		// The fit decides, from the size and the three measured heights, which parts show, the gap
		// above each, the top offset and whether to clip.
		var fit = RoomEmptyFit.Fit(width, height, Measured(emptyName), Measured(emptyMembers), Measured(emptyHint));
		foreach (var (part, element) in new[] {
			(RoomEmptyFit.Part.Avatar, (FrameworkElement)emptyAvatar), (RoomEmptyFit.Part.Name, emptyName),
			(RoomEmptyFit.Part.Members, emptyMembers), (RoomEmptyFit.Part.Hint, emptyHint),
		}) {
			// All four parts take the fit's verdict and gap, the avatar included.
			element.Visibility = fit.Shows(part) ? Visibility.Visible : Visibility.Collapsed;
			element.Margin = new Thickness(0, fit.GapAbove(part), 0, 0);
		}
		emptyContent.Margin = new Thickness(0, fit.Top, 0, 0);
		// The overlay is clipped to its own bounds only when the fit says the content overflows.
		emptyRoom.Clip = fit.Clips
			? new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new(0, 0, width, height) }
			: null;   // left over from a squeeze, the clip would trim the words besides
		// Kept for tests to read the last fit.
		EmptyFit = fit;
	}

	/// <summary>
	/// The menu is rebuilt from scratch each time; with no session or no hub it is left empty.
	/// </summary>
	void FillMore() {
		moreMenu.Items.Clear();
		var s = session;
		if (s is null) return;
		var hub = IxdaZo.Features.Bots.ListsHub.Current;
		if (hub is null) return;
		var key = s.RoomKey;
		var canManage = GroupManageFeature.Writable(hub);
		var hosted = hub.Groups.Room(key)?.IsHosted ?? false;
		// The items come back in sections, and a separator goes only between two sections, never
		// before the first.
		var sections = GroupRoomChrome.MoreItems(canManage, hosted, s.RoomRunning, s.Paused.Count > 0);
		
		for (var s2 = 0; s2 < sections.Count; s2++) {
			if (s2 > 0) moreMenu.Items.Add(new MenuFlyoutSeparator());
			foreach (var item in sections[s2]) {
				// Each item id picks its glyph and action; an id not listed gets no glyph and an
				// action that does nothing.
				var (glyph, run) = item.Id switch {
					"find" => ("\uE721", (Action)(() => find?.Open())),
					"info" => ("\uE946", () => {
						if (XamlRoot is not null) GroupManageFeature.ShowInfoAsync(XamlRoot, key);
					}),
					"add" => ("\uE8FA", () => GroupManageFeature.ShowPickerAsync(hub, XamlRoot, key)),
					"prompts" => ("\uE8F1", () => ShowPrompts()),
					"activity" => ("\uE81C", () => ShowActivity(hub, key)),
					"stop" => ("\uE71A", Stop),
					"resume" => ("\uE768", () => s.ResumeAll()),
					"delete" => ("\uE74D", () => { if (XamlRoot is not null) GroupManageFeature.ConfirmDeleteAsync(XamlRoot, key); }),
					_ => ("", () => { }),
				};
				var row = new MenuFlyoutItem {
					Text = item.Title,
					Icon = new FontIcon { Glyph = glyph! },
				};
				AutomationProperties.SetAutomationId(row, item.AutomationId);
				// Destructive items take the critical brush.
				if (item.Destructive) row.Foreground = Brush("SystemFillColorCriticalBrush");
				row.Click += (_, _) => run!();
				moreMenu.Items.Add(row);
			}
		}
	}

	/// <summary>
	/// Without a XamlRoot there is no window to show the dialog in, so a completed task is
	/// returned.
	/// </summary>
	Task ShowPrompts() => XamlRoot is null ? Task.CompletedTask
		: IxdaZo.Features.Composer.PromptsDialog.ShowAsync(XamlRoot, ComposerServices.Prompts, composer);

	Task ShowActivity(IxdaZo.Features.Bots.ListsHub hub, string key) =>
		XamlRoot is null ? Task.CompletedTask : GroupActivityDialog.ShowAsync(XamlRoot, hub, key);

	/// <summary>
	/// Returns without touching the head when the hub doesn't hold this room.
	/// </summary>
	void ShowAvatar(GroupRoomSession session) {
		var hub = IxdaZo.Features.Bots.ListsHub.Current;
		var stored = hub?.Groups.Room(session.RoomKey);
		if (stored is null) return;
		// One derivation, the pane's, so the icon shows the same faces.
		var faces = GroupRoomChrome.Faces(hub!.Groups, stored).Select(f => f.Profile).ToList();
		var row = hub.Groups.Rows().FirstOrDefault(r => r.Id == session.RoomKey);
		// Interpolation turns a missing row or image into an empty string, so it compares with
		// avatarImage without null checks.
		var image = $"{row?.Image}";
		// The head is rebuilt only when the face profiles or the image change, or the panel is empty.
		if (faces.SequenceEqual(ShownFaces) && image == avatarImage && avatar.Children.Count > 0) return;
		// The faces are recorded even when the row is missing, in which case the head drawn before
		// is left in place.
		ShownFaces = faces;
		if (row is null) return;
		avatarImage = image;
		avatar.Children.Clear();
		avatar.Children.Add(new GroupAvatar(row with { Faces = GroupRoomChrome.Faces(hub.Groups, stored) },
			34, p => hub.Bots.Bot(p)?.Model));
	}

	/// <summary>
	/// Async void so callers don't wait: three passes 40 milliseconds apart, each forcing layout
	/// and jumping to the bottom without animation.
	/// </summary>
	async void ScrollToEnd() {
		// A few tries: the first one usually lands above the bottom, because
		// the transcript has not measured itself yet.
		for (var pass = 0; pass < 3; pass++) {
			scroller.UpdateLayout();
			scroller.ChangeView(null, scroller.ScrollableHeight, null, disableAnimation: true);
			await System.Threading.Tasks.Task.Delay(40);
		}
	}

	// ── composer ────────────────────────────────────────────────

	bool OffersStop => (session?.RoomRunning ?? false) && composer.Text.Trim().Length == 0;

	/// <summary>
	/// The button shows its stop form while the room runs and the composer holds only whitespace;
	/// it is enabled then or when there is text, so an idle room with a blank composer disables it.
	/// </summary>
	void UpdateComposer() {
		var (glyph, label) = GroupRoomChrome.SendButton(OffersStop);
		sendGlyph.Glyph = glyph;
		ToolTipService.SetToolTip(send, label);
		send.IsEnabled = OffersStop || composer.Text.Trim().Length > 0;
	}

	/// <summary>
	/// Shift is read from the thread's keyboard state at the moment the key arrives.
	/// </summary>
	void Composer_PreviewKeyDown(object sender, KeyRoutedEventArgs e) {
		var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
			.HasFlag(CoreVirtualKeyStates.Down);
		if (HandleKey(e.Key, shift)) e.Handled = true;
	}

	/// <summary>What a key in the composer does: mentions take Up/Down/Tab/Enter,
	/// Enter sends, Escape closes find or stops a running room.</summary>
	bool HandleKey(VirtualKey key, bool shift) {
		// An open mention drawer claims arrows, Tab, Enter and Escape before sending or stopping
		// can see them.
		if (MentionKey(key, shift)) return true;
		if (key == VirtualKey.Enter) {
			if (shift) return false;                       // a newline, as everywhere else in the app
			// Enter on a blank composer is still handled, so it adds no newline and sends nothing.
			if (composer.Text.Trim().Length > 0) SendOrStop();
			return true;
		}
		// Escape closes an open find bar first; only when find is closed does it stop a running
		// room.
		if (key == VirtualKey.Escape && find is { IsOpen: true }) { find.Close(); return true; }
		if (key == VirtualKey.Escape && session?.RoomRunning == true) { Stop(); return true; }
		return false;
	}

	/// <summary>
	/// With a blank composer in a running room this stops the room; otherwise the text goes through
	/// the session's refusal check, and only accepted text is sent.
	/// </summary>
	void SendOrStop() {
		var s = session;
		if (s is null) return;
		if (OffersStop) { Stop(); return; }
		var text = composer.Text;
		if (text.Trim().Length == 0) return;
		// A notice left from an earlier refusal is hidden before each new attempt.
		notice.Visibility = Visibility.Collapsed;
		switch (s.Refusal(text)) {
			case RoomSendRefusal.SlashCommand:
				notice.Text = "Slash commands are not supported in group chats. "
					+ "Open an individual bot chat to use them.";
				notice.Visibility = Visibility.Visible;
				return;
			// The text stays in the composer while the dialog offers to add members.
			case RoomSendRefusal.NoMembers(var name):
				_ = CantSend(name);
				return;
		}
		// The composer is cleared only once the text is accepted, and the page redraws and scrolls
		// at once instead of waiting for the session's change callback.
		composer.Text = "";
		s.Send(text);
		Apply();
		ScrollToEnd();
	}

	/// <summary>
	/// Async void with the stopping guard: only a result of false shows the alert, and only while
	/// this page is still current; the finally clears the guard and redraws whatever the outcome.
	/// </summary>
	async void Stop() {
		if (stopping || session is not { } s) return;
		stopping = true;
		try {
			if (await s.StopRoomAsync() == false && Current == this) await Alert("Couldn’t Confirm Stop",
				"The group chat is paused, but the computer running Taltedex couldn’t confirm that the current reply stopped.", "OK");
		} finally {
			stopping = false;
			Apply();
		}
	}

	/// <summary>
	/// The button words come from CantSendButtons: the last is the close button and, when there are
	/// two or more, the first is the primary one that opens the member picker.
	/// </summary>
	async Task CantSend(string name) {
		var s = session;
		if (XamlRoot is null || s is null) return;   // no window to ask in, or no room
		var key = s.RoomKey;
		var hub = IxdaZo.Features.Bots.ListsHub.Current;
		var word = GroupRoomChrome.CantSendButtons(hub != null && GroupManageFeature.Writable(hub),
			hub?.Groups.Room(key)?.IsHosted == true);
		var dialog = new ContentDialog {
			Title = "Can’t Send",
			Content = GroupRoomChrome.CantSendMessage(name),
			CloseButtonText = word[^1],
			XamlRoot = XamlRoot,
			DefaultButton = ContentDialogButton.Close,
		};
		if (word.Count > 1) dialog.PrimaryButtonText = word[0];
		try {
			// The picker opens only after the primary choice, and only while a hub exists and this
			// page is still current.
			if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
			if (hub is null || Current != this) return;
			await GroupManageFeature.ShowPickerAsync(hub, XamlRoot, key);
		} catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) {
			AppLog.Note("groups", "alert not shown");
		}
	}

	/// <summary>
	/// Shows a one-button dialog; with no XamlRoot, or when showing fails, nothing is shown and the
	/// failure is only logged.
	/// </summary>
	async Task Alert(string title, string message, string close) {
		if (XamlRoot is null) return;
		try {
			await new ContentDialog {
				Title = title, Content = message, CloseButtonText = close,
				XamlRoot = XamlRoot, DefaultButton = ContentDialogButton.Close,
			}.ShowAsync();
		} catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException) {
			AppLog.Note("groups", "alert not shown");   // no window to ask in
		}
	}

	// ── find in chat ────────────────────────────────────────────

	/// <summary>The find bar's host, over this page's own transcript and with
	/// the composer as its keyboard home.</summary>
	sealed class RoomFindHost(GroupRoomPage page) : Features.ChatFind.IChatFindHost {
		/// <summary>
		/// The find bar works over the page's own scroller and messages; HasOlder is false and
		/// BringIntoView does nothing, so it searches only what the session holds.
		/// </summary>
		public Control Transcript => page.scroller;
		public IReadOnlyList<ChatMessage> Messages => page.session?.Messages ?? [];
		public bool HasOlder => false;   // the session's window already arrived whole
		public Task LoadOlderAsync() => Task.CompletedTask;
		public void KeyboardAfterClose(Control rest) => page.composer.Focus(FocusState.Programmatic);
		public bool Owns(MessageView view) => page.rows.Values.Any(r => ReferenceEquals(r.view, view));
		public void BringIntoView(string messageId) { }
		public ScrollViewer Scroller => page.scroller;
		/// <summary>
		/// Subscriptions are forwarded to the page's own events, so Apply and leaving the page
		/// reach the find bar directly.
		/// </summary>
		public event Action? Changed { add => page.FindChanged += value; remove => page.FindChanged -= value; }
		public event Action? Closed { add => page.FindClosed += value; remove => page.FindClosed -= value; }
	}

	// ── mentions ────────────────────────────────────────────────

	public const string MentionsId = "room.mentions";
	/// <summary>
	/// The minimum height of each suggestion row.
	/// </summary>
	const double MentionRowHeight = 48;
	readonly GroupMentionList mentions;
	readonly Microsoft.UI.Xaml.Controls.StackPanel mentionRows;
	readonly Microsoft.UI.Xaml.Controls.ScrollViewer mentionScroll;
	/// <summary>
	/// Null until MakeMentions builds it; DrawMentions does nothing and MentionsOpen reads false
	/// until then.
	/// </summary>
	Microsoft.UI.Xaml.Controls.Border? mentionBox;

	/// <summary>
	/// Builds the suggestions box around the scrolling rows; it starts collapsed and becomes
	/// visible only when DrawMentions finds the list open.
	/// </summary>
	Microsoft.UI.Xaml.Controls.Border MakeMentions() {
		mentionRows.Padding = new Thickness(0, 4, 0, 4);
		mentionScroll.Content = mentionRows;
		mentionBox = new Microsoft.UI.Xaml.Controls.Border {
			CornerRadius = new CornerRadius(20), Margin = new Thickness(16, 0, 16, 8), MaxWidth = 900,
			BorderThickness = new Thickness(1), BorderBrush = Brush("CardStrokeColorDefaultBrush"),
			Background = Brush("AcrylicInAppFillColorDefaultBrush"),
			Child = mentionScroll, Visibility = Visibility.Collapsed,
		};
		AutomationProperties.SetAutomationId(mentionBox, MentionsId);
		AutomationProperties.SetName(mentionBox, "Mention suggestions");
		return mentionBox!;
	}

	// The tests' handles: the list with the face behind each row, what is marked,
	// and the text the composer holds.

	public bool MentionsOpen => mentionBox?.Visibility == Visibility.Visible;
	public IReadOnlyList<GroupMentionList.Row> MentionRows => mentions.Rows;
	public int? MentionMarked => mentions.Marked;
	/// <summary>
	/// The face profile behind each drawn row, null for a row without a sender.
	/// </summary>
	public IReadOnlyList<string> MentionFaces => [.. mentionDrawn.Select(d => d.face)];
	/// <summary>By what is drawn, which is what a keypress would send.</summary>
	public int? MentionMarkedDrawn {
		// The drawn row whose Tag is true, or null when none is marked.
		get { var k = mentionDrawn.FindIndex(d => d.button.Tag is true); return k < 0 ? null : k; }
	}
	public int ComposerCaret => composer.SelectionStart;

	/// <summary>
	/// Appends to the composer and moves the caret to the end, then lets the drawer react as it
	/// would to typing.
	/// </summary>
	public void AutomationType(string words) {
		composer.Text += words;
		composer.SelectionStart = composer.Text.Length;   // the caret after them, as typing leaves it
		UpdateMentions();
	}

	/// <summary>A key pressed in the composer, for the ones the key hook carries.</summary>
	public bool AutomationKey(VirtualKey key) => HandleKey(key, false);

	/// <summary>What the composer holds before the caret, taken at the moment a key
	/// arrives; without focus, the whole text.</summary>
	string CaretText() {
		// Unfocused, the selection isn't a caret, so the whole text counts; the clamp keeps a
		// stale SelectionStart inside the text.
		var text = composer.Text;
		if (composer.FocusState == FocusState.Unfocused) return text;
		return text[..Math.Clamp(composer.SelectionStart, 0, text.Length)];
	}

	void UpdateMentions() {
		var choices = session?.MentionChoices ?? [];
		// Redraws only when the list reports a change or the box's visibility disagrees with the
		// list's open state.
		if (!mentions.Update(composer.Text, CaretText(), choices) && MentionsOpen == mentions.IsOpen) return;
		DrawMentions();
	}

	/// <summary>The drawer's keys. A list is open and an arrow, Tab, or Enter means
	/// it; otherwise the keys are the composer's and come back unhandled.</summary>
	bool MentionKey(VirtualKey key, bool shift) {
		// With the drawer closed every key stays the composer's.
		if (!MentionsOpen) return false;
		switch (key) {
			// Arrows move the mark and repaint the highlight without rebuilding the rows.
			case VirtualKey.Down: mentions.Key(GroupMentionList.DrawerKey.Down); MarkMentions(); return true;
			case VirtualKey.Up: mentions.Key(GroupMentionList.DrawerKey.Up); MarkMentions(); return true;
			case VirtualKey.Escape:
				// Escape is always taken while the drawer is open; the rows are redrawn only when
				// Escape reports a change.
				if (mentions.Escape(composer.Text)) DrawMentions(); return true;
			case VirtualKey.Tab when !shift:
				// Tab is taken even when no tag comes back, so focus doesn't leave the composer.
				if (mentions.Key(GroupMentionList.DrawerKey.Tab) is { } tag) PickMention(tag); return true;
			case VirtualKey.Enter when !shift:
				if (mentions.PickMarked() is not { } picked) return false;   // no mention to take: the key is the message's
				PickMention(picked); return true;
			default: return false;
		}
	}

	/// <summary>Insert a tag over the span, put the caret after it, close the
	/// drawer, and take the keyboard back: the next key should still reach the
	/// composer, as it does after the room's own Send.</summary>
	void PickMention(string tag) {
		// Uses the same caret rule as CaretText: the end of the text when the composer is
		// unfocused.
		var caret = composer.FocusState is FocusState.Unfocused ? composer.Text.Length : composer.SelectionStart;
		var (text, after) = GroupMentionList.Insert(composer.Text, caret, tag, true);
		// The caret is placed only after the text and focus are set, because assigning Text moves
		// the selection.
		composer.Text = text;
		composer.Focus(FocusState.Programmatic);
		composer.SelectionStart = after;
		composer.SelectionLength = 0;
		UpdateMentions();
	}

	// One row per choice, and the highlight mirrors the mark.

	readonly List<(Microsoft.UI.Xaml.Controls.Button button, Microsoft.UI.Xaml.Controls.TextBlock detail, string face)> mentionDrawn = [];

	/// <summary>
	/// All rows are rebuilt from the list's current rows, the box follows the list's open state,
	/// and then the mark is repainted.
	/// </summary>
	void DrawMentions() {
		if (mentionBox is null) return;
		mentionRows.Children.Clear();
		mentionDrawn.Clear();
		foreach (var row in mentions.Rows) {
			var button = MentionRow(row, out var detail, out var face);
			mentionRows.Children.Add(button);
			mentionDrawn.Add((button, detail, face));
		}
		mentionBox.Visibility = mentions.IsOpen ? Visibility.Visible : Visibility.Collapsed;
		MarkMentions();
	}

	/// <summary>
	/// A row with a sender shows that bot's head, falling back to the sender's name, and reports
	/// its profile; any other row shows a plain icon and reports no profile.
	/// </summary>
	Microsoft.UI.Xaml.Controls.Button MentionRow(GroupMentionList.Row row, out Microsoft.UI.Xaml.Controls.TextBlock detail, out string? faceProfile) {
		faceProfile = null;
		FrameworkElement face;
		if (row.Sender is { } sender) {
			var head = new BotHead { Width = 28, Height = 28, IsHitTestVisible = false };
			var bot = IxdaZo.Features.Bots.ListsHub.Current?.Bots.Bot(sender.Profile)?.Model;
			if (bot is not null) head.Bot = bot; else head.DisplayName = sender.Name;
			AutomationProperties.SetAutomationId(head, "room.mention.face");
			face = head;
			faceProfile = sender.Profile;
		} else {
			var person = new FontIcon { Glyph = "\uE716", FontSize = 18, Width = 28, Height = 28,
				Foreground = Brush("TextFillColorSecondaryBrush") };
			face = person;
		}
		face.VerticalAlignment = VerticalAlignment.Center;
		var name = new Microsoft.UI.Xaml.Controls.TextBlock {
			Text = row.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
		};
		detail = new Microsoft.UI.Xaml.Controls.TextBlock {
			Text = row.Detail, FontSize = 12,
			Foreground = Brush("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
		};
		var words = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children = { name, detail } };
		var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
		grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition());
		grid.Children.Add(face);
		Microsoft.UI.Xaml.Controls.Grid.SetColumn(words, 1);
		grid.Children.Add(words);
		var button = new Microsoft.UI.Xaml.Controls.Button {
			Content = grid,
			MinHeight = MentionRowHeight,
			Padding = new Thickness(14, 7, 14, 7),
			IsTabStop = false, HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
			Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
		};
		// The row's id and spoken name come from the list row, so screen readers and tests find
		// each suggestion by them.
		AutomationProperties.SetAutomationId(button, row.AutomationId);
		AutomationProperties.SetName(button, row.Spoken);
		button.Click += (_, _) => PickMention(row.Tag);             // the same path a key press takes
		return button;
	}

	/// <summary>
	/// Every row is repainted, so the previously marked one loses its highlight; only the marked
	/// row is scrolled into view, without animation.
	/// </summary>
	void MarkMentions() {
		for (var i = 0; i < mentionDrawn.Count; i++) {
			var (button, detail, _) = mentionDrawn[i];
			var marked = i == mentions.Marked;
			button.Tag = marked;   // what a screen reader announces as selected, and what a test asks after
			button.Background = marked ? Brush("AccentFillColorDefaultBrush")
				: new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
			button.Foreground = marked ? Brush("TextOnAccentFillColorPrimaryBrush") : Brush("TextFillColorPrimaryBrush");
			detail.Foreground = marked ? Brush("TextOnAccentFillColorSecondaryBrush") : Brush("TextFillColorSecondaryBrush");
			AutomationProperties.SetItemStatus(button, marked ? "Selected" : "");
			if (marked) button.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
		}
	}

}
