/*
 * Builds a slash-command picker: a search box over a scrolling list of command rows grouped into
 * titled sections, filled from a catalog that the composer loads on a background task. Typing, a
 * load result and a favorite toggle each rebuild the whole list through Draw. Draw shows one of
 * four things: a loading ring, an error with retry, an empty message, or the sections. An empty
 * query puts favorites first, while a non-empty query filters and then ranks. Picking a row, by
 * click or by Enter on the first result, calls Done before handing the row to the pick callback.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Net;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace IxdaZo.Features.Composer;

/// <summary>The slash-command picker body; the host supplies the surrounding chrome.</summary>
internal sealed class CommandsPanel
{
    private readonly ChatComposer _c;
    private readonly Action<CommandRow> _pick;
    /// <summary>
    /// Captured at construction, so the panel has to be built on the UI thread; load results from
    /// the background task are posted back through this queue.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    private readonly TextBox _search = new() { PlaceholderText = "Search Commands" };
    private readonly StackPanel _list = new();
    private CommandsCatalog? _catalog;
    private Exception? _failure;
    private bool _loading;
    /// <summary>
    /// The first row drawn by the latest Draw, which is what Enter picks; each redraw resets it, so
    /// Enter does nothing while only a message is shown.
    /// </summary>
    private CommandRow? _first;

    public FrameworkElement View { get; }

    /// <summary>Fires when the user picks a row, so the embedding chrome can close.</summary>
    public Action? Done { get; set; }

    public CommandsPanel(ChatComposer c, Action<CommandRow> pick)
    {
        _c = c;
        _pick = pick;
        AutomationProperties.SetName(_search, "Search Commands");
        _search.TextChanged += (_, _) => Draw();
        _search.KeyDown += OnSearchKey;

        var page = new Grid { Width = 420, RowSpacing = 6 };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        page.Children.Add(Ui.Text("Commands", 15, false, true, true));
        Grid.SetRow(_search, 1);
        page.Children.Add(_search);
        var sv = new ScrollViewer { Content = _list, MaxHeight = 440 };
        Grid.SetRow(sv, 2);
        page.Children.Add(sv);
        View = page;
        // The first load passes false, while the retry and check-again buttons pass true.
        Load(false);
    }

    public void Focus() => _search.Focus(FocusState.Programmatic);

    private void OnSearchKey(object sender, KeyRoutedEventArgs e)
    {
        // Enter picks the first result.
        if (e.Key != VirtualKey.Enter || _first is not { } first) return;
        e.Handled = true;
        // Done runs before the pick callback, in the same order as a row click.
        Done?.Invoke();
        _pick(first);
    }

    private void Load(bool fresh)
    {
        // The ring only appears while no catalog exists yet; reloading over an existing catalog
        // keeps the current rows on screen.
        _loading = true;
        _failure = null;
        Draw();
        // The load runs off the UI thread, but _catalog, _failure and _loading are only assigned
        // inside enqueued callbacks, so Draw always reads them on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var catalog = await _c.LoadCommandsAsync(fresh);
                _ui.TryEnqueue(() => { _catalog = catalog; _loading = false; Draw(); });
            }
            catch (GatewayException e)
            {
                _ui.TryEnqueue(() => { _failure = e; _loading = false; Draw(); });
            }
        });
    }

    private void Draw()
    {
        _list.Children.Clear();
        _first = null;
        // Once any catalog has loaded, later loading or failure states are never shown, and the
        // last catalog stays listed.
        if (_catalog == null)
        {
            if (_loading)
            {
                var busy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8, 16, 8, 16) };
                busy.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
                busy.Children.Add(Ui.Text("Loading Commands", 14, secondary: true));
                _list.Children.Add(busy);
                return;
            }
            if (_failure is { } fail)
            {
                Empty("Couldn’t Load Commands", CommandsLoad.Words(fail), "Try Again", () => Load(true), MenusText.Details(fail));
                return;
            }
        }
        var favorites = _c.Prefs.FavoriteCommands;
        var all = SlashCatalog.Sections(_catalog, _c.IsBotChat, false);
        if (all.Count == 0)
        {
            Empty("No Commands Available", "Taltedex sent no commands or skills for this chat. Skills added on the computer running Taltedex show up here.", "Check Again", () => Load(true));
            return;
        }
        // Trimming makes a query of only spaces count as empty, which shows the unfiltered
        // favorites-first order.
        string query = _search.Text.Trim();
        var sections = query.Length == 0
            ? SlashCatalog.FavoritesLeading(all, all, favorites)
            : SlashCatalog.Ranked(SlashCatalog.Filter(all, query), query, favorites);
        if (sections.Count == 0) { Empty($"No Results for “{query}”"); return; }
        foreach (var section in sections)
        {
            _list.Children.Add(Ui.Header(section.Title));
            foreach (var row in section.Rows)
            {
                // ??= keeps the first row of the first section. Later rows don't replace it.
                _first ??= row;
                // Favorites are matched on the normalized command, so the star reflects the stored
                // entry even if row.Command differs in form.
                _list.Children.Add(Row(row, favorites.Contains(SlashCatalog.Normalize(row.Command))));
            }
        }
    }

    private UIElement Row(CommandRow row, bool starred)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(Ui.Text(row.Command, 14, false, true, false));
        if (row.Description.Length > 0) text.Children.Add(Ui.Text(row.Description, 12, secondary: true));
        grid.Children.Add(text);
        // Tapping the star toggles the favorite instead of running the command.
        var mark = Ui.Quiet(Ui.Glyph(starred ? "\uE735" : "\uE734", 13), "Favorite " + row.Command, (_, _) =>
        {
            // A full redraw updates the glyph and the favorites-first order, and the search text
            // is kept.
            _c.Prefs.ToggleFavoriteCommand(row.Command);
            Draw();
        });
        Grid.SetColumn(mark, 1);
        grid.Children.Add(mark);
        // The whole grid is the clickable row, and the star button inside it handles its own tap.
        var b = Ui.Row(grid, (_, _) => { Done?.Invoke(); _pick(row); });
        AutomationProperties.SetName(b, row.Command + ", " + row.Description);
        // Right-click offers the same favorite action as the star.
        var menu = new MenuFlyout();
        var fav = new MenuFlyoutItem { Text = ComposerDrawer.FavoriteActionTitle(starred) };
        fav.Click += (_, _) => { _c.Prefs.ToggleFavoriteCommand(row.Command); Draw(); };
        menu.Items.Add(fav);
        b.ContextFlyout = menu;
        return b;
    }

    /// <summary>
    /// Only the title is required. The accent button appears only when both a label and a callback
    /// are given, and Show Details appears only when details text is given.
    /// </summary>
    private void Empty(string title, string? text = null, string? action = null, Action? act = null, string? details = null)
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(12, 20, 12, 20), HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        if (text != null) { var tb = Ui.Text(text, 13, secondary: true); tb.TextAlignment = TextAlignment.Center; panel.Children.Add(tb); }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        if (action != null && act != null)
        {
            var b = new Button { Content = action, Style = Ui.Res<Style>("AccentButtonStyle") };
            b.Click += (_, _) => act();
            actions.Children.Add(b);
        }
        // "Try Again" alone loses the reason; this keeps the cause one click away.
        if (details != null)
        {
            var b = new Button { Content = "Show Details" };
            // The alert is anchored to the panel's own XamlRoot and reuses the message title.
            b.Click += (_, _) => Ui.Alert(View.XamlRoot, title, details);
            actions.Children.Add(b);
        }
        panel.Children.Add(actions);
        _list.Children.Add(panel);
    }
}
