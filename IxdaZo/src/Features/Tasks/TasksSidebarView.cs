/*
 * Builds the Tasks sidebar as one vertical stack that Render clears and refills from a TasksStore
 * and an optional TaskIdeasStore on every call. Render decides which sections appear and computes
 * each row's count and subtitle, then delegates to AddSectionHeader and AddNavRow, which append
 * controls to the shared _body panel in call order. Rows report clicks through OnPickView and
 * context menus come from BuildListMenu or a favourites pin, so the host must set these callbacks
 * to get any behaviour. GlyphForSymbol is static and maps symbol names to icon glyphs for both
 * built-in views and user lists.
 */
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.QuickActions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Tasks;

/// <summary>The Tasks left column — smart views, then "My Lists" (with a **New List**
/// affordance), then the **Agents** section (Suggested; Bots' Tasks only when at least one Bot
/// owns a row). Non-focusable, so Tab skips it; a click lands on the item with focus left in the canvas.</summary>
internal sealed class TasksSidebarView : UserControl
{
    /// <summary>
    /// Single container for all headers and rows; it is emptied at the start of every Render, so
    /// nothing added to it survives a re-render.
    /// </summary>
    private readonly StackPanel _body;

    /// <summary>Switch the canvas to a smart view / a list / the Suggested flow.</summary>
    public Action<TodoView>? OnPickView { get; set; }
    /// <summary>**New List** action in the "My Lists" header.</summary>
    public Action? OnNewList { get; set; }
    /// <summary>Builds the context menu for a user list.</summary>
    public Func<string, MenuFlyout>? BuildListMenu { get; set; }

