using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Bots;
using Taltedex.Core.Browser;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Capabilities;
using IxdaZo.Features.Composer;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using BotRow = Taltedex.Core.Bots.BotRow;

namespace IxdaZo.Features.Browser;

/// <summary>
/// The whole browser feature as a unit: one shared BrowserService, the chat open
/// button, the watch window, and the settings dialogs.
/// </summary>
public static class BrowserFeature
{
    static BrowserService _service;
    static string _serviceAccount;
    static bool _registered;
    static readonly IKeyValueStore Prefs = new JsonFileStore(Path.Combine(AppPaths.Root, "browser.json"));

    // Each bot's last website, kept in the protector's own folder.
    public static BrowserLastPages LastPages { get; } = new(
        DpapiLastPageProtector.Folder,
        new DpapiLastPageProtector());

    /// <summary>The browser plugin's update prompt; its sent title is told apart from the install prompt's by it.</summary>
    const string BrowserUpdatePrompt =
        "Please update IxdaZo's browser plugin (ixdazo-browser) on this Taltedex to version 3.10.0 or newer, so popups, sign-in windows and boxes a page shows reach this PC when I take over a bot's browser. Do it yourself with your terminal tools; ask me only for what you can't do.\r\n\r\n" +
        "1. Update it for the main profile only: run taltedex plugins update ixdazo-browser. If that can't update it, run taltedex plugins install valnetro/ixdazo-plugins/ixdazo-browser --enable --force instead. Once the server restarts, the plugin copies itself to every other bot profile, so don't update it per profile. If Taltedex's security scan blocks it, stop and show me what it found. Don't work around the scan.\r\n\r\n" +
        "2. Check it: taltedex plugins list --enabled must list ixdazo-browser, version 3.10.0 or newer.\r\n\r\n" +
        "3. Taltedex loads a plugin's web routes only when its web server starts, so restart the server IxdaZo connects to (taltedex dashboard or taltedex serve). Find how it runs first (whether a launchd, systemd or other service manages it), then restart it the same way, keeping its arguments and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the restart in the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; <restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, cron, a systemd timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me out. Don't restart anything else.\r\n\r\n" +
        "When you're done, tell me in a sentence or two what you did.";

    /// <summary>Some prompts the app sends have fixed short titles, noted here so a
    /// chat shows the title instead of the whole prompt.</summary>
    static void NoteFixedTitles()
    {
        // The browser plugin's install prompt.
        const string browserInstall =
            "Please install IxdaZo's browser plugin on this Taltedex, so I can watch a bot's browser from this PC and take it over when it needs me. Do it yourself with your terminal tools; ask me only for what you can't do.\r\n\r\n" +
            "1. This plugin used to be called dispatch-browser. If taltedex plugins list shows dispatch-browser for the main profile, remove it first so two copies never both run: note which platform_toolsets lists in the main config.yaml include browser, run taltedex plugins remove dispatch-browser, and if that took browser out of any of those lists, put it back. Leave its copies in other profiles alone: the new plugin switches them off itself and keeps each bot's browser.\r\n\r\n" +
            "2. Install it once, for the main profile: run taltedex plugins install valnetro/ixdazo-plugins/ixdazo-browser --enable. Once the server restarts, the plugin adds itself to every other bot profile (and to bots made later) and gives each bot a Chrome of its own, so don't install it per profile. If it says ixdazo-browser is already installed, run the same command again with --force added, to replace the older copy. If Taltedex's security scan blocks the install, stop and show me what it found. Don't work around the scan.\r\n\r\n" +
            "3. An older test version of this plugin replaced the bots' browser tools with a Chrome extension. If any config.yaml on this computer (the main one and each profile's) has plugins.entries.dispatch-browser.granted_capabilities, remove that entry, and if its browser.backend is 'off', ask me what it was before changing it. Leave everything else in those files alone.\r\n\r\n" +
            "4. Check it: taltedex plugins list --enabled must list ixdazo-browser, version 3.4 or newer, and not dispatch-browser. Each bot's browser is a headless Google Chrome (or Chromium): if neither is installed on this computer, tell me.\r\n\r\n" +
            "5. Taltedex loads a plugin's web routes only when its web server starts, and its hooks when a gateway starts, so restart the server IxdaZo connects to (taltedex dashboard or taltedex serve) and the messaging gateway if one runs. Find how each runs first (whether a launchd, systemd or other service manages it), then restart it the same way, keeping its arguments and profile. Restarting ends this chat's connection for a moment, so tell me before you do it, and schedule the restart in the background to start about 15 seconds after your reply, so it survives this chat (for example nohup sh -c 'sleep 15; <restart command>' >/dev/null 2>&1 &). It must run exactly once: never schedule it with launchctl submit, a LaunchAgent, cron, a systemd timer or anything else that starts it again, because a restart that repeats keeps Taltedex down and locks me out. Don't restart anything else.\r\n\r\n" +
            "When you're done, tell me in a sentence or two what you did.";
        SentTitles.Shared.Note(browserInstall, "Install the IxdaZo browser add-on on this Taltedex.");

        // The browser plugin's update prompt.
        SentTitles.Shared.Note(BrowserUpdatePrompt, "Update the IxdaZo browser add-on on this Taltedex.");
    }

