using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IxdaZo.Controls;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace IxdaZo.Features.Insights;

/// <summary>
/// One selected profile, bot, or direct-script Taltedex's learned
/// procedures and durable facts, laid out as a force-directed star map
/// (see <c>StarMapCanvas</c>) or the accessible list. Both read the same
/// central facts (<see cref="StarMapViewRules"/>): changing profile or
/// filter derives a new layout from the graph already loaded; refresh
/// re-loads it and never tumbles a stable map.
/// </summary>
public sealed class StarMapPage : InsightsPage, IKeyRefreshing {
    /// <summary>
    /// Static, so every instance of the page shares the one store file.
    /// </summary>
    static readonly IKeyValueStore Prefs = new JsonFileStore(
        Path.Combine(AppPaths.Root, "starmap.json"));
    const string ModeKey = "pages.more.starmap.view";
    const uint SpiGetScreenReader = 0x0046; // SPI_GETSCREENREADER

    readonly BotPicker _picker = new("star-map", "Bot");
    readonly StackPanel _header = new() { Spacing = 6, MaxWidth = 672,
        Padding = new Thickness(16, 4, 16, 6) };
    readonly Grid _segments = new() { Height = 28,
        CornerRadius = new CornerRadius(8) };
    readonly ToggleButton _mapButton, _listButton;
    readonly TextBlock _subtitle = Kit.Text("", 12, secondary: true, selectable: true);
    readonly Grid _refreshFailed = new() { ColumnSpacing = 12 };
    readonly Border _content = new();
    readonly StarMapCanvas _map;
    readonly Button _filterButton;
    readonly FontIcon _filterGlyph = new() { Glyph = "\ue71c", FontSize = 15 };
    readonly MenuFlyout _filterMenu = new();

    Phase _phase = Phase.Loading;
    string _reason = "";
    StarMapGraph _graph;
    StarMapShown _shown = new();
    StarMapFilter _filter = StarMapFilter.All;
    bool _listMode;
    bool _refreshFailedShown;
    bool _manyBots;
    Dictionary<string, StarMapNode> _nodes = new();
    int _generation;
    int _loadGeneration;
    CancellationTokenSource _load;
    bool _sheetOpen;
    string _profile = "default";

    public static StarMapPage Current { get; private set; }

    /// <summary>Full graph reads issued (initial load, retry, profile
    /// change). Filter and mode changes never increment it — the entire
    /// coherence argument is checkable from this count
    /// without reading screenshots. Diagnostics only.</summary>
    public int GraphReads { get; private set; }
    /// <summary>Retry invocations. Diagnostics only.</summary>
    public int Retries { get; private set; }

    public string PhaseWord => _phase switch {
        Phase.Loaded => "loaded",
        Phase.Failed => "failed",
        _ => "loading",
    };
    public string Profile => _profile;
    public int ShownSkills => _shown.Skills;
    public int ShownCards => _shown.Memory.Count;
    public int ShownStars => _shown.Layout.Stars.Count;
    public int ShownEdges => _shown.Layout.Edges.Count;
    public int DrawnStars => _map.DrawnStars;
    public int DrawnEdges => _map.DrawnEdges;
    public bool MapSettled => _map.Settled;

