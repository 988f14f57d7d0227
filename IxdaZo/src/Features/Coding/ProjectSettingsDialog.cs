/*
 * Builds a modal editor for one project's settings as a stack of label and control rows. Every
 * control writes into a local immutable draft record through `with` copies. Nothing reaches the
 * store until Save, with one exception: the repository Link/Change action saves the draft before
 * opening the repository flow. Rebuild recreates every row from the draft, and choices that change
 * what is shown call it again. SettingRow gives each row the same two-column layout, and two
 * static tables feed the auto-Done and reasoning selectors.
 */
using Taltedex.Core.Coding;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IxdaZo.Features.Coding;

/// Per-project settings: chat keeping and auto-Done, a coding-project block
/// (on/off + repository), notifications, new-chat defaults, and project badge look.
public static class ProjectSettingsDialog
{
    /// Edit a project's settings. Stages edits on a draft saved when the user
    /// confirms. Returns the saved settings, or null on cancel. `projectKey` is
    /// the project key, `projectLabel` its display name, `defaultFolder` its first session
    /// folder.
    public static async Task<ProjectSettings?> PresentAsync(XamlRoot root,
        string projectKey, string projectLabel, string defaultFolder, CodingStore store)
    {
        // The draft starts as the store's current settings. Handlers reassign this captured local,
        // so controls created by a later Rebuild read the latest edits.
        var draft = store.SettingsFor(projectKey);
        // The repository link is read once and never reassigned here, so the Repository row shows
        // the link state from when the dialog opened.
        var repo = store.RepoFor(projectKey);

        var body = new StackPanel { Spacing = 8, MinWidth = 440 };
        // Handlers close over the draft and not over the controls, so clearing and recreating
        // every control loses no edits.
        void Rebuild()
        {
            body.Children.Clear();

            // — Chats — keep toggles, quiet-chat auto-Done and auto-Done on PR merge.
            body.Children.Add(PageKit.Header("Chats"));
            var keepToggle = new ToggleSwitch { IsOn = draft.KeepChatsInProject, OnContent = "", OffContent = "" };
            keepToggle.Toggled += (_, _) => draft = draft with { KeepChatsInProject = keepToggle.IsOn };
            body.Children.Add(SettingRow("Keep chats in this project", keepToggle));
            var pinsToggle = new ToggleSwitch { IsOn = draft.PinsStayInProject, OnContent = "", OffContent = "" };
            pinsToggle.Toggled += (_, _) => draft = draft with { PinsStayInProject = pinsToggle.IsOn };
            body.Children.Add(SettingRow("Pinned chats stay in project", pinsToggle));
            var autoDays = new ComboBox { MinWidth = 150 };
            foreach (var opt in AutoDoneOptions)
                autoDays.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt.Days });
            // Initial values are set before the handlers are attached, so they don't write back to
            // the draft. FindIndex returns -1 for a stored day count missing from the table. For
            // example, 5 gives -1, which is clamped to 0, so the box shows "Off" while the draft
            // keeps 5 until the user picks an option.
            autoDays.SelectedIndex = Math.Max(0, Array.FindIndex(AutoDoneOptions, x => x.Days == draft.AutoDone.Days));
            // The "Off" entry's Tag is null, so `as int?` yields null Days.
            autoDays.SelectionChanged += (_, _) => { if (autoDays.SelectedItem is ComboBoxItem i) draft = draft with { AutoDone = draft.AutoDone with { Days = i.Tag as int? } }; };
            body.Children.Add(SettingRow("Move quiet chats to Done", autoDays));
            var onMerge = new ToggleSwitch { IsOn = draft.AutoDone.OnMerge, OnContent = "", OffContent = "" };
            onMerge.Toggled += (_, _) => draft = draft with { AutoDone = draft.AutoDone with { OnMerge = onMerge.IsOn } };
            body.Children.Add(SettingRow("Move to Done when PR merges", onMerge));