    /// <summary>Wires everything the browser feature contributes: the chat Open
    /// button, and, under every chat, the card with the pages a bot has open.</summary>
    public static void Register()
    {
        // Register runs once; a second call would add a second Open button, card and menu item to
        // every chat and subscribe OnClientChanged twice.
        if (_registered) return;
        _registered = true;
        NoteFixedTitles();
        // Sign out or in: drop the shared service (it holds that account's sessions)
        // so the next Watch Browser runs against the new connection.
        AppState.ClientChanged += OnClientChanged;
        ChatExtensions.OnOpen.Add(ctx =>
        {
            var card = CreateChatCard(ctx);
            // The card goes first on the shelf. When the chat closes it's removed and disposed, so
            // it holds nothing past the chat.
            if (card != null) { ctx.Shelf.Children.Insert(0, card); ctx.Closed += () => { ctx.Shelf.Children.Remove(card); card.Dispose(); }; }
            var item = new MenuFlyoutItem { Text = "Watch Browser", Icon = new FontIcon { Glyph = "\uE774" } };
            AutomationProperties.SetAutomationId(item, "chat-menu.browser");
            item.Click += (_, _) => Open(ScopeForChat(ctx.Session));
            // Mirror BotMenus.MenuItem's gating rule: disable while the client reports
            // it isn't connected.
            void UpdateEnabled()
            {
                var rpc = AppState.Client;
                // A missing client counts as disconnected, as does any state but Connected.
                bool disconnected = rpc == null || rpc.Rpc.State != Taltedex.Core.Rpc.ConnectionState.Open;
                var (tooltip, disabled) = Taltedex.Core.Browser.BrowserMenuRule.ChatItem(disconnected);
                item.IsEnabled = !disabled;
            }
            // Set once when the item is added, then again each time the menu opens, since the
            // connection can change between openings.
            UpdateEnabled();
            ctx.MoreMenu.Opening += OnOpening;
            ctx.MoreMenu.Items.Add(item);
            // Unhooking on close leaves the menu without this chat's handler and item.
            ctx.Closed += () => { ctx.MoreMenu.Opening -= OnOpening; ctx.MoreMenu.Items.Remove(item); };
            void OnOpening(object sender, object e) => UpdateEnabled();
        });
    }

    /// <summary>The one BrowserService for the current account, or null with no
    /// client. Made lazily; everything that needs a controller shares it.</summary>
    public static BrowserService Service
    {
        get
        {
            var client = AppState.Client;
            if (client == null) { Drop(); return null; }
            // The cached service is reused only for the same account. Any other account, or none,
            // shuts it down and builds a fresh one.
            if (_service != null && _serviceAccount == client.AccountId) return _service;
            Drop();
            // Captured on the calling thread: the closures below may run off-thread.
            var ui = DispatcherQueue.GetForCurrentThread();
            _service = BrowserService.For(client, Prefs, LastPages, WicBrowserImageDecoder.Instance);
            // The service's callbacks hop to the UI thread.
            _service.PostToMain = action =>
            {
                // Once the close has begun, don't queue work the app no longer has.
                if (AppShutdown.Stopping) return;
                // Already on the UI thread, the action runs at once rather than waiting a queue
                // turn, so it keeps its order with the caller's own work.
                if (ui == null || ui.HasThreadAccess) { action(); return; }
                // Stopping is checked again inside, since the close can begin between the enqueue
                // and the run.
                ui.TryEnqueue(() => { if (!AppShutdown.Stopping) action(); });
            };
            _service.Note = line => AppLog.Note("browser", line);
            _serviceAccount = client.AccountId;
            return _service;
        }
    }

    /// <summary>The bot menu item, or null while Taltedex has no connection.</summary>
    public static MenuFlyoutItem MenuItem(BotRow bot)
    {
        // Reading Service has a side effect: with no client it closes the watch window and shuts
        // the service down.
        if (Service == null) return null;
        var item = new MenuFlyoutItem
        {
            Text = "Watch Browser",
            Icon = new FontIcon { Glyph = "\uE774" }
        };
        AutomationProperties.SetAutomationId(item, "bot-menu.browser");
        item.Click += (_, _) => Open(bot.Id, bot.Name);
        return item;
    }

