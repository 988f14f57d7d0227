/*
 * Opens a New Chat flow that starts a chat on a chosen Bot and project, or first asks for a new
 * project. If NewChatCompose.Decide returns a Direct step, the chat starts at once and no sheet
 * appears. Otherwise a ContentDialog hosts a SheetView with two levels: Bot pills above project
 * rows, and a searchable full list. The view reports a row choice through Picked and a keyboard
 * start through StartRequested; both hide the dialog. ShowAsync then reads HasPick, Pick and
 * model.Bot to open the New Project dialog or create the chat and navigate to it.
 */
using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace IxdaZo.Features.NewChat;

/// <summary>
/// New Chat.  Opens a new chat in the chosen Bot and project.
/// </summary>
public static class NewChatSheet
{
    /// <summary>
    /// Stays true for the whole of ShowAsync, including the New Project dialog and chat creation,
    /// so any Show call made meanwhile returns without doing anything.
    /// </summary>
    private static bool _open;

    /// <summary>Opens the New Chat dialog.</summary>
    /// <param name="picked">A project already chosen by the route that
    /// brought the user here, or null.</param>
    /// <param name="asksProject">The route asks which project the chat
    /// belongs in even when one is already picked.</param>
    public static async void Show(XamlRoot root, string? picked = null, bool asksProject = false)
    {
        // A missing root or an open sheet makes the call do nothing; it does not queue a second
        // sheet.
        if (root is null || _open) return;
        if (ListsHub.Current is not { } hub) return;

        // The finally clears the flag even when ShowAsync throws, so a failed attempt does not
        // block later sheets.
        _open = true;
        try { await ShowAsync(root, hub, picked, asksProject); }
        finally { _open = false; }
    }

    private static async Task ShowAsync(XamlRoot root, ListsHub hub, string? picked, bool asksProject)
    {
        IxdaZo.Services.AppLog.Note("keys", "new chat with");

        var store = hub.Sessions;
        // Hidden is passed along so NewChatCompose owns the rule.
        var bots = hub.Bots.Rows.Select(b => new NewChatBot(b.Id, b.Name, b.Hidden)).ToList();
        // The common path needs no sheet: a decided Bot and project start
        // the chat straight away.
        if (NewChatCompose.Decide(store.FilterState().EffectiveProjects(), picked,
                asksProject, bots, true) is NewChatStep.Direct direct)
        {
            // Folder turns the decided project key into the folder passed to NewChatAsync, using
            // the Bot's profile projects.
            await StartAsync(root, store, direct.Bot,
                NewChatCompose.Folder(direct.ProjectKey, direct.Bot, store.ProjectsByProfile));
            return;
        }

        // A refresh of the projects; a slow one must not hold the sheet back.
        await Task.WhenAny(store.LoadProjectsAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
        var last = new NewChatLast(new FileDeviceStore(ListsHub.DevicePath));
        // Taken once, so the Recent lambda below sees the chats as they were when the sheet
        // opened, whichever Bot is lit later.
        var chats = store.LiveSummaries();

        // The model receives the Recent lambda rather than a fixed list, so it can ask again for
        // recents each time another Bot is lit.
        var model = new NewChatSheetModel(
            bots, NewChatCompose.Entries(store.ProjectsByProfile, store.BotOrder), picked, last,
            b => NewChatCompose.Recent(b, last, chats, store.ProjectsByProfile));
        var view = new SheetView(model, hub);
        var dialog = new ContentDialog
        {
            Title = "New Chat",
            PrimaryButtonText = "Start Chat",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            Content = view.Root,
        };
        AutomationProperties.SetAutomationId(dialog, "new-chat-sheet");

        // Hide makes ShowAsync return None, not Primary, so the check after the dialog tests
        // HasPick and Started as well as the result.
        view.Picked += () => dialog.Hide();
        view.StartRequested += () => dialog.Hide();
        // Cancel, Escape and a Hide from a keyboard start all give None; only the full list with
        // no pick is turned back to the first level.
        dialog.Closing += (_, e) =>
        {
            // Leaving the full list goes back to the first level, not Cancel.
            if (e.Result == ContentDialogResult.None && !view.HasPick && view.OnAll)
            {
                e.Cancel = true;
                view.Back();
            }
        };

        // Continues on Start Chat, on a picked row or on a keyboard start; any other close, such
        // as Cancel, ends the flow with nothing made.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary && !view.HasPick && !view.Started) return;

        var bot = model.Bot;
        // Start Chat or a keyboard start without a picked row leaves project null, and Folder then
        // receives a null key.
        var project = view.HasPick ? view.Pick : null;
        model.Note(project);
        // Compared against the same value that NewProjectRow passes to Choose, so only that row
        // reaches the New Project dialog.
        if (project == "\u001Fnew-project")
            await NewProjectAsync(root, store, bot);
        else
            await StartAsync(root, store, bot, NewChatCompose.Folder(project, bot, store.ProjectsByProfile));
    }

    /// <summary>Makes a new chat in the chosen Bot and project.</summary>
    private static async Task StartAsync(XamlRoot root, SessionStore store, string bot, string? folder)
    {
        // id is set only when NewChatAsync completes inside RunAsync; if it stays null, no
        // navigation happens.
        string? id = null;
        await Prompts.RunAsync(root, "Couldn’t Start a New Chat",
            async () => id = await store.NewChatAsync(bot, folder));
        // The new chat has no title yet, so it opens as plain "New Chat".
        if (id is not null)
            Navigator.Go(new ChatDestination(bot, id, "New Chat", ""));
    }

    /// <summary>Asks where the new project points, then makes and chats on it.</summary>
    private static async Task NewProjectAsync(XamlRoot root, SessionStore store, string bot)
    {
        // Only the name is required; a blank folder is passed through as an empty string.
        var name = new TextBox { Header = "Name", PlaceholderText = "Project Name", MinWidth = 320 };
        var folder = new TextBox { Header = "Folder", PlaceholderText = "~/Projects/…",
            Description = "Leave it blank to make a new folder named after the project." };
        var dialog = new ContentDialog
        {
            Title = "New Project",
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = root,
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12, Children = { name, folder } },
            IsPrimaryButtonEnabled = false,
        };
        // Create is enabled only when the trimmed name is non-empty, so a name of "   " keeps it
        // disabled even though the raw text is passed on untrimmed.
        name.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        SessionProject? made = null;
        // made stays null unless CreateProjectAsync completes, and in that case no chat is
        // started.
        await Prompts.RunAsync(root, "Couldn’t Create Project",
            async () => made = await store.CreateProjectAsync(name.Text, folder.Text, bot));
        if (made is not null)
            await StartAsync(root, store, bot, made.Root);
    }

