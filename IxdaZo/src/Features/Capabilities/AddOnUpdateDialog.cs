/*
 * Runs a modal flow for one add-on on the Taltedex server. It shows a dialog, checks which version
 * is installed, and offers an install or update with its release notes. It then performs the work
 * through the capabilities API, either asks the main bot to restart Taltedex or waits for the user
 * to, and finally confirms the version that loaded. All state lives in locals captured by the
 * nested functions inside ShowAsync. Every change goes through UiStep, which mutates the shared
 * phase, steps and card on the UI thread and then calls Render to rebuild the dialog body from
 * scratch. One CancellationTokenSource, cancelled when the dialog closes, stops pending waits and
 * later screen updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Notifications;
using IxdaZo.Features.Transcript;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltedex.Core.Model;

namespace IxdaZo.Features.Capabilities;

/// <summary>“An add-on you installed has a new version. Install it now, in this app?”
/// — and does so.</summary>
public static class AddOnUpdateDialog
{
    /// <summary>Whether the user restarts Taltedex by hand, remembered per Taltedex account: `push.addOnRestart.byHand.&lt;accountId&gt;`.</summary>
    public const string ByHandPrefPrefix = "push.addOnRestart.byHand.";

    /// <summary>How many changelog lines show before “Show N Earlier Updates”.</summary>
    private const int PreviewLimit = 3;

    /// <summary>The restart row's detail when the user restarts Taltedex by hand.</summary>
    private const string RestartPlanMine = "You do it on Taltedex’s computer. The app waits for it.";

    /// <summary>The toggle’s state, for whichever IxdaZo account is at the far end.</summary>
    public static bool RestartsByHand(string accountId) =>
        !string.IsNullOrEmpty(accountId)
        && FilePreferences.Shared.Get(ByHandPrefPrefix + accountId) == "1";

    /// <summary>Remember it for that IxdaZo account. Off clears the pref rather than
    /// storing “0”, so “restart it yourself” is back to its default for that
    /// account the next time.</summary>
    public static void SetRestartsByHand(string accountId, bool on)
    {
        // An empty id has no key to store under, so nothing is written; RestartsByHand also
        // returns false for it.
        if (string.IsNullOrEmpty(accountId)) return;
        // Passing null for off removes the key, which matches RestartsByHand: it treats only the
        // exact string "1" as on.
        FilePreferences.Shared.Set(ByHandPrefPrefix + accountId, on ? "1" : null);
    }

    /// <summary>Asks the question and does the work. `<paramref name="currentVersion"/>`
    /// is the installed add-on’s version, if the caller knows it; otherwise this
    /// looks it up itself.</summary>
    public static async Task ShowAsync(XamlRoot? root, TaltedexClient client, string pluginName = "ixdazo-push", string? currentVersion = null)
    {
        // Without a XamlRoot the dialog cannot be shown, so the whole flow, including the server
        // check, is skipped.
        if (root is null) return;

        // Captured on the calling thread, which UiStep treats as the UI thread; when it is null,
        // UiStep runs work inline.
        var ui = DispatcherQueue.GetForCurrentThread();
        // Shared by every nested call below. The Closed handler cancels and disposes it, so
        // closing the dialog ends network waits and suppresses later UI updates.
        var cts = new CancellationTokenSource();

        /* Reuse the shared API only when it talks over this client's session. */
        var shared = CapabilitiesServices.Api;
        // A shared API bound to another session would talk to a different server or account. So a
        // fresh one is built on this client's session and RPC when the sessions differ or no
        // shared API exists.
        CapabilitiesApi api = (shared != null) && ReferenceEquals(shared.Session, client.Session)
            ? shared
            : new CapabilitiesApi(client.Session, client.Rpc);

        var title = AddOnChanges.DisplayTitle(pluginName);
        var accountId = client.AccountId;
        // Hidden bots are excluded and a null Bots counts as empty. The main bot is the one named
        // "default", else the first visible one, else none, and its display name falls back to
        // "Taltedex".
        var bots = (client.Bots ?? Array.Empty<Bot>()).Where(b => !b.Hidden).ToList();
        var mainBot = bots.FirstOrDefault(b => b.Name == "default") ?? bots.FirstOrDefault();
        var mainBotName = mainBot?.DisplayName ?? "Taltedex";

        // Starts with only the main profile. CheckAsync rebuilds it with every visible bot's name
        // once the check succeeds, and the restart prompt uses whatever list is current then.
        var profilesToUpdate = new List<string> { "default" };
        bool byHand = AddOnUpdateDialog.RestartsByHand(accountId);
        // No caller-supplied version means the flow starts as a first-time setup; CheckAsync later
        // replaces this with what the server reports.
        var setUp = string.IsNullOrWhiteSpace(currentVersion);

        var phase = Phase.Checking;
        string? endTitle = null;
        string? endReason = null;
        // Only a non-blank, valid version is kept, trimmed; anything else becomes null so it never
        // appears as the From version.
        var cleanCurrent = !string.IsNullOrWhiteSpace(currentVersion)
                           && AddOnChanges.IsValidVersion(currentVersion!)
            ? currentVersion!.Trim()
            : (string?)null;

        // Fills the card before any network call so the dialog has something to show at once. A
        // setup with no known version asks for 5 built-in entries, otherwise 25. The target is the
        // newest of those, and the fallback summary covers the case where there are no lines.
        var builtInChanges = AddOnChanges.BuiltInChanges(
            pluginName, cleanCurrent, setUp && cleanCurrent is null ? 5 : 25);
        var builtInTo = AddOnChanges.BestTargetVersion(
            AddOnChanges.Newest(builtInChanges), "", pluginName);
        var card = new ChangingCard(pluginName, title)
        {
            From = cleanCurrent,
            To = builtInTo,
            Lines = builtInChanges,
            Loading = true,
            Fallback = AddOnChanges.FallbackSummary(
                pluginName, cleanCurrent, builtInTo, setUp, botsNote: null)
        };

        // ── Steps ──────────────────────────────────────────────────
        // Check Taltedex → Install (or update) → Restart → Check it’s on; the restart
        // row's detail says who restarts.
        var steps = new List<StepModel>
        {
            new("check", "Check Taltedex") { State = StepState.Active },
            new("install", setUp ? "Install the add-on" : "Install the update"),
            new("restart", "Restart Taltedex") { Detail = byHand ? RestartPlanMine : RestartPlan(mainBotName) },
            new("verify", "Check it’s on"),
        };

        // ── Dialog ─────────────────────────────────────────────────
        // The versions list fetches after the dialog is up and grows it,
        // so anything that grows afterward sits in a scroller with a cap.
        var body = new StackPanel { Spacing = 14, MinWidth = 420 };
        // MaxHeight 540 caps the dialog as release notes arrive, and horizontal scrolling is off
        // so long lines wrap inside the 420 minimum width.
        var scroll = new ScrollViewer
        {
            Content = body,
            MaxHeight = 540,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto
        };
        // Only a close button is set, so every action (Update, Try Again, Ask) lives in the body,
        // and Render changes the close text to Not Now, Hide or Done by phase.
        var dialog = new ContentDialog
        {
            Title = setUp ? "Set Up " + title + "?" : "Update " + title + "?",
            Content = scroll,
            CloseButtonText = "Not Now",
            DefaultButton = ContentDialogButton.Close
        };
        // Rebuilds the whole body from the captured state each time, so callers only change phase,
        // steps or card and call it again. It is also handed to the changes card so its Show More
        // toggle can re-render. It touches controls, so it runs on the UI thread through UiStep or
        // directly from UI handlers.
        void Render()
        {
            body.Children.Clear();

            string? line;
            // While working, the title follows whichever step is active: restart gives Restarting,
            // verify gives Almost Done, and install (or no active step) gives the setup or update
            // wording. Done names the version only when card.To is non-empty; for example, To
            // "1.4.0" gives the title plus " 1.4.0 Is On".
            dialog.Title = phase switch
            {
                Phase.Checking => "Checking Taltedex…",
                Phase.Asking => setUp ? ("Set Up " + title + "?") : ("Update " + title + "?"),
                Phase.Working => steps.FirstOrDefault(s => s.State == StepState.Active)?.Id switch
                {
                    "restart" => "Restarting Taltedex…",
                    "verify" => "Almost Done…",
                    _ => setUp ? "Setting Up…" : "Updating…"
                },
                Phase.UpToDate => title + " Is Up to Date",
                Phase.Done => card.To is { Length: > 0 } to2 ? (title + " " + to2 + " Is On") : (title + " Updated"),
                Phase.Yours => "Restart Taltedex to Finish",
                Phase.Unreachable => "Couldn’t Reach Taltedex",
                Phase.Failed => endTitle ?? ("Couldn’t Update " + title),
                _ => title
            };
            // Closing while working cancels the token, which stops following progress. The install
            // request itself is not handed that token.
            dialog.CloseButtonText = phase switch
            {
                Phase.Asking => "Not Now",
                Phase.Working => "Hide",
                _ => "Done"
            };

            line = phase switch
            {
                Phase.Checking => "Checking installed add-ons and release notes…",
                Phase.Asking => setUp
                    ? $"Installs {title} on {"the computer running Taltedex"}."
                    : $"A newer version of {title} is available for Taltedex.",
                Phase.Working => "You can close this. The update keeps going.",
                Phase.UpToDate => $"Taltedex already has the newest {title}. Nothing to do.",
                Phase.Done => $"Taltedex has the newest {title}.",
                Phase.Yours => "The " + (setUp ? "add-on" : "update") + " is installed. Now restart Taltedex on its computer (taltedex dashboard or taltedex serve, and the gateway if it runs on its own). IxdaZo finishes once it’s back.",
                Phase.Unreachable => "Taltedex didn’t answer. It may be restarting. Try again in a moment.",
                Phase.Failed => endReason ?? "Taltedex didn’t apply the update.",
                _ => null
            };
            if (!string.IsNullOrEmpty(line))
                body.Children.Add(Kit.Text(line!, 13, secondary: true));

            // The changes card only shows before and during the work. The steps card is hidden
            // while checking, when already up to date, and when Taltedex couldn't be reached.
            if (phase == Phase.Asking || phase == Phase.Working)
                body.Children.Add(BuildChangingCard(card, setUp, Render));
            if (phase != Phase.Checking && phase != Phase.UpToDate && phase != Phase.Unreachable)
                body.Children.Add(BuildStepsCard(steps));

            // ─ Bottom controls ───────────────────────────────────
            if (phase == Phase.Asking)
            {
                var panel = new StackPanel { Spacing = 4 };
                panel.Children.Add(Kit.Section(null, new[]
                {
                    Kit.SwitchRow("I’ll Restart Taltedex Myself", byHand,
                        on =>
                        {
                            // The local flag and the stored preference change together, so the
                            // next dialog for this account starts the same way. The restart row's
                            // detail is only rewritten while that step is still waiting.
                            byHand = on;
                            SetRestartsByHand(accountId, on);
                            if (steps[2].State == StepState.Waiting)
                                steps[2].Detail = on ? RestartPlanMine : RestartPlan(mainBotName);
                            Render();
                        },
                        subtitle: byHand
                            ? "After an add-on update, you restart it on its computer."
                            : "After an add-on update, " + mainBotName + " restarts it from its chat.")
                }));
                body.Children.Add(panel);

                // RunAsync catches its own exceptions and reports them through the Failed phase,
                // so its task is not observed here.
                var update = Kit.Button(setUp ? "Set Up" : "Update", () => RunAsync(), accent: true);
                update.HorizontalAlignment = HorizontalAlignment.Stretch;
                update.MinHeight = 36;
                body.Children.Add(update);
            }
            else if (phase == Phase.Yours)
            {
                // Lets a user who chose to restart by hand hand it to the bot instead. Opening the
                // chat also hides the dialog, which fires Closed, cancels the token and ends the
                // polling that was started for the by-hand restart.
                var ask = Kit.Button("Ask " + mainBotName + " Instead", () => AskBotToRestartAsync(openChatAndClose: true));
                ask.HorizontalAlignment = HorizontalAlignment.Stretch;
                body.Children.Add(ask);
            }
            else if (phase == Phase.Unreachable || phase == Phase.Failed)
            {
                // Reruns the whole check, which resets every step, so a failed install goes back
                // to the question rather than retrying in place.
                var retry = Kit.Button("Try Again", () => CheckAsync(), accent: true);
                retry.HorizontalAlignment = HorizontalAlignment.Stretch;
                body.Children.Add(retry);
            }
        }

        // Best-effort: a failure here leaves the built-in list or the fallback on the card.
        async Task FetchAddOnChangesAsync()
        {
            /* Live release notes for the add-on, merged over the built-in list.
             * Best-effort: without them the built-in list or the fallback stays. */
            int limit = setUp && card.From is null ? 5 : 25;
            // Uses card.From rather than cleanCurrent, so the version CheckAsync detected decides
            // the range: 5 entries for a fresh setup with no version, 25 otherwise.
            var live = await AddOnChanges.FetchLiveAsync(pluginName, card.From, limit, ct: cts.Token)
                .ConfigureAwait(true);
            // Stops a result that arrives after the dialog closed from touching the card.
            if (cts.IsCancellationRequested) return;
            UiStep(() =>
            {
                // Merge gets the same version and limit. BestTargetVersion weighs the newest
                // merged entry against the current To, which may already hold the server's offered
                // version.
                var merged = AddOnChanges.Merge(live, pluginName, card.From, limit);
                card.Lines = merged;
                card.To = AddOnChanges.BestTargetVersion(AddOnChanges.Newest(merged), card.To, pluginName);
                card.Fallback = AddOnChanges.FallbackSummary(
                    pluginName, card.From, card.To, setUp, botsNote: card.Note);
                // Clearing Loading swaps the spinner or busy text for the lines or the fallback.
                card.Loading = false;
                Render();
            });
        }

        // Resets every step to its starting state, so the same routine serves both the first run
        // and Try Again.
        async Task CheckAsync()
        {
            UiStep(() =>
            {
                phase = Phase.Checking;
                endTitle = null;
                endReason = null;
                steps[0].State = StepState.Active;
                steps[1].State = StepState.Waiting;
                steps[2].State = StepState.Waiting;
                steps[3].State = StepState.Waiting;
                Render();
            });

            try
            {
                // Version resolution order: the server's entry for this add-on if its version is
                // valid, else the caller's cleaned version, else, for the push add-on only, its
                // own status report.
                var info = await api.PluginsAsync("default", cts.Token).ConfigureAwait(true);
                var detectedRaw = info.FirstOrDefault(p => string.Equals(p.Name, pluginName, StringComparison.OrdinalIgnoreCase));
                // An add-on that isn't installed can report an empty version; only a valid
                // version counts.
                var detected = detectedRaw is not null && AddOnChanges.IsValidVersion(detectedRaw.Version)
                    ? detectedRaw.Version
                    : cleanCurrent;

                // The push add-on can report itself through its own status even when the plugin
                // list gives no usable version.
                if (pluginName == "ixdazo-push" && detected is null)
                {
                    var pushStatus = await PushPolicy.ReadStatusAsync(client.Session, cts.Token);
                    if (pushStatus.Installed && AddOnChanges.IsValidVersion(pushStatus.Version))
                        detected = pushStatus.Version;
                }

                // Setup only when the server lists no entry and no version was found anywhere. An
                // entry with an empty version still counts as installed: a listed entry with
                // version "" and no caller version leaves detected null but isSetUp false.
                var isSetUp = detectedRaw is null && detected is null;
                // What the server says it can update to; it is passed to BestTargetVersion as the
                // expected target.
                var newVersion = detectedRaw?.NewVersion;
                var builtIn = AddOnChanges.BuiltInChanges(
                    pluginName, detected, isSetUp ? 5 : 25);
                var bestTarget = AddOnChanges.BestTargetVersion(
                    AddOnChanges.Newest(builtIn), newVersion, pluginName);

                // Every visible Taltedex profile, the main one first.
                profilesToUpdate = new List<string> { "default" };
                // Every visible profile after the main one, so the restart prompt covers all of
                // them.
                foreach (var bot in bots.Where(b => b.Name != "default"))
                    profilesToUpdate.Add(bot.Name);
                // All shared state changes happen here on the UI thread, then the flow waits at
                // Asking for the user.
                UiStep(() =>
                {
                    setUp = isSetUp;
                    card.From = detected;
                    card.To = bestTarget;
                    card.Lines = builtIn;
                    card.Fallback = AddOnChanges.FallbackSummary(
                        pluginName, detected, bestTarget, setUp, botsNote: card.Note);
                    steps[0].State = StepState.Done;
                    steps[1].Title = setUp ? "Install the add-on" : "Install the update";
                    steps[2].Detail = byHand ? RestartPlanMine : RestartPlan(mainBotName);
                    phase = Phase.Asking;
                    Render();
                });
                // Not awaited, so the question is usable while release notes load; its own
                // cancellation check keeps it quiet after close.
                FetchAddOnChangesAsync();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Any other failure, including a failed push status read, is treated as Taltedex
                // being unreachable.
                AppLog.Note("plugins", "addon update check failed: " + CapabilitiesWords.Detail(ex));
                UiStep(() =>
                {
                    steps[0].State = StepState.Failed;
                    phase = Phase.Unreachable;
                    Render();
                });
            }
        }

        /// <summary>Does the update through the app itself: install or update the add-on,
        /// restart if Taltedex asks, then check that it actually loaded.</summary>
        async Task RunAsync()
        {
            // Runs only from the Update button in the Asking phase, after CheckAsync has settled
            // setUp and the card.
            UiStep(() =>
            {
                phase = Phase.Working;
                steps[1].State = StepState.Active;
                steps[1].Detail = title;
                Render();
            });

            try
            {
                bool needsRestart = false;
                bool unchanged = false;

                // Setup installs from a repository reference built from the add-on name, while an
                // update goes by name. Both act on the default profile only.
                if (setUp)
                {
                    var result = await api.PluginAsync(
                        new PluginAction.Install("valnetro/ixdazo-plugins#" + pluginName, false, true, null), "default");
                    if (!result.Ok)
                        throw new CapabilityException("Couldn’t Install " + title, "Taltedex didn’t apply the install.");
                    needsRestart = result.NeedsRestart;
                }
                else
                {
                    var result = await api.PluginAsync(
                        new PluginAction.Update(pluginName, true, false), "default");
                    // A blocked scan is checked before Ok so its specific reason wins over the
                    // generic failure.
                    if (result.ScanBlocked)
                        throw new CapabilityException("Couldn’t Update " + title,
                            "Taltedex’s security scan stopped the update, and nothing changed. Look at what it found on Taltedex’s computer (taltedex plugins update).");
                    // A not-ok result that reports unchanged is not an error: the add-on was
                    // already current.
                    if (!result.Ok && !result.Unchanged)
                        throw new CapabilityException("Couldn’t Update " + title, "Taltedex didn’t apply the update.");
                    unchanged = result.Unchanged;
                    needsRestart = result.NeedsRestart;
                }

                // Already current and no restart needed, so the flow goes straight to verify,
                // which ends in UpToDate.
                if (unchanged && !needsRestart)
                {
                    await FinishAsync(skipRestart: true, unchanged: true);
                    return;
                }

                UiStep(() =>
                {
                    steps[1].State = StepState.Done;
                    steps[1].Detail = null;
                    Render();
                });

                // Applied without needing a restart, so the flow verifies directly, ending in Done
                // with the restart row marked Skipped.
                if (!needsRestart)
                {
                    await FinishAsync(skipRestart: true, unchanged: false);
                    return;
                }

                // By hand: the flow shows the Yours phase and polls in the background. RunAsync
                // returns, so the Ask button stays usable.
                if (byHand)
                {
                    UiStep(() =>
                    {
                        steps[2].State = StepState.Active;
                        steps[2].Detail = "Waiting for you to restart it on its computer.";
                        phase = Phase.Yours;
                        Render();
                    });
                    _ = WaitForPluginToLoadAsync();
                    return;
                }

                UiStep(() =>
                {
                    steps[2].State = StepState.Active;
                    steps[2].Detail = "Asked " + mainBotName + " in its chat. Usually under a minute.";
                    Render();
                });
                // Asks the bot, then polls. The poll calls FinishAsync itself once the add-on
                // loads; after four minutes without that, the dialog stays on the restart step.
                await AskBotToRestartAsync(openChatAndClose: false);
                await WaitForPluginToLoadAsync();
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                var detail = McpEntryMask.Phone.Text(CapabilitiesWords.Detail(ex));
                UiStep(() =>
                {
                    // Failures of either install or update mark the install row, since that is
                    // where the work stopped; Try Again restarts from the check.
                    steps[1].State = StepState.Failed;
                    steps[1].Detail = null;
                    endTitle = (setUp ? "Couldn’t Install " : "Couldn’t Update ") + title;
                    endReason = detail;
                    phase = Phase.Failed;
                    Render();
                });
            }
        }

        async Task AskBotToRestartAsync(bool openChatAndClose)
        {
            /* Opens the main bot's chat with the restart prompt; without a chat, asks
             * the gateway to restart directly. */
            var prompt = PluginUpdateWords.RestartPrompt(new[] { pluginName }, profilesToUpdate, "IxdaZo");
            // The prompt names this add-on and every profile in profilesToUpdate, so one restart
            // covers all visible bots.
            if (mainBot is not null)
            {
                try
                {
                    // Navigation and hiding run through UiStep because this continues after an
                    // await.
                    var chatId = await client.BotChatIdAsync(mainBot, cts.Token);
                    UiStep(() =>
                    {
                        Navigator.Go(new ChatDestination(mainBot.Name, chatId, mainBot.DisplayName, prompt));
                        if (openChatAndClose)
                            dialog.Hide();
                    });
                    return;
                }
                catch (Exception ex)
                {
                    // If the chat can't be opened, the flow falls through to the direct gateway
                    // restart instead of giving up.
                    AppLog.Note("plugins", "could not open bot chat for restart: " + CapabilitiesWords.Detail(ex));
                }
            }

            try
            {
                // Last resort: a POST to the gateway restart endpoint with a 15 second timeout.
                // Its errors are swallowed, so the polling that follows decides whether the
                // restart happened.
                await client.Session.SendAsync(HttpMethod.Post, "/api/gateway/restart", null, null,
                    TimeSpan.FromSeconds(15), true, cts.Token);
            }
            catch { }
        }

        // Marks install done and restart done or skipped, then reads the loaded version. It uses
        // the poll's copy when given, else a fresh plugin listing. For the push add-on, its status
        // wins when it reports an installed, non-blank version.
        async Task FinishAsync(bool skipRestart, bool unchanged, PluginInfo? verifiedCopy = null)
        {
            /* Install / update succeeded from Taltedex’s point of view; settle the
             * restart row, then run verify. */
            UiStep(() =>
            {
                steps[1].State = StepState.Done;
                steps[1].Detail = null;
                steps[2].State = skipRestart ? StepState.Skipped : StepState.Done;
                steps[2].Detail = skipRestart ? "Not needed" : (string?)null;
                steps[3].State = StepState.Active;
                steps[3].Detail = "Checking it loaded";
                Render();
            });

            string? loadedVersion = verifiedCopy?.Version;
            try
            {
                if (loadedVersion is null)
                {
                    var verified = await api.PluginsAsync("default", cts.Token).ConfigureAwait(true);
                    loadedVersion = verified.FirstOrDefault(
                        p => string.Equals(p.Name, pluginName, StringComparison.OrdinalIgnoreCase))?.Version;
                }
                /* For the push add-on, prefer the version its own status reports, and
                 * update the stored reminder. */
                if (pluginName == "ixdazo-push")
                {
                    var verified = await PushPolicy.ReadStatusAsync(client.Session, cts.Token);
                    if (verified.Installed && !string.IsNullOrWhiteSpace(verified.Version))
                        loadedVersion = verified.Version;
                    // Called even when the status read gave no version, with whatever was found
                    // and the card's target.
                    AddOnReminder.Update(loadedVersion, card.To);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                AppLog.Note("plugins", "addon verify failed: " + CapabilitiesWords.Detail(ex));
                UiStep(() =>
                {
                    steps[3].State = StepState.Failed;
                    steps[3].Detail = null;
                    endTitle = "Couldn’t Check " + title;
                    endReason = "Taltedex didn’t answer while checking the add-on loaded. Try again in a moment.";
                    phase = Phase.Failed;
                    Render();
                });
                return;
            }

            // A failed read ends above in the Failed phase, so the step only ends Done once the
            // reads succeeded.
            UiStep(() =>
            {
                /* Show the version Taltedex reports now, when it's a valid one. */
                if (!string.IsNullOrWhiteSpace(loadedVersion) && AddOnChanges.IsValidVersion(loadedVersion!))
                    card.To = loadedVersion!;
                steps[3].State = StepState.Done;
                steps[3].Detail = null;
                // Unchanged is true only on the path where the server reported nothing to update.
                phase = unchanged ? Phase.UpToDate : Phase.Done;
                Render();
            });
        }

        // Polls every 3 seconds for up to 4 minutes; success means the add-on is listed with no
        // update available. It stops on dialog close or app shutdown, and a timeout leaves the
        // screen as it is.
        async Task WaitForPluginToLoadAsync()
        {
            var deadline = DateTimeOffset.UtcNow.AddMinutes(4);
            while (DateTimeOffset.UtcNow < deadline && !cts.IsCancellationRequested && !AppShutdown.Stopping)
            {
                // The delay comes first, so the first poll isn't sent the moment the restart was
                // requested.
                try { await Task.Delay(TimeSpan.FromSeconds(3), cts.Token); }
                catch (OperationCanceledException) { break; }

                try
                {
                    var p = await api.PluginsAsync("default", cts.Token);
                    var copy = p.FirstOrDefault(x => string.Equals(x.Name, pluginName, StringComparison.OrdinalIgnoreCase));
                    // A listed copy with no pending update is taken as the new version having
                    // loaded. Its copy is passed on so FinishAsync doesn't list plugins again.
                    if (copy is not null && !copy.UpdateAvailable)
                    {
                        await FinishAsync(skipRestart: false, unchanged: false, verifiedCopy: copy);
                        return;
                    }
                }
                catch { /* The plugin may be rebooting too; keep waiting. */ }
            }
        }

        // The single path for state changes. Nothing runs after shutdown or close. Work runs
        // inline on the UI thread, or when no dispatcher was captured; otherwise it is queued. The
        // checks repeat inside the queued work because the dialog may close while it waits.
        void UiStep(Action work)
        {
            if (AppShutdown.Stopping || cts.IsCancellationRequested)
                return;

            if (ui is null || ui.HasThreadAccess)
            {
                work();
                return;
            }

            ui.TryEnqueue(() =>
            {
                if (AppShutdown.Stopping || cts.IsCancellationRequested)
                    return;
                work();
            });
        }

        // Closing by any button or by Hide cancels everything in flight; the cancel is guarded in
        // case the source was already disposed.
        dialog.Closed += (_, _) =>
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            cts.Dispose();
        };

        // Draws the Checking state before the check starts, then shows the dialog. The check runs
        // unawaited while Kit.Show awaits the dialog.
        Render();
        _ = CheckAsync();
        await Kit.Show(root, dialog);
    }

    /// <summary>Where the dialog is in its flow.</summary>
    private enum Phase
    {
        Checking,
        Asking,
        Working,
        UpToDate,
        Done,
        /// <summary>
        /// Installed, and waiting for the user to restart Taltedex on its computer.
        /// </summary>
        Yours,
        /// <summary>
        /// The check failed; only Try Again is offered.
        /// </summary>
        Unreachable,
        /// <summary>
        /// The install or update failed; endTitle and endReason supply the text.
        /// </summary>
        Failed,
    }

    /// <summary>A step's state. Waiting is a quiet circle, Active a spinner, Done a
    /// check, Skipped a dash, Failed an X.</summary>
    private enum StepState
    {
        /// <summary>
        /// As the first member it is the default, so a new StepModel starts Waiting.
        /// </summary>
        Waiting,
        Active,
        Done,
        Skipped,
        Failed,
    }

    /// <summary>One step of a modal’s checklist — check it, install it, restart it,
    /// verify it. Mutable, so a flow can flip a step, or two, without rebuilding the
    /// list.</summary>
    private sealed class StepModel
    {
        public StepModel(string id, string title) { Id = id; Title = title; }

        public string Id { get; }
        /// <summary>
        /// Settable because the install row switches between setup and update wording after the
        /// check.
        /// </summary>
        public string Title { get; set; }
        public StepState State { get; set; }
        public string? Detail { get; set; }
    }

    /// <summary>One add-on’s changes card: the versions, its changelog lines, and the
    /// fallback summary when there are none. `Expanded` shows every line instead of
    /// the first few.</summary>
    private sealed class ChangingCard
    {
        public ChangingCard(string plugin, string title)
        {
            Plugin = plugin;
            Title = title;
            // Starts empty and loading, so the card shows a spinner or busy text until lines
            // arrive.
            Lines = new List<AddOnChanges.Change>();
            Loading = true;
        }

        public string Plugin { get; }
        public string Title { get; }
        public string? From { get; set; }
        public string? To { get; set; }
        public string? Note { get; set; }
        public List<AddOnChanges.Change> Lines { get; set; }
        public string? Fallback { get; set; }
        public bool Loading { get; set; }
        /// <summary>
        /// Persists across renders because the card object outlives each rebuild of the body.
        /// </summary>
        public bool Expanded { get; set; }
    }

    /// <summary>One line of what restarting is going to do: the bot's chat does it.</summary>
    private static string RestartPlan(string botName) =>
        $"Opens {botName}’s chat to do it. Replies pause a few seconds.";

    /// <summary>The changes section: the version line (or a spinner while loading),
    /// the first few changelog lines with a toggle for the rest, or the fallback.</summary>
    private static UIElement BuildChangingCard(ChangingCard card, bool setUp, Action rerender)
    {
        // Rows handed to Kit.Section, in display order.
        var spine = new List<UIElement>();

        // The title and optional note take the remaining width, and the version text or spinner
        // sits at the right, sized to its content.
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headLeft = new StackPanel { Spacing = 2 };
        headLeft.Children.Add(Kit.Text(card.Title, 14, bold: true));
        if (!string.IsNullOrEmpty(card.Note)) headLeft.Children.Add(Kit.Text(card.Note!, 12, secondary: true));
        head.Children.Add(headLeft);

        // A version line wins over the spinner, so while loading with versions already known only
        // the version shows.
        var versionText = AddOnChanges.VersionLine(card.From, card.To, setUp);
        if (versionText is not null)
        {
            var versionBlock = Kit.Text(versionText, 13, true, false, false);
            versionBlock.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(versionBlock, 1);
            head.Children.Add(versionBlock);
        }
        else if (card.Loading)
        {
            var spinner = Kit.Spinner(14);
            Grid.SetColumn((FrameworkElement)spinner, 1);
            head.Children.Add(spinner);
        }
        spine.Add(Kit.Pad(head, 10));

        // Three cases: loading with nothing yet shows busy text; no lines but a fallback shows the
        // fallback; otherwise the lines show, which with neither lines nor fallback leaves only
        // the head.
        if (card.Loading && card.Lines.Count == 0)
        {
            /* Nothing to say yet, so the loading copy is the section. */
            spine.Add(Kit.Busy("Checking what’s new…"));
        }
        else if (card.Lines.Count == 0 && !string.IsNullOrWhiteSpace(card.Fallback))
        {
            spine.Add(Kit.Pad(Kit.Text(card.Fallback!, 13), 10));
        }
        else
        {
            /* Three lines until asked for more, rather than the whole file. */
            var shown = card.Expanded ? card.Lines : card.Lines.Take(PreviewLimit).ToList();

            foreach (var c in shown)
            {
                var row = new Grid { ColumnSpacing = 10 };
                // The version column has a minimum width so versions line up from row to row.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 56 });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var v = Kit.Text(c.Version, 12, true, true, false);
                row.Children.Add(v);
                var b = Kit.Text(c.Line, 13);
                Grid.SetColumn(b, 1);
                row.Children.Add(b);
                spine.Add(Kit.Pad(row, 7));
            }

            // Counted against the full list rather than the shown one, so the toggle stays while
            // expanded. With 5 lines, collapsed shows 3 and "Show 2 Earlier Updates"; 4 lines
            // gives "Show 1 Earlier Update"; 3 or fewer show no link.
            var more = card.Lines.Count - PreviewLimit;
            if (more > 0)
            {
                var label = card.Expanded
                    ? ("Show Fewer")
                    : $"Show {more} Earlier {(more == 1 ? "Update" : "Updates")}";
                spine.Add(Kit.Pad(Kit.Link(label, () =>
                {
                    // Flips the card's own flag and re-renders the whole dialog through the given
                    // callback.
                    card.Expanded = !card.Expanded;
                    rerender();
                }), 8));
            }
        }

        return Kit.Section(setUp ? "What’s Included" : "What’s Changing", spine);
    }

    /// <summary>The step list: one row per step, in order — check, install, restart,
    /// verify. A spinner for active, a check for done, a dash for skipped, an X
    /// for failed.</summary>
    private static UIElement BuildStepsCard(IReadOnlyList<StepModel> steps)
    {
        var rowsView = new List<UIElement>(steps.Count);
        foreach (var step in steps)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The marker follows the state, with Waiting as the default arm.
            UIElement marker = step.State switch
            {
                StepState.Done => Kit.Glyph("\uE73E", 14, Kit.Success),
                StepState.Active => Kit.Spinner(14),
                StepState.Failed => Kit.Glyph("\uE711", 14, Kit.Critical),
                StepState.Skipped => Kit.Glyph("\uE738", 13, Kit.Tertiary),
                _ => Kit.Glyph("\uEA3A", 12, Kit.Tertiary),
            };
            // The marker is typed as UIElement, and only a FrameworkElement can be aligned, so
            // anything else keeps its defaults.
            if (marker is FrameworkElement fe)
            {
                /* Center every row's mark in its column. */
                fe.HorizontalAlignment = HorizontalAlignment.Center;
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            row.Children.Add(marker);

            var copy = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // Waiting and skipped rows use the secondary text style.
            var muted = step.State is StepState.Waiting or StepState.Skipped;
            copy.Children.Add(Kit.Text(step.Title, 14, secondary: muted));
            var detail = step.Detail;
            // Details are hidden once a step is done, so a finished row shows just its title even
            // if a detail was left set.
            if (detail is { Length: > 0 } && step.State != StepState.Done)
                copy.Children.Add(Kit.Text(detail, 12, secondary: true));
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);

            rowsView.Add(Kit.Pad(row, 8));
        }
        return Kit.Section(null, rowsView);
    }
}
