/*
 * Shows a single dialog for starting a chat, or skips it when no question needs asking. Show
 * guards against a second dialog and logs failures. ShowAsync asks NewChatCompose.Decide for a
 * direct answer; otherwise it builds a NewChatSheetModel and a SheetView inside a ContentDialog.
 * The view swaps its scroll content between the bot pills with short project lists and a
 * searchable full listing, and raises events that hide the dialog on a pick or a start request.
 * After the dialog closes, ShowAsync reads HasPick, Pick, Started and the result, then either
 * stops, opens the new-project dialog, or starts the chat through StartAsync.
 */
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.Bots;
using Taltedex.Core.Sessions;
using Windows.Foundation;
using Windows.System;
using WinMath = System.Math;

namespace IxdaZo.Features.NewChat;

/// <summary>
/// New Chat as one dialog — bots come from the hub's bot list, projects from
/// <see cref="SessionStore.ProjectsByProfile"/>, and the choices from
/// <see cref="NewChatCompose"/>. It shows only when the answer needs a question.
/// </summary>
public static class NewChatSheet
{
    /// <summary>The key the "New Project…" row returns.</summary>
    private const string NewProjectKey = "\u001Fnew-project";

    /// <summary>The dialog holds one select stack, so one question at a time.</summary>
    private static bool _open;

    /// <summary>
    /// Async void, so every exception is caught and logged here rather than reaching the caller.
    /// Returns silently when there is no root, a sheet is already open, or there is no hub. _open
    /// is set before the first await and cleared in finally, so any call made while a sheet is
    /// showing is dropped.
    /// </summary>
    public static async void Show(
        XamlRoot? root, string? picked = null, bool asksProject = false)
    {
        if (root is null || _open || ListsHub.Current is not { } hub)
        {
            return;
        }

        _open = true;
        try
        {
            await ShowAsync(root, hub, picked, asksProject);
        }
        catch (Exception ex)
        {
            AppLog.Error("new-chat", ex);
        }
        finally
        {
            _open = false;
        }
    }

    private static async Task ShowAsync(
        XamlRoot root, ListsHub hub, string? picked, bool asksProject)
    {
        AppLog.Note("keys", "new chat with");
        var store = hub.Sessions;
        // Only the id, name and hidden flag of each hub bot reach the compose logic and the model.
        var bots = hub.Bots.Rows.Select(b => new NewChatBot(b.Id, b.Name, b.Hidden)).ToList();

        // The 'as' cast turns every step other than Direct into null, and a null result falls
        // through to the full dialog.
        var direct = NewChatCompose.Decide(
            SessionFilterWords.EffectiveProjects(store.FilterState()),
            picked, asksProject, bots, true) as NewChatStep.Direct;
        if (direct is not null)
        {
            // Direct path: the folder is resolved from the step's project key and bot against the
            // cached projects, and no dialog is built.
            await StartAsync(root, store, direct.Bot,
                NewChatCompose.Folder(direct.ProjectKey, direct.Bot, store.ProjectsByProfile));
            return;
        }

        // The project question loads live owner data; give it a moment, then
        // let the sheet arrange from the cache.
        await Task.WhenAny(store.LoadProjectsAsync(), Task.Delay(TimeSpan.FromSeconds(3)));
        // The same NewChatLast instance goes to the model and is captured by the Recent callback,
        // so both read and write one device-backed record.
        var last = new NewChatLast(new FileDeviceStore(ListsHub.DevicePath));
        // Chat summaries are read once here, and the Recent callback reuses this snapshot for
        // every bot the user lights.
        var chats = store.LiveSummaries();
        var model = new NewChatSheetModel(
            bots,
            NewChatCompose.Entries(store.ProjectsByProfile, store.BotOrder),
            picked, last,
            bot => NewChatCompose.Recent(bot, last, chats, store.ProjectsByProfile));
        var view = new SheetView(model, hub);
        var dialog = new ContentDialog
        {
            Title = "New Chat",
            Content = view.Root,
            PrimaryButtonText = "Start Chat",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
        };
        AutomationProperties.SetAutomationId(dialog, "new-chat-sheet");
        // Hide closes with a None result, so a pick made inside the sheet looks like a cancel to
        // the dialog; HasPick is what tells the two apart afterwards.
        view.Picked += () => dialog.Hide();
        view.StartRequested += () => dialog.Hide();
        // Cancelling inside the listing goes back to the arranging instead of
        // closing the sheet.
        dialog.Closing += (_, e) =>
        {
            // None comes from Cancel, Escape or Hide. A pick sets HasPick before it hides, so it
            // is never held back here; only a plain cancel while the listing shows is turned into
            // a step back.
            if (e.Result == ContentDialogResult.None && !view.HasPick && view.OnAll)
            {
                e.Cancel = true;
                view.Back();
            }
        };
        var result = await SafeDialog.ShowAsync(root, dialog);

        // A choice made inside the dialog arrives on the way out; "Start Chat"
        // arrives as the primary result.
        string? project = view.HasPick ? view.Pick : null;
        // Nothing happens unless a row was picked, Start Chat was pressed, or a pill asked to
        // start. Start Chat leaves project null, which Folder then resolves for the chosen bot.
        if (!view.HasPick && result != ContentDialogResult.Primary && !view.Started)
        {
            return;
        }

        // The bot is read after the dialog, so it reflects the last pill the user lit.
        var bot = model.Bot;
        // The choice is recorded before branching, including the new-project key.
        model.Note(project);
        if (project == NewProjectKey)
        {
            await NewProjectAsync(root, store, bot);
            return;
        }

        await StartAsync(root, store, bot, NewChatCompose.Folder(project, bot, store.ProjectsByProfile));
    }