            // — Coding block: off hides the Repository row; flipping on rebuilds
            // the body so the row appears immediately.
            body.Children.Add(PageKit.Header("Coding"));
            var codingToggle = new ToggleSwitch { IsOn = draft.CodingProject, OnContent = "", OffContent = "" };
            // Rebuild is required because the Repository row exists only while CodingProject is
            // on.
            codingToggle.Toggled += (_, _) => { draft = draft with { CodingProject = codingToggle.IsOn }; Rebuild(); };
            body.Children.Add(SettingRow("Coding Project (PR Pipeline)", codingToggle));
            if (draft.CodingProject)
            {
                // The public repository name is shown in preference to the local path.
                var path = repo == null ? "Not linked" : (repo.PublicRepo ?? repo.Path);
                var change = PageKit.Quiet(repo == null ? "Link…" : "Change…", () =>
                {
                    // The draft is stored before the repository flow opens. Cancelling the dialog
                    // afterwards does not undo this save.
                    store.SaveSettings(draft);
                    CodingFeature.OpenProjectRepository(new CodingProjectContext(projectKey, projectLabel, defaultFolder, null));
                });
                body.Children.Add(SettingRow($"Repository ({path})", change));
            }

            // — Notifications —
            body.Children.Add(PageKit.Header("Notifications"));
            var notifyBox = new ComboBox { MinWidth = 150 };
            notifyBox.Items.Add(new ComboBoxItem { Content = "All Activity", Tag = ProjectNotifyMode.All });
            notifyBox.Items.Add(new ComboBoxItem { Content = "Needs Me Only", Tag = ProjectNotifyMode.NeedsMe });
            notifyBox.Items.Add(new ComboBoxItem { Content = "Mute", Tag = ProjectNotifyMode.Mute });
            // Any mode other than NeedsMe or Mute selects index 0, "All Activity".
            notifyBox.SelectedIndex = draft.Notify switch { ProjectNotifyMode.NeedsMe => 1, ProjectNotifyMode.Mute => 2, _ => 0 };
            notifyBox.SelectionChanged += (_, _) => { if (notifyBox.SelectedItem is ComboBoxItem i && i.Tag is ProjectNotifyMode m) draft = draft with { Notify = m }; };
            body.Children.Add(SettingRow("Project notifications", notifyBox));

            // — New Chats defaults (blank = bot default) —
            body.Children.Add(PageKit.Header("New Chats"));
            var modelBox = new TextBox { Text = draft.NewChat.Model ?? "", PlaceholderText = "Bot default", Width = 190 };
            // Whitespace-only text becomes null, which means the bot default. Other text is stored
            // trimmed, so "  abc " is stored as "abc".
            modelBox.TextChanged += (_, _) => draft = draft with { NewChat = draft.NewChat with { Model = string.IsNullOrWhiteSpace(modelBox.Text) ? null : modelBox.Text.Trim() } };
            body.Children.Add(SettingRow("Model override", modelBox));
            var reasonBox = new ComboBox { MinWidth = 150 };
            // "Default" maps to a null Tag. Other labels are stored lowercased, so "High" becomes
            // "high".
            foreach (var r in ReasoningOptions) reasonBox.Items.Add(new ComboBoxItem { Content = r, Tag = r == "Default" ? null : r.ToLowerInvariant() });
            // The match ignores case, so a stored "high" finds "High" at index 3. A null or
            // unknown value gives -1, and the box falls back to index 0, "Default".
            var rIdx = Array.FindIndex(ReasoningOptions, r => string.Equals(r, draft.NewChat.Reasoning, StringComparison.OrdinalIgnoreCase));
            reasonBox.SelectedIndex = rIdx >= 0 ? rIdx : 0;
            reasonBox.SelectionChanged += (_, _) => { if (reasonBox.SelectedItem is ComboBoxItem i) draft = draft with { NewChat = draft.NewChat with { Reasoning = i.Tag as string } }; };
            body.Children.Add(SettingRow("Reasoning effort", reasonBox));