    /// <summary>The sheet, its two levels and its selection.</summary>
    private sealed class SheetView
    {
        /// <summary>
        /// Holds the lit Bot, which ShowAsync reads as model.Bot after the dialog closes.
        /// </summary>
        private readonly NewChatSheetModel _model;
        private readonly ListsHub _hub;
        /// <summary>
        /// Its Content is either _first or the panel built by ShowAll; swapping it is how the sheet
        /// changes level.
        /// </summary>
        private readonly ScrollViewer _scroll;
        /// <summary>
        /// Non-null only while the full list is showing; DrawAll treats null as an empty search.
        /// </summary>
        private TextBox? _search;

        public FrameworkElement Root => _scroll;
        /// <summary>
        /// Read by the dialog's Closing handler to turn a close on the full list into Back.
        /// </summary>
        public bool OnAll { get; private set; }

        public event Action? Picked;
        public bool HasPick { get; private set; }
        public string? Pick { get; private set; }

        public event Action? StartRequested;
        public bool Started { get; private set; }

        private readonly StackPanel _first = new() { Spacing = 4 };
        private readonly StackPanel _list = new() { Spacing = 2 };
        private readonly WrapPills _pills = new();
        /// <summary>
        /// Kept in the same order as _model.Bots, because Light pairs the two lists by index.
        /// </summary>
        private readonly List<ToggleButton> _pillButtons = [];
        private readonly StackPanel _allRows = new() { Spacing = 2 };

        /// <summary>
        /// The first level is built once and kept, so Back can restore it without redrawing.
        /// </summary>
        public SheetView(NewChatSheetModel model, ListsHub hub)
        {
            _model = model;
            _hub = hub;
            _scroll = new ScrollViewer { MinWidth = 360, MaxHeight = 560, Content = _first };
            _first.Children.Add(Heading("Bot"));
            _first.Children.Add(_pills);
            _first.Children.Add(_list);
            DrawPills();
            DrawList();
        }

        private void Choose(string project)
        {
            // The first pick or start wins; later taps or keys change nothing, so Pick cannot
            // change after the dialog starts hiding.
            if (HasPick || Started) return;
            HasPick = true;
            Pick = project;
            Picked?.Invoke();
        }