    private static async Task StartAsync(
        XamlRoot root, SessionStore store, string? bot, string folder)
    {
        string? id = null;
        // id is assigned only inside the action; when the call doesn't finish with an id, id stays
        // null and nothing navigates.
        await Prompts.RunAsync(root, "Couldn’t Start a New Chat",
            async () => id = await store.NewChatAsync(bot, folder));
        if (id is not null)
        {
            Shell.Navigator.Go(new Shell.ChatDestination(bot, id, "New Chat", ""));
        }
    }

    /// <summary>
    /// A second dialog that asks for a project name and an optional folder; the chat starts only
    /// after the project is created.
    /// </summary>
    private static async Task NewProjectAsync(XamlRoot root, SessionStore store, string? bot)
    {
        var name = new TextBox { Header = "Name", PlaceholderText = "Project Name", MinWidth = 320 };
        var folder = new TextBox
        {
            Header = "Folder",
            PlaceholderText = "~/Projects/…",
            Description = "Leave it blank to make a new folder named after the project.",
        };
        var dialog = new ContentDialog
        {
            Title = "New Project",
            Content = new StackPanel { Spacing = 12, Children = { name, folder } },
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            IsPrimaryButtonEnabled = false,
        };
        // Create stays disabled until the name has a non-space character: "  " keeps it off, " a"
        // turns it on. The untrimmed text is still what gets passed on.
        name.TextChanged += (_, _) =>
            dialog.IsPrimaryButtonEnabled = name.Text.Trim().Length > 0;
        // Anything but Create, including Escape, ends here without creating anything.
        if (await SafeDialog.ShowAsync(root, dialog) is not ContentDialogResult.Primary)
        {
            return;
        }

        SessionProject? made = null;
        await Prompts.RunAsync(root, "Couldn’t Create Project",
            async () => made = await store.CreateProjectAsync(name.Text, folder.Text, bot));
        // made stays null when creation doesn't complete, and then no chat is started.
        if (made is not null)
        {
            await StartAsync(root, store, bot, made.Root);
        }
    }

    /// <summary>
    /// One root whose children are swapped — the arranging and the listing are
    /// two views of the same sheet, and keeping one root keeps one sizing.
    /// </summary>
    private sealed class SheetView
    {
        /// <summary>
        /// The model owns the chosen bot and the row layouts; the view only draws them and records
        /// the outcome.
        /// </summary>
        private readonly NewChatSheetModel _model;
        private readonly ListsHub _hub;
        private readonly ScrollViewer _scroll;
        private TextBox? _search;