            // — Look (project badge) —
            // Icon presets + swatches; clicking the picked icon again clears it.
            body.Children.Add(PageKit.Header("Look"));
            var emojiRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            foreach (var (em, tip) in RepoPathHelpers.IconPresets)
            {
                // The picked state is computed on each rebuild and captured by this button's
                // handler.
                var picked = draft.Look.Emoji == em;
                var b = new Button { Content = em, Padding = new Thickness(6, 4, 6, 4),
                    Background = picked ? PageKit.AccentWash(0.18) : PageKit.Solid(Microsoft.UI.Colors.Transparent) };
                ToolTipService.SetToolTip(b, tip);
                // Clicking the already-picked icon clears the emoji to null. Clicking any other
                // icon sets it. The rebuild then moves the highlight.
                b.Click += (_, _) => { draft = draft with { Look = draft.Look with { Emoji = picked ? null : em } }; Rebuild(); };
                emojiRow.Children.Add(b);
            }
            body.Children.Add(emojiRow);

            var swatchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 4) };
            foreach (var (k, name, r, g, bb) in RepoPathHelpers.Swatches)
            {
                // A swatch click always sets its colour. Unlike the icons, clicking the selected
                // swatch does not clear the colour.
                var sel = draft.Look.Color == k;
                var col = new Ellipse { Width = 20, Height = 20, Fill = PageKit.Solid(PageKit.Rgb(r, g, bb)),
                    Stroke = sel ? PageKit.Brush("TextFillColorPrimaryBrush") : null, StrokeThickness = sel ? 2 : 0 };
                var day = new Button { Content = col, Padding = new Thickness(2), Style = PageKit.Style("QuietButtonStyle") };
                // The button's only content is an ellipse, so this name gives screen readers a
                // label for the colour.
                AutomationProperties.SetName(day, name);
                day.Click += (_, _) => { draft = draft with { Look = draft.Look with { Color = k } }; Rebuild(); };
                swatchRow.Children.Add(day);
            }
            body.Children.Add(swatchRow);

            var branchToggle = new ToggleSwitch { IsOn = draft.Look.ShowBranchOnRows, OnContent = "", OffContent = "" };
            branchToggle.Toggled += (_, _) => draft = draft with { Look = draft.Look with { ShowBranchOnRows = branchToggle.IsOn } };
            body.Children.Add(SettingRow("Show branch on rows", branchToggle));
        }
        Rebuild();

        var dlg = new ContentDialog
        {
            Title = $"{projectLabel} Settings",
            Content = new ScrollViewer { Content = body, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        // Any result other than Primary, such as Cancel or closing the dialog, returns null
        // without saving the draft.
        if (await PageKit.ShowAsync(root, dlg) != ContentDialogResult.Primary) return null;
        store.SaveSettings(draft);
        return draft;
    }

    // Settings pages do not use a top/bottom split: every label lives in a fixed
    // left column and every control is trailing and vertically centred. This lets
    // switches, selectors, swatches and link actions share one geometry.
    private static FrameworkElement SettingRow(string label, FrameworkElement control)
    {
        // The star column takes the remaining width for the label, which wraps. The auto column
        // sizes the control to its natural width at the trailing edge.
        var grid = new Grid { ColumnSpacing = 12, MinHeight = 34 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = PageKit.Text(label, 14, bold: false, wrap: true);
        text.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(text);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Null Days means auto-Done is off. Entries are matched against the draft by Days, and the
    /// combo box index follows this order.
    /// </summary>
    private static readonly (string Label, int? Days)[] AutoDoneOptions =
    {
        ("Off", null), ("After 3 days", 3), ("After 7 days", 7), ("After 14 days", 14), ("After 30 days", 30),
    };

    /// <summary>
    /// Order matters because the reasoning selector maps positions to these entries. Only "Default"
    /// stores null, and every other label is stored lowercased.
    /// </summary>
    private static readonly string[] ReasoningOptions = { "Default", "Low", "Medium", "High", "Max" };
}