    /// <summary>The profile's browser choice item, opening its own dialog.</summary>
    public static MenuFlyoutItem ChoiceMenuItem(BotRow bot, Func<XamlRoot> xamlRoot)
    {
        if (Service == null) return null;
        var item = new MenuFlyoutItem
        {
            Text = "Browser Profile & Cloud…",
            Icon = new FontIcon { Glyph = "\uE713" }
        };
        AutomationProperties.SetAutomationId(item, "bot-menu.browserChoice");
        item.Click += (_, _) => { if (xamlRoot() is { } root) _ = ShowChoiceDialogAsync(bot, root); };
        return item;
    }

    /// <summary>Opens (or brings forward) the watch window for one profile.</summary>
    public static BrowserViewerPage Open(string profile, string name)
    {
        var service = Service;
        if (service == null) return null;
        var bot = ListsHub.Current?.Bots.Bot(profile);
        var ids = new List<string>();
        // Ids are OpenId first, then RegistryId only if it differs by ordinal comparison. With
        // OpenId "a" and RegistryId "a" the list is ["a"]. An unknown profile gives an empty list.
        if (!string.IsNullOrEmpty(bot?.OpenId)) ids.Add(bot.OpenId);
        if (!string.IsNullOrEmpty(bot?.RegistryId) && !ids.Contains(bot.RegistryId, StringComparer.Ordinal)) ids.Add(bot.RegistryId);
        // This is the profile-wide scope, built the same way as a bot's own chat in ScopeForChat.
        return Open(new BrowserScope(profile, name, null, false, ids), service);
    }

    /// <summary>Opens (or brings forward) the watch window for a scope.</summary>
    public static BrowserViewerPage Open(BrowserScope scope)
    {
        var service = Service;
        if (service == null) return null;
        return Open(scope, service);
    }

    /// <summary>Opens the watch window with a given service; configure adjusts the
    /// viewer before it registers.</summary>
    public static BrowserViewerPage Open(BrowserScope scope, BrowserService service, Action<BrowserViewerController> configure = null)
    {
        // Front brings the open window forward and Replace closes it before a new one opens. A
        // Front verdict with no window showing falls through and opens a new one.
        var verdict = BrowserViewerController.CheckReopen(scope.Profile, true);
        if (verdict == BrowserViewerReopen.Front && BrowserWindow.Showing is { } focus)
        {
            focus.Activate();
            return focus.Page;
        }
        if (verdict == BrowserViewerReopen.Replace) BrowserWindow.CloseOpen();
        // Captured on the UI thread the viewer is being opened on.
        var ui = DispatcherQueue.GetForCurrentThread();
        var page = new BrowserViewerPage();
        // With no UI queue the controller gets no timers.
        var controller = new BrowserViewerController(service, scope, page, ui == null ? null : new DispatcherBrowserTimers(ui))
        {
            Helper = MainBotName(),
            CanAsk = EnsureCanAskMainBot,
            AskToInstall = AskMainBotAsync,
            OpenPluginsAction = () => OpenBotPlugins(scope.Profile),
            UpdateAddOnAction = () => OpenBotPlugins(scope.Profile)
        };
        // configure runs before RegisterCurrent, so its changes are already in place when the
        // controller registers.
        configure?.Invoke(controller);
        controller.RegisterCurrent();
        // Does nothing while the page isn't in a visual tree, since the dialog needs its XamlRoot.
        page.OnOpenSettings = () => { if (page.XamlRoot is { } root) _ = ShowChoiceDialogAsync(scope.Profile, controller.Name, root); };
        var window = new BrowserWindow(page, controller);
        page.Attach(controller);
        window.Activate();
        return page;
    }

    /// <summary>The card under a chat with the pages its bot has open, or null with
    /// no connection.</summary>
    public static BrowserChatCard CreateChatCard(ChatContext ctx)
    {
        var service = Service;
        if (service == null) return null;
        // The scope is built on every pull, so the page's label and the window it
        // opens keep following the bot's name after it's been edited.
        return new BrowserChatCard(ctx.Session, service, () => ScopeForChat(ctx.Session))
        {
            OnOpen = scope => Open(scope)
        };
    }

    /// <summary>Shows the profile's browser choice dialog.</summary>
    public static Task ShowChoiceDialogAsync(BotRow bot, XamlRoot root) =>
        ShowChoiceDialogAsync(bot.Id, bot.Name, root);