    public StarMapPage() {
        _map = new StarMapCanvas(Open);
        // Reads the mode saved by SetMode and whether a screen reader is running. How the two
        // combine is decided by StarMapViewRules.
        _listMode = StarMapViewRules.InitialListMode(Prefs.Get(ModeKey), IsScreenReaderActive());
        _mapButton = Segment("Map", () => SetMode(false));
        _listButton = Segment("List", () => SetMode(true));
        _segments.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
        _segments.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
        AutomationProperties.SetAutomationId(_mapButton, "starmap.mode.map");
        AutomationProperties.SetAutomationId(_listButton, "starmap.mode.list");
        _segments.Children.Add(_mapButton);
        Grid.SetColumn(_listButton, 1);
        _segments.Children.Add(_listButton);
        _segments.Background = Kit.Brush("ControlFillColorSecondaryBrush");
        AutomationProperties.SetName(_segments, "View");
        AutomationProperties.SetAutomationId(_segments, "starmap.mode");
        AutomationProperties.SetAutomationId(_subtitle, "starmap.subtitle");

        var failedLine = Kit.Text("Couldn’t refresh. Showing the last map.", 13,
            secondary: true, selectable: true);
        failedLine.VerticalAlignment = VerticalAlignment.Center;
        var retry = new Button { Content = "Try Again" };
        retry.Click += (_, _) => Retry();
        _refreshFailed.ColumnDefinitions.Add(new ColumnDefinition
            { Width = new GridLength(1, GridUnitType.Star) });
        _refreshFailed.ColumnDefinitions.Add(new ColumnDefinition
            { Width = GridLength.Auto });
        _refreshFailed.Children.Add(failedLine);
        Grid.SetColumn(retry, 1);
        _refreshFailed.Children.Add(retry);
        AutomationProperties.SetAutomationId(_refreshFailed, "starmap.refresh-failed");

        _picker.Margin = new Thickness(0, 0, 0, 4);
        _picker.Visibility = Visibility.Collapsed;
        _picker.Changed += ProfileChanged;
        _header.Children.Add(_picker);
        _header.Children.Add(_segments);
        _header.Children.Add(_subtitle);
        _header.Children.Add(_refreshFailed);

        var shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        shell.Children.Add(_header);
        Grid.SetRow(_content, 1);
        shell.Children.Add(_content);
        SetBody(shell);

        foreach (var f in StarMapFilters.AllCases) {
            var item = new RadioMenuFlyoutItem {
                Text = StarMapFilters.Title(f),
                GroupName = "starmap-filter",
                Tag = f,
            };
            item.Click += (_, _) => SetFilter(f);
            _filterMenu.Items.Add(item);
        }
        _filterMenu.Items.Add(new MenuFlyoutSeparator());
        var refreshItem = new MenuFlyoutItem { Text = "Refresh",
            Icon = new FontIcon { Glyph = "\ue72c" } };
        // Refresh lives in the filter sheet, not the home bar — which on
        // Star Map keeps for Filter alone, so three affordances don't
        // stack up in one corner; this one also carries Cmd/Ctrl+R.
        refreshItem.Click += (_, _) => Retry();
        _filterMenu.Items.Add(refreshItem);
        // The bar button's own action is empty because the flyout set below opens the menu. Its
        // content is swapped for _filterGlyph so Render can change the icon to follow the filter.
        _filterButton = Kit.BarButton("\ue71c", "Filter", () => { });
        _filterButton.Content = _filterGlyph;
        _filterButton.Flyout = _filterMenu;
        AutomationProperties.SetAutomationId(_filterButton, "starmap.filter");
        BarActions.Children.Add(_filterButton);

        // Hidden keeps the Ctrl+R hint out of tooltips.
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        KeyboardAccelerators.Add(Accelerator(Windows.System.VirtualKey.R, Retry));
        Render();
    }

    /// <summary>Test seam: replaces the screen-reader probe for one
    /// test. Never set in product code.</summary>
    internal static Func<bool> ScreenReaderProbe { get; set; }

    internal static bool IsScreenReaderActive() {
        var replaced = ScreenReaderProbe;
        // Tests can replace the probe; when one is set, the Win32 call is skipped entirely.
        if (replaced != null) return replaced();
        try {
            var active = 0;
            // The call writes a nonzero value into active when a screen reader is running. A false
            // return counts as no reader.
            return SystemParametersInfo(SpiGetScreenReader, 0, ref active, 0) && active != 0;
        } catch {
            return false; // unknown means Map keeps its default
        }
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);

