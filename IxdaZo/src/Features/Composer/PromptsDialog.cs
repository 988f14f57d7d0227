/*
 * Shows the prompt library in a dialog whose browse view and editor view share one grid cell and
 * are switched by visibility. Rebuild is subscribed to library.Changed, so the list redraws
 * whenever the library reports a change, and the handler is removed when the dialog closes.
 * Choosing a prompt hides the dialog and splices the prompt's text into the message box at its
 * selection through ComposerText.InsertPrompt. Delete keeps what it removed so the Undo link can
 * restore it.
 */
using Taltedex.Core.Composer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.DataTransfer;

namespace IxdaZo.Features.Composer;

/// <summary>The prompt library. Click one and its text goes into the message box to be edited and sent.</summary>
internal static class PromptsDialog
{
    /// <summary>Opens the library; a chosen prompt goes into the given message box.</summary>
    public static async Task ShowAsync(XamlRoot root, PromptLibrary library, TextBox composer)
    {
        ContentDialog dialog = new() { Title = "Prompts", CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close };

        StackPanel list = new();
        StackPanel undo = new() { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };
        var undoText = Ui.Text("", 13, secondary: true);
        HyperlinkButton restore = new() { Content = "Undo" };
        undo.Children.Add(undoText);
        undo.Children.Add(restore);
        // Holds only the result of the latest delete, so a second delete replaces it and Undo
        // restores just that one.
        IReadOnlyList<DeletedPrompt> lastDeleted = [];
        // The Undo link hides itself after restoring, so the same entries can't be restored twice
        // through it.
        restore.Click += (_, _) => { library.Restore(lastDeleted); undo.Visibility = Visibility.Collapsed; };

        StackPanel browse = new() { Spacing = 8 };
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button add = new() { Content = "New Prompt…" };
        head.Children.Add(add);

        // Saving the current message is the quick way to keep what was just written: no title, nothing to fill in.
        string current = ComposerText.SendText(composer.Text);
        if (current.Length > 0 && !library.Contains(current))
        {
            Button save = new() { Content = "Save Current Message" };
            save.Click += (_, _) => { library.Add(current, ""); save.Visibility = Visibility.Collapsed; };
            head.Children.Add(save);
        }

        StackPanel editor = new() { Spacing = 8, Visibility = Visibility.Collapsed };
        TextBox title = new() { PlaceholderText = "Title (optional)" };
        TextBox body = new() { PlaceholderText = "Write the prompt…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180 };
        AutomationProperties.SetName(title, "Title");
        AutomationProperties.SetName(body, "Prompt");
        StackPanel editButtons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        Button cancel = new() { Content = "Cancel" };
        Button saveNew = new() { Content = "Save", Style = Ui.Res<Style>("AccentButtonStyle") };
        editButtons.Children.Add(cancel);
        editButtons.Children.Add(saveNew);
        TextBlock editorTitle = Ui.Text("", 14, bold: true, wrap: true);
        editor.Children.Add(editorTitle);
        editor.Children.Add(title);
        editor.Children.Add(body);
        editor.Children.Add(editButtons);

        // A null value means the editor creates a new prompt; otherwise it holds the id of the
        // prompt being edited.
        Guid? editing = null;
        // Called with null for a new, empty prompt or with a prompt to load it into the editor.
        // Either way the view switches from browse to editor.
        void Write(SavedPrompt? prompt)
        {
            editing = prompt?.Id;
            editorTitle.Text = prompt is null ? "New Prompt" : "Edit Prompt";
            title.Text = prompt?.Title ?? "";
            body.Text = prompt?.Text ?? "";
            browse.Visibility = Visibility.Collapsed;
            editor.Visibility = Visibility.Visible;
            body.Focus(FocusState.Programmatic);
        }
        void Back() { editor.Visibility = Visibility.Collapsed; browse.Visibility = Visibility.Visible; }
        void Put(SavedPrompt prompt)
        {
            dialog.Hide();
            // The composer's selection start and length go in with the old text, and the returned
            // caret becomes the new selection start.
            var (text, caret) = ComposerText.InsertPrompt(composer.Text, composer.SelectionStart, composer.SelectionLength, prompt.Text);
            composer.Text = text;
            composer.SelectionStart = caret;
            composer.Focus(FocusState.Programmatic);
        }
        void Rebuild()
        {
            list.Children.Clear();
            // The placeholder is shown only for an empty library, and the loop below then adds
            // nothing.
            if (library.Prompts.Count == 0)
            {
                StackPanel none = new() { Spacing = 6, Margin = new(12, 30, 12, 30), HorizontalAlignment = HorizontalAlignment.Center };
                none.Children.Add(new TextBlock { Text = "No Prompts Yet", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
                var hint = Ui.Text("Keep the prompts you use often here. A click puts one in the message box.", 13, secondary: true, wrap: true);
                hint.TextAlignment = TextAlignment.Center;
                none.Children.Add(hint);
                list.Children.Add(none);
            }
            foreach (var prompt in library.Prompts)
            {
                StackPanel text = new();
                text.Children.Add(Ui.Text(prompt.DisplayTitle, 14, bold: true));
                if (prompt.Preview.Length > 0) text.Children.Add(Ui.Text(prompt.Preview, 12, secondary: true));
                // Clicking the row and choosing the menu's first item both call Put with the same
                // prompt.
                var open = Ui.Row(text, (_, _) => Put(prompt));
                AutomationProperties.SetName(open, prompt.DisplayTitle);
                MenuFlyout menu = new();
                MenuFlyoutItem use = new() { Text = "Put in Message Box" }; use.Click += (_, _) => Put(prompt);
                MenuFlyoutItem edit = new() { Text = "Edit…" }; edit.Click += (_, _) => Write(prompt);
                MenuFlyoutItem copy = new() { Text = "Copy" }; copy.Click += (_, _) => { DataPackage d = new(); d.SetText(prompt.Text); Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(d); };
                MenuFlyoutItem delete = new() { Text = "Delete", Foreground = Ui.Res<Microsoft.UI.Xaml.Media.Brush>("SystemFillColorCriticalBrush") };
                delete.Click += (_, _) =>
                {
                    // Delete takes a list of ids and returns the removed entries, which are kept
                    // so Undo can restore them.
                    lastDeleted = library.Delete([prompt.Id]);
                    undoText.Text = "Deleted “" + prompt.DisplayTitle + "”";
                    undo.Visibility = Visibility.Visible;
                };
                menu.Items.Add(use);
                menu.Items.Add(edit);
                menu.Items.Add(copy);
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(delete);
                open.ContextFlyout = menu;
                list.Children.Add(open);
            }
        }
        add.Click += (_, _) => Write(null);
        cancel.Click += (_, _) => Back();
        saveNew.Click += (_, _) =>
        {
            // A blank body is ignored and the editor stays open; a blank title is allowed.
            if (body.Text.Trim().Length == 0) return;
            if (editing is { } id) library.Update(id, title.Text, body.Text);
            else library.Add(body.Text, title.Text);
            Back();
        };

        browse.Children.Add(head);
        browse.Children.Add(new ScrollViewer { Content = list, Height = 340 });
        browse.Children.Add(undo);
        browse.Children.Add(Ui.Text("A click puts the prompt in the message box. Kept on this PC, for every bot and chat.", 12, secondary: true, wrap: true));

        // Both views sit in the same grid cell, and only one is visible at a time.
        Grid panel = new() { Width = 460 };
        panel.Children.Add(browse);
        panel.Children.Add(editor);
        dialog.Content = panel;

        library.Changed += Rebuild;
        Rebuild();
        // The handler is removed in finally so that the library stops rebuilding this dialog's
        // list once it has closed.
        try { await Ui.Show(root, dialog); }
        finally { library.Changed -= Rebuild; }
    }
}
