/*
 * Builds and runs a modal form that collects a new connector into a ConnectorDraft, submits it
 * through the model's API, and returns the added name. ShowAsync keeps the draft, the refused
 * names and the adding flag as local state that its nested functions share. Changes that add,
 * remove or swap controls call Rebuild, which clears the form and redraws it from the draft. Plain
 * typing only calls Refresh, which rewrites the two notes and the Add button's state. The
 * primary-button handler defers the close while the add and reload run, and the Closing handler
 * blocks or confirms a dismissal based on that same state.
 */
using Taltedex.Core.Capabilities;
using IxdaZo.Features;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// The modal for adding a connector to the selected bot's MCP list: a service
/// on the internet, or a program on this computer. Each decision sits where
/// the information it asks for belongs: the URL under "Web Address",
/// arguments under "Command". A name whose addition was refused counts as
/// taken. Returns the added name, or null when nothing was added. A first
/// Cancel on a filled-in form asks before discarding it.
/// </summary>
internal static class AddConnectorDialog
{
    /// <summary>
    /// Returns the trimmed name that was added, or null when the dialog closes any other way.
    /// </summary>
    public static async Task<string?> ShowAsync(CapabilitiesModel model)
    {
        var draft = new ConnectorDraft();
        var refused = new HashSet<string>();
        // True while an add is in flight; while it is set, Add is disabled and the dialog cannot
        // be dismissed.
        bool adding = false;
        // Set only after a successful add, and read by both handlers to let the dialog close.
        string? added = null;

        var form = new StackPanel { Spacing = 12, Width = 460 };
        var dialog = new ContentDialog
        {
            Title = "Add a Connector",
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new ScrollViewer { Content = form, MaxHeight = 520,
                                         HorizontalScrollMode = ScrollMode.Disabled }
        };
        // Both notes are created once and re-added after every Rebuild, so Refresh can keep
        // writing to the same controls.
        var nameNote = Kit.Text(string.Empty, 12, secondary: true, wrap: true);
        var typeNote = Kit.Text(string.Empty, 12, secondary: true, wrap: true);

        // Names already on the server list plus names refused during this session; a null list
        // counts as empty.
        IEnumerable<string> Taken() => (model.Servers ?? new List<McpServer>())
            .Select(server => server.Name).Concat(refused);

        TextBox Field(string placeholder, string value, Action<string> set, string name)
        {
            var textBox = new TextBox
            {
                PlaceholderText = placeholder,
                Text = value,
                IsSpellCheckEnabled = false
            };
            AutomationProperties.SetName(textBox, name);
            // Typing updates the draft and refreshes but never rebuilds, so the box is not
            // recreated and keeps its focus and caret.
            textBox.TextChanged += (_, _) => { set(textBox.Text); Refresh(); };
            return textBox;
        }

        // Draws a heading, one key/value row per pair, and an add link for the given list. Each
        // row writes straight into its Pair object, and adding or removing a pair rebuilds the
        // form.
        void Entries(string title, string add, List<ConnectorDraft.Pair> list,
                     bool secretValues)
        {
            form.Children.Add(Heading(title));
            foreach (var pair in list.ToList())
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition
                    { Width = GridLength.Auto });
                var keyBox = Field("KEY", pair.Key, value => pair.Key = value, "Key");
                keyBox.FontFamily = Kit.Res<FontFamily>("CodeFont");
                row.Children.Add(keyBox);
                // Masking is decided when the row is drawn: with secretValues true, a key matching
                // SECRET_KEY gets a PasswordBox instead of a text box.
                bool isSecret = secretValues &&
                                McpEntryMask.SECRET_KEY.IsMatch(pair.Key);
                FrameworkElement valueBox = isSecret
                    ? new PasswordBox { PlaceholderText = "value", Password = pair.Value }
                    : Field("value", pair.Value, value => pair.Value = value, "Value");
                if (valueBox is PasswordBox password)
                {
                    password.PasswordChanged += (_, _) =>
                    {
                        pair.Value = password.Password;
                        Refresh();
                    };
                }
                Grid.SetColumn(valueBox, 1);
                row.Children.Add(valueBox);
                var remove = new Button { Content = Kit.Glyph("\uE738") };
                AutomationProperties.SetName(remove, "Remove");
                // Removing a pair rebuilds the form so the rows match the shortened list.
                remove.Click += (_, _) => { list.Remove(pair); Rebuild(); };
                Grid.SetColumn(remove, 2);
                row.Children.Add(remove);
                // Committing a key whose secrecy changed re-renders, so the
                // value field is masked exactly when the key names a secret.
                keyBox.LostFocus += (_, _) =>
                {
                    if (secretValues && McpEntryMask.SECRET_KEY.IsMatch(pair.Key) != isSecret) Rebuild();
                };
                form.Children.Add(row);
            }
            form.Children.Add(Kit.Link("+ " + add, () => { list.Add(new ConnectorDraft.Pair()); Rebuild(); }));
        }

        // Clears the form and redraws every control from the draft. It ends with Refresh so the
        // notes and the Add button match the new layout.
        void Rebuild()
        {
            form.Children.Clear();
            form.Children.Add(Field("Name", draft.Name, value => draft.Name = value, "Name"));
            form.Children.Add(nameNote);

            form.Children.Add(Heading("Type"));
            var type = new RadioButtons { MaxColumns = 2 };
            type.Items.Add("Web Address");
            type.Items.Add("Command");
            // Index 0 means Web and 1 means Command; the handler maps any index other than 1 back to
            // Web.
            type.SelectedIndex = draft.Kind == ConnectorDraft.Kinds.Web ? 0 : 1;
            type.SelectionChanged += (_, _) =>
            {
                var kind = type.SelectedIndex == 1
                    ? ConnectorDraft.Kinds.Command : ConnectorDraft.Kinds.Web;
                // Only a real change of kind rebuilds, swapping the address fields for the command
                // fields; the draft keeps the values typed for both.
                if (kind != draft.Kind) { draft.Kind = kind; Rebuild(); }
            };
            form.Children.Add(type);
            form.Children.Add(typeNote);

            if (draft.Kind == ConnectorDraft.Kinds.Web)
            {
                form.Children.Add(Heading("Web Address"));
                form.Children.Add(Field("https://example.com/mcp", draft.Url,
                                        value => draft.Url = value, "Web Address"));
                var auth = new ComboBox { Header = "Sign-In", MinWidth = 200 };
                foreach (var value in Enum.GetValues<ConnectorDraft.Auths>())
                    auth.Items.Add(ConnectorDraft.AuthTitle(value));
                // Items come from Enum.GetValues and the index is cast to and from Auths, so this
                // holds only while the enum values run contiguously from zero; for example,
                // picking the third item gives (Auths)2.
                auth.SelectedIndex = (int)draft.Auth;
                auth.SelectionChanged += (_, _) =>
                {
                    var value = (ConnectorDraft.Auths)auth.SelectedIndex;
                    if (value != draft.Auth) { draft.Auth = value; Rebuild(); }
                };
                form.Children.Add(auth);
                // The token row exists only for Bearer sign-in. Switching away rebuilds without it,
                // but draft.Token keeps its value until a successful add clears it.
                if (draft.Auth == ConnectorDraft.Auths.Bearer)
                {
                    var row = new Grid { ColumnSpacing = 8 };
                    row.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var token = new PasswordBox { PlaceholderText = "Token", Password = draft.Token };
                    AutomationProperties.SetName(token, "Token");
                    token.PasswordChanged += (_, _) =>
                    {
                        draft.Token = token.Password;
                        Refresh();
                    };
                    row.Children.Add(token);
                    var paste = Kit.Button("Paste", async () =>
                    {
                        var value = await Kit.Paste();
                        // A null paste leaves the token unchanged; setting Password raises
                        // PasswordChanged, which copies the value into the draft.
                        if (value is not null) token.Password = value;
                    });
                    Grid.SetColumn(paste, 1);
                    row.Children.Add(paste);
                    form.Children.Add(row);
                }
                Entries("Headers", "Add Header", draft.Headers, secretValues: true);
            }
            else
            {
                form.Children.Add(Heading("Command"));
                form.Children.Add(Field("npx", draft.Command,
                                        value => draft.Command = value, "Command"));
                form.Children.Add(Heading("Arguments"));
                // Arguments keep their order, one text box each, and use only the Value of each
                // Pair.
                foreach (var arg in draft.Args.ToList())
                {
                    var row = new Grid { ColumnSpacing = 8 };
                    row.ColumnDefinitions.Add(new ColumnDefinition
                        { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(Field("Argument", arg.Value, value => arg.Value = value, "Argument"));
                    var remove = new Button { Content = Kit.Glyph("\uE738") };
                    AutomationProperties.SetName(remove, "Remove");
                    remove.Click += (_, _) => { draft.Args.Remove(arg); Rebuild(); };
                    Grid.SetColumn(remove, 1);
                    row.Children.Add(remove);
                    form.Children.Add(row);
                }
                form.Children.Add(Kit.Link("+ Add Argument", () => { draft.Args.Add(new ConnectorDraft.Pair()); Rebuild(); }));
                Entries("Environment Variables", "Add Environment Variable", draft.Env, secretValues: true);
                form.Children.Add(Heading("Working Directory"));
                form.Children.Add(Field("Optional", draft.Cwd,
                                        value => draft.Cwd = value, "Working Directory"));
            }
            Refresh();
        }

        void Refresh()
        {
            // A format error outranks the taken check, and an empty name shows the plain hint
            // instead of an error.
            if (draft.TrimmedName.Length > 0 && !draft.NameValid)
            {
                nameNote.Text = "Names use 1-64 letters, digits, dots, dashes, or underscores.";
                nameNote.Foreground = Kit.Critical;
            }
            else if (draft.NameTaken(Taken()))
            {
                nameNote.Text = "That name is already used.";
                nameNote.Foreground = Kit.Critical;
            }
            else
            {
                nameNote.Text = $"Add a connector to {model.BotName}.";
                nameNote.Foreground = Kit.Secondary;
            }
            typeNote.Text = draft.Kind == ConnectorDraft.Kinds.Web
                ? "A service on the internet."
                : "A program on the computer running Taltedex.";
            // Add is enabled only when the draft is complete against the taken names and no add is
            // running.
            dialog.IsPrimaryButtonEnabled = draft.IsComplete(Taken()) && !adding;
            dialog.PrimaryButtonText = adding ? "Adding…" : "Add";
        }

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Deferred close: the dialog stays open while the connector is
            // added, and closes only when that succeeds.
            args.Cancel = true;
            // Returning here leaves Cancel set, so the dialog stays open; a missing API makes Add
            // do nothing.
            if (adding || !draft.IsComplete(Taken()) || model.Api is not { } api) return;
            // The deferral makes the dialog wait for this async handler before it acts on
            // args.Cancel.
            var deferral = args.GetDeferral();
            adding = true;
            Refresh();
            var name = draft.TrimmedName;
            string? reason = null;
            try
            {
                // If this throws, the reload is skipped and the dialog stays open.
                await api.McpAddAsync(name, draft.Config, draft.Bearer, model.Profile);
                // The token is wiped from the draft once it has been sent.
                draft.Token = "";
                bool reloaded = await api.ReloadMcpAsync();
                await model.ReloadServers();
                // When the live reload returns false the connector is still saved, so the model
                // shows a notice instead of an error.
                if (!reloaded)
                    model.ServersNotice = "Saved. Its tools load in new chats.";
                added = name;
                args.Cancel = false;
            }
            catch (Exception exception)
            {
                // An exception with a readable reason shows it under the name, after the Refresh
                // below. Otherwise the name goes into refused, which makes Refresh report it as
                // taken and keeps Add disabled.
                reason = ConnectorDraft.Reason(exception);
                // A refused name counts as taken from now on.
                if (reason is null) refused.Add(name);
            }
            adding = false;
            // After a success the dialog is closing, so only a failed add needs the form
            // refreshed.
            if (added is null) Refresh();
            if (reason is not null)
            {
                nameNote.Text = reason;
                nameNote.Foreground = Kit.Critical;
            }
            // Completing last lets the dialog act on the final Cancel value.
            deferral.Complete();
        };
        // A first Cancel on a filled-in form asks to confirm the discard,
        // while an unchanged dialog closes at once.
        bool armed = false;
        dialog.Closing += (_, args) =>
        {
            // No dismissal is allowed while an add is still running.
            if (adding) { args.Cancel = true; return; }
            // The close goes through for the primary result, after a successful add, for an empty
            // draft, or on the second dismissal once armed.
            if (args.Result is ContentDialogResult.Primary || added is not null || !draft.HasContent || armed)
                return;
            args.Cancel = true;
            armed = true;
            dialog.CloseButtonText = "Discard";
            nameNote.Text = "Discard This Connector?";
            nameNote.Foreground = Kit.Caution;
        };

        // The form is drawn before the dialog is shown so the notes and the Add state are correct
        // from the start.
        Rebuild();
        // Waits until the dialog closes by any route.
        await Kit.Show(model.Root, dialog);
        return added;
    }

    /// <summary>
    /// Section heading in size-12 secondary text, used throughout the form.
    /// </summary>
    internal static UIElement Heading(string text) =>
        Kit.Text(text, 12, false, true, true, Kit.Secondary);
}
