/*
 * Shows a single search popup over a window's XAML root and turns the chosen row into navigation
 * or a shell action. Show keeps at most one Panel in a static slot. Each Panel owns an
 * OpenQuicklyState, which it gives two sources: a query search built from the shared hub (places,
 * bots, sessions, settings and actions), and a list of recent chats. Every keystroke rebuilds the
 * list and records each selectable row's section and row position, so clicks, hover and arrow keys
 * all mark rows through the state. Opening a row closes the panel first and then routes the marked
 * item.
 */
using Taltedex.Core.BotPages;
using static Taltedex.Core.BotPages.MoreSearch;
using IxdaZo.Services;
using Taltedex.Core.Shell;
using static Taltedex.Core.Shell.OpenQuickly;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace IxdaZo.Features.OpenQuickly;

using OpenQuickly = Taltedex.Core.Shell.OpenQuickly;

/// <summary>The Open Quickly panel, shown over whichever window asks for it.</summary>
public static class OpenQuicklyPanel
{
    /// <summary>
    /// The one panel open across every window, or null when none is. Show reads this slot, and
    /// Close and the popup's Closed handler clear it.
    /// </summary>
    static Panel _shown;
    public static bool IsOpen => _shown != null;

    /// <summary>Shows over <paramref name="root"/>. <paramref name="hub"/> is the process's own registry, which every window shares, so rows and detail text are the same everywhere.</summary>
    public static void Show(XamlRoot root, ListsHub hub, ShellActions actions)
    {
        if (root == null || hub == null) return;
        // A second Show while a panel is open, even from another window, only puts keyboard focus
        // back in the existing field instead of building another panel.
        if (_shown != null) { _shown.Field.Focus(FocusState.Keyboard); return; }
        AppLog.Note("keys", "open quickly");
        _shown = new Panel(root, hub, actions);
        _shown.Open();
    }

    /// <summary>
    /// Builds the item sources from the hub and passes them, with the query, to MoreSearch.Results,
    /// which does the matching and grouping. The sources are called again on every query, so they
    /// always reflect the hub's current rows and sessions.
    /// </summary>
    static IReadOnlyList<Group> Results(ListsHub hub, string query)
    {
        // Places are plain data, so the row lives here rather than in Core, which cannot see Page.
        var bots = hub.Bots.Rows.Select(r => r.Model).ToList();
        // Each place's keywords gain any extra words that MorePageWords holds under the place's
        // id, and every place row carries "Sidebar" as its detail.
        var places = Places.All.Select(p => new Item(p.Id, p.Title, "Sidebar",
            p.Keywords.Concat(MorePageWords.TryGetValue(p.Id, out var words) ? words : Array.Empty<string>()).ToArray(), p.Glyph));
        // A bot row's id is its name, and it matches on the name and the description, with a
        // missing description treated as "".
        var bot = BotChoiceStore.Choices(bots).Select(b => new Item(b.Name, b.DisplayName, MoreSearch.BotDetail(b.Name, b.DisplayName), [b.Name, b.Description ?? ""]));
        // Sessions whose titles MoreSearch marks as hidden are dropped. The row id joins profile
        // and id with "|", so profile "work" and id "42" give "work|42".
        var sessions = hub.Sessions.LiveSummaries().Where(s => !MoreSearch.HiddenSession(s.Title))
            .Select(s => new Item(s.Profile + "|" + s.Id, MoreSearch.SessionTitle(s.Title), Detail(hub, s.Profile, s.LastActive), [s.Preview ?? ""]));
        // The first fact is always true here. The other two depend on whether the kanban and
        // command-center places have left the placeholder page.
        var actions = new ActionFacts(true, Ported("kanban"), Ported("command-center"));
        return MoreSearch.Results(query, places, bot, sessions, MoreSearch.SettingsShown(SettingsSearch.Index), MoreSearch.Actions(actions));
    }

