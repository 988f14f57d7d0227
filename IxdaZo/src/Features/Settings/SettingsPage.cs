using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Taltedex.Core.Settings;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;

namespace IxdaZo.Features.Settings;

/// <summary>
/// The settings page: a search box, the gateway card and the category list beside a form that
/// shows a stack of panes. It is hosted in the main frame or in a settings window of its own.
/// </summary>
public sealed class SettingsPage : Page
{
    private readonly TextBox _search = new() { PlaceholderText = "Search Settings" };
    private readonly ListView _categories = new() { SelectionMode = ListViewSelectionMode.Single, IsItemClickEnabled = true };
    private readonly Button _card = new();
    private readonly TextBlock _title = new() { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly HyperlinkButton _back = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(4, 2, 8, 2) };
    private readonly ScrollViewer _scroll = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Border _form = new();
    private SettingsWindowColumn? _windowColumn;
    private readonly List<(string Title, Func<FrameworkElement> Make)> _stack = new();
    private SettingsCategory _category;
    private bool _gatewayMarked;
    // Set while the page is shown; events that arrive after it left do nothing.
    private bool _inFrame;
    private bool _syncingMark;

    /// <summary>The search text the shown pane was built for.</summary>
    private string _paneQuery = "";
    private bool ShowingCategoryPane => !_gatewayMarked && !Searching && _paneQuery.Length == 0;

    /// <summary>The settings page while one is shown.</summary>
    public static SettingsPage? Current { get; private set; }

    internal (SettingsFileActions Actions, FrameworkElement Host)? FileActions { get; set; }

