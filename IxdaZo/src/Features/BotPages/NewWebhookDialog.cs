/*
 * Shows the New Webhook sheet and, once a webhook is created, a second sheet with its URL and
 * secret. ShowAsync guards against opening twice with a static flag. Run builds the form and keeps
 * every visible state in step through Sync, which reads the current field values through Draft.
 * The Create click holds the dialog open with a deferral while the API call runs, and leaves it
 * open with an error if the call fails. Only after a successful create does it reload the model
 * and show the secret sheet.
 */
using System;
using Taltedex.Core.BotPages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;

namespace IxdaZo.Features.BotPages;

/// <summary>The New Webhook sheet, and the one that follows showing the secret.</summary>
internal static class NewWebhookDialog
{
    /// <summary>
    /// Shared by every call and held for the whole of Run, including the secret sheet, so a second
    /// ShowAsync while either sheet is up returns at once.
    /// </summary>
    private static bool _open;

    public static async Task ShowAsync(WebhooksModel model)
    {
        // The CanCreate check comes before the flag is set, so a refused call never marks the
        // sheet as open.
        if (_open || !model.CanCreate) return;
        _open = true;
        // The flag is reset in finally, so an exception in Run cannot leave later calls locked
        // out.
        try { await Run(model); }
        finally { _open = false; }
    }