        public FrameworkElement Root => _scroll;

        /// <summary>The listing is showing.</summary>
        public bool OnAll { get; private set; }

        /// <summary>
        /// _first, _pills and _list come from field initializers, which run before this body even
        /// though they are declared further down, so they already exist here.
        /// </summary>
        public SheetView(NewChatSheetModel model, ListsHub hub)
        {
            _model = model;
            _hub = hub;
            // The ScrollViewer is the one root the dialog sees; switching views only replaces its
            // Content.
            _scroll = new ScrollViewer { MinWidth = 360, MaxHeight = 560, Content = _first };
            _first.Children.Add(Heading("Bot"));
            _first.Children.Add(_pills);
            _first.Children.Add(_list);
            DrawPills();
            DrawList();
        }

        /// <summary>The project the dialog returned, once it has one.</summary>
        public bool HasPick { get; private set; }
        public string? Pick { get; private set; }
        public event Action? Picked;

        /// <summary>
        /// Only the first outcome counts: once a pick or a start is recorded, later clicks are
        /// ignored, so Picked fires at most once.
        /// </summary>
        private void Choose(string? project)
        {
            if (HasPick || Started)
            {
                return;
            }

            HasPick = true;
            Pick = project;
            Picked?.Invoke();
        }

        /// <summary>A pill's key asked to start the chat right away.</summary>
        public bool Started { get; private set; }
        public event Action? StartRequested;

        /// <summary>
        /// _first holds the arranging view and is reused whenever the listing is left.
        /// </summary>
        private readonly StackPanel _first = new() { Spacing = 4 };
        private readonly StackPanel _list = new() { Spacing = 2 };
        private readonly WrapPills _pills = new();
        /// <summary>
        /// Kept in the same order as _model.Bots, because Light matches pills to bots by index.
        /// </summary>
        private readonly List<ToggleButton> _pillButtons = new();
        private readonly StackPanel _allRows = new() { Spacing = 2 };

