/*
 * Shows a modal form for creating a bot and, when creation succeeds, opens that bot's chat.
 * ShowAsync returns without showing anything if a dialog is already open or the host has no
 * gateway or client, and it clears that guard even when Run throws. Run builds the fields, a
 * preview head and an error line, and a local Draw recomputes the slug, the taken check, the
 * Create button state and the preview whenever Name or Display Name changes. The Create handler
 * holds the dialog open while the request runs and lets it close only on success. After a success
 * the bot list is fetched again and the page navigates to the new bot.
 */
using IxdaZo.Controls;
using IxdaZo.Services;
using Taltedex.Core.BotPages;
using Taltedex.Core.Model;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using FontIcon = Microsoft.UI.Xaml.Controls.FontIcon;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using WinUiHorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WinUiTextTrimming = Microsoft.UI.Xaml.TextTrimming;
using WinUiVerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// New Bot, one dialog. Name (the only required field), Display Name,
/// Description. While creating, the Create button says "Creating…" and all
/// three fields are disabled. A rejection shows below Name, in red, and the
/// dialog stays open.
/// </summary>
internal static class NewBotDialog
{
    /// <summary>
    /// Static, so the guard is shared across every host: at most one of these dialogs runs at a
    /// time.
    /// </summary>
    private static bool _open;

    public static async Task ShowAsync(PageHost host)
    {
        if (_open || host.Gateway is not { } gw || host.Client is not { } client)
            return;

        _open = true;
        try { await Run(host, gw, client); }
        finally { _open = false; }
    }