        private void DrawPills()
        {
            _pills.Children.Clear();
            _pillButtons.Clear();
            foreach (var bot in _model.Bots)
            {
                var head = new BotHead
                {
                    Width = 20, Height = 20,
                    Bot = _hub.Bots.Bot(bot.Id)?.Model, DisplayName = bot.Name,
                };
                var pill = new ToggleButton
                {
                    IsChecked = bot.Id == _model.Bot,
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(6, 3, 10, 3),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 6,
                        Children = { head, new TextBlock { Text = bot.Name, VerticalAlignment = VerticalAlignment.Center } },
                    },
                };
                AutomationProperties.SetAutomationId(pill, NewChatText.BotId(bot.Id));
                AutomationProperties.SetName(pill, bot.Name);
                // Captures this pill's Bot id for the handlers below.
                var key = bot.Id;
                pill.Click += (_, _) => Light(key);
                pill.PreviewKeyDown += (_, e) =>
                {
                    // PillKey decides per key; any other result leaves the event unhandled, so the
                    // ToggleButton's own key handling goes on as usual.
                    switch (_model.PillKey(key, KeyOf(e.Key)))
                    {
                        case NewChatKeyAction.Choose: e.Handled = true; Light(key); break;
                        case NewChatKeyAction.Start: e.Handled = true; Start(); break;
                    }
                };
                pill.PreviewKeyUp += (_, e) =>
                {
                    // A ToggleButton acts on the release of Space, so swallowing the release keeps
                    // it from toggling again after the key-down already acted.
                    if (NewChatSheetModel.SwallowsRelease(KeyOf(e.Key))) e.Handled = true;
                };
                _pills.Children.Add(pill);
                _pillButtons.Add(pill);
            }
        }

        /// <summary>Maps only the listed keys; everything else is Other.</summary>
        private static NewChatKey KeyOf(VirtualKey key) => key switch
        {
            VirtualKey.Enter => NewChatKey.Enter,
            VirtualKey.Space => NewChatKey.Space,
            _ => NewChatKey.Other,
        };

        /// <summary>Moves the light without closing the sheet.</summary>
        private void Light(string bot)
        {
            _model.Bot = bot;
            // IsChecked is set on every pill because a ToggleButton flips itself when clicked, and
            // clicking the lit pill would otherwise leave no pill lit. The loop stops at the
            // shorter of the two lists.
            for (int i = 0; i < _pillButtons.Count && i < _model.Bots.Count; i++)
                _pillButtons[i].IsChecked = _model.Bots[i].Id == _model.Bot;
            // Redraws the project list for the new Bot.
            DrawList();
        }

        private void Start()
        {
            if (HasPick || Started) return;
            Started = true;
            StartRequested?.Invoke();
        }

        /// <summary>
        /// Rebuilt on every Light, because the rows depend on the lit Bot. Where the All row and
        /// the New Project row appear comes from the layout flags.
        /// </summary>
        private void DrawList()
        {
            _list.Children.Clear();
            var layout = _model.Layout();

            // Built from two Runs so that "(optional)" stays at normal weight while the rest of
            // the heading is semibold.
            var projects = new TextBlock { Margin = new Thickness(0, 12, 0, 4), Style = HeadingStyle() };
            projects.Inlines.Add(new Run { Text = "In a project ", FontWeight = FontWeights.SemiBold });
            projects.Inlines.Add(new Run { Text = "(optional)", FontWeight = FontWeights.Normal });
            _list.Children.Add(projects);

            foreach (var row in layout.Projects)
                _list.Children.Add(Row(row, NewChatText.RowId(row.Entry)));
            if (layout.AllUnderProjects) _list.Children.Add(AllRow(layout));
            if (layout.NewProjectInProjects) _list.Children.Add(NewProjectRow());

            if (layout.Folders.Count > 0)
            {
                _list.Children.Add(Heading("In a folder"));
                foreach (var row in layout.Folders)
                    _list.Children.Add(Row(row, NewChatText.RowId(row.Entry)));
                if (layout.AllUnderFolders)
                    _list.Children.Add(AllRow(layout));
            }

            // If the layout did not place New Project among the projects, it goes last, after a
            // 12-pixel spacer.
            if (!layout.NewProjectInProjects)
            {
                _list.Children.Add(new Border { Height = 12 });
                _list.Children.Add(NewProjectRow());
            }
        }

