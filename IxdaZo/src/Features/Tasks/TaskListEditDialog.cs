/*
 * Builds and shows a modal list editor whose rows are regenerated from a TaskListEditModel each
 * time the model raises Changed. PresentAsync makes one scrolling StackPanel; the local helpers
 * Header, Note and Row append to it, and Render empties and refills it from a single Draft
 * snapshot. Each control writes edits back through the model's setters, and a new Render arrives
 * through the captured dispatcher queue whenever the model signals a change. A shared deleting
 * flag is set by the delete button, suppresses the name commit on focus loss and on closing, and
 * is the value returned once the dialog is dismissed. Face and Glyph turn an icon key into a font
 * glyph or a colour emoji, and Ink turns a colour name into a Color.
 */
using Taltedex.Core.Tasks;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace IxdaZo.Features.Tasks;

/// <summary>
/// The custom-list editor — name, Colour, Icon, Bot and Today rows plus a
/// delete pill, presented as a <see cref="ContentDialog"/> that rebuilds
/// whenever the model changes. Taltedex.Core's <see cref="TaskListEditModel"/>
/// owns all the decisions; this trades only in WinUI elements.
/// </summary>
internal static class TaskListEditDialog
{
    /// <summary>Every icon face is a Segoe MDL2 glyph except three that are
    /// drawn as <b>colour emoji</b>.</summary>
    private static (string Glyph, bool IsEmoji) Face(string icon) => icon switch
    {
        "briefcase" => ("\uE821", false),
        "house" => ("\uE80F", false),
        "cart" => ("\uE7BF", false),
        "heart" => ("\uEB51", false),
        "star" => ("\uE734", false),
        "book" => ("\uE82D", false),
        "airplane" => ("\uE709", false),
        "dollarsign.circle" => ("\uE8C7", false),
        "person.2" => ("\uE716", false),
        "wrench.and.screwdriver" => ("\uE90F", false),
        "leaf" => ("🍃", true), // U+1F343 Leaf Fluttering In Wind
        "graduationcap" => ("\uE7BE", false),
        "gift" => ("🎁", true), // U+1F381 Wrapped Gift
        "pawprint" => ("🐾", true), // U+1F43E Paw Prints
        "flag" => ("\uE7C1", false),
        _ => ("\uE8FD", false),
    };

