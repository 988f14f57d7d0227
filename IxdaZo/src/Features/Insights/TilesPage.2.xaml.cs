/*
 * Builds the items of a tile's "updates" submenu each time it is filled, from the scheduled job
 * that the updates service finds for the pin. The submenu ends in one of three states: the job
 * couldn't be read, no job exists (offering to attach one or saying none does), or a job exists.
 * For a job it shows a model picker, a health block, a frequency radio group, run-now and
 * pause/resume. Job-changing actions hand a prompt for the bot to CheckTile, and they are disabled
 * when the gateway is read-only. After every await the method stops if the app is shutting down or
 * _life has been cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using IxdaZo.Dialogs;
using IxdaZo.Features.Api;
using IxdaZo.Features.Chat;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Skills;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.Toast;
using Taltedex.Core.Gateway;
using Taltedex.Core.Model;
using Taltedex.Core.Util;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    private static class DialogHooks
    {
        public static Func<Microsoft.UI.Xaml.Controls.ContentDialog, Task<Microsoft.UI.Xaml.Controls.ContentDialogResult>> ShowAsync;
    }

    private async Task FillUpdatesMenuAsync(TilePin pin, MenuFlyoutSubItem sub)
    {
        // Returns before touching the submenu when there is no updates service or client, so the
        // submenu keeps whatever items it had.
        if (_updates is null || _client is null || AppShutdown.Stopping) return;
        // The fields are copied into locals so that the code after the awaits keeps using the
        // instances it started with, even if the fields change meanwhile.
        var updates = _updates;
        var client = _client;
        var key = client.AccountId;
        // connected gates every item that would change the job; when it is false those items still
        // show but are disabled.
        bool connected = !ReadOnlyGateway;
        TileCronJob job = null;
        bool ok = false;
        // An exception from the lookup returns silently and leaves the old items. A lookup that
        // completes with ok false instead renders the "Couldn’t Read Updates" state below.
        try
        {
            (job, ok) = await updates.LookupAsync(pin);
        }
        catch (Exception) { return; }
        // Re-checked because the await may have finished after the page was torn down.
        if (AppShutdown.Stopping || _life is null) return;
        // The bot is matched to the pin's profile without regard to case. modelDisplay stays null
        // when there is no bot or its model is empty.
        var bot = _bots.FirstOrDefault(b => string.Equals(b.Id, pin.Profile, StringComparison.OrdinalIgnoreCase));
        var botName = BotName(pin.Profile);
        string modelDisplay = bot?.Model is { Length: > 0 } m ? ModelNames.DisplayModelName(m) : null;
        TileModelPick modelOverride = null;
        TileModelPick agentDefault = null;
        var short_ = new List<TileModelPick>();
        // Model settings and the shortlist are loaded only for jobs that aren't script-only, since
        // only those get a model picker.
        if (ok && job is not null && !TileModels.IsScriptOnly(job))
        {
            var settings = new TileModelSettings(key, TileModelPrefs);
            modelOverride = settings.Override(job.Key);
            agentDefault = settings.DefaultModel;
            // The reconcile is started without being awaited, so the menu never waits on it.
            if (connected) _ = TileModelSync.Shared.ReconcileAsync(job, key, TileModelPrefs, updates);
            modelDisplay = await TileModelSync.Shared.BotModelAsync(pin.Profile, modelDisplay, key, client.Session);
            short_ = await TileModelSync.Shared.ShortListAsync(key, pin.Profile, ComposerServices.Store, client.Session, modelOverride);
            if (AppShutdown.Stopping || _life is null) return;
        }
        // Only COM and invalid-operation exceptions raised while building the items are swallowed,
        // which leaves any items added so far in place. All other exceptions propagate.
        try
        {
            // Existing items are cleared first, so reopening the menu never duplicates them.
            sub.Items.Clear();
            if (!ok)
            {
                sub.Text = "Couldn’t Read Updates";
                sub.Items.Add(new MenuFlyoutItem { Text = "Can’t reach your gateway", IsEnabled = false });
                return;
            }
            if (job is null)
            {
                // Attaching needs both a writable gateway and a gateway path on the pin. Because
                // job is null in this branch, Attach always receives null.
                if (connected && pin.GatewayPath is not null)
                {
                    sub.Text = "Keep Updated…";
                    AutomationProperties.SetAutomationId(sub, "tile.updates.attach");
                    ToolTipService.SetToolTip(sub, $"Ask {botName} to schedule refreshes");
                    foreach (var freq in TileJobs.Frequencies)
                    {
                        var attach = new MenuFlyoutItem { Text = freq.Title };
                        AutomationProperties.SetAutomationId(attach, $"tile.updates.attach-{freq.Minutes}");
                        // Each pass of the foreach has its own freq, so each item's handler uses
                        // its own frequency.
                        attach.Click += (_, _) => CheckTile(pin, freq.Description, Attach(job, botName, freq));
                        sub.Items.Add(attach);
                    }
                }
                else
                {
                    sub.Text = "Not Kept Updated";
                    AutomationProperties.SetAutomationId(sub, "tile.updates.none");
                    sub.Items.Add(new MenuFlyoutItem { Text = "No job rewrites this tile", IsEnabled = false });
                }
                return;
            }
            ToolTipService.SetToolTip(sub, TileModels.UpdatesSubtitle(job, modelDisplay, DateTimeOffset.Now));
            if (TileModels.IsScriptOnly(job))
            {
                var fixed_ = new MenuFlyoutItem
                {
                    Text = TileJobs.ModelWords(job, botName, modelDisplay),
                    IsEnabled = false,
                    Icon = new FontIcon { Glyph = "\uE950" },
                };
                AutomationProperties.SetAutomationId(fixed_, "tile.updates.model");
                sub.Items.Add(fixed_);
            }
            else
            {
                var modelMenu = new MenuFlyoutSubItem { Text = "Model", Icon = new FontIcon { Glyph = "\uE950" } };
                AutomationProperties.SetAutomationId(modelMenu, "tile.updates.model");
                ToolTipService.SetToolTip(modelMenu, TileModels.ModelSubtitle(job, botName, modelDisplay));
                // The default radio is checked only when no override is stored. Clicking it passes
                // null to YieldModel instead of a pick.
                var defaultItem = new RadioMenuFlyoutItem
                {
                    Text = TileModels.UseDefaultTitle(agentDefault, botName, modelDisplay),
                    GroupName = "tile-model",
                    IsChecked = modelOverride is null,
                    IsEnabled = connected,
                };
                AutomationProperties.SetAutomationId(defaultItem, "tile.model.default");
                defaultItem.Click += (_, _) => YieldModel(pin, job.Key, null);
                modelMenu.Items.Add(defaultItem);
                // The separator is added only when the shortlist has entries, so it never sits
                // directly under the default item.
                if (short_.Count > 0) modelMenu.Items.Add(new MenuFlyoutSeparator());
                foreach (var p in short_)
                {
                    // The override is matched to a shortlist entry with Same, not by reference. If
                    // nothing matches, no shortlist radio is checked.
                    var isCurrent = modelOverride is not null && modelOverride.Same(p);
                    var item = new RadioMenuFlyoutItem { Text = TileModels.Name(p), GroupName = "tile-model", IsChecked = isCurrent, IsEnabled = connected };
                    // A provider tooltip is set only when the provider string is not empty.
                    if (p.Provider.Length > 0) ToolTipService.SetToolTip(item, ModelNames.PlainProviderName(p.Provider));
                    AutomationProperties.SetAutomationId(item, $"tile.model.option.{p.Model}");
                    item.Click += (_, _) => YieldModel(pin, job.Key, p);
                    modelMenu.Items.Add(item);
                }
                modelMenu.Items.Add(new MenuFlyoutSeparator());
                var other = new MenuFlyoutItem { Text = "Other Model…", Icon = new FontIcon { Glyph = "\uE712" }, IsEnabled = connected };
                AutomationProperties.SetAutomationId(other, "tile.model.other");
                other.Click += async (_, _) => await SetTileModelOtherAsync(pin, job.Key, botName, modelDisplay);
                modelMenu.Items.Add(other);
                sub.Items.Add(modelMenu);
            }
            var health = TileJobs.HealthOf(job, DateTimeOffset.Now);
            // failed selects the failure block here and also relabels the run item as "Retry Now"
            // further down.
            var failed = health.Kind == TileJobs.HealthKind.UpdateFailed;
            if (failed)
            {
                // The reason is cut to its first 120 characters, so a 200-character reason shows
                // characters 0–119. With no reason, only the heading appears.
                var head = new MenuFlyoutItem { Text = "Last Update Failed" + (health.Why is { } why ? " — " + (why.Length > 120 ? why[..120] : why) : "") };
                head.IsEnabled = false;
                AutomationProperties.SetAutomationId(head, "tile.updates.failed");
                sub.Items.Add(head);
                if (connected && pin.GatewayPath is not null)
                {
                    var fix = new MenuFlyoutItem { Text = $"Fix with {botName}…", Icon = new FontIcon { Glyph = "\uE90F" } };
                    AutomationProperties.SetAutomationId(fix, "tile.updates.fix");
                    fix.Click += (_, _) => CheckTile(pin, "what was failing", FixPrompt(job, botName, health.Why));
                    sub.Items.Add(fix);
                }
                var lastMenu = new MenuFlyoutItem { Text = "View Last Run", Icon = new FontIcon { Glyph = "\uE8A5" } };
                AutomationProperties.SetAutomationId(lastMenu, "tile.updates.view-run");
                lastMenu.Click += (_, _) => LastRunMenu(pin, job);
                sub.Items.Add(lastMenu);
            }
            else
            {
                // When the last update didn't fail, this item posts a notice to the jobs session
                // that preselects the job by its name.
                var view = new MenuFlyoutItem { Text = "View Job", Icon = new FontIcon { Glyph = "\uE823" } };
                AutomationProperties.SetAutomationId(view, "tile.updates.view-job");
                view.Click += (_, _) => ChatNavigation.Post(new ChatNavigation.Activity
                {
                    Kind = ChatNavigation.Kind.Notice,
                    AgentId = pin.Profile,
                    SessionKey = TileModels.JobsSession(DataFiles.Root.Path, pin.Profile),
                    Text = "Select a job to see what it runs, its schedule, and its last result. “Update Now” runs it immediately.",
                    SelectCronJobName = job.Name,
                });
                sub.Items.Add(view);
            }
            sub.Items.Add(new MenuFlyoutSeparator());
            sub.Items.Add(new MenuFlyoutItem { Text = "How Often", IsEnabled = false });
            var current = TileJobs.FrequencyOf(job);
            // When the job's schedule matches no preset, an extra checked radio is shown with
            // HowOften's text and its first letter upper-cased, so "every day" becomes "Every
            // day". That item has no click handler.
            if (current == null)
                sub.Items.Add(new RadioMenuFlyoutItem { Text = char.ToUpperInvariant(TileJobs.HowOften(job)[0]) + TileJobs.HowOften(job)[1..], IsChecked = true, GroupName = "often", IsEnabled = connected });
            foreach (var freq in TileJobs.Frequencies)
            {
                // A preset radio is checked only when it equals the frequency the job currently
                // runs at.
                var item = new RadioMenuFlyoutItem { Text = freq.Title, GroupName = "often", IsChecked = current == freq, IsEnabled = connected };
                AutomationProperties.SetAutomationId(item, $"tile.updates.every-{freq.Minutes}");
                item.Click += (_, _) => CheckTile(pin, freq.Description, Retime(job, botName, freq));
                sub.Items.Add(item);
            }
            sub.Items.Add(new MenuFlyoutSeparator());
            // Retry and Update send the same prompt; only the label depends on failed.
            var now = new MenuFlyoutItem { Text = failed ? "Retry Now" : "Update Now", Icon = new FontIcon { Glyph = "\uE72C" }, IsEnabled = connected };
            AutomationProperties.SetAutomationId(now, "tile.updates.now");
            now.Click += (_, _) => CheckTile(pin, "to run now", SayPrompt("Run “" + job.Name + "” now for tile “" + pin.Title + "” — and repair the tile if it returns nothing.", botName));
            sub.Items.Add(now);
            // paused selects the label, the glyph and the wording of both prompts.
            var paused = TileJobs.IsPaused(job);
            var pause = new MenuFlyoutItem { Text = paused ? "Resume Updates" : "Pause Updates", Icon = new FontIcon { Glyph = paused ? "\uE768" : "\uE769" }, IsEnabled = connected };
            AutomationProperties.SetAutomationId(pause, "tile.updates.pause");
            pause.Click += (_, _) => CheckTile(pin, paused ? "“" + job.Name + "” — leave it alone but keep it scheduled, turning it off." : "“" + job.Name + "” — leave it scheduled, keeping what is last drawn on the dial when it stops.", SayPrompt(paused ? "Please resume updates for “" + job.Name + "” — leave it scheduled, keeping what is last drawn on the dial when it stops." : "Please pause updates for “" + job.Name + "” — leave it scheduled, keeping what is last drawn on the dial when it stops.", botName));
            sub.Items.Add(pause);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.InvalidOperationException) { }
    }
}