    private static async Task Run(PageHost host, IPagesGateway gw, Taltedex.Core.TaltedexClient client)
    {
        // Snapshot taken once; both the taken check and the existing list sent with the create
        // call use it, so bots added meanwhile are not seen.
        var bots = client.Bots ?? [];

        var name = new TextBox
        {
            PlaceholderText = "inbox-triage",
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false,
        };
        var title = new TextBox
        {
            PlaceholderText = "Inbox Triage",
        };
        var description = new TextBox
        {
            PlaceholderText = "What should this bot help with?",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 72,
            MaxHeight = 180,
        };

        AutomationProperties.SetAutomationId(name, "new-bot.name");
        AutomationProperties.SetAutomationId(title, "new-bot.title");
        AutomationProperties.SetAutomationId(description, "new-bot.description");

        // Starts empty and collapsed; Draw fills it with either the taken message or the last
        // rejection.
        var inline = Kit.Text("", 12, Kit.Red, wrap: true);
        inline.Visibility = Visibility.Collapsed;

        var head = new ContentControl
        {
            IsTabStop = false,
            Width = 72,
            Height = 72,
            HorizontalAlignment = WinUiHorizontalAlignment.Center,
        };

        var column = new StackPanel { Spacing = 4, Width = 420 };
        var lead = Kit.Text("A named teammate with its own memory, skills, and chat. It can message your other bots.",
            13, Kit.Secondary, wrap: true);
        lead.TextAlignment = TextAlignment.Center;
        column.Children.Add(lead);

        column.Children.Add(head);
        var icons = Kit.Text("The bot gets a shape from its name. You can change it once the bot is created.",
            12, Kit.Secondary, wrap: true);
        icons.TextAlignment = TextAlignment.Center;
        column.Children.Add(icons);

        column.Children.Add(Kit.SectionLabel("Name"));
        column.Children.Add(name);
        column.Children.Add(inline);
        column.Children.Add(Kit.Footer(
            "Lowercase letters, numbers and dashes. Spaces become dashes."));

        column.Children.Add(Kit.SectionLabel("Display Name"));
        column.Children.Add(title);
        column.Children.Add(Kit.Footer("The name shown in lists. Leave it blank to use the Name."));

        column.Children.Add(Kit.SectionLabel("Description"));
        column.Children.Add(description);

        var dialog = new ContentDialog
        {
            Title = "New Bot",
            Content = new ScrollViewer { Content = column, MaxHeight = 560 },
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // A rejection stays visible until the Name changes.
        string? inlineError = null;
        bool creating = false;

        void Draw()
        {
            var parts = BotIdentity.ProfileIdentity(name.Text, title.Text);
            var slug = parts.Id;
            // An empty slug previews as "new-bot", so the head always has a name to build from.
            var shown = BotIdentity.DisplayName(slug.Length == 0 ? "new-bot" : slug, title.Text);

            var valid = BotIdentity.IsValidProfileId(slug);
            // Only a valid slug is checked for being taken, by exact match against each snapshot
            // bot's Name.
            var taken = valid && bots.Any(b => b.Name == slug);

            // The taken message wins over a stored rejection; with neither, the text is empty and
            // the line collapses.
            inline.Text = taken ? NewBotWords.Taken(slug) : (inlineError ?? "");
            inline.Visibility = inline.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Create is enabled only for a valid, free slug while no request is running.
            dialog.IsPrimaryButtonEnabled = valid && !taken && !creating;
            dialog.PrimaryButtonText = creating ? "Creating…" : "Create";

            // A new BotHead is built on each Draw so the preview follows every keystroke.
            head.Content = new BotHead
            {
                Bot = new Bot(slug.Length == 0 ? "new-bot" : slug, BotIdentity.DisplayName(slug, title.Text),
                    null, null, false, false, false, null, false, null, null),
                DisplayName = shown,
                Width = 72,
                Height = 72,
            };
        }

        name.TextChanged += (_, _) =>
        {
            // Clearing the stored rejection here is what limits it to lasting until Name is
            // edited; Display Name edits keep it.
            inlineError = null;
            Draw();
        };
        title.TextChanged += (_, _) => Draw();

        name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);
        Draw();

        NewBotResult? made = null;

        dialog.PrimaryButtonClick += async (d, e) =>
        {
            var wait = e.GetDeferral();
            // Cancel is set first so that every path except success leaves the dialog open; the
            // deferral makes the dialog wait for the async work.
            e.Cancel = true;

            creating = true;
            inlineError = null;
            name.IsEnabled = title.IsEnabled = description.IsEnabled = false;
            Draw();

            try
            {
                var existing = bots.Select(b => (b.Name, b.Description)).ToList();
                made = await new NewBotApi(gw).CreateAsync(name.Text, title.Text, description.Text, existing, true);

                e.Cancel = false; // dialog closes
            }
            catch (NewBotInlineException inlineFail)
            {
                inlineError = inlineFail.Message; // below Name, in red; dialog stays
            }
            catch (Exception ex)
            {
                // Without a BotWriteException title, the heading falls back to a failure title
                // built from the display name of the current input.
                var t = ex is BotWriteException be ? be.Title : NewBotWords.FailTitle(BotIdentity.DisplayName(BotIdentity.ProfileIdentity(name.Text, title.Text).Id, title.Text));
                var m = ex is BotWriteException be2 ? be2.Message : PagesRest.Reason(ex);
                // creating is cleared and the deferral completed before Hide, because the Closing
                // handler would otherwise cancel the hide while a request looks in flight.
                creating = false;
                wait.Complete();

                d.Hide();
                await Kit.Failure(host.XamlRoot, t, m);
                return;
            }
            finally
            {
                // Runs on success, on an inline rejection and after the general failure's return,
                // so the fields are always re-enabled.
                creating = false;
                name.IsEnabled = title.IsEnabled = description.IsEnabled = true;
                Draw();
            }

            // Completed only after finally, so the dialog closes or stays with its fields already
            // re-enabled.
            wait.Complete();
        };

        dialog.Closing += (_, e) =>
        {
            // While a request is in flight, the dialog doesn't go.
            if (creating && e.Result != ContentDialogResult.Primary)
                e.Cancel = true;
        };

        await Kit.Show(host.XamlRoot, dialog);
        // made stays null after Cancel or any failure, so nothing below runs then.
        if (made is null) return;

        // Create Bot opens at that bot's Chat.
        AppLog.Note("bots", "new bot created");

        try
        {
            // The snapshot lacks the new bot, so the list is fetched again; if no bot matches the
            // slug, no navigation happens.
            var fresh = await client.BotsAsync();
            var entry = fresh.FirstOrDefault(b => b.Name == made.Slug);
            if (entry is not null)
                host.Ui(() => Shell.Navigator.Go(new Shell.BotChatDestination(entry)));
        }
        catch (Exception ex) { AppLog.Error("bots", ex); }

        // Reached even when the fetch failed, since that error is only logged.
        if (host.Top is ProfilesList list)
            await list.Read();
    }
}