    /// <summary>A list's icon face, tinted with <paramref name="color"/> where
    /// given; the colour emoji keep their own paint.</summary>
    private static FrameworkElement Glyph(string icon, double size, Brush? color)
    {
        // Face maps any unrecognised key to its fallback glyph, so every string still yields an
        // element.
        var (glyph, emoji) = Face(icon);
        // Emoji come back as a TextBlock in the emoji font with no Foreground set, so the color
        // argument is ignored for them.
        if (emoji)
            return new TextBlock
            {
                Text = glyph,
                FontSize = size,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        var iconElement = new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A null color leaves the FontIcon's default foreground, which is what unselected icon
        // tiles pass in.
        if (color is not null) iconElement.Foreground = color;
        return iconElement;
    }

    /// <summary>A named list colour's paint; no colour falls back to blue.</summary>
    private static Color Ink(string? color)
    {
        // A null name is looked up as "blue", and the resulting channel triple is handed to
        // PageKit.Rgb.
        var (r, g, b) = GoalTints.Rgb(color ?? "blue");
        return PageKit.Rgb(r, g, b);
    }

    /// <summary>Present the editor; <c>true</c> ⇒ the user asked to delete
    /// the list.</summary>
    public static async Task<bool> PresentAsync(XamlRoot root, TaskListEditModel model)
    {
        // Captured on the thread that calls PresentAsync, so that Changed events can queue Render
        // back onto it.
        var ui = DispatcherQueue.GetForCurrentThread();
        var body = new StackPanel { Spacing = 6, MinWidth = 380 };
        // The ScrollViewer stays the dialog's content for its whole life; only body's children are
        // replaced. Past 560 pixels of height the content scrolls.
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto, MaxHeight = 560 };
        AutomationProperties.SetAutomationId(scroll, "tasks.list-edit");
        // dialog is still null during the first Render, which is why the delete button calls
        // dialog?.Hide(); it is assigned before the dialog is shown.
        var deleting = false;
        ContentDialog? dialog = null;

        void Header(string text)
        {
            var h = PageKit.Text(text, 13, bold: true, color: PageKit.Secondary);
            h.Margin = new Thickness(0, 14, 0, 2);
            // The heading level lets screen readers jump between the Colour, Icon and Bot
            // sections.
            AutomationProperties.SetHeadingLevel(h, AutomationHeadingLevel.Level2);
            body.Children.Add(h);
        }

        void Note(string text)
        {
            body.Children.Add(PageKit.Text(text, 12, wrap: true, color: PageKit.Secondary));
        }

        void Row(string label, FrameworkElement control)
        {
            // The label takes the star column and the control the auto column, so the control sits
            // at its natural width on the right.
            var r = new Grid { ColumnSpacing = 12, MinHeight = 36 };
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var l = PageKit.Text(label);
            l.VerticalAlignment = VerticalAlignment.Center;
            r.Children.Add(l);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            r.Children.Add(control);
            body.Children.Add(r);
        }

        void Render()
        {
            // Each rebuild starts from an empty panel, so controls are recreated with current
            // values rather than updated in place.
            body.Children.Clear();
            // Reading Draft once keeps every row in this rebuild consistent with the same state.
            var draft = model.Draft; // one snapshot per rebuild
            var color = model.Color;

            var head = new Grid { ColumnSpacing = 10 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // With no colour the header glyph uses the secondary brush; otherwise it is painted
            // solid in Ink(color).
            head.Children.Add(Glyph(model.ShownIcon, 16, color is null ? PageKit.Secondary : PageKit.Solid(Ink(color))));
            // The name commits on Enter and when focus leaves, unless the list
            // is being deleted.
            var name = new TextBox { Text = model.Name, PlaceholderText = "List Name" };
            AutomationProperties.SetName(name, "List Name");
            AutomationProperties.SetAutomationId(name, "tasks.list-edit.name");
            // Every keystroke writes the text to model.Name; committing is a separate step.
            name.TextChanged += (_, _) => model.Name = name.Text;
            name.KeyDown += (_, e) =>
            {
                if (e.Key != Windows.System.VirtualKey.Enter) return;
                e.Handled = true;
                // The commit is started without awaiting it, and the box is then reloaded from
                // model.Name so it shows whatever the model holds after the commit's synchronous
                // part.
                _ = model.CommitNameAsync();
                name.Text = model.Name;
            };
            // Once deleting is set, a list about to be deleted is not renamed when the box loses
            // focus.
            name.LostFocus += (_, _) => { if (!deleting) model.CommitNameAsync(); };
            Grid.SetColumn(name, 1);
            head.Children.Add(name);
            body.Children.Add(head);

            // When ShowsExtras is false, only the name row and the delete button are built.
            if (model.ShowsExtras)
            {
                Header("Colour");
                var colors = new VariableSizedWrapGrid
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    ItemWidth = 40,
                    ItemHeight = 40,
                };
                foreach (var c in TodoListColors.All)
                {
                    var selected = c == color;
                    var swatch = new Grid { Width = 36, Height = 36 };
                    // A selected swatch stacks a 36-pixel ring in its own colour, the 28-pixel
                    // fill and a white check mark; an unselected one shows only the fill.
                    if (selected)
                        swatch.Children.Add(new Ellipse
                        {
                            Width = 36,
                            Height = 36,
                            Stroke = PageKit.Solid(Ink(c)),
                            StrokeThickness = 2,
                        });
                    swatch.Children.Add(new Ellipse { Width = 28, Height = 28, Fill = PageKit.Solid(Ink(c)) });
                    if (selected)
                        swatch.Children.Add(new FontIcon
                        {
                            Glyph = "\uE73E",
                            FontSize = 13,
                            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                            Foreground = PageKit.Solid(Microsoft.UI.Colors.White),
                        });
                    var btn = new Button { Content = swatch, Padding = new Thickness(0), Style = PageKit.Style("QuietButtonStyle") };
                    AutomationProperties.SetName(btn, TodoListColors.Name(c));
                    // The "Selected" item status lets assistive technology announce the current
                    // choice; other swatches get an empty status.
                    AutomationProperties.SetItemStatus(btn, selected ? "Selected" : "");
                    AutomationProperties.SetAutomationId(btn, "tasks.list-edit.color." + c);
                    // Click handlers only call the model, and the new selection appears when the
                    // model's Changed event brings another Render.
                    btn.Click += (_, _) => model.PickColorAsync(c);
                    colors.Children.Add(btn);
                }

                body.Children.Add(colors);
                Note("A small dot in this colour marks the list’s tasks in Today, Upcoming and search.");

                Header("Icon");
                var icons = new VariableSizedWrapGrid
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    ItemWidth = 44,
                    ItemHeight = 44,
                };
                foreach (var f in TodoListIcons.All)
                {
                    // A null draft icon is compared as "", so no tile is marked selected while the
                    // icon is unset.
                    var selected = (draft.Icon ?? "") == f;
                    var tile = new Grid { Width = 36, Height = 36 };
                    // A selected tile is filled with the list colour, or with the accent brush
                    // when there is no colour. Unselected tiles get the secondary control fill,
                    // and their glyph keeps its default foreground.
                    tile.Children.Add(new Ellipse
                    {
                        Width = 36,
                        Height = 36,
                        Fill = selected
                            ? (color is null ? PageKit.Brush("AccentFillColorDefaultBrush") : PageKit.Solid(Ink(color)))
                            : PageKit.Brush("ControlFillColorSecondaryBrush"),
                    });
                    tile.Children.Add(Glyph(f, 16, selected ? PageKit.Brush("TextOnAccentFillColorPrimaryBrush") : null));
                    var btn = new Button { Content = tile, Padding = new Thickness(0), Style = PageKit.Style("QuietButtonStyle") };
                    AutomationProperties.SetName(btn, TodoListIcons.Spoken(f));
                    AutomationProperties.SetItemStatus(btn, selected ? "Selected" : "");
                    AutomationProperties.SetAutomationId(btn, "tasks.list-edit.icon." + f);
                    btn.Click += (_, _) => model.PickIconAsync(f);
                    icons.Children.Add(btn);
                }

                body.Children.Add(icons);

                Header("Bot");
                var keeper = new ComboBox { MinWidth = 180 };
                // The "No One" item is tagged "", which stands for no bot in every comparison
                // against Draft.Bot ?? "".
                keeper.Items.Add(new ComboBoxItem { Content = "No One", Tag = "" });
                foreach (var (id, botName) in model.Bots)
                    keeper.Items.Add(new ComboBoxItem { Content = botName, Tag = id });
                var kept = draft.Bot;
                // A bot id that is kept but missing from model.Bots gets an extra item named by
                // model.BotName, so the current value can still be shown and selected.
                if (kept is not null && !model.Bots.Any(b => b.Id == kept))
                    keeper.Items.Add(new ComboBoxItem { Content = model.BotName(kept), Tag = kept });
                // FindIndex returns -1 when no tag matches, and Math.Max turns that into 0, the
                // "No One" item.
                keeper.SelectedIndex = Math.Max(0, keeper.Items.Cast<ComboBoxItem>().ToList().FindIndex(
                    x => x.Tag as string == (draft.Bot ?? "")));
                AutomationProperties.SetName(keeper, "Kept By");
                AutomationProperties.SetAutomationId(keeper, "tasks.list-edit.bot");
                // The handler is attached after SelectedIndex is set, so the initial selection
                // does not call the model. Picking "No One" passes "" to SetBotAsync.
                keeper.SelectionChanged += (_, _) =>
                {
                    if (keeper.SelectedItem is ComboBoxItem { Tag: string chosen } && chosen != (model.Draft.Bot ?? ""))
                        model.SetBotAsync(chosen);
                };
                Row("Kept By", keeper);

                if (model.ShowsNewTasks)
                {
                    var adds = new ComboBox { MinWidth = 180 };
                    adds.Items.Add(new ComboBoxItem { Content = "Add Without Asking", Tag = false });
                    adds.Items.Add(new ComboBoxItem { Content = "Ask First", Tag = true });
                    // Only an explicit false selects "Add Without Asking"; both null and true show
                    // "Ask First".
                    adds.SelectedIndex = draft.AsksFirst != false ? 1 : 0;
                    AutomationProperties.SetName(adds, "New Tasks");
                    AutomationProperties.SetAutomationId(adds, "tasks.list-edit.adds");
                    adds.SelectionChanged += (_, _) =>
                    {
                        // The check compares against a nullable value. When AsksFirst is null,
                        // choosing "Ask First" still calls the setter, because true != null.
                        if (adds.SelectedItem is ComboBoxItem { Tag: bool asks } && asks != model.Draft.AsksFirst)
                            model.SetAsksFirstAsync(asks);
                    };
                    Row("New Tasks", adds);
                }

                // BotFooter is shown after the bot rows whether or not the New Tasks row appears.
                Note(model.BotFooter);

                // The empty on and off contents hide the switch's own text, leaving the row label
                // as the only caption.
                var today = new ToggleSwitch { IsOn = draft.InToday, OnContent = "", OffContent = "" };
                AutomationProperties.SetName(today, "Show in Today");
                AutomationProperties.SetAutomationId(today, "tasks.list-edit.today");
                today.Toggled += (_, _) =>
                {
                    // The check uses a fresh model.Draft rather than this rebuild's snapshot, so a
                    // toggle is tested against the current state.
                    if (today.IsOn != model.Draft.InToday) model.SetInTodayAsync(today.IsOn);
                };

                body.Children.Add(new Border { Height = 10 });
                Row("Show in Today", today);
                Note(TaskListEditCopy.TodayFooter);
            }

            var delete = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
            delete.Children.Add(new FontIcon { Glyph = "\uE74D", FontSize = 14, Foreground = PageKit.Critical });
            delete.Children.Add(new TextBlock { Text = "Delete List…", Foreground = PageKit.Critical });
            var pill = new Button { Content = delete, Margin = new Thickness(0, 18, 0, 0), Style = PageKit.Style("QuietButtonStyle") };
            AutomationProperties.SetName(pill, "Delete List…");
            AutomationProperties.SetAutomationId(pill, "tasks.list-edit.delete");
            // The button deletes nothing itself; it sets the flag and hides the dialog, and the
            // caller acts on the true result.
            pill.Click += (_, _) =>
            {
                deleting = true;
                dialog?.Hide();
            };
            body.Children.Add(pill);
        }

        // TryEnqueue defers each rebuild onto the captured UI queue instead of running it inside
        // the model's event.
        model.Changed += () => ui.TryEnqueue(Render);
        Render();
        dialog = new ContentDialog { Title = "Edit List", Content = scroll, CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close };
        // Closing fires for Done as well as for Hide. The name commit is started there without
        // being awaited.
        dialog.Closing += (_, _) =>
        {
            if (!deleting) _ = model.CommitNameAsync();
        };
        await PageKit.ShowAsync(root, dialog);
        // True only when the delete button was what closed the dialog.
        return deleting;
    }
}
