/*
 * Builds the About and Gateway settings panes as WinUI element trees. The update row reads the
 * update service's current state and release when it is built, then picks a title, detail text and
 * buttons for that state; its buttons start checks or installs without awaiting them. The license
 * list and each notice's full text appear at once with placeholders, then load or reflow on a
 * worker task and pass their results back through the dispatcher. The gateway page reads the
 * current client from app state and shows only a signed-out row when there is none. Btn is the
 * shared helper that gives a push button an automation id and an accessible name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.System;
using Taltedex.Core;
using Taltedex.Core.Gateways;
using Taltedex.Core.Settings;
using IxdaZo.Features.Gateways;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Settings;

/// <summary>The settings screens' user interface over <see cref="SettingsFeature"/>.</summary>
internal static partial class SettingsPanes
{
    // --- About: updates, links, licenses -----------------------------------------------------

    private static Grid UpdatesRow()
    {
        // State and release are read once, so the strings and buttons chosen below are fixed when
        // the row is built. A later state change shows only when the row is built again.
        var release = WindowsUpdateService.AvailableRelease;
        switch (WindowsUpdateService.State)
        {
            // While checking, the button is disabled and its click does nothing, so a second check
            // can't start from this row. In every state a non-null StatusDetail replaces the
            // default detail text.
            case WindowsUpdateUiState.Checking:
                return Kit.Row(null, "Software Update", WindowsUpdateService.StatusDetail ??
                    "Checking GitHub Releases…", Btn("Checking…", "about.updates", "Checking for Updates", () => { }, false),
                    id: "about.updates.row");
            // If the state is Available but release is null, this guard fails and the switch falls
            // through to default, which shows the plain Check for Updates row.
            case WindowsUpdateUiState.Available when release is not null:
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                actions.Children.Add(Btn("Install & Restart", "about.updates.install",
                    "Install IxdaZo " + release.Version.ToString(3) + " and restart",
                    () => _ = WindowsUpdateService.InstallAvailableAsync()));
                actions.Children.Add(Btn("Release Notes", "about.updates.notes",
                    "Open Release Notes in Browser", () => _ = Launcher.LaunchUriAsync(new Uri(release.HtmlUrl))));
                return Kit.Row(null, "Update Available", WindowsUpdateService.StatusDetail ??
                    "Version " + release.Version.ToString(3) + " is ready to install.", actions,
                    id: "about.updates.row");
            // Downloading and Applying share one row with a disabled button, so no check or
            // install can be started partway through an update.
            case WindowsUpdateUiState.Downloading:
            case WindowsUpdateUiState.Applying:
                return Kit.Row(null, "Updating IxdaZo", WindowsUpdateService.StatusDetail ??
                    "Downloading update…", Btn("Updating…", "about.updates", "Updating IxdaZo", () => { }, false),
                    id: "about.updates.row");
            // A failure offers a retry through CheckAsync and a fallback that opens the releases
            // page in the browser.
            case WindowsUpdateUiState.Failed:
                var recover = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                recover.Children.Add(Btn("Try Again", "about.updates", "Try Checking for Updates Again",
                    () => _ = WindowsUpdateService.CheckAsync()));
                recover.Children.Add(Btn("GitHub Releases", "about.updates.releases", "Open GitHub Releases in Browser",
                    () => _ = Launcher.LaunchUriAsync(
                        new Uri("https://github.com/example-owner/IxdaZo-for-Windows/releases"))));
                return Kit.Row(null, "Software Update", WindowsUpdateService.StatusDetail ?? "Couldn’t check for updates.",
                    recover, id: "about.updates.row");
            // Covers every other state, including Available when no release is set.
            default:
                return Kit.Row(null, "Software Update",
                    WindowsUpdateService.StatusDetail ?? "Checks GitHub Releases for newer Windows builds.",
                    Btn("Check for Updates", "about.updates", "Check for Updates",
                        () => _ = WindowsUpdateService.CheckAsync()),
                    id: "about.updates.row");
        }
    }

    private static FrameworkElement Licenses(SettingsPage page)
    {
        var intro = new TextBlock { Text = LicenseNotices.Intro, FontSize = 13,
            TextWrapping = TextWrapping.WrapWholeWords, Margin = new Thickness(14, 0, 14, 8),
            Foreground = Kit.B("TextFillColorSecondaryBrush") };
        AutomationProperties.SetAutomationId(intro, "licenses.intro");

        // Two-phase load: return the page with a quiet placeholder at once, hydrate
        // off-UI.
        var card = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            Padding = new Thickness(14, 12, 14, 12) };
        loading.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        loading.Children.Add(new TextBlock { Text = "Loading…", Foreground = Kit.B("TextFillColorSecondaryBrush") });
        card.Content = Kit.Card(loading);

        var list = new StackPanel { Spacing = 6 };
        list.Children.Add(intro);
        list.Children.Add(card);
        AutomationProperties.SetAutomationId(list, "licenses.list");
        // The load runs on the thread pool. ContinueWith runs whatever the outcome, and a faulted
        // or cancelled load becomes an empty list, so the card ends up empty instead of staying on
        // Loading. The continuation may run off the UI thread, so elements are touched only inside
        // the dispatcher callback.
        _ = System.Threading.Tasks.Task.Run(LicenseNotices.Load).ContinueWith(t =>
        {
            var notices = t.IsCompletedSuccessfully ? t.Result : new List<LicenseNotice>();
            // If the page has no dispatcher queue, nothing is enqueued and the Loading placeholder
            // stays. A false return from TryEnqueue is ignored as well.
            page.DispatcherQueue?.TryEnqueue(() =>
            {
                var rows = new StackPanel { Spacing = 0 };
                foreach (var notice in notices)
                {
                    rows.Children.Add(LicenseRow(page, notice));
                }
                // The whole placeholder card is swapped for a new card of rows. The intro and the
                // list around it stay in place.
                card.Content = Kit.Card(rows);
            });
        });
        return Kit.Page(list);
    }

    /// <summary>One dependency: name on top, license line beneath, whole row
    /// pushing the full text.</summary>
    private static Button LicenseRow(SettingsPage page, LicenseNotice notice)
    {
        // LicenseText sits inside a lambda instead of being called here, so the text page is built
        // only when Push invokes it. The automation id comes from the name, so two notices with
        // the same name share an id.
        var row = Kit.Nav(null, notice.Name, null, () => page.Push(notice.Name, () => LicenseText(notice)),
            "license-row-" + notice.Name);
        // This step depends on Kit.Nav's content being a Grid that holds a StackPanel with a
        // TextBlock whose text equals the name. If that layout isn't found, the row is returned
        // without the meta line and keeps its default accessible name.
        if (notice.Meta.Length > 0 && (row.Content as Grid) is { } grid)
        {
            // Fold the meta line into the stack that holds the title.
            var stack = grid.Children.OfType<StackPanel>().FirstOrDefault(p =>
                p.Children.OfType<TextBlock>().Any(t => t.Text == notice.Name));
            if (stack is not null)
            {
                stack.Children.Add(new TextBlock { Text = notice.Meta, FontSize = 12,
                    TextWrapping = TextWrapping.WrapWholeWords,
                    Foreground = Kit.B("TextFillColorSecondaryBrush") });
                // The combined name is set only when the meta line was actually added, so screen
                // readers hear both the name and the license line, joined by a comma.
                AutomationProperties.SetName(row, notice.Name + ", " + notice.Meta);
            }
        }
        return row;
    }

    /// <summary>The notice's full text under its license line, reflowed off the UI
    /// thread.</summary>
    private static FrameworkElement LicenseText(LicenseNotice notice)
    {
        var stack = new StackPanel { Spacing = 12, Padding = new Thickness(14, 16, 14, 16) };
        if (notice.Meta.Length > 0)
        {
            stack.Children.Add(new TextBlock { Text = notice.Meta, FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Kit.B("TextFillColorPrimaryBrush") });
        }
        // The block starts empty and is filled once Reflow finishes. If Reflow fails or there is
        // no dispatcher queue, it stays empty.
        var text = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.WrapWholeWords,
            IsTextSelectionEnabled = true, Foreground = Kit.B("TextFillColorSecondaryBrush") };
        AutomationProperties.SetAutomationId(text, "license.text");
        stack.Children.Add(text);
        _ = System.Threading.Tasks.Task.Run(() => LicenseNotices.Reflow(notice.Text)).ContinueWith(t =>
            text.DispatcherQueue?.TryEnqueue(() => { if (t.IsCompletedSuccessfully) text.Text = t.Result; }));
        return stack;
    }

    private static Button LinkRow(string title, string url, string id = null)
    {
        var content = Kit.Row(null, title, null, new FontIcon { Glyph = "\uE8A7", FontSize = 12,
            Foreground = Kit.B("TextFillColorTertiaryBrush") }, id: id);
        var button = new Button { Content = content, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
            Tag = id };
        AutomationProperties.SetName(button, title);
        // url must be absolute and well formed. Otherwise new Uri throws here, while the row is
        // being built, not later on click.
        AutomationProperties.SetHelpText(button, "Opens " + new Uri(url).Host + " in your browser.");
        // When id is null, no automation id is set and Tag is null.
        if (id is not null) AutomationProperties.SetAutomationId(button, id);
        // The launch result is not checked, so a failed launch gives no feedback.
        button.Click += async (_, _) => await Launcher.LaunchUriAsync(new Uri(url));
        return button;
    }

    // --- Gateways --------------------------------------------------------------------------

    /// <summary>The connected gateway: name, address, account and status, with
    /// Manage Gateways and Sign Out. Without a client it shows the signed-out state.</summary>
    public static FrameworkElement GatewayPage(SettingsPage page)
    {
        var gateway = SettingsFeature.Gateway();
        var client = AppState.Client;
        // With no client there is no session to show, so the page is a single Signed Out row with
        // no actions.
        if (client is null)
        {
            return Kit.Page(Kit.Section(null, null, Kit.Row(null, "Signed Out")));
        }

        // Copy puts the session's full address on the clipboard, not the gateway Host text
        // displayed beside it.
        var copy = Kit.Push("Copy", () => SafeClipboard.TrySetText(client.Session.Address.ToString()), false);
        var address = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        address.Children.Add(new TextBlock { Text = gateway.Host,
            Foreground = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center,
            IsTextSelectionEnabled = true });
        address.Children.Add(copy);
        // Sign out through the shell when it provides a sign-out; otherwise clear the
        // state here and show sign-in.
        var signOut = Kit.Push("Sign Out", async () =>
        {
            // The shell hook is read when the button is clicked, not when the page is built, so a
            // hook set after the page appears is still used.
            var shellSignOut = ShellExtensions.SignOut;
            if (shellSignOut is not null)
            {
                await shellSignOut(page.XamlRoot);
            }
            else
            {
                // State is cleared before sign-in is shown. If App.Window is null, the sign-out
                // still happens but no sign-in window appears.
                await AppState.SignOutAsync();
                App.Window?.ShowSignIn();
            }
        }, true);
        AutomationProperties.SetAutomationId(signOut, "settings.sign-out");
        var manage = Kit.Push("Manage Gateways…", ManageGatewaysView.Present, false);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Padding = new Thickness(14, 10, 14, 10) };
        actions.Children.Add(manage);
        actions.Children.Add(signOut);

        // The Connection section is built from the gateway snapshot taken at the top, so name and
        // status show the values from when the page was built.
        return Kit.Page(
            Kit.Section("Connection", null,
                Kit.Value("Name", gateway.Name),
                Kit.Row(null, "Address", null, address),
                Kit.Value("Account", GatewayNaming.AccountName(client.Session.Account.Username)),
                Kit.Value("Saved Sign-In", "Windows Credential Locker"),
                Kit.Value("Status", SettingsWords.StatusLine(gateway.State, gateway.Bots, gateway.Version),
                    id: "settings.gateway-status")),
            Kit.Card(actions));
    }

    /// <summary>One gateway config store per connected client, held only as long as
    /// that client lives.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        TaltedexClient, GatewayConfigStore> ConfigStores = new();

    // --- Shared row composition ---------------------------------------------------------------

    internal static Button Btn(string label, string id, string a11yName, Action click, bool enabled = true)
    {
        var button = Kit.Push(label, click, false);
        // Disabled buttons are how the Checking and Updating rows block clicks; enabled defaults
        // to true.
        button.IsEnabled = enabled;
        AutomationProperties.SetAutomationId(button, id);
        AutomationProperties.SetName(button, a11yName);
        return button;
    }

}
