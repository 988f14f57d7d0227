/*
 * Runs plugin updates from the capabilities screen: one plugin at a time, or a checked and
 * confirmed update of every outdated plugin across all signed-in bots, which reuses the
 * single-plugin path for each entry that is not IsHQPlugin. A single update asks the gateway
 * first, then reacts to the result's flags in a fixed order: permission consent, then a blocked
 * scan, then unchanged or applied. When Python packages are needed, HandlePythonPackagesAsync
 * either applies the update with consent behind a cancellable progress dialog or offers to draft
 * the request in a bot chat. Both long-running steps share one pattern: start the work, show a
 * progress dialog only while it is still running, and hide the dialog from the task's continuation
 * once the work ends. The accepted, forced and acceptedLines values travel through every path, so
 * a later consent apply carries the approvals the person already gave.
 */
using System.Collections.Concurrent;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Net;
using Taltedex.Core.Notifications;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Capabilities
{
    /* Updates on one screen: one plugin, the bot prompt, and "Update All" as one confirmed
       sequence instead of a copy of the same work in each place. */
    internal static class PluginUpdateFlow
    {
        /* --- Update a single plugin -------------------------------------
           HQ’s own plugin updates through the add-on pipeline so the notes are what people
           read in plain language; others update on the gateway. */
        public static async Task UpdateSingleAsync(XamlRoot root, CapabilitiesModel model, PluginInfo plugin, string profile)
        {
            // IsHQPlugin plugins skip the gateway call and go through the add-on dialog, followed
            // by a reload of the list. Any other plugin, or an IsHQPlugin one when no Client is
            // available, falls through to the gateway path.
            if (AddOnChanges.IsHQPlugin(plugin.Name) && CapabilitiesServices.Client is { } hq)
            {
                await AddOnUpdateDialog.ShowAsync(root, hq, plugin.Name, plugin.Version);
                await model.ReloadPlugins();
                return;
            }

            if (model.Api is not { } api) return;
            // These record what the person has agreed to during this run. They are handed to the
            // package and consent paths so those paths apply the same approvals instead of
            // starting from nothing.
            bool accepted = false, forced = false;
            IReadOnlyList<string>? acceptedLines = null;

            try
            {
                // The first call sets neither Accept nor Force, so the gateway can report what
                // needs consent before anything is approved.
                PluginResult result = await api.PluginAsync(new PluginAction.Update(plugin.Name, Accept: false), profile);
                if (result.ConsentRequired)
                {
                    // Declining returns with nothing changed. Accepting keeps the delta lines and
                    // retries the same update with Accept set.
                    if (!await ConfirmCapabilitiesAsync(root, plugin.Title, result.DeltaLines)) return;
                    accepted = true; acceptedLines = result.DeltaLines;
                    result = await api.PluginAsync(new PluginAction.Update(plugin.Name, Accept: true), profile);
                }

                if (result.ScanBlocked)
                {
                    // Only a caution verdict can be overridden. Any other blocking verdict goes
                    // straight to the failure below without a prompt.
                    if (result.ScanVerdict == "caution")
                    {
                        if (!await ConfirmCautionAsync(root, plugin.Title, result.ScanFindings)) return;
                        forced = true;

                        // When the session reports Checked support, the forced update is applied
                        // through ApplyWithConsentAsync instead of a plain retry. The Approved
                        // record carries no packages, an empty findings array, the lines from any
                        // earlier consent, and ForceScan set.
                        var idSupport = await PluginUpdateConsent.GetSupportAsync(api.Session);
                        if (idSupport.Checked)
                        {
                            var approved = new PluginUpdateConsent.Approved(null, Array.Empty<PluginScanFinding>(), acceptedLines, accepted, force: true);
                            var outcome = await ApplyWithConsentAsync(root, api.Session, profile, plugin, approved);
                            await FinishCopyResultAsync(root, model, api, profile, plugin, outcome, accepted, forced, acceptedLines);
                            return;
                        }

                        // Otherwise the gateway is asked again with both Accept and Force set.
                        result = await api.PluginAsync(new PluginAction.Update(plugin.Name, Accept: true, Force: true), profile);
                    }
                    // Reached when the first verdict was not caution, or when the forced retry is
                    // still blocked.
                    if (result.ScanBlocked)
                    {
                        Kit.Fail(root, PluginUpdateWords.Couldnt(new[] { plugin.Name }),
                            "Taltedex’s security scan stopped the update, and nothing changed. Look at what it found on Taltedex’s computer (taltedex plugins update).");
                        return;
                    }
                }

                // Unchanged is checked before Ok. An update with nothing to do only sets the
                // notice and calls Notify, with no reload.
                if (result.Unchanged)
                {
                    model.PluginNotice = plugin.Title + " is up to date.";
                    model.Notify();
                    return;
                }
                if (result.Ok)
                {
                    // NeedsRestart only changes the wording; the reload happens either way.
                    model.PluginNotice = result.NeedsRestart ? plugin.Title + " updated. Restart your gateway to apply." : plugin.Title + " updated.";
                    await model.ReloadPlugins();
                    return;
                }
                // Any result that is neither unchanged nor ok ends here.
                Kit.Fail(root, PluginUpdateWords.Couldnt(new[] { plugin.Name }), "Taltedex didn’t apply the update.");
            }
            catch (GatewayException exception) when (exception.Code == "rpc" && PluginUpdateWords.IsForComputer(exception.Message))
            {
                /* Python packages go through a computer-side step Taltedex deliberately does not
                   have. One specific approval does it, aimed at this plugin and this update. */
                string packages = PluginUpdateWords.PackagesIn(exception.Message);
                // Only an rpc gateway error whose message passes IsForComputer comes here. Every
                // other exception reaches the general catch below.
                try { await HandlePythonPackagesAsync(root, model, api, profile, plugin, packages, accepted, forced, acceptedLines); }
                catch (Exception error)
                {
                    Kit.Fail(root, PluginUpdateWords.Couldnt(new[] { plugin.Name }), McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error)));
                }
            }
            catch (Exception error)
            {
                // The error detail passes through McpEntryMask.Phone.Text before it is shown.
                Kit.Fail(root, PluginUpdateWords.Couldnt(new[] { plugin.Name }), McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error)));
            }
        }

        /* --- Update All --------------------------------------------------
           One confirmed "Update All" that consults every connected bot’s own plugins list, the
           same list a bot’s own plugin management uses. A plugin found by any one of the bots
           is named once. Each is then updated the way it always is. */

        /* Update All checks every signed-in bot, always including the one this screen is
           showing, then asks one plain confirmation listing what would change, with exactly
           one progress dialog. */
        public static async Task CheckAndUpdateAllAsync(XamlRoot? root, CapabilitiesModel model)
        {
            // Both an Api and a Client are required; if either is missing, the action does
            // nothing.
            if (model.Api is not { } api || CapabilitiesServices.Client is not { } client) return;
            var bots = CapabilitiesServices.Bots();
            // With no bots listed, only the screen's own profile is checked. Example: bots a and b
            // while the screen shows c gives the order c, a, b, because a missing current profile
            // is inserted first.
            var profiles = bots.Count > 0
                ? bots.Select(b => b.Name).ToList()
                : new List<string> { model.Profile };
            if (!profiles.Contains(model.Profile)) profiles.Insert(0, model.Profile);

            // The token is shared by the progress dialog and the check loop, and closing the
            // dialog before the check ends cancels it.
            using var cts = new CancellationTokenSource();
            var progressDialog = new ContentDialog
            {
                Title = "Checking for Updates…",
                Content = Kit.Busy("Checking each bot’s plugins"),
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            // The Closed handler can run after the using block has disposed the source, so
            // ObjectDisposedException is ignored.
            bool checkEnded = false;
            progressDialog.Closed += (_, _) => { if (checkEnded) return; try { cts.Cancel(); } catch (ObjectDisposedException) { } };

            // Holds an entry only for each profile whose list came back. A profile that failed is
            // absent, so it contributes nothing to update.
            var lists = new Dictionary<string, List<PluginInfo>>(StringComparer.Ordinal);
            // Only the first error is kept, for the message shown when no profile answered.
            Exception? firstError = null;
            // The check runs on the thread pool so the UI thread stays free to show the dialog.
            // Profiles are asked one at a time, in the order built above.
            var checkTask = Task.Run(async () =>
            {
                foreach (var profile in profiles)
                {
                    if (cts.IsCancellationRequested) break;
                    // Cancellation ends the loop quietly. Any other error is remembered, and the
                    // loop moves on to the next profile.
                    try { lists[profile] = await api.PluginsAsync(profile, cts.Token); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception error)
                    {
                        firstError ??= error;
                        if (CapabilitiesApi.IsTimeout(error)) return;     /* rest would also time out */
                    }
                }
            });

            /* Open the progress dialog only while the work is actually still running. Starting a
               quick check can find it already complete, and then ShowAsync sits waiting on a
               dialog that will never open or close. The dialog closes itself the moment the
               check ends. */
            if (root != null && !checkTask.IsCompleted)
            {
                // Both flags are touched only on the UI thread, through the Opened handler and the
                // enqueued callback, so whichever runs second does the hide. A check that ends
                // before the dialog opens is hidden from Opened; one that ends later is hidden
                // from the callback.
                bool opened = false, finished = false;
                progressDialog.Opened += (_, _) =>
                {
                    opened = true;
                    if (finished) { try { progressDialog.Hide(); } catch (Exception) { } }
                };
                /* Do not await the check: the dialog closes itself when it ends, however the
                   first dialog in a scene binds. If the dialog did manage to open, it is
                   closed here once the work has finished or been cancelled. */
                var dialog = Kit.Show(root, progressDialog);
                // The continuation runs whether the check finished, failed or was cancelled. Any
                // exception from enqueuing is ignored, so the continuation itself never faults.
                _ = checkTask.ContinueWith(_ =>
                {
                    try
                    {
                        progressDialog.DispatcherQueue?.TryEnqueue(() =>
                        {
                            finished = true; checkEnded = true;
                            if (opened) { try { progressDialog.Hide(); } catch (Exception) { } }
                        });
                    }
                    catch (Exception) { }
                });
                // Returns when the dialog closes, whether through the hide or through Cancel.
                await dialog;
            }

            // Awaited again so the results are read only after the loop is done. The loop catches
            // its own errors, so this await does not throw.
            await checkTask;
            // A cancelled check shows nothing more, not even partial results.
            if (cts.IsCancellationRequested) return;
            await model.ReloadPlugins();

            // An error is reported only when no profile answered at all. If at least one list
            // arrived, errors from the other profiles are dropped and the update continues.
            if (lists.Count == 0 && firstError != null)
            {
                Kit.Fail(root, "Couldn’t Check for Updates", McpEntryMask.Phone.Text(CapabilitiesWords.Detail(firstError)));
                return;
            }

            // Holds one entry per profile and plugin, so a plugin that is outdated on two bots
            // appears twice and is updated on each. A plugin that is not IsHQPlugin is left out
            // when PluginUpdateReminder.NeedsComputer already marks its new version; IsHQPlugin
            // plugins are always kept.
            var outdated = new List<(string Profile, PluginInfo Plugin)>();
            foreach (var (profile, plugins) in lists)
                foreach (var plugin in plugins)
                    if (plugin.UpdateAvailable &&
                        (AddOnChanges.IsHQPlugin(plugin.Name) || !PluginUpdateReminder.NeedsComputer(plugin.Name, plugin.NewVersion)))
                        outdated.Add((profile, plugin));

            // Also reached when every outdated plugin was left out because it needs the computer
            // step.
            if (outdated.Count == 0)
            {
                var none = new ContentDialog
                {
                    Title = "Plugins Are Up to Date",
                    Content = Kit.Text("Every plugin on Taltedex is at its newest version. Nothing to do.", 14),
                    CloseButtonText = "OK",
                    DefaultButton = ContentDialogButton.Close
                };
                await Kit.Show(root, none);
                return;
            }

            /* One explanation and one confirmation before anything changes: it lists each
               plugin with its new version. */
            var names = PluginUpdateWords.Distinct(outdated.Select(o => o.Plugin.Name));
            var knownNames = names.Select(AddOnChanges.DisplayTitle).ToList();
            var lines = new StackPanel { Spacing = 6 };
            lines.Children.Add(Kit.Text(PluginUpdateWords.Why(knownNames), 13));
            /* Named individually, so the person sees exactly what will be touched before
               saying so. */
            foreach (var name in names)
            {
                // The first profile's entry supplies the versions shown, even if other bots hold
                // different ones. Example: installed 1.2 with a readable new version 1.3 shows "
                // (1.2 → 1.3)"; with no readable version the suffix is empty.
                var plugin = outdated.First(o => o.Plugin.Name == name).Plugin;
                var version = DisplayUpdateVersion(plugin);
                var step = version != null ? $" ({plugin.Version} → {version})" : "";
                lines.Children.Add(Kit.Text("• " + AddOnChanges.DisplayTitle(name) + step, 13));
            }

            var confirm = new ContentDialog
            {
                Title = PluginUpdateWords.Asking(knownNames),
                Content = lines,
                PrimaryButtonText = names.Count == 1 ? "Update" : "Update All",
                CloseButtonText = "Not Now",
                DefaultButton = ContentDialogButton.Primary
            };
            // Any result other than the primary button, including a plain close, stops the update
            // before anything changes.
            if (await Kit.Show(root, confirm) != ContentDialogResult.Primary) return;

            // An IsHQPlugin plugin goes through the add-on dialog once, however many bots listed
            // it. Every other entry is updated per profile through UpdateSingleAsync, so its
            // consent, scan and package prompts appear for each bot in turn.
            var handledHq = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (profile, plugin) in outdated)
            {
                if (AddOnChanges.IsHQPlugin(plugin.Name))
                {
                    if (handledHq.Add(plugin.Name))
                        await AddOnUpdateDialog.ShowAsync(root, client, plugin.Name, plugin.Version);
                }
                else
                {
                    await UpdateSingleAsync(root, model, plugin, profile);
                }
            }
            await model.ReloadPlugins();
        }

        /* The version to show for an update, or null when there is none a person can read.
           `plugin.NewVersion` can be the commit SHA Taltedex stores, which is nothing a person
           reads or chooses; for HQ’s own plugin the version comes from its own changelog, and
           only when it is actually newer than the installed one. */
        public static string? DisplayUpdateVersion(PluginInfo plugin)
        {
            // A NewVersion that is set and is not a commit SHA is shown as it is, for any plugin.
            if (!string.IsNullOrEmpty(plugin.NewVersion) && !AddOnChanges.IsCommitSha(plugin.NewVersion))
                return plugin.NewVersion;

            if (AddOnChanges.IsHQPlugin(plugin.Name))
            {
                // For IsHQPlugin plugins the target comes from the built-in changes since the
                // installed version. Example: installed 1.0 and target 1.1 returns 1.1; a target
                // that is not newer, or is a SHA, returns nothing. An empty installed version
                // counts as older.
                string newest = AddOnChanges.BestTargetVersion(
                    AddOnChanges.Newest(AddOnChanges.BuiltInChanges(plugin.Name, plugin.Version)),
                    "", plugin.Name);
                if (!string.IsNullOrEmpty(newest) && !AddOnChanges.IsCommitSha(newest) &&
                    (string.IsNullOrWhiteSpace(plugin.Version) || !AddOnChanges.VersionAtLeast(plugin.Version, newest)))
                    return newest;
            }
            // A plugin that is not IsHQPlugin and has only a SHA, or no new version, gets no
            // version shown.
            return null;
        }

        /* One outcome handler for every update applied with consent. */
        static async Task FinishCopyResultAsync(XamlRoot root, CapabilitiesModel model, CapabilitiesApi api, string profile, PluginInfo plugin, PluginUpdateCopyResult outcome, bool accepted, bool forced, IReadOnlyList<string>? acceptedLines)
        {
            // Declined, returned when the apply was cancelled, falls to the default and shows
            // nothing, as does any other outcome not listed here.
            switch (outcome)
            {
                case PluginUpdateCopyResult.Done:
                    model.PluginNotice = plugin.Title + " updated.";
                    await model.ReloadPlugins();
                    break;
                case PluginUpdateCopyResult.DoneNeedsRestart:
                    model.PluginNotice = plugin.Title + " updated. Restart your gateway to apply.";
                    await model.ReloadPlugins();
                    break;
                // A consent apply can still report that packages are needed. That case goes
                // through the package handling with the same approvals.
                case PluginUpdateCopyResult.Computer(var packages):
                    await HandlePythonPackagesAsync(root, model, api, profile, plugin, packages, accepted, forced, acceptedLines);
                    break;
                case PluginUpdateCopyResult.Failed(var reason):
                    Kit.Fail(root, PluginUpdateWords.Couldnt(new[] { plugin.Name }), McpEntryMask.Phone.Text(reason));
                    break;
                default: break;
            }
        }

        /* Python packages a plugin adds need a step on the computer Taltedex cannot take. When
           the app can apply it with consent, it asks and does; otherwise a bot can make that
           install through Taltedex’s own terminal, and the request opens in a chat with that
           bot, nothing started on its own. */
        static async Task HandlePythonPackagesAsync(XamlRoot root, CapabilitiesModel model, CapabilitiesApi api, string profile, PluginInfo plugin, string packages, bool accepted, bool forced, IReadOnlyList<string>? acceptedLines)
        {
            // Offered, rather than the Checked used on the scan path, decides whether the app
            // applies packages itself.
            var idSupport = await PluginUpdateConsent.GetSupportAsync(api.Session);

            if (idSupport.Offered)
            {
                // Declining returns with nothing installed and no reminder recorded.
                if (!await ConfirmPackagesAsync(root, plugin.Title, packages)) return;
                var idOutcome = await ApplyWithConsentAsync(root, api.Session, profile, plugin,
                    new PluginUpdateConsent.Approved(packages, null, acceptedLines, accepted, forced));
                await FinishCopyResultAsync(root, model, api, profile, plugin, idOutcome, accepted, forced, acceptedLines);
                return;
            }

            /* The app cannot do this itself. Offer a bot, since a normal install is exactly
               what one can still make, through Taltedex’s own terminal. */
            PluginUpdateReminder.NoteNeedsComputer(api.Session.Account.Key, plugin.Name, plugin.NewVersion);

            var bots = CapabilitiesServices.Bots();
            // The bot named default is preferred, otherwise the first one listed. With no bots the
            // primary button text is empty, and only OK remains.
            var mainBot = bots.FirstOrDefault(b => b.Name == "default") ?? bots.FirstOrDefault();
            string botName = mainBot?.DisplayName ?? "Taltedex";

            var note = new ContentDialog
            {
                Title = PluginUpdateWords.AddsPackages(new[] { plugin.Name }),
                Content = Kit.Text(PluginUpdateWords.NeedsBot(new[] { plugin.Name }, new[] { packages }, botName), 14),
                PrimaryButtonText = mainBot != null ? PluginUpdateWords.AskBot(botName, 1) : "",
                CloseButtonText = "OK",
                DefaultButton = mainBot != null ? ContentDialogButton.Primary : ContentDialogButton.Close
            };
            // The chat opens only when the person chose to ask and a Client exists. The draft
            // names this plugin, its packages and the single profile being updated.
            if (await Kit.Show(root, note) == ContentDialogResult.Primary && mainBot != null &&
                CapabilitiesServices.Client is { } client)
            {
                try
                {
                    string chatId = await client.BotChatIdAsync(mainBot);
                    string draft = PluginUpdateWords.BotUpdatePrompt(
                        new[] { (plugin.Name, packages, (IReadOnlyList<string>)new[] { profile }) }, "IxdaZo");
                    Navigator.Go(new ChatDestination(mainBot.Name, chatId, mainBot.DisplayName, draft));
                }
                catch (Exception error)
                {
                    // A failure to open the chat is logged and shown; the plugin is left as it
                    // was.
                    AppLog.Note("plugins", "could not open bot chat for plugin update: " + CapabilitiesWords.Detail(error));
                    Kit.Fail(root, "Couldn’t Ask " + botName, McpEntryMask.Phone.Text(CapabilitiesWords.Detail(error)));
                }
            }
        }

        /* Applies an approved update behind a progress dialog that can cancel it. */
        static async Task<PluginUpdateCopyResult> ApplyWithConsentAsync(XamlRoot root, GatewaySession session, string profile, PluginInfo plugin, PluginUpdateConsent.Approved approved)
        {
            var busy = new ContentDialog
            {
                Title = "Updating " + plugin.Title + "…",
                Content = Kit.Busy("Applying update for " + plugin.Title),
                CloseButtonText = "Cancel"
            };
            using var cts = new CancellationTokenSource();
            busy.Closed += (_, _) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } };
            // The apply starts before the dialog is shown, so an apply that finishes quickly means
            // the dialog never opens.
            var applyTask = PluginUpdateConsent.ApplyAsync(session, profile, plugin.Name, approved, ct: cts.Token);
            /* Close once the apply ends however the first dialog in a scene gets to bind. */
            if (root != null && !applyTask.IsCompleted)
            {
                // Same opened/finished handshake as in CheckAndUpdateAllAsync: whichever of Opened
                // or the completion callback runs second hides the dialog.
                bool opened = false, finished = false;
                busy.Opened += (_, _) =>
                {
                    opened = true;
                    if (finished) { try { busy.Hide(); } catch (Exception) { } }
                };
                var dialog = Kit.Show(root, busy);
                _ = applyTask.ContinueWith(_ =>
                {
                    try
                    {
                        busy.DispatcherQueue?.TryEnqueue(() =>
                        {
                            finished = true;
                            if (opened) { try { busy.Hide(); } catch (Exception) { } }
                        });
                    }
                    catch (Exception) { }
                });
                await dialog;
            }
            // A cancellation from the dialog becomes Declined, which FinishCopyResultAsync
            // ignores; any other exception propagates to the caller.
            try { return await applyTask; }
            catch (OperationCanceledException) { return new PluginUpdateCopyResult.Declined(); }
        }

        static Task<bool> ConfirmCapabilitiesAsync(XamlRoot root, string title, IReadOnlyList<string> lines)
        {
            // At most 12 lines are listed. Example: 15 lines shows the first 12 followed by "and 3
            // more".
            var shown = lines.Take(12).ToList();
            if (lines.Count > 12) shown.Add($"and {lines.Count - 12} more");
            string message = "The new version adds things the installed one does not have. Apply it only if you trust them:\n" + string.Join("\n", shown);
            return Kit.Confirm(root, title + " asks for more", message, "Apply Update");
        }

        /* Strongly advised against is a real answer, not a reason to refuse: someone who
           accepted the plugin may have very good reason to take the update, so show what
           was found and let them choose. */
        static Task<bool> ConfirmCautionAsync(XamlRoot root, string title, IReadOnlyList<string> findings)
        {
            // At most 8 findings are listed; 10 findings shows 8 plus "and 2 more". With no
            // findings, the sentence ends at "said caution" with no colon and no list.
            var shown = findings.Take(8).ToList();
            if (findings.Count > 8) shown.Add($"and {findings.Count - 8} more");
            string list = shown.Count == 0 ? "" : ":\n" + string.Join("\n", shown);
            string message = "Its security scan of the new version said caution" + list + "\nUpdate only if you trust the plugin.";
            return Kit.Confirm(root, "Taltedex’s scan flagged " + title, message, "Update Anyway");
        }

        static Task<bool> ConfirmPackagesAsync(XamlRoot root, string title, string packages)
        {
            // With no parsed names, a general sentence is used. The closing pronoun is "it" only
            // for exactly one name, so zero names reads "them".
            var shown = PluginUpdateWords.PackageNames(new[] { packages });
            string current = shown.Count == 0 ? "The new version adds Python packages to Taltedex."
                : "The new version adds to Taltedex:\n" + string.Join("\n", shown);
            string message = current + "\nInstall " + (shown.Count == 1 ? "it" : "them") + " only if you trust the plugin.";
            return Kit.Confirm(root, title + " adds Python packages", message, "Install and Update");
        }
    }
}
