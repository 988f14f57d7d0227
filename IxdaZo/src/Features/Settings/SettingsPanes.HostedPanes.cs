/*
 * Builds the settings panes by rebuilding a host control's whole content from current preferences
 * and app state whenever something changes. Each pane has a local Paint that reads state and
 * builds a fresh page, and toggles save their value and then call Paint again, so rows that depend
 * on other settings follow along. The plugin update pane keeps check progress and the last result
 * in captured locals. It subscribes to reminder and tile model events, queues repaints through
 * Post, and unsubscribes on Unloaded. The licenses pane shows an empty card at once and fills it
 * when the asynchronous load finishes, with either rows or a failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Settings;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Windows.UI;

namespace IxdaZo.Features.Settings;

internal static partial class SettingsPanes
{
    // ── Notifications ─────────────────────────────────────────────

    internal static void Notifications(ContentControl host)
    {
        // Reloads preferences on every paint, so each toggle's lambda captures this paint's
        // snapshot; because SaveNotify repaints after every save, the next change always builds on
        // the values just written, not on a stale record.
        void Paint()
        {
            var current = NotificationPrefs.Load(Prefs);

            // The master switch is always enabled, while the kind and preview toggles take
            // current.Enabled as their enabled flag: turning notifications off greys them out but
            // keeps their stored values.
            var enable = new List<UIElement>
            {
                Kit.Toggle(null, "Enable Notifications", null, current.Enabled,
                    on => SaveNotify(current with { Enabled = on }), "notifications.enabled", true),
            };
            // One toggle per kind in Shown, each saving a copy with only that kind changed through
            // WithKind, with the kind appended to a fixed automation id prefix.
            enable.AddRange(NotificationPrefs.Shown.Select(kind => (UIElement)Kit.Toggle(
                null, NotificationPrefs.Label(kind), NotificationPrefs.Detail(kind),
                current.Allows(kind), on => SaveNotify(current.WithKind(kind, on)),
                "notifications.kind." + kind, current.Enabled)));

            var called = new List<UIElement>();
            called.Add(Kit.Section(null, SettingsWords.NotificationsOffFooter(false), enable.ToArray()));
            // Shown as off whenever notifications are disabled, even if Previews is stored true,
            // because the displayed value is Enabled && Previews; flipping it changes only
            // Previews.
            called.Add(Kit.Section(null, "Off, alerts only say who needs you.", Kit.Toggle(
                null, "Show Previews", null, current.Enabled && current.Previews,
                on => SaveNotify(current with { Previews = on }), "notifications.previews", current.Enabled)));

            // Banners are stored through a separate static setter rather than the record, so this
            // toggle neither repaints nor depends on the master switch.
            called.Add(Kit.Section(null,
                "A banner at the top of IxdaZo when a bot you aren’t looking at finishes a reply.",
                Kit.Toggle(null, "Bot Activity Banners", null, NotificationPrefs.Banners(Prefs),
                    on => Taltedex.Core.Settings.NotificationPrefs.SetBanners(Prefs, on),
                    "notifications.banners", true)));

            // Sections from registered hooks go last, and each factory is called again on every
            // paint.
            called.AddRange(SettingsHooks.Notifications.Select(f => f())!);
            host.Content = Kit.Page(called.ToArray());
        }

        // Saves before repainting so Paint reads back what was just written.
        void SaveNotify(NotificationPrefs next)
        {
            next.Save(Prefs);
            Paint();
        }

        Paint();
    }

    // ── Plugin Updates ────────────────────────────────────────────

    internal static void PluginUpdates(ContentControl host, SettingsPage? page = null)
    {
        // Shared by Paint, CheckNowAsync and the event handlers: disposed stops repaints after
        // unload, checking blocks a second concurrent check, and checkStatus keeps the last manual
        // result across repaints.
        var disposed = false;
        var checking = false;
        string? checkStatus = null;
        var checkStatusIsIssue = false;

        void Paint()
        {
            // Events and posted paints can still arrive after Unloaded, so this keeps them from
            // rebuilding a host that has left the tree.
            if (disposed) return;
            // Runs on the old tree before its content is replaced, on every repaint and again on
            // unload.
            UiTree.DeactivateProgressRings(host);
            var pluginsClient = AppState.Client;
            if (pluginsClient is not null) PluginUpdateReminder.Use(pluginsClient.AccountId);
            // Null without a client, so the Tile Model row then shows no value.
            var tileModel = pluginsClient is not null
                ? TileModels.DefaultValue(TileModelPane.SettingsFor(pluginsClient.AccountId).DefaultModel)
                : null;
            // Disabled without a client; the change only sets the flag and writes a log note,
            // without repainting here.
            var check = Kit.Toggle("\uE895", "Check Automatically", null,
                PluginUpdateReminder.IsAutomatic,
                on => { PluginUpdateReminder.IsAutomatic = on; AppLog.Note("settings", "automatic plugin update checks " + (on ? "on" : "off")); },
                "row:plugin-update-checks", pluginsClient is not null);
            // Also tags the inner ToggleSwitch, so UI automation can reach the switch itself and
            // not just its row.
            foreach (var toggle in check.Children.OfType<ToggleSwitch>())
                AutomationProperties.SetAutomationId(toggle, "settings.plugin-update-checks");

            // A spinner while the check runs, otherwise the count badge, then the button; the
            // result of the last manual check shows as a status line under the buttons.
            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (checking) actionRow.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            else if (PluginUpdateReminder.BadgeLabel is {} badge) actionRow.Children.Add(ReminderBadge(badge));
            // The task is discarded; failures inside the check are caught in CheckNowAsync and
            // turned into status text.
            var checkButton = Kit.Push(checking ? "Checking…" : "Check for Plugin Updates", () => _ = CheckNowAsync(), false);
            checkButton.IsEnabled = pluginsClient is not null && !checking;
            AutomationProperties.SetAutomationId(checkButton, "settings.check-plugin-updates");
            actionRow.Children.Add(checkButton);
            UIElement? statusBlock = null;
            if (!String.IsNullOrEmpty(checkStatus))
                statusBlock = new TextBlock
                {
                    Text = checkStatus, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 8, 14, 10),
                    Foreground = Kit.B(checkStatusIsIssue ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush"),
                };

            host.Content = Kit.Page(
                Kit.Section("Capabilities & Channels", null,
                    Kit.Nav("\uE90F", "Capabilities", PluginUpdateReminder.BadgeLabel, () => Navigator.Open("capabilities"), "settings.capabilities"),
                    Kit.Nav("\uE734", "Tile Model", tileModel, () => Go(page, "tile-model"), "settings.tile-model"),
                    Kit.Nav("\uE77B", "Bot Profiles", null, () => Navigator.Open("profiles"), "settings.more.profiles"),
                    Kit.Nav("\uE8F2", "Messaging", null, () => Navigator.Open("messaging"), "settings.more.messaging"),
                    Kit.Nav("\uE71B", "Webhooks", null, () => Navigator.Open("webhooks"), "settings.more.webhooks"),
                    Kit.Nav("\uE896", "Import Sessions", null, () => Navigator.Open("import-sessions"), "settings.more.import-sessions")
                ),
                Kit.Section("Plugin Updates", PluginUpdateReminder.AutoCheckFooter,
                    check,
                    Kit.Row("\uE895", "Check for Plugin Updates", null, actionRow, "row:check-plugin-updates"),
                    statusBlock)
            );
        }

        async System.Threading.Tasks.Task CheckNowAsync()
        {
            // Guards again in case a call slips past the disabled button, and captures the client
            // once so the whole check uses the same one even if AppState.Client changes meanwhile.
            if (checking || AppState.Client is not { } client) return;
            checking = true;
            checkStatus = null;
            checkStatusIsIssue = false;
            // Shows the spinner and clears the previous status before any awaiting.
            Post(Paint);
            try
            {
                PluginUpdateReminder.Use(client.AccountId);
                // Hidden bots are skipped and a null Bots list counts as empty.
                var bots = (client.Bots ?? Array.Empty<Bot>())
                    .Where(b => !b.Hidden)
                    .Select(b => b.Name)
                    .ToList();
                // With no visible bots, "default" is checked so the request always names at least
                // one bot.
                if (bots.Count == 0) bots.Add("default");
                await PluginUpdateReminder.CheckNowAsync(client, bots, CancellationToken.None);
                // With AvailableCount 0 the status says everything is current; with 3 it shows
                // Footer, or BadgeLabel if Footer is null.
                checkStatus = PluginUpdateReminder.AvailableCount <= 0
                    ? "All plugins are up to date."
                    : PluginUpdateReminder.Footer ?? PluginUpdateReminder.BadgeLabel;
            }
            catch (Exception ex)
            {
                checkStatus = SettingsErrorText.Load(ex);
                checkStatusIsIssue = true;
            }
            finally
            {
                // In finally so the spinner goes away and the button re-enables after a failure
                // too.
                checking = false;
                Post(Paint);
            }
        }

        void OnReminderChanged() => Post(Paint);

        void OnTileModelChanged(string _) => Post(Paint);

        // Unsubscribes from the static events; otherwise they would keep this closure and host
        // reachable and keep queueing paints.
        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            disposed = true;
            PluginUpdateReminder.Changed -= OnReminderChanged;
            TileModelSync.Shared.Changed -= OnTileModelChanged;
            UiTree.DeactivateProgressRings(host);
        }

        // Subscribed before the first paint so no change between them is lost.
        PluginUpdateReminder.Changed += OnReminderChanged;
        TileModelSync.Shared.Changed += OnTileModelChanged;
        host.Unloaded += OnUnloaded;
        Paint();
    }

    /// <summary>Runs <paramref name="paint"/> on the UI thread: at once when already there, queued from any
    /// other thread.</summary>
    private static void Post(Action paint)
    {
        var ui = App.Window?.DispatcherQueue;
        if (ui is null || ui.HasThreadAccess) paint();
        else ui.TryEnqueue(() => paint());
    }

    // ── Community ─────────────────────────────────────────────────

    internal static void Community(ContentControl host, SettingsPage page)
    {
        void Paint()
        {
            // The banner gets Paint as its callback, so once dismissed a rebuild drops it through
            // the IsDismissed check.
            host.Content = Kit.Page(
                !CommunityInvite.IsDismissed(Prefs) ? DiscordInviteBanner(Paint) : null,
                Kit.Section(null, null,
                    Kit.Nav("\uE946", "About", SettingsFeature.AppVersion, () => Go(page, "about"), "settings.about")),
                Kit.Section("Community & Links", null,
                    LinkRow("Discord", "https://chat.example/invite", "row:discord"),
                    LinkRow("Website", "https://product.example", null),
                    LinkRow("GitHub", "https://github.com/example-dev/example-app", null),
                    LinkRow("Support", "https://product.example/support", "row:support"),
                    LinkRow("Privacy Policy", "https://product.example/privacy", null))
            );
        }

        Paint();
    }

    // ── About ─────────────────────────────────────────────────────

    internal static void About(ContentControl host, SettingsPage page)
    {
        // Starts as a placeholder and changes only when WindowsUpdateService raises Changed;
        // TryEnqueue moves the update onto the TextBlock's dispatcher whatever thread raises the
        // event, and a null Version shows Unavailable.
        var gateway = new TextBlock { Text = "Checking…", Foreground = Kit.B("TextFillColorSecondaryBrush") };
        System.Action onUpdateChanged = () =>
            gateway.DispatcherQueue.TryEnqueue(
                () => gateway.Text = SettingsFeature.Gateway().Version ?? "Unavailable");
        // Subscribed only while the page is loaded, so the static event holds this handler just
        // while shown and resubscribes on reload.
        host.Loaded += (_, _) => WindowsUpdateService.Changed += onUpdateChanged;
        host.Unloaded += (_, _) => WindowsUpdateService.Changed -= onUpdateChanged;
        // The gateway's version is read once the page opens, and the line follows it.
        SettingsFeature.RefreshVersion(onUpdateChanged);

        void Paint()
        {
            // The mark row exists only while performance logging is on.
            var enabled = PerformanceLogPrefs.IsEnabled(Prefs);
            UIElement? markRow = null;
            if (enabled)
            {
                // Push gets a no-op action; the real handler is attached through Click so it can
                // refer to markBtn itself.
                var markBtn = Kit.Push("Mark a Slow Moment", () => { }, false);
                AutomationProperties.SetAutomationId(markBtn, "about.mark");
                // Relabels and disables the button during the mark and for two seconds after, so
                // repeated clicks can't flag several moments at once.
                markBtn.Click += async (_, _) =>
                {
                    AppLog.Note("perf", "slow moment marked by user");
                    markBtn.Content = "Marked";
                    markBtn.IsEnabled = false;
                    // Session is null when there is no client.
                    await Taltedex.Core.Settings.PerformanceLogPrefs.MarkSlowMomentAsync(
                        AppState.Client?.Session, SettingsFeature.AppVersion);
                    await System.Threading.Tasks.Task.Delay(2000);
                    markBtn.Content = "Mark a Slow Moment";
                    markBtn.IsEnabled = true;
                };
                markRow = Kit.Row(null, "Mark a Slow Moment",
                    "Flags this moment in the log on the computer running Taltedex.",
                    markBtn, "about.mark");
            }
            host.Content = Kit.Page(
                Kit.Section("IxdaZo", "Your personal agent, based on Taltedex Agent by Quavavan Research (MIT).",
                    Kit.Value("Version", SettingsFeature.AppVersion, "about.version"), UpdatesRow(),
                    Kit.Row(null, "Taltedex on Your Gateway", null, gateway, null)),
                Kit.Section(null, null,
                    LinkRow("Discord", "https://chat.example/invite", null),
                    LinkRow("Website", "https://product.example", null),
                    LinkRow("GitHub", "https://github.com/example-dev/example-app", null),
                    LinkRow("Support", "https://product.example/support", null),
                    LinkRow("Privacy Policy", "https://product.example/privacy", null),
                    Kit.Nav(null, "Open-Source Licenses", null, () => Go(page, "licenses"), "about.licenses")),
                Kit.Section("Troubleshooting", null,
                    Kit.Nav(null, "Diagnostics", null, () => Go(page, "diagnostics"), "about.diagnostics"),
                    Kit.Toggle(null, "Send Performance Logs to Taltedex", null, enabled,
                        on =>
                        {
                            // Repaints so the mark row appears or disappears with the setting.
                            PerformanceLogPrefs.SetEnabled(Prefs, on, AppLog.Note);
                            Paint();
                        },
                        "about.perf-log", true),
                    Kit.Toggle(null, "Detailed Logging", DetailedLogging.Note, DetailedLogging.Enabled,
                        on => DetailedLogging.Set(Prefs, on, AppLog.Note), "about.detailed-log", true),
                    markRow)
            );
        }

        // The first paint is queued on the dispatcher and happens only if the host is loaded by
        // then.
        void Refresh() => host.DispatcherQueue?.TryEnqueue(() =>
        {
            if (host.IsLoaded) Paint();
        });

        Refresh();
    }

    // ── Licenses ──────────────────────────────────────────────────

    internal static void Licenses(ContentControl host, SettingsPage page)
    {
        // The empty card is shown at once and filled when loading ends.
        var list = new StackPanel();
        var card = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, Content = Kit.Card(list) };
        host.Content = Kit.Page(null, Kit.Section(null, null, card));
        // The continuation switches to the list's dispatcher before touching UI; a faulted or
        // cancelled task, or a null result, shows the failure message instead.
        System.Threading.Tasks.Task.Run(LicenseNotices.Load).ContinueWith(t => list.DispatcherQueue?.TryEnqueue(() =>
        {
            if (t.IsCompletedSuccessfully && t.Result is { } all)
                card.Content = Kit.Card(all.Select(n => LicenseRow(page, n)).ToArray());
            else
            {
                var msg = new TextBlock { Text = "The licenses couldn’t load.", Foreground = Kit.B("TextFillColorSecondaryBrush"), Margin = new Thickness(14, 12, 14, 12) };
                AutomationProperties.SetAutomationId(msg, "licenses.failed");
                card.Content = Kit.Card(msg);
            }
        }));
    }
}