    public TasksSidebarView()
    {
        _body = new StackPanel { Spacing = 2, Padding = new Thickness(10, 8, 10, 16) };
        Width = 216;
        IsTabStop = false;
        // The right-edge-only border draws the divider between the sidebar and the canvas;
        // horizontal scrolling is disabled so long titles trim instead of widening the column.
        Content = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = PageKit.Brush("DividerStrokeColorDefaultBrush"),
            Background = PageKit.Brush("LayerFillColorDefaultBrush"),
            Child = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Disabled },
        };
        AutomationProperties.SetName(this, "Tasks Sidebar");
        AutomationProperties.SetAutomationId(this, "tasks.sidebar");
    }

    /// <summary>
    /// Rebuilds the whole sidebar, so the caller re-invokes it whenever tasks, lists, ideas or the
    /// current view change; now and zone feed the date-based open counts.
    /// </summary>
    public void Render(TasksStore store, TaskIdeasStore? ideasStore, TodoView current, DateTimeOffset now, TimeZoneInfo zone)
    {
        _body.Children.Clear();
        // The panel is cleared first, so with no list or a missing add-on the sidebar is left
        // empty rather than showing stale rows.
        if (!store.HasList || store.NeedsAddOn) return;
        var sections = store.Sections;
        var goalsPill = GoalsAddOn.Pill(store.GoalsSupported, store.GoalsNeedAddOn, store.Goals);

        AddSectionHeader("Views");
        AddNavRow(TodoView.Today, "Today", GlyphForSymbol("sun.max"), PageKit.Accent,
            TodoViews.OpenCount(store.Tasks, TodoView.Today, sections, now, zone), null, current, ViewFavoriteMenu(TodoView.Today, "Today"));
        AddNavRow(TodoView.Upcoming, "Upcoming", GlyphForSymbol("calendar"), PageKit.Solid(PageKit.Red),
            TodoViews.OpenCount(store.Tasks, TodoView.Upcoming, sections, now, zone), null, current, ViewFavoriteMenu(TodoView.Upcoming, "Upcoming"));
        AddNavRow(TodoView.Inbox, "Inbox", GlyphForSymbol("tray"), PageKit.Secondary,
            TodoViews.OpenCount(store.Tasks, TodoView.Inbox, sections, now, zone), null, current, ViewFavoriteMenu(TodoView.Inbox, "Inbox"));
        // Goals appears only when GoalsAddOn.Pill says so, and its trailing value is that pill
        // rather than an open count.
        if (goalsPill.Available)
            AddNavRow(TodoView.Goals, "Goals", GlyphForSymbol("smallcircle.filled.circle"), PageKit.Solid(PageKit.Green),
                goalsPill.Count, null, current, ViewFavoriteMenu(TodoView.Goals, "Goals"));

        // The section is skipped entirely when there are no lists and editing is off; with editing
        // on it shows even when empty so New List stays reachable.
        if (sections.Count > 0 || store.EditsLists)
        {
            // The add button only appears if OnNewList is also set, because AddSectionHeader
            // requires both a title and an action.
            AddSectionHeader("My Lists", store.EditsLists ? "New List" : null, OnNewList);
            foreach (var section in sections)
            {
                var view = TodoView.List(section.Id);
                var (r, g, b) = GoalTints.Rgb(section.Color ?? "blue");
                // Lists without a colour get the secondary brush instead of a tint.
                var iconBrush = section.Color != null ? PageKit.Solid(PageKit.Rgb(r, g, b)) : PageKit.Secondary;
                var count = TodoViews.OpenCount(store.Tasks, view, sections, now, zone);
                // Editable stores with a menu builder get the list's own menu; otherwise the row
                // only offers pinning the list as a favourite.
                var menu = store.EditsLists && BuildListMenu != null ? BuildListMenu(section.Id) : ViewFavoriteMenu(view, section.Name);
                // A bot-owned list shows the bot's display name as a subtitle under the list name.
                AddNavRow(view, section.Name, GlyphForSymbol(section.Icon ?? "list.bullet"), iconBrush, count,
                    section.Bot != null ? PageKit.BotName(section.Bot) : null, current, menu);
            }
            // The placeholder appears only in the editable, empty case; the non-editable empty
            // case never reaches here because of the outer check.
            if (sections.Count == 0 && store.EditsLists)
            {
                var empty = PageKit.Text("No lists yet", 12, false, PageKit.Tertiary, true);
                empty.Margin = new Thickness(10, 2, 8, 4);
                _body.Children.Add(empty);
            }
        }

        // Suggested shows when the ideas feature has been configured at all, is switched on, or
        // still has visible ideas, and never without an ideas store.
        var showIdeas = ideasStore != null && (store.Settings.Ideas != null || ideasStore.Page.On || ideasStore.VisibleIdeas.Count > 0);
        var showBots = TodoViews.ShowsBots(store.Tasks);
        if (showIdeas || showBots)
        {
            AddSectionHeader("Agents");
            if (showIdeas && ideasStore != null)
            {
                var page = ideasStore.Page;
                var running = ideasStore.Looking || page.Running;
                // "Off" is the subtitle only when neither the page nor the setting enables ideas;
                // a null setting counts as off.
                var idleState = (page.On || (store.Settings.Ideas ?? false)) ? null : "Off";
                // Before the ideas store loads, the store's cached IdeasCount stands in for the
                // live visible count.
                var count = ideasStore.Loaded ? ideasStore.VisibleIdeas.Count : store.IdeasCount;
                // Example: page on, Looking true gives no count and the subtitle "Looking…"; page
                // on, idle, not loaded gives store.IdeasCount with no subtitle; page off and
                // setting null gives no count and "Off".
                AddNavRow(TodoView.Suggested, "Suggested", GlyphForSymbol("sparkle"), PageKit.Accent,
                    (!page.On && !(store.Settings.Ideas ?? false)) || running ? null : count,
                    running ? "Looking…" : idleState, current, ViewFavoriteMenu(TodoView.Suggested, "Suggested"));
            }
            if (showBots)
                AddNavRow(TodoView.Bots, "Bots’ Tasks", GlyphForSymbol("person.2"), PageKit.Solid(PageKit.Blue),
                    TodoViews.OpenCount(store.Tasks, TodoView.Bots, sections, now, zone), null, current, ViewFavoriteMenu(TodoView.Bots, "Bots’ Tasks"));
        }
    }

    /// <summary>"VIEWS" / "MY LISTS" / "AGENTS" small-caps header, with an optional trailing action affordance.</summary>
    private void AddSectionHeader(string title, string? actionTitle = null, Action? action = null)
    {
        // Star column holds the label, auto column holds the optional action button at the right
        // edge.
        var grid = new Grid { Margin = new Thickness(8, 12, 4, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = title.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, CharacterSpacing = 45,
            Foreground = PageKit.Secondary, VerticalAlignment = VerticalAlignment.Center,
        };
        // A heading for reading order — only the tappable nav row becomes a Button.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(label, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        grid.Children.Add(label);
        // Both the title and the action are needed; either one missing yields a plain header.
        if (actionTitle != null && action != null)
        {
            var btn = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = new FontIcon { Glyph = "\uE710" /* add */, FontSize = 11 },
                Style = PageKit.Style("QuietButtonStyle"),
                Padding = new Thickness(5, 3, 5, 3),
            };
            AutomationProperties.SetName(btn, actionTitle);
            // The automation id is the same for any header that gets a button; in Render only the
            // My Lists header passes one.
            AutomationProperties.SetAutomationId(btn, "tasks.sidebar.new-list");
            ToolTipService.SetToolTip(btn, actionTitle);
            btn.Click += (_, _) => action();
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);
        }
        _body.Children.Add(grid);
    }

    /// <summary>Symbol → (glyph char, isEmoji): a few map to emoji; everything else is a Segoe Fluent glyph.
    /// Unknown names fall back to the bullet-list glyph.</summary>
    internal static (string glyph, bool isEmoji) GlyphForSymbol(string symbol) => symbol switch
    {
        "sun.max" => ("\uE706", false),
        "calendar" => ("\uE787", false),
        "tray" => ("\uE896", false),
        "smallcircle.filled.circle" => ("\uE91F", false),
        "sparkle" => ("\uE734", false),
        "person.2" => ("\uE716", false),
        "briefcase" => ("\uE821", false),
        "house" => ("\uE80F", false),
        "cart" => ("\uE7BF", false),
        "heart" => ("\uEB51", false),
        "star" => ("\uE734", false),
        "book" => ("\uE82D", false),
        "airplane" => ("\uE709", false),
        "dollarsign.circle" => ("\uE8C7", false),
        "wrench.and.screwdriver" => ("\uE90F", false),
        "leaf" => ("🍃", true),
        "graduationcap" => ("\uE7BE", false),
        "gift" => ("🎁", true),
        "pawprint" => ("🐾", true),
        "flag" => ("\uE7C1", false),
        _ => ("\uE8FD", false),
    };

    /// <summary>A sidebar view row: uniform width, non-focusable so focus stays in the canvas after a pick.</summary>
    private void AddNavRow(TodoView view, string title, (string glyph, bool isEmoji) icon, Microsoft.UI.Xaml.Media.Brush iconBrush,
        int? count, string? subtitle, TodoView current, MenuFlyout? contextMenu)
    {
        // The selected row gets an accent icon and pill, a semibold title and an accent wash
        // background.
        var selected = view == current;
        var row = new Grid { ColumnSpacing = 8 };
        // The fixed 18-pixel icon column keeps every title starting at the same x position
        // regardless of glyph width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FrameworkElement glyphView;
        // Emoji rows use a text block in the emoji font and ignore iconBrush and selection, so
        // they keep their own colours.
        if (!icon.isEmoji)
        {
            glyphView = new FontIcon
            {
                Glyph = icon.glyph, FontSize = 13.5,
                Foreground = selected ? PageKit.Accent : iconBrush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else
        {
            glyphView = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = icon.glyph, FontSize = 13, FontFamily = new FontFamily("Segoe UI Emoji"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
        }
        row.Children.Add(glyphView);
        var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titleStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = title, FontSize = 13.5, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = PageKit.Brush("TextFillColorPrimaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        // A subtitle adds a smaller second line under the title; null or empty adds nothing.
        if (!string.IsNullOrEmpty(subtitle))
        {
            titleStack.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = subtitle, FontSize = 11, Foreground = PageKit.Secondary,
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            });
        }
        Grid.SetColumn(titleStack, 1);
        row.Children.Add(titleStack);
        // PillDetail may return null, in which case the trailing column stays empty and takes no
        // width.
        var trailing = TasksCopy.PillDetail(count);
        if (trailing != null)
        {
            var pill = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = trailing, FontSize = 12, Foreground = selected ? PageKit.Accent : PageKit.Secondary,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(pill, 2);
            row.Children.Add(pill);
        }

        var btn = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = row,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(6),
            Background = selected ? PageKit.AccentWash(0.14) : PageKit.Solid(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
        };
        if (contextMenu != null) btn.ContextFlyout = contextMenu;
        // The accessible name combines title and count so screen readers hear the count that the
        // pill shows visually.
        AutomationProperties.SetName(btn, TasksCopy.PillName(title, count));
        // view.Key makes each row's automation id distinct per view or list.
        AutomationProperties.SetAutomationId(btn, "tasks.sidebar.view." + view.Key);
        var target = view;
        // OnPickView is read when the click happens, so a callback assigned after Render still
        // receives the row's own view.
        btn.Click += (_, _) => OnPickView?.Invoke(target);
        _body.Children.Add(btn);
    }

    /// <summary>
    /// Builds a fresh one-item flyout per row whose only item pins the view as a favourite using
    /// its key and title.
    /// </summary>
    private static MenuFlyout ViewFavoriteMenu(TodoView view, string title) =>
        new() { Items = { FavoritesPinAction.ForTaskView(view.Key, title, null) } };
}