    /// <summary>
    /// Each live session becomes a Chat carrying its profile, id, title, last activity and the same
    /// detail line that search rows use, with 8 passed as the count.
    /// </summary>
    static IReadOnlyList<Group> Recent(ListsHub hub) =>
        OpenQuickly.Recent(hub.Sessions.LiveSummaries().Select(s => new Chat(s.Profile, s.Id, s.Title, s.LastActive, Detail(hub, s.Profile, s.LastActive))), 8);

    /// <summary>
    /// Uses the bot's display name when the hub knows a bot for the profile, and otherwise a
    /// readable form of the profile. The last-active time is converted to local time and formatted
    /// against today's date; a null time is passed on as null.
    /// </summary>
    static string Detail(ListsHub hub, string profile, DateTimeOffset? when)
    {
        var bot = hub.Bots.Bot(profile)?.Model.DisplayName ?? ProfileName.Readable(profile);
        return OpenQuickly.ChatDetail(bot, when?.ToLocalTime().DateTime, DateTime.Today);
    }

    // A place still on the placeholder page is not offered, since its row would mislead.
    static bool Ported(string place) => Places.All.Any(p => p.Id == place && p.Page != typeof(PlaceholderPage));

    /// <summary>
    /// An item's own glyph wins. Otherwise its group kind picks one, and any kind not listed gets
    /// the final default.
    /// </summary>
    static string Glyph(Kind kind, Item item) => !string.IsNullOrEmpty(item.Glyph) ? item.Glyph : kind switch
    {
        Kind.Actions => "\uE72A", Kind.Bots => "\uE77B", Kind.Sessions => "\uE8BD", Kind.Settings => "\uE713", _ => "\uE945",
    };

    /// <summary>The shell's own new chat and new bot actions, which the panel runs for those rows.</summary>
    public sealed record ShellActions(Action NewChat, Action NewBot);

    /// <summary>
    /// Holds one open instance's popup, visuals and search state. Close does not reuse it: the next
    /// Show builds a fresh Panel once the slot is cleared.
    /// </summary>
    sealed class Panel
    {
        readonly XamlRoot _root;
        readonly ListsHub _hub;
        readonly ShellActions _actions;
        readonly OpenQuicklyState _state;
        /// <summary>
        /// Set on the first Close, so later calls from key handlers, taps or item routing do
        /// nothing.
        /// </summary>
        bool _closing;

        public TextBox Field { get; } = new();
        readonly Popup _popup = new();
        /// <summary>
        /// A transparent brush, not a missing one, keeps the full-window overlay hit-testable, so
        /// taps outside the box reach it.
        /// </summary>
        readonly Grid _overlay = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        readonly Border _panel = new();
        readonly ListView _list = new();
        readonly TextBlock _empty = new();
        // The selectable rows in view order, without the headers.
        readonly List<ListViewItem> _rows = new();
        /// <summary>
        /// Maps each selectable row to its position in the state's groups. Headers never enter this
        /// map, so a failed lookup means the item is a header.
        /// </summary>
        readonly Dictionary<ListViewItem, (int Section, int Row)> _at = new();

        public Panel(XamlRoot root, ListsHub hub, ShellActions actions)
        {
            _root = root;
            _hub = hub;
            _actions = actions;
            // Both delegates capture the hub, so the state asks for fresh results each time it
            // needs them.
            _state = new OpenQuicklyState(q => Results(hub, q), () => Recent(hub));
            Build();
        }

