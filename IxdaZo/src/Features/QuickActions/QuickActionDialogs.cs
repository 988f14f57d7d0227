/*
 * Builds two modal dialogs for shortcut tiles: a searchable picker that returns the chosen
 * QuickActionChoice, and a setup sheet that edits a QuickTile record. In the setup sheet, one
 * local `tile` variable is replaced through `with` expressions by every control's handler. Most
 * handlers then call UpdateDialog, which enables the primary button only while
 * QuickTileDraft.CanSave accepts the tile. The Name box follows whatever the user picks until the
 * user types a name, and the `following` flag marks writes made by code so they don't count as
 * typing. A QuickActionSetupDraft receives the tile on every close, can refuse a failed save, and
 * runs the show and discard callbacks.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Kanban;
using Taltedex.Core.QuickActions;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using static IxdaZo.Features.Kanban.PageKit;
namespace IxdaZo.Features.QuickActions;

/// <summary>
/// Stateless helpers: each call builds its own controls, and all state lives in locals and closures
/// of that call.
/// </summary>
static class QuickActionDialogs
{
    /// <summary>
    /// Key is what gets stored in QuickTile.Symbol and Title is what the picker shows. The icon
    /// picker adds items in this array's order, so its SelectedIndex indexes this array directly in
    /// both directions.
    /// </summary>
    static readonly (string Key, string Title)[] IconChoices =
    [
        ("square.and.pencil", "Compose"), ("mic.fill", "Microphone"), ("waveform", "Waveform"),
        ("paperplane.fill", "Send"), ("bubble.left.fill", "Chat"), ("bubble.left.and.bubble.right.fill", "Group Chat"),
        ("checklist", "Checklist"), ("bolt.fill", "Bolt"), ("magnifyingglass", "Search"),
        ("sparkles", "Sparkles"), ("star.fill", "Star"), ("heart.fill", "Heart"),
        ("house.fill", "Home"), ("briefcase.fill", "Work"), ("sun.max.fill", "Sun"),
        ("chart.bar.fill", "Chart"), ("globe", "Web"), ("link", "Link"),
        ("folder.fill", "Folder"), ("apple.terminal.fill", "Terminal"),
        ("chevron.left.forwardslash.chevron.right", "Code"), ("list.bullet.rectangle.fill", "Routine"),
        ("text.quote", "Prompt"), ("command", "Command"), ("target", "Goal"),
        ("bell.badge.fill", "Alert"), ("clock.fill", "Clock"), ("rectangle.3.group.fill", "Dashboard"),
    ];
    /// <summary>
    /// Everything a guided setup needs, as named value lists.
    /// </summary>
    public sealed record SetupContext(
        IReadOnlyList<(string Id, string Name)>? Projects = null,
        IReadOnlyList<(string Key, string Name)>? Rooms = null,
        IReadOnlyList<(string BotId, string SessionId, string Title)>? Sessions = null,
        IReadOnlyList<(string Id, string Name)>? Goals = null,
        IReadOnlyList<(string Key, string Name)>? TaskViews = null,
        IReadOnlyList<(string Id, string Name)>? Boards = null,
        IReadOnlyList<(string Id, string Name)>? DashboardPages = null,
        IReadOnlyList<(string Slug, string Name, string Route)>? Pages = null,
        IReadOnlyList<(string Id, string Name)>? Pins = null,
        IReadOnlyList<SavedPrompt>? Prompts = null,
        IReadOnlyList<string>? FavoriteCommands = null);

    /// <summary>
    /// Lets the user pick an action, widget, or page to add. <paramref name="tileStore"/>
    /// shows live dashboard widgets as themselves in the picker.
    /// </summary>
    public static async Task<QuickActionChoice?> ChooseAsync(
        XamlRoot root,
        IReadOnlyList<QuickActionChoice> pages,
        IReadOnlyList<QuickActionChoice>? dashboardTiles = null,
        FavoriteTiles? tileStore = null)
    {
        // Stays null unless a row button is clicked, so Cancel or any other way of closing returns
        // null.
        QuickActionChoice? picked = null;
        // There is no primary button, so the only way to pick something is a row button, which
        // sets `picked` and hides the dialog.
        var dialog = new ContentDialog { Title = "Add Action", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close };
        var search = new TextBox { PlaceholderText = "Search actions, widgets, and pages" };
        AutomationProperties.SetName(search, "Search actions and pages");
        AutomationProperties.SetAutomationId(search, "quick-actions.add.search");
        var list = new StackPanel { Spacing = 4 };
        // Each keystroke throws the whole list away and rebuilds it from the current query.
        search.TextChanged += (_, _) => Rebuild();
        // The first fill runs with an empty query, so the dialog opens showing every group.
        Rebuild();
        var panel = new StackPanel { Spacing = 8, MinWidth = 380 };
        panel.Children.Add(search);
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 480 });
        dialog.Content = panel;
        // The dialog result is ignored; `picked` alone carries the outcome.
        await ShowAsync(root, dialog);
        return picked;

        // Clears and recreates every heading and row for the current text, using the Windows tile
        // rules to decide which choices appear.
        void Rebuild()
        {
            list.Children.Clear();
            var groups = QuickActionChoice.AllGroups(pages, dashboardTiles, search.Text, QuickTileRules.Windows);
            // With no group left, a single message is shown, built from the trimmed query.
            if (groups.Count == 0)
            {
                list.Children.Add(Text(QuickActionChoice.NoMatch(search.Text.Trim()), 13, false, Secondary, true));
                return;
            }
            foreach (var (heading, items) in groups)
            {
                list.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 2) });
                foreach (var choice in items)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                    // A dashboard choice whose pin still resolves in the tile store is drawn with
                    // its real thumbnail. Any other choice gets a generic badge in its kind's
                    // default tint, and the choice's own symbol, if it has one, overrides the
                    // default glyph.
                    if (choice.Kind == QuickTileKind.DashboardTile && choice.PinId is { } pinId
                        && tileStore?.Pin(pinId) is { } pin)
                        row.Children.Add(FavoriteTiles.BuildThumb(pin, tileStore));
                    else
                    {
                        var look = QuickTileKinds.DefaultLook(choice.Kind);
                        row.Children.Add(new Border
                        {
                            Width = 28, Height = 28, CornerRadius = new CornerRadius(6),
                            Background = QuickActionsPage.TileBrush(look.color),
                            Child = new FontIcon { Glyph = QuickActionsPage.Glyph(choice.Symbol ?? look.symbol),
                                FontSize = 14, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White) }
                        });
                    }
                    // Title above a smaller secondary detail line.
                    var labels = new StackPanel();
                    labels.Children.Add(new TextBlock { Text = choice.Title });
                    labels.Children.Add(new TextBlock { Text = choice.Detail, FontSize = 12, Foreground = Secondary });
                    row.Children.Add(labels);
                    // The whole row is one button, so its accessible name joins title and detail,
                    // and its automation id embeds the choice id.
                    var row_button = new Button { Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left };
                    AutomationProperties.SetName(row_button, choice.Title + ", " + choice.Detail);
                    AutomationProperties.SetAutomationId(row_button, "quick-actions.add." + choice.Id);
                    // A foreach variable is fresh on each pass, so each button captures its own
                    // choice. Hide ends the awaited ShowAsync, which then returns the picked
                    // choice.
                    row_button.Click += (_, _) => { picked = choice; dialog.Hide(); };
                    list.Children.Add(row_button);
                }
            }
        }
    }

    /// <summary>
    /// Only adds the control to the list. Every control in that list later has its focus tracked,
    /// so it can be refocused when the sheet shows again.
    /// </summary>
    static void TrackField(List<Control> list, Control field) => list.Add(field);

    /// <summary>
    /// Returns whatever draft.RunAsync yields. `start` is only read; all edits go into a local copy
    /// that a `with` expression replaces on every change.
    /// </summary>
    public static async Task<QuickTile?> SetUpAsync(
        XamlRoot root,
        QuickTile start,
        bool isNew,
        IReadOnlyList<(string Id, string Name)> bots,
        IReadOnlyList<(string Id, string Name)>? jobs = null,
        SetupContext? context = null)
    {
        // Every handler below captures this one variable, so each handler sees the latest tile
        // that any other handler produced.
        var tile = start;
        // Taken once from the starting tile and used to decide which kind-specific fields are
        // built.
        var known = tile.Known;
        // When editing an existing tile, the name counts as chosen by the user from the start, so
        // picks never rename it. A new tile's name follows picks until the user types.
        var nameTouched = !isNew;
        // True only while code writes into the Name box, so the box's TextChanged handler doesn't
        // mistake that write for typing.
        var following = false;
        // The Name box is built after all kind-specific fields, so it sits below them; handlers
        // declared earlier must check it for null.
        TextBox? nameBox = null;
        var dialog = new ContentDialog
        {
            Title = isNew ? "Set Up" : "Edit Action",
            PrimaryButtonText = isNew ? "Add" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        AutomationProperties.SetAutomationId(dialog, "quick-actions.setup-sheet");
        var panel = new StackPanel { Spacing = 12, MinWidth = 380 };
        var fields = new List<Control>();
        // These two kinds get a bot picker with a leading empty entry even when the kind itself
        // doesn't require a bot.
        var asksGreeting = known is QuickTileKind.AddTask or QuickTileKind.OpenFolder;
        // The bot picker appears when the kind needs a bot or takes the optional greeting bot.
        if (known is { } k && (QuickTileKinds.NeedsBot(k) || asksGreeting))
        {
            var picker = new ComboBox
            {
                Header = k == QuickTileKind.AddTask ? "Task For"
                    : k == QuickTileKind.OpenFolder ? "Bot (Optional)" : "Bot",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetAutomationId(picker, "quick.setup.bot");
            // Parallel to the picker's items: item i stands for ids[i], and a leading null entry
            // exists only when asksGreeting is true.
            var ids = new List<string?>();
            if (asksGreeting)
            {
                picker.Items.Add(k == QuickTileKind.OpenFolder ? "Default" : "None");
                ids.Add(null);
            }
            foreach (var (id, name) in bots) { picker.Items.Add(name); ids.Add(id); }
            // IndexOf also finds null. A tile with no bot on a greeting kind matches the leading
            // null entry at 0.
            var index = ids.IndexOf(tile.Bot);
            // Nothing matched, the kind needs a bot, and bots exist, so the first bot becomes the
            // default.
            if (index < 0 && QuickTileKinds.NeedsBot(k) && bots.Count > 0)
            {
                // This is 1 when the null entry comes first and 0 otherwise.
                index = ids.IndexOf(bots[0].Id);
                // Talking with a bot needs to know which one, so the setup
                // picks the first bot rather than waiting to be asked later.
                var nameless = (k is QuickTileKind.OpenChat or QuickTileKind.BotCard)
                    && (tile.Name is "Open Chat" or "Bot Card" || string.IsNullOrEmpty(tile.Name));
                // A chat tile still carrying a placeholder name, such as "Open Chat", "Bot Card"
                // or empty, takes the bot's name. Any other name stays.
                var assumed = nameless ? bots[0].Name : tile.Name;
                tile = tile with { Bot = bots[0].Id, BotName = bots[0].Name, Name = assumed! };
            }
            // On greeting kinds an unmatched bot falls back to the "None" or "Default" entry.
            if (index < 0 && asksGreeting) index = 0;
            // The index is set before SelectionChanged is attached, so this initial selection runs
            // no handler.
            picker.SelectedIndex = index;
            picker.SelectionChanged += (_, _) =>
            {
                var i = picker.SelectedIndex;
                // An index outside ids, such as -1, means no bot.
                var id = i >= 0 && i < ids.Count ? ids[i] : null;
                // A non-null id came from `bots`, so First always finds it.
                var name = id is null ? null : bots.First(c => c.Id == id).Name;
                // On chat kinds the name follows the bot while it still equals the previous bot's
                // name or a placeholder. Example: name "Ada" with BotName "Ada", then picking
                // "Max", gives name "Max"; a name like "Morning" stays.
                var assumedName = (k is QuickTileKind.OpenChat or QuickTileKind.BotCard)
                    && (tile.Name == (tile.BotName ?? "") || tile.Name is "Open Chat" or "Bot Card")
                    && name is not null;
                tile = tile with { Bot = id, BotName = name, Name = assumedName ? name! : tile.Name };
                // Mirrors the new name into the box under the `following` flag, so the write isn't
                // counted as typing.
                if (assumedName && nameBox is not null && nameBox.Text != tile.Name) { following = true; nameBox.Text = tile.Name; following = false; }
                UpdateDialog();
            };
            panel.Children.Add(picker);
            fields.Add(picker);
        }
        if (tile.Known == QuickTileKind.NewChat)
        {
            var projects = context?.Projects;
            // With no projects, no project field is built and the tile's project is left as it
            // was.
            if (projects is { Count: > 0 })
            {
                var projPicker = new ComboBox
                {
                    Header = "Project (Optional)",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                AutomationProperties.SetAutomationId(projPicker, "quick.setup.project");
                // Parallel to the items: index 0 is "None" with a null key.
                var keys = new List<string?> { null };
                projPicker.Items.Add("None");
                foreach (var (key, name) in projects) { keys.Add(key); projPicker.Items.Add(name); }
                var idx = keys.IndexOf(tile.Project);
                // An unknown or null project shows "None".
                projPicker.SelectedIndex = idx >= 0 ? idx : 0;
                projPicker.SelectionChanged += (_, _) =>
                {
                    var i = projPicker.SelectedIndex;
                    var key = i >= 0 && i < keys.Count ? keys[i] : null;
                    // A non-null key came from `projects`, so First always finds it.
                    var name = key is null ? null : projects.First(p => p.Id == key).Name;
                    tile = tile with { Project = key, ProjectName = name };
                    UpdateDialog();
                };
                panel.Children.Add(projPicker);
                TrackField(fields, projPicker);
            }
        }
        if (known == QuickTileKind.SavedPrompt)
        {
            var prompts = context?.Prompts;
            if (prompts is { Count: > 0 })
            {
                // Built only when saved prompts exist. Its SelectionChanged handler is attached
                // further down, once the message box exists.
                var pp = new ComboBox
                {
                    Header = "Saved Prompt",
                    PlaceholderText = "Choose a saved prompt",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                AutomationProperties.SetAutomationId(pp, "quick.setup.prompt");
                foreach (var p in prompts) pp.Items.Add(p.DisplayTitle);
                // Matches the string form of each prompt's Id against the tile's PromptId.
                var idx = prompts.ToList().FindIndex(p => p.Id.ToString() == tile.PromptId);
                // A new tile with no message and no matching prompt is filled from the first
                // prompt: id, text and display title as name.
                if (idx < 0 && isNew && string.IsNullOrEmpty(tile.Message) && prompts.Count > 0)
                {
                    idx = 0;
                    var p = prompts[0];
                    tile = tile with { PromptId = p.Id.ToString(), Message = p.Text, Name = p.DisplayTitle };
                }
                // This may stay -1 when the tile's prompt is no longer listed, so the picker shows
                // its placeholder.
                pp.SelectedIndex = idx;
                panel.Children.Add(pp);
                TrackField(fields, pp);
                // The list is stored in Tag so the message block below can find it again through
                // the picker.
                pp.Tag = prompts;
            }
        }
        if (known is QuickTileKind.NewChat or QuickTileKind.Send or QuickTileKind.SavedPrompt)
        {
            // For text and saved-prompt tiles the switch means open the chat; for project tiles it
            // means send the message.
            var opensChat = known is QuickTileKind.Send or QuickTileKind.SavedPrompt;
            var words = new TextBox
            {
                Header = known == QuickTileKind.SavedPrompt ? "Prompt Text" : "Message",
                PlaceholderText = known == QuickTileKind.NewChat ? "First Message (Optional)" : "Message",
                AcceptsReturn = true,
                Text = tile.Message ?? "",
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64,
            };
            AutomationProperties.SetAutomationId(words, "quick.setup.message");
            // Message always holds the text as passed through QuickActionSetupDraft.Words, never
            // the raw box text.
            words.TextChanged += (_, _) => { tile = tile with { Message = QuickActionSetupDraft.Words(words.Text) }; UpdateDialog(); };
            panel.Children.Add(words);
            fields.Add(words);
            if (known == QuickTileKind.SavedPrompt)
            {
                // Finds the prompt picker among the panel's ComboBoxes by its automation id.
                var pp = panel.Children.OfType<ComboBox>()
                    .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "quick.setup.prompt");
                if (pp?.Tag is IReadOnlyList<SavedPrompt> promptsList)
                    pp.SelectionChanged += (_, _) =>
                    {
                        if (pp.SelectedIndex < 0 || pp.SelectedIndex >= promptsList.Count) return;
                        var p = promptsList[pp.SelectedIndex];
                        tile = tile with { PromptId = p.Id.ToString(), Message = p.Text };
                        // Writing the box fires its TextChanged handler, which passes Message
                        // through Words again.
                        words.Text = p.Text;
                        // The name follows the prompt's title unless the user has typed a name.
                        TrackNamedFollow(p.DisplayTitle);
                        UpdateDialog();
                    };
            }
            var flag = new ToggleSwitch
            {
                Header = opensChat ? "Open the Chat" : "Send It",
                IsOn = tile.Flag ?? !opensChat,
            };
            AutomationProperties.SetAutomationId(flag, opensChat ? "quick.setup.open" : "quick.setup.send");
            flag.Toggled += (_, _) => tile = tile with { Flag = flag.IsOn };
            panel.Children.Add(flag);
            fields.Add(flag);
        }
        if (known == QuickTileKind.QuickAsk)
        {
            var open = new ToggleSwitch
            {
                Header = "Default to Open the Chat",
                IsOn = tile.Flag ?? true,
            };
            AutomationProperties.SetAutomationId(open, "quick.setup.quickask-open");
            open.Toggled += (_, _) => tile = tile with { Flag = open.IsOn };
            panel.Children.Add(open);
            TrackField(fields, open);
        }
        if (known == QuickTileKind.SlashCommand)
        {
            var cmdBox = new TextBox
            {
                Header = "Slash Command",
                PlaceholderText = "/status",
                Text = tile.Command ?? "",
            };
            AutomationProperties.SetAutomationId(cmdBox, "quick.setup.command");
            // Command holds the normalized text, and the name follows it while it is non-blank and
            // the user hasn't typed a name.
            cmdBox.TextChanged += (_, _) => { tile = tile with { Command = QuickActionSetupDraft.NormalizeCommand(cmdBox.Text) }; if (!string.IsNullOrWhiteSpace(tile.Command)) TrackNamedFollow(tile.Command); UpdateDialog(); };
            var favs = context?.FavoriteCommands;
            if (favs is { Count: > 0 })
            {
                var favPicker = new ComboBox
                {
                    Header = "Favorite Commands",
                    PlaceholderText = "Pick a starred command",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                foreach (var f in favs) favPicker.Items.Add(f);
                // Choosing a favorite writes its text into the command box, so that box's
                // TextChanged handler does the tile and name update.
                favPicker.SelectionChanged += (_, _) =>
                {
                    if (favPicker.SelectedIndex >= 0 && favPicker.SelectedIndex < favs.Count)
                        cmdBox.Text = favs[favPicker.SelectedIndex];
                };
                // Added to the panel before the command box, so the favorites list shows above it.
                panel.Children.Add(favPicker);
                TrackField(fields, favPicker);
            }
            panel.Children.Add(cmdBox);
            TrackField(fields, cmdBox);
        }
        if (known is QuickTileKind.RunJob or QuickTileKind.JobCard)
        {
            // The run-now kind gets a leading "Upcoming Jobs (Overview)" entry whose job id is
            // null.
            var overview = known == QuickTileKind.JobCard;
            // A null job list counts as empty. QuickTileRun.JobChoices decides what the picker
            // offers for this tile.
            var choices = QuickTileRun.JobChoices(tile, (IEnumerable<(string Id, string Name)>)(jobs ?? Array.Empty<(string, string)>()));
            // A new background-job tile with no job starts on the first choice. The current
            // nameTouched state is passed along.
            if (isNew && !overview && string.IsNullOrEmpty(tile.Job) && choices.Count > 0)
                tile = QuickTileRun.PickJob(tile, choices[0].Key, choices, nameTouched);
            var picker = new ComboBox { Header = "Job", PlaceholderText = "Choose", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(picker, "quick.setup.job");
            var keys = new List<string?>();
            if (overview) { picker.Items.Add("Upcoming Jobs (Overview)"); keys.Add(null); }
            foreach (var (id, name) in choices) { picker.Items.Add(name); keys.Add(id); }
            var chosenIndex = keys.IndexOf(tile.Job);
            // With no match, run-now tiles show the overview entry and background-job tiles show
            // the placeholder.
            picker.SelectedIndex = chosenIndex >= 0 ? chosenIndex : (overview ? 0 : -1);
            picker.SelectionChanged += (_, _) =>
            {
                var i = picker.SelectedIndex;
                var id = i >= 0 && i < keys.Count ? keys[i] : null;
                tile = QuickTileRun.PickJob(tile, id, choices, nameTouched);
                // Whatever name PickJob returns is mirrored into the box under the `following`
                // flag.
                if (nameBox is not null && nameBox.Text != tile.Name) { following = true; nameBox.Text = tile.Name; following = false; }
                UpdateDialog();
            };
            panel.Children.Add(picker);
            fields.Add(picker);
            // With no jobs and no overview entry, the picker would be empty, so a hint is shown
            // instead.
            if (choices.Count == 0 && !overview)
                panel.Children.Add(Text("Open Jobs once, and its jobs are listed here.", 12, false, Secondary, true));
        }
        if (known == QuickTileKind.Tasks)
        {
            // Without task views from the context, these four built-in views are offered.
            var views = context?.TaskViews is { Count: > 0 } tv ? (IReadOnlyList<(string Id, string Name)>)tv
                : new (string, string)[] { ("today", "Today"), ("upcoming", "Upcoming"), ("inbox", "Inbox"), ("bots", "Bots") };
            var picker = new ComboBox { Header = "Tasks View", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(picker, "quick.setup.taskview");
            foreach (var (_, name) in views) picker.Items.Add(name);
            // An empty view selects "Today" in the picker, but the tile only changes when the user
            // picks a view.
            var cur = string.IsNullOrEmpty(tile.TaskView) ? "today" : tile.TaskView;
            var chosen = views.ToList().FindIndex(v => v.Id == cur);
            picker.SelectedIndex = chosen >= 0 ? chosen : 0;
            picker.SelectionChanged += (_, _) =>
            {
                var i = picker.SelectedIndex;
                if (i < 0 || i >= views.Count) return;
                tile = tile with { TaskView = views[i].Id, TaskViewName = views[i].Name };
                TrackNamedFollow(views[i].Name); UpdateDialog();
            };
            panel.Children.Add(picker);
            TrackField(fields, picker);
        }
        if (known == QuickTileKind.Goal)
        {
            // A missing list counts as empty: the picker stays empty and a hint is added below it.
            var goals = context?.Goals ?? Array.Empty<(string, string)>();
            var picker = new ComboBox { Header = "Goal", PlaceholderText = "Choose a goal", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(picker, "quick.setup.goal");
            foreach (var (_, name) in goals) picker.Items.Add(name);
            var chosen = goals.ToList().FindIndex(g => g.Id == tile.GoalId);
            // A new tile with no matching goal takes the first goal as both its target and its
            // name.
            if (chosen < 0 && isNew && goals.Count > 0) { chosen = 0; tile = tile with { GoalId = goals[0].Id, GoalName = goals[0].Name, Name = goals[0].Name }; }
            // This can be -1 when an edited tile's goal is gone, which leaves the placeholder
            // showing.
            picker.SelectedIndex = chosen;
            picker.SelectionChanged += (_, _) => { var i = picker.SelectedIndex; if (i < 0 || i >= goals.Count) return; tile = tile with { GoalId = goals[i].Id, GoalName = goals[i].Name }; TrackNamedFollow(goals[i].Name); UpdateDialog(); };
            panel.Children.Add(picker);
            TrackField(fields, picker);
            if (goals.Count == 0) panel.Children.Add(Text("Create a goal in Tasks, and it will appear here.", 12, false, Secondary, true));
        }
        if (known == QuickTileKind.GroupChat)
        {
            // Same pattern as goals: a new tile takes the first room and its name, and an empty
            // list shows a hint.
            var rooms = context?.Rooms ?? Array.Empty<(string, string)>();
            var picker = new ComboBox { Header = "Group Chat", PlaceholderText = "Choose a group chat", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(picker, "quick.setup.room");
            foreach (var (_, name) in rooms) picker.Items.Add(name);
            var chosen = rooms.ToList().FindIndex(r => r.Key == tile.RoomKey);
            if (chosen < 0 && isNew && rooms.Count > 0) { chosen = 0; tile = tile with { RoomKey = rooms[0].Key, RoomName = rooms[0].Name, Name = rooms[0].Name }; }
            picker.SelectedIndex = chosen;
            picker.SelectionChanged += (_, _) => { var i = picker.SelectedIndex; if (i < 0 || i >= rooms.Count) return; tile = tile with { RoomKey = rooms[i].Key, RoomName = rooms[i].Name }; TrackNamedFollow(rooms[i].Name); UpdateDialog(); };
            panel.Children.Add(picker);
            TrackField(fields, picker);
            if (rooms.Count == 0) panel.Children.Add(Text("Start a group chat first to pin it here.", 12, false, Secondary, true));
        }
        if (known == QuickTileKind.ChatSession)
        {
            // Each session carries its bot, so picking a chat also sets the tile's bot.
            var sessions = context?.Sessions ?? Array.Empty<(string, string, string)>();
            var picker = new ComboBox { Header = "Chat", PlaceholderText = "Choose a chat", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(picker, "quick.setup.session");
            foreach (var (_, _, title) in sessions) picker.Items.Add(title);
            var chosen = sessions.ToList().FindIndex(s => s.SessionId == tile.SessionId);
            // A new tile takes the first chat's bot, session, title and name.
            if (chosen < 0 && isNew && sessions.Count > 0) { chosen = 0; var s = sessions[0]; tile = tile with { Bot = s.BotId, BotName = bots.FirstOrDefault(c => c.Id == s.BotId).Name, SessionId = s.SessionId, SessionTitle = s.Title, Name = s.Title }; }
            picker.SelectedIndex = chosen;
            // FirstOrDefault on a tuple list gives a default tuple when the bot is missing, so
            // BotName becomes null.
            picker.SelectionChanged += (_, _) => { var i = picker.SelectedIndex; if (i < 0 || i >= sessions.Count) return; var session = sessions[i]; var name = bots.FirstOrDefault(c => c.Id == session.BotId).Name; tile = tile with { Bot = session.BotId, BotName = name, SessionId = session.SessionId, SessionTitle = session.Title }; TrackNamedFollow(session.Title); UpdateDialog(); };
            panel.Children.Add(picker);
            TrackField(fields, picker);
        }
        if (known == QuickTileKind.KanbanQuick)
        {
            var boards = context?.Boards ?? Array.Empty<(string, string)>();
            var boardPicker = new ComboBox { Header = "Board", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(boardPicker, "quick.setup.board");
            // Parallel to the items: index 0 is "Current Board" with a null slug.
            var slugs = new List<string?> { null };
            boardPicker.Items.Add("Current Board");
            foreach (var (slug, name) in boards) { slugs.Add(slug); boardPicker.Items.Add(name); }
            var chosenBoardIndex = slugs.IndexOf(tile.BoardSlug);
            boardPicker.SelectedIndex = chosenBoardIndex >= 0 ? chosenBoardIndex : 0;
            // A board's Id is used as its slug. The name follows only a specific board, never
            // "Current Board".
            boardPicker.SelectionChanged += (_, _) => { var i = boardPicker.SelectedIndex; var slug = i >= 0 && i < slugs.Count ? slugs[i] : null; var name = slug is null ? null : boards.FirstOrDefault(c => c.Id == slug).Name; tile = tile with { BoardSlug = slug, BoardName = name }; if (name is not null) TrackNamedFollow(name); UpdateDialog(); };
            panel.Children.Add(boardPicker);
            TrackField(fields, boardPicker);
            var colPicker = new ComboBox { Header = "Column Filter", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(colPicker, "quick.setup.column");
            // Index 0, "All Columns", stores a null ColumnStatus. The remaining entries follow
            // KanbanModel.StatusOrder with their labels.
            var colKeys = new List<string?> { null };
            colPicker.Items.Add("All Columns");
            foreach (var all in KanbanModel.StatusOrder)
            {
                colKeys.Add(all);
                colPicker.Items.Add(KanbanModel.Label(all));
            }
            var chosenColIndex = colKeys.IndexOf(tile.ColumnStatus);
            colPicker.SelectedIndex = chosenColIndex >= 0 ? chosenColIndex : 0;
            colPicker.SelectionChanged += (_, _) => { var i = colPicker.SelectedIndex; tile = tile with { ColumnStatus = i < 0 || i >= colKeys.Count ? null : colKeys[i] }; UpdateDialog(); };
            panel.Children.Add(colPicker);
            TrackField(fields, colPicker);
        }
        if (known == QuickTileKind.UsageWindow)
        {
            var periodPicker = new ComboBox { Header = "Period", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(periodPicker, "quick.setup.days");
            // A missing Days value counts as 7, and a value not listed selects the first entry.
            // Example: Days 30 selects index 1, "Last 30 Days".
            var periods = new[] { 7, 30, 90 };
            foreach (var days in periods) periodPicker.Items.Add($"Last {days} Days");
            var idx = Array.IndexOf(periods, tile.Days ?? 7);
            periodPicker.SelectedIndex = idx >= 0 ? idx : 0;
            // This handler only sets Days and never calls UpdateDialog.
            periodPicker.SelectionChanged += (_, _) => { if (periodPicker.SelectedIndex >= 0) tile = tile with { Days = periods[periodPicker.SelectedIndex] }; };
            panel.Children.Add(periodPicker);
            TrackField(fields, periodPicker);
        }
        if (known == QuickTileKind.DashboardWidget)
        {
            // Without pages from the context, a single "main" page is offered.
            var dashPages = context?.DashboardPages is { Count: > 0 } dp ? (IReadOnlyList<(string Id, string Name)>)dp : new (string, string)[] { ("main", "Main") };
            var dpPicker = new ComboBox { Header = "Dashboard Page", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(dpPicker, "quick.setup.dashpage");
            foreach (var (_, name) in dashPages) dpPicker.Items.Add(name);
            // A tile with no page id selects "main".
            var chosen = dashPages.ToList().FindIndex(p => p.Id == (tile.DashboardPageId ?? "main"));
            dpPicker.SelectedIndex = chosen >= 0 ? chosen : 0;
            dpPicker.SelectionChanged += (_, _) => { var i = dpPicker.SelectedIndex; if (i < 0 || i >= dashPages.Count) return; tile = tile with { DashboardPageId = dashPages[i].Id, DashboardPageName = dashPages[i].Name }; TrackNamedFollow(dashPages[i].Name); UpdateDialog(); };
            panel.Children.Add(dpPicker);
            TrackField(fields, dpPicker);
        }
        if (known == QuickTileKind.OpenFolder)
        {
            var folderBox = new TextBox
            {
                Header = "Folder Path",
                PlaceholderText = "/Users/me/Projects/site",
                Text = tile.FolderPath ?? "",
            };
            AutomationProperties.SetAutomationId(folderBox, "quick.setup.folder");
            folderBox.TextChanged += (_, _) =>
            {
                // The folder name is the last non-empty '/' segment of the trimmed path. Example:
                // "/Users/me/Projects/site/" gives "site". Text with no '/' is taken whole, and
                // empty text clears both path and name.
                var path = folderBox.Text.Trim();
                var last = path
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault();
                tile = tile with
                {
                    FolderPath = path.Length == 0 ? null : path,
                    FolderName = last,
                };
                // The name follows the folder name while it is non-empty and the user hasn't typed
                // a name.
                if (!string.IsNullOrEmpty(last))
                    TrackNamedFollow(last);
                UpdateDialog();
            };
            panel.Children.Add(folderBox);
            TrackField(fields, folderBox);
        }
        if (known == QuickTileKind.OpenWebAddress)
        {
            var urlBox = new TextBox
            {
                Header = "Web Address",
                PlaceholderText = "https://example.com",
                Text = tile.Url ?? "",
            };
            AutomationProperties.SetAutomationId(urlBox, "quick.setup.url");
            urlBox.TextChanged += (_, _) =>
            {
                // Blank text stores null; anything else is stored trimmed.
                tile = tile with
                {
                    Url = string.IsNullOrWhiteSpace(urlBox.Text) ? null : urlBox.Text.Trim(),
                };
                if (QuickTileRoute.NormalizedUrl(tile.Url)?.Host is { Length: > 0 } host)
                    TrackNamedFollow(host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                        ? host[4..] : host);
                UpdateDialog();
            };
            panel.Children.Add(urlBox);
            TrackField(fields, urlBox);
        }
        if (known == QuickTileKind.ActionRoutine)
        {
            // A mutable working list. The tile only ever receives copies of it.
            List<QuickRoutineStep> stepsList = [.. (tile.Steps ?? Array.Empty<QuickRoutineStep>())];
            var stepsPanel = new StackPanel { Spacing = 6 };
            var stepKindPicker = new ComboBox { Header = "Add Step", HorizontalAlignment = HorizontalAlignment.Stretch };
            // Copies the list into a new array on the tile, so later list edits never reach a tile
            // that has already been handed out.
            void SyncSteps()
            {
                tile = tile with { Steps = [.. stepsList] };
                UpdateDialog();
            }
            // Redraws every row. Each move or remove calls SyncSteps and then this, so the indexes
            // captured by buttons always match the list.
            void RebuildSteps()
            {
                stepsPanel.Children.Clear();
                if (stepsList.Count == 0)
                    stepsPanel.Children.Add(Text("Add one or more steps below. Background jobs and messages run first; the last page or chat opens at the end.", 12, false, Secondary, true));
                for (var i = 0; i < stepsList.Count; i++)
                {
                    // A `for` loop shares a single variable across passes, so each row's lambdas
                    // need this copy of the index.
                    var idx = i;
                    var step = stepsList[i];
                    var row = new Grid { ColumnSpacing = 6 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // A step recorded before names were saved still reads well.
                    var botName = step.BotName ?? bots.FirstOrDefault(c => c.Id == step.Bot).Name;
                    // The filled-in name is used only for the summary text; the stored step is
                    // left unchanged.
                    var withName = botName is null || step.BotName is not null
                        ? step
                        : step with { BotName = botName };
                    var idxText = new TextBlock { Text = $"{idx + 1}. {withName.Summary}", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                    row.Children.Add(idxText);
                    // Disabled on the first row, so idx - 1 is always valid when clicked. "Down"
                    // is disabled on the last row for the same reason.
                    var up = new Button { Content = new FontIcon { Glyph = "\uE74A", FontSize = 10 }, Padding = new Thickness(6, 4, 6, 4), IsEnabled = idx > 0 };
                    AutomationProperties.SetName(up, "Move Step Up");
                    // Swaps the step with its neighbour through tuple assignment.
                    up.Click += (_, _) => { (stepsList[idx - 1], stepsList[idx]) = (stepsList[idx], stepsList[idx - 1]); SyncSteps(); RebuildSteps(); };
                    Grid.SetColumn(up, 1);
                    row.Children.Add(up);
                    var down = new Button { Content = new FontIcon { Glyph = "\uE74B", FontSize = 10 }, Padding = new Thickness(6, 4, 6, 4), IsEnabled = idx < stepsList.Count - 1 };
                    AutomationProperties.SetName(down, "Move Step Down");
                    down.Click += (_, _) => { (stepsList[idx + 1], stepsList[idx]) = (stepsList[idx], stepsList[idx + 1]); SyncSteps(); RebuildSteps(); };
                    Grid.SetColumn(down, 2);
                    row.Children.Add(down);
                    var remove = new Button { Content = new FontIcon { Glyph = "\uE738", FontSize = 10 }, Padding = new Thickness(6, 4, 6, 4) };
                    AutomationProperties.SetName(remove, "Remove Step");
                    remove.Click += (_, _) => { stepsList.RemoveAt(idx); SyncSteps(); RebuildSteps(); };
                    Grid.SetColumn(remove, 3);
                    row.Children.Add(remove);
                    stepsPanel.Children.Add(row);
                }
            }
            // Picker items follow enum order, so SelectedIndex indexes this array directly.
            var allStepKinds = Enum.GetValues<QuickRoutineStepKind>();
            foreach (var kind in allStepKinds) stepKindPicker.Items.Add(QuickRoutineStepKinds.Title(kind));
            stepKindPicker.SelectedIndex = 0;
            var stepTargetBox = new TextBox { PlaceholderText = "Message or /command (when needed)" };
            var stepTargetPicker = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            var stepTargetValues = new List<(string Id, string Name)>();
            // Refills the target list for the chosen step kind and shows or hides the text box.
            // Kinds not listed below leave the list empty and the box as it was.
            void RebuildTargetPicker()
            {
                stepTargetPicker.Items.Clear();
                stepTargetValues.Clear();
                // Math.Max turns a -1 selection into the first kind.
                var kind = allStepKinds[Math.Max(0, stepKindPicker.SelectedIndex)];
                switch (kind)
                {
                    case QuickRoutineStepKind.RunJob:
                        foreach (var (id, name) in jobs ?? Array.Empty<(string, string)>())
                        { stepTargetValues.Add((id, name)); stepTargetPicker.Items.Add(name); }
                        stepTargetBox.Visibility = Visibility.Collapsed;
                        break;
                    case QuickRoutineStepKind.Send:
                    case QuickRoutineStepKind.SlashCommand:
                    case QuickRoutineStepKind.OpenChat:
                        foreach (var (id, name) in bots)
                        { stepTargetValues.Add((id, name)); stepTargetPicker.Items.Add(name); }
                        // A chat step only needs a bot. Message and command steps also show the
                        // box, with a placeholder that fits the kind.
                        stepTargetBox.Visibility = kind == QuickRoutineStepKind.OpenChat ? Visibility.Collapsed : Visibility.Visible;
                        stepTargetBox.PlaceholderText = kind == QuickRoutineStepKind.SlashCommand ? "/status" : "Message to send";
                        break;
                    case QuickRoutineStepKind.OpenPage:
                        foreach (var (slug, name, route) in context?.Pages ?? Array.Empty<(string, string, string)>())
                        { stepTargetValues.Add((slug, name)); stepTargetPicker.Items.Add(name); }
                        stepTargetBox.Visibility = Visibility.Collapsed;
                        break;
                    case QuickRoutineStepKind.OpenTile:
                        foreach (var (id, name) in context?.Pins ?? Array.Empty<(string, string)>())
                        { stepTargetValues.Add((id, name)); stepTargetPicker.Items.Add(name); }
                        stepTargetBox.Visibility = Visibility.Collapsed;
                        break;
                }
                // Preselects the first target, or clears the selection when the list is empty.
                stepTargetPicker.SelectedIndex = stepTargetValues.Count > 0 ? 0 : -1;
            }
            stepKindPicker.SelectionChanged += (_, _) => RebuildTargetPicker();
            RebuildTargetPicker();
            var addStepButton = new Button { Content = "Add Step", HorizontalAlignment = HorizontalAlignment.Left };
            addStepButton.Click += (_, _) =>
            {
                // The selected target, or null when nothing valid is selected.
                var kind = allStepKinds[Math.Max(0, stepKindPicker.SelectedIndex)];
                (string Id, string Name)? target = stepTargetPicker.SelectedIndex >= 0 && stepTargetPicker.SelectedIndex < stepTargetValues.Count
                    ? stepTargetValues[stepTargetPicker.SelectedIndex] : (((string, string)?)null);
                // A step is built only when its kind's needs are met: a target for every kind,
                // non-blank text for a message, and a normalized command for a slash command.
                // Otherwise the click does nothing.
                var newStep = kind switch
                {
                    QuickRoutineStepKind.RunJob when target is { } j => QuickRoutineStep.Create(kind)! with { Job = j.Id, JobName = j.Name },
                    QuickRoutineStepKind.Send when target is { } b && !string.IsNullOrWhiteSpace(stepTargetBox.Text) => QuickRoutineStep.Create(kind)! with { Bot = b.Id, BotName = b.Name, Message = stepTargetBox.Text.Trim() },
                    QuickRoutineStepKind.SlashCommand when target is { } b && QuickActionSetupDraft.NormalizeCommand(stepTargetBox.Text) is { } command => QuickRoutineStep.Create(kind)! with { Bot = b.Id, BotName = b.Name, Command = command },
                    QuickRoutineStepKind.OpenPage when target is { } p => QuickRoutineStep.Create(kind)! with { Page = p.Id, PageName = p.Name },
                    QuickRoutineStepKind.OpenChat when target is { } b => QuickRoutineStep.Create(kind)! with { Bot = b.Id, BotName = b.Name },
                    QuickRoutineStepKind.OpenTile when target is { } p => QuickRoutineStep.Create(kind)! with { Pin = p.Id, PinName = p.Name },
                    _ => null,
                };
                if (newStep is null) return;
                stepsList.Add(newStep);
                // Clears the text box so the next step starts empty.
                stepTargetBox.Text = "";
                SyncSteps();
                RebuildSteps();
            };
            RebuildSteps();
            panel.Children.Add(new TextBlock { Text = "Steps", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(stepsPanel);
            panel.Children.Add(stepKindPicker);
            panel.Children.Add(stepTargetPicker);
            panel.Children.Add(stepTargetBox);
            panel.Children.Add(addStepButton);
            // Only the kind picker and the text box are tracked for refocusing when the sheet
            // shows again.
            TrackField(fields, stepKindPicker);
            TrackField(fields, stepTargetBox);
        }
        // Built last, so its starting text already carries any default name set above, such as the
        // first bot, prompt, goal or chat.
        nameBox = new TextBox { Header = "Name", PlaceholderText = "Name", Text = tile.Name };
        AutomationProperties.SetAutomationId(nameBox, "quick.setup.name");
        // Typing marks the name as chosen only when code isn't writing and the text really
        // differs. The tile always takes the box text.
        nameBox.TextChanged += (_, _) => { if (!following && nameBox.Text != tile.Name) nameTouched = true; tile = tile with { Name = nameBox.Text }; UpdateDialog(); };
        panel.Children.Add(nameBox);
        fields.Add(nameBox);
        // Section tiles get no size or height controls.
        if (!(known.HasValue && QuickTileKinds.IsSection(known.Value)))
        {
            var sizePicker = new ComboBox { Header = "Size", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(sizePicker, "quick.setup.size");
            var sizeChoices = QuickTileSizes.Choices(known, false);
            foreach (var s in sizeChoices) sizePicker.Items.Add(QuickTileSizes.Title(s));
            // A size that isn't offered selects the first choice.
            var index = sizeChoices.ToList().FindIndex(s => s == tile.EffectiveSize);
            sizePicker.SelectedIndex = index >= 0 ? index : 0;
            sizePicker.SelectionChanged += (_, _) => { if (sizePicker.SelectedIndex >= 0 && sizePicker.SelectedIndex < sizeChoices.Count) tile = QuickActionSetupDraft.ApplySize(tile, sizeChoices[sizePicker.SelectedIndex]); };
            panel.Children.Add(sizePicker);
            fields.Add(sizePicker);
            // The short toggle is shown when the kind is unknown or supports a short height.
            if (!known.HasValue || QuickTileKinds.SupportsShort(known.Value))
            {
                var shortToggle = new ToggleSwitch { Header = "Compact Height (Short)", IsOn = tile.Short };
                AutomationProperties.SetAutomationId(shortToggle, "quick.setup.short");
                shortToggle.Toggled += (_, _) => tile = tile with { Short = shortToggle.IsOn };
                panel.Children.Add(shortToggle);
                fields.Add(shortToggle);
            }
        }
        if (known is { } known2 && QuickTileKinds.SupportsAvatarOption(known2))
        {
            var avatarToggle = new ToggleSwitch
            {
                Header = "Use Bot Face",
                OnContent = "Show bot avatar instead of icon",
                OffContent = "Show colored icon badge",
                IsOn = tile.ShowAvatar ?? false,
            };
            AutomationProperties.SetAutomationId(avatarToggle, "quick.setup.avatar");
            // Off stores null rather than false.
            avatarToggle.Toggled += (_, _) => tile = tile with { ShowAvatar = avatarToggle.IsOn ? true : null };
            panel.Children.Add(avatarToggle);
            fields.Add(avatarToggle);
        }
        // Icon and color are offered when the kind is unknown or allows a custom look.
        if (!known.HasValue || QuickTileKinds.SupportsCustomLook(known.Value))
        {
            var iconPicker = new ComboBox { Header = "Icon", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(iconPicker, "quick.setup.symbol");
            foreach (var (_, symbol) in IconChoices) iconPicker.Items.Add(symbol);
            var chosenIconIndex = Array.FindIndex(IconChoices, c => c.Key == tile.Symbol);
            // An unknown or missing symbol leaves no icon selected.
            iconPicker.SelectedIndex = chosenIconIndex;
            iconPicker.SelectionChanged += (_, _) => { if (iconPicker.SelectedIndex >= 0 && iconPicker.SelectedIndex < IconChoices.Length) tile = tile with { Symbol = IconChoices[iconPicker.SelectedIndex].Key }; };
            panel.Children.Add(iconPicker);
            TrackField(fields, iconPicker);
            var colors = Enum.GetValues<QuickTileColor>();
            var colorPicker = new ComboBox { Header = "Color", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(colorPicker, "quick.setup.color");
            foreach (var c in colors) colorPicker.Items.Add(ColorName(c));
            // The picker shows the tile's Tint, but a pick writes the Raw form of the enum value
            // into Color.
            colorPicker.SelectedIndex = Array.IndexOf(colors, tile.Tint);
            colorPicker.SelectionChanged += (_, _) => { if (colorPicker.SelectedIndex >= 0) tile = tile with { Color = QuickTileKinds.Raw(colors[colorPicker.SelectedIndex]) }; };
            panel.Children.Add(colorPicker);
            fields.Add(colorPicker);
        }
        // The scroll viewer caps the sheet's height, so long routine or kind forms still fit.
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 540 };
        // Local functions are in scope for the whole method, so handlers declared above can call
        // this one.
        void UpdateDialog() => dialog.IsPrimaryButtonEnabled = QuickTileDraft.CanSave(tile);
        // Does nothing once the user has typed a name or when the new name is blank. Otherwise it
        // sets the tile's name and mirrors it into the box under the `following` flag.
        void TrackNamedFollow(string nextName)
        {
            if (nameTouched || string.IsNullOrWhiteSpace(nextName)) return;
            tile = tile with { Name = nextName };
            if (nameBox is not null && nameBox.Text != nextName) { following = true; nameBox.Text = nextName; following = false; }
        }
        // Sets the primary button for the starting tile before the dialog is shown.
        UpdateDialog();
        // Created after all defaults were applied, so the draft starts from the tile the sheet
        // first shows.
        var draft = new QuickActionSetupDraft(tile, isNew);
        // Reset before each show and set by Opened, so the show callback reports whether the
        // dialog actually opened.
        var opened = false;
        Control? lastField = null;
        // Saved when the dialog closes and used the next time it opens to restore the cursor in
        // the last text field.
        int caret = 0, selected = 0;
        foreach (var field in fields)
        {
            // Records the field that last had focus.
            field.GotFocus += (_, _) => lastField = field;
        }
        dialog.Opened += (_, _) =>
        {
            opened = true;
            // Nothing has had focus on the first show, so focus is only restored on later
            // showings.
            if (lastField is null) return;
            lastField.Focus(FocusState.Programmatic);
            // The saved selection is reapplied only while it still fits inside the field's text.
            if (lastField is TextBox field && caret + selected <= field.Text.Length)
                field.Select(caret, selected);
        };
        dialog.Closing += (_, e) =>
        {
            // The draft receives the current tile on every close, whatever button closed the
            // dialog.
            draft.Tile = tile;
            if (lastField is TextBox text)
            {
                caret = text.SelectionStart;
                selected = text.SelectionLength;
            }
            // When Add or Save is pressed but the draft neither returns a result from Save nor
            // reports Saved, the close is cancelled and the sheet stays open.
            if (e.Result == ContentDialogResult.Primary &&
                draft.Save() is null && !draft.Saved)
                e.Cancel = true;
        };
        // RunAsync gets two callbacks: one that shows the sheet and reports whether it opened, and
        // one that asks whether to discard changes.
        return await draft.RunAsync(async () =>
        {
            opened = false;
            await ShowAsync(root, dialog);
            return opened;
        }, () => AskToDiscardAsync(root));
    }

    /// <summary>
    /// Returns true only when "Discard Changes" is pressed. Close is the default button, and any
    /// other result, Escape included, returns false.
    /// </summary>
    static async Task<bool> AskToDiscardAsync(XamlRoot root)
    {
        var dialog = new ContentDialog
        {
            Title = "Discard Changes?",
            PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close
        };
        AutomationProperties.SetAutomationId(dialog, "quick-actions.setup.discard");
        return await ShowAsync(root, dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Display names for the color picker; any value not listed shows as "Grey".
    /// </summary>
    static string ColorName(QuickTileColor color) => color switch
    {
        QuickTileColor.Accent => "Theme",
        QuickTileColor.Red => "Red",
        QuickTileColor.Orange => "Orange",
        QuickTileColor.Yellow => "Yellow",
        QuickTileColor.Green => "Green",
        QuickTileColor.Teal => "Teal",
        QuickTileColor.Indigo => "Indigo",
        QuickTileColor.Pink => "Pink",
        _ => "Grey",
    };
}
