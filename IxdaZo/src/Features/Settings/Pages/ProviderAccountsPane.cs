/*
 * Provider Accounts: the credential pool the gateway keeps per provider. Each provider lists its
 * accounts and API keys, the order they are used in when there are two or more, an Add API Key
 * dialog and, for providers that sign in, the command that adds an account on the computer running
 * Taltedex. The list is read again after every change; the strategy is a gateway setting, saved
 * through the shared config store.
 */
using System.Text.Json.Nodes;
using IxdaZo.Services;
using Taltedex.Core.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Settings.Pages;

internal static class ProviderAccountsPane
{
    private const string Host = "the computer running Taltedex";

    public static FrameworkElement Make(GatewayConfigStore store)
    {
        // host is the element handed back; Paint swaps its Content on every state change, so
        // closures that capture buttons from an earlier paint never reach the current tree.
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // pools stays null until the first load succeeds. A later failed load keeps the old list,
        // and Paint shows error only while pools is null.
        IReadOnlyList<CredentialPoolProvider>? pools = null;
        string? error = null;
        // busy is shared by Change and Section: while true, Change drops new requests and every
        // Remove and Add button is painted disabled.
        var busy = false;

        async Task Load()
        {
            // With no client the page is never repainted, so the first paint's Loading… row stays.
            if (AppState.Client is not { } client) return;
            try
            {
                pools = await new CredentialPoolApi(client.Session).ListPoolsAsync();
                error = null;
            }
            catch (Exception ex) { error = SettingsErrorText.Load(ex); }
            // Painting goes through the host's dispatcher queue; a host without one is left as it
            // was.
            host.DispatcherQueue?.TryEnqueue(Paint);
        }

        // A change is sent, the list read again and the page painted; a refusal is shown in a dialog.
        async void Change(string title, Func<CredentialPoolApi, Task> change)
        {
            if (busy || AppState.Client is not { } client) return;
            busy = true;
            // Painting before the request disables the buttons at once, so a second click can't be
            // made while the first change runs.
            Paint();
            try { await change(new CredentialPoolApi(client.Session)); }
            catch (Exception ex)
            {
                // The error dialog is awaited before busy is cleared, so buttons stay disabled
                // until it closes.
                await Show(new ContentDialog { Title = title, Content = SettingsErrorText.Save(ex), CloseButtonText = "OK" });
            }
            busy = false;
            // The reload runs after success and failure alike; its repaint is the one that enables
            // the buttons again.
            await Load();
        }

        Task<ContentDialogResult> Show(ContentDialog dialog) => SafeDialog.ShowAsync(host.XamlRoot, dialog);

        async void AddKey(string provider)
        {
            var name = CredentialPoolSupport.ProviderDisplayTitle(provider);
            var key = new PasswordBox { Header = "API Key" };
            var label = new TextBox { Header = "Name (Optional)", PlaceholderText = name };
            var form = new StackPanel { Spacing = 10, Children = { key, label } };
            var dialog = new ContentDialog
            {
                Title = "Add a " + name + " API Key", Content = form,
                PrimaryButtonText = "Add", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            };
            // Cancel, or a key that is empty once trimmed (for example three spaces), closes
            // without sending anything; the trimmed key is what gets sent.
            if (await Show(dialog) != ContentDialogResult.Primary || key.Password.Trim().Length == 0) return;
            Change("Couldn’t Add the Key", api => api.AddApiKeyAsync(provider, key.Password.Trim(), CredentialPoolSupport.SanitizeLabel(label.Text)));
        }

        async void Remove(string provider, CredentialPoolAccountView view)
        {
            var dialog = new ContentDialog
            {
                Title = "Remove " + view.DisplayName + "?",
                Content = "Taltedex stops using this account. Your other accounts stay.",
                PrimaryButtonText = "Remove", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
            };
            // DefaultButton is Close, so pressing Enter keeps the account.
            if (await Show(dialog) != ContentDialogResult.Primary) return;
            // The entry is named by its index in the pool, as given by the view.
            Change("Couldn’t Remove the Account", api => api.RemoveEntryAsync(provider, view.Entry.Index));
        }

        UIElement Section(CredentialPoolProvider pool)
        {
            var name = CredentialPoolSupport.ProviderDisplayTitle(pool.Provider);
            var rows = new List<UIElement>();
            foreach (var view in CredentialPoolSupport.AccountViews(pool.Provider, pool.Entries))
            {
                var remove = Kit.Push("Remove", () => Remove(pool.Provider, view));
                remove.IsEnabled = !busy;
                // The primary entry gets " · Used First" appended to its title.
                var title = view.IsPrimary ? view.DisplayName + " · Used First" : view.DisplayName;
                // Empty parts are dropped before joining, so a badge "API Key" with an empty
                // detail shows just "API Key" with no trailing separator.
                rows.Add(Kit.Row(null, title, string.Join(" · ", new[] { view.KindBadge, view.DetailLine }.Where(w => w.Length > 0)), remove,
                    "provider-accounts." + pool.Provider + "." + view.Entry.Index));
            }
            // Two accounts or more are used in the order the strategy says.
            if (pool.Entries.Count > 1)
                rows.Add(Kit.Picker(null, "Order", CredentialPoolSupport.Strategy(pool.Provider, store.Config).Detail(),
                    CredentialPoolStrategyText.PickerOptions, CredentialPoolSupport.Strategy(pool.Provider, store.Config),
                    s => store.Set(CredentialPoolSupport.StrategyConfigKey(pool.Provider), JsonValue.Create(s.WireName())),
                    "provider-accounts." + pool.Provider + ".strategy", enabled: store.Config is not null));
            // A provider can show both an API key row and a sign-in row when it supports both ways
            // of adding.
            if (CredentialPoolSupport.SupportsApiKeyAdd(pool.Provider))
            {
                var add = Kit.Push("Add API Key…", () => AddKey(pool.Provider));
                add.IsEnabled = !busy;
                AutomationProperties.SetAutomationId(add, "provider-accounts." + pool.Provider + ".add-key");
                rows.Add(Kit.Row(null, "API Key", null, add, null));
            }
            if (CredentialPoolSupport.SupportsOAuthAdd(pool.Provider))
            {
                var command = CredentialPoolSupport.OAuthAddCommand(pool.Provider);
                // Copy Command copies only the command, while the row's detail shows the sign-in
                // text followed by the command.
                var copy = Kit.Push("Copy Command", () => SafeClipboard.TrySetText(command));
                rows.Add(Kit.Row(null, CredentialPoolSupport.OAuthAccountTitle(pool.Provider),
                    CredentialPoolSupport.OAuthSignInDetail(pool.Provider) + " " + command, copy, null));
            }
            // The footer is built from the display name, the entry count and the Host wording.
            return Kit.Section(name, CredentialPoolSupport.SectionFooter(name, pool.Entries.Count, Host), rows.ToArray());
        }

        void Paint()
        {
            // Three states: no list yet shows Loading… or, after a failure, the error with Try
            // Again; an empty list shows one notice; otherwise one section per provider.
            host.Content = pools is null
                ? Kit.Page(Kit.Section("Provider Accounts", error, Kit.Row(null, error is null ? "Loading…" : "Couldn’t load the accounts.", null,
                    error is null ? null : Kit.Push("Try Again", () => _ = Load()), null)))
                : pools.Count == 0
                    ? Kit.Page(Kit.Section("Provider Accounts", null, Kit.Row(null, "No provider keeps accounts on your gateway yet.", null, null, null)))
                    : Kit.Page(pools.Select(Section).ToArray());
        }

        // Painting first shows Loading… at once; Load is not awaited, so Make returns before any
        // request finishes.
        Paint();
        _ = Load();
        return host;
    }
}
