/*
 * Builds two modal quick-action dialogs: a searchable picker of choices grouped by heading, and a
 * setup sheet that edits a QuickTile. The picker rebuilds its button list from
 * QuickActionChoice.Groups on every keystroke and returns the clicked choice. The setup sheet
 * shows only the fields the tile's kind needs and updates a local immutable tile through `with`
 * expressions. It enables its primary button only while QuickTileDraft.CanSave accepts that tile.
 * Showing, saving and discarding are driven by a QuickActionSetupDraft, which receives the show
 * routine and the discard confirmation as callbacks.
 */
using Taltedex.Core.QuickActions;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace IxdaZo.Features.QuickActions;

/// <summary>
/// Holds no state of its own; each call builds fresh controls, and the handlers share state only
/// through locals captured in closures.
/// </summary>
internal static class QuickActionDialogs
{
    /// <summary>
    /// Returns the choice whose button was clicked, or null when the dialog closes without a click,
    /// such as through Cancel.
    /// </summary>
    public static async Task<QuickActionChoice?> ChooseAsync(XamlRoot root, IReadOnlyList<QuickActionChoice> pages)
    {
        // Only a row's Click handler sets this, so closing by Cancel leaves it null for the
        // caller.
        QuickActionChoice? picked = null;
        var dialog = new ContentDialog
        {
            Title = "Add Action",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        var search = new TextBox { PlaceholderText = "Search actions and pages" };
        AutomationProperties.SetName(search, "Search actions and pages");
        AutomationProperties.SetAutomationId(search, "quick-actions.add.search");
        var list = new StackPanel { Spacing = 4 };
        // Clears and rebuilds every row on each call; without the Clear, each keystroke would
        // stack a second copy of the list under the first.
        void Refresh()
        {
            list.Children.Clear();
            var groups = QuickActionChoice.Groups(pages, search.Text, QuickTileRules.Windows);
            // With no group left after filtering, the list shows only a no-match line built from
            // the trimmed search text.
            if (groups.Count == 0)
            {
                list.Children.Add(PageKit.Text(QuickActionChoice.NoMatch(search.Text.Trim()), 13,
                    foreground: PageKit.Secondary));
                return;
            }
            foreach (var group in groups)
            {
                list.Children.Add(new TextBlock
                {
                    Text = group.Group,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Margin = new Thickness(0, 8, 0, 2),
                });
                foreach (var choice in group.Choices)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                    // The icon and tint come from the kind's default look, not from any
                    // customization of an existing tile.
                    var look = QuickTileKinds.DefaultLook(choice.Kind);
                    row.Children.Add(new Border
                    {
                        Width = 28,
                        Height = 28,
                        CornerRadius = new CornerRadius(6),
                        Background = QuickActionsPage.TileBrush(look.Color),
                        Child = new FontIcon
                        {
                            Glyph = QuickActionsPage.Glyph(look.Icon),
                            FontSize = 14,
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                        },
                    });
                    var text = new StackPanel();
                    text.Children.Add(new TextBlock { Text = choice.Title });
                    text.Children.Add(new TextBlock
                    {
                        Text = choice.Detail,
                        FontSize = 12,
                        Foreground = PageKit.Secondary,
                    });
                    row.Children.Add(text);
                    var button = new Button
                    {
                        Content = row,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                    };
                    // The accessible name joins title and detail, and the automation id embeds
                    // choice.Id so each row can be found individually.
                    AutomationProperties.SetName(button, $"{choice.Title}, {choice.Detail}");
                    AutomationProperties.SetAutomationId(button, $"quick-actions.add.{choice.Id}");
                    // The foreach variable is fresh per iteration, so each handler captures its
                    // own choice; Hide ends the dialog and lets ShowAsync return.
                    button.Click += (_, _) =>
                    {
                        picked = choice;
                        dialog.Hide();
                    };
                    list.Children.Add(button);
                }
            }
        }
        // The handler is attached first and Refresh is then run once, so the list is filled before
        // the dialog first appears.
        search.TextChanged += (_, _) => Refresh();
        Refresh();
        var stack = new StackPanel { Spacing = 8, MinWidth = 360 };
        stack.Children.Add(search);
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 460 });
        dialog.Content = stack;
        await PageKit.ShowAsync(root, dialog);
        return picked;
    }

    /// <summary>
    /// Returns whatever draft.RunAsync yields once the sheet finishes; the draft, not this method,
    /// decides between a tile and null.
    /// </summary>
    public static async Task<QuickTile?> SetUpAsync(
        XamlRoot root,
        QuickTile start,
        bool isNew,
        IReadOnlyList<(string Id, string Name)> bots,
        IReadOnlyList<(string Id, string Title)>? jobs = null)
    {
        // The dialog edits `tile` as a whole value and hands it to the setup
        // draft, which saves it on Save and drops it on Cancel.
        var tile = start;
        // A null kind matches none of the kind checks below, so such a tile gets only the Name and
        // Color fields.
        var kind = start.Known;
        // An existing tile counts as already named by hand, and this flag is passed to PickJob
        // with each job pick.
        var nameTouched = !isNew;
        var dialog = new ContentDialog
        {
            Title = isNew ? "Set Up" : "Edit Action",
            PrimaryButtonText = isNew ? "Add" : "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        AutomationProperties.SetAutomationId(dialog, "quick-actions.setup-sheet");
        var stack = new StackPanel { Spacing = 12, MinWidth = 360 };
        // Collects every input so that focus tracking can be attached to each one after the sheet
        // is built.
        var fields = new List<Control>();
        // True while code, not the user, writes into nameBox, so the name handler does not mark
        // the name as touched.
        var following = false;
        // Declared before the pickers because their handlers refer to it; it is assigned only
        // after the kind-specific fields are added.
        TextBox? nameBox = null;
        if (kind is { } defaultedKind && (QuickTileKinds.NeedsBot(defaultedKind) || defaultedKind == QuickTileKind.Task))
        {
            var def = defaultedKind;
            var picker = new ComboBox
            {
                Header = def == QuickTileKind.Task ? "Task For" : "Bot",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetAutomationId(picker, "quick.setup.bot");
            // The defining choice ("which bot", "whom to assign") is a
            // pull-down listing the bots by name.
            var ids = new List<string?>();
            if (def == QuickTileKind.Task)
            {
                picker.Items.Add("None");
                ids.Add(null);
            }
            foreach (var (id, name) in bots)
            {
                picker.Items.Add(name);
                ids.Add(id);
            }
            // For a Task with no bot, IndexOf(null) finds the "None" entry at 0; for other kinds,
            // a missing or unknown bot gives -1.
            var preselected = ids.IndexOf(tile.Bot);
            // With zero bots the index stays -1, so a bot-requiring picker opens with nothing
            // selected.
            if (preselected < 0 && QuickTileKinds.NeedsBot(def) && bots.Count > 0)
            {
                // Default to the first bot, and let its name drive the
                // default name too: an unchanged default keeps following the
                // selection while an edited name stays put.
                preselected = ids.IndexOf(bots[0].Id);
                tile = tile with
                {
                    Bot = bots[0].Id,
                    BotName = bots[0].Name,
                    Name = def == QuickTileKind.Chat && tile.Name == "Open Chat" ? bots[0].Name : tile.Name,
                };
            }
            // A Task whose bot is no longer listed falls back to "None".
            if (preselected < 0 && def == QuickTileKind.Task)
            {
                preselected = 0;
            }
            // Set before SelectionChanged is attached, so the initial selection does not run the
            // handler or rewrite the tile.
            picker.SelectedIndex = preselected;
            picker.SelectionChanged += (_, _) =>
            {
                // The range check turns a cleared selection (-1) into a null bot.
                var id = picker.SelectedIndex >= 0 && picker.SelectedIndex < ids.Count
                    ? ids[picker.SelectedIndex]
                    : null;
                // Every non-null id came from bots, so First finds a match.
                var name = id is null ? null : bots.First(b => b.Id == id).Name;
                // Chat's default name is the bot's display name, following the
                // selection while it is the unedited default (either the
                // untouched "Open Chat" or a previous bot's name); once you
                // type your own it stays put. It isn't committed for a quick
                // action until you Save, so Cancel reverts it.
                var followName = def == QuickTileKind.Chat
                    && (tile.Name == (tile.BotName ?? "") || tile.Name == "Open Chat")
                    && name is not null;
                tile = tile with { Bot = id, BotName = name, Name = followName ? name : tile.Name };
                // Mirror the name the pick filled in.
                if (nameBox is not null && nameBox.Text != tile.Name)
                {
                    following = true;
                    nameBox.Text = tile.Name;
                    following = false;
                }
                RevalidateDraft();
            };
            stack.Children.Add(picker);
            fields.Add(picker);
        }
        // Script and Ask share the message box and a toggle, differing only in labels and in the
        // toggle's default.
        if (kind is QuickTileKind.Script or QuickTileKind.Ask)
        {
            var isAsk = kind == QuickTileKind.Ask;
            var words = new TextBox
            {
                Header = "Message",
                PlaceholderText = isAsk ? "Message" : "First Message (Optional)",
                AcceptsReturn = true,
                Text = tile.Message ?? "",
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64,
            };
            AutomationProperties.SetAutomationId(words, "quick.setup.message");
            words.TextChanged += (_, _) =>
            {
                // The message is stored through QuickActionSetupDraft.Words rather than as the raw
                // box text.
                tile = tile with { Message = QuickActionSetupDraft.Words(words.Text) };
                RevalidateDraft();
            };
            stack.Children.Add(words);
            fields.Add(words);
            // An unset Flag defaults to on for Script and off for Ask.
            var flag = new ToggleSwitch { Header = isAsk ? "Open the Chat" : "Send It", IsOn = tile.Flag ?? !isAsk };
            AutomationProperties.SetAutomationId(flag, isAsk ? "quick.setup.open" : "quick.setup.send");
            flag.Toggled += (_, _) => tile = tile with { Flag = flag.IsOn };
            stack.Children.Add(flag);
            fields.Add(flag);
        }
        if (kind == QuickTileKind.Run)
        {
            // A new action starts on the first job listed.
            var choices = QuickTileRun.JobChoices(tile, jobs ?? Array.Empty<(string, string)>());
            // Only a new tile with no job, and with at least one job available, is given the first
            // job.
            if (isNew && string.IsNullOrEmpty(tile.Job) && choices.Count > 0)
            {
                tile = QuickTileRun.PickJob(tile, choices[0].Id, choices, nameTouched);
            }
            var jobPicker = new ComboBox
            {
                Header = "Job",
                PlaceholderText = "Choose",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetAutomationId(jobPicker, "quick.setup.job");
            foreach (var (_, title) in choices)
            {
                jobPicker.Items.Add(title);
            }
            // FindIndex returns -1 when the tile's job is not among the choices, leaving the
            // picker on its "Choose" placeholder.
            jobPicker.SelectedIndex = choices.ToList().FindIndex(j => j.Id == tile.Job);
            jobPicker.SelectionChanged += (_, _) =>
            {
                var index = jobPicker.SelectedIndex;
                // An out-of-range index passes a null job to PickJob.
                tile = QuickTileRun.PickJob(tile, index >= 0 && index < choices.Count
                    ? choices[index].Id : null, choices, nameTouched);
                // Mirror the name the pick filled in.
                if (nameBox is not null && nameBox.Text != tile.Name)
                {
                    // Following the pick, not a user edit: keep it off the
                    // touched flag, or the name would stop tracking after.
                    following = true;
                    nameBox.Text = tile.Name;
                    following = false;
                }
                RevalidateDraft();
            };
            stack.Children.Add(jobPicker);
            fields.Add(jobPicker);
            if (choices.Count == 0)
            {
                // Say what is going on rather than leaving an empty pull-down.
                stack.Children.Add(PageKit.Text("Open Jobs once, and its jobs are listed here.", 12,
                    foreground: PageKit.Secondary));
            }
        }
        // Every action gets a Name, including the defaulted kinds, where the
        // field prefills the bot's name.
        nameBox = new TextBox
        {
            Header = "Name",
            PlaceholderText = "Name",
            Text = tile.Name,
        };
        AutomationProperties.SetAutomationId(nameBox, "quick.setup.name");
        // Text that differs from tile.Name while `following` is false counts as a user edit; the
        // initial Text was set before this handler was attached.
        nameBox.TextChanged += (_, _) =>
        {
            if (!following && nameBox.Text != tile.Name)
            {
                nameTouched = true;
            }
            tile = tile with { Name = nameBox.Text };
            RevalidateDraft();
        };
        stack.Children.Add(nameBox);
        fields.Add(nameBox);
        // Every action gets a Color, not only customized ones, so the panel
        // edits the kind's effective color.
        var colors = Enum.GetValues<QuickTileColor>();
        var colorPicker = new ComboBox
        {
            Header = "Color",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(colorPicker, "quick.setup.color");
        foreach (var color in colors)
        {
            colorPicker.Items.Add(ColorName(color));
        }
        // IndexOf returns -1 when Tint is not among the values, leaving no color selected.
        colorPicker.SelectedIndex = Array.IndexOf(colors, tile.Tint);
        colorPicker.SelectionChanged += (_, _) =>
        {
            if (colorPicker.SelectedIndex >= 0)
            {
                // The chosen color is stored through QuickTileKinds.Raw, and a cleared selection
                // (-1) leaves Color unchanged.
                tile = tile with { Color = QuickTileKinds.Raw(colors[colorPicker.SelectedIndex]) };
            }
        };
        stack.Children.Add(colorPicker);
        fields.Add(colorPicker);
        dialog.Content = new ScrollViewer { Content = stack, MaxHeight = 520 };
        // Runs once before the first show, so the primary button starts enabled or disabled to
        // match the tile after its defaults were applied.
        RevalidateDraft();
        // The draft starts from the tile as already adjusted by the default bot and job picks.
        var draft = new QuickActionSetupDraft(tile, isNew);
        // These locals outlive a single showing, because the draft can present the same dialog
        // again.
        var opened = false;
        Control? lastField = null;
        var caret = 0;
        var selected = 0;
        foreach (var field in fields)
        {
            field.GotFocus += (_, _) =>
            {
                // Remember the focused field so the sheet reopens where focus
                // was, with its caret and selection restored.
                lastField = field;
            };
        }
        // Setting opened lets Present report that the dialog really appeared; focus and the saved
        // caret and selection then return to the last field.
        dialog.Opened += (_, _) =>
        {
            opened = true;
            if (lastField is null)
            {
                return;
            }
            lastField.Focus(FocusState.Programmatic);
            // The bounds check keeps Select within the text when the box holds fewer characters
            // than the saved range covers.
            if (lastField is TextBox field && caret + selected <= field.Text.Length)
            {
                field.Select(caret, selected);
            }
        };
        // The latest tile is handed to the draft before Save runs, so Save checks the current
        // edits rather than the starting value.
        dialog.Closing += (_, e) =>
        {
            draft.Tile = tile;
            if (lastField is TextBox text)
            {
                var start = text.SelectionStart;
                var length = text.SelectionLength;
                selected = length;
                caret = start;
            }
            // A rejected Save keeps the sheet open instead of closing onto a
            // page that ignored it.
            if (e.Result == ContentDialogResult.Primary
                && draft.Save() is null
                && !draft.Saved)
            {
                e.Cancel = true;
            }
        };
        // The draft drives the loop; Present shows the sheet and AskToDiscardAsync confirms before
        // edits are thrown away.
        return await draft.RunAsync(Present, () => AskToDiscardAsync(root));

        async Task<bool> Present()
        {
            // Reset before every show, so a dialog that fails to open reports false instead of an
            // earlier true.
            opened = false;
            await PageKit.ShowAsync(root, dialog);
            return opened;
        }

        // Called after each edit that changes the tile's saveable state.
        void RevalidateDraft() => dialog.IsPrimaryButtonEnabled = QuickTileDraft.CanSave(tile);
    }

    /// <summary>
    /// Returns true only for "Discard Changes"; "Keep Editing" or any other close returns false.
    /// </summary>
    private static async Task<bool> AskToDiscardAsync(XamlRoot root)
    {
        var dialog = new ContentDialog
        {
            Title = "Discard Changes?",
            PrimaryButtonText = "Discard Changes",
            CloseButtonText = "Keep Editing",
            DefaultButton = ContentDialogButton.Close,
        };
        AutomationProperties.SetAutomationId(dialog, "quick-actions.setup.discard");
        return await PageKit.ShowAsync(root, dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Any value not listed, including ones added to the enum later, is labelled "Grey".
    /// </summary>
    private static string ColorName(QuickTileColor color) => color switch
    {
        QuickTileColor.Theme => "Theme",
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
