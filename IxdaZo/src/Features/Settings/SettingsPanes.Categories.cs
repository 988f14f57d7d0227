/*
 * Builds the WinUI element trees for several settings panes and cards, each as a static factory
 * that returns a FrameworkElement for the settings page to place. Most panes follow the same
 * steps: create the pane object, give it a ContentControl host, wire its events, call Build, and
 * return the host. Build fills that host, so the host is the element that stays on screen.
 * Callbacks close over locals, such as a busy flag, a counter or a button that refers to itself,
 * so each returned element carries its own state. Work that can finish off the UI thread goes back
 * through the section's DispatcherQueue before it touches any control.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace IxdaZo.Features.Settings;

internal static partial class SettingsPanes
{
    // A change the client could not keep: the message up front, what the Gateway said kept behind Details.
    static FrameworkElement SaveFailureCard(GatewayConfigStore store, GatewayConfigStore.SaveFailure failure)
    {
        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(14, 12, 14, 12) };
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        heading.Children.Add(new FontIcon { Glyph = "\uE783", FontSize = 14, Foreground = Kit.B("SystemFillColorCriticalBrush") });
        heading.Children.Add(new TextBlock { Text = "Couldn’t Save Your Change", FontWeight = FontWeights.SemiBold, Foreground = Kit.B("SystemFillColorCriticalBrush") });
        stack.Children.Add(heading);
        stack.Children.Add(new TextBlock { Text = failure.Text, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorPrimaryBrush") });
        // The raw detail starts collapsed and only appears through the Details button. When
        // failure.Detail is null it holds an empty string.
        var detail = new TextBlock
        {
            Text = failure.Detail ?? "",
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            IsTextSelectionEnabled = true,
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
            Visibility = Visibility.Collapsed
        };
        stack.Children.Add(detail);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 4, 0, 0) };
        // The Details button exists only when there is a detail to reveal. Without one, the
        // collapsed block stays hidden for good.
        if (failure.Detail != null)
        {
            // The button is declared first and assigned afterwards so the click lambda can refer
            // to it and hide it once the detail is shown.
            Button details = null!;
            details = Kit.Push("Details", () => { detail.Visibility = Visibility.Visible; details.Visibility = Visibility.Collapsed; });
            actions.Children.Add(details);
        }
        Button copy = null!;
        copy = Kit.Push("Copy", async () =>
        {
            // Joins the heading, text and detail with newlines and drops the empty parts, so a
            // missing detail leaves no trailing blank line. For example, Text "x" with a null
            // Detail gives "Couldn’t save your change\nx".
            var text = string.Join("\n", new[] { "Couldn’t save your change", failure.Text, failure.Detail ?? "" }
                .Where(t => t.Length > 0));
            // If the clipboard write fails, the label stays "Copy", so the user never sees a
            // confirmation for text that was not copied.
            if (!SafeClipboard.TrySetText(text)) return;
            copy.Content = "Copied";
            await Task.Delay(2000);
            copy.Content = "Copy";
        });
        actions.Children.Add(copy);
        // Dismiss and Try Again only call into the store. The card itself keeps no record of
        // either choice.
        actions.Children.Add(Kit.Push("Dismiss", store.DismissFailure));
        var retry = Kit.Push("Try Again", () => store.Retry());
        retry.FontWeight = FontWeights.SemiBold;
        // Stable automation ids on the card and on its retry button let UI automation find them.
        AutomationProperties.SetAutomationId(retry, "settings.save-failure.retry");
        actions.Children.Add(retry);
        stack.Children.Add(actions);
        AutomationProperties.SetAutomationId(stack, "settings.save-failure");
        return Kit.Card(stack);
    }

    static FrameworkElement DefaultFolderSection(string? account)
    {
        // account passes straight through as the account key for both the stored path and the
        // commit, and it may be null.
        var accountId = account;
        // The box starts with the path stored for this account under "default", or empty when none
        // is stored.
        var box = new TextBox
        {
            Text = Taltedex.Core.Settings.DefaultProjectFolder.Path(accountId, "default") ?? "",
            PlaceholderText = "/Users/you/Projects/app",
            MinWidth = 300
        };
        AutomationProperties.SetName(box, "Default Project Folder");
        AutomationProperties.SetAutomationId(box, "sessions.default-folder");
        var ring = new ProgressRing { IsActive = false, Width = 16, Height = 16, Visibility = Visibility.Collapsed };
        var problem = new TextBlock { FontSize = 12, Foreground = Kit.B("SystemFillColorCriticalBrush"), Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(problem, "sessions.default-folder.problem");
        // Guards against overlapping commits. Pressing Enter and then moving focus away both call
        // Commit, so the second call returns while the first is still awaiting the check.
        var checking = false;
        async Task Commit()
        {
            if (checking) return;
            checking = true;
            // The folder is saved as typed, trimmed; the box shows what was saved, and any earlier
            // problem is cleared before the slower check begins.
            var text = (box.Text ?? "").Trim();
            Taltedex.Core.Settings.DefaultProjectFolder.Set(text, accountId ?? "", "default");
            box.Text = text;
            problem.Visibility = Visibility.Collapsed;
            ring.IsActive = true;
            ring.Visibility = Visibility.Visible;
            // Then the gateway is asked whether the path is a folder on its computer; a path that
            // isn't stays saved, with the problem named under it.
            string? m = null;
            if (text.Length > 0 && AppState.Client is { } client)
            {
                try
                {
                    if (!await Taltedex.Core.Settings.DefaultProjectFolder.ExistsAsync(client.Session, text))
                        m = "There’s no folder at that path on the computer running Taltedex.";
                }
                catch (Exception) { m = SettingsWords.FolderFailed; }
            }
            problem.Text = m ?? "";
            problem.Visibility = m == null ? Visibility.Collapsed : Visibility.Visible;
            ring.IsActive = false;
            ring.Visibility = Visibility.Collapsed;
            checking = false;
        }
        // Both Enter and losing focus commit the folder. The returned task is discarded, so these
        // handlers do not wait for the check.
        box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) _ = Commit(); };
        box.LostFocus += (_, _) => _ = Commit();
        var letter = new StackPanel { Spacing = 4 };
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        entry.Children.Add(box);
        entry.Children.Add(ring);
        letter.Children.Add(entry);
        letter.Children.Add(problem);
        return Kit.Section("Default Project Folder", SettingsWords.DefaultFolderFooter,
            Kit.Row(null, "Folder", null, letter, "row:default-folder"));
    }

    static FrameworkElement Voice()
    {
        var voice = new SettingsVoicePane();
        // The host is set before Build, the same order every pane in this class uses.
        voice.host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        voice.Build();
        return voice.host;
    }

    static FrameworkElement AccountsCategory(SettingsPage page)
    {
        // The gateway's Name is the subtitle of the Gateway row. The other rows go through Go with
        // a key for the page to open.
        var gateway = SettingsFeature.Gateway();
        return Kit.Page(
            Kit.Section(null, null,
                Kit.Nav("\uE7F4", "Gateway", gateway.Name, page.OpenGateway, "settings.accounts.gateway"),
                Kit.Nav("\uE8D7", "Passwords", null, () => Go(page, "vault"), "settings.vault"),
                Kit.Nav("\uE945", "Providers", null, () => Go(page, "providers"), "settings.providers"),
                Kit.Nav("\uE77B", "Provider Accounts", "Claude & API keys", () => Go(page, "provider-accounts"), "settings.provider-accounts"),
                Kit.Nav("\uE8D7", "Keys", null, () => Go(page, "keys"), "settings.keys"),
                Kit.Nav("\uE8C7", "Billing", null, () => Go(page, "billing"), "settings.billing")));
    }

    static FrameworkElement VaultPane(SettingsPage page)
    {
        // The only action opens the gateway settings, because gateway vault entries are kept on
        // the machine that runs Taltedex.
        var open = Kit.Push("Open Gateway Settings", page.OpenGateway);
        var stack = new StackPanel { Padding = new Thickness(14, 10, 14, 10) };
        stack.Children.Add(open);
        return Kit.Page(Kit.Section(
            "Passwords",
            "Sign-in credentials on this PC are protected in Windows Credential Locker. Gateway vault entries live on the computer running Taltedex.",
            Kit.Value("Saved Sign-In", "Windows Credential Locker"),
            stack));
    }

    static FrameworkElement ToolsCategory(SettingsPage page)
    {
        // PluginUpdates keeps the check state in its own locals, subscribes to the reminder and
        // tile model events and lets them go when the host unloads.
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        PluginUpdates(host, page);
        return host;
    }

    static FrameworkElement Notifications()
    {
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Notifications(host);
        return host;
    }

    static FrameworkElement AboutCategory(SettingsPage page)
    {
        // Clears page.FileActions, which FileActionsSection sets when it builds, so no value left
        // from an earlier build carries over.
        page.FileActions = null;
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Community(host, page);
        return host;
    }

    static FrameworkElement DiscordInviteBanner(Action redraw)
    {
        // One brush is shared by the icon tile and the join button so the two always match.
        var brush = new SolidColorBrush(ThemeService.ToColor(CommunityInvite.Blurple));
        var white = new SolidColorBrush(Colors.White);
        var icon = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Background = brush, VerticalAlignment = VerticalAlignment.Top,
            Child = new FontIcon { Glyph = "\uE8F2", FontSize = 18, Foreground = white },
        };
        // The icon tile is marked Raw, which takes it out of the accessibility tree, since the
        // text beside it already carries the message.
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock { Text = "Join the IxdaZo Discord", FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock
        {
            Text = "Chat with other people using IxdaZo, share feedback and hear about new builds first. Close this and the link stays at the bottom of About.",
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush"),
        });
        var close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
            Width = 28, Height = 28, Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Top,
            Background = Kit.B("HQSettingsFieldBrush"), BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(close, "Close");
        AutomationProperties.SetHelpText(close, "Hides this card. The Discord link stays in About.");
        AutomationProperties.SetAutomationId(close, "more.discord.close");
        // Records the dismissal in Prefs, then calls redraw so the caller can rebuild the screen
        // without the banner.
        close.Click += (_, _) => { CommunityInvite.Dismiss(Prefs); redraw(); };
        // Three columns: the icon and the close button take their natural width, and the text
        // takes the remaining space so it wraps between them.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(icon);
        Grid.SetColumn(text, 1); row.Children.Add(text);
        Grid.SetColumn(close, 2); row.Children.Add(close);
        var join = new Button
        {
            Content = "Join the Discord", Background = brush, Foreground = white,
            FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(ShapeRole.Card, 18)),
            Padding = new Thickness(14, 7, 14, 7),
        };
        AutomationProperties.SetHelpText(join, "Opens the IxdaZo server in Discord.");
        AutomationProperties.SetAutomationId(join, "more.discord.join");
        // The open goes through SafeOpenUri.Try with a label that names where the request came
        // from.
        join.Click += (_, _) => SafeOpenUri.Try(CommunityInvite.DiscordUrl, "Settings Discord invite");
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(14, 14, 14, 14) };
        panel.Children.Add(row); panel.Children.Add(join);
        return Kit.Card(panel);
    }

    static FrameworkElement FileActionsSection(SettingsPage page, GatewayConfigStore store, ModelPrefs models)
    {
        // The log sink is set only the first time; later builds keep whichever sink was assigned
        // first.
        SettingsFileActions.Log ??= line => AppLog.Note("settings", line);
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(new TextBlock { Text = "Backup & Reset", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(14, 0, 0, 0), Foreground = Kit.B("TextFillColorSecondaryBrush") });
        var hud = new InfoBar { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Success };
        AutomationProperties.SetAutomationId(hud, "settings.import-done");
        var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(14, 0, 14, 0), Visibility = Visibility.Collapsed, Foreground = Kit.B("TextFillColorPrimaryBrush") };
        AutomationProperties.SetAutomationId(status, "settings.file-status");
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // Each time the HUD is shown, this counter increases. A timer hides the HUD only if no
        // newer show has happened since. For example, a show at 0 s takes 1 and a show at 1 s
        // takes 2. At 2.5 s the first timer sees 1 ≠ 2 and leaves the HUD open, and the second
        // timer closes it at 3.5 s.
        var hideHud = 0;
        var ui = new SettingsFileUi(section, (title, detail) =>
        {
            hud.Title = title; hud.Message = detail; hud.IsOpen = true;
            var mine = ++hideHud;
            // The continuation can run off the UI thread, so the hide is queued on the section's
            // dispatcher. The ?. skips it when there is no DispatcherQueue.
            _ = Task.Delay(2500).ContinueWith(_ => section.DispatcherQueue?.TryEnqueue(() =>
            { if (mine == hideHud) hud.IsOpen = false; }));
        });
        var actions = new SettingsFileActions(store, ui) { Models = models };
        // Publishes the actions together with their section on the page, so other code can reach
        // them.
        page.FileActions = (actions, section);
        var export = Kit.Push("Export Settings…", () => actions.ExportAsync());
        AutomationProperties.SetAutomationId(export, "settings.export");
        var import = Kit.Push("Import Settings…", () => actions.PickImportAsync());
        AutomationProperties.SetAutomationId(import, "settings.import");
        var clear = Kit.Push("Clear Model Favorites…", () => actions.ConfirmClearModelsAsync());
        AutomationProperties.SetAutomationId(clear, "settings.clear-models");
        var reset = Kit.Push("Reset to Defaults…", () => actions.ConfirmResetAsync(), destructive: true);
        AutomationProperties.SetAutomationId(reset, "settings.reset");
        // The initial state comes from Resetting at build time. After that, ResettingChanged keeps
        // the Reset button in step with it.
        reset.IsEnabled = !actions.Resetting;
        // A null status hides the line. Non-null text is shown and also announced, and the Polite
        // live setting set above applies to it.
        actions.StatusChanged += text => section.DispatcherQueue?.TryEnqueue(() =>
        { status.Text = text ?? ""; status.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible; if (text != null) SettingsFileUi.Announce(status, text); });
        actions.ResettingChanged += on => section.DispatcherQueue?.TryEnqueue(() => reset.IsEnabled = !on);
        section.Children.Add(hud);
        section.Children.Add(SettingsFileActionGroups.InCard(export, import, clear, reset));
        section.Children.Add(status);
        section.Children.Add(Kit.Footer("Exported files leave out keys, tokens and passwords."));
        return section;
    }

    static FrameworkElement About(SettingsPage page)
    {
        // About keeps the gateway's version line current while the host is loaded.
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        About(host, page);
        return host;
    }
}
