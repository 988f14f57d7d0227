/*
 * Builds the proactivity settings pane as one closure: Make creates a host control, keeps all pane
 * state in local variables, and renders through Draw, which rebuilds the whole page from the
 * current phase and draft status. Status fetched from the gateway becomes the confirmed copy; each
 * edit is layered on top as an in-flight patch, shown at once, and sent through a single save
 * chain whose responses replace the confirmed copy. Async completions are posted back to the
 * dispatcher and re-check the disposed flag and selected profile first. Timers and the
 * plugin-pages hook are torn down only when the main host and every subpage have unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Capabilities;
using Taltedex.Core.Settings;
using IxdaZo.Features.Capabilities;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Beta = Taltedex.Core.Settings.ProactivityBeta;

namespace IxdaZo.Features.Settings;

/// <summary>The Proactivity (Beta) pane — behavior and limits for the
/// read-only catch-up loop that ships as a plugin (ixdazo-proactive).</summary>
internal static class ProactivityBetaPane
{
    /// The pane's own glyph.
    public const string Glyph = "\uE706";

    /// <summary>
    /// Glyph code points for row icons. Each row passes its glyph to Kit or RowButton, and the row
    /// code uses these names or inline literals.
    /// </summary>
    private const string GOpenPage = "\uE7C4";
    private const string GClock = "\uE823";
    private const string GCalendar = "\uE787";
    private const string GLooks = "\uE890";
    private const string GQuiet = "\uE708";
    private const string GMessage = "\uE8BD";
    private const string GTrack = "\uE9D5";
    private const string GShield = "\uE83D";
    private const string GWarn = "\uE7BA";
    private const string GPace = "\uE945";
    private const string GBolt = "\uE945";
    private const string GSearch = "\uE721";
    private const string GSliders = "\uE9E9";
    private const string GPause = "\uE769";
    private const string GApps = "\uE71D";
    private const string GPeople = "\uE716";
    private const string GCheck = "\uE73E";

    /// The last picked bot, remembered across visits to the pane.
    private static string? s_lastProfile;

    /// <summary>
    /// Returns a host whose content Draw replaces on each redraw. Every local below is captured by
    /// the nested functions, so the locals are the pane's whole state and live as long as any
    /// handler still refers to them.
    /// </summary>
    public static FrameworkElement Make(SettingsPage page)
    {
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(host, "settings.proactivity-beta-page");

        // BotChoices never returns an empty list, because it falls back to a single default entry
        // when no visible bots exist.
        var bots = BotChoices();
        // Picks the remembered bot if it is still listed, otherwise the bot named "default",
        // otherwise the first one. FirstOrDefault on a tuple list returns a tuple with a null name
        // when nothing matches, which is what lets the ?? fall through to the next choice.
        var profile = s_lastProfile is { } last && bots.Any(b => b.name == last)
            ? last
            : bots.FirstOrDefault(b => b.name == "default").name ?? (bots.Count > 0 ? bots[0].name : "default");
        s_lastProfile = profile;

        // Phase selects which layout Draw builds. It starts in Loading so the first Draw shows the
        // spinner before any fetch returns.
        var phase = PhaseKind.Loading;
        // status is the draft that the UI shows, and confirmedStatus is the gateway's last answer.
        // RecomputeFromConfirmed rebuilds status by replaying inFlightEdits over confirmedStatus.
        ProactivityStatus? status = null;
        ProactivityStatus? confirmedStatus = null;
        string? failedMessage = null;
        // Holds at most one notice. Its place decides which section's NoticeIfPlace draws it.
        var feedback = ((string Text, InfoBarSeverity Severity, FeedbackPlace Place)?)null;
        // Bumped on every set or clear, so a feedback timer can tell whether the notice it was
        // meant to hide has since been replaced.
        var feedbackSerial = 0;
        var editSerial = 0;
        // Each entry is one unconfirmed change. Apply patches a status copy. Converged is false
        // only while a debounced edit is still waiting to be sent, which lets a newer keystroke
        // for the same key throw the unsent draft away.
        var inFlightEdits = new List<(int Id, string Key, bool Converged, Func<ProactivityStatus, ProactivityStatus> Apply)>();
        // Counts outstanding operations per key, such as "install", "checkin" or a settings field
        // name. InFlight reads it to disable buttons and show spinners.
        var pendingCounts = new Dictionary<string, int>();
        // At most one waiting debounced send per key, with the timer and the Send closure it will
        // run.
        var debouncedTimers = new Dictionary<string, (Microsoft.UI.Dispatching.DispatcherQueueTimer Timer, Action Send)>();
        // Every save awaits the one queued before it, so settings requests reach the gateway one
        // at a time and in click order.
        var saveChain = Task.CompletedTask;
        // A counter rather than a flag, because several combo boxes can report open and close
        // events.
        var openDropDowns = 0;
        var deferredDraw = false;
        var disposed = false;
        // The pane stays alive while its main host or any pushed subpage is attached.
        var mainAttached = true;
        var pushingSubpage = false;
        var subpageListeners = new List<Action>();
        Microsoft.UI.Dispatching.DispatcherQueueTimer? feedbackTimer = null;
        Microsoft.UI.Dispatching.DispatcherQueueTimer? pollTimer = null;
        var pollTicks = 0;

        // Prefers the page's dispatcher and falls back to the host's. A null result makes the
        // callers run work inline or skip their timers.
        DispatcherQueue? Queue() => page.DispatcherQueue ?? host.DispatcherQueue;

        // Teardown runs once nothing is showing: the main host has unloaded, no subpage listener
        // remains, and no Push is in progress. Setting disposed makes every pending continuation,
        // tick and queued callback return early.
        void MaybeDispose()
        {
            if ((mainAttached || subpageListeners.Count > 0) || pushingSubpage) return;
            disposed = true;
            feedbackTimer?.Stop();
            StopPolling();
            foreach (var (timer, _) in debouncedTimers.Values) timer.Stop();
            debouncedTimers.Clear();
            PluginPagesService.Changed -= OnPluginsChanged;
        }

        // The flag covers the Push call so that an unload raised while the subpage is being
        // swapped in cannot dispose the pane before the subpage registers its listener.
        void PushSubpage(string title, Func<FrameworkElement> make)
        {
            pushingSubpage = true;
            try { page.Push(title, make); }
            finally { pushingSubpage = false; }
        }

        // Falls back to a title-cased profile name when the bot has no display name, and uses a
        // fixed name for the "default" profile.
        string ProfileDisplayName()
        {
            var bot = bots.FirstOrDefault(b => b.name == profile);
            if (!string.IsNullOrEmpty(bot.displayName)) return bot.displayName;
            return profile == "default" ? "Taltedex" : DisplayName.Title(profile);
        }

        // True when the pane's selected profile is the gateway's default.
        bool SelectedIsDefaultProfile() =>
            string.Equals(profile?.Trim(), "default", StringComparison.OrdinalIgnoreCase);

        bool InFlight(string key) => pendingCounts.TryGetValue(key, out var c) && c > 0;
        // Clamped at zero and removed at zero, so a late −1 after the picker has cleared
        // pendingCounts cannot go negative. For example, a count of 1 plus −1 removes the key, and
        // InFlight then reports false.
        void Track(string key, int delta)
        {
            pendingCounts.TryGetValue(key, out var c);
            var next = Math.Max(0, c + delta);
            if (next == 0) pendingCounts.Remove(key);
            else pendingCounts[key] = next;
        }

        // Silence the pane's loading ring(s) before the content swap so a still-animating
        // ring doesn't outlive the content it belonged to.
        void ApplyContent(FrameworkElement next)
        {
            if (disposed || !mainAttached) return;
            UiTree.DeactivateProgressRings(host);
            host.Content = next;
        }

        // Marshals work from async continuations onto the UI thread, and checks disposed both
        // before queueing and when the callback runs. If no dispatcher is available, the work runs
        // inline.
        void OnCompletions(Action work)
        {
            if (disposed) return;
            if (Queue() is { } queue) queue.TryEnqueue(() => { if (!disposed) work(); });
            else work();
        }

        // Re-applies every edit still in flight on top of the last confirmed status.
        void RecomputeFromConfirmed()
        {
            if (confirmedStatus is not { } confirmed) return;
            var draft = confirmed;
            foreach (var edit in inFlightEdits) draft = edit.Apply(draft);
            status = draft;
            // Each recompute re-checks polling, so a server status that stops reporting
            // CheckingInNow ends the poll loop.
            UpdatePolling(draft);
        }

        void StopPolling()
        {
            pollTimer?.Stop();
            pollTimer = null;
            pollTicks = 0;
        }

        // Every 5s while the server reports a check-in in flight, capped at 3
        // minutes. One poll loop runs at a time.
        void UpdatePolling(ProactivityStatus? s)
        {
            if (s is not { CheckingInNow: true })
            {
                StopPolling();
                return;
            }
            // Returns early if a loop is already running, so repeated recomputes while a check-in
            // is in flight do not stack timers.
            if (pollTimer is not null || Queue() is not { } queue) return;
            // The loop is tied to the profile it started for, and switching bots stops it on the
            // next tick.
            var asked = profile;
            pollTicks = 0;
            pollTimer = queue.CreateTimer();
            pollTimer.Interval = TimeSpan.FromSeconds(5);
            pollTimer.IsRepeating = true;
            pollTimer.Tick += async (_, _) =>
            {
                if (disposed || asked != profile || ++pollTicks > 36 || AppState.Client is not { } client)
                {
                    StopPolling();
                    return;
                }
                try
                {
                    // A fresh API object per request, built on the current client session.
                    var next = await new ProactivityBetaApi(client.Session).StatusAsync(asked);

                    // A poll that lands after the pane closed or the picker moved on is dropped.
                    if (disposed || asked != profile) return;

                    confirmedStatus = next;
                    RecomputeFromConfirmed();
                    // The poll result counts as a new confirmed status, so any edits still in
                    // flight are replayed on top of it rather than lost.
                    OnCompletions(RequestDraw);
                }
                catch (Exception) { /* A blip keeps polling. */ }
            };
            pollTimer.Start();
        }

        // Only one notice exists at a time, and the newest call replaces it. Error notices stay
        // until cleared, while others vanish after 4 seconds.
        void SetFeedback(string words, FeedbackPlace place, InfoBarSeverity severity = InfoBarSeverity.Success)
        {
            feedbackSerial++;
            var serial = feedbackSerial;
            feedback = (words, severity, place);
            feedbackTimer?.Stop();
            // Errors get no timer, so they stay until ClearFeedback runs, the bar is closed, or
            // another notice replaces them. Without a dispatcher, success notices also stay.
            if (severity == InfoBarSeverity.Error || Queue() is not { } queue) return;
            feedbackTimer = queue.CreateTimer();
            feedbackTimer.Interval = TimeSpan.FromSeconds(4);
            feedbackTimer.IsRepeating = false;
            feedbackTimer.Tick += (_, _) =>
            {
                // Drops a tick whose notice has already been replaced or cleared, since both bump
                // feedbackSerial.
                if (serial != feedbackSerial || disposed) return;
                feedback = null;
                RequestDraw();
            };
            feedbackTimer.Start();
        }

        // Bumps the serial so any pending auto-hide tick becomes a no-op. It does not redraw, so
        // callers request a draw themselves when needed.
        void ClearFeedback()
        {
            feedbackSerial++;
            feedbackTimer?.Stop();
            feedback = null;
        }

        // While a drop-down is open, a redraw would destroy the combo under the
        // cursor and drop its selection — so redraws wait until it closes.
        void RequestDraw()
        {
            if (disposed) return;
            if (openDropDowns > 0) { deferredDraw = true; return; }
            deferredDraw = false;
            if (mainAttached) Draw();
            // Iterates over a copy, because a listener's redraw can add or remove listeners and
            // changing a List during foreach would throw.
            foreach (var listener in subpageListeners.ToArray()) listener();
        }

        // Registers the combo with the open-drop-down count. Every ComboBox built by this pane
        // needs it, or a redraw could replace the combo while its list is open.
        void HookDropDown(ComboBox combo)
        {
            combo.DropDownOpened += (_, _) => openDropDowns++;
            combo.DropDownClosed += (_, _) =>
            {
                openDropDowns = Math.Max(0, openDropDowns - 1);
                // The deferred redraw is posted rather than run inline, so the combo finishes
                // closing before the tree it belongs to is replaced.
                if (openDropDowns == 0 && deferredDraw) OnCompletions(RequestDraw);
            };
        }

        // Reads the profile's proactivity status and lays the pane out. `blank` shows the
        // loading state instead of keeping the last page while refreshing.
        async Task LoadStatus(bool blank = false)
        {
            // Without a signed-in client there is nothing to ask, so the pane goes straight to the
            // failure layout with a sign-in message.
            if (AppState.Client is not { } client)
            {
                phase = PhaseKind.Failed;
                failedMessage = "Sign in to a gateway to set up Proactivity.";
                OnCompletions(RequestDraw);
                return;
            }

            // Captures the profile so that a response arriving after the bot picker changed is
            // discarded instead of overwriting the new bot's state.
            var asked = profile;
            // A non-blank refresh of a page that is already Ready keeps the current layout on
            // screen while the request runs.
            if (blank || phase != PhaseKind.Ready)
            {
                phase = PhaseKind.Loading;
                OnCompletions(RequestDraw);
            }
            var api = new ProactivityBetaApi(client.Session);
            try
            {
                // Reaching this point means the plugin's status route answered, so the pane moves
                // to Ready whatever the previous phase was.
                var next = await api.StatusAsync(asked);
                if (asked != profile) return;

                confirmedStatus = next;
                phase = PhaseKind.Ready;
                RecomputeFromConfirmed();

                // Preload the plugin's page. Not waited on.
                if (PluginPagesService.PageFor("ixdazo-proactive", asked) is null)
                    PluginPagesService.Refresh();
                OnCompletions(RequestDraw);
            }
            catch (Exception e) when (!ProactivityBetaApi.IsRouteMissing(e))
            {
                // A failed re-fetch keeps the last page and shows inline feedback;
                // only a failed first fetch shows the centered failure state.
                if (asked != profile) return;
                if (phase == PhaseKind.Ready)
                    SetFeedback(ProactivityBetaApi.ErrorWords(e, "Couldn’t reach Taltedex."), FeedbackPlace.Main, InfoBarSeverity.Error);
                else
                {
                    phase = PhaseKind.Failed;
                    failedMessage = ProactivityBetaApi.ErrorWords(e, "Couldn’t reach Taltedex.");
                }
                OnCompletions(RequestDraw);
            }
            catch (Exception) // Only a missing status route falls through here.
            {
                // Without the status route, the plugin list tells whether the plugin
                // is missing or just waiting for a restart.
                try
                {
                    // Uses the shared capabilities service if one is registered, otherwise builds
                    // one from the client session and RPC channel.
                    var caps = CapabilitiesServices.Api ?? new CapabilitiesApi(client.Session, client.Rpc);
                    var installed = await caps.PluginsAsync(asked);
                    if (asked != profile) return;

                    if (ProactivityBetaApi.ClassifyMissingRoute(installed)
                        == ProactivityMissingState.NeedsRestart)
                    {
                        // Present but not yet loaded — make sure it's enabled for the restart.
                        var item = installed.FirstOrDefault(ProactivityBetaApi.IsProactivityPlugin);
                        // Best effort only: a failed toggle still leaves the pane in NeedsRestart.
                        // It enables an installed but disabled plugin so that it loads on the next
                        // restart.
                        if (item is not null && !item.Enabled)
                        {
                            try { await caps.PluginAsync(new PluginAction.Toggle(item.Key ?? item.Name, true), asked); }
                            catch (Exception) { /* The user can still ask Taltedex. */ }
                        }
                        phase = PhaseKind.NeedsRestart;
                    }
                    else phase = PhaseKind.NotInstalled;
                }
                catch (Exception) { phase = PhaseKind.NotInstalled; }
                OnCompletions(RequestDraw);
            }
        }

        // Installs the plugin for the selected profile; a consent request is
        // answered with the terminal command to run instead.
        async Task Install()
        {
            // The install in-flight key guards against double clicks, because the button is only
            // disabled after the next redraw.
            if (InFlight("install") || AppState.Client is not { } client) return;
            Track("install", 1);
            ClearFeedback();
            OnCompletions(RequestDraw);
            try
            {
                var capabilities = CapabilitiesServices.Api ?? new CapabilitiesApi(client.Session, client.Rpc);
                var result = await capabilities.PluginAsync(new PluginAction.Install(
                    "example-dev/ixdazo-plugins/ixdazo-proactive", false, true, null), profile);
                // A consent prompt is shown as an error notice so it does not auto-hide, and it
                // carries the terminal command the user must run.
                if (result.ConsentRequired)
                {
                    SetFeedback(
                        "Taltedex asks to confirm this one in its terminal: taltedex plugins install example-dev/ixdazo-plugins/ixdazo-proactive --enable",
                        FeedbackPlace.Setup, InfoBarSeverity.Error);
                    return;
                }
                // Failure requires both a false Ok and no installed name. A result that is not Ok
                // but still names a plugin carries on as installed.
                if (!result.Ok && result.Name is null)
                {
                    SetFeedback(result.Warnings.FirstOrDefault() ?? "Couldn’t install Proactivity.", FeedbackPlace.Setup, InfoBarSeverity.Error);
                    return;
                }
                PluginPagesService.Refresh();
                // Reloads status to learn whether the new plugin is live or needs a restart. The
                // notice is then placed in the section the resulting phase actually draws.
                await LoadStatus();
                SetFeedback($"Installed for {ProfileDisplayName()}. It starts off, so turn it on when you’re ready.",
                    phase == PhaseKind.NeedsRestart ? FeedbackPlace.Setup : FeedbackPlace.Main);
            }
            catch (Exception e)
            {
                SetFeedback(ProactivityBetaApi.ErrorWords(e, "Couldn’t install Proactivity."), FeedbackPlace.Setup, InfoBarSeverity.Error);
            }
            finally
            {
                Track("install", -1);
                OnCompletions(RequestDraw);
            }
        }

        // One field change: applied to the draft right away, then saved.
        void Edit(string key, JsonNode value, FeedbackPlace place, Func<ProactivityStatus, ProactivityStatus> apply,
            string note = null, InfoBarSeverity noteSeverity = InfoBarSeverity.Success, int debounceMs = 0)
        {
            var field = new JsonObject { [key] = value?.DeepClone() };
            EditFields(field, key, place, apply, note, noteSeverity, debounceMs);
        }

        // Same as Edit, but sends several fields in one body — used by the pace
        // picker to write all of a preset's times in one round trip.
        void EditFields(JsonObject fields, string pendingKey, FeedbackPlace place, Func<ProactivityStatus, ProactivityStatus> apply,
            string note = null, InfoBarSeverity noteSeverity = InfoBarSeverity.Success, int debounceMs = 0)
        {
            // Edits are ignored until a status has loaded. This includes the gap after a bot
            // switch, when confirmedStatus is reset to null.
            if (confirmedStatus is null || AppState.Client is not { } client) return;

            // A newer edit owns the feedback slot, so an older failure notice goes.
            if (feedback is { Severity: InfoBarSeverity.Error }) ClearFeedback();

            // The id ties this edit's draft entry to its own save response, so removals never
            // touch a newer edit for the same key.
            var id = ++editSerial;

            // A new edit for the same field replaces a pending debounced one,
            // including its not-yet-sent draft.
            if (debouncedTimers.Remove(pendingKey, out var existing))
            {
                existing.Timer.Stop();
                inFlightEdits.RemoveAll(e => e.Key == pendingKey && !e.Converged);
            }

            // Immediate sends are marked converged straight away. Debounced ones start unconverged
            // so that the next keystroke can replace them.
            inFlightEdits.Add((id, pendingKey, debounceMs == 0, apply));
            // The draft changes before anything is sent, so the control shows the new value at
            // once. A failed save later removes it again.
            RecomputeFromConfirmed();
            var asked = profile;
            OnCompletions(RequestDraw);

            // If no dispatcher is available, debounced edits are sent immediately.
            if (debounceMs > 0 && Queue() is { } queue)
            {
                // The send waits for a quiet spell; the last value wins.
                var timer = queue.CreateTimer();
                timer.Interval = TimeSpan.FromMilliseconds(debounceMs);
                timer.IsRepeating = false;
                timer.Tick += (_, _) =>
                {
                    // Removes its own entry before sending, so FlushDebounced cannot send the same
                    // value a second time.
                    debouncedTimers.Remove(pendingKey);
                    Send();
                };
                debouncedTimers[pendingKey] = (timer, Send);
                timer.Start();
            }
            else Send();

            // Checks disposed and profile before doing anything, so a timer that fires after a bot
            // switch sends nothing to the new bot.
            void Send()
            {
                if (disposed || asked != profile) return;
                // Marks this edit as sent, so a later debounced edit for the same key no longer
                // removes its draft; only the save response does.
                for (var i = 0; i < inFlightEdits.Count; i++)
                {
                    if (inFlightEdits[i].Id == id)
                        inFlightEdits[i] = (id, inFlightEdits[i].Key, true, inFlightEdits[i].Apply);
                }
                Track(pendingKey, 1);
                var previous = saveChain;
                // Chains onto the previous save. Each Run waits for the save before it, so
                // requests and responses apply in order.
                saveChain = Run();

                async Task Run()
                {
                    // The previous save's failure has already been reported by its own Run, so
                    // here it only ends the wait.
                    try { await previous; } // saves go out one at a time
                    catch (Exception) { }
                    // A save queued behind others can find the pane closed or the bot switched by
                    // the time its turn comes, and it then leaves without a request.
                    if (disposed || asked != profile)
                    {
                        Track(pendingKey, -1);
                        return;
                    }
                    var api = new ProactivityBetaApi(client.Session);
                    try
                    {
                        var next = await api.UpdateSettingsAsync(fields, asked);
                        if (disposed || asked != profile) return;
                        // The response is the full new status. Edits still pending are replayed
                        // over it, so a slower earlier response cannot wipe a later edit from the
                        // screen.
                        confirmedStatus = next;
                        inFlightEdits.RemoveAll(e => e.Id == id);
                        RecomputeFromConfirmed();
                        if (note is not null) SetFeedback(note, place, noteSeverity);
                    }
                    catch (Exception e)
                    {
                        if (disposed || asked != profile) return;
                        // Dropping only this edit rolls the draft back to what the gateway last
                        // confirmed, plus any other pending changes.
                        inFlightEdits.RemoveAll(e2 => e2.Id == id);
                        RecomputeFromConfirmed();
                        SetFeedback(ProactivityBetaApi.ErrorWords(e, "Couldn’t save that change."), place, InfoBarSeverity.Error);
                    }
                    finally
                    {
                        // Runs even on the early return above; the clamp in Track absorbs the
                        // decrement after a bot switch has already cleared the counts.
                        Track(pendingKey, -1);
                        OnCompletions(RequestDraw);
                    }
                }
            }
        }

        // Sends a pending debounced edit right now instead of waiting out its timer. Nothing
        // happens when no send is waiting for that key.
        void FlushDebounced(string key)
        {
            if (!debouncedTimers.Remove(key, out var pending)) return;
            pending.Timer.Stop();
            pending.Send();
        }

        // Starts a check-in right away, then refreshes the status.
        async Task RunCheckIn()
        {
            if (InFlight("checkin") || AppState.Client is not { } client) return;
            Track("checkin", 1);
            if (feedback is { Severity: InfoBarSeverity.Error }) ClearFeedback();
            var asked = profile;
            OnCompletions(RequestDraw);
            var api = new ProactivityBetaApi(client.Session);
            try
            {
                // A success means the check-in was started. Its progress then comes from the
                // polling that the refreshed status triggers through CheckingInNow.
                await api.CheckInAsync(asked);
                if (asked != profile) return;
                SetFeedback($"Check-in started. Look in {ProfileDisplayName()}’s chat.", FeedbackPlace.RightNow);
                try
                {
                    // The follow-up status is what starts polling. Its result is dropped if the
                    // picker moved on while it was pending.
                    var fresh = await api.StatusAsync(asked);
                    if (asked != profile) return;
                    confirmedStatus = fresh;
                    RecomputeFromConfirmed();
                }
                catch (Exception) { /* The announcement itself is the confirmation. */ }
            }
            catch (Exception e)
            {
                if (asked != profile) return;
                SetFeedback(
                    ProactivityBetaApi.ErrorWords(e, "Couldn’t start a check-in."),
                    FeedbackPlace.RightNow, InfoBarSeverity.Error);
            }
            finally
            {
                Track("checkin", -1);
                OnCompletions(RequestDraw);
            }
        }

        // Opens the main bot's chat with a prepared restart request.
        async Task OpenRestartKit()
        {
            if (InFlight("restart") || AppState.Client is not { } client) return;
            Track("restart", 1);
            ClearFeedback();
            OnCompletions(RequestDraw);
            try
            {
                // Looks for the bot flagged as default first, then for one literally named
                // "default".
                var mainBot = client.Bots?.FirstOrDefault(b => b.IsDefault)
                              ?? client.Bots?.FirstOrDefault(b => b.Name == "default");
                if (mainBot is null)
                {
                    SetFeedback("Couldn’t find your main bot to ask for a restart.", FeedbackPlace.Setup, InfoBarSeverity.Error);
                    return;
                }
                var chatId = await client.BotChatIdAsync(mainBot);
                var prompt = ProactivityBetaApi.RestartPrompt(ProfileDisplayName());
                // Navigates away to the chat with the prompt filled in. The feedback set next is
                // shown if the user returns to this pane.
                Navigator.Go(new ChatDestination(mainBot.Name, chatId, mainBot.DisplayName, prompt));
                SetFeedback($"Opened {mainBot.DisplayName}’s chat with a restart request. Click Check Again once Taltedex is back.",
                    FeedbackPlace.Setup, InfoBarSeverity.Success);
            }
            catch (Exception e)
            {
                SetFeedback(ProactivityBetaApi.ErrorWords(e, "Couldn’t open your main bot’s chat."), FeedbackPlace.Setup, InfoBarSeverity.Error);
            }
            finally
            {
                Track("restart", -1);
                OnCompletions(RequestDraw);
            }
        }

        (string Glyph, string IconBrush, string Title, string TitleBrush) HeaderMark()
        {
            return phase switch
            {
                PhaseKind.Loading => ("\uE706", "TextFillColorTertiaryBrush", "Checking…", "TextFillColorTertiaryBrush"),
                PhaseKind.NotInstalled => ("\uE706", "HQOrangeBrush", "Not installed", "TextFillColorTertiaryBrush"),
                PhaseKind.NeedsRestart => ("\uE706", "HQOrangeBrush", "Almost ready", "SystemFillColorCautionBrush"),
                PhaseKind.Failed => ("\uE706", "TextFillColorTertiaryBrush", "Can’t check right now", "SystemFillColorCriticalBrush"),
                _ when status is { } s => Beta.Headline(s) switch
                {
                    { Tone: ProactivityTone.Off } h => ("\uE706", "TextFillColorTertiaryBrush", h.Words, "TextFillColorTertiaryBrush"),
                    { Tone: ProactivityTone.Warn } h => ("\uE7BA", "SystemFillColorCautionBrush", h.Words, "SystemFillColorCautionBrush"),
                    { Tone: ProactivityTone.Quiet } h => ("\uE708", "AccentFillColorDefaultBrush", h.Words, "TextFillColorTertiaryBrush"),
                    { Tone: ProactivityTone.Busy } h => ("\uE706", "HQOrangeBrush", h.Words, "TextFillColorSecondaryBrush"),
                    var h => ("\uE706", "HQOrangeBrush", h.Words, "SystemFillColorSuccessBrush"),
                },
                _ => ("\uE706", "TextFillColorTertiaryBrush", "Checking…", "TextFillColorTertiaryBrush"),
            };
        }

        UIElement Header()
        {
            var mark = HeaderMark();
            var root = new Grid { Padding = new Thickness(14, 14, 14, 14), ColumnSpacing = 14 };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The rounded badge behind the mark. The mark is decoration: the title
            // stays readable to a reader.
            var badge = new Grid { Width = 44, Height = 44, VerticalAlignment = VerticalAlignment.Center };
            badge.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Background = Kit.B(mark.IconBrush),
                Opacity = 0.15,
            });
            badge.Children.Add(new FontIcon
            {
                Glyph = mark.Glyph, FontSize = 20, Foreground = Kit.B(mark.IconBrush),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            });
            AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
            root.Children.Add(badge);

            var copy = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            titleRow.Children.Add(new TextBlock
            {
                Text = "Proactivity", FontSize = 18, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            titleRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(7, 1, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Kit.B("SubtleFillColorSecondaryBrush"),
                Child = new TextBlock { Text = "Beta", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Kit.B("TextFillColorSecondaryBrush") },
            });
            copy.Children.Add(titleRow);
            var summaryRow = new Grid { ColumnSpacing = 6 };
            summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryRow.Children.Add(new Ellipse
            {
                Width = 8, Height = 8, Fill = Kit.B(mark.TitleBrush),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var summary = new TextBlock
            {
                Text = mark.Title, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = Kit.B(mark.TitleBrush == "SystemFillColorCautionBrush" || mark.TitleBrush == "SystemFillColorCriticalBrush"
                    ? mark.TitleBrush : "TextFillColorSecondaryBrush"),
            };
            AutomationProperties.SetAutomationId(summary, "proactivity.status");
            Grid.SetColumn(summary, 1);
            summaryRow.Children.Add(summary);
            copy.Children.Add(summaryRow);
            Grid.SetColumn(copy, 1);
            root.Children.Add(copy);

            // The picker hides with a single profile; switching throws away the
            // visible page and refetches.
            if (bots.Count > 1)
            {
                var picker = new ComboBox { MinWidth = 120, MaxWidth = 200, VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(ShapeRole.Capsule, 6)) };
                HookDropDown(picker);
                foreach (var (_, displayName) in bots) picker.Items.Add(displayName);
                // A profile missing from the list gives FindIndex −1, which is clamped to the
                // first item.
                picker.SelectedIndex = Math.Max(0, bots.FindIndex(b => b.name == profile));
                AutomationProperties.SetName(picker, "Bot");
                AutomationProperties.SetAutomationId(picker, "proactivity.bot-picker");
                picker.SelectionChanged += (_, _) =>
                {
                    // Guards against a cleared selection (−1), and against indexes beyond the list
                    // that the picker was built from.
                    if (picker.SelectedIndex < 0 || picker.SelectedIndex >= bots.Count) return;
                    var next = bots[picker.SelectedIndex].name;
                    if (next == profile) return;
                    profile = next;
                    s_lastProfile = next;
                    // Clears all per-bot state before reloading. Unsent debounced text is dropped
                    // rather than sent, and saves already queued return early because their
                    // captured profile no longer matches.
                    pendingCounts.Clear();
                    inFlightEdits.Clear();
                    foreach (var (timer, _) in debouncedTimers.Values) timer.Stop();
                    debouncedTimers.Clear();
                    StopPolling();
                    ClearFeedback();
                    status = null;
                    confirmedStatus = null;
                    _ = LoadStatus(blank: true);
                };
                Grid.SetColumn(picker, 2);
                root.Children.Add(picker);
            }
            return root;
        }

        UIElement NoticeIfPlace(FeedbackPlace place)
        {
            // Returns null when no notice exists or it belongs to a different section. Each
            // section calls this with its own place, so one notice appears in one spot.
            if (feedback is not { } fb || fb.Place != place) return null;
            var bar = new InfoBar
            {
                IsOpen = true, IsClosable = true, Message = fb.Text, Severity = fb.Severity,
            };
            AutomationProperties.SetAutomationId(bar,
                fb.Severity == InfoBarSeverity.Error ? "proactivity.error" : "proactivity.notice");
            // Closing the bar clears the stored notice, so the next redraw does not bring it back.
            bar.Closed += (_, _) => ClearFeedback();
            return bar;
        }

        UIElement PickRow(string glyph, string title, string key, string current, FeedbackPlace place,
            Func<ProactivityStatus, string, ProactivityStatus> apply, string id, bool enabled = true)
        {
            // Builds the time choices from Beta.HalfHours around the current value, each shown as
            // clock words with the raw time as its value. The 240 sets the same size as the other
            // pickers.
            return Kit.Picker(glyph, title, null,
                Beta.HalfHours(current).Select(t => (ClockWords: Beta.ClockWords(t), Value: t)).ToList(),
                current, next =>
                {
                    // Re-selecting the current time sends nothing.
                    if (next == current) return;
                    Edit(key, next, place, s => apply(s, next));
                }, id, Kit.DefaultPickerMaxWidth, enabled);
        }

        // Wraps a subpage so it re-renders on every RequestDraw through its listener. Unloading
        // removes the listener, runs the optional hook, and lets the pane dispose if nothing else
        // is showing.
        FrameworkElement EditorPage(Func<FrameworkElement> render, Action onUnload = null)
        {
            var subHost = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };

            void ApplySub()
            {
                if (disposed) return;
                UiTree.DeactivateProgressRings(subHost);
                subHost.Content = render();
            }

            subpageListeners.Add(ApplySub);
            // Renders once right away so the subpage has content before the first status change.
            ApplySub();
            subHost.Unloaded += (_, _) =>
            {
                subpageListeners.Remove(ApplySub);
                onUnload?.Invoke();
                UiTree.DeactivateProgressRings(subHost);
                MaybeDispose();
            };
            return subHost;
        }

        // Morning check-in page: the toggle, and while it's on, its time, days
        // and the quiet-morning all-clear.
        FrameworkElement SchedulePage()
        {
            // With no status, for example right after a bot switch, the page is shown empty until
            // the reload finishes.
            if (status is not { } s) return Kit.Page();
            var rows = new List<UIElement>();

            rows.Add(Kit.Section(null, null,
                Kit.Toggle("\uE706", "Morning Check-In",
                    $"One short summary in {ProfileDisplayName()}’s chat each morning.",
                    s.MorningCheckin, OnMorningCheckin, "proactivity.morning-checkin")));

            // Time, days and the all-clear toggle appear only while the morning check-in is on.
            if (s.MorningCheckin)
            {
                var factsList = new List<UIElement>
                {
                    PickRow("\uE823", "Time", "checkin_time", s.CheckinTime, FeedbackPlace.Schedule, (x, v) => x with { CheckinTime = v }, "proactivity.checkin-time"),
                    Kit.Picker("\uE787", "Days",
                        null,
                        Beta.DayChoices.Select(d => (d.Item2, d.Item1)).ToList(), s.CheckinDays,
                        next => { if (next != s.CheckinDays) Edit("checkin_days", next, FeedbackPlace.Schedule, x => x with { CheckinDays = next }); }, "proactivity.checkin-days", Kit.DefaultPickerMaxWidth),
                };
                // Shown only when the loaded status says the plugin supports a morning all-clear.
                if (s.HasMorningAllClear)
                {
                    factsList.Add(Kit.Toggle("\uE73E", "Say So on a Quiet Morning",
                        "Send a one-line all-clear when nothing needs you.", s.MorningAllClear,
                        OnMorningAllClear, "proactivity.morning-all-clear"));
                }
                rows.Add(Kit.Section("Timing", Beta.ClockZoneNote(s), factsList.ToArray()));

                // The warning depends on the draft times, so it appears or clears as soon as a
                // time or quiet-hours edit is made, before the save returns.
                if (Beta.IsInQuietHours(s.CheckinTime, s.QuietStart, s.QuietEnd))
                    rows.Add(WarningNotice($"{Beta.ClockWords(s.CheckinTime)} falls during quiet hours ({Beta.QuietHoursSummary(s)}), so it may wait until quiet hours end."));
            }

            rows.Add(NoticeIfPlace(FeedbackPlace.Schedule));

            return Kit.Page(rows.ToArray());
        }

        void OnMorningCheckin(bool on) => Edit("morning_checkin", on, FeedbackPlace.Schedule, x => x with { MorningCheckin = on });
        void OnMorningAllClear(bool on) => Edit("morning_all_clear", on, FeedbackPlace.Schedule, x => x with { MorningAllClear = on });

        FrameworkElement MorningEditorPage() => EditorPage(SchedulePage);

        FrameworkElement MiddayEditorPage()
        {
            FrameworkElement Body()
            {
                if (status is not { } s) return Kit.Page();
                var rows = new List<UIElement>();
                rows.Add(Kit.Section(null, null,
                    Kit.Toggle("\uE706", "Midday Check-In",
                        "Optional weekday pulse. Stays silent if nothing new came in since morning.",
                        s.MiddayCheckin, OnMiddayCheckin, "proactivity.midday-checkin")));
                if (s.MiddayCheckin)
                {
                    rows.Add(Kit.Section("Timing", Beta.ClockZoneNote(s),
                        PickRow("\uE823", "Time", "midday_time", s.MiddayTime, FeedbackPlace.Schedule, (x, v) => x with { MiddayTime = v }, "proactivity.midday-time"),
                        Kit.Value("Days", "Weekdays")));
                    if (Beta.IsInQuietHours(s.MiddayTime, s.QuietStart, s.QuietEnd))
                        rows.Add(WarningNotice($"{Beta.ClockWords(s.MiddayTime)} falls during quiet hours ({Beta.QuietHoursSummary(s)})."));
                }
                rows.Add(NoticeIfPlace(FeedbackPlace.Schedule));
                return Kit.Page(rows.ToArray());
            }
            return EditorPage(Body);
        }

        void OnMiddayCheckin(bool on) => Edit("midday_checkin", on, FeedbackPlace.Schedule, x => x with { MiddayCheckin = on });

        void OnScoutTools(bool on) => Edit("scout_tools_enabled", on, FeedbackPlace.Sources, x => x with { ScoutToolsEnabled = on });

        FrameworkElement SourcesEditorPage()
        {
            FrameworkElement Body()
            {
                if (status is not { } s) return Kit.Page();
                var rows = new List<UIElement>
                {
                    Kit.Toggle("\uE8BD", "Your 1:1 Chats",
                        $"Private chats with {ProfileDisplayName()}. Never group chats, scheduled jobs, or helper agents.",
                        s.ScanRecentChats, OnSourceChats, "proactivity.source-chats"),
                    Kit.Toggle("\uE71D", "Connected Apps",
                        $"Calendar, email, docs, and chat apps connected to {ProfileDisplayName()}. Enables Daytime Looks.",
                        s.ScoutToolsEnabled, OnScoutTools, "proactivity.source-apps"),
                };
                // The other-bots source is offered only on the default profile, and only when the
                // status reports support for it.
                if (SelectedIsDefaultProfile() && s.HasWatchAllBots)
                {
                    rows.Add(Kit.Toggle("\uE716", "Your Other Bots",
                        "Summarizes unanswered updates from your other bots so you hear everything in one place.",
                        s.WatchAllBots, OnWatchAllBots, "proactivity.source-bots"));
                }
                return Kit.Page(
                    Kit.Section("Sources",
                        "Read-only, always. Nothing is sent, booked, paid, posted or deleted without you.",
                        rows.ToArray()),
                    NoticeIfPlace(FeedbackPlace.Sources));
            }
            return EditorPage(Body);
        }

        void OnSourceChats(bool on) => Edit("scan_recent_chats", on, FeedbackPlace.Sources, x => x with { ScanRecentChats = on });
        void OnWatchAllBots(bool on) => Edit("watch_all_bots", on, FeedbackPlace.Sources, x => x with { WatchAllBots = on });

        FrameworkElement QuietHoursEditorPage()
        {
            return EditorPage(() =>
            {
                if (status is not { } s) return Kit.Page();
                var rows = new List<UIElement>
                {
                    Kit.Section("Quiet Window", "Nothing is sent during quiet hours. Anything found waits until quiet hours end. " + Beta.ClockZoneNote(s),
                        PickRow("\uE708", "Quiet From", "quiet_start", s.QuietStart, FeedbackPlace.Schedule, (x, v) => x with { QuietStart = v }, "proactivity.quiet-start"),
                        PickRow("\uE706", "Quiet Until", "quiet_end", s.QuietEnd, FeedbackPlace.Schedule, (x, v) => x with { QuietEnd = v }, "proactivity.quiet-end")),
                };
                if (s.QuietHoursActive)
                    rows.Add(new InfoBar { IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational, Message = $"Quiet hours are active right now until {Beta.ClockWords(s.QuietEnd)}." });
                // WarningNotice returns null for a blank note, so the bar appears only when Beta
                // reports an overlap.
                rows.Add(WarningNotice(Beta.QuietOverlapNote(s)));
                rows.Add(NoticeIfPlace(FeedbackPlace.Schedule));
                return Kit.Page(rows.ToArray());
            });
        }

        FrameworkElement DeliveryEditorPage()
        {
            FrameworkElement Body()
            {
                if (status is not { } s) return Kit.Page();
                var places = Beta.PlaceChoices(ProfileDisplayName())
                    .Select(c => OptionCard(c, string.Equals(s.FindsGoTo, c.Value, StringComparison.OrdinalIgnoreCase),
                        () => Edit("finds_go_to", c.Value, FeedbackPlace.Delivery,
                            x => x with { FindsGoTo = c.Value, InboxGoesTo = c.Value, InboxToChat = c.Value == "chat" }),
                        "proactivity.place." + c.Value))
                    .ToArray();
                var rows = new List<UIElement> { Kit.Section("Delivery", null, places) };
                // The lookup option applies only when finds are delivered to chat.
                if (string.Equals(s.FindsGoTo, "chat", StringComparison.OrdinalIgnoreCase))
                {
                    rows.Add(Kit.Section("Before Messaging", null,
                        Kit.Toggle("\uE721", "Look Into It First",
                            "Before messaging about something urgent, does a quick read-only lookup first.",
                            s.ChatLookup, OnChatLookup, "proactivity.chat-lookup")));
                }
                rows.Add(NoticeIfPlace(FeedbackPlace.Delivery));
                return Kit.Page(rows.ToArray());
            }
            return EditorPage(Body);
        }

        void OnChatLookup(bool on) => Edit("chat_lookup", on, FeedbackPlace.Delivery, x => x with { ChatLookup = on });

        // The notes page isn't redrawn on status changes, so typing is never lost;
        // its edits save after a pause and flush when the page closes.
        FrameworkElement GuidanceEditorPage()
        {
            // Both boxes take their text once from the status at build time and are never rebuilt,
            // so a redraw cannot reset the caret or lose unsaved typing.
            var focusBox = new TextBox
            {
                PlaceholderText = "Replies I owe people, anything with a date this week.",
                AcceptsReturn = true, Text = status?.FocusNote ?? "", TextWrapping = TextWrapping.Wrap, MinHeight = 76,
            };
            AutomationProperties.SetName(focusBox, "Watch for");
            AutomationProperties.SetAutomationId(focusBox, "proactivity.focus-note");
            focusBox.TextChanged += (_, _) =>
            {
                var trimmed = focusBox.Text.Trim();
                // The comparison uses the draft, which already holds the last typed value. Adding
                // only trailing spaces, as in "bills" to "bills ", trims to the same text and
                // sends nothing.
                if (trimmed != (status?.FocusNote ?? ""))
                    Edit("focus_note", trimmed, FeedbackPlace.Guidance, x => x with { FocusNote = trimmed }, "Saved.", debounceMs: 800);
            };
            var skipBox = new TextBox
            {
                PlaceholderText = "Family plans, passing ideas, routine updates.",
                AcceptsReturn = true, Text = status?.SkipNote ?? "", TextWrapping = TextWrapping.Wrap, MinHeight = 76,
            };
            AutomationProperties.SetName(skipBox, "Leave alone");
            AutomationProperties.SetAutomationId(skipBox, "proactivity.skip-note");
            skipBox.TextChanged += (_, _) =>
            {
                var trimmed = skipBox.Text.Trim();
                if (trimmed != (status?.SkipNote ?? ""))
                    Edit("skip_note", trimmed, FeedbackPlace.Guidance, x => x with { SkipNote = trimmed }, "Saved.", debounceMs: 800);
            };

            var focusPanel = new StackPanel { Padding = new Thickness(14, 12, 14, 12), Spacing = 6 };
            focusPanel.Children.Add(focusBox);
            focusPanel.Children.Add(StarterRow(Beta.WatchForStarters, focusBox, "focus_note", (x, v) => x with { FocusNote = v }));
            var skipPanel = new StackPanel { Padding = new Thickness(14, 12, 14, 12), Spacing = 6 };
            skipPanel.Children.Add(skipBox);
            skipPanel.Children.Add(StarterRow(Beta.LeaveAloneStarters, skipBox, "skip_note", (x, v) => x with { SkipNote = v }));

            // Counts as an open subpage so the pane stays alive while it shows.
            Action keepAlive = () => { };
            subpageListeners.Add(keepAlive);
            var guidancePage = Kit.Page(
                Kit.Section("Watch For", $"In your own words, what {ProfileDisplayName()} should look out for.", focusPanel),
                Kit.Section("Leave Alone", $"What {ProfileDisplayName()} should never bring up. Changes save automatically.", skipPanel));
            guidancePage.Unloaded += (_, _) =>
            {
                // Flushing comes before MaybeDispose, so each Send still sees disposed as false
                // and the last typing is saved.
                FlushDebounced("focus_note");
                FlushDebounced("skip_note");
                subpageListeners.Remove(keepAlive);
                MaybeDispose();
            };
            return guidancePage;
        }

        // Each starter button appends its phrase through Beta.AppendStarter to whatever is in the
        // box.
        StackPanel StarterRow(IReadOnlyList<string> starters, TextBox target, string key,
            Func<ProactivityStatus, string, ProactivityStatus> apply)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(0, 4, 0, 0) };
            foreach (var starter in starters)
            {
                var button = Kit.Push("+ " + starter, () =>
                {
                    var next = Beta.AppendStarter(starter, target.Text);
                    // Puts the combined text in the box so the user sees it.
                    target.Text = next;
                    // Saves without a pause and shows a "Saved." notice when the gateway confirms.
                    Edit(key, next, FeedbackPlace.Guidance, x => apply(x, next), "Saved.");
                });
                row.Children.Add(button);
            }
            return row;
        }

        FrameworkElement HowItSpeaksUpEditorPage()
        {
            FrameworkElement Body()
            {
                if (status is not { } s) return Kit.Page();
                var rows = new List<UIElement>
                {
                    Kit.Section("Mode", null,
                        Beta.ModeChoices.Select(c => OptionCard(c, string.Equals(s.AutonomyMode, c.Value, StringComparison.OrdinalIgnoreCase),
                            () => Edit("autonomy_mode", c.Value, FeedbackPlace.Behavior, x => x with { AutonomyMode = c.Value }),
                            "proactivity.mode." + c.Value))
                        .ToArray()),
                };
                // Shown only when the status reports support for in-turn checks.
                if (s.HasInTurnEnabled)
                {
                    rows.Add(Kit.Section("In Chats", null,
                        Kit.Toggle("\uE945", "Go One Step Further in Chats",
                            "Does the one obvious read-only check in your reply instead of only suggesting it.",
                            s.InTurnEnabled, OnInTurn, "proactivity.in-turn")));
                }
                rows.Add(NoticeIfPlace(FeedbackPlace.Behavior));
                return Kit.Page(rows.ToArray());
            }
            return EditorPage(Body);
        }

        void OnInTurn(bool on) => Edit("in_turn_enabled", on, FeedbackPlace.Behavior, x => x with { InTurnEnabled = on });

        UIElement OpenPageRow(ProactivityStatus s, string noteOverride = null)
        {
            // Uses the plugin's own page for this bot when it is registered, otherwise Beta's
            // fallback page. Plugin page changes trigger a redraw that updates the target.
            var target = PluginPagesService.PageFor("ixdazo-proactive", profile)
                         ?? Beta.FallbackPage;
            var note = noteOverride ?? "Open items, cards & history";
            return RowButton(GOpenPage, "Open Proactivity Dashboard", note, null,
                () => PluginPagesService.Open(target, profile), "proactivity.open-page");
        }

        // Rebuilds the entire page on each call. Controls are not kept between redraws, so any
        // state a control needs must come from the status, the flags or the in-flight counts.
        void Draw()
        {
            var v = new List<UIElement>();

            switch (phase)
            {
                case PhaseKind.Loading:
                    v.Add(Kit.Section(null, null, Header()));
                    var loading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(14, 12, 14, 12) };
                    loading.Children.Add(new ProgressRing { IsActive = true, Width = 18, Height = 18 });
                    loading.Children.Add(new TextBlock { Text = "Checking Proactivity…", VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.B("TextFillColorSecondaryBrush") });
                    AutomationProperties.SetAutomationId(loading, "proactivity.loading");
                    v.Add(Kit.Section(null, null, loading));
                    break;

                case PhaseKind.NotInstalled:
                    v.Add(Kit.Section(null, null, Header()));
                    v.Add(Kit.Section("What It Does", null,
                        Kit.Row("\uE9D5", "Keeps track", "Notices what’s left open in your chats, like a reply you promised or a date to keep."),
                        Kit.Row("\uE706", "Morning check-ins", $"One calm message in {ProfileDisplayName()}’s chat each morning with what needs you."),
                        Kit.Row("\uE83D", "Read-only, always", "It only reads and tells you. Nothing is sent, booked, paid, posted or deleted without you.")));
                    // The in-flight count disables the button and changes its label while an
                    // install runs. It updates when the install calls RequestDraw.
                    var installing = InFlight("install");
                    var installButton = new Button
                    {
                        Content = installing ? "Installing…" : $"Install for {ProfileDisplayName()}",
                        Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Padding = new Thickness(16, 8, 16, 8), IsEnabled = !installing,
                        CornerRadius = new CornerRadius(ThemeService.State.ShapeRadius(ShapeRole.Capsule, 6)),
                    };
                    installButton.Click += (_, _) => _ = Install();
                    AutomationProperties.SetAutomationId(installButton, "proactivity.install");
                    var installPanel = new StackPanel { Spacing = 6 };
                    installPanel.Children.Add(installButton);
                    installPanel.Children.Add(Kit.Footer("Starts off by default. You choose when to turn it on."));
                    v.Add(installPanel);
                    v.Add(NoticeIfPlace(FeedbackPlace.Setup));
                    break;

                case PhaseKind.NeedsRestart:
                    v.Add(Kit.Section(null, null, Header()));
                    var detailBox = new StackPanel { Spacing = 4, Padding = new Thickness(14, 12, 14, 12) };
                    detailBox.Children.Add(new TextBlock { Text = "Taltedex needs a restart to finish installing.", FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });
                    var kitPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(14, 4, 14, 12) };
                    // The restart button reads the default bot's display name from the client, not
                    // the selected profile.
                    var restart = Kit.Push($"Ask {MainBotName()} to Restart Taltedex", () => _ = OpenRestartKit());
                    restart.IsEnabled = !InFlight("restart");
                    AutomationProperties.SetAutomationId(restart, "proactivity.ask-restart");
                    // Check Again refetches without blanking, so the restart notice stays on
                    // screen during the request.
                    var recheck = Kit.Push("Check Again", () => _ = LoadStatus());
                    AutomationProperties.SetAutomationId(recheck, "proactivity.check-again");
                    kitPanel.Children.Add(restart);
                    kitPanel.Children.Add(recheck);
                    v.Add(Kit.Section(null, null, detailBox, kitPanel));
                    v.Add(NoticeIfPlace(FeedbackPlace.Setup));
                    break;

                case PhaseKind.Failed:
                    v.Add(Kit.Section(null, null, Header()));
                    var failBox = new StackPanel { Spacing = 12, Padding = new Thickness(14, 18, 14, 18), HorizontalAlignment = HorizontalAlignment.Center };
                    failBox.Children.Add(new TextBlock { Text = failedMessage ?? "Couldn’t reach Taltedex.", TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Kit.B("TextFillColorSecondaryBrush") });
                    var retryButton = Kit.Push("Try Again", () => _ = LoadStatus());
                    retryButton.HorizontalAlignment = HorizontalAlignment.Center;
                    AutomationProperties.SetAutomationId(retryButton, "proactivity.retry");
                    failBox.Children.Add(retryButton);
                    v.Add(Kit.Section(null, null, failBox));
                    break;

                case PhaseKind.Ready:
                    // Ready with no status draws nothing but the footer is skipped too, leaving an
                    // empty page until the status arrives.
                    if (status is not { } s) break;
                    // Schedule trouble is reported only while the feature is on.
                    var schedulingTrouble = s.Enabled && Beta.ScheduleTrouble(s);
                    string stateCopy = schedulingTrouble
                        ? "Taltedex couldn’t set its timer for a scheduled check-in. Check In Now still works."
                        : !s.Enabled
                            ? "It only reads and tells you. Nothing is sent, booked, paid, posted or deleted without you."
                            : null;
                    v.Add(Kit.Section(null, stateCopy,
                        Header(),
                        Kit.Toggle("\uE706", $"On for {ProfileDisplayName()}", s.Enabled ? null : "Turn on to track open items and check in.",
                            s.Enabled, on => Edit("enabled", on, FeedbackPlace.Main, x => x with { Enabled = on }, on ? $"On for {ProfileDisplayName()}." : $"Off for {ProfileDisplayName()}.",
                                on ? InfoBarSeverity.Success : InfoBarSeverity.Informational), "proactivity.enable-toggle")));
                    v.Add(NoticeIfPlace(FeedbackPlace.Main));

                    if (!s.Enabled)
                    {
                        v.Add(Kit.Section("What It Does", null,
                            Kit.Row("\uE9D5", "Keeps track", "Notices what’s left open in your chats, like a reply you promised or a date to keep."),
                            Kit.Row("\uE706", "Morning check-ins", $"One calm message in {ProfileDisplayName()}’s chat each morning with what needs you."),
                            Kit.Row("\uE83D", "Read-only, always", "It only reads and tells you. Nothing is sent, booked, paid, posted or deleted without you.")));
                        v.Add(Kit.Section(null, null, OpenPageRow(s, "View past items and check-in history")));
                    }
                    else
                    {
                        // The button is busy if this pane started a check-in or the server reports
                        // one running, so a check-in started elsewhere also disables it.
                        var checkingIn = InFlight("checkin") || s.CheckingInNow;
                        var checkButton = Kit.Push(checkingIn ? "Checking In…" : "Check In Now", () => _ = RunCheckIn());
                        checkButton.IsEnabled = !checkingIn;
                        AutomationProperties.SetAutomationId(checkButton, "proactivity.checkin-now");
                        v.Add(Kit.Section("Today", null,
                            TodayStats(s),
                            Kit.Row("\uE945", checkingIn ? "Checking In…" : "Check In Now", $"Post a check-in in {ProfileDisplayName()}’s chat right away", SpinPanel(checkButton, checkingIn), "proactivity.checkin-now.row"),
                            OpenPageRow(s)));
                        v.Add(NoticeIfPlace(FeedbackPlace.RightNow));

                        var rows = new List<UIElement>();
                        var morningInQuiet = s.MorningCheckin && Beta.IsInQuietHours(s.CheckinTime, s.QuietStart, s.QuietEnd);
                        var middayInQuiet = s.MiddayCheckin && Beta.IsInQuietHours(s.MiddayTime, s.QuietStart, s.QuietEnd);

                        // Scheduling rows appear only when the status reports scheduling settings.
                        // Quiet hours are always listed.
                        if (s.HasScheduleSettings)
                        {
                            if (s.IsObserveOnly)
                            {
                                // Resuming sets the mode to "prep", which ends Keep Track Only and
                                // brings the normal scheduling rows back.
                                var resume = Kit.Push("Resume Scheduled Check-Ins", () => Edit("autonomy_mode", "prep", FeedbackPlace.Schedule,
                                    x => x with { AutonomyMode = "prep" }, "Scheduled check-ins resumed."));
                                resume.IsEnabled = !InFlight("autonomy_mode");
                                AutomationProperties.SetAutomationId(resume, "proactivity.resume-checkins");
                                rows.Add(Kit.Row("\uE769", "Check-Ins Are Paused", "How It Speaks Up is set to Keep Track Only.", SpinPanel(resume, InFlight("autonomy_mode")), "proactivity.observe-notice"));
                            }
                            else
                            {
                                var pace = Beta.PaceFor(s);
                                // Custom joins the choices only when the current times match no
                                // preset, so the picker can show the current value. Picking it
                                // again does nothing because it equals the current pace.
                                var paceChoices = (pace == ProactivityPace.Custom
                                    ? Beta.PacePresets.Concat(new[] { ProactivityPace.Custom })
                                    : Beta.PacePresets).Select(p => (Beta.PaceTitle(p), p)).ToList();
                                rows.Add(Kit.Picker("\uE945", "Pace", "Sets the times below", paceChoices, pace,
                                    next =>
                                    {
                                        if (next == pace) return;
                                        // A pace with no field set sends nothing.
                                        if (Beta.PaceFields(next) is not { } fields) return;
                                        // All of a preset's times go in one request under the
                                        // "pace" key, and Beta.ApplyPace applies them to the draft
                                        // together.
                                        EditFields(fields, "pace", FeedbackPlace.Schedule, x => Beta.ApplyPace(x, next), $"Pace set to {Beta.PaceTitle(next)}.");
                                    }, "proactivity.pace", Kit.DefaultPickerMaxWidth));
                                rows.Add(RowButton("\uE706", "Morning Check-In", null, Beta.MorningSummary(s),
                                    () => PushSubpage("Morning Check-In", MorningEditorPage), "proactivity.morning-row", morningInQuiet));
                                rows.Add(RowButton(GClock, "Midday Check-In", null, Beta.MiddaySummary(s),
                                    () => PushSubpage("Midday Check-In", MiddayEditorPage), "proactivity.midday-row", middayInQuiet));
                                // Without connected apps, daytime looks cannot run, so the row
                                // sends the user to the sources page instead of showing a picker.
                                if (!s.ScoutToolsEnabled)
                                {
                                    rows.Add(RowButton(GLooks, "Daytime Looks", "Needs Connected Apps", "Off",
                                        () => PushSubpage("What It May Read", SourcesEditorPage), "proactivity.daytime-looks"));
                                }
                                else
                                {
                                    rows.Add(Kit.Picker("\uE890", "Daytime Looks", "Between check-ins",
                                        Beta.LookChoices.Select(l => (l.Item2, l.Item1)).ToList(), s.LiveRadarHours,
                                        next => { if (next != s.LiveRadarHours) Edit("live_radar_hours", next, FeedbackPlace.Schedule, x => x with { LiveRadarHours = next }); }, "proactivity.daytime-looks", Kit.DefaultPickerMaxWidth));
                                }
                            }
                        }

                        rows.Add(RowButton(GQuiet, "Quiet Hours",
                            s.QuietHoursActive ? $"Active until {Beta.ClockWords(s.QuietEnd)}" : null,
                            Beta.QuietHoursSummary(s),
                            () => PushSubpage("Quiet Hours", QuietHoursEditorPage),
                            "proactivity.quiet-hours-row", (morningInQuiet || middayInQuiet) && !s.IsObserveOnly));
                        v.Add(Kit.Section("When It Checks In", s.HasScheduleSettings && !s.IsObserveOnly
                                ? Beta.ClockZoneNote(s) + " Nothing arrives during quiet hours."
                                : "Nothing arrives during quiet hours.", rows.ToArray()));
                        v.Add(WarningNotice(Beta.QuietOverlapNote(s)));
                        v.Add(NoticeIfPlace(FeedbackPlace.Schedule));

                        var limitRows = new List<UIElement>
                        {
                            RowButton(GSliders, "How It Speaks Up", null, Beta.ModeShortWords(s.AutonomyMode),
                                () => PushSubpage("How It Speaks Up", HowItSpeaksUpEditorPage),
                                "proactivity.behavior-row"),
                        };
                        if (s.HasFindsGoTo)
                        {
                            limitRows.Add(RowButton(GMessage, "Where It Tells You", null,
                                Beta.PlaceWords(s.FindsGoTo, ProfileDisplayName()),
                                () => PushSubpage("Where It Tells You", DeliveryEditorPage),
                                "proactivity.delivery-row"));
                        }
                        if (s.HasScheduleSettings)
                        {
                            // The box limits values to 0 through 10, and the handler below
                            // enforces the same range on typed values.
                            var messages = new NumberBox
                            {
                                Minimum = 0, Maximum = 10, Value = s.MessagesLimit24h, Width = 96,
                                SmallChange = 1, LargeChange = 1,
                                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                            };
                            AutomationProperties.SetName(messages, "Extra Messages");
                            AutomationProperties.SetAutomationId(messages, "proactivity.messages-a-day");
                            messages.ValueChanged += (_, e) =>
                            {
                                // Clearing the box gives NaN. The saved value is put back, which
                                // raises this handler again with a value equal to the status, so
                                // that second call stops at the equality check.
                                if (double.IsNaN(e.NewValue)) { messages.Value = s.MessagesLimit24h; return; }
                                // Typed values are rounded and clamped: 3.6 becomes 4, and 12
                                // becomes 10.
                                var next = (int)System.Math.Clamp(System.Math.Round(e.NewValue), 0, 10);
                                if (next == s.MessagesLimit24h) return;
                                // A 400 ms debounce lets quick spin clicks collapse into one save
                                // of the final value.
                                Edit("daily_message_budget", next, FeedbackPlace.Limits, x => x with { MessagesLimit24h = next },
                                    debounceMs: 400);
                            };
                            limitRows.Add(Kit.Row("\uE8BD", "Extra Messages", "Urgent nudges per day", SpinPanel(messages, InFlight("daily_message_budget")), "proactivity.messages-a-day.row"));
                        }
                        v.Add(Kit.Section("How It Reaches You", s.HasScheduleSettings ? "Scheduled check-ins don’t count toward Extra Messages." : null, limitRows.ToArray()));
                        v.Add(NoticeIfPlace(FeedbackPlace.Limits));

                        // The section appears only if at least one of its rows is supported.
                        if (s.HasSourcesSettings || s.HasGuidanceNotes)
                        {
                            var watchRows = new List<UIElement>();
                            if (s.HasSourcesSettings)
                            {
                                watchRows.Add(RowButton(GSearch, "What It May Read", Beta.SourcesList(s, SelectedIsDefaultProfile()),
                                    Beta.SourcesSummary(s, SelectedIsDefaultProfile()),
                                    () => PushSubpage("What It May Read", SourcesEditorPage),
                                    "proactivity.sources-row"));
                            }
                            if (s.HasGuidanceNotes)
                            {
                                watchRows.Add(RowButton(GTrack, "Watch For & Leave Alone",
                                    Beta.GuidanceSubtitle(s, ProfileDisplayName()), null,
                                    () => PushSubpage("Watch For & Leave Alone", GuidanceEditorPage),
                                    "proactivity.guidance-row"));
                            }
                            v.Add(Kit.Section("What It Watches",
                                "Read-only, always. Nothing is sent, booked, paid, posted or deleted without you.",
                                watchRows.ToArray()));
                        }
                    }

                    // The plugin's version and bot, for support.
                    var foot = Kit.Footer($"Proactivity (Beta) {s.Version} · for {ProfileDisplayName()}");
                    foot.HorizontalAlignment = HorizontalAlignment.Center;
                    AutomationProperties.SetAutomationId(foot, "proactivity.version");
                    v.Add(foot);
                    break;
            }

            ApplyContent(Kit.Page(v.ToArray()));
        }

        // Plugin pages can appear after the preload in LoadStatus, and a redraw picks up the
        // dashboard link for this bot.
        void OnPluginsChanged() => OnCompletions(RequestDraw);

        // The main host unloading alone does not dispose the pane while a subpage still shows.
        host.Unloaded += (_, _) =>
        {
            mainAttached = false;
            UiTree.DeactivateProgressRings(host);
            MaybeDispose();
        };
        PluginPagesService.Changed += OnPluginsChanged;
        // The first Draw shows the loading layout so the host has content before the fetch
        // returns; the blank load then replaces it.
        Draw();
        _ = LoadStatus(blank: true);
        return host;
    }

    /// <summary>
    /// Hidden bots are left out. An empty or missing list becomes a single default entry, so
    /// callers always get at least one choice.
    /// </summary>
    private static List<(string name, string displayName)> BotChoices()
    {
        var choices = AppState.Client?.Bots?
                          .Where(b => !b.Hidden)
                          .Select(b => (name: b.Name, displayName: b.DisplayName))
                          .ToList()
                      ?? new List<(string name, string displayName)>();
        if (choices.Count <= 0)
            return new List<(string name, string displayName)> { ("default", "Taltedex") };
        return choices;
    }

    private static string MainBotName()
    {
        var name = AppState.Client?.Bots?.FirstOrDefault(b => b.IsDefault)?.DisplayName;
        return string.IsNullOrEmpty(name) ? "Your Main Bot" : name;
    }

    /// <summary>
    /// Returns null for a blank message, so callers can add its result unconditionally.
    /// </summary>
    private static UIElement WarningNotice(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        return new InfoBar { IsOpen = true, IsClosable = false, Message = message, Severity = InfoBarSeverity.Warning };
    }

    /// <summary>
    /// Puts a control and, only while busy, a small spinner in the next column. Each redraw builds
    /// it fresh from the current busy state.
    /// </summary>
    private static Grid SpinPanel(UIElement control, bool busy)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (control is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(control);
        if (busy)
        {
            var ring = new ProgressRing { IsActive = true, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(ring, 1);
            grid.Children.Add(ring);
        }
        return grid;
    }

    /// <summary>
    /// A flat, full-width button around a Kit row with the optional value and a trailing glyph. The
    /// accessible name joins the title and value, for example "Quiet Hours, " followed by the value
    /// text.
    /// </summary>
    private static Button RowButton(string glyph, string title, string note, string value, Action open, string id, bool warnValue = false)
    {
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (!string.IsNullOrWhiteSpace(value))
        {
            trailing.Children.Add(new TextBlock
            {
                Text = value, MaxWidth = 240, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Kit.B(warnValue ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        trailing.Children.Add(new FontIcon
        {
            Glyph = "\uE76C", FontSize = 11, Foreground = Kit.B("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var button = new Button
        {
            Content = Kit.Row(glyph, title, note, trailing, id),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Tag = id,
        };
        AutomationProperties.SetName(button, string.IsNullOrWhiteSpace(value) ? title : title + ", " + value);
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => open();
        return button;
    }

    private static UIElement OptionCard(ProactivityChoice choice, bool selected, Action pick, string id)
    {
        // The group name comes from the id's second dot-separated part, so
        // "proactivity.place.chat" joins "proactivity.radio.place" and mode cards form a separate
        // group. The id must contain at least one dot, or Split(...)[1] throws.
        var radio = new RadioButton
        {
            IsChecked = selected,
            GroupName = "proactivity.radio." + id.Split('.')[1],
            MinWidth = 0,
            Padding = new Thickness(8, 2, 0, 2),
            Content = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = choice.Title, Foreground = Kit.B("TextFillColorPrimaryBrush"), TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = choice.Detail, FontSize = 12, Foreground = Kit.B("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap },
                },
            },
        };
        AutomationProperties.SetName(radio, choice.Title);
        AutomationProperties.SetAutomationId(radio, id);
        radio.Checked += (_, _) =>
        {
            // A card that was already selected when built does nothing on Checked, so an already
            // selected card sends no save.
            if (!selected) pick();
        };
        return new Border { Padding = new Thickness(14, 8, 14, 8), Child = radio };
    }

    /// <summary>
    /// Three stats in columns 0, 2 and 4, with dividers in columns 1 and 3, followed by a line of
    /// last-look facts.
    /// </summary>
    private static UIElement TodayStats(ProactivityStatus s)
    {
        var panel = new StackPanel { Padding = new Thickness(14, 12, 14, 12), Spacing = 10 };
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var waiting = Stat(s.Waiting == 0 ? "0" : s.Waiting.ToString(), "Waiting",
            s.Waiting > 0 ? "HQOrangeBrush" : "TextFillColorPrimaryBrush", "proactivity.waiting");
        var openItems = Stat(s.OpenLoops.ToString(), "Open Items", "TextFillColorPrimaryBrush", "proactivity.open-items");
        // The label follows whether inbox items go to chat, so it switches as soon as the delivery
        // draft changes.
        var messagesToday = Stat(Beta.MessagesTodayWords(s), s.InboxToChat ? "Sent Today" : "Ideas Today",
            "TextFillColorPrimaryBrush", "proactivity.messages-today");
        grid.Children.Add(waiting);
        var firstDivider = StatDivider();
        Grid.SetColumn(firstDivider, 1);
        grid.Children.Add(firstDivider);
        Grid.SetColumn(openItems, 2);
        grid.Children.Add(openItems);
        var secondDivider = StatDivider();
        Grid.SetColumn(secondDivider, 3);
        grid.Children.Add(secondDivider);
        Grid.SetColumn(messagesToday, 4);
        grid.Children.Add(messagesToday);
        panel.Children.Add(grid);

        // The line always starts with the last-look time. The snooze count and summary are added
        // only when present, joined like "Last looked … · 2 snoozed · summary".
        var facts = new List<string> { "Last looked " + Beta.LastLookedWords(s.LastCheckAt) };
        if (s.SnoozedLoops > 0) facts.Add($"{s.SnoozedLoops} snoozed");
        if (!string.IsNullOrWhiteSpace(s.LastCheckSummary)) facts.Add(s.LastCheckSummary);

        var lastLookedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        lastLookedRow.Children.Add(new FontIcon
        {
            Glyph = "\uE823", FontSize = 11, Foreground = Kit.B("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var lastLooked = new TextBlock
        {
            Text = string.Join(" · ", facts), FontSize = 12,
            Foreground = Kit.B("TextFillColorSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        AutomationProperties.SetAutomationId(lastLooked, "proactivity.last-looked");
        lastLookedRow.Children.Add(lastLooked);
        panel.Children.Add(lastLookedRow);
        return panel;
    }

    private static FrameworkElement Stat(string value, string label, string valueBrush, string id)
    {
        var stack = new StackPanel { Spacing = 2 };
        var valueText = new TextBlock { Text = value, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Kit.B(valueBrush) };
        AutomationProperties.SetAutomationId(valueText, id);
        stack.Children.Add(valueText);
        stack.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = Kit.B("TextFillColorSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return stack;
    }

    private static FrameworkElement StatDivider() =>
        new Border
        {
            Width = 1, Height = 28, VerticalAlignment = VerticalAlignment.Center,
            Background = Kit.B("DividerStrokeColorDefaultBrush"),
        };

    /// <summary>
    /// Names the section where the single current notice is drawn. Each layout calls NoticeIfPlace
    /// for the places it shows, so a notice for a place the current layout lacks stays hidden.
    /// </summary>
    private enum FeedbackPlace
    {
        Setup = 0,
        Main = 1,
        RightNow = 2,
        Schedule = 3,
        Limits = 4,
        Sources = 5,
        Delivery = 6,
        Guidance = 7,
        Behavior = 8,
    }

    /// <summary>
    /// The outcome of the last status load. Draw switches on it, and only Ready shows settings.
    /// </summary>
    private enum PhaseKind
    {
        Loading = 0,
        NotInstalled = 1,
        NeedsRestart = 2,
        Ready = 3,
        Failed = 4,
    }
}