    static KeyboardAccelerator Accelerator(Windows.System.VirtualKey key, Action run) {
        var accelerator = new KeyboardAccelerator {
            Key = key,
            Modifiers = Windows.System.VirtualKeyModifiers.Control,
        };
        // Marking it handled stops Ctrl+R from reaching other handlers once this page has run it.
        accelerator.Invoked += (_, e) => { run(); e.Handled = true; };
        return accelerator;
    }

    static ToggleButton Segment(string title, Action pick) {
        var button = new ToggleButton {
            Content = title,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(2),
        };
        button.Click += (_, _) => pick();
        return button;
    }

    enum Phase { Loading, Loaded, Failed }

    protected override void Shown() {
        Current = this;
        var client = Client;
        // With no client the page stays on its loading screen until it is shown again.
        if (client == null) return;
        _ = StartAsync(client);
    }

    /// <summary>
    /// Current is cleared only if this instance still holds it, since another page may have been
    /// shown since.
    /// </summary>
    protected override void Hidden() {
        if (Current == this) Current = null;
        // Cancelling makes the in-flight read drop its result instead of installing it into a
        // hidden page.
        _load?.Cancel();
        _load = null;
    }

    /// <summary>Owns the whole first-show sequence, profiles query
    /// included: Taltedex's profile picker first (the plan's "account row
    /// then 2-second retry", reusing the shared primitive), then the
    /// graph. The picker's query can resolve after a retry already
    /// loaded at the same profile, so the graph reads memoize rather
    /// than trusting they ran first.</summary>
    async Task StartAsync(Taltedex.Core.TaltedexClient client) {
        var before = _profile;
        try {
            // Uses the client's bot list when it already has one, and queries only otherwise.
            var bots = client.Bots ?? await client.BotsAsync();
            _profile = _picker.SetBots(bots, client.AccountId);
            _manyBots = bots.Count > 1;
        } catch {
            _profile = "default";
        }
        // A retry may already have loaded a graph while the bot query ran. In that case a render
        // is enough to show the picker, and no second read is issued, unless the picker settled
        // on a different profile, whose graph is then read in place of the held one.
        if (_graph != null && _profile != before) {
            _refreshFailedShown = false;
            _graph = null;
            _nodes = new Dictionary<string, StarMapNode>();
            _shown = new StarMapShown();
            _phase = Phase.Loading;
        }
        if (_graph == null) Load(); else Render();
    }

    public void KeyRefresh() => Retry();

    void Retry() {
        Retries++;
        // With a graph in hand, a retry stays on the current map and refreshes behind it. Only a
        // page with nothing to show goes back to the spinner.
        if (_graph == null) {
            _phase = Phase.Loading;
            Render();
        }
        Load();
    }

    void Load() {
        var client = Client;
        if (client == null) return;
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        var profile = _profile;
        var filter = _filter;
        // Each Load takes a fresh number, and its callbacks compare against it to tell whether
        // they are still the latest request.
        var mine = ++_loadGeneration;
        GraphReads++;
        if (_graph == null) {
            _phase = Phase.Loading;
            Render();
        }
        _ = Task.Run(async () => {
            try {
                var graph = await StarMapApi.GraphAsync(client.Session, profile, cts.Token);
                AppLog.Note("starmap", $"graph: {graph.Nodes.Count} nodes, {graph.Edges.Count} edges, {graph.Memory.Count} cards");
                // The selection during this fetch decides the shown
                // map; a change that lands after this shows up in
                // SetFilter instead (see its rebuild path).
                var shown = StarMapShown.Make(graph, filter, mine);
                OnUi(() => {
                    // A result is dropped if its token was cancelled (page hidden or a newer load
                    // started), if a later Load has bumped _loadGeneration, or if the profile has
                    // moved on. Only the newest read for the current profile is installed.
                    if (cts.IsCancellationRequested || mine != _loadGeneration
                        || profile != _profile) return;
                    // The filter may have changed while the graph was fetched. Rebuilding here
                    // with the current _filter keeps the installed map matching the menu's checked
                    // item.
                    if (filter != _filter)
                        shown = StarMapShown.Make(graph, _filter, mine);
                    Take(graph, shown);
                });
            } catch (Exception e) {
                // A cancelled read is the expected end of a superseded or hidden load, so it is
                // neither logged nor shown.
                if (cts.IsCancellationRequested) return;
                var reason = InsightsWire.Reason(e);
                AppLog.Note("starmap", "graph failed: "
                    + InsightsWire.Scrubbed(reason));
                OnUi(() => {
                    // Failures from an older load or another profile are ignored so they can't
                    // overwrite a newer state.
                    if (mine != _loadGeneration || profile != _profile) return;
                    // With a map already held, a failed refresh keeps that map and shows the "last
                    // map" banner instead of the error screen, and the phase stays Loaded.
                    if (_graph != null) {
                        _refreshFailedShown = true;
                        Render();
                        return;
                    }
                    _phase = Phase.Failed;
                    _reason = reason;
                    Render();
                });
            }
        });
    }