        /// <summary>
        /// Rebuilds every pill from the model's bots, checking the one that matches the current
        /// bot.
        /// </summary>
        private void DrawPills()
        {
            _pills.Children.Clear();
            _pillButtons.Clear();
            foreach (var b in _model.Bots)
            {
                var head = new BotHead
                {
                    Width = 20,
                    Height = 20,
                    Bot = _hub.Bots.Bot(b.Id)?.Model,
                    DisplayName = b.Name,
                };
                var pill = new ToggleButton
                {
                    IsChecked = b.Id == _model.Bot,
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(6, 3, 10, 3),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            head,
                            new TextBlock { Text = b.Name, VerticalAlignment = VerticalAlignment.Center },
                        },
                    },
                };
                AutomationProperties.SetAutomationId(pill, NewChatText.BotId(b.Id));
                AutomationProperties.SetName(pill, b.Name);
                var id = b.Id;
                pill.Click += (_, _) => Light(id);
                // PillKey decides, from the bot and the key, whether to light the pill, start the
                // chat, or do nothing; anything else leaves the event unhandled so normal key
                // handling goes on.
                pill.PreviewKeyDown += (_, e) =>
                {
                    // Take Enter and Space before the dialog's default button does.
                    switch (_model.PillKey(id, KeyOf(e.Key)))
                    {
                        case NewChatKeyAction.Select:
                            e.Handled = true;
                            Light(id);
                            break;
                        case NewChatKeyAction.Start:
                            e.Handled = true;
                            Start();
                            break;
                    }
                };
                // Swallow the release too, so the dialog's button doesn't act on it.
                pill.PreviewKeyUp += (_, e) =>
                {
                    // Only keys the model says to swallow are marked handled on release; others
                    // pass through.
                    if (NewChatSheetModel.SwallowsRelease(KeyOf(e.Key)))
                    {
                        e.Handled = true;
                    }
                };
                _pills.Children.Add(pill);
                _pillButtons.Add(pill);
            }
        }

        // Only Enter and Space matter to the pills.
        private static NewChatKey KeyOf(VirtualKey key) => key switch
        {
            VirtualKey.Enter => NewChatKey.Enter,
            VirtualKey.Space => NewChatKey.Space,
            _ => NewChatKey.Other,
        };

        /// <summary>
        /// A ToggleButton flips its own check on click; resetting every pill from the model keeps
        /// exactly the current bot checked, even when the user clicks a pill that was already on.
        /// </summary>
        private void Light(string bot)
        {
            _model.Bot = bot;
            // Bounded by both counts so a mismatch between pills and bots cannot index past either
            // list.
            for (var i = 0; i < _pillButtons.Count && i < _model.Bots.Count; i++)
            {
                _pillButtons[i].IsChecked = _model.Bots[i].Id == _model.Bot;
            }

            // Redrawn because the project layout is computed for the current bot.
            DrawList();
        }

        /// <summary>
        /// Shares Choose's guard, so a start after a pick, or a pick after a start, is ignored.
        /// </summary>
        private void Start()
        {
            if (HasPick || Started)
            {
                return;
            }

            Started = true;
            StartRequested?.Invoke();
        }

        /// <summary>
        /// Rebuilds the project area from the model's layout: projects, then the all row and the
        /// new-project row where the layout flags place them, then an optional folder section.
        /// </summary>
        private void DrawList()
        {
            _list.Children.Clear();
            var layout = _model.Layout();
            var header = new TextBlock
            {
                Margin = new(0, 12, 0, 4),
                Style = HeadingStyle(),
            };
            header.Inlines.Add(new Run { Text = "In a project ", FontWeight = FontWeights.SemiBold });
            header.Inlines.Add(new Run { Text = "(optional)", FontWeight = FontWeights.Normal });
            _list.Children.Add(header);
            foreach (var p in layout.Projects)
            {
                _list.Children.Add(Row(p, NewChatText.RowId(p.Entry)));
            }

            // The all row goes under projects or under folders depending on the layout, so it is
            // drawn once in either place.
            if (layout.AllUnderProjects)
            {
                _list.Children.Add(AllRow(layout));
            }

            if (layout.NewProjectInProjects)
            {
                _list.Children.Add(NewProjectRow());
            }

            if (layout.Folders.Count > 0)
            {
                _list.Children.Add(Heading("In a folder"));
                foreach (var f in layout.Folders)
                {
                    _list.Children.Add(Row(f, NewChatText.RowId(f.Entry)));
                }

                if (layout.AllUnderFolders)
                {
                    _list.Children.Add(AllRow(layout));
                }
            }

            // Otherwise "New Project…" sits apart at the bottom, after a gap.
            if (!layout.NewProjectInProjects)
            {
                _list.Children.Add(new Border { Height = 12 });
                _list.Children.Add(NewProjectRow());
            }
        }

        /// <summary>
        /// Falls back to a null style when the theme resource is missing, leaving default text
        /// styling.
        /// </summary>
        private static Style? HeadingStyle() =>
            Application.Current.Resources.TryGetValue("BodyStrongTextBlockStyle", out var s)
                ? s as Style : null;

        private static TextBlock Heading(string text) => new()
        {
            Text = text,
            Margin = new(0, 12, 0, 4),
            Style = HeadingStyle(),
        };

        /// <summary>
        /// A borderless row — the listings are choices, not cards. The button
        /// supplies the hover, pressed and focus states.
        /// </summary>
        private static Button RowButton(
            UIElement content, string automationId, string? name, Action click)
        {
            // Stretching both the button and its content lets the star column of a row fill the
            // full width.
            var row = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                MinHeight = 40,
                Padding = new Thickness(8, 4, 8, 4),
            };
            AutomationProperties.SetAutomationId(row, automationId);
            AutomationProperties.SetName(row, name);
            row.Click += (_, _) => click();
            return row;
        }

        private static Brush Secondary => ThemeBrushes.Get("TextFillColorSecondaryBrush");
        private static Brush Accent => ThemeBrushes.Get("AccentTextFillColorPrimaryBrush");

        /// <summary>
        /// Three columns: icon, label taking the rest, and an optional chip. lines is 1 in the
        /// arranging view and 2 in the full listing, where text wraps before it trims.
        /// </summary>
        private Button Row(NewChatRow row, string automationId, int lines = 1)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new FontIcon
            {
                Glyph = "\uE8B7",
                FontSize = 16,
                Foreground = Secondary,
            });
            var text = new TextBlock
            {
                Text = row.Entry.Label,
                MaxLines = lines,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A deep folder has no signal left in its middle characters.
            ToolTipService.SetToolTip(text, row.Entry.Label);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // The chip is added only for the row the model marks as last used.
            if (row.LastUsed)
            {
                var chip = new Border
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
                Grid.SetColumn(chip, 2);
                grid.Children.Add(chip);
            }

            // A screen reader hears "Last used" in the row's name.
            var key = row.Entry.Key;
            // The key is copied before the lambda so the click reports this row's project.
            return RowButton(
                grid, automationId,
                row.LastUsed ? row.Entry.Label + ", Last used" : row.Entry.Label,
                () => Choose(key));
        }

        private Button NewProjectRow()
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            content.Children.Add(new FontIcon
            {
                Glyph = "\uE8F4",
                FontSize = 16,
                Foreground = Accent,
            });
            content.Children.Add(new TextBlock { Text = "New Project…", Foreground = Accent });
            return RowButton(content, "new-chat-project-new", "New Project…",
                () => Choose(NewProjectKey));
        }

        /// <summary>
        /// The row that opens the full listing. It shows how full the listing
        /// is, and turns the sheet into it.
        /// </summary>
        private Button AllRow(NewChatLayout layout)
        {
            // Four columns: icon, title taking the rest, count, chevron.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 16, Foreground = Secondary });
            var label = new TextBlock { Text = layout.AllTitle, Foreground = Secondary };
            Grid.SetColumn(label, 1);
            // The count is formatted for the user's culture.
            var count = new TextBlock
            {
                Text = layout.AllCount.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Foreground = Secondary,
            };
            Grid.SetColumn(count, 2);
            var chevron = new FontIcon
            {
                Glyph = "\uE76C",
                FontSize = 12,
                Foreground = Secondary,
            };
            Grid.SetColumn(chevron, 3);
            grid.Children.Add(label);
            grid.Children.Add(count);
            grid.Children.Add(chevron);
            // The accessible name carries both title and count, for example a count of 42 is read
            // after the title.
            return RowButton(grid, "new-chat-project-all",
                $"{layout.AllTitle}, {layout.AllCount}", ShowAll);
        }

        /// <summary>
        /// Swaps the sheet into the listing; OnAll is what makes Cancel step back instead of
        /// closing.
        /// </summary>
        private void ShowAll()
        {
            OnAll = true;
            var stack = new StackPanel { Spacing = 6 };
            var back = new Button
            {
                Content = new FontIcon { Glyph = "\uE72B", FontSize = 14 },
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
            };
            AutomationProperties.SetName(back, "Back");
            back.Click += (_, _) => Back();
            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            title.Children.Add(back);
            title.Children.Add(new TextBlock
            {
                Text = NewChatText.AllTitle(_model.Projects),
                Style = HeadingStyle(),
                VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(title);
            // A fresh search box each time, so the listing opens with an empty query.
            _search = new TextBox
            {
                PlaceholderText = NewChatText.SearchPlaceholder(_model.Projects),
                IsSpellCheckEnabled = false,
            };
            AutomationProperties.SetAutomationId(_search, "new-chat-all-search");
            // Every keystroke rebuilds the rows through the model's filter.
            _search.TextChanged += (_, _) => DrawAll();
            stack.Children.Add(_search);
            (_allRows.Parent as Panel)?.Children.Remove(_allRows);
            stack.Children.Add(_allRows);
            DrawAll();
            _scroll.Content = stack;
            // The caret goes to the box — typing is why the listing exists.
            _search.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Rebuilds the listing for the current query. The project part is drawn when there are
        /// projects or no folders, so an empty result still ends with the footer. The footer
        /// appears once: after projects when no folders matched, else after folders. Example: 0
        /// projects and 2 folders gives only the Folders heading, two rows and the footer.
        /// </summary>
        private void DrawAll()
        {
            _allRows.Children.Clear();
            // With no search box the query is empty.
            var (projects, folders, shortened) = _model.All(_search?.Text ?? "");
            var anyFolders = _model.Projects.Any(p => p.IsFolder);
            if (projects.Count > 0 || folders.Count == 0)
            {
                // The Projects heading shows only when some folder exists at all, since otherwise
                // there is nothing to tell the projects apart from.
                if (anyFolders && projects.Count > 0)
                {
                    _allRows.Children.Add(Heading("Projects"));
                }

                foreach (var p in projects)
                {
                    _allRows.Children.Add(Row(p, NewChatText.AllRowId(p.Entry), 2));
                }

                // The model's note, when given, is shown right after the project rows.
                if (shortened != null)
                {
                    _allRows.Children.Add(new TextBlock
                    {
                        Text = shortened,
                        Foreground = Secondary,
                        Margin = new(8, 6, 0, 6),
                    });
                }

                if (folders.Count == 0)
                {
                    _allRows.Children.Add(Footer());
                }
            }

            if (folders.Count > 0)
            {
                _allRows.Children.Add(Heading("Folders"));
                foreach (var f in folders)
                {
                    _allRows.Children.Add(Row(f, NewChatText.AllRowId(f.Entry), 2));
                }

                _allRows.Children.Add(Footer());
            }
        }

        /// <summary>
        /// Names the bot held in the model when the footer is drawn.
        /// </summary>
        private TextBlock Footer() => new()
        {
            Text = NewChatText.StartsWith(_model.BotName),
            FontSize = 12,
            Foreground = Secondary,
            Margin = new(8, 4, 0, 0),
        };

        /// <summary>Returns from the listing to the arranging.</summary>
        public void Back()
        {
            // Dropping the search box means DrawAll reads an empty query until the listing is
            // opened again.
            OnAll = false;
            _search = null;
            _scroll.Content = _first;
        }
    }

    /// <summary>Lays the bot pills out in rows that wrap, no chrome.</summary>
    private sealed class WrapPills : Panel
    {
        /// <summary>
        /// Horizontal gap between pills and vertical gap between rows.
        /// </summary>
        private const double Gap = 8;

        /// <summary>
        /// Each pill is measured at the full width with unbounded height; a pill starts a new row
        /// only if it isn't first in its row and would overrun. Example: width 300, pills 120 wide
        /// and 28 high: 0 to 128, 128 to 256, then 256+120 exceeds 300 so the third wraps to y 36,
        /// giving width 248 and height 64.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            double x = 0, y = 0, rowH = 0, width = 0;
            foreach (var child in Children)
            {
                child.Measure(new Size(available.Width, double.PositiveInfinity));
                var s = child.DesiredSize;
                if (x > 0 && x + s.Width > available.Width)
                {
                    y += rowH + Gap;
                    x = 0;
                    rowH = 0;
                }

                x += s.Width + Gap;
                rowH = WinMath.Max(rowH, s.Height);
                // Subtracting the trailing gap means the widest row is measured without it.
                width = WinMath.Max(width, x - Gap);
            }

            // With unbounded width the natural width is returned, otherwise it is clamped; a pill
            // wider than the space still sits alone on its own row.
            return new Size(double.IsInfinity(available.Width) ? width : WinMath.Min(width, available.Width), y + rowH);
        }

        /// <summary>
        /// Repeats the measure pass's wrap rule against the final width, so rows come out the same
        /// when the final width equals the measured one.
        /// </summary>
        protected override Size ArrangeOverride(Size final)
        {
            double x = 0, y = 0, rowH = 0;
            foreach (var child in Children)
            {
                var s = child.DesiredSize;
                if (x > 0 && x + s.Width > final.Width)
                {
                    y += rowH + Gap;
                    x = 0;
                    rowH = 0;
                }

                child.Arrange(new Rect(x, y, s.Width, s.Height));
                x += s.Width + Gap;
                rowH = WinMath.Max(rowH, s.Height);
            }

            return final;
        }
    }
}
