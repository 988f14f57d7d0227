// IxdaZo — Add a Connector. Every part of a connector is a form —
// including a command's arguments and each environment variable. The
// values go to the service, which writes them to the bot's own file.
//
// A service's answer comes back in the dialog — a word against the field it
// concerns — and is never followed by a "Please try again" notice on the card.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Capabilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Capabilities;

/// <summary>
/// Shows the Add a Connector dialog and resolves to the added connector's name, or null when
/// nothing was added.
/// </summary>
internal static class AddConnectorDialog
{
    public static async Task<string?> ShowAsync(CapabilitiesModel model)
    {
        var draft = new ConnectorDraft();
        // Names whose add failed without a reason to show. Names() counts them as taken, so the
        // same name cannot be submitted again while the dialog is open.
        var refused = new HashSet<string>();   // a name a service has said no to
        // True while a request is in flight. It blocks a second submit and any way of closing the
        // dialog.
        bool adding = false;
        // Set only after the service accepted the connector. The closing guard then lets the
        // dialog go without asking.
        string? added = null;
        var form = new StackPanel
        {
            Spacing = 12,
            Width = 460,
        };

        var dialog = new ContentDialog
        {
            Title = "Add a Connector",
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new ScrollViewer { Content = form, MaxHeight = 520, HorizontalScrollMode = ScrollMode.Disabled },
        };
        // Both notes are built once and re-added by each Refresh, so their text and colour survive
        // a redraw.
        var nameNote = Kit.Text("", size: 12, dim: true, wrap: true);
        var typeNote = Kit.Text("", size: 12, dim: true, wrap: true);
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // Cancel comes first; only the success path clears it, so any early return or failure
            // keeps the form open.
            e.Cancel = true;   // the dialog stays until the service has had its say
            // The button may still be enabled from an earlier state, so completeness and the
            // in-flight flag are checked again here.
            if (adding || !draft.IsComplete(Names()) || model.Api is not { } api) return;
            // The deferral makes the dialog wait for this async handler. It is completed on every
            // path below.
            var deferral = e.GetDeferral();
            adding = true;
            // With adding set, this disables Add and shows "Adding…" for the duration.
            Captions();
            // Taken before any await, so edits made during the request cannot change the name that
            // is reported.
            var name = draft.TrimmedName;
            string? reason = null;
            try
            {
                await api.McpAddAsync(name, draft.Config, draft.Bearer, model.Profile);
                // The token is dropped from the draft once the service has taken it.
                draft.Token = "";
                added = name;
                e.Cancel = false;
                var reloaded = await api.ReloadMcpAsync();
                // Its tools appear once this program is running: take the answer, so
                // the card says so.
                await model.ReloadServers();
                // A false reload still means the connector was saved; the card explains when its
                // tools appear.
                if (!reloaded) model.ServersNotice = "Saved. Its tools load in new chats.";
            }
            catch (Exception ex)
            {
                // Refused means the service is running and its answer is definitive.
                // Say it at the name, not on the card behind the
                // dialog: that NOTICE meant "clicking again might help", which is not
                // what happens once the field has been corrected.
                reason = added is null ? ConnectorDraft.Reason(ex) : null;
                if (added is null && reason is null) refused.Add(name);
            }
            adding = false;
            if (added is null) Captions();   // to show why it was refused
            if (reason is not null) { nameNote.Text = reason; nameNote.Foreground = Kit.Critical; }
            deferral.Complete();
        };

        // The first Cancel only arms; the next press closes and discards the draft.
        bool armed = false;
        dialog.Closing += (_, e) =>
        {
            // Closing goes ahead without asking after a successful Add, when nothing was typed, or
            // once armed.
            if (!adding && (e.Result == ContentDialogResult.Primary || added is not null || !draft.HasContent || armed)) return;
            // Losing what was typed with one misclick is not discretion, it is clutter.
            // Cancel only disarms: the second press is Discard.
            if (adding) { e.Cancel = true; return; }
            e.Cancel = true;
            armed = true;
            dialog.CloseButtonText = "Discard";
            nameNote.Text = "Discard This Connector?";
            nameNote.Foreground = Kit.Caution;
        };

