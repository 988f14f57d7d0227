using Taltedex.Core.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Model;

namespace IxdaZo.Features.Tasks;

internal static class TasksSettingsDialog
{
    public static async Task PresentAsync(XamlRoot root, TasksStore store)
    {
        // Each bot becomes a pair of its Name and the display name PageKit gives for that Name;
        // the model gets this list as its Bots.
        var bots = Kanban.PageKit.Bots
            .Select(b => (b.Name, Kanban.PageKit.BotName(b.Name))).ToList();
        var model = new TodoSettingsModel(store, bots);
        // Captured on the calling thread so a Changed raised from any thread still rebuilds the
        // controls on this dispatcher.
        var ui = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        var body = new StackPanel { Spacing = 6, MinWidth = 380 };
        var scroll = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 560,
        };
        AutomationProperties.SetAutomationId(scroll, "tasks.settings");
        model.Changed += () => ui.TryEnqueue(Render);
        // Fills the body before the dialog exists, so it opens with content.
        Render();

        var dialog = new ContentDialog
        {
            Title = "Tasks Settings",
            Content = scroll,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        await Kanban.PageKit.ShowAsync(root, dialog);

        void Heading(string text)
        {
            var h = Kanban.PageKit.Text(text, 13, bold: true, color: Kanban.PageKit.Secondary);
            h.Margin = new Thickness(0, 14, 0, 2);
            AutomationProperties.SetHeadingLevel(h, AutomationHeadingLevel.Level2);
            body.Children.Add(h);
        }

        void Note(string text) =>
            body.Children.Add(Kanban.PageKit.Text(text, 12, color: Kanban.PageKit.Secondary));

        // Adds the row to body as well as returning it, so callers that ignore the return value
        // still get the row placed.
        FrameworkElement Row(string label, FrameworkElement control)
        {
            var row = new Grid { ColumnSpacing = 12, MinHeight = 36 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var caption = Kanban.PageKit.Text(label);
            caption.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(caption);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            body.Children.Add(row);
            return row;
        }

        // Builds a count label with minus and plus buttons whose enabled state comes from the
        // bounds. With value 0 and min 0 the minus button is disabled, and with 24 and max 24 the
        // plus button is.
        FrameworkElement Stepper(string label, string id, int value, int min, int max,
                                 Func<int, string> words, Func<int, Task<bool>> set)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var count = new TextBlock
            {
                Text = words(value),
                Foreground = Kanban.PageKit.Secondary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            var less = new Button { Content = new FontIcon { Glyph = "\uE738", FontSize = 12 }, IsEnabled = value > min };
            var more = new Button { Content = new FontIcon { Glyph = "\uE710", FontSize = 12 }, IsEnabled = value < max };
            AutomationProperties.SetName(less, "Decrement");
            AutomationProperties.SetName(more, "Increment");
            AutomationProperties.SetAutomationId(less, id + ".minus");
            AutomationProperties.SetAutomationId(more, id + ".plus");
            // The clicks use the value captured when this Render ran and ignore the returned task,
            // so the label only changes when Render rebuilds the row.
            less.Click += (_, _) => set(value - 1);
            more.Click += (_, _) => set(value + 1);
            panel.Children.Add(count);
            panel.Children.Add(less);
            panel.Children.Add(more);
            AutomationProperties.SetAutomationId(panel, id);
            // The panel's accessible name joins the label and the count text, so the whole setting
            // is read out as one phrase.
            AutomationProperties.SetName(panel, label + ", " + words(value));
            return Row(label, panel);
        }

        TimePicker TimeRow(string label, string id, string value, Func<TimeSpan, Task<bool>> set)
        {
            var picker = new TimePicker
            {
                SelectedTime = TodoSettingsCopy.Time(value),
                MinuteIncrement = 1,
            };
            AutomationProperties.SetName(picker, label);
            AutomationProperties.SetAutomationId(picker, id);
            picker.SelectedTimeChanged += (sender, e) =>
            {
                // A cleared picker (null NewTime), or a time whose text equals the stored value,
                // does not call the setter, which avoids writing back an unchanged time.
                if (e.NewTime is not { } t || TodoSettingsCopy.Text(t) == value)
                    return;
                set(t);
            };
            Row(label, picker);
            return picker;
        }

        void Render()
        {
            // The whole panel is rebuilt each time, so no control keeps state between renders; d
            // is the draft as it stood when this render started.
            body.Children.Clear();
            var d = model.Draft;

            Heading("Catch Tasks in Chats");
            // MaxColumns equals the number of options, so the radio buttons sit in a single row.
            var capture = new RadioButtons { MaxColumns = TodoSettingsCopy.CaptureOptions.Count };
            AutomationProperties.SetName(capture, "Catch Tasks in Chats");
            AutomationProperties.SetAutomationId(capture, "tasks.settings.capture");
            foreach (var (text, key) in TodoSettingsCopy.CaptureOptions)
            {
                var radio = new RadioButton
                {
                    Content = text,
                    Tag = key,
                    IsChecked = d.Capture == key,
                };
                AutomationProperties.SetAutomationId(radio, "tasks.settings.capture." + key);
                radio.Checked += (_, _) =>
                {
                    // Compares against the live model.Draft rather than the snapshot d, so a later
                    // render's stale value does not cause a redundant SetCapture.
                    if (model.Draft.Capture != key) model.SetCapture(key);
                };
                capture.Items.Add(radio);
            }
            body.Children.Add(capture);
            Note(TodoSettingsCopy.CaptureFooter(d.Capture));

            Heading("Getting Tasks Ready");
            // Preparation runs can be set from 0 to 24 times a day.
            Stepper("Times a Day", "tasks.settings.per-day", d.PrepPerDay, 0, 24,
                TodoSettingsCopy.PerDay, model.SetPrepPerDay);
            TimeRow("Quiet From", "tasks.settings.quiet-start", d.QuietStart, model.SetQuietStart);
            TimeRow("Quiet Until", "tasks.settings.quiet-end", d.QuietEnd, model.SetQuietEnd);
            Note("How often your bots may work on tasks set to get ready, across every " +
                 "bot. Nothing runs in the quiet hours.");

            if (model.ShowsIdeas)
            {
                Heading("Ideas");
                var on = new ToggleSwitch
                {
                    IsOn = model.IdeasOn,
                    OnContent = string.Empty,
                    OffContent = string.Empty,
                };
                AutomationProperties.SetName(on, "Suggest Tasks");
                AutomationProperties.SetAutomationId(on, "tasks.settings.ideas");
                on.Toggled += (_, _) =>
                {
                    if (on.IsOn != model.IdeasOn) model.SetIdeas(on.IsOn);
                };
                Row("Suggest Tasks", on);

                // The bot picker, time and count rows appear only while Ideas is on; switching the
                // toggle shows or hides them only after a Changed rebuilds the panel.
                if (model.IdeasOn)
                {
                    if (model.ShowsWhoLooks)
                    {
                        var who = new ComboBox { MinWidth = 160 };
                        foreach (var (name, label) in model.Bots)
                            who.Items.Add(new ComboBoxItem { Content = label, Tag = name });
                        // FindIndex returns −1 when Looker is not among the bots, and Math.Max
                        // turns that into 0, so the first bot is shown. The handler is attached
                        // after this, so this default selection does not call SetIdeasBot.
                        who.SelectedIndex = Math.Max(0,
                            model.Bots.ToList().FindIndex(b => b.Item1 == model.Looker));
                        AutomationProperties.SetName(who, "Who Looks");
                        AutomationProperties.SetAutomationId(who, "tasks.settings.ideas-bot");
                        who.SelectionChanged += (_, _) =>
                        {
                            if (who.SelectedItem is ComboBoxItem { Tag: string name } &&
                                name != model.Looker)
                                model.SetIdeasBot(name);
                        };
                        Row("Who Looks", who);
                    }
                    // A missing time shows as 07:30 and a missing count as 3, within a 1–5 range.
                    // These defaults are only displayed until the user changes them.
                    TimeRow("Each Day At", "tasks.settings.ideas-at", d.IdeasAt ?? "07:30",
                        model.SetIdeasAt);
                    Stepper("Ideas a Day", "tasks.settings.ideas-max", d.IdeasMax ?? 3, 1, 5,
                        TodoSettingsCopy.UpTo, model.SetIdeasMax);
                }
                // The footer is built from the display name of the current Looker.
                Note(TodoSettingsCopy.IdeasFooter(model.BotName(model.Looker)));
            }
        }
    }
}