        void Build()
        {
            AutomationProperties.SetAutomationId(_panel, "openquickly");
            AutomationProperties.SetName(_panel, "Open Quickly");
            _panel.Background = Brush("AcrylicBackgroundFillColorDefaultBrush") ?? Brush("SolidBackgroundFillColorBaseBrush");
            _panel.BorderBrush = Brush("SurfaceStrokeColorDefaultBrush");
            _panel.BorderThickness = new Thickness(1);
            _panel.CornerRadius = new CornerRadius(8);
            _panel.VerticalAlignment = VerticalAlignment.Top;
            _panel.HorizontalAlignment = HorizontalAlignment.Center;
            _panel.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
            _panel.Translation = new System.Numerics.Vector3(0, 0, 32);

            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = new FontIcon { Glyph = "\uE721", FontSize = 15, Foreground = Brush("TextFillColorSecondaryBrush"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Decorative: the field names itself below, and the icon would read as a second control.
            AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
            row.Children.Add(icon);
            Field.PlaceholderText = "Search Sessions, Pages and Actions";
            Field.IsSpellCheckEnabled = false;
            Field.IsTextPredictionEnabled = false;
            Field.FontSize = 15;
            Field.BorderThickness = new Thickness(0);
            Field.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            AutomationProperties.SetName(Field, "Open Quickly");
            AutomationProperties.SetAutomationId(Field, "openquickly.field");
            // Every text change re-runs the search and rebuilds the list.
            Field.TextChanged += (_, _) => Typed();
            // PreviewKeyDown runs before the TextBox handles the key, so arrows, Enter and Escape
            // move the mark or close the panel instead of moving the caret.
            Field.PreviewKeyDown += OnKey;
            Grid.SetColumn(Field, 1);
            row.Children.Add(Field);
            var field = new Border
            {
                Margin = new Thickness(12, 12, 12, 0),
                CornerRadius = new CornerRadius(8),
                Background = Brush("ControlFillColorSecondaryBrush") ?? Brush("SubtleFillColorSecondaryBrush"),
                BorderBrush = Brush("ControlStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                Child = row,
            };

            // Single select with one chosen row, not a spoken menu: the text inside every row is the item's name, so a screen reader reads the list in order.
            _list.SelectionMode = ListViewSelectionMode.Single;
            _list.IsItemClickEnabled = true;
            _list.Margin = new Thickness(12, 6, 12, 6);
            _list.Padding = new Thickness(0, 0, 0, 6);
            _list.TabNavigation = KeyboardNavigationMode.Once;
            AutomationProperties.SetAutomationId(_list, "openquickly.results");
            AutomationProperties.SetName(_list, "Results");
            _list.ItemClick += (_, e) =>
            {
                // A click marks the clicked row in the state and then opens it through the same
                // path as Enter. Headers cannot be clicked because they are not hit-testable and
                // are not in the map.
                if (e.ClickedItem is ListViewItem r && _at.TryGetValue(r, out var at)) { _state.Mark(at.Section, at.Row); OpenMarked(); }
            };
            // Listening on the list as well keeps the keys working when focus has moved into the
            // list.
            _list.PreviewKeyDown += OnKey;

            _empty.Height = 80;
            _empty.TextAlignment = TextAlignment.Center;
            _empty.VerticalAlignment = VerticalAlignment.Center;
            _empty.Padding = new Thickness(12, 30, 12, 0);
            _empty.Foreground = Brush("TextFillColorSecondaryBrush");
            AutomationProperties.SetAutomationId(_empty, "openquickly.empty");
            AutomationProperties.SetLiveSetting(_empty, AutomationLiveSetting.Polite);

            var inner = new StackPanel();
            inner.Children.Add(field);
            inner.Children.Add(_list);
            inner.Children.Add(_empty);
            _panel.Child = inner;

            _overlay.Children.Add(_panel);
            // Only taps on the overlay itself close the panel. Taps that land inside the box have
            // a different original source.
            _overlay.Tapped += (_, e) => { if (ReferenceEquals(e.OriginalSource, _overlay)) Close(); };
            // Handles Escape from elements other than the field and list, which handle their own
            // Escape in OnKey.
            _overlay.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) { e.Handled = true; Close(); } };

            _popup.Child = _overlay;
            _popup.XamlRoot = _root;
            // However the popup closes, this panel stops being the open one.
            _popup.Closed += (_, _) => { if (ReferenceEquals(_shown, this)) _shown = null; };
        }

        /// <summary>
        /// Fit runs before the popup opens, so the first frame is already sized. Typed fills the
        /// list for the current field text. Focus is requested now and again on Loaded, in case the
        /// field is not yet in the visual tree.
        /// </summary>
        public void Open()
        {
            Fit();
            _root.Changed += OnRootChanged;
            _popup.IsOpen = true;
            Typed();
            Field.Loaded += (_, _) => Field.Focus(FocusState.Programmatic);
            Field.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Refits whenever the root changes, such as on a window resize. Close unsubscribes it.
        /// </summary>
        void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Fit();

        /// <summary>
        /// The overlay covers the whole root. The panel's width and top margin are computed from
        /// the root size by the OpenQuickly helpers.
        /// </summary>
        void Fit()
        {
            var size = _root.Size;
            _overlay.Width = size.Width;
            _overlay.Height = size.Height;
            _panel.Width = OpenQuickly.PanelWidthIn(size.Width);
            _panel.Margin = new Thickness(0, OpenQuickly.TopRoom(size.Height), 0, 0);
            // Stops a long list pushing the box off screen.
            _list.MaxHeight = OpenQuickly.ListHeight(size.Height, double.MaxValue, false);
        }

        /// <summary>
        /// Rebuilds every header and row from scratch, so the row list and position map are cleared
        /// first. For example, groups of 2 and 3 rows give 7 list items, 5 entries in _rows, and
        /// the last row mapped to (1, 2). When the state has an empty note, the list is hidden and
        /// the note is shown instead.
        /// </summary>
        void Typed()
        {
            _state.Type(Field.Text);
            _rows.Clear();
            _at.Clear();
            var shown = new List<ListViewItem>();
            for (var s = 0; s < _state.Groups.Count; s++)
            {
                var group = _state.Groups[s];
                shown.Add(Header(_state.Header(s), s));
                for (var r = 0; r < group.Rows.Count; r++)
                {
                    var row = Row(group.Kind, group.Rows[r]);
                    _at[row] = (s, r);
                    _rows.Add(row);
                    shown.Add(row);
                }
            }
            _list.ItemsSource = shown;
            var empty = _state.EmptyNote;
            _list.Visibility = empty == null ? Visibility.Visible : Visibility.Collapsed;
            _empty.Visibility = empty == null ? Visibility.Collapsed : Visibility.Visible;
            _empty.Text = empty ?? "";
            ShowMark(announce: false);
        }

        /// <summary>
        /// Headers cannot be tapped or tabbed to, but they keep a name and a level-2 heading role
        /// so screen readers can navigate between groups.
        /// </summary>
        static ListViewItem Header(string title, int section)
        {
            var header = new ListViewItem
            {
                Content = new TextBlock { Text = title, Style = Style("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorSecondaryBrush") },
                IsHitTestVisible = false,
                IsTabStop = false,
                MinHeight = 24,
                Padding = new Thickness(12, 6, 12, 2),
            };
            AutomationProperties.SetName(header, title);
            AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level2);
            AutomationProperties.SetAutomationId(header, $"openquickly.header.{section}");
            return header;
        }

        /// <summary>
        /// Lays out a 24-wide icon column beside the title. The text trims with an ellipsis rather
        /// than widening the panel.
        /// </summary>
        ListViewItem Row(Kind kind, Item item)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new FontIcon { Glyph = Glyph(kind, item), FontSize = 18, Foreground = Brush("TextFillColorSecondaryBrush") });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = item.Title, TextTrimming = TextTrimming.CharacterEllipsis });
            // The caption line is added only for a non-empty detail, so rows without one show just
            // the title.
            if (item.Detail.Length > 0) text.Children.Add(new TextBlock { Text = item.Detail, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 1, Style = Style("CaptionTextBlockStyle"), Foreground = Brush("TextFillColorSecondaryBrush") });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var row = new ListViewItem
            {
                Content = grid,
                MinHeight = 40,
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetName(row, OpenQuickly.SpokenName(item));
            AutomationProperties.SetAutomationId(row, OpenQuickly.RowAutomationId(kind, item));
            // Marking lives in the state per row object, so the hover has to reach past the container to the row.
            row.PointerMoved += (_, _) =>
            {
                // Moving the pointer over a row marks it, but only when it is not already marked,
                // so constant pointer movement does not keep re-selecting the same row.
                if (!_at.TryGetValue(row, out var at) || at == _state.Marked) return;
                _state.Mark(at.Section, at.Row);
                ShowMark(announce: false);
            };
            return row;
        }

        /// <summary>
        /// All four keys are marked handled so neither the TextBox nor the ListView also acts on
        /// them. Up and Down refresh and announce only when Move reports that the mark changed. All
        /// other keys pass through to typing.
        /// </summary>
        void OnKey(object sender, KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case VirtualKey.Up: e.Handled = true; if (_state.Move(-1)) ShowMark(announce: true); break;
                case VirtualKey.Down: e.Handled = true; if (_state.Move(1)) ShowMark(announce: true); break;
                case VirtualKey.Enter: e.Handled = true; OpenMarked(); break;
                case VirtualKey.Escape: e.Handled = true; Close(); break;
            }
        }

        void ShowMark(bool announce)
        {
            // Finds the visible row whose position equals the state's mark. When nothing matches,
            // the selection is set to null, which clears it.
            var row = _rows.FirstOrDefault(r => _at[r] == _state.Marked);
            _list.SelectedItem = row;
            if (row == null) return;
            _list.ScrollIntoView(row);
            if (!announce) return;
            // Focus stays in the field, so the marked row is spoken through the field's peer.
            if (_state.MarkedRow is not (_, var item)) return;
            // Uses the field's existing automation peer or creates one, so the notification can be
            // raised while focus stays in the field.
            var peer = FrameworkElementAutomationPeer.FromElement(Field) ?? FrameworkElementAutomationPeer.CreatePeerForElement(Field);
            peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent, OpenQuickly.SpokenName(item), "openquickly.mark");
        }

        void OpenMarked()
        {
            // Does nothing when the state has no marked row, for example when no results are
            // shown.
            if (_state.MarkedRow is not (var kind, var item)) return;
            AppLog.Note("keys", "open quickly: " + OpenQuickly.KindId(kind));
            // Close first: a settings sub page opens a window, which wants the foreground after this window has finished its own work.
            Close();
            // Each route kind goes to its own target. A bot route opens only if the hub still
            // knows that bot id; otherwise nothing happens.
            switch (OpenQuickly.Route(kind, item))
            {
                case OpenChat c: Navigator.Go(new ChatDestination(c.Profile, c.Id, c.Title, "")); break;
                case OpenBot b:
                    if (_hub.Bots.Bot(b.Id) is { } bot) Navigator.Go(new BotChatDestination(bot.Model));
                    break;
                case OpenPlace p: Navigator.Open(p.Id, p.Argument); break;
                case OpenSettings s: SettingsWindows.Show(s.Argument); break;
                case OpenQuickly.NewChat: _actions.NewChat(); break;
                case NewBot: _actions.NewBot(); break;
            }
        }

        /// <summary>
        /// Unsubscribing stops a closed panel from refitting on resize. Closing the popup also
        /// raises Closed, which clears the slot, and both paths check identity first so they never
        /// clear a newer panel.
        /// </summary>
        void Close()
        {
            if (_closing) return;
            _closing = true;
            _root.Changed -= OnRootChanged;
            _popup.IsOpen = false;
            if (ReferenceEquals(_shown, this)) _shown = null;
        }

        /// <summary>
        /// Both lookups return null when the key is missing or holds the wrong type, which is why
        /// the background settings fall back with ?? to a second key.
        /// </summary>
        static Style Style(string key) => Application.Current.Resources.TryGetValue(key, out var v) ? v as Style : null;
        static Brush Brush(string key) => Application.Current.Resources.TryGetValue(key, out var v) ? v as Brush : null;
    }
}