        // The form is built before the dialog is shown.
        Refresh();
        await Kit.Show(model.Root, dialog);
        return added;

        // Another connector's name — and a name a service has refused — cannot be
        // this one's.
        IEnumerable<string> Names() =>
            (model.Servers ?? new()).Select(s => s.Name).Concat(refused);

        // Redraws the panel around the name and fields they are about:
        // a service's refusal lands beside them, not on the card behind the dialog.
        void Refresh()
        {
            // A full rebuild creates new controls and so drops focus. It runs only on structural
            // changes; typing only calls Captions.
            form.Children.Clear();
            form.Children.Add(Field("Name", draft.Name, v => draft.Name = v, "Name"));
            form.Children.Add(nameNote);
            // A sentence beside each option, not a tooltip read on a mouse: a hovered
            // note is unreachable by the keyboard.
            form.Children.Add(Captioned("Type"));
            var type = new RadioButtons { MaxColumns = 2 };
            type.Items.Add("Web Address");
            type.Items.Add("Command");
            // Index 0 is Web Address and 1 is Command, matching the order the items were added.
            type.SelectedIndex = draft.Kind == ConnectorDraft.Kinds.Command ? 1 : 0;
            type.SelectionChanged += (_, _) =>
            {
                var kind = type.SelectedIndex == 1 ? ConnectorDraft.Kinds.Command : ConnectorDraft.Kinds.Web;
                // The guard skips a needless rebuild when the choice has not changed.
                if (kind == draft.Kind) return;
                draft.Kind = kind;
                Refresh();
            };
            form.Children.Add(type);
            form.Children.Add(typeNote);

            if (draft.Kind == ConnectorDraft.Kinds.Web)
            {
                form.Children.Add(Captioned("Web Address"));
                form.Children.Add(Field("https://example.com/mcp", draft.Url, v => draft.Url = v, "Web Address"));
                var auth = new ComboBox { Header = "Sign-In", MinWidth = 200 };
                foreach (ConnectorDraft.Auths option in Enum.GetValues<ConnectorDraft.Auths>()) auth.Items.Add(ConnectorDraft.AuthTitle(option));
                // This relies on the items being added in enum value order, with values running 0,
                // 1, 2… so an index equals its value.
                auth.SelectedIndex = (int)draft.Auth;
                auth.SelectionChanged += (_, _) =>
                {
                    var chosen = (ConnectorDraft.Auths)auth.SelectedIndex;
                    if (chosen == draft.Auth) return;
                    draft.Auth = chosen;
                    Refresh();
                };
                form.Children.Add(auth);
                if (draft.Auth == ConnectorDraft.Auths.Bearer)
                {
                    var grid = new Grid { ColumnSpacing = 8 };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var token = new PasswordBox { PlaceholderText = "Token", Password = draft.Token };
                    AutomationProperties.SetName(token, "Token");
                    token.PasswordChanged += (_, _) => { draft.Token = token.Password; Captions(); };
                    grid.Children.Add(token);
                    // Setting Password raises PasswordChanged, which copies the pasted text into
                    // the draft. An empty clipboard result leaves the box untouched.
                    var paste = Kit.Button("Paste", async () => { if (await Kit.Paste() is { } s) token.Password = s; });
                    Grid.SetColumn(paste, 1);
                    grid.Children.Add(paste);
                    form.Children.Add(grid);
                }
                PairRows("Headers", "Add Header", draft.Headers, secretValues: true);
            }
            else
            {
                form.Children.Add(Captioned("Command"));
                form.Children.Add(Field("npx", draft.Command, v => draft.Command = v, "Command"));
                // One row per argument: sorting what the person typed would put "-y"
                // before the command they meant to run.
                form.Children.Add(Captioned("Arguments"));
                foreach (var arg in draft.Args.ToList())
                {
                    var grid = new Grid { ColumnSpacing = 8 };
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.Children.Add(Field("Argument", arg.Value, v => arg.Value = v, "Argument"));
                    var remove = new Button { Content = Kit.Glyph("\uE738", size: 12) };
                    AutomationProperties.SetName(remove, "Remove");
                    remove.Click += (_, _) => { draft.Args.Remove(arg); Refresh(); };
                    Grid.SetColumn(remove, 1);
                    grid.Children.Add(remove);
                    form.Children.Add(grid);
                }
                form.Children.Add(Kit.Link("+ Add Argument", () => { draft.Args.Add(new()); Refresh(); }));
                PairRows("Environment Variables", "Add Environment Variable", draft.Env, secretValues: true);
                form.Children.Add(Captioned("Working Directory"));
                form.Children.Add(Field("Optional", draft.Cwd, v => draft.Cwd = v, "Working Directory"));
            }
            Captions();
        }