    void Build(bool ownWindow)
    {
        var root = new Grid();
        AutomationProperties.SetAutomationId(_search, "settings.search");
        AutomationProperties.SetName(_search, "Search Settings");
        // In the frame every edit redraws. In the window the page redraws only while shown, and
        // only when the text differs from the query the pane was built for. ClearForNavigation
        // sets _paneQuery to "" before emptying the box, so that change does not redraw over the
        // new pane.
        _search.TextChanged += (_, _) => { if (!ownWindow || (_inFrame && _search.Text != _paneQuery)) ShowSearch(); };
        // Enter opens the top result.
        _search.KeyDown += (_, e) =>
        {
            // Enter with no results is left unhandled.
            if (e.Key == VirtualKey.Enter && Results().FirstOrDefault() is { } top)
            {
                e.Handled = true;
                Open(top.Target, fromSearch: true);
            }
            // Escape clears the query rather than leaving the window.
            if (e.Key == VirtualKey.Escape && _search.Text.Length > 0)
            {
                _search.Text = "";
                e.Handled = true;
            }
        };

        _card.HorizontalAlignment = HorizontalAlignment.Stretch;
        _card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _card.Background = new SolidColorBrush(Colors.Transparent);
        _card.BorderThickness = new Thickness(0);
        AutomationProperties.SetAutomationId(_card, "settings.gateway-card");
        _card.Click += (_, _) => OpenGateway();

        _categories.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is FrameworkElement { Tag: SettingsCategory category })
                OpenCategory(category);
        };

        if (ownWindow)
        {
            _windowColumn = new SettingsWindowColumn(_search, _card, _categories, Glyph);
            _categories.SelectionChanged += (_, _) =>
            {
                // Setting SelectedIndex from SyncCategoryMark raises this event. Without the flag,
                // that would reopen the category and clear any stacked panes.
                if (!_inFrame || _syncingMark) return;
                if (_categories.SelectedItem is ListViewItem { Tag: SettingsCategory category })
                {
                    OpenCategory(category);
                    return;
                }
                // The list dropped its selection while a category's first pane shows. The mark is
                // put back after this event finishes, not inside it.
                if (ShowingCategoryPane)
                    DispatcherQueue.TryEnqueue(RestoreWindowMark);
            };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _windowColumn.View.Margin = new Thickness(0, 32, 0, 0); // clear of the titlebar buttons
            root.Children.Add(_windowColumn.View);
            Grid.SetColumn(_windowColumn.Divider, 1);
            root.Children.Add(_windowColumn.Divider);
            // The side padding is fitted again whenever the viewport width changes.
            _scroll.RegisterPropertyChangedCallback(ScrollViewer.ViewportWidthProperty, (_, _) => FitForm());
            FitForm();
        }
        else
        {
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            var side = new Grid
            {
                Padding = new Thickness(12, 14, 8, 12),
                RowSpacing = 10,
            };
            side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            side.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            side.Children.Add(_search);
            _card.Padding = new Thickness(10, 8, 10, 8);
            Grid.SetRow(_card, 1);
            side.Children.Add(_card);
            _categories.ItemsSource = SettingsCategories.All.Select(CategoryItem).ToList();
            Grid.SetRow(_categories, 2);
            side.Children.Add(_categories);
            root.Children.Add(side);
            _form.MaxWidth = 720;
            _form.Padding = new Thickness(24, 0, 24, 0);
        }
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var right = new Grid { RowSpacing = 0 };
        right.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var inset = ownWindow ? 15.4 : 20;
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Padding = new Thickness(inset, 14, inset, 8),
        };
        _back.Click += (_, _) => Back();
        AutomationProperties.SetAutomationId(_back, "settings.back");
        header.Children.Add(_back);
        header.Children.Add(_title);
        right.Children.Add(header);

        Grid.SetRow(_scroll, 1);
        right.Children.Add(_scroll);
        _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        _scroll.Content = _form;
        if (ownWindow) right.Margin = new Thickness(0, 32, 0, 0); // move the back button and the form clear of the titlebar buttons

        Grid.SetColumn(right, root.ColumnDefinitions.Count - 1);
        root.Children.Add(right);
        Content = root;
        Background = Kit.B("HQGroupedBrush");
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps repeated Loaded events from subscribing
            // twice.
            ThemeService.Changed -= OnThemeChanged;
            ThemeService.Changed += OnThemeChanged;
            // A page shown in the frame puts focus inside it.
            if (_windowColumn == null && _inFrame) FocusInsideEmbedded();
        };
        Unloaded += (_, _) => ThemeService.Changed -= OnThemeChanged;
    }

    /// <summary>Sizes the title and the form's side padding to the theme and the width of the
    /// viewport.</summary>
    void FitForm()
    {
        var layout = new SettingsColumnLayout(ThemeService.State);
        _title.FontSize = layout.Body;
        var sides = layout.FormSide(_scroll.ViewportWidth);
        // The padding is assigned only when it changed, to avoid an extra layout pass.
        if (_form.Padding.Left != sides)
            _form.Padding = new Thickness(sides, 0, sides, 0);
    }

    void OnThemeChanged()
    {
        if (_windowColumn != null)
        {
            Background = Kit.B("HQGroupedBrush");
            _windowColumn.ApplyTheme();
            FitForm();
        }
        RefreshGateway();
        // Rebuilds the pane in place, keeping its scroll position.
        Rebuild(true);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        _inFrame = true;
        Current = this;
        // The page is built once. The first navigation's parameter fixes whether it uses the
        // window layout.
        if (Content == null)
            Build(ownWindow: e.Parameter is WindowRoute);
        // The version can arrive later, so the card is drawn again when it does.
        SettingsFeature.RefreshVersion(() => DispatcherQueue.TryEnqueue(RefreshGateway));

        // Opens the last visited category, then the route's target if one was given.
        var open = e.Parameter is WindowRoute window ? window.Target : (e.Parameter as IxdaZo.Shell.PlaceArgs)?.Argument as string;
        // A category is always shown first, so Open has a stack to work on.
        ShowCategory(SettingsWindowPlan.OpeningCategory(FilePreferences.Shared.Get("hqn.settings.lastCategory")));
        if (open != null) Open(open);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => Leaving();

    /// <summary>Stops following the theme and clears <see cref="Current"/> when the page
    /// leaves.</summary>
    internal void Leaving()
    {
        _inFrame = false;
        ThemeService.Changed -= OnThemeChanged;
        _windowColumn?.DetachDisplay();
        // Current is cleared only if it still points at this page, so a newer page stays current.
        if (Current == this) Current = null;
    }

    internal bool Searching => _search.Text.Length > 0;

    /// <summary>True when there is a pane to go back to.</summary>
    internal bool CanGoBack => _stack.Count > 1;

    /// <summary>Empties the search box.</summary>
    internal void ClearSearch() => _search.Text = "";

    /// <summary>Clears the search before moving to another pane.</summary>
    void ClearForNavigation()
    {
        _paneQuery = "";
        _search.Text = "";
    }

    /// <summary>Highlights the shown pane's category in the list, keeping the list's keyboard
    /// focus where it is when asked to.</summary>
    void SyncCategoryMark(bool keepFocus = false)
    {
        // A negative index clears the selection, leaving no row marked.
        int index = SettingsColumnLayout.SelectedIndex(_category, _gatewayMarked, _windowColumn != null && Searching);
        if (_categories.SelectedIndex == index) return;
        // The row that had focus gets it back when the selection moved it to the new row.
        var focused = keepFocus && index >= 0
            ? _categories.Items.OfType<ListViewItem>().FirstOrDefault(i => i.FocusState != FocusState.Unfocused)
            : null;
        var state = focused?.FocusState ?? FocusState.Unfocused;
        // The flag is reset in finally so a failing setter cannot leave SelectionChanged ignored
        // for good.
        _syncingMark = true;
        try { _categories.SelectedIndex = index; }
        finally { _syncingMark = false; }
        if (focused != null && focused.FocusState == FocusState.Unfocused && _categories.SelectedItem is ListViewItem row && row.FocusState != FocusState.Unfocused)
            focused.Focus(state);
    }

    /// <summary>Puts the open pane's mark back in the category list once something else moved
    /// it off.</summary>
    void RestoreWindowMark()
    {
        // State is checked again because the page may have left or changed pane before this queued
        // call ran.
        if (_inFrame && IsLoaded && _categories.SelectedIndex < 0 && ShowingCategoryPane)
            SyncCategoryMark(keepFocus: true);
    }

    /// <summary>Reads the palette from the theme again.</summary>
    internal void ApplyWindowPalette()
    {
        Background = Kit.B("HQGroupedBrush");
        _windowColumn?.ApplyPalette();
    }

    /// <summary>The title of the pane on top.</summary>
    internal string PageTitle => _title.Text;

    /// <summary>The title of the marked category, or null when none is marked.</summary>
    internal string? MarkedCategory
    {
        get
        {
            var index = _categories.SelectedIndex;
            // The index is the position in SettingsCategories.All. The frame's list is built from
            // that array in the same order.
            return index >= 0 && index < SettingsCategories.All.Length
                ? SettingsCategories.Title(SettingsCategories.All[index])
                : null;
        }
    }

    /// <summary>The category column's row for <paramref name="category"/>, null until it is built.</summary>
    internal ListViewItem? CategoryRow(SettingsCategory category) =>
        _categories.Items.OfType<ListViewItem>().FirstOrDefault(i => i.Tag is SettingsCategory c && c == category);

    /// <summary>Opens a target, optionally going back to the marked category's first pane
    /// first.</summary>
    internal void ShowAsAsked(string target, bool backToIndex)
    {
        // When asked, a stacked pane or an open search is dropped first. The gateway stays open if
        // it was marked.
        if (backToIndex)
        {
            _search.Text = "";
            if (_gatewayMarked) OpenGateway();
            else if (_stack.Count > 1) ShowCategory(_category);
        }
        Open(target);
    }

    FrameworkElement CategoryItem(SettingsCategory c)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(2, 6, 2, 6), Tag = c };
        stack.Children.Add(new FontIcon { Glyph = Glyph(c), FontSize = 15, Foreground = Kit.B("AccentTextFillColorPrimaryBrush") });
        stack.Children.Add(new TextBlock { Text = SettingsCategories.Title(c), VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(stack, SettingsCategories.Title(c));
        AutomationProperties.SetAutomationId(stack, "settings.category." + SettingsCategories.Key(c));
        return stack;
    }

    static string Glyph(SettingsCategory c) => c switch
    {
        SettingsCategory.General => "\uE713",
        SettingsCategory.Appearance => "\uE790",
        SettingsCategory.Sounds => "\uE8BD",
        SettingsCategory.Chat => "\uE767",
        SettingsCategory.Gateway => "\uE968",
        _ => "\uE946",
    };

    void RefreshGateway()
    {
        var info = SettingsFeature.Gateway();
        var status = SettingsWords.StatusLine(info.State, info.Bots, info.Version);
        AutomationProperties.SetName(_card, SettingsWords.GatewayCardLabel(info.Name, status, info.Host));
        AutomationProperties.SetHelpText(_card, "Opens gateway settings");
        // In the settings window the column draws the card itself.
        if (_windowColumn != null)
        {
            // The card is highlighted only while the gateway is marked and no search is typed.
            _windowColumn.ShowGateway(info, _gatewayMarked && !Searching);
            return;
        }
        _card.Content = EmbeddedGatewayCard(info);
    }

    /// <summary>The gateway card's content above the category list in the frame.</summary>
    FrameworkElement EmbeddedGatewayCard(SettingsFeature.GatewayInfo info)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new FontIcon { Glyph = "\uE7F4", FontSize = 22, Foreground = Kit.B("AccentTextFillColorPrimaryBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });

        var lines = new StackPanel { Spacing = 1 };
        lines.Children.Add(new TextBlock
        {
            Text = info.Name, FontWeight = FontWeights.SemiBold, FontSize = 15, TextWrapping = TextWrapping.Wrap,
        });
        // The host line is left out when it is empty or equals the name, ignoring case.
        if (info.Host.Length > 0 && !string.Equals(info.Host, info.Name, StringComparison.OrdinalIgnoreCase))
        {
            lines.Children.Add(new TextBlock { Text = info.Host, FontSize = 12, Foreground = Kit.B("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
        }

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Any state other than the three named ones is shown orange.
        statusRow.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Kit.B(info.State switch { GatewayConnection.Ready => "HQGreenBrush", GatewayConnection.Offline => "HQRedBrush", GatewayConnection.SignedOut => "TextFillColorTertiaryBrush", _ => "HQOrangeBrush" }), VerticalAlignment = VerticalAlignment.Center });
        statusRow.Children.Add(new TextBlock
        {
            Text = SettingsWords.StatusLine(info.State, info.Bots, info.Version), FontSize = 12,
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        });
        lines.Children.Add(statusRow);

        Grid.SetColumn(lines, 1);
        grid.Children.Add(lines);
        // The frame's card marks itself, since the category list has no row for the gateway.
        if (_gatewayMarked) grid.Background = Kit.B("HQChosenRowBrush");
        return grid;
    }

    /// <summary>Opens a category the reader picked in the list.</summary>
    void OpenCategory(SettingsCategory category)
    {
        // Clicks that reach a window page after it left are ignored.
        if (_windowColumn != null && !_inFrame) return;
        // In the window, picking the category whose first pane is already showing, with nothing
        // typed, only remembers it.
        if (_windowColumn != null && ShowingCategoryPane && _category == category && _stack.Count == 1)
        {
            RememberCategory(category);
            return;
        }
        ClearForNavigation();
        ShowCategory(category);
    }

    /// <summary>Remembers the category for the next open. A write that would not change what is
    /// remembered does nothing.</summary>
    static void RememberCategory(SettingsCategory category)
    {
        var key = SettingsCategories.Key(category);
        var preferences = FilePreferences.Shared;
        // No write happens when the stored key already matches.
        if (preferences.Get("hqn.settings.lastCategory") != key) preferences.Set("hqn.settings.lastCategory", key);
    }

    // ---------- navigation ----------

    /// <summary>Goes to a category's first pane, replacing the stack.</summary>
    public void ShowCategory(SettingsCategory c)
    {
        // Mark empties the stack, so this leaves exactly one pane.
        Mark(c);
        _stack.Add((SettingsCategories.Title(c), () => SettingsPanes.Category(this, c)));
        Rebuild();
    }

    /// <summary>Marks a category in the list and clears the stack.</summary>
    void Mark(SettingsCategory c)
    {
        _category = c;
        _gatewayMarked = false;
        // This redraws the card after the gateway mark is dropped, so its highlight goes away.
        RefreshGateway();
        RememberCategory(c);
        SyncCategoryMark();
        _stack.Clear();
    }

    /// <summary>Pushes a pane onto the stack.</summary>
    public void Push(string title, Func<FrameworkElement> make)
    {
        _stack.Add((title, make));
        Rebuild();
    }

    public void Back()
    {
        // The first pane is never popped, so the stack keeps at least one entry.
        if (_stack.Count <= 1) return;
        _stack.RemoveAt(_stack.Count - 1);
        Rebuild();
    }

    public void OpenGateway()
    {
        // The gateway flag is set before SyncCategoryMark so the category list loses its mark.
        _gatewayMarked = true;
        ClearForNavigation();
        SyncCategoryMark();
        RefreshGateway();
        _stack.Clear();
        _stack.Add(("Gateway", () => SettingsPanes.GatewayPage(this)));
        Rebuild();
    }

    void Rebuild(bool keepScroll = false)
    {
        // A non-blank query always shows results instead of the stack. A whitespace-only query
        // such as "  " falls through and draws the pane, but it sets _paneQuery to "  ", so
        // ShowingCategoryPane is false.
        if (_search.Text.Trim().Length > 0)
        {
            ShowSearch();
            return;
        }
        // The pane is shown for this text, so later edits can be compared against it.
        _paneQuery = _search.Text;
        if (_windowColumn != null) SyncCategoryMark(true);
        // The stack must hold at least one pane here. Every path that clears it adds a pane before
        // calling, and OnNavigatedTo shows a category before anything else can run.
        var (title, make) = _stack[^1];
        _title.Text = title;
        if (_stack.Count > 1)
        {
            // The back button names the pane just under the top.
            _back.Content = "‹ " + _stack[^2].Title;
            AutomationProperties.SetName(_back, "Back to " + _stack[^2].Title);
            _back.Visibility = Visibility.Visible;
        }
        else _back.Visibility = Visibility.Collapsed;
        // Focus moves only for a new pane on a loaded page. A page that is not loaded yet gets
        // focus from its Loaded handler.
        if (_windowColumn == null && !keepScroll && IsLoaded)
            FocusInsideEmbedded();
        // A pane that is only redrawn keeps its scroll position; a new one starts at the top.
        var offset = _scroll.VerticalOffset;
        _form.Child = make();
        // Layout runs first so the new content has its full extent. Otherwise the restored offset
        // could be clamped to a shorter extent.
        if (keepScroll) _scroll.UpdateLayout();
        _scroll.ChangeView(null, keepScroll ? offset : 0, null, disableAnimation: true);
    }

    /// <summary>Puts keyboard focus on the back button when it shows, else on the search
    /// box.</summary>
    void FocusInsideEmbedded()
    {
        if (_back.Visibility == Visibility.Visible)
        {
            _back.Focus(FocusState.Programmatic);
            return;
        }
        _search.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// This returns at most 60 results.
    /// </summary>
    IReadOnlyList<SettingsSearchEntry> Results() => SettingsSearch.Results(_search.Text, SettingsSearch.Index, 60);

    void ShowSearch()
    {
        // The query is recorded first, because SyncCategoryMark and the TextChanged check both
        // read it.
        _paneQuery = _search.Text;
        if (_windowColumn != null)
        {
            SyncCategoryMark(true);
            // The gateway card's highlight follows the search as well.
            if (_gatewayMarked) RefreshGateway();
        }
        var query = _search.Text.Trim();
        if (query.Length == 0)
        {
            Rebuild();
            return;
        }
        // The stack is untouched while results show. Emptying the box redraws the pane that was on
        // top.
        _back.Visibility = Visibility.Collapsed;
        _title.Text = "Search Results";
        var results = Results();
        if (results.Count == 0)
        {
            var empty = new StackPanel { Spacing = 4, Margin = new Thickness(0, 60, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(new TextBlock { Text = "No Results for “" + query + "”", FontSize = 17, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            empty.Children.Add(new TextBlock { Text = "Check the spelling or try other words.", Foreground = Kit.B("TextFillColorSecondaryBrush"), HorizontalAlignment = HorizontalAlignment.Center });
            _form.Child = empty;
            return;
        }
        var rows = results.Select(r => (UIElement)Kit.Nav(null, r.Label, r.Context.Length > 0 ? r.Context : null, () => Open(r.Target, fromSearch: true), "search." + r.Id)).ToArray();
        _form.Child = Kit.Page(Kit.Card(rows));
    }

    /// <summary>Opens a setting by its search target: the gateway, an About route, a category,
    /// a file action, a row inside the open pane, or a pane of its own. <c>fromSearch</c>
    /// clears the search box first.</summary>
    public void Open(string target, bool fromSearch = false)
    {
        if (fromSearch) _search.Text = "";
        if (target == "gateway")
        {
            OpenGateway();
            return;
        }
        if (SettingsAboutRoute.Pages(target) is { } route)
        {
            OpenAbout(route, SettingsAboutRoute.Reveal(target));
            return;
        }
        // A category is reopened only if it differs, has panes stacked on it, or the gateway is
        // marked. Otherwise the shown first pane stays as it is.
        if (SettingsSearch.Category(target) is { } category && (category != _category || _stack.Count > 1 || _gatewayMarked))
            ShowCategory(category);

        // File actions run after their category is shown, so the pane that hosts them can mount.
        if (SettingsSearch.ActionId(target) != null)
        {
            RunFileAction(target);
            return;
        }

        // A row target scrolls to the row in the open pane once it is laid out.
        if (target.StartsWith("row:", StringComparison.Ordinal))
        {
            // Here the search box is empty, but in the window the pane may still hold a query's
            // results. It is redrawn from the stack so the row can be found.
            if (_windowColumn != null && !Searching && _paneQuery.Length > 0) Rebuild();
            // The handler removes itself on the first layout pass. A row that is not found is left
            // unflashed.
            _scroll.LayoutUpdated += RevealOnce;
            return;
            void RevealOnce(object? s, object e)
            {
                _scroll.LayoutUpdated -= RevealOnce;
                var el = Kit.Find(_scroll, target);
                if (el != null) Kit.Flash(el);
            }
        }

        // A target that matches none of the cases above and has no pane does nothing further.
        if (SettingsPanes.PageFor(this, target) is { } page)
        {
            Push(page.Title, page.Build);
        }
    }

    /// <summary>Opens the About category with the route's panes stacked on it, then flashes the
    /// row to reveal once the pane is laid out.</summary>
    void OpenAbout(IReadOnlyList<string> pages, string? reveal)
    {
        Mark(SettingsCategory.About);
        foreach (var key in pages)
        {
            // The About category key adds About's first pane. Keys with no pane are skipped.
            if (key == SettingsAboutRoute.CategoryKey(SettingsCategory.About))
                _stack.Add((SettingsCategories.Title(SettingsCategory.About), () => SettingsPanes.Category(this, SettingsCategory.About)));
            else if (SettingsPanes.PageFor(this, key) is { } entry)
                _stack.Add(entry);
        }
        // Rebuild runs before the reveal handler is added, so the search is made in the new pane.
        Rebuild();
        if (reveal == null) return;
        _scroll.LayoutUpdated += RevealOnce;

        void RevealOnce(object? s, object e)
        {
            _scroll.LayoutUpdated -= RevealOnce;
            var el = Kit.Find(_scroll, reveal);
            if (el != null) Kit.Flash(el);
        }
    }

    /// <summary>Runs a file action picked from search once About's file actions are showing,
    /// waiting up to two seconds for them.</summary>
    void RunFileAction(string target)
    {
        // Queued at low priority so the pane's cards get to mount first.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
        {
            // 40 tries of 50 ms each gives a wait of at most two seconds for About's file actions
            // to be set and their host loaded.
            for (var tries = 0; tries < 40 && (!FileActions.HasValue || FileActions.Value.Host is not { IsLoaded: true }); tries++)
                await System.Threading.Tasks.Task.Delay(50);
            // This checks the same condition again after the loop, so a timeout only logs a note.
            if (FileActions is { Actions: var actions, Host: { IsLoaded: true } })
                await actions.OpenAsync(target);
            else
                AppLog.Note("settings", "file action from search: About has no file actions on show");
        });
    }

    /// <summary>The navigation parameter that opens the page in its own settings window.</summary>
    internal sealed record WindowRoute(string Target);
}