    public static async Task ShowChoiceDialogAsync(string profile, string name, XamlRoot root)
    {
        var service = Service;
        if (service == null) return;
        await BrowserChoiceDialog.ShowAsync(new BrowserChoiceModel(service, profile, name), root);
    }

    /// <summary>The Browser Cloud settings dialog. Its links open the main bot's
    /// watch window.</summary>
    public static async Task ShowCloudSettingsDialogAsync(XamlRoot root)
    {
        // "default" is the main profile, the same one FindMainBot and MainBotName read.
        await BrowserCloudSettingsDialog.ShowAsync(new BrowserCloudSettingsModel(Service, () => Open("default", MainBotName())), root);
    }

    /// <summary>The same settings, embedded in a panel instead of a dialog.</summary>
    public static FrameworkElement BuildCloudSettingsContent() =>
        BrowserCloudSettingsDialog.BuildContent(new BrowserCloudSettingsModel(Service, () => Open("default", MainBotName())));

    /// <summary>A sign-out or a switch to another account arrived: drop that
    /// account's shared service and its remembered pages.</summary>
    public static void SignedOut(string accountId)
    {
        // The service is dropped only if it belongs to the account that left. Another account's
        // service keeps running.
        if (_serviceAccount == accountId) Drop();
        // Remembered pages are purged for the departing account even when it isn't the current
        // one. An empty id purges nothing.
        if (!string.IsNullOrEmpty(accountId)) LastPages.Purge(accountId);
    }

    /// <summary>Closes the watch window and releases the shared browser service at
    /// app exit.</summary>
    public static void CloseForQuit()
    {
        // Unhooked first, so a client change during quit no longer reaches this feature.
        AppState.ClientChanged -= OnClientChanged;
        PreviewTabWindow.CloseOpen();
        Drop();
    }

    static void OnClientChanged(TaltedexClient client)
    {
        NoteFixedTitles();
        // A client change to the same account keeps the service and its sessions.
        if (client == null || _serviceAccount != client.AccountId) Drop();
    }

    static void Drop()
    {
        BrowserWindow.CloseOpen(); // The window first, before the service drops the session.
        // Shut down before the fields clear, so the old account's sessions end before the next
        // Service read builds a new one.
        _service?.Shutdown();
        _service = null;
        _serviceAccount = null;
    }

    /// <summary>The scope a chat's browsing opens: the chat's own sessions, or the
    /// profile's whole window for a bot's own chat.</summary>
    static BrowserScope ScopeForChat(ChatSession session)
    {
        var bot = ListsHub.Current?.Bots.Bot(session.Profile);
        var name = bot?.Name ?? session.Title;
        var chats = new List<string>();
        // Chat ids are StoredId, then RuntimeId if it differs. Empty ids are skipped.
        if (!string.IsNullOrEmpty(session.StoredId)) chats.Add(session.StoredId);
        if (!string.IsNullOrEmpty(session.RuntimeId) && !chats.Contains(session.RuntimeId, StringComparer.Ordinal))
            chats.Add(session.RuntimeId);
        // A bot's own chat opens the profile's window, with all of the bot's chats.
        if (bot != null && ((!string.IsNullOrEmpty(bot.OpenId) && bot.OpenId == session.StoredId)
            || (!string.IsNullOrEmpty(bot.RegistryId) && bot.RegistryId == session.StoredId)))
        {
            // Example: StoredId "s1", RuntimeId "r1", OpenId "s1" and RegistryId "g1" give ["s1",
            // "r1", "g1"].
            var profileChats = new List<string>(chats);
            if (!string.IsNullOrEmpty(bot.OpenId) && !profileChats.Contains(bot.OpenId, StringComparer.Ordinal)) profileChats.Add(bot.OpenId);
            if (!string.IsNullOrEmpty(bot.RegistryId) && !profileChats.Contains(bot.RegistryId, StringComparer.Ordinal)) profileChats.Add(bot.RegistryId);
            return new BrowserScope(session.Profile, name, null, false, profileChats);
        }
        return new BrowserScope(session.Profile, name, chats, true, null);
    }

    /// <summary>The main assistant's name, off the client if the bot list hasn't
    /// loaded it.</summary>
    static string MainBotName() => ListsHub.Current?.Bots.Bot("default")?.Name
        ?? AppState.Client?.Bots?.FirstOrDefault(b => b.Name == "default")?.DisplayName ?? "Taltedex";

    static void EnsureCanAskMainBot()
    {
        var client = AppState.Client;
        // No connection and no main bot throw the same text.
        if (client == null || client.Rpc.State != Taltedex.Core.Rpc.ConnectionState.Open)
            throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
        if (FindMainBot() == null)
            throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
    }