    private static async Task Run(WebhooksModel model)
    {
        XamlRoot root = model.Host.XamlRoot;

        TextBox name = new()
        {
            PlaceholderText = "e.g. github-push",
            IsSpellCheckEnabled = false,
        };
        TextBox description = new()
        {
            PlaceholderText = "What this webhook does (optional)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 100,
        };
        TextBox events = new()
        {
            PlaceholderText = "comma-separated, leave empty for all",
            IsSpellCheckEnabled = false,
        };
        TextBox skills = new()
        {
            PlaceholderText = "comma-separated skill names (optional)",
            IsSpellCheckEnabled = false,
        };
        ComboBox deliver = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Each item shows the option's label but carries its key in Tag, and Draft reads the key
        // back from Tag.
        foreach (string target in WebhookDeliver.Options)
        {
            deliver.Items.Add(new ComboBoxItem
            {
                Content = WebhookDeliver.Label(target),
                Tag = target,
            });
        }
        // The first option is selected up front so Draft has a real key from the start; with
        // nothing selected Draft falls back to "log".
        deliver.SelectedIndex = 0;
        TextBox chatId = new() { PlaceholderText = "Chat ID (optional)", IsSpellCheckEnabled = false };
        // With empty on and off text only the switch itself shows, so its screen-reader name is
        // set on the next line.
        ToggleSwitch deliverOnly = new() { OnContent = "", OffContent = "", MinWidth = 0 };
        AutomationProperties.SetName(deliverOnly, "Deliver Payload Only");
        TextBox prompt = new()
        {
            PlaceholderText = "Instructions for the agent when this webhook fires (optional)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            MaxHeight = 200,
        };
        AutomationProperties.SetAutomationId(name, "webhooks.new.name");
        AutomationProperties.SetAutomationId(deliver, "webhooks.new.deliver");

        TextBlock nameRule = Kit.Footer(
            "Use lowercase letters, numbers, hyphens and underscores, starting with a letter or number.",
            Kit.Red);
        TextBlock deliverFooter = Kit.Footer("", null);
        TextBlock failure = Kit.Text("", 13d, Kit.Red);
        Border failureCard = Kit.Card(Kit.Row(failure));
        AutomationProperties.SetAutomationId(failureCard, "webhooks.new.failure");
        Grid chatRow = Kit.Row(chatId);

        StackPanel form = new() { Width = 440 };
        form.Children.Add(failureCard);

        form.Children.Add(Kit.SectionLabel("Name"));
        form.Children.Add(name);
        form.Children.Add(nameRule);

        form.Children.Add(Kit.SectionLabel("Description"));
        form.Children.Add(description);

        form.Children.Add(Kit.SectionLabel("Events"));
        form.Children.Add(events);

        form.Children.Add(Kit.SectionLabel("Skills"));
        form.Children.Add(skills);

        form.Children.Add(new Border { Height = 12 });
        form.Children.Add(Kit.Card(
            Kit.Row(Kit.Text("Deliver To"), deliver),
            chatRow,
            Kit.Row(Kit.Text("Deliver Payload Only"), deliverOnly)));
        form.Children.Add(deliverFooter);

        form.Children.Add(Kit.SectionLabel("Prompt"));
        form.Children.Add(prompt);

        ContentDialog dialog = new()
        {
            Title = "New Webhook",
            Content = new ScrollViewer { Content = form, MaxHeight = 560 },
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // State shared by Sync and both dialog handlers: creating is true while the request runs,
        // created holds the result on success, and failed holds the message shown in the failure
        // card.
        bool creating = false; WebhookCreated created = null; string failed = null;

        // Builds a new WebhookForm from the controls each time, so validation in Sync and the
        // request body sent on Create come from the same values.
        WebhookForm Draft() => new()
        {
            Name = name.Text,
            Description = description.Text,
            Events = events.Text,
            Skills = skills.Text,
            Deliver = (deliver.SelectedItem as ComboBoxItem)?.Tag as string ?? "log",
            DeliverChatId = chatId.Text,
            DeliverOnly = deliverOnly.IsOn,
            Prompt = prompt.Text,
        };
        // Recomputes every visible state from Draft and the three flags, so each handler only
        // changes state and then calls Sync.
        void Sync()
        {
            WebhookForm form = Draft();
            // Only once the name is meaningful and still wrong — an empty name
            // is the place to start, not an error.
            nameRule.Visibility = name.Text.Trim().Length > 0 && !form.NameIsValid
                ? Visibility.Visible : Visibility.Collapsed;
            chatRow.Visibility = WebhookDeliver.IsChat(form.Deliver)
                ? Visibility.Visible : Visibility.Collapsed;
            // Turning the switch off raises Toggled, which runs Edited and Sync again; that second
            // pass finds it already off and does not repeat.
            if (!form.CanDeliverOnly && deliverOnly.IsOn) deliverOnly.IsOn = false;
            deliverOnly.IsEnabled = form.CanDeliverOnly;
            deliverFooter.Text = form.CanDeliverOnly
                ? "Payload only sends the event as it came, without a bot’s reply."
                : "Payload only needs somewhere to deliver to other than Log Only.";
            failure.Text = failed ?? "";
            failureCard.Visibility = failed != null ? Visibility.Visible : Visibility.Collapsed;
            // Create stays disabled while a request runs, while the form does not validate, or
            // while the host is offline.
            dialog.IsPrimaryButtonEnabled = !creating && form.CanCreate && model.Host.Online;
            dialog.PrimaryButtonText = creating ? "Creating…" : "Create";
        }
        // Editing the form clears the last error.
        void Edited() { failed = null; Sync(); }
        // Any edit to any text field clears the previous error and resyncs.
        foreach (TextBox box in new[] { name, description, events, skills, chatId, prompt })
        {
            box.TextChanged += (_, _) => Edited();
        }
        deliver.SelectionChanged += (_, _) => Edited();
        deliverOnly.Toggled += (_, _) => Edited();
        // Focus is requested on Loaded because the box cannot take focus before it is in the
        // visual tree.
        name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);
        // Runs once before showing so the name rule, chat row, switch and footer already match the
        // empty form.
        Sync();

        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral makes the dialog wait for this async handler. Cancel is set first so
            // that a failed request keeps the dialog open, and only success sets it back to false.
            ContentDialogButtonClickDeferral deferral = e.GetDeferral();
            e.Cancel = true;
            // Input to the form is blocked while the request runs, so no edit can fire Edited and
            // clear state partway through.
            creating = true; failed = null; form.IsHitTestVisible = false;
            Sync();
            try
            {
                created = await model.Api.CreateAsync(Draft());
                e.Cancel = false;
            }
            catch (Exception error)
            {
                failed = WebhookWords.CreateFailure(error);
            }
            // This reset runs after both success and failure, and the deferral completes last so
            // the dialog acts on the final Cancel value.
            creating = false; form.IsHitTestVisible = true;
            Sync();
            deferral.Complete();
        };
        // The OS closes a content dialog on Escape, which would leave the
        // request running while the sheet behind it goes away.
        dialog.Closing += (_, e) =>
        {
            // A Primary result is let through because that is the close that follows a successful
            // create.
            if (creating && e.Result != ContentDialogResult.Primary) e.Cancel = true;
        };
        await Kit.Show(root, dialog);
        // Created is still null after a cancel or a failed attempt, so nothing is reloaded and no
        // secret sheet follows.
        if (created == null) return;
        model.Reload();
        await ShowCreated(root, created);
    }

    /// <summary>The secret is returned once, so it is shown with its own copy.</summary>
    private static async Task ShowCreated(XamlRoot root, WebhookCreated created)
    {
        StackPanel body = new() { Width = 440 };
        StackPanel note = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        note.Children.Add(new FontIcon { Glyph = "\uE8D7", FontSize = 14, Foreground = Kit.Orange });
        note.Children.Add(Kit.Text("Copy the secret now. It is only shown once.", 14d));
        AutomationProperties.SetAutomationId(note, "webhooks.created.hint");
        body.Children.Add(Kit.Card(Kit.Row(note)));

        // The URL block is left out entirely when the URL is empty.
        if (created.Url.Length > 0)
        {
            body.Children.Add(Kit.SectionLabel("Webhook URL"));
            body.Children.Add(Copyable(created.Url, "url"));
        }
        body.Children.Add(Kit.SectionLabel("Secret"));
        // With an empty secret a note replaces the copy row, so there is nothing to copy.
        body.Children.Add(created.Secret.Length == 0
            ? Kit.Card(Kit.Row(Kit.Text("Your gateway didn’t send a secret for this webhook.",
                14d, Kit.Secondary)))
            : Copyable(created.Secret, "secret"));

        ContentDialog dialog = new()
        {
            Title = "Webhook Created",
            Content = body,
            PrimaryButtonText = "Done",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Only Done closes this sheet. Any other close, such as Escape, is cancelled so the secret
        // is not dismissed by accident.
        dialog.Closing += (_, e) =>
        {
            if (e.Result != ContentDialogResult.Primary) e.Cancel = true;
        };
        await Kit.Show(root, dialog);
    }

    /// <summary>
    /// Builds a monospace value with a Copy button inside a card. The value of what forms the
    /// automation IDs, and any value other than "url" names the button Copy Secret.
    /// </summary>
    internal static UIElement Copyable(string value, string what)
    {
        TextBlock text = Kit.Mono(value, 12d);
        AutomationProperties.SetAutomationId(text, "webhooks.created." + what);
        Button copy = new() { Content = "Copy" };
        AutomationProperties.SetName(copy, what == "url" ? "Copy URL" : "Copy Secret");
        AutomationProperties.SetAutomationId(copy, "webhooks.created.copy-" + what);
        copy.Click += (_, _) =>
        {
            Kit.CopyText(value);
            // The label stays "Copied" for as long as the button exists; nothing resets it.
            copy.Content = "Copied";
        };
        return Kit.Card(Kit.Row(text, copy));
    }
}