    /// <summary>Installs a graph (a load's) and a shown map for the
    /// selection then in force. The graph object is itself the cache:
    /// Refresh re-reads it, the filter rederives from it, and only a
    /// profile change leaves it behind. The id index comes from the
    /// graph passed in, not the saved one: the next load's
    /// <see cref="StarMapApi.NodeAsync"/> resolves against THIS
    /// graph's node index, and taking the two from different sources
    /// would mean a tap between them raised a skill id the fetch
    /// couldn't find and reported as gone while the sheet still
    /// advertised a retry that could never succeed.</summary>
    void Take(StarMapGraph graph, StarMapShown shown) {
        _graph = graph;
        _refreshFailedShown = false;
        _nodes = new Dictionary<string, StarMapNode>();
        // TryAdd keeps the first node when the graph repeats an id, instead of throwing.
        foreach (var node in graph.Nodes) _nodes.TryAdd(node.Id, node);
        // _generation is shared with SetFilter, so bumping it here also makes any filter rebuild
        // still running in the background drop its result at its generation check.
        _shown = WithGeneration(shown, ++_generation);
        _phase = Phase.Loaded;
        Render();
    }

    static StarMapShown WithGeneration(StarMapShown s, int generation) => new() {
        Sections = s.Sections, Memory = s.Memory, Layout = s.Layout,
        Subtitle = s.Subtitle, Skills = s.Skills, Generation = generation,
    };

    void SetFilter(StarMapFilter f) {
        if (f == _filter) return;
        _filter = f;
        var graph = _graph;
        // Without a graph only the menu state changes. A load in flight compares against _filter
        // when it lands, so it shows this choice.
        if (graph == null) {
            Render();
            return;
        }
        // Never a graph read: the shown map recomputes from the graph
        // already held. Off the UI thread because a
        // 2000-edge layout solve isn't a click handler's budget, and a
        // newer filter change supersedes it by generation.
        var generation = ++_generation;
        // The graph, filter and generation are captured before the task starts. A later SetFilter
        // or Take bumps _generation, and this result is then discarded.
        _ = Task.Run(() => {
            var shown = StarMapShown.Make(graph, f, generation);
            OnUi(() => {
                if (generation != _generation) return; // superseded
                _shown = shown;
                Render();
            });
        });
    }

    void SetMode(bool list) {
        _listMode = list;
        // Stored so the next page instance opens in the same view.
        Prefs.Set(ModeKey, list ? "list" : "map");
        Render();
    }

    void ProfileChanged(string profile) {
        if (profile == _profile) return;
        _profile = profile;
        _refreshFailedShown = false;
        // Clearing _graph first makes Load show the spinner rather than keep the old profile's map
        // under the new picker choice.
        _graph = null;
        _nodes = new Dictionary<string, StarMapNode>();
        _shown = new StarMapShown();
        _phase = Phase.Loading;
        Load();
    }