        TextBox Field(string placeholder, string value, Action<string> set, string name)
        {
            var t = new TextBox { PlaceholderText = placeholder, Text = value, IsSpellCheckEnabled = false };
            // The placeholder says what goes there only until the person types; this says
            // it to every assistive technology the whole time.
            AutomationProperties.SetName(t, name);
            // Each keystroke updates the draft and the captions without rebuilding, so the cursor
            // stays put.
            t.TextChanged += (_, _) => { set(t.Text); Captions(); };
            return t;
        }

        void PairRows(string title, string add, List<ConnectorDraft.Pair> list, bool secretValues)
        {
            form.Children.Add(Captioned(title));
            foreach (var pair in list.ToList())
            {
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var key = Field("KEY", pair.Key, v => pair.Key = v, "Key");
                key.FontFamily = Kit.Res<FontFamily>("CodeFont");
                grid.Children.Add(key);
                // What was typed here is a secret the moment its key matches a name the
                // format calls secret: a PasswordBox, because
                // the alternative is a secret that shows itself.
                FrameworkElement value;
                // The box type is chosen when the row is built. A value typed before its key
                // matched stays a plain TextBox until the key loses focus.
                if (secretValues && McpEntryMask.SECRET_KEY.IsMatch(pair.Key))
                {
                    var pw = new PasswordBox { PlaceholderText = "value", Password = pair.Value };
                    pw.PasswordChanged += (_, _) => { pair.Value = pw.Password; Captions(); };
                    value = pw;
                }
                else value = Field("value", pair.Value, v => pair.Value = v, "Value");
                Grid.SetColumn(value, 1);
                grid.Children.Add(value);
                var remove = new Button { Content = Kit.Glyph("\uE738", size: 12) };
                AutomationProperties.SetName(remove, "Remove");
                remove.Click += (_, _) => { list.Remove(pair); Refresh(); };
                Grid.SetColumn(remove, 2);
                grid.Children.Add(remove);
                // When a key loses focus and its match no longer fits the value's box, the whole form
                // is rebuilt, so the value becomes a PasswordBox once the key matches.
                key.LostFocus += (_, _) => { if ((value is PasswordBox) != (secretValues && McpEntryMask.SECRET_KEY.IsMatch(pair.Key))) Refresh(); };   // hide the value once its key is settled as a secret
                form.Children.Add(grid);
            }
            form.Children.Add(Kit.Link("+ " + add, () => { list.Add(new ConnectorDraft.Pair()); Refresh(); }));
        }

        void Captions()
        {
            // An empty name gets no error here; Add stays disabled through IsComplete instead.
            if (draft.TrimmedName.Length > 0 && !draft.NameValid)
            {
                nameNote.Text = "Names use 1-64 letters, digits, dots, dashes, or underscores.";
                nameNote.Foreground = Kit.Critical;
            }
            else if (draft.NameTaken(Names()))
            {
                nameNote.Text = "That name is already used.";
                nameNote.Foreground = Kit.Critical;
            }
            else
            {
                nameNote.Text = "Add a connector to " + model.BotName + ".";
                nameNote.Foreground = Kit.Secondary;
            }
            typeNote.Text = draft.Kind == ConnectorDraft.Kinds.Web
                ? "A service on the internet."
                : "A program on the computer running Taltedex.";
            // Add is enabled only for a complete draft with no request in flight.
            dialog.IsPrimaryButtonEnabled = draft.IsComplete(Names()) && !adding;
            dialog.PrimaryButtonText = adding ? "Adding…" : "Add";
        }

        // A caption is wired to its field by placement alone.
        static UIElement Captioned(string text) => Kit.Text(text, 12, false, true, true, Kit.Secondary);
    }
}