        /// <summary>
        /// Falls back to a null Style, meaning default text, when the application resources lack
        /// the key.
        /// </summary>
        private static Style? HeadingStyle()
            => Microsoft.UI.Xaml.Application.Current.Resources
                .TryGetValue("BodyStrongTextBlockStyle", out var s) ? s as Style : null;

        private static TextBlock Heading(string text) => new()
        {
            Text = text,
            Margin = new Thickness(0, 12, 0, 4),
            Style = HeadingStyle(),
        };

        /// <summary>A full-width row that chooses the project when tapped.</summary>
        private static Button RowButton(UIElement content, string automationId, string name, Action click)
        {
            var button = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                MinHeight = 40,
                Padding = new Thickness(8, 4, 8, 4),
            };
            AutomationProperties.SetAutomationId(button, automationId);
            AutomationProperties.SetName(button, name);
            button.Click += (_, _) => click();
            return button;
        }

        private static Brush Secondary => ThemeBrushes.Get("TextFillColorSecondaryBrush");
        private static Brush Accent => ThemeBrushes.Get("AccentTextFillColorPrimaryBrush");

        /// <summary>
        /// Columns are icon, label filling the remaining width, and an optional badge. lines is 1
        /// on the first level and 2 in the full list; longer labels end in an ellipsis, and the
        /// tooltip shows the whole label.
        /// </summary>
        private Button Row(NewChatRow row, string automationId, int lines = 1)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 16, Foreground = Secondary });
            var label = new TextBlock
            {
                Text = row.Entry.Label,
                MaxLines = lines,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTipService.SetToolTip(label, row.Entry.Label);
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            if (row.LastUsed)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = ThemeBrushes.Get("AccentFillColorTertiaryBrush"),
                    Opacity = 0.9,
                    Child = new TextBlock
                    {
                        Text = "Last used",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ThemeBrushes.Get("TextOnAccentFillColorPrimaryBrush"),
                    },
                };
                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);
            }
            var key = row.Entry.Key;
            // The badge is only visual, so ", Last used" is added to the accessible name for
            // screen readers.
            return RowButton(grid, automationId,
                row.LastUsed ? $"{row.Entry.Label}, Last used" : row.Entry.Label,
                () => Choose(key));
        }

        /// <summary>The row that makes a new project for the chat.</summary>
        private Button NewProjectRow()
        {
            var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            grid.Children.Add(new FontIcon { Glyph = "\uE8F4", FontSize = 16, Foreground = Accent });
            grid.Children.Add(new TextBlock { Text = "New Project…", Foreground = Accent });
            return RowButton(grid, "new-chat-project-new", "New Project…",
                () => Choose("\u001Fnew-project"));
        }

        /// <summary>
        /// Four columns: icon, title, count and arrow. Tapping the row opens the full list instead
        /// of making a pick.
        /// </summary>
        private Button AllRow(NewChatLayout layout)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 16, Foreground = Secondary });
            var title = new TextBlock { Text = layout.AllTitle, Foreground = Secondary };
            Grid.SetColumn(title, 1);
            // The count is formatted for the current culture, while the accessible name below uses
            // the default interpolation.
            var count = new TextBlock { Text = layout.AllCount.ToString(System.Globalization.CultureInfo.CurrentCulture), Foreground = Secondary };
            Grid.SetColumn(count, 2);
            var arrow = new FontIcon { Glyph = "\uE76C", FontSize = 12, Foreground = Secondary };
            Grid.SetColumn(arrow, 3);
            grid.Children.Add(title);
            grid.Children.Add(count);
            grid.Children.Add(arrow);
            return RowButton(grid, "new-chat-project-all", $"{layout.AllTitle}, {layout.AllCount}", ShowAll);
        }

        private void ShowAll()
        {
            // Set before the swap, so a close from here on is redirected to Back by the dialog's
            // Closing handler.
            OnAll = true;
            var panel = new StackPanel { Spacing = 6 };

            var back = new Button
            {
                Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 },
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            AutomationProperties.SetName(back, "Back");
            back.Click += (_, _) => Back();

            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(back);
            header.Children.Add(new TextBlock
            {
                Text = NewChatText.AllTitle(_model.Projects),
                Style = HeadingStyle(),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(header);

            _search = new TextBox
            {
                PlaceholderText = NewChatText.SearchPlaceholder(_model.Projects),
                IsSpellCheckEnabled = false,
            };
            AutomationProperties.SetAutomationId(_search, "new-chat-all-search");
            // Each keystroke rebuilds the rows from the model's filtered results.
            _search.TextChanged += (_, _) => DrawAll();
            panel.Children.Add(_search);
            // _allRows is reused each time the full list opens. A UIElement can have only one
            // parent, so it is detached from the previous panel before it is added to the new one.
            if (_allRows.Parent is Panel old) old.Children.Remove(_allRows);
            panel.Children.Add(_allRows);
            DrawAll();

            _scroll.Content = panel;
            // Focus moves to the search box so the user can type a filter right away.
            _search.Focus(FocusState.Programmatic);
        }

        private void DrawAll()
        {
            _allRows.Children.Clear();
            // The model returns project rows, folder rows and an optional message for when nothing
            // matches.
            var (projects, folders, empty) = _model.All(_search?.Text ?? "");
            // The Projects heading is shown only when the list mixes kinds, that is, when some
            // entries are folders.
            bool kinds = _model.Projects.Any(p => p.IsFolder);
            // The projects section also runs when there are no folders, so a search with no
            // matches still shows the empty message and the footer. For example, 0 projects and 0
            // folders gives no heading, then the message if one is given, then the footer.
            if (projects.Count > 0 || folders.Count == 0)
            {
                if (kinds && projects.Count > 0) _allRows.Children.Add(Heading("Projects"));
                foreach (var row in projects) _allRows.Children.Add(Row(row, NewChatText.AllRowId(row.Entry), 2));
                if (empty is not null)
                    _allRows.Children.Add(new TextBlock
                    { Text = empty, Foreground = Secondary, Margin = new Thickness(8, 6, 0, 6) });
                // The footer appears once, at the very end: here only when there is no folder
                // section after it.
                if (folders.Count == 0) _allRows.Children.Add(Footer());
            }
            if (folders.Count > 0)
            {
                _allRows.Children.Add(Heading("Folders"));
                foreach (var row in folders) _allRows.Children.Add(Row(row, NewChatText.AllRowId(row.Entry), 2));
                _allRows.Children.Add(Footer());
            }
        }

        private TextBlock Footer() => new()
        {
            Text = NewChatText.StartsWith(_model.BotName),
            FontSize = 12,
            Foreground = Secondary,
            Margin = new Thickness(8, 4, 0, 0),
        };

        /// <summary>
        /// Restores the first level unchanged, with the same lit Bot and rows. _search is dropped,
        /// so the next ShowAll builds a fresh, empty search box.
        /// </summary>
        public void Back()
        {
            OnAll = false;
            _search = null;
            _scroll.Content = _first;
        }
    }

    /// <summary>Lays the pills out in rows that wrap; no ScrollViewer, the whole sheet scrolls as one.</summary>
    private sealed class WrapPills : Panel
    {
        /// <summary>
        /// Space in pixels between pills, both across a row and between rows.
        /// </summary>
        const double Gap = 8;

        /// <summary>
        /// Each child is measured against the full width and unlimited height. A child starts a new
        /// row when the current row is not empty and the child would go past the width. For
        /// example, at width 200 with three 90-wide pills: the first two end at x=196 with
        /// used=188, and the third wraps to y = row + 8.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            double x = 0, y = 0, row = 0, used = 0;
            foreach (var child in Children)
            {
                child.Measure(new Size(available.Width, double.PositiveInfinity));
                var size = child.DesiredSize;
                // The x > 0 test keeps a pill wider than the panel on a row of its own instead of
                // wrapping forever.
                if (x > 0 && x + size.Width > available.Width) { y += row + Gap; x = 0; row = 0; }
                x += size.Width + Gap;
                row = Math.Max(row, size.Height);
                used = Math.Max(used, x - Gap);
            }
            // With unlimited width, the widest row is reported. Otherwise that width is capped at
            // the available width, and the height is all rows plus the gaps between them.
            return new Size(double.IsInfinity(available.Width) ? used : Math.Min(used, available.Width), y + row);
        }

        /// <summary>
        /// Repeats the wrap rule from MeasureOverride using DesiredSize against the final width, so
        /// the rows match the measured layout when the two widths are the same.
        /// </summary>
        protected override Size ArrangeOverride(Size final)
        {
            double x = 0, y = 0, row = 0;
            foreach (var child in Children)
            {
                var size = child.DesiredSize;
                if (x > 0 && x + size.Width > final.Width) { y += row + Gap; x = 0; row = 0; }
                child.Arrange(new Rect(x, y, size.Width, size.Height));
                x += size.Width + Gap;
                row = Math.Max(row, size.Height);
            }
            return final;
        }
    }
}