    bool HasGraph => _phase == Phase.Loaded && _graph is { IsEmpty: false };

    /// <summary>
    /// Matches the exact reason text that InsightsWire produces. If that text changes, the
    /// unavailable state loses its own automation id and no longer hides the picker.
    /// </summary>
    bool IsUnavailable => _phase == Phase.Failed
        && _reason == "Not available on this Taltedex. Updating Taltedex may add it.";

    /// <summary>A loaded map that the selection has emptied (a filter
    /// none of its nodes match) — a different story from the Taltedex
    /// that has learned nothing at all.</summary>
    bool FilterMiss => _filter != StarMapFilter.All
        && _graph is { IsEmpty: false } && _shown.Layout.Stars.Count == 0;

    void Render() {
        var haveGraph = HasGraph;
        // Scoped to single-profile investigation; hiding it affects only
        // the picker row — the lane and node label still say which Taltedex
        // the map came from.
        _picker.Visibility = _manyBots && !IsUnavailable ? Visibility.Visible : Visibility.Collapsed;
        // The view switch and subtitle only appear over a non-empty loaded graph; loading, failure
        // and the empty state hide them.
        _segments.Visibility = _subtitle.Visibility = haveGraph ? Visibility.Visible : Visibility.Collapsed;
        _refreshFailed.Visibility = haveGraph && _refreshFailedShown ? Visibility.Visible : Visibility.Collapsed;
        _subtitle.Text = _shown.Subtitle;
        _mapButton.IsChecked = !_listMode;
        _listButton.IsChecked = _listMode;
        _filterButton.Visibility = haveGraph ? Visibility.Visible : Visibility.Collapsed;
        // The glyph changes for any filter other than All, marking the map as narrowed.
        _filterGlyph.Glyph = _filter == StarMapFilter.All ? "\ue71c" : "\ue16e";
        AutomationProperties.SetItemStatus(_filterButton, StarMapFilters.Title(_filter));
        // Radio checks are re-synced from each item's Tag, so a filter set through Show All also
        // moves the menu's check.
        foreach (var item in _filterMenu.Items.OfType<RadioMenuFlyoutItem>())
            item.IsChecked = (StarMapFilter)item.Tag == _filter;
        // Case order matters: Loading and Failed come first, then a graph with nothing learned,
        // then a filter that matches nothing, and only then the map or list.
        switch (_phase) {
            case Phase.Loading:
                _content.Child = Kit.Loading("Loading…", Retry);
                break;
            case Phase.Failed:
                _content.Child = Kit.Error("Couldn’t Load Star Map",
                    _reason, Retry, unavailableGlyph: "\ue734");
                AutomationProperties.SetAutomationId(_content.Child,
                    IsUnavailable ? "starmap.unavailable" : "starmap.error");
                break;
            case var _ when _graph is { IsEmpty: true }:
                _content.Child = Kit.Empty("\ue734", "Nothing Learned Yet",
                    "As Taltedex builds skills and memories for your work, they appear here.");
                AutomationProperties.SetAutomationId(_content.Child, "starmap.empty");
                break;
            case var _ when FilterMiss:
                var showAll = new Button { Content = "Show All", Style = Kit.Style("AccentButtonStyle") };
                // Show All goes through SetFilter, so it rebuilds from the held graph without a
                // new read.
                showAll.Click += (_, _) => SetFilter(StarMapFilter.All);
                _content.Child = Kit.Empty("\ue71c",
                    "No " + StarMapFilters.Title(_filter) + " Skills",
                    "Nothing here matches this filter yet.", showAll);
                AutomationProperties.SetAutomationId(_content.Child, "starmap.filter-miss");
                break;
            default:
                // The map host is built once and kept alive; the list is
                // rebuilt from the shown map each time.
                if (!_listMode) {
                    // Reassigning only when the child differs keeps the same canvas attached
                    // across renders. Show is given the shown map's generation along with its
                    // layout.
                    if (_content.Child != _map) _content.Child = _map;
                    _map.Show(_shown.Layout, _shown.Generation);
                } else {
                    _content.Child = List();
                }
                break;
        }
    }

