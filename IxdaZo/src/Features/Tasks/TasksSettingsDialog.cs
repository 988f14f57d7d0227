/*
 * Shows a modal settings dialog for catching tasks, timing task preparation and daily suggestions,
 * and rebuilds its whole body from the model's draft each time the model reports a change.
 * PresentAsync loops over PresentOnceAsync, and each pass builds a new model and dialog. When a
 * sources link sets the shared flag and hides the dialog, the loop opens IdeasSourcesDialog and
 * then the settings again. The local helpers all append to one StackPanel, so Rebuild must clear
 * it first, and the order of their calls is the order on screen.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

using IxdaZo.Features.Kanban;
namespace IxdaZo.Features.Tasks;

/// <summary>The Tasks settings dialog.</summary>
/// <remarks>
/// Controls draw from the shared <see cref="PageKit"/> primitives and each
/// control gets an automation id and name.
/// </remarks>
internal static class TasksSettingsDialog
{
    /// <summary>
    /// Shows the settings, then the Manage Sources dialog whenever the user
    /// asks for it, and the settings again after that.
    /// </summary>
    public static async Task PresentAsync(XamlRoot root, TasksStore store,
        TaskIdeasStore? ideasStore = null)
    {
        // Ends only when a pass returns false, meaning the user closed with Done rather than
        // through a sources link.
        while (await PresentOnceAsync(root, store, ideasStore))
            await IdeasSourcesDialog.PresentAsync(root, store, ideasStore);
    }

    /// <summary>True when the user asked to manage sources from here.</summary>
    private static async Task<bool> PresentOnceAsync(XamlRoot root, TasksStore store,
        TaskIdeasStore? ideasStore)
    {
        // Pairs each bot's name with its display form; the same list feeds the model and the bot
        // summary labels in Rebuild.
        var bots = PageKit.Bots.Select(b => (Name: b.Name, Display: PageKit.BotName(b.Name))).ToList();
        var model = new TodoSettingsModel(store, bots);
        // Taken on the calling UI thread, so Changed, from whatever thread it is raised, queues
        // Rebuild there instead of touching controls directly.
        var ui = DispatcherQueue.GetForCurrentThread();
        var body = new StackPanel { Spacing = 6, MinWidth = 400 };
        var scroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 560,
        };
        AutomationProperties.SetAutomationId(scroll, "tasks.settings");

        // Set by the sources links just before they hide the dialog; it becomes this pass's return
        // value and tells PresentAsync to open the sources dialog next.
        var openSourcesAfterClose = false;
        // Declared before Rebuild so the link handlers can capture it; it is still null during the
        // first Rebuild, hence the null-conditional Hide calls.
        ContentDialog? dialog = null;
        model.Changed += () => ui.TryEnqueue(Rebuild);
        model.IdeasChanged += () =>
        {
            // Fire-and-forget refresh of the ideas store, skipped when no store was passed in.
            if (ideasStore != null) _ = ideasStore.RefreshAsync(true);
        };
        // Fills the body once before the dialog exists; every later rebuild comes from
        // model.Changed.
        Rebuild();

        dialog = new ContentDialog
        {
            Title = "Tasks Settings",
            Content = scroll,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        await PageKit.ShowAsync(root, dialog);
        return openSourcesAfterClose;

        void Heading(string text)
        {
            var h = PageKit.Text(text, 13, bold: true, PageKit.Secondary);
            // The 14-unit top margin separates each section from the rows above it.
            h.Margin = new(0, 14, 0, 2);
            AutomationProperties.SetHeadingLevel(h, AutomationHeadingLevel.Level2);
            body.Children.Add(h);
        }

        void Note(string text)
            => body.Children.Add(PageKit.Text(text, 12, color: PageKit.Secondary));

        FrameworkElement Row(string label, FrameworkElement control)
        {
            // The label fills the star column and the control sizes to its content in the auto
            // column, so all controls line up at the right edge.
            var grid = new Grid { ColumnSpacing = 12, MinHeight = 36 };
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var name = PageKit.Text(label, 14);
            name.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(name);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            body.Children.Add(grid);
            return grid;
        }

        FrameworkElement Stepper(string label, string id, int value, int min, int max,
            Func<int, string> words, Func<int, Task<bool>> set)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var count = new TextBlock
            {
                Text = words(value),
                Foreground = PageKit.Secondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, 0, 8, 0),
            };
            // Each button is disabled at its bound, so set never gets a value outside min..max
            // from here; with value 24 and max 24, only down is enabled.
            var down = new Button { Content = new FontIcon { Glyph = "\uE738", FontSize = 12 }, IsEnabled = value > min };
            var up = new Button { Content = new FontIcon { Glyph = "\uE710", FontSize = 12 }, IsEnabled = value < max };
            AutomationProperties.SetName(down, "Decrement");
            AutomationProperties.SetName(up, "Increment");
            AutomationProperties.SetAutomationId(down, id + ".minus");
            AutomationProperties.SetAutomationId(up, id + ".plus");
            // Clicks step from the value captured when this row was built, and the returned
            // Task<bool> is ignored. The count changes only when Changed leads Rebuild to replace
            // this row with one built on the new value.
            down.Click += (_, _) => set(value - 1);
            up.Click += (_, _) => set(value + 1);
            stack.Children.Add(count);
            stack.Children.Add(down);
            stack.Children.Add(up);
            AutomationProperties.SetAutomationId(stack, id);
            // The group reads as the label, a comma, then the words for the value, so screen
            // readers hear both together.
            AutomationProperties.SetName(stack, label + ", " + words(value));
            return Row(label, stack);
        }

        /// <summary>A time of day as the WinUI TimePicker.</summary>
        TimePicker Clock(string label, string id, string value, Func<TimeSpan, Task<bool>> set)
        {
            var picker = new TimePicker
            {
                SelectedTime = TodoSettingsCopy.Time(value),
                MinuteIncrement = 1,
            };
            AutomationProperties.SetName(picker, label);
            AutomationProperties.SetAutomationId(picker, id);
            // Attached after SelectedTime is set in the initializer, so the starting value calls
            // no setter.
            picker.SelectedTimeChanged += (sender, args) =>
            {
                // Skips a cleared picker (null time) and any time whose text equals the stored
                // value, so only a real change reaches the setter.
                if (args.NewTime is { } time && TodoSettingsCopy.Text(time) != value)
                    set(time);
            };
            Row(label, picker);
            return picker;
        }

        void Rebuild()
        {
            // Every section is recreated from the current draft, which drops all handlers attached
            // by the previous build.
            body.Children.Clear();
            var s = model.Draft;

            Heading("Catch Tasks in Chats");
            // One column per option keeps all capture choices on a single row.
            var capture = new RadioButtons { MaxColumns = TodoSettingsCopy.CaptureOptions.Count };
            AutomationProperties.SetName(capture, "Catch Tasks in Chats");
            AutomationProperties.SetAutomationId(capture, "tasks.settings.capture");
            foreach (var (label, key) in TodoSettingsCopy.CaptureOptions)
            {
                var item = new RadioButton
                {
                    Content = label,
                    Tag = key,
                    IsChecked = s.Capture == key,
                };
                AutomationProperties.SetAutomationId(item, "tasks.settings.capture." + key);
                // The guard skips the setter when the checked option already matches the draft.
                item.Checked += (_, _) => { if (model.Draft.Capture != key) model.SetCapture(key); };
                capture.Items.Add(item);
            }
            body.Children.Add(capture);
            // The footer text follows the chosen capture option.
            Note(TodoSettingsCopy.CaptureFooter(s.Capture));

            Heading("Getting Tasks Ready");
            Stepper("Times a Day", "tasks.settings.per-day", s.PrepPerDay, 0, 24,
                TodoSettingsCopy.PerDay, model.SetPrepPerDay);
            Clock("Quiet From", "tasks.settings.quiet-start", s.QuietStart, model.SetQuietStart);
            Clock("Quiet Until", "tasks.settings.quiet-end", s.QuietEnd, model.SetQuietEnd);
            Note("How often your bots may work on tasks set to get ready, across every bot. Nothing runs in the quiet hours.");

            // The whole Ideas section, footer included, is left out when the model hides it.
            if (model.ShowsIdeas)
            {
                Heading("Ideas");
                var ideas = new ToggleSwitch
                {
                    IsOn = model.IdeasOn,
                    OnContent = "",
                    OffContent = "",
                };
                AutomationProperties.SetName(ideas, "Suggest Tasks");
                AutomationProperties.SetAutomationId(ideas, "tasks.settings.ideas");
                // Acts only when the switch differs from the model, so a toggle that matches it
                // calls no setter.
                ideas.Toggled += (_, _) => { if (ideas.IsOn != model.IdeasOn) model.SetIdeas(ideas.IsOn); };
                Row("Suggest Tasks", ideas);

                if (model.IdeasOn)
                {
                    if (model.ShowsWhoLooks)
                    {
                        // Several bots, or custom page sources: open the card instead.
                        var activeBots = s.ActiveIdeasBots;
                        // With no custom sources and at most one active bot, the combo box below
                        // is used instead.
                        if (s.IdeasSources != null || activeBots.Count > 1)
                        {
                            var botsLink = PageKit.Quiet(TaskIdeasSummary.ActiveBotsLabel(activeBots, bots) + " ›", () =>
                            {
                                openSourcesAfterClose = true;
                                // Closing with the flag set makes PresentOnceAsync return true, so
                                // the sources dialog opens next and the settings return after it.
                                dialog?.Hide();
                            });
                            AutomationProperties.SetAutomationId(botsLink, "tasks.settings.ideas-bots");
                            Row("Who Looks", botsLink);
                        }
                        else
                        {
                            var who = new ComboBox { MinWidth = 160 };
                            foreach (var (name, display) in model.Bots)
                                who.Items.Add(new ComboBoxItem { Content = display, Tag = name });
                            // FindIndex gives -1 when Looker is not in the list, and Math.Max
                            // turns that into 0. The index is set before SelectionChanged is
                            // attached, so it calls no setter.
                            who.SelectedIndex = Math.Max(0, model.Bots.ToList().FindIndex(b => b.Item1 == model.Looker));
                            AutomationProperties.SetName(who, "Who Looks");
                            AutomationProperties.SetAutomationId(who, "tasks.settings.ideas-bot");
                            who.SelectionChanged += (_, _) =>
                            {
                                // Acts only on a bot other than the current Looker.
                                if (who.SelectedItem is ComboBoxItem { Tag: string name } && name != model.Looker)
                                    model.SetIdeasBot(name);
                            };
                            Row("Who Looks", who);
                        }
                    }

                    // Shown when the draft has its own sources or there is a store to read them
                    // from.
                    if (s.IdeasSources != null || ideasStore != null)
                    {
                        // Takes the draft's sources first, then the store's page sources, then a
                        // fixed default, so the label always has a value to summarize.
                        var page = s.IdeasSources ?? ideasStore?.Page.Sources ?? new TodoIdeasSources(true, null, true, false, false, null);
                        // An empty array when there is no store or no available connectors.
                        var available = ideasStore?.Page.AvailableSources?.Connectors ?? [];
                        var label = TaskIdeasSummary.ActiveSourcesLabel(page, available);
                        var link = PageKit.Quiet(label + " ›", () =>
                        {
                            openSourcesAfterClose = true;
                            dialog?.Hide();
                        });
                        AutomationProperties.SetName(link, "Where to Look: " + label);
                        AutomationProperties.SetAutomationId(link, "tasks.settings.ideas-sources");
                        Row("Where to Look", link);
                    }

                    // A draft without these values shows 07:30 and 3 ideas; the count stays within
                    // 1..5.
                    Clock("Each Day At", "tasks.settings.ideas-at", s.IdeasAt ?? "07:30", model.SetIdeasAt);
                    Stepper("Ideas a Day", "tasks.settings.ideas-max", s.IdeasMax ?? 3, 1, 5,
                        TodoSettingsCopy.UpTo, model.SetIdeasMax);
                }
                // Built whether Suggest Tasks is on or off, so this footer always ends the Ideas
                // section.
                var ideasBotParts = s.ActiveIdeasBots;
                var ideasBotSummary = TaskIdeasSummary.ActiveBotsLabel(ideasBotParts, bots);
                Note(TodoSettingsCopy.IdeasFooter(ideasBotSummary));
            }
        }
    }
}