    /// <summary>The main profile's bot, from the bot list or the client, or null.</summary>
    static Taltedex.Core.Model.Bot FindMainBot() =>
        ListsHub.Current?.Bots.Bot("default")?.Model
        ?? AppState.Client?.Bots?.FirstOrDefault(b => b.Name == "default");

    /// <summary>Sends the install or update prompt to the main bot: through the chat
    /// page's session once its chat is up, otherwise through a session of its own.</summary>
    static async Task AskMainBotAsync(string prompt)
    {
        var client = AppState.Client
            ?? throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
        var mainBot = FindMainBot()
            ?? throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
        // String == compares by value. Any prompt other than the update prompt gets the install
        // title.
        var displayTitle = prompt == BrowserUpdatePrompt
            ? "Update the IxdaZo browser add-on on this Taltedex."
            : "Install the IxdaZo browser add-on on this Taltedex.";
        // The title is noted before either send path, so the chat can show it for this prompt
        // whichever path sends it.
        SentTitles.Shared.Note(prompt, displayTitle);
        // Bring the main bot's chat up first, reading the bot list on the UI thread.
        BotStore bots = null;
        var ui = App.Window?.DispatcherQueue;
        if (ui != null)
        {
            var navDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The result is set in finally, so the await below ends even when navigation throws.
            // Continuations run asynchronously, so the code after the await doesn't run inside
            // this dispatcher callback.
            ui.TryEnqueue(() => { try { bots = ListsHub.Current?.Bots; App.Window?.Activate(); Navigator.Go(new BotChatDestination(mainBot)); } finally { navDone.TrySetResult(); } });
            await navDone.Task.ConfigureAwait(false);
        }
        // Send through the chat page's composer if that's the page that's up, so its
        // own session records the send and the reply. Otherwise, through a session of its own.
        ChatSession liveSession = null;
        // Polls up to 20 times, 100 ms apart (about 2 s), for the chat page's composer to hold a
        // session on the "default" profile. With no UI queue every attempt misses, and the send
        // falls through to the check on bots.
        for (int attempt = 0; attempt < 20 && liveSession == null; attempt++)
        {
            if (ui != null)
            {
                var check = new TaskCompletionSource<ChatSession>(TaskCreationOptions.RunContinuationsAsynchronously);
                ui.TryEnqueue(() => { var page = ChatPage.Current; var controller = page != null ? ComposerController.For(page) : null; check.TrySetResult(controller?.Composer.Session is { Profile: "default" } current ? current : null); });
                liveSession = await check.Task.ConfigureAwait(false);
            }
            if (liveSession == null) await Task.Delay(100).ConfigureAwait(false);
        }
        if (liveSession != null)
        {
            // Through the page's own busy test: sent at once while the bot is idle, a running turn's at its end.
            var outcome = await liveSession.SendAsync(prompt, default, liveSession.Busy, displayTitle).ConfigureAwait(false);
            if (outcome is SendOutcome.NotConnected or SendOutcome.Refused)
                throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
            return;
        }
        // bots stays null when there is no window or the bot list hasn't loaded, so there is no
        // way to find the bot's chat id.
        if (bots == null)
            throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
        var chatId = await bots.BotChatIdAsync("default").ConfigureAwait(false);
        // The session opened here belongs to this call alone and is disposed in finally, whether
        // the send succeeds, fails or throws.
        var session = client.OpenChat("default", chatId, mainBot.DisplayName);
        try
        {
            var outcome = await session.SendAsync(prompt, default, false, displayTitle).ConfigureAwait(false);
            if (outcome is SendOutcome.NotConnected or SendOutcome.Refused)
                throw new InvalidOperationException("Couldn’t send the request to the bot. Try again.");
        }
        finally { if (session != null) await session.DisposeAsync(); }
    }

    /// <summary>Opens one bot's Plugins section, under Capabilities, for its copy of
    /// the browser feature.</summary>
    static void OpenBotPlugins(string profile)
    {
        App.Window?.Activate();
        var bot = (ListsHub.Current?.Bots.Bot(profile)?.Model
            ?? AppState.Client?.Bots?.FirstOrDefault(b => b.Name == profile));
        // With no bot found in the list or on the client, this opens the Plugins tab by profile
        // name instead.
        if (bot is { } found)
            CapabilitiesFeature.OpenForBot(found, CapabilitiesTab.Plugins);
        else
            Navigator.Open("capabilities",
                new CapabilitiesTarget(CapabilitiesTab.Plugins, profile, false, null));
    }
}