    /// <summary>The accessible list projection: Skills first, then
    /// Memory, read from the same <see cref="StarMapShown"/> the visual
    /// map draws.</summary>
    FrameworkElement List() {
        var scroll = Kit.Column(out var panel, Kit.ReadableWidth);
        AutomationProperties.SetAutomationId(scroll, "starmap.list");
        foreach (var section in _shown.Sections)
            panel.Children.Add(Kit.Section(section.Header,
                [.. section.Nodes.Select(Row)]));
        if (_shown.Memory.Count > 0)
            panel.Children.Add(Kit.Section("Memory",
                [.. _shown.Memory.Select(MemoryRow)]));
        return scroll;
    }

    FrameworkElement Row(StarMapNode n) {
        UIElement meta = null;
        if (n.Pinned) {
            var pin = new FontIcon { Glyph = "\ue718", FontSize = 12 };
            pin.Foreground = Kit.Brush("TextFillColorSecondaryBrush");
            pin.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(pin, "Pinned");
            meta = pin;
        }
        var row = Kit.Row(n.Label, null, StarMapRules.UsedLine(n.UseCount), null,
            () => Open(n.Id), trailing: meta);
        AutomationProperties.SetAutomationId(row, "starmap.row." + n.Id);
        return row;
    }

    static FrameworkElement MemoryRow(StarMapMemoryCard card) {
        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(16, 10, 16, 10) };
        TextBlock title = null, body = null;
        if (card.Title.Length > 0) {
            title = Kit.Text(card.Title, 14, false, true, true);
            title.MaxLines = 2;
            // Single-token titles ("CASETEST40966434") have no break
            // point, so set the trim behaviour explicitly rather than
            // trusting the default.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(title);
        }
        // A body identical to the title is shown once, as the title.
        if (card.Body.Length > 0 && card.Body != card.Title) {
            body = Kit.Text(card.Body, 13, secondary: true, selectable: true);
            body.MaxLines = 4;
            body.TextTrimming = TextTrimming.CharacterEllipsis;
            stack.Children.Add(body);
        }
        // Whether to offer Show More is decided from the body alone, yet the toggle also lifts the
        // title's line limit.
        if (StarMapRules.Folds(card.Body)) {
            var open = false;
            var more = new HyperlinkButton { Content = "Show More",
                Padding = new Thickness(0), FontSize = 13 };
            AutomationProperties.SetAutomationId(more, $"starmap.memory.more.{card.Id}");
            more.Click += (_, _) => {
                open = !open;
                more.Content = open ? "Show Less" : "Show More";
                // MaxLines of 0 removes the line limit while expanded.
                if (title != null) title.MaxLines = open ? 0 : 2;
                if (body != null) body.MaxLines = open ? 0 : 4;
            };
            stack.Children.Add(more);
        }
        return stack;
    }

    /// <summary>A node's content, fetched on tap — InsightsApi's
    /// universal <c>{status,data}</c> envelope, never a raw terminal
    /// response.</summary>
    void Open(string id) {
        // Ignores ids not in the current graph, a second tap while a sheet is open, and taps
        // before the page has a XamlRoot, which the dialog needs.
        if (!_nodes.TryGetValue(id, out var node) || _sheetOpen || XamlRoot == null) return;
        var client = Client;
        if (client == null) return;
        // The profile in force when the sheet was opened, carried to
        // the fetch: a later profile change must not re-resolve this
        // skill's absent id (ALWAYS reading "no longer in the map").
        _ = ShowSheetAsync(node, client, _profile);
    }

    async Task ShowSheetAsync(StarMapNode node, Taltedex.Core.TaltedexClient client,
        string profile) {
        // Set before the first await so that a quick second tap is turned away in Open.
        _sheetOpen = true;
        var words = new StackPanel { Spacing = 10 };
        var border = new Border {
            Child = words,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(10),
            Background = Kit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Kit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
        var tags = StarMapRules.Tags(node);
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var tag in tags)
            pills.Children.Add(new Border {
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 3, 10, 4),
                Background = Kit.Brush("ControlFillColorSecondaryBrush"),
                Child = new TextBlock { Text = tag, FontSize = 12,
                    FontWeight = FontWeights.Medium },
            });
        AutomationProperties.SetName(pills, string.Join(", ", tags));
        AutomationProperties.SetAutomationId(pills, "starmap.node.tags");
        var column = new StackPanel { Spacing = 10 };
        column.Children.Add(pills);
        var quiet = StarMapRules.QuietLine(node);
        if (quiet.Length > 0) {
            var line = Kit.Text(quiet, 12, secondary: true, selectable: true);
            AutomationProperties.SetAutomationId(line, "starmap.node.line");
            column.Children.Add(line);
        }
        column.Children.Add(border);
        var title = new TextBlock { Text = node.Label, FontSize = 20,
            FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(title, "starmap.node.title");
        var dialog = new ContentDialog {
            XamlRoot = XamlRoot,
            Title = title,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            Content = new ScrollViewer { Content = column, MaxHeight = 520,
                HorizontalScrollMode = ScrollMode.Disabled },
        };
        AutomationProperties.SetAutomationId(dialog, "starmap.node");
        var cts = new CancellationTokenSource();
        async Task Body() {
            words.Children.Clear();
            var spin = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            spin.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            spin.Children.Add(Kit.Text("Loading…", 13, secondary: true, selectable: true));
            AutomationProperties.SetAutomationId(spin, "starmap.node.loading");
            words.Children.Add(spin);
            try {
                var detail = await Task.Run(()
                    => StarMapApi.NodeAsync(client.Session, node.Id, profile, cts.Token));
                // The dialog may have closed during the fetch; a cancelled load leaves the sheet
                // untouched.
                if (cts.IsCancellationRequested) return;
                words.Children.Clear();
                var text = new StackPanel { Spacing = 6 };
                AutomationProperties.SetAutomationId(text, "starmap.node.text");
                MarkdownRenderer.Render(StarMapNodeDetail.StripFrontMatter(detail.Content), text);
                words.Children.Add(text);
            } catch (Exception e) {
                if (cts.IsCancellationRequested) return;
                words.Children.Clear();
                // A missing node gets no retry button, since asking again for the same id and
                // profile gives the same answer.
                if (StarMapApi.IsMissing(e)) {
                    var gone = Kit.Text("This is no longer in the map.", 13, secondary: true, selectable: true);
                    AutomationProperties.SetAutomationId(gone, "starmap.node.missing");
                    words.Children.Add(gone);
                    return;
                }
                var failed = Kit.Text("Couldn’t load this.", 13, secondary: true, selectable: true);
                AutomationProperties.SetAutomationId(failed, "starmap.node.failed");
                var retry = new Button { Content = "Try Again" };
                AutomationProperties.SetAutomationId(retry, "starmap.node.retry");
                // Retry reruns Body, which clears the error and shows the spinner again under the
                // same token.
                retry.Click += (_, _) => _ = Body();
                words.Children.Add(failed);
                words.Children.Add(retry);
            }
        }
        // The body load runs alongside the dialog. The finally cancels it once the dialog closes
        // or fails to show, so a late result can't write into a closed sheet, and it frees Open
        // for the next tap.
        try {
            _ = Body();
            try {
                await dialog.ShowAsync();
            } catch { }
        } finally {
            cts.Cancel();
            _sheetOpen = false;
        }
    }
}
