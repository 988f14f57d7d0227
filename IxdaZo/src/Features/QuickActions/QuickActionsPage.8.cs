/*
 * Shows the saved quick-action tiles from QuickActionsFeature.Store, either as a navigated page or
 * inside a dialog sheet opened by ShowSheetAsync. Opening (OnNavigatedTo or ActivateSheet)
 * subscribes to hub and text-scale changes and calls LoadList, which may start a background poll
 * that seeds a starter set once the first bot is known. Every edit goes through Change, which
 * edits a copy, saves it and calls Reload; Reload rereads the store, updates the Edit button and
 * calls Draw, which rebuilds every row from a QuickTileLayout plan and then restores focus by
 * automation id. A tap turns the tile into a QuickTileRoute and RunAsync acts on it by navigating,
 * sending, starting a job or showing a notice. Closing (OnNavigatedFrom or DeactivateSheet)
 * unsubscribes, cancels the seed poll and leaves edit mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Jobs;
using Taltedex.Core.QuickActions;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Chat;
using IxdaZo.Features.Jobs;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI.ViewManagement;
using PointerRoutedEventHandler = Microsoft.UI.Xaml.Input.PointerEventHandler;

namespace IxdaZo.Features.QuickActions;

/// <summary>The saved actions, laid out as tiles: a full page when the window is narrow, a
/// centred sheet 496 wide when there is room.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed class QuickActionsPage : Page
{
    /// <summary>
    /// The card's MaxWidth in ApplySheetPresentation; ShowSheetAsync also uses it, less 18, as the
    /// page width inside the dialog.
    /// </summary>
    public const double SheetWidth = 496;
    /// <summary>
    /// The dialog page's MinHeight, and in ApplySheetPresentation both a cap on the card's
    /// MinHeight and a floor on its MaxHeight.
    /// </summary>
    public const double SheetMinHeight = 441;

    /// <summary>
    /// The list being drawn. The page replaces it rather than editing it in place: Change edits a
    /// copy and swaps it in, and LoadList, SeedIfReady and Reload assign lists read from the store.
    /// </summary>
    QuickTileList _list = new();
    /// <summary>
    /// Edit mode. Reload and SetEditing force it off whenever there are no tiles, and leaving the
    /// page or sheet turns it off.
    /// </summary>
    bool _editing;
    /// <summary>
    /// True while SeedAsync is waiting for bots; Draw then leaves the grid blank instead of showing
    /// the "No Favorites" panel.
    /// </summary>
    bool _seeding;
    /// <summary>
    /// Set when hosted in the dialog; ApplySheetPresentation then does nothing, so the sizes
    /// ShowSheetAsync gave the page stay in force.
    /// </summary>
    readonly bool _inSheet;
    /// <summary>
    /// Hides the dialog before a tile navigates elsewhere; null on the navigated page, so every
    /// call site uses ?.Invoke.
    /// </summary>
    readonly Action? _dismissSheet;

    readonly StackPanel _grid;
    readonly ScrollViewer _scroll;
    readonly Microsoft.UI.Xaml.Controls.Border _sheetFrame;
    readonly UISettings _ui;
    (bool wide, double width, double scale)? _drawnKey;
    /// <summary>
    /// Automation id of a tile button to focus after the next Draw, set by menu items and the
    /// resize handle because their own controls are thrown away by the rebuild; Draw consumes and
    /// clears it.
    /// </summary>
    string? _focusAfter;
    /// <summary>
    /// Kept so OnNavigatedFrom and DeactivateSheet can cancel a seed poll still running.
    /// </summary>
    CancellationTokenSource? _seedWait;

    /// <summary>
    /// Reload switches its text between Edit and Done, swaps its style, and hides it while the list
    /// is empty.
    /// </summary>
    readonly Button _edit = new() { Content = "Edit" };
    /// <summary>
    /// Toast used for confirmations and failures; its Bar shares the scroller's grid row so it
    /// floats over the tiles.
    /// </summary>
    readonly NoticeLine _notice = new();
    /// <summary>
    /// Every tile's remove badge gets this same id, as every resize handle gets ResizeId, so
    /// neither is unique; FocusKey prefixes them with the id of the tile button they sit on.
    /// </summary>
    const string BadgeId = "quick-tile.remove";
    const string ResizeId = "quick-tile.resize";

    /// <summary>
    /// Used when the page is navigated to normally: not in a sheet and with no dismiss action.
    /// </summary>
    public QuickActionsPage()
        : this(false, null)
    {
    }

    /// <summary>
    /// Builds the whole tree in code: a header with the title and Edit button over a scroller
    /// holding the rows, with the toast above it, all inside _sheetFrame so it can be drawn
    /// full-bleed or as a card.
    /// </summary>
    internal QuickActionsPage(bool inSheet, Action? dismiss)
    {
        _inSheet = inSheet;
        _dismissSheet = dismiss;
        // The same Places title names the page for automation and fills the header text.
        var title = Places.Get("quick-actions").Title;
        AutomationProperties.SetName(this, title);
        AutomationProperties.SetAutomationId(this, "quick-actions.page");
        AutomationProperties.SetAutomationId(_edit, "quick-actions.edit");
        // SetEditing refuses edit mode while the list is empty, so this toggle cannot enter it
        // with nothing to edit.
        _edit.Click += (_, _) => SetEditing(!_editing);

        // The sheet uses fixed padding; the page takes its padding from PageBar so its header
        // matches other pages.
        var header = new Grid
        {
            Padding = inSheet ? new Thickness(16, 12, 16, 6) : PageBar.Padding(12, 4),
            ColumnSpacing = 10,
        };
        // The star column gives the title all width the auto-sized Edit button leaves.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var titleText = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        PageBar.Title(titleText, "quick-actions");
        header.Children.Add(titleText);
        Grid.SetColumn(_edit, 1);
        header.Children.Add(_edit);

        // Held in a field because the text-scale handler must be added and removed on the same
        // UISettings instance.
        _ui = new UISettings();
        _grid = new StackPanel();
        _scroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Disabled,   // tiles wrap; never scroll sideways
        };
        _scroll.Content = _grid;
        AutomationProperties.SetAutomationId(_scroll, "quick-actions.grid");
        // Rebuilds only when QuickTileLayout.Key for the new width and scale differs from the key
        // stored by the last Draw; a resize that yields the same key keeps the tiles that are
        // already there.
        _scroll.SizeChanged += (_, _) =>
        {
            if (_drawnKey != Key())
                Draw();
        };

        // The root holds the header, the scroller and the toast, so the toast floats over the
        // tiles and the grid keeps its own place.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Scroller and toast share row 1; the toast is added later, so it renders above the tiles
        // in the Grid.
        Grid.SetRow(_scroll, 1);
        Grid.SetRow(_notice.Bar, 1);
        root.Children.Add(header);
        root.Children.Add(_scroll);
        root.Children.Add(_notice.Bar);

        // ApplySheetPresentation restyles this one border in place, between a full-bleed page and
        // a centred bordered card.
        _sheetFrame = new Microsoft.UI.Xaml.Controls.Border
        {
            Child = root,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        // The outer Grid lets the frame align to the centre of the page when it is shown as a
        // card.
        var panel = new Grid { Children = { _sheetFrame } };
        // Every page resize reapplies the presentation, since the choice between full-bleed and
        // card depends on the width.
        SizeChanged += delegate (object _, SizeChangedEventArgs e)
        {
            ApplySheetPresentation(e.NewSize.Width, e.NewSize.Height);
        };
        Content = panel;
    }

    /// <summary>Shows the grid of actions as a sheet.</summary>
    public static async System.Threading.Tasks.Task ShowSheetAsync(XamlRoot root)
    {
        // With no root there is nothing to attach the dialog to, so no sheet is shown.
        if (root == null) return;
        // Declared before the page so the dismiss lambda captures this variable and sees the
        // dialog assigned below.
        ContentDialog? dialog = null;
        // Sized 478 wide (496 minus 18), at least 441 and at most 560 tall; because the page knows
        // it is in a sheet, ApplySheetPresentation leaves these sizes alone.
        var page = new QuickActionsPage(true, () => dialog?.Hide())
        {
            Width = SheetWidth - 18,
            MinHeight = SheetMinHeight,
            MaxHeight = 560,
        };
        dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = page,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "quick-actions.sheet");
        // Subscribes and loads before showing, since a dialog page gets no navigation events; the
        // finally below undoes the subscriptions even if showing throws.
        page.ActivateSheet();
        try
        {
            // Awaits until the dialog closes, whether by Done or by a tile calling _dismissSheet.
            await PageKit.ShowAsync(root, dialog);
        }
        finally
        {
            page.DeactivateSheet();
        }
    }

    internal void ActivateSheet()
    {
        if (ListsHub.Current is { } hub)
            hub.Changed += Reload;
        _ui.TextScaleFactorChanged += TextScaleChanged;
        AppLog.Note("quick-actions", "open sheet");
        LoadList();
    }

    internal void DeactivateSheet()
    {
        if (ListsHub.Current is { } hub)
            hub.Changed -= Reload;
        _ui.TextScaleFactorChanged -= TextScaleChanged;
        _seedWait?.Cancel();
        _editing = false;
    }

    /// <summary>
    /// Full-bleed when the text scale makes the layout stacked or the width is 560 or less;
    /// otherwise a centred card up to 496 wide. Example: a 800 by 700 page gets a card with
    /// MinHeight min(441, max(200, 652)) = 441 and MaxHeight max(441, 652) = 652; at height 400
    /// they become 352 and 441.
    /// </summary>
    void ApplySheetPresentation(double width, double height)
    {
        // In the dialog the dialog itself is the frame.
        if (_inSheet)
            return;

        if (QuickTileLayout.StackedAt(TextScale()) || width <= 560)
        {
            // Every card property is reset here because the same border flips back and forth as
            // the window is resized.
            _sheetFrame.MaxWidth = double.PositiveInfinity;
            _sheetFrame.MinHeight = 0;
            _sheetFrame.MaxHeight = double.PositiveInfinity;
            _sheetFrame.HorizontalAlignment = HorizontalAlignment.Stretch;
            _sheetFrame.VerticalAlignment = VerticalAlignment.Stretch;
            _sheetFrame.CornerRadius = new CornerRadius(0);
            _sheetFrame.Background = null;
            _sheetFrame.BorderBrush = null;
            _sheetFrame.BorderThickness = new Thickness(0);
            _sheetFrame.Margin = new Thickness(0);
            return;
        }

        var sheetHeight = Math.Min(SheetMinHeight, Math.Max(200, height - 48));
        _sheetFrame.MaxWidth = SheetWidth;
        _sheetFrame.MinHeight = sheetHeight;
        _sheetFrame.MaxHeight = Math.Max(SheetMinHeight, height - 48);
        _sheetFrame.HorizontalAlignment = HorizontalAlignment.Center;
        _sheetFrame.VerticalAlignment = VerticalAlignment.Center;
        _sheetFrame.CornerRadius = new CornerRadius(14);
        _sheetFrame.Background = PageKit.Brush("SolidBackgroundFillColorBaseBrush");
        _sheetFrame.BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush");
        _sheetFrame.BorderThickness = new Thickness(1);
        _sheetFrame.Margin = new Thickness(24);
    }

    // ---------------------------------------------------------------------
    // Loading
    // ---------------------------------------------------------------------

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Subscribes to hub changes only when a hub exists at this moment; OnNavigatedFrom removes
        // the handler under the same check.
        base.OnNavigatedTo(e);
        if (ListsHub.Current is { } hub)
            hub.Changed += Reload;
        _ui.TextScaleFactorChanged += TextScaleChanged;
        AppLog.Note("quick-actions", "open");
        LoadList();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        if (ListsHub.Current is { } hub)
            hub.Changed -= Reload;
        _ui.TextScaleFactorChanged -= TextScaleChanged;
        // Cancelling the poll keeps it from reloading a page no longer shown, and returning to the
        // page starts outside edit mode.
        _seedWait?.Cancel();
        _editing = false;
    }

    /// <summary>
    /// Shows the stored list when it has tiles or is marked seeded. Otherwise it sets _seeding,
    /// draws (leaving the grid blank rather than showing the empty state) and starts SeedAsync in
    /// the background.
    /// </summary>
    void LoadList()
    {
        _list = QuickTileStore.Load(QuickActionsFeature.Store);
        if (_list.Tiles.Count > 0 || _list.Seeded)
        {
            Reload();
            return;
        }

        // Open the page and work out what is there in the background.
        _seeding = true;
        Reload();
        // The source goes in a field so leaving can cancel it; the task is discarded, and
        // SeedAsync handles its own cancellation.
        var wait = _seedWait = new CancellationTokenSource();
        _ = SeedAsync(wait.Token);
    }

    /// <summary>
    /// Up to 30 tries with 200 ms between them. When seeding succeeds, or the tries run out,
    /// _seeding is cleared and the page reloads, so a list that never seeds ends on the empty
    /// state.
    /// </summary>
    async System.Threading.Tasks.Task SeedAsync(CancellationToken ct)
    {
        // Try now, then every 200 ms for six seconds while the bots arrive. A cancel leaves
        // without redrawing.
        for (int tick = 0; tick < 30 && !ct.IsCancellationRequested; tick++)
        {
            // On success SeedIfReady has already set _list; the break goes straight to the redraw.
            if (SeedIfReady())
                break;
            try
            {
                await System.Threading.Tasks.Task.Delay(200, ct);
            }
            catch (TaskCanceledException)
            {
                // Cancelled during the wait: the method returns without touching _seeding or the
                // tree.
                return;
            }
        }
        _seeding = false;
        Reload();
    }

    /// <summary>Takes the saved list, or seeds the starter set once the first bot is known.
    /// False while there are no bots to seed it with yet.</summary>
    bool SeedIfReady()
    {
        // The store is reread on each try, so a list saved meanwhile is taken instead of seeding a
        // new one.
        var saved = QuickTileStore.Load(QuickActionsFeature.Store);
        if (saved.Tiles.Count > 0 || saved.Seeded)
        {
            _list = saved;
            return true;
        }

        var hub = ListsHub.Current;
        // Needs the roster loaded and at least one row; the first row's id and display name are
        // what the starter set is built around.
        if (hub is not { Bots.HasRoster: true } || hub.Bots.Rows.FirstOrDefault() is not BotRow bot)
            return false;

        // ListToShow returns the list to show and whether it produced something to write; only
        // then is it saved and logged.
        var (list, wrote) = QuickTileStore.ListToShow(saved, (bot.Id, bot.Model.DisplayName));
        if (wrote)
        {
            QuickTileStore.Save(list, QuickActionsFeature.Store);
            AppLog.Note("quick-actions", "seeded the starter set");
        }

        _list = list;
        return true;
    }

    /// <summary>
    /// The one path every edit takes. The lambda works on a copy, so the list on screen is never
    /// changed half-way; the result is swapped in, saved, and Reload reads it back and redraws.
    /// </summary>
    void Change(Action<QuickTileList> edit)
    {
        var next = _list.Copy();
        edit(next);
        _list = next;
        QuickTileStore.Save(_list, QuickActionsFeature.Store);
        Reload();
    }

    /// <summary>
    /// Takes the store's list whenever it has tiles or is seeded, so hub changes and edits end on
    /// the saved state; while the store is still empty the in-memory list is kept.
    /// </summary>
    void Reload()
    {
        var saved = QuickTileStore.Load(QuickActionsFeature.Store);
        if (saved.Seeded || saved.Tiles.Count > 0)
            _list = saved;
        // With nothing to edit, edit mode ends; the button is hidden below.
        if (_list.Tiles.Count == 0)
            _editing = false;
        _edit.Content = _editing ? "Done" : "Edit";
        if (_editing)
            _edit.Style = (Style?)Application.Current.Resources["AccentButtonStyle"];
        else
            _edit.ClearValue(FrameworkElement.StyleProperty);
        _edit.Visibility = _list.Tiles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        Draw();
    }

    /// <summary>
    /// Any exception reading the scale factor is treated as a scale of 1, so layout falls back to
    /// normal size.
    /// </summary>
    double TextScale()
    {
        try
        {
            return _ui.TextScaleFactor;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    (bool wide, double width, double scale) Key()
        => QuickTileLayout.Key(_scroll.ActualWidth, TextScale());

    /// <summary>
    /// UISettings raises this event off the UI thread, so the work is posted to the page's
    /// dispatcher queue.
    /// </summary>
    void TextScaleChanged(UISettings sender, object args)
    {
        if (AppShutdown.Stopping)
            return;
        DispatcherQueue?.TryEnqueue(() =>
        {
            // Checked again after the hop, since the app may be stopping or the page unloaded by
            // then.
            if (AppShutdown.Stopping || !IsLoaded)
                return;
            // Presentation first, because the stacked test depends on the scale; then a redraw
            // only if the layout key changed.
            ApplySheetPresentation(ActualWidth, ActualHeight);
            if (_drawnKey != Key())
                Draw();
        });
    }

    // ---------------------------------------------------------------------
    // Drawing
    // ---------------------------------------------------------------------

    void Draw()
    {
        // This runs on SizeChanged and TextScaleFactorChanged, so it can swap the whole tree
        // out while a button has focus. So take its place before the tree is rebuilt, then put
        // it back on the rebuilt one. Only while the user is inside the grid: a button touched
        // and then left must not be stolen back when something else redraws.
        var focus = XamlRoot != null ? FocusManager.GetFocusedElement(XamlRoot) as Control : null;
        // Focus is remembered only when the focused control sits inside the tile grid, found by
        // walking its visual parents.
        var inGrid = focus != null && Within(focus, _grid);
        var remembered = inGrid ? FocusKey(focus!) : null;
        // The focus state is kept so Refocus can restore keyboard focus as keyboard focus.
        var state = (focus as UIElement)?.FocusState ?? FocusState.Unfocused;

        // A menu or the resize handle asked for focus on a tile that the rebuild below
        // replaces; it is given once the new tiles are in.
        if (_focusAfter is { } after)
        {
            // Cleared before posting, so a second Draw before the post runs does not queue the
            // same focus twice.
            _focusAfter = null;
            // Posted after the click's own return, so it lands after the flyout has closed rather than racing the close's own focus handling.
            DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => Refocus(after, FocusState.Keyboard));
        }
        // Recorded before building; the SizeChanged and text-scale handlers compare against it to
        // skip redundant rebuilds.
        _drawnKey = Key();

        // Every row and tile is rebuilt from scratch; no element survives a Draw.
        _grid.Children.Clear();
        if (_list.Tiles.Count == 0)
        {
            _grid.Padding = new Thickness(0);
            // While seeding, the grid stays blank instead of showing the empty state that may be
            // about to be replaced.
            if (!_seeding)
                _grid.Children.Add(Empty());
            // Restores focus in the empty state too, for example to its Add Action button.
            Refocus(remembered, state);
            return;
        }

        // Built once per draw and shared by every tile's availability check.
        var world = World();
        var tiles = _list.Tiles.ToList();
        int addIndex = -1;
        // In edit mode an Add tile is appended so the layout packs it like any other; addIndex
        // tells Draw which slot it is. With three tiles, addIndex is 3 and slot index 3 becomes
        // AddTile.
        if (_editing)
        {
            addIndex = tiles.Count;
            tiles.Add(QuickTile.Create(QuickTileKind.Add, "quick-actions.add"));
        }

        // The plan gives the gap, the padding and rows of slots, each slot holding a tile index, a
        // column and a span.
        var plan = QuickTileLayout.Fit(tiles, _scroll.ActualWidth, TextScale());
        _grid.Spacing = plan.Gap;
        _grid.Padding = new Thickness(plan.Side, plan.Top, plan.Side, plan.Bottom);

        foreach (var packed in plan.Rows)
        {
            // Each row is its own Grid of equal star columns; a slot's span lets a tile cover more
            // than one.
            var row = new Grid { ColumnSpacing = plan.Gap };
            for (int c = 0; c < packed.Columns; c += 1)
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            foreach (var slot in packed.Slots)
            {
                FrameworkElement visual = slot.Index == addIndex
                    ? AddTile(plan)
                    : Tile(tiles[slot.Index], world, plan);
                Grid.SetColumn(visual, slot.Column);
                Grid.SetColumnSpan(visual, slot.Span);
                row.Children.Add(visual);
            }
            _grid.Children.Add(row);
        }

        // Restores focus once the new tiles are in the tree, since Find searches the live grid.
        Refocus(remembered, state);
    }

    /// <summary>A button owns its own focus, so its id names it. A badge or a handle is rebuilt
    /// with its tile, so what it names is the tile button it sits on, qualified by which of its
    /// children it was (see Refocus).</summary>
    static string? FocusKey(Control focused)
    {
        // A tile button, the Edit button or the empty Add button is named by its own id.
        var id = AutomationProperties.GetAutomationId(focused);
        if (id != BadgeId && id != ResizeId)
            return id;
        // A badge or handle sits in the tile's overlay Grid, whose first child is the tile button,
        // giving a key such as "quick-tile-7|quick-tile.resize"; with no such parent nothing is
        // remembered.
        return VisualTreeHelper.GetParent(focused) is Panel { Children.Count: > 0 } parent
            && parent.Children[0] is Control { } tileButton
                ? $"{AutomationProperties.GetAutomationId(tileButton)}|{id}"
                : null;
    }

    /// <summary>Gives keyboard or pointer focus back to the control that held it before the
    /// grid was rebuilt.</summary>
    void Refocus(string? id, FocusState state)
    {
        // Nothing to restore when no id was remembered or nothing had focus.
        if (string.IsNullOrEmpty(id) || state == FocusState.Unfocused)
            return;

        // For the badge and the handle only their parent tile's button is findable,
        // so find that and pass the focus on to the child held below.
        string? childId = null;
        var buttonId = id;
        // Splits a qualified key: "quick-tile-7|quick-tile.resize" ends with the 18-character
        // suffix "|quick-tile.resize", leaving "quick-tile-7" as the button to find.
        if (id.EndsWith($"|{BadgeId}", StringComparison.Ordinal))
        {
            childId = BadgeId;
            buttonId = id[..^(BadgeId.Length + 1)];
        }
        else if (id.EndsWith($"|{ResizeId}", StringComparison.Ordinal))
        {
            childId = ResizeId;
            buttonId = id[..^(ResizeId.Length + 1)];
        }

        // A tile removed by the change is no longer in the grid, so focus is simply not restored.
        var button = Find(_grid, buttonId);
        if (button is null)
            return;

        // Moves on from the tile button to the badge or handle in its overlay; out of edit mode
        // there is no overlay child with that id, so focus lands on the tile button.
        if (childId is not null && VisualTreeHelper.GetParent(button) is Panel panel)
        {
            var child = panel.Children.OfType<Control>()
                .FirstOrDefault(candidate => AutomationProperties.GetAutomationId(candidate) == childId);
            if (child is not null)
                button = child;
        }

        // Pointer focus is given back as Programmatic; keyboard and programmatic states are passed
        // as they were.
        button.Focus(state == FocusState.Pointer ? FocusState.Programmatic : state);
    }

    /// <summary>
    /// Depth-first search through Panel children and Border content; a matching control is returned
    /// before anything below it is searched. It does not look inside a control's content, which
    /// suffices because every target is placed directly in a Panel.
    /// </summary>
    static Control? Find(DependencyObject at, string id)
    {
        if (at is Control { } control && AutomationProperties.GetAutomationId(control) == id)
            return control;
        if (at is Panel panel)
        {
            foreach (UIElement child in panel.Children)
            {
                if (Find(child, id) is { } hit)
                    return hit;
            }
        }
        else if (at is Microsoft.UI.Xaml.Controls.Border { Child: { } inner })
        {
            if (Find(inner, id) is { } hit)
                return hit;
        }
        return null;
    }

    /// <summary>
    /// True when ancestor is the element itself or any of its visual parents.
    /// </summary>
    static bool Within(DependencyObject element, DependencyObject ancestor)
    {
        for (DependencyObject? at = element; at != null; at = VisualTreeHelper.GetParent(at))
        {
            if (ReferenceEquals(at, ancestor))
                return true;
        }
        return false;
    }

    /// <summary>What the tiles resolve against: the bots, the jobs and the pages known now.</summary>
    static QuickTileWorld World()
    {
        // The bot map stays null until the roster is known, which is not the same as a known
        // roster with no bots.
        var hub = ListsHub.Current;
        Dictionary<string, string>? bots = null;
        if (hub is { Bots.HasRoster: true })
        {
            // GroupBy keeps ToDictionary from throwing on a repeated bot id; the first row's name
            // wins.
            bots = hub.Bots.Rows
                .GroupBy(row => row.Id)
                .ToDictionary(group => group.Key, group => group.First().Model.DisplayName);
        }

        // Jobs are passed as null until the store has fetched its list, and the scope defaults to
        // "all" when there is no store.
        var jobs = JobsServices.Store;
        IReadOnlyList<CronJob>? knownJobs = null;
        if (jobs != null && jobs.HasList)
            knownJobs = jobs.Jobs;

        // PageChoices already removes repeated ids, so this ToDictionary cannot meet a duplicate
        // key.
        var pages = PageChoices().ToDictionary(page => page.Id, page => page.Title);

        return new QuickTileWorld(bots, QuickTileRun.WorldJobs(knownJobs, jobs?.Scope ?? "all"), pages);
    }

    /// <summary>The fetched jobs, or null while the store has no list.</summary>
    static IReadOnlyList<CronJob>? KnownJobs(JobsStore? store)
        => store is { HasList: true } ? store.Jobs : null;

    /// <summary>
    /// Job keys and titles for the setup dialog; an empty list when there is no store or it has not
    /// fetched yet.
    /// </summary>
    static IReadOnlyList<(string Key, string Title)> Jobs()
    {
        var jobs = JobsServices.Store;
        return jobs?.HasList == true
            ? jobs.Jobs.Select(job => (job.Key, jobs.Title(job))).ToList()
            : new();
    }

    /// <summary>Every page a tile can open, in the order the sidebar shows them. A page
    /// with no real content yet is left out rather than listed to open a stub.</summary>
    static IReadOnlyList<(string Id, string Title, string Section)> PageChoices()
        => Places.All
            .Where(place => place.Id != "quick-actions" && place.Page != typeof(IxdaZo.Pages.PlaceholderPage))
            .GroupBy(place => place.Id)
            .Select(group => group.First())
            .Select(place => (place.Id, place.Title, place.Section == "tools" ? "Tools" : "Places"))
            .ToList();

    /// <summary>
    /// Null when the profile is null, or when there is no hub or no bot with that id.
    /// </summary>
    static string? BotName(string? profile)
        => profile is { } id ? ListsHub.Current?.Bots.Bot(id)?.Model.DisplayName : null;

    // ---------------------------------------------------------------------
    // Parts
    // ---------------------------------------------------------------------

    /// <summary>Nothing here, said where the grid would have been, with a button to add the
    /// first action.</summary>
    FrameworkElement Empty()
    {
        // The side margin comes from the same layout fit as the tiles, so the empty panel lines up
        // with where tiles would start.
        var sideMargin = QuickTileLayout.Fit(_list.Tiles.ToList(), _scroll.ActualWidth, TextScale()).Side;
        var panel = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(sideMargin, 80, sideMargin, 0),
        };
        // The icon is dropped in the stacked layout, which leaves more room for the text at large
        // scales.
        if (!QuickTileLayout.StackedAt(TextScale()))
        {
            panel.Children.Add(new FontIcon { Glyph = "\uE734", FontSize = 40, Foreground = PageKit.Secondary });
        }
        panel.Children.Add(new TextBlock
        {
            Text = "No Favorites",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Add the actions and pages you use most.",
            Foreground = PageKit.Secondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        var addButton = new Button
        {
            Content = "Add Action",
            Style = (Style?)Application.Current.Resources["AccentButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        AutomationProperties.SetAutomationId(addButton, "quick-actions.empty.add");
        // The task is discarded; ShowAddAsync saves only when both of its dialogs return a choice.
        addButton.Click += (_, _) => _ = ShowAddAsync();
        panel.Children.Add(addButton);
        AutomationProperties.SetAutomationId(panel, "quick-actions.empty");
        return panel;
    }

    FrameworkElement Tile(QuickTile tile, QuickTileWorld world, QuickTileLayoutPlan plan)
    {
        // A non-null result means the tile's target cannot be resolved against the current world;
        // the tile is then drawn at half opacity and reported as Unavailable, but it still
        // responds to clicks.
        var missing = QuickTileRules.Missing(tile, world, QuickTileRules.Windows);
        // The subtitle is built with the bot's current display name when the hub knows it.
        var line = tile.Subtitle(BotName(tile.Bot));
        // Short only applies outside the stacked layout. Stacked or short tiles put the icon
        // beside the text; the rest put it above.
        var isShort = tile.Short && !plan.Stacked;
        var horizontal = plan.Stacked || isShort;

        // Title and subtitle lines: 8 and 8 in the stacked layout, otherwise 2 and 1, with a short
        // tile's title cut to 1.
        StackPanel Text(string name, string subtitle)
        {
            var title = new TextBlock
            {
                Text = name,
                FontSize = isShort ? 14.5 : 16,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.WrapWholeWords,
                MaxLines = plan.Stacked ? 8 : 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            if (isShort)
                title.MaxLines = 1;
            return new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Bottom,
                Children =
                {
                    title,
                    new TextBlock
                    {
                        Text = subtitle,
                        FontSize = isShort ? 12 : 13,
                        Foreground = PageKit.Secondary,
                        TextWrapping = TextWrapping.WrapWholeWords,
                        MaxLines = plan.Stacked ? 8 : 1,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                },
            };
        }

        // Short tiles get a 30 square marker with a 15 glyph, the others 36 with 18.
        var marker = isShort ? 30 : 36;
        var iconBox = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = marker,
            Height = marker,
            CornerRadius = new CornerRadius(isShort ? 7 : 8),
            Background = TileBrush(tile.Tint),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Top,
            Child = new FontIcon
            {
                Glyph = Glyph(tile.Symbol),
                FontSize = isShort ? 15 : 18,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xFF, 0xFF)),
            },
        };

        var stack = new Grid();

        // In the upright layout an invisible block of two title lines and a subtitle line holds
        // every tile to the same height, whatever its own text. The side layout takes the
        // height of its own text.
        if (!horizontal)
        {
            // The invisible spacer and the real text share one Grid cell, so the cell is at least
            // as tall as two title lines and a subtitle; it takes no hits and is hidden from
            // screen readers.
            var spacer = Text("A\nA", "A");
            spacer.Opacity = 0;
            spacer.IsHitTestVisible = false;
            AutomationProperties.SetAccessibilityView(spacer, AccessibilityView.Raw);
            stack.Children.Add(spacer);
        }

        // A blank name is shown as a single space.
        stack.Children.Add(Text(string.IsNullOrEmpty(tile.Name) ? " " : tile.Name, line));

        // Side layout: an auto column for the icon and a star column for the text. Upright layout:
        // two auto rows, icon over text.
        var content = new Grid { Opacity = missing == null ? 1 : 0.5, HorizontalAlignment = HorizontalAlignment.Stretch };
        if (horizontal)
        {
            content.ColumnSpacing = isShort ? 10 : 12;
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            stack.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(stack, 1);
        }
        else
        {
            content.RowSpacing = 10;
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(stack, 1);
        }

        content.Children.Add(iconBox);
        content.Children.Add(stack);

        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = isShort ? new Thickness(14, 10, 14, 10) : new Thickness(16, 14, 16, 14),
            CornerRadius = new CornerRadius(14),
            Background = PageKit.Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = PageKit.Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
        // This id form is what FocusTileAfter, Menu and Refocus rely on to find the tile after a
        // rebuild.
        AutomationProperties.SetAutomationId(button, $"quick-tile-{tile.Id}");
        AutomationProperties.SetName(button, $"{tile.Name}, {line}");
        if (missing != null)
            AutomationProperties.SetItemStatus(button, "Unavailable");

        // In edit mode a click opens the tile's setup; otherwise it runs the tile, with failures
        // logged by RunLoggedAsync.
        button.Click += (_, _) =>
        {
            if (_editing) _ = ShowSetupAsync(tile, false);
            else _ = RunLoggedAsync(tile);
        };

        // The tile's menu: opened by the right button, by the keyboard's menu key, and by a
        // press held long on touch.
        button.ContextFlyout = Menu(tile);

        // Out of edit mode the bare button is the tile.
        if (!_editing)
            return button;

        // Edit mode: the tile gets a remove badge and, where tiles sit side by side, a resize
        // handle.
        var overlay = new Grid();
        // The tile button must be the overlay's first child, because FocusKey reads Children[0] to
        // name a badge or handle.
        overlay.Children.Add(button);

        // The remove badge sits on the tile's top-left corner: 26 points with a 12 point glyph.
        var remove = new Button
        {
            Content = new FontIcon { Glyph = "\uE738", FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xFF, 0xFF)) },
            Width = 26,
            Height = 26,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0x3B, 0x30)),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-8, -8, 0, 0),
        };
        AutomationProperties.SetAutomationId(remove, BadgeId);
        AutomationProperties.SetName(remove, $"Remove {tile.Name}");
        // The badge removes by id, so it acts on whatever tile holds that id in the current list.
        remove.Click += (_, _) => Remove(tile.Id);
        overlay.Children.Add(remove);

        // A stacked tile fills the row, so it has no size to change and gets no handle.
        if (!plan.Stacked)
        {
            // The handle sits on the opposite corner, pushed 6 outside by its negative margins.
            var handle = new Button
            {
                Content = new FontIcon { Glyph = "\uE740", FontSize = 10, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xFF, 0xFF)) },
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(12),
                Background = PageKit.Brush("AccentFillColorDefaultBrush"),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -6, -6),
            };
            AutomationProperties.SetAutomationId(handle, ResizeId);
            // The name says which way a click will toggle the size.
            AutomationProperties.SetName(handle, tile.Wide ? $"Make {tile.Name} Small" : $"Make {tile.Name} Wide");
            // Drag and click behaviour are attached in WireResizeHandle.
            WireResizeHandle(handle, overlay, tile);
            overlay.Children.Add(handle);
        }

        return overlay;
    }

    /// <summary>While the pointer is down over the handle the tile is laid out at the size it
    /// would have on release, so the tile itself is the preview.</summary>
    void WireResizeHandle(Button resize, FrameworkElement cell, QuickTile tile)
    {
        // The drag state lives in locals captured by the handlers, so every handle tracks its own
        // drag.
        string id = tile.Id;
        uint? pointer = null;
        Point startPt = default;
        bool startWide = tile.Wide;
        bool startShort = tile.Short;
        double startW = 160, startH = 100;
        bool dragged = false;

        resize.PointerPressed += (_, e) =>
        {
            pointer = e.Pointer.PointerId;
            startPt = e.GetCurrentPoint(_grid).Position;
            // The start size is looked up in the current list, falling back to the tile the handle
            // was built with; 160 by 100 stand in when the cell has not been measured.
            var current = _list.Tiles.FirstOrDefault(t => t.Id == id) ?? tile;
            startWide = current.Wide;
            startShort = current.Short;
            startW = cell.ActualWidth > 0 ? cell.ActualWidth : 160;
            startH = cell.ActualHeight > 0 ? cell.ActualHeight : 100;
            dragged = false;
            // Capturing keeps move and release events coming while the pointer leaves the small
            // handle.
            resize.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        resize.PointerMoved += (_, e) =>
        {
            if (pointer != e.Pointer.PointerId) return;
            var p = e.GetCurrentPoint(_grid).Position;
            var dx = p.X - startPt.X;
            var dy = p.Y - startPt.Y;
            // Movement within 6 on both axes is not a drag, so a click with a little jitter stays
            // a click.
            if (Math.Abs(dx) > 6 || Math.Abs(dy) > 6)
                dragged = true;
            if (!dragged) return;

            // Wide toggles on the horizontal distance relative to the start width: a small
            // 200-wide tile turns wide once dx passes 60, and a wide one stays wide until dx falls
            // to minus 50. Short works the same way on height: a tall 100-high tile turns short
            // past dy -30, a short one turns tall past dy 30.
            bool wide = startWide ? dx > -startW * 0.25 : dx > startW * 0.3;
            bool isShort = startShort ? dy < startH * 0.3 : dy < -startH * 0.3;
            // Each qualifying move writes the size through Change, so the tile re-lays out under
            // the pointer as a preview.
            SetDimensions(id, wide, isShort);
            e.Handled = true;
        };
        // Shared by release and capture loss, and ignored for any other pointer.
        PointerRoutedEventHandler end = (_, e) =>
        {
            if (pointer != e.Pointer.PointerId) return;
            pointer = null;
            resize.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        };
        resize.PointerReleased += end;
        resize.PointerCaptureLost += end;
        // The click that follows a drag is swallowed once and the flag reset, so a later keyboard
        // or screen reader click toggles again.
        resize.Click += (_, _) =>
        {
            // A click is only meaningful when nothing was dragged, which is the keyboard
            // and screen reader activation path.
            if (dragged)
            {
                dragged = false;
                return;
            }
            // The rebuild replaces the tile and this handle, so focus goes to the rebuilt
            // tile's own button.
            FocusTileAfter(id);
            // Flips the size the handle was built with; each change redraws, so that is the stored
            // size as of the last draw.
            SetWide(id, !tile.Wide);
        };
    }

    /// <summary>Where focus goes when a rebuild replaces the control it was on.</summary>
    void FocusTileAfter(string id) => _focusAfter = $"quick-tile-{id}";

    /// <summary>
    /// A dashed rounded outline behind a centred icon and label, at least plan.AddMinHeight tall,
    /// that opens the same add flow as the empty state.
    /// </summary>
    FrameworkElement AddTile(QuickTileLayoutPlan plan)
    {
        var brush = PageKit.Brush("AccentTextFillColorPrimaryBrush");
        var content = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
        };
        content.Children.Add(new FontIcon { Glyph = "\uE710", FontSize = 18, Foreground = brush });
        content.Children.Add(new TextBlock
        {
            Text = "Add Action",
            FontWeight = FontWeights.SemiBold,
            Foreground = brush,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        var stack = new Grid { MinHeight = plan.AddMinHeight };
        stack.Children.Add(new Rectangle
        {
            Stroke = brush,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 14,
            RadiusY = 14,
        });
        stack.Children.Add(content);

        var button = new Button
        {
            Content = stack,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0),
            Background = null,
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetAutomationId(button, "quick-actions.add-tile");
        AutomationProperties.SetName(button, "Add Action");
        button.Click += (_, _) => _ = ShowAddAsync();
        return button;
    }

    /// <summary>The tile's menu. With edit off: the size and height groups, then Edit and
    /// Remove. With edit on: Edit, Remove, the moves and the two size toggles.</summary>
    MenuFlyout Menu(QuickTile tile)
    {
        // Wraps a menu item whose click runs the given action.
        MenuFlyoutItem Item(string text, string glyph, Action run)
        {
            var item = new MenuFlyoutItem
            {
                Text = text,
                Icon = new FontIcon { Glyph = glyph },
            };
            item.Click += (_, _) => run();
            return item;
        }

        var flyout = new MenuFlyout();
        string id = tile.Id;
        // Out of edit mode the sizes appear as two radio groups; GroupName keeps one item checked
        // in each.
        if (!_editing)
        {
            var small = new RadioMenuFlyoutItem { Text = "Small", GroupName = "size", IsChecked = !tile.Wide };
            small.Click += (_, _) =>
            {
                // Sets the same id FocusTileAfter would, so focus returns to the resized tile
                // after the flyout closes.
                _focusAfter = $"quick-tile-{id}";
                SetWide(id, false);
            };
            var wide = new RadioMenuFlyoutItem { Text = "Wide", GroupName = "size", IsChecked = tile.Wide };
            wide.Click += (_, _) =>
            {
                _focusAfter = $"quick-tile-{id}";
                SetWide(id, true);
            };
            flyout.Items.Add(small);
            flyout.Items.Add(wide);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var tall = new RadioMenuFlyoutItem { Text = "Tall", GroupName = "height", IsChecked = !tile.Short };
            tall.Click += (_, _) =>
            {
                FocusTileAfter(id);
                SetShort(id, false);
            };
            var isShort = new RadioMenuFlyoutItem { Text = "Short", GroupName = "height", IsChecked = tile.Short };
            isShort.Click += (_, _) =>
            {
                FocusTileAfter(id);
                SetShort(id, true);
            };
            flyout.Items.Add(tall);
            flyout.Items.Add(isShort);

            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(Item("Edit…", "\uE9E9", () => _ = ShowSetupAsync(tile, false)));
            flyout.Items.Add(Item("Remove", "\uE738", () => Remove(id)));
            return flyout;
        }

        flyout.Items.Add(Item("Edit", "\uE9E9", () => _ = ShowSetupAsync(tile, false)));
        flyout.Items.Add(Item("Remove", "\uE738", () => Remove(id)));
        // The position comes from the current list. With three tiles, the first gets only Move
        // Down and the last only Move Up; a tile not found gets neither.
        var position = _list.Tiles.ToList().FindIndex(t => t.Id == id);
        if (position > 0) flyout.Items.Add(Item("Move Up", "\uE74A", () =>
        {
            _focusAfter = $"quick-tile-{id}";
            Step(id, -1);
        }));
        if (position >= 0 && position < _list.Tiles.Count - 1) flyout.Items.Add(Item("Move Down", "\uE74B", () =>
        {
            _focusAfter = $"quick-tile-{id}";
            Step(id, +1);
        }));
        // Label and glyph say what a click does; the flip uses the size the tile had when the menu
        // was built.
        flyout.Items.Add(Item(tile.Wide ? "Make Small" : "Make Wide", tile.Wide ? "\uE73F" : "\uE740", () =>
        {
            _focusAfter = $"quick-tile-{id}";
            SetWide(id, !tile.Wide);
        }));
        flyout.Items.Add(Item(tile.Short ? "Make Tall" : "Make Short", tile.Short ? "\uE740" : "\uE73F", () =>
        {
            FocusTileAfter(id);
            SetShort(id, !tile.Short);
        }));
        return flyout;
    }

    // ---------------------------------------------------------------------
    // Changes
    // ---------------------------------------------------------------------

    void SetEditing(bool editing)
    {
        // Edit mode is only entered when there is at least one tile.
        _editing = editing && _list.Tiles.Count > 0;
        Reload();
    }

    void Remove(string id)
    {
        // The name is read before the change, since the tile is gone afterwards; the toast shows
        // only when the tile existed.
        var removedName = _list.Tiles.FirstOrDefault(tile => tile.Id == id)?.Name;
        Change(l => l.Remove(id));
        if (removedName != null)
            _notice.Show($"Removed {removedName}", 2);
    }

    /// <summary>
    /// Sizing is left to the list's own SetWide.
    /// </summary>
    void SetWide(string id, bool wide)
        => Change(l => l.SetWide(id, wide));

    /// <summary>
    /// The tile is replaced by a copy with the new height only when the height actually changes.
    /// </summary>
    void SetShort(string id, bool isShort)
        => Change(l =>
        {
            var tile = l.Tiles.FirstOrDefault(t => t.Id == id);
            if (tile is not null && tile.Short != isShort)
                l.Replace(tile with { Short = isShort });
        });

    /// <summary>
    /// Used by the resize drag; replaces the tile only when either dimension differs, and does
    /// nothing for an id no longer in the list.
    /// </summary>
    void SetDimensions(string id, bool wide, bool isShort)
        => Change(l =>
        {
            var tile = l.Tiles.FirstOrDefault(t => t.Id == id);
            if (tile is null)
                return;
            if (tile.Wide != wide || tile.Short != isShort)
                l.Replace(tile with { Wide = wide, Short = isShort });
        });

    /// <summary>
    /// Change runs the lambda before returning, so moved is set by the time it is read; the toast
    /// shows only when the list reports a move.
    /// </summary>
    void Step(string id, int delta)
    {
        var moved = false;
        Change(l => moved = l.Step(id, delta));
        if (moved)
            _notice.Show(delta < 0 ? "Moved up" : "Moved down", 2);
    }

    // ---------------------------------------------------------------------
    // Running
    // ---------------------------------------------------------------------

    async Task RunLoggedAsync(QuickTile tile)
    {
        // Any failure other than cancellation is logged by its type name only, so a failed tap
        // does not escape an event handler.
        try
        {
            await RunAsync(tile);
        }
        catch (Exception problem) when (problem is not OperationCanceledException)
        {
            // A gateway that dies mid-await must not take the page down; the failed tap is
            // logged instead.
            AppLog.Note("quick-actions", $"tap {tile.Kind} failed: {problem.GetType().Name}");
        }
    }

    /// <summary>
    /// The route comes from the tile, a fresh world and the Windows rules; each case either acts or
    /// tells the user why it could not.
    /// </summary>
    async Task RunAsync(QuickTile tile)
    {
        var route = QuickTileRoute.Make(tile, World(), QuickTileRules.Windows);

        AppLog.Note("quick-actions", $"tap {tile.Kind}");

        var hub = ListsHub.Current;

        switch (route)
        {
            // Shows the route's words on the toast.
            case QuickTileRoute.Unavailable unavailable:
                _notice.Show(unavailable.Words, 4);

                break;

            // Only taken when a hub exists; otherwise this case is skipped and the later cases are
            // tried in turn.
            case QuickTileRoute.NewChat newChat when hub is not null:
                string? chatId = null;

                // started is false when the page has no XamlRoot or Prompts.RunAsync reports
                // false; chatId is filled in by the action it runs.
                var started = XamlRoot != null && await Prompts.RunAsync(
                    XamlRoot,
                    "Couldn’t Start a New Chat",
                    async () => chatId = await hub.Sessions.NewChatAsync(newChat.Bot, newChat.Project));

                if (!started || chatId is null)
                    break;

                // The sheet is hidden before navigating so it does not stay over the chat.
                _dismissSheet?.Invoke();
                // Opens the new chat with the route's message, or an empty string when it has
                // none.
                Navigator.Go(new ChatDestination(newChat.Bot, chatId, "New Chat", newChat.Message ?? ""));

                break;

            case QuickTileRoute.SendInBackground background:
                // Sending needs both a client and a hub; without either the failure toast tells
                // the user to open the app first.
                var client = AppState.Client;
                if (client is null || hub is null)
                {
                    Say(new QuickTileSaid.Failed("Open IxdaZo once so it knows your bots, then run the shortcut again."));
                    break;
                }

                // Prefers the bot's live name, then the name stored on the tile, then the profile
                // id itself.
                var name = BotName(background.Profile) ?? tile.BotName ?? background.Profile;

                // The send receives a function that looks up the bot's chat id with its own token,
                // and returns a QuickTileSaid for the toast.
                var background2 = await QuickTileRun.SendInBackgroundAsync(
                    client,
                    background.Profile,
                    name,
                    ct => hub.Bots.BotChatIdAsync(background.Profile, ct),
                    background.Words);

                AppLog.Note("quick-actions", background2 is QuickTileSaid.Done ? "send: sent" : "send: failed");
                Say(background2);

                break;

            case QuickTileRoute.SendInChat sendIn:
                // Without a bot of that id a dialog explains, and nothing is opened.
                var sendRow = hub?.Bots.Bot(sendIn.Profile);
                if (sendRow is null)
                {
                    await NoticeAsync($"IxdaZo has no bot named “{sendIn.Profile}”.", "Couldn’t Start a New Chat");
                    break;
                }

                // The chat the server keeps for this bot, so sending again reaches the
                // conversation that was there.
                string? botChat = null;

                // A failed lookup other than cancellation is ignored: the chat still opens, but no
                // words are delivered.
                try
                {
                    botChat = await hub!.Bots.BotChatIdAsync(sendIn.Profile);
                }
                catch (Exception problem) when (problem is not OperationCanceledException)
                {
                }

                _dismissSheet?.Invoke();
                Navigator.Go(new BotChatDestination(sendRow.Model));

                // DeliverAsync is given the send and 80; when it returns false the words were not
                // sent, and that is logged.
                if (botChat != null && !await QuickTileRun.DeliverAsync(
                    () => QuickActionsFeature.SendInOpenChat(sendIn.Profile, botChat, sendIn.Words), 80))
                    AppLog.Note("quick-actions", "send in bot chat: the chat never came up for its words");

                break;

            case QuickTileRoute.RunJob runJob:
                var scoped = JobsServices.Store;
                // Known jobs are passed only when the store's scope is "all"; otherwise the lookup
                // gets null.
                var found = QuickTileRun.Job(runJob.Key, scoped?.Scope == "all" ? KnownJobs(scoped) : null);
                // Running needs both a board and lane for the key and an API, taken from the store
                // or else built on the client's session.
                if (found is not (var boardId, var laneId)
                    || (scoped?.Api ?? (AppState.Client is { } jobClient ? new JobsApi(jobClient.Session) : null)) is not { } api)
                {
                    Say(new QuickTileSaid.Failed($"“{runJob.Name}” isn’t on this gateway."));
                    break;
                }

                var result = await QuickTileRun.RunJobAsync(api, boardId, laneId, runJob.Name);
                AppLog.Note("quick-actions", result is QuickTileSaid.Done ? "run job: started" : "run job: refused");
                Say(result);

                // Whatever the card does next shows on the jobs page, and nowhere else.
                if (scoped is not null)
                    _ = scoped.RefreshAsync();

                break;

            case QuickTileRoute.OpenChat openChat:
                // Opens the bot's chat when the hub knows the bot; otherwise a dialog names what
                // is missing.
                var opened = hub?.Bots.Bot(openChat.Profile);
                if (opened is not null)
                {
                    _dismissSheet?.Invoke();
                    Navigator.Go(new BotChatDestination(opened.Model));

                    break;
                }

                await NoticeAsync(QuickTileRules.MissingBot(tile));

                break;

            case QuickTileRoute.NewTask:
                _dismissSheet?.Invoke();
                Navigator.Open("tasks");

                break;

            case QuickTileRoute.Page page:
                // Checked again at tap time against Places, leaving out placeholder pages just as
                // PageChoices does.
                if (Places.All.Any(x => x.Id == page.Id && x.Page != typeof(IxdaZo.Pages.PlaceholderPage)))
                {
                    _dismissSheet?.Invoke();
                    Navigator.Open(page.Id);

                    break;
                }

                await NoticeAsync(QuickTileRules.MissingPage(tile));

                break;

            case QuickTileRoute.Search:
                _dismissSheet?.Invoke();

                // The panel gets two shell actions: starting a new chat through NewChatAsync and
                // opening the profiles page on "new".
                OpenQuicklyPanel.Show(
                    XamlRoot,
                    hub,
                    new OpenQuicklyPanel.ShellActions(
                        () => _ = NewChatAsync(hub!),
                        () => Navigator.Open("profiles", "new")));

                break;

            // Reached for route kinds this switch has no case for.
            default:
                _notice.Show("This action needs a newer version of IxdaZo.", 4);
                break;
        }
    }

    /// <summary>
    /// Starts a chat with the visible bot, else the selected session's bot, else the first bot in
    /// the flat layout; it stops quietly when none of these exists or the page has no XamlRoot.
    /// </summary>
    async Task NewChatAsync(ListsHub hub)
    {
        if (hub is null || XamlRoot is null)
            return;

        var bot = hub.Bots.VisibleBot ?? hub.Sessions.Selected?.Item1 ?? hub.Bots.Layout.Flat.FirstOrDefault()?.Id;

        if (bot is null)
            return;

        string? chatId = null;
        if (await Prompts.RunAsync(XamlRoot, "Couldn’t Start a New Chat", async () =>
        {
            chatId = await hub.Sessions.NewChatAsync(bot);
        }) && chatId is not null)
        {
            Navigator.Go(new ChatDestination(bot, chatId, "New Chat", ""));
        }
    }

    /// <summary>A notice that waits for OK.</summary>
    Task NoticeAsync(string message, string title = "Couldn’t Run That Action")
    {
        // A modal notice with one OK button; the returned task completes when it closes.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
        };
        return PageKit.ShowAsync(XamlRoot!, dialog);
    }

    /// <summary>
    /// Done is prefixed with a check mark and shown with 3, Failed with 4; any other kind shows
    /// nothing.
    /// </summary>
    void Say(QuickTileSaid said)
    {
        // A toast, not a dialog: the thing the action set running can take time, and the
        // person did not ask a question.
        switch (said)
        {
            case QuickTileSaid.Done done:
                _notice.Show($"✓ {done.Words}", 3);
                break;
            case QuickTileSaid.Failed failed:
                _notice.Show(failed.Words, 4);
                break;
        }
    }

    // ---------------------------------------------------------------------
    // Add and edit
    // ---------------------------------------------------------------------

    async Task ShowAddAsync()
    {
        // Two dialogs in turn: pick a kind of action, then set it up; cancelling either returns
        // null and saves nothing.
        var choice = await QuickActionDialogs.ChooseAsync(XamlRoot!, QuickActionChoice.Pages(PageChoices()));
        if (choice is null)
            return;

        var tile = await QuickActionDialogs.SetUpAsync(
            XamlRoot!,
            choice.NewTile(),
            isNew: true,
            Bots(),
            Jobs());

        if (tile is null)
            return;

        // The new tile goes through Change, so it is saved and drawn before the toast appears.
        Change(l => l.Add(tile));
        _notice.Show($"Added {tile.Name}", 2);
    }

    async Task ShowSetupAsync(QuickTile tile, bool isNew)
    {
        // The edited tile goes to the list's Replace; a cancelled dialog returns null and changes
        // nothing.
        var saved = await QuickActionDialogs.SetUpAsync(XamlRoot!, tile, isNew, Bots(), Jobs());

        if (saved is null)
            return;

        Change(l => l.Replace(saved));
    }

    /// <summary>
    /// Bot ids and names for the setup dialogs; an empty list when there is no hub.
    /// </summary>
    static IReadOnlyList<(string Id, string Name)> Bots()
    {
        var hub = ListsHub.Current;
        return hub is null ? new List<(string, string)>() : hub.Bots.Rows.Select(row => (row.Id, row.Model.DisplayName)).ToList();
    }

    // ---------------------------------------------------------------------
    // The tile background colours
    // ---------------------------------------------------------------------

    internal static Microsoft.UI.Xaml.Media.Brush TileBrush(QuickTileColor color) => color switch
    {
        QuickTileColor.Blue => PageKit.Brush("AccentFillColorDefaultBrush"),
        QuickTileColor.Red => Solid(0xFF, 0x3B, 0x30),
        QuickTileColor.Orange => Solid(0xFF, 0x95, 0x00),
        QuickTileColor.Yellow => Solid(0xFF, 0xCC, 0x00),
        QuickTileColor.Green => Solid(0x34, 0xC7, 0x59),
        QuickTileColor.Teal => Solid(0x30, 0xB0, 0xC7),
        QuickTileColor.Purple => Solid(0x58, 0x56, 0xD6),
        QuickTileColor.Pink => Solid(0xFF, 0x2D, 0x55),
        _ => Solid(0x8E, 0x8E, 0x93),
    };

    /// <summary>
    /// An opaque brush from the given red, green and blue bytes.
    /// </summary>
    static SolidColorBrush Solid(byte r, byte g, byte b) => new(Windows.UI.Color.FromArgb(255, r, g, b));

    /// <summary>The symbol names a tile stores, drawn as Fluent glyphs; any other name gets
    /// the generic action glyph.</summary>
    internal static string Glyph(string symbol) => symbol switch
    {
        "square.and.pencil" => "\uE70F",
        "mic.fill" => "\uE720",
        "waveform" => "\uE8D6",
        "paperplane.fill" => "\uE724",
        "bubble.left.fill" or "bubble.left.and.bubble.right.fill" => "\uE8BD",
        "checklist" => "\uE9D5",
        "bolt.fill" => "\uE945",
        "magnifyingglass" => "\uE721",
        "star.fill" => "\uE735",
        "heart.fill" => "\uEB51",
        "questionmark.square.dashed" => "\uE9CE",
        _ => "\uF0E2",
    };

    /// <summary>
    /// Toggles edit mode in the same way as the Click handler the constructor attaches to _edit.
    /// </summary>
    void Edit_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        SetEditing(!_editing);
    }

    /// <summary>
    /// The same key check the constructor attaches to the scroller's SizeChanged.
    /// </summary>
    void ScrollViewer_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        if (_drawnKey != Key())
            Draw();
    }

    /// <summary>
    /// The same presentation update the constructor attaches to the page's SizeChanged.
    /// </summary>
    void Page_SizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        ApplySheetPresentation(e.NewSize.Width, e.NewSize.Height);
    }
}
