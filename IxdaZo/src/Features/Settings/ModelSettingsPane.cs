/*
 * Builds the model-related settings pages as WinUI element trees. Each editable page returns a
 * ContentControl host whose content a local Build function replaces wholesale, using state
 * captured in closures. On each page a placeholder shows when there is no client, and API or
 * config-store objects are created for the given profile. An async load marshals Build onto the
 * host's dispatcher queue, and a disposed flag set on Unloaded makes late callbacks do nothing.
 * Main-model and auxiliary saves reload from the gateway, fallback edits rewrite the whole list in
 * the config store, and Mixture of Agents edits clone the record, change one preset and replace
 * it. Every model pick goes through the shared chooser dialog, which yields a provider and model
 * pair or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Model;
using Taltedex.Core.Settings;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using CancellationToken = System.Threading.CancellationToken;
using ModelNames = Taltedex.Core.Composer.ModelNames;
using Task = System.Threading.Tasks.Task;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Model settings pages. The wire logic lives in Taltedex.Core.Settings:
/// <list type="bullet">
///   <item><description>Main model info and the provider catalogue → the Main Model chooser.</description></item>
///   <item><description>Gateway config (<see cref="GatewayConfigStore"/>) → <c>fallback_providers</c>
///   and the main-model defaults.</description></item>
///   <item><description>Auxiliary assignments → the Auxiliary Models rows.</description></item>
///   <item><description>The Mixture of Agents record → the preset editor.</description></item>
///   <item><description>Providers (provider catalogue) and Keys (<c>GET /api/env</c>) →
///   read-only views of the gateway's data.</description></item>
/// </list>
/// </summary>
internal static class ModelSettingsPane
{
    /// <summary>
    /// Returns the display name of the first bot flagged IsDefault, or null when there is no
    /// client, no bot list or no default bot; headers and footers take this null as "no named bot".
    /// </summary>
    private static string DefaultBotName()
    {
        var bots = AppState.Client?.Bots;
        return bots?.FirstOrDefault(b => b.IsDefault)?.DisplayName;
    }

    /// <summary>
    /// True only with two or more bots; a missing client or bot list counts as zero, so it is
    /// false.
    /// </summary>
    private static bool HasOtherBots() => (AppState.Client?.Bots?.Count ?? 0) > 1;

    /// <summary>
    /// The Models index page: navigation rows for the main, fallback and auxiliary
    /// models and the Mixture of Agents editor.
    /// </summary>
    public static FrameworkElement MakeHub(SettingsPage page)
    {
        // Both values are read once here, so the footer reflects the bot list as it stood when the
        // hub was built.
        var defaultBot = DefaultBotName();
        var multi = HasOtherBots();

        var sections = new List<UIElement>();
        // Each navigation row hands page.Push a factory lambda rather than a built page, and the
        // sub-pages are created with the default profile.
        sections.Add(Kit.Section(
            "Models",
            SettingsWords.ModelSectionFooter(defaultBot, multi),
            Kit.Nav("\uE945", "Main Model", null, () => page.Push("Main Model", () => MakeMainModel(page)),
            "settings.models.main"),
            Kit.Nav("\uE8AB", "Fallback Models", null, () => page.Push("Fallback Models", () => MakeFallbackModels(page)), "settings.models.fallbacks"),
            Kit.Nav("\uE734", "Auxiliary Models", null, () => page.Push("Auxiliary Models", () => MakeAuxiliaryModels(page)), "settings.models.auxiliary"),
            Kit.Nav("\uE902", "Mixture of Agents", null, () => page.Push("Mixture of Agents", () => MakeMoa(page)), "settings.models.moa")));
        return Kit.Page(sections.ToArray());
    }

    /// <summary>
    /// The Main Model page shows a chooser for the main model and, once the gateway config has
    /// loaded, the reasoning effort and fast mode defaults; profile reaches both the API and the
    /// config store, so reads and writes target the same profile.
    /// </summary>
    public static FrameworkElement MakeMainModel(SettingsPage page, string profile = null)
    {
        // The host is what callers keep; every Build swaps its Content, so the automation id set
        // below stays stable across rebuilds.
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(host, "main-model.list");

        var client = AppState.Client;
        // Without a client a static page is returned instead of the host, so nothing is loaded and
        // no handlers are attached.
        if (client == null)
        {
            return Kit.Page(Kit.Section(
                null, null,
                Kit.Row(null, "Connect to your gateway to configure Main Model.", null)));
        }
        var api = new ModelSettingsApi(client.Session, profile);
        var store = new GatewayConfigStore(new GatewayConfigApi(client.Session, profile));
        // These locals are the page state shared by Load, Switch, PickModel and Build; allOptions
        // stays empty until the catalogue arrives, so Describe and the chooser must cope with an
        // empty list.
        IReadOnlyList<ModelProviderOption> allOptions = System.Array.Empty<ModelProviderOption>();
        var mainProvider = "";
        var mainModel = "";
        // Starts true so the very first Build, which runs before Load, shows "Loading…" in the
        // chooser.
        var loading = true;
        var applying = false;
        string loadError = null;
        string applyError = null;
        var disposed = false;

        // disposed is set first so that queued or later Marshal calls become no-ops; store.Flush
        // is called as the page leaves the tree, after the progress rings are stopped.
        host.Unloaded += (_, _) => { disposed = true; UiTree.DeactivateProgressRings(host); store.Flush(); };

        // Runs work on the host's dispatcher queue so async continuations never touch UI from
        // another thread; disposed is checked both before enqueueing and again when the item runs,
        // because the page can unload in between. With no queue the work runs inline on the
        // caller, and a rejected TryEnqueue simply drops the work.
        void Marshal(System.Action work)
        {
            if (disposed) return;
            var queue = host.DispatcherQueue;
            if (queue != null)
            {
                queue.TryEnqueue(() => { if (!disposed) work(); });
                return;
            }
            work();
        }

        // Each load first shows the loading state, then fetches the catalogue, current selection
        // and gateway config together; on any failure the earlier values stay in place and only
        // loadError is set, and finally always clears loading and rebuilds.
        async Task Load()
        {
            loading = true;
            loadError = null;
            Marshal(() => Build());
            try
            {
                // Options (catalogue) and info (current selection) are independent reads;
                // issue them together.
                var optionsTask = api.GetModelOptionsAsync();
                var infoTask = api.GetModelInfoAsync();
                var configTask = store.LoadAsync();
                // WhenAll completes only when all three reads finish and rethrows a failure, so
                // the .Result reads below run only after every task has succeeded and never block.
                await Task.WhenAll(optionsTask, infoTask, configTask);
                allOptions = optionsTask.Result;
                var info = infoTask.Result;
                mainProvider = info.Provider;
                mainModel = info.Model;
            }
            catch (System.Exception e)
            {
                loadError = SettingsErrorText.Load(e);
            }
            finally
            {
                loading = false;
                Marshal(() => Build());
            }
        }

        // The applying flag keeps two switches from overlapping, and a blank model is ignored. On
        // success the fields are set optimistically, the bot list refresh is started, and Load
        // then overwrites the fields with what the gateway reports.
        async Task Switch(string provider, string model, bool confirm = false)
        {
            if (string.IsNullOrWhiteSpace(model) || applying) return;
            applying = true;
            applyError = null;
            Marshal(() => Build());
            try
            {
                // The base URL comes from the catalogue entry with the same slug; a provider not
                // in the catalogue sends a null base URL.
                var baseUrl = allOptions.FirstOrDefault(p => p.Slug == provider)?.ApiUrl;
                await api.SetModelAsync("main", provider, model, baseUrl: baseUrl, confirmExpensive: confirm);
                mainProvider = provider; mainModel = model;
                AppLog.Note("settings", "main model changed");
                // Started without awaiting, so the switch does not wait for the bot list to
                // refresh.
                _ = client.BotsAsync();
                // Load catches its own exceptions, so a failed reload after a successful save
                // shows as loadError rather than applyError.
                await Load();
            }
            catch (ModelConfirmRequiredException confirmRequired)
            {
                // applying is cleared before the dialog so that the confirmed retry below is not
                // rejected by the guard at the top of Switch, and the chooser is re-enabled while
                // the user decides.
                applying = false;
                Marshal(() => Build());
                var dialog = new ContentDialog
                {
                    Title = "Use " + ModelNames.DisplayModelName(model) + "?",
                    Content = new TextBlock
                    {
                        Text = confirmRequired.Message, TextWrapping = TextWrapping.Wrap,
                    },
                    PrimaryButtonText = "Use It",
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Primary,
                };
                // Only the primary button re-sends with confirm set to true; Cancel leaves the
                // main model unchanged, and the outer finally clears applying again after the
                // retry.
                if (await SafeDialog.ShowAsync(host.XamlRoot, dialog) == ContentDialogResult.Primary)
                    await Switch(provider, model, confirm: true);
            }
            catch (System.Exception e)
            {
                applyError = SettingsErrorText.Save(e);
            }
            finally
            {
                applying = false;
                Marshal(() => Build());
            }
        }

        // The chooser is seeded with the current provider and model, and "Use Main Model" is off
        // because this is the main model. The deconstruction pattern matches only a non-null
        // result, so a cancel does nothing.
        async Task PickModel()
        {
            var pick = await ShowModelChooserDialogAsync(
                host.XamlRoot, "Model", allOptions, mainProvider, mainModel,
                includeUseMain: false, mainProvider: "", mainModel: "");
            if (pick is var (p, m)) await Switch(p, m);
        }

        // Rebuilds the whole page from the captured state on every call; Load, Switch and the
        // initial call all come through here, and it returns at once after unload.
        void Build()
        {
            if (disposed) return;
            // Progress rings in the outgoing content are stopped before that content is replaced.
            UiTree.DeactivateProgressRings(host);
            var sections = new List<UIElement>();
            var defaultBot = DefaultBotName();
            var multi = HasOtherBots();
            if (!string.IsNullOrEmpty(applyError))
                sections.Add(Kit.Section(null, null, new TextBlock
                {
                    Text = applyError, FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 10, 14, 10),
                    Foreground = Kit.B("SystemFillColorCriticalBrush"),
                }));
            // "Loading…" appears only while loading with no known model; after a switch mainModel
            // is already set, so during the reload the row keeps describing the new model instead
            // of flashing back to "Loading…".
            var modelText = loading && mainModel.Length == 0
                ? "Loading…" : ModelSettingsWords.Describe(mainProvider, mainModel, allOptions);
            // The chooser is disabled while applying, which together with the guard in Switch
            // rules out a second switch mid-flight.
            var rows = new List<UIElement>
            {
                Kit.ChooserButton(null, "Model", null, modelText, () => _ = PickModel(), "main-model.model", enabled: !applying),
            };
            if (applying)
            {
                var spinner = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Padding = new Thickness(14, 10, 14, 10),
                };
                spinner.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
                spinner.Children.Add(new TextBlock
                {
                    Text = "Switching…", Foreground = Kit.B("TextFillColorSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                rows.Add(spinner);
            }
            // A load error takes the footer's place, so it shows under the model row rather than
            // as a separate banner.
            sections.Add(Kit.Section(
                SettingsWords.MainModelHeader(defaultBot),
                loadError ?? SettingsWords.MainModelFooter(defaultBot, multi),
                rows.ToArray()));
            // The defaults section appears only once the store holds a config; until then, or if
            // the config never loads, the page shows just the model row.
            if (store.Config != null)
            {
                // A missing or unrecognised stored value is shown as "medium". Choosing "none"
                // writes the string "false", and every other effort value is written as is.
                var effort = ModelNames.NormalizeConfigEffort(store.Value("agent.reasoning_effort")) ?? "medium";
                var effortOptions = ModelNames.ReasoningEffortValues
                    .Select(v => (ModelNames.EffortLabel(v), v)).ToList();
                // Fast Mode is on only when service_tier equals "fast", ignoring case; any other
                // value or none is off, and toggling writes "fast" or "normal".
                var tier = J.AsString(store.Value("agent.service_tier"));
                var fast = string.Equals(tier, "fast", System.StringComparison.OrdinalIgnoreCase);
                // This page has no handler on store.Changed, so after a Set the picker and toggle
                // keep the state they are showing and the page is not rebuilt.
                sections.Add(Kit.Section(
                    "Defaults",
                    SettingsWords.MainDefaultsFooter(defaultBot),
                    Kit.Picker(null, "Reasoning Effort", null, effortOptions, effort, next =>
                        store.Set("agent.reasoning_effort", JsonValue.Create(next == "none" ? "false" : next)),
                        id: "main-model.reasoning", maxWidth: Kit.DefaultPickerMaxWidth),
                    Kit.Toggle(null, "Fast Mode", null, fast, on =>
                        store.Set("agent.service_tier", JsonValue.Create(on ? "fast" : "normal")),
                        "main-model.fast")));
            }
            host.Content = Kit.Page(sections.ToArray());
        }

        // The first Build runs synchronously so the host has content before it is returned; Load
        // then runs without being awaited.
        Build();
        _ = Load();
        return host;
    }

    /// <summary>
    /// The Fallback Models page edits the ordered fallback_providers list in the gateway config
    /// store; botName is used only to word the footer.
    /// </summary>
    public static FrameworkElement MakeFallbackModels(SettingsPage page, string profile = null, string botName = null)
    {
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(host, "fallbacks.list");

        var client = AppState.Client;
        if (client == null)
        {
            return Kit.Page(Kit.Section(
                null, null,
                Kit.Row(null, "Connect to your gateway to configure Fallback Models.", null)));
        }
        var store = new GatewayConfigStore(new GatewayConfigApi(client.Session, profile));
        var api = new ModelSettingsApi(client.Session, profile);
        // Stays empty if the catalogue load fails, in which case rows still render and provider
        // names come from ProviderName with an empty list.
        IReadOnlyList<ModelProviderOption> providers = System.Array.Empty<ModelProviderOption>();
        var disposed = false;

        // Store changes, including load completion and retries, redraw through Marshal; the
        // handler stays attached after unload, but Marshal returns at once once disposed is set.
        store.Changed += () => Marshal(() => Build());
        // Flushing on unload hands the store its chance to finish any writes made by Reorder,
        // AddSlot or Remove.
        host.Unloaded += (_, _) => { disposed = true; UiTree.DeactivateProgressRings(host); store.Flush(); };

        void Marshal(System.Action work)
        {
            if (disposed) return;
            var queue = host.DispatcherQueue;
            if (queue != null)
            {
                queue.TryEnqueue(() => { if (!disposed) work(); });
                return;
            }
            work();
        }

        // Slots are read fresh from the store every time, never cached, so indexes always refer to
        // the list as it is now.
        IReadOnlyList<FallbackModel> ReadSlots() => FallbackModel.ParseList(store.Value("fallback_providers"));

        // The whole list is written back as one value; Build is also requested explicitly, so if
        // Set also raises Changed the page simply rebuilds twice from the same state.
        void WriteSlots(List<FallbackModel> next)
        {
            store.Set("fallback_providers", FallbackModel.ToJson(next));
            Marshal(() => Build());
        }

        // Swaps slot idx with its neighbour at idx + delta; a neighbour outside the list makes it
        // a no-op. For example, with [A, B, C], Reorder(1, -1) gives [B, A, C], while Reorder(2,
        // 1) finds 3 out of range and writes nothing.
        void Reorder(int idx, int delta)
        {
            var next = ReadSlots().ToList();
            var other = idx + delta;
            if (other >= 0 && other < next.Count)
            {
                (next[other], next[idx]) = (next[idx], next[other]);
                WriteSlots(next);
            }
        }

        // The chooser starts with no provider or model selected, and the pick is appended at the
        // end, so a new fallback is tried last.
        async Task AddSlot()
        {
            var pick = await ShowModelChooserDialogAsync(
                host.XamlRoot, "Add Fallback", providers, "", "",
                includeUseMain: false, mainProvider: "", mainModel: "");
            if (!(pick is var (p, m))) return;
            var next = ReadSlots().ToList();
            next.Add(new FallbackModel(p, m));
            WriteSlots(next);
        }

        void Build()
        {
            if (disposed) return;
            UiTree.DeactivateProgressRings(host);
            // There are three states: config missing with the load reported Failed shows a
            // retry row, config missing otherwise shows a spinner, and a loaded config shows the
            // list.
            if (store.Config == null)
            {
                if (store.Phase == GatewayConfigStore.LoadPhase.Failed)
                {
                    // Nothing here calls Build after the retry, so the page updates only through
                    // the store's Changed handler.
                    var retry = Kit.Push("Try Again", () => _ = store.LoadAsync(force: true));
                    host.Content = Kit.Page(Kit.Section(
                        null, null,
                        Kit.Row(null, "Couldn’t Load Fallback Models", store.LoadError, retry)));
                    return;
                }
                var spinner = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Padding = new Thickness(14, 12, 14, 12),
                };
                spinner.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
                spinner.Children.Add(new TextBlock
                {
                    Text = "Loading…", Foreground = Kit.B("TextFillColorSecondaryBrush"),
                });
                host.Content = Kit.Page(Kit.Section(null, null, spinner));
                return;
            }
            var slots = ReadSlots();
            var rows = new List<UIElement>();
            for (var i = 0; i < slots.Count; i++)
            {
                // A C# for loop shares one variable across iterations, so each row's closures
                // capture this copy; otherwise every button would see the final value of i.
                var idx = i;
                var slot = slots[i];
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                };
                var up = Kit.Push("↑", () => Reorder(idx, -1));
                // The first row cannot move up and the last cannot move down; a single slot has
                // both arrows disabled.
                up.IsEnabled = idx > 0;
                up.Padding = new Thickness(8, 3, 8, 3);
                AutomationProperties.SetName(up, "Move Up");
                var down = Kit.Push("↓", () => Reorder(idx, 1));
                down.IsEnabled = idx < slots.Count - 1;
                down.Padding = new Thickness(8, 3, 8, 3);
                AutomationProperties.SetName(down, "Move Down");
                var remove = Kit.Push("Remove", () =>
                {
                    // The list is re-read at click time and idx is checked against it, since the
                    // list may have shrunk since this row was built.
                    var next = ReadSlots().ToList();
                    if (idx < next.Count) { next.RemoveAt(idx); WriteSlots(next); }
                }, destructive: true);
                remove.Padding = new Thickness(8, 3, 8, 3);
                actions.Children.Add(up);
                actions.Children.Add(down);
                actions.Children.Add(remove);
                // The label numbers rows from 1 to match the order they are tried in, while the
                // automation id keeps the zero-based index.
                rows.Add(Kit.Row(
                    null,
                    $"{idx + 1}. {ModelNames.DisplayModelName(slot.Model)}",
                    ModelSettingsWords.ProviderName(slot.Provider, providers),
                    actions,
                    $"fallback-row-{idx}"));
            }
            var add = Kit.Push("Add Fallback Model…", () => _ = AddSlot());
            AutomationProperties.SetAutomationId(add, "fallback.add");
            var addPanel = new StackPanel { Padding = new Thickness(14, 10, 14, 10) };
            addPanel.Children.Add(add);
            rows.Add(addPanel);
            var botFooter = SettingsWords.BotScoped(
                slots.Count == 0
                    ? "No fallback models. If the default model fails, the chat shows the error."
                    : "Tried in order when the default model fails.",
                botName, DefaultBotName(), HasOtherBots());
            host.Content = Kit.Page(Kit.Section(
                null,
                botFooter,
                rows.ToArray()));
        }

        // This runs on the thread pool through Task.Run, which is why every UI update goes through
        // Marshal. The config loads first; a catalogue failure is swallowed because the list can
        // still be shown and edited without provider display names.
        async Task InitialLoad()
        {
            await store.LoadAsync();
            try { providers = await api.GetModelOptionsAsync(); }
            catch (System.Exception) { /* readable without the provider catalogue */ }
            Marshal(() => Build());
        }

        // The first Build shows the spinner, since the store has no config yet.
        Build();
        _ = Task.Run(InitialLoad);
        return host;
    }

    /// <summary>
    /// The Auxiliary Models page shows one chooser row per helper task the gateway reports, each
    /// either following the main model or set to its own provider and model.
    /// </summary>
    public static FrameworkElement MakeAuxiliaryModels(SettingsPage page, string profile = null, string botName = null)
    {
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(host, "aux.list");

        var client = AppState.Client;
        if (client == null)
        {
            return Kit.Page(Kit.Section(
                null, null,
                Kit.Row(null, "Connect to your gateway to configure Auxiliary Models.", null)));
        }
        var api = new ModelSettingsApi(client.Session, profile);
        IReadOnlyList<AuxiliaryAssignment> tasks = System.Array.Empty<AuxiliaryAssignment>();
        IReadOnlyList<ModelProviderOption> providers = System.Array.Empty<ModelProviderOption>();
        var mainProvider = "";
        var mainModel = "";
        // loaded turns true once the task list arrives and stays true, so the retry row only
        // replaces the page when no list has ever loaded.
        var loaded = false;
        var disposed = false;
        string loadError = null;
        string saveError = null;
        // Holds the task currently being saved, or null when idle; while set, every row is
        // disabled and that row reads "Saving…".
        string busyTask = null;

        // This page uses no config store, so unloading only marks it disposed and stops its
        // progress rings.
        host.Unloaded += (_, _) => { disposed = true; UiTree.DeactivateProgressRings(host); };

        void Marshal(System.Action work)
        {
            if (disposed) return;
            var queue = host.DispatcherQueue;
            if (queue != null)
            {
                queue.TryEnqueue(() => { if (!disposed) work(); });
                return;
            }
            work();
        }

        // The task list is required and a failure there becomes loadError. The catalogue and
        // main-model info are optional: if they fail, providers and the main model stay empty,
        // which also hides "Use Main Model" because that option depends on a known main model.
        async Task LoadTasks()
        {
            loadError = null;
            Marshal(() => Build());
            try
            {
                tasks = await api.GetAuxiliaryModelsAsync();
                loaded = true;
                try
                {
                    var optTask = api.GetModelOptionsAsync();
                    var infoTask = api.GetModelInfoAsync();
                    await Task.WhenAll(optTask, infoTask);
                    providers = optTask.Result;
                    mainProvider = infoTask.Result.Provider;
                    mainModel = infoTask.Result.Model;
                }
                catch (System.Exception) { /* readable for auxiliary tasks */ }
            }
            catch (System.Exception e)
            {
                loadError = SettingsErrorText.Load(e);
            }
            Marshal(() => Build());
        }

        // A task that follows the main model opens the chooser with nothing preselected. "Use Main
        // Model" is offered only when the main model is known, and that choice comes back as the
        // main provider and model pair, which is saved like any other pick.
        async Task Pick(AuxiliaryAssignment task)
        {
            var pick = await ShowModelChooserDialogAsync(
                host.XamlRoot, AuxiliaryAssignment.Label(task.Task), providers,
                task.FollowsMain ? "" : task.Provider,
                task.FollowsMain ? "" : task.Model,
                includeUseMain: mainModel.Length > 0,
                mainProvider: mainProvider, mainModel: mainModel);
            if (!(pick is var (p, m))) return;
            // The busy marker is set before the save so the rebuilt rows are already disabled
            // while the request is in flight.
            busyTask = task.Task;
            saveError = null;
            Marshal(() => Build());
            try
            {
                var baseUrl = providers.FirstOrDefault(x => x.Slug == p)?.ApiUrl;
                await api.SetModelAsync("auxiliary", p, m, task.Task, baseUrl);
                // The list is re-read after saving, so FollowsMain and the shown values come from
                // the gateway rather than from the local pick.
                tasks = await api.GetAuxiliaryModelsAsync();
            }
            catch (System.Exception e)
            {
                saveError = SettingsErrorText.Save(e);
            }
            finally
            {
                busyTask = null;
                Marshal(() => Build());
            }
        }

        void Build()
        {
            if (disposed) return;
            UiTree.DeactivateProgressRings(host);
            var sections = new List<UIElement>();
            if (!string.IsNullOrEmpty(saveError))
                sections.Add(Kit.Section(null, null, new TextBlock
                {
                    Text = saveError, FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 10, 14, 10),
                    Foreground = Kit.B("SystemFillColorCriticalBrush"),
                }));
            // loadError is checked together with !loaded, so an error from a later reload never
            // hides a list that already loaded.
            if (loadError != null && !loaded)
            {
                var retry = Kit.Push("Try Again", () => _ = LoadTasks());
                sections.Add(Kit.Section(null, null, Kit.Row(null, "Couldn’t Load Auxiliary Models", loadError, retry)));
            }
            else if (!loaded)
            {
                var spinner = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Padding = new Thickness(14, 12, 14, 12),
                };
                spinner.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
                spinner.Children.Add(new TextBlock
                {
                    Text = "Loading…", Foreground = Kit.B("TextFillColorSecondaryBrush"),
                });
                sections.Add(Kit.Section(null, null, spinner));
            }
            else
            {
                // One row per task.
                var rows = tasks.Select<AuxiliaryAssignment, UIElement>(task =>
                {
                    // The saving row reads "Saving…", a task following the main model reads "Main
                    // Model", and any other row describes its own provider and model.
                    var valueText = busyTask == task.Task
                        ? "Saving…"
                        : task.FollowsMain ? "Main Model" : ModelSettingsWords.Describe(task.Provider, task.Model, providers);
                    return Kit.ChooserButton(
                        null, AuxiliaryAssignment.Label(task.Task), null, valueText,
                        () => _ = Pick(task), id: "aux-task." + task.Task,
                        enabled: busyTask == null);
                }).ToArray();
                var defaultBot = DefaultBotName();
                var multi = HasOtherBots();
                var botFooter = SettingsWords.BotScoped(
                    "Helper jobs (reading images, summarizing long chats, naming chats…) can use a cheaper or faster model than your main one.",
                    botName, defaultBot, multi);
                // An empty task list becomes a single explanatory row, so the section never
                // renders without rows.
                sections.Add(Kit.Section(
                    null,
                    botFooter,
                    rows.Length > 0 ? rows : new[] { Kit.Row(null, "No auxiliary tasks reported by this gateway.", null) }));
            }
            host.Content = Kit.Page(sections.ToArray());
        }

        Build();
        _ = LoadTasks();
        return host;
    }

    /// <summary>
    /// The Mixture of Agents page shows the presets from the gateway's mixture record; one preset
    /// at a time can be viewed and its reference models and aggregator changed, each change saving
    /// the whole record.
    /// </summary>
    public static FrameworkElement MakeMoa(SettingsPage page, string profile = null)
    {
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(host, "moa.list");

        var client = AppState.Client;
        if (client == null)
        {
            return Kit.Page(Kit.Section(
                null, null,
                Kit.Row(null, "Connect to your gateway to configure Mixture of Agents.", null)));
        }
        var api = new ModelSettingsApi(client.Session, profile);
        // Stays null until the first successful load; Build shows the spinner or retry row while
        // it is null and the editor once it is set.
        JsonNode record = null;
        IReadOnlyList<ModelProviderOption> providers = System.Array.Empty<ModelProviderOption>();
        // The preset chosen in the picker, kept across rebuilds; each Load resets it to the
        // record's default preset.
        string selectedPreset = "";
        string error = null;
        var saving = false;
        var disposed = false;

        host.Unloaded += (_, _) => { disposed = true; UiTree.DeactivateProgressRings(host); };

        void Marshal(System.Action work)
        {
            if (disposed) return;
            var queue = host.DispatcherQueue;
            if (queue != null)
            {
                queue.TryEnqueue(() => { if (!disposed) work(); });
                return;
            }
            work();
        }

        // The record and the catalogue are read together; a failure keeps any record already
        // loaded and only sets error, so a failed reload still leaves the editor visible.
        async Task Load()
        {
            error = null;
            Marshal(() => Build());
            try
            {
                var moaTask = api.GetMoaAsync();
                var optTask = api.GetModelOptionsAsync();
                await Task.WhenAll(moaTask, optTask);
                record = moaTask.Result;
                providers = optTask.Result;
                selectedPreset = MixtureRecord.DefaultPreset(record);
            }
            catch (System.Exception e)
            {
                error = SettingsErrorText.Load(e);
            }
            Marshal(() => Build());
        }

        // Records that MixtureRecord.Complete rejects, and calls made while a save is running,
        // return silently. The reply replaces the local record only when it contains a presets
        // object; otherwise the sent record is kept. On failure the record is left as it was and
        // the error shows above the editor.
        async Task Replace(JsonObject nextRecord)
        {
            if (!MixtureRecord.Complete(nextRecord) || saving) return;
            saving = true;
            error = null;
            Marshal(() => Build());
            try
            {
                var saved = await api.SetMoaAsync(nextRecord);
                record = J.Obj(saved, "presets") != null ? saved : nextRecord;
            }
            catch (System.Exception e)
            {
                error = SettingsErrorText.Save(e);
            }
            finally
            {
                saving = false;
                Marshal(() => Build());
            }
        }

        void Build()
        {
            if (disposed) return;
            UiTree.DeactivateProgressRings(host);
            // With no record the page is either the retry row, when a load failed, or the spinner.
            if (record == null)
            {
                if (error != null)
                {
                    var retry = Kit.Push("Try Again", () => _ = Load());
                    host.Content = Kit.Page(Kit.Section(
                        null, null,
                        Kit.Row(null, "Couldn’t Load Mixture of Agents", error, retry)));
                    return;
                }
                var spinner = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 10,
                    Padding = new Thickness(14, 12, 14, 12),
                };
                spinner.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
                spinner.Children.Add(new TextBlock
                {
                    Text = "Loading…", Foreground = Kit.B("TextFillColorSecondaryBrush"),
                });
                host.Content = Kit.Page(Kit.Section(null, null, spinner));
                return;
            }
            var sections = new List<UIElement>();
            // Once a record exists, errors appear as a red banner above the editor; this covers
            // save failures and reloads that failed after an earlier success.
            if (error != null)
                sections.Add(Kit.Section(null, null, new TextBlock
                {
                    Text = error, FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 10, 14, 10),
                    Foreground = Kit.B("SystemFillColorCriticalBrush"),
                }));
            var names = MixtureRecord.PresetNames(record);
            // Sticky selection falls back to the default preset.
            var active = names.Contains(selectedPreset) ? selectedPreset : MixtureRecord.DefaultPreset(record);
            // preset is null or not an object when the name does not resolve, in which case only
            // the preset picker is shown.
            var preset = J.Get(MixtureRecord.Presets(record), active);
            if (names.Count > 0)
            {
                var options = names.Select(n => (ModelSettingsWords.PrettyKey(n), n)).ToList();
                // With two or more presets the footer says which one /moa uses. For example, with
                // presets a and b and default a, viewing a reads "/moa uses this preset." and
                // viewing b names a. With a single preset the bot footer is shown instead.
                var footer = names.Count > 1
                    ? active == MixtureRecord.DefaultPreset(record)
                        ? "/moa uses this preset."
                        : "/moa uses " + ModelSettingsWords.PrettyKey(MixtureRecord.DefaultPreset(record)) + "."
                    : SettingsWords.MoaFooter(DefaultBotName(), true);
                sections.Add(Kit.Section(
                    "Preset",
                    footer,
                    Kit.Picker(null, "Preset", null, options, active, next =>
                    {
                        // The selection is local: it changes which preset is shown and edited, not
                        // which preset the gateway uses by default, and nothing is saved.
                        selectedPreset = next;
                        Build();
                    }, "moa.preset", maxWidth: Kit.DefaultPickerMaxWidth)));
            }
            if (preset is JsonObject p)
            {
                var refs = J.Arr(p, "reference_models") ?? new JsonArray();
                var refRows = new List<UIElement>();
                for (var i = 0; i < refs.Count; i++)
                {
                    var idx = i;
                    var slot = refs[idx];
                    // J.Bool yields a nullable value here; only an explicit false marks a slot " ·
                    // Off", and a missing flag counts as on.
                    var enabled = J.Bool(slot, "enabled");
                    var off = enabled == false ? " · Off" : "";
                    var desc = ModelSettingsWords.Describe(
                        J.Str(slot, "provider") ?? "", J.Str(slot, "model") ?? "",
                        providers) + off;
                    // The slot, preset name and index are fixed when the row is built;
                    // PickReference re-checks them against a fresh copy of the record before
                    // changing anything.
                    refRows.Add(Kit.ChooserButton(
                        null, $"Model {idx + 1}", null, desc, () => _ = PickReference(slot, active, idx),
                        $"moa.ref-{idx}", enabled: !saving));
                }
                sections.Add(Kit.Section("Reference Models", null, refRows.ToArray()));
                var agg = J.Get(p, "aggregator");
                var aggregatorText = ModelSettingsWords.Describe(
                    J.Str(agg, "provider") ?? "", J.Str(agg, "model") ?? "",
                    providers);
                // The footer reads "Saving…" during a save, and every chooser is disabled until
                // Replace finishes.
                sections.Add(Kit.Section(
                    "Aggregator",
                    saving ? "Saving…" : MixtureRecord.AdviceLine(p),
                    Kit.ChooserButton(
                        null, "Aggregator", null, aggregatorText,
                        () => _ = PickAggregator(agg, active), "moa.aggregator",
                        enabled: !saving)));
            }
            host.Content = Kit.Page(sections.ToArray());
        }

        // The choices leave out the provider whose slug is moa, ignoring case, so the aggregator
        // is picked from the other providers only.
        async Task PickAggregator(JsonNode agg, string active)
        {
            var choices = providers
                .Where(p => !string.Equals(p.Slug, "moa", System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            var pick = await ShowModelChooserDialogAsync(
                host.XamlRoot, "Aggregator", choices,
                J.Str(agg, "provider") ?? "", J.Str(agg, "model") ?? "",
                includeUseMain: false, mainProvider: "", mainModel: "");
            if (!(pick is var (p, m))) return;
            // The record is deep-cloned and only the clone is edited, so if the save fails or is
            // rejected the displayed record stays exactly as it was.
            if (!(record is JsonObject obj)) return;
            var next = (JsonObject)obj.DeepClone();
            var presets = J.Obj(next, "presets");
            // If the active preset is missing from the clone nothing is saved; the new aggregator
            // object holds only provider and model.
            if ((presets == null ? null : J.Get(presets, active)) is JsonObject preset)
            {
                preset["aggregator"] = new JsonObject { ["provider"] = p, ["model"] = m };
                // The edited clone passes through MixtureRecord.Mirrored before Replace, which
                // then applies its completeness and saving checks.
                await Replace(MixtureRecord.Mirrored(next));
            }
        }

        // Replaces one reference model in the active preset with a new object holding only
        // provider and model, so other fields of the old slot, such as enabled, are not carried
        // into the saved record.
        async Task PickReference(JsonNode slot, string active, int idx)
        {
            var choices = providers
                .Where(p => !string.Equals(p.Slug, "moa", System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            var pick = await ShowModelChooserDialogAsync(
                host.XamlRoot, $"Model {idx + 1}", choices,
                J.Str(slot, "provider") ?? "", J.Str(slot, "model") ?? "",
                includeUseMain: false, mainProvider: "", mainModel: "");
            if (!(pick is var (p, m))) return;
            if (!(record is JsonObject obj)) return;
            var next = (JsonObject)obj.DeepClone();
            var presets = J.Obj(next, "presets");
            var preset = presets == null ? null : J.Get(presets, active);
            var refs = preset == null ? null : J.Arr(preset, "reference_models");
            // The index was captured when the row was built, so it is checked against the cloned
            // array before the slot is overwritten.
            if (refs != null && idx < refs.Count)
            {
                refs[idx] = new JsonObject { ["provider"] = p, ["model"] = m };
                await Replace(MixtureRecord.Mirrored(next));
            }
        }

        // The first Build shows the spinner because record is still null, and Load then runs
        // without being awaited.
        Build();
        _ = Load();
        return host;
    }

    /// <summary>Read-only Providers page built from the gateway's provider catalogue.</summary>
    public static FrameworkElement MakeProviders()
    {
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var client = AppState.Client;
        if (client == null)
        {
            return Kit.Page(Kit.Section(null, null,
                Kit.Row(null, "Connect to your gateway to view Providers.", null)));
        }
        // A null profile is passed here, unlike on the editable pages, which take one from their
        // caller.
        var api = new ModelSettingsApi(client.Session, null);
        var disposed = false;

        var spinner = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Padding = new Thickness(14, 12, 14, 12),
        };
        spinner.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        spinner.Children.Add(new TextBlock
        {
            Text = "Loading providers…",
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        });
        // The spinner is set before any work starts, so the page has content as soon as it is
        // returned.
        host.Content = Kit.Page(Kit.Section("Providers", null, spinner));
        host.Unloaded += (_, _) => { disposed = true; UiTree.DeactivateProgressRings(host); };

        // The catalogue is fetched on the thread pool, and both the result and the error are
        // posted through the host's dispatcher queue; each posted callback checks disposed first,
        // so a page that has already unloaded is left untouched.
        _ = Task.Run(async () =>
        {
            try
            {
                var list = await api.GetModelOptionsAsync();
                host.DispatcherQueue?.TryEnqueue(() =>
                {
                    if (disposed) return;
                    UiTree.DeactivateProgressRings(host);
                    var rows = list.Select<ModelProviderOption, UIElement>(p =>
                        Kit.Value(p.Name, p.IsReady ? $"{p.Models.Count} models" : "Not Set Up")).ToArray();
                    host.Content = Kit.Page(Kit.Section(
                        "Providers", "Model providers configured on your gateway.",
                        rows.Length > 0 ? rows : new[] { Kit.Row(null, "No providers reported.", null) }));
                });
            }
            catch (System.Exception ex)
            {
                host.DispatcherQueue?.TryEnqueue(() =>
                {
                    if (disposed) return;
                    UiTree.DeactivateProgressRings(host);
                    host.Content = Kit.Page(Kit.Section(
                        "Providers", null,
                        Kit.Row(null, "Couldn’t Load Providers", SettingsErrorText.Load(ex), null)));
                });
            }
        });
        return host;
    }

    /// <summary>Read-only Keys page: GET /api/env lists the keys with redacted values.</summary>
    public static FrameworkElement MakeKeys()
    {
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        var client = AppState.Client;
        if (client == null)
        {
            return Kit.Page(Kit.Section(null, null,
                Kit.Row(null, "Connect to your gateway to view Keys.", null)));
        }
        // Only the disposed flag is needed here; the page never reloads, so there is no retry or
        // rebuild path.
        var disposed = false;

        var spinner = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Padding = new Thickness(14, 12, 14, 12),
        };
        spinner.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        spinner.Children.Add(new TextBlock
        {
            Text = "Loading keys…", Foreground = Kit.B("TextFillColorSecondaryBrush"),
        });
        host.Content = Kit.Page(Kit.Section("Keys", null, spinner));
        host.Unloaded += (_, _) => { disposed = true; UiTree.DeactivateProgressRings(host); };

        _ = Task.Run(async () =>
        {
            try
            {
                // The reply may be an object with a "vars" or "keys" array, or a bare array; any
                // other shape is treated as an empty list.
                var response = await client.Session.GetJsonAsync("/api/env");
                var keys = (J.Arr(response, "vars") ?? J.Arr(response, "keys") ?? response as JsonArray
                            ?? new JsonArray())
                    .Select(v =>
                    {
                        // A name comes from "key", or else "name"; entries with neither are
                        // dropped by the Where below.
                        var name = J.Text(v, "key") ?? J.Text(v, "name") ?? "";
                        // Whether a key is set comes from "is_set", then "has_value", and
                        // otherwise from whether a non-empty "redacted" text is present; an entry
                        // with only a name and no redacted text reads "Not Set".
                        var set = J.Bool(v, "is_set") ?? J.Bool(v, "has_value")
                                  ?? !string.IsNullOrEmpty(J.Text(v, "redacted"));
                        return (name, set);
                    })
                    .Where(k => k.name.Length > 0)
                    .ToList();
                host.DispatcherQueue?.TryEnqueue(() =>
                {
                    if (disposed) return;
                    UiTree.DeactivateProgressRings(host);
                    var rows = keys.Select<(string name, bool set), UIElement>(k =>
                        Kit.Value(k.name, k.set ? "Set" : "Not Set")).ToArray();
                    host.Content = Kit.Page(Kit.Section(
                        "Environment Keys", "Redacted API keys and tokens configured on your gateway.",
                        rows.Length > 0 ? rows : new[] { Kit.Row(null, "No environment keys configured.", null) }));
                });
            }
            catch (System.Exception ex)
            {
                host.DispatcherQueue?.TryEnqueue(() =>
                {
                    if (disposed) return;
                    UiTree.DeactivateProgressRings(host);
                    host.Content = Kit.Page(Kit.Section(
                        "Environment Keys", null,
                        Kit.Row(null, "Couldn’t Load Keys", SettingsErrorText.Load(ex), null)));
                });
            }
        });
        return host;
    }

    /// <summary>Billing page: the signed-in account and a link to the Usage page.</summary>
    public static FrameworkElement MakeBilling()
    {
        // The button navigates to the Usage page; the rest of this page is static and loads
        // nothing.
        var openUsage = Kit.Push("Open Usage", () => Navigator.Open("usage", null));
        var openPanel = new StackPanel { Padding = new Thickness(14, 10, 14, 10) };
        openPanel.Children.Add(openUsage);
        var client = AppState.Client;
        // Shows the session's username when a client exists, or "Signed Out" otherwise.
        return Kit.Page(Kit.Section(
            "Billing & Usage",
            "Track token usage, spending, and provider limits on the Usage page.",
            Kit.Value("Account", client != null ? client.Session.Account.Username : "Signed Out"),
            openPanel));
    }

    /// <summary>
    /// Provider and model chooser: a provider list, that provider's models, a free-form
    /// model ID, and (for auxiliary rows) a "Use Main Model" action. Returns null when
    /// cancelled or when no model is chosen.
    /// </summary>
    private static async Task<(string, string)?> ShowModelChooserDialogAsync(
        XamlRoot root, string title, IReadOnlyList<ModelProviderOption> providers,
        string currentProvider, string currentModel,
        bool includeUseMain, string mainProvider = "", string mainModel = "")
    {
        // With no XamlRoot the dialog cannot be shown, and null is returned exactly as for a
        // cancel.
        if (root == null) return null;

        var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
        var useMainRequested = false;
        var providerBox = new ComboBox
        {
            Header = "Provider",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 360,
        };
        // slugs is kept parallel to the provider combo items, index for index. A current provider
        // missing from the catalogue is inserted at the front so it can be shown and kept; for
        // example, catalogue [a, b] with current c gives [c, a, b].
        var slugs = providers.Select(p => p.Slug).ToList();
        if (!string.IsNullOrEmpty(currentProvider) && !slugs.Contains(currentProvider))
            slugs.Insert(0, currentProvider);
        foreach (var slug in slugs)
        {
            var option = providers.FirstOrDefault(x => x.Slug == slug);
            providerBox.Items.Add(option == null
                ? ModelSettingsWords.ProviderName(slug, null)
                : option.IsReady ? option.Name : option.Name + " (Not Set Up)");
        }
        // IndexOf returns -1 when the current provider is empty or unknown, and Max turns that
        // into 0, so the first provider is preselected.
        providerBox.SelectedIndex = slugs.Count > 0 ? System.Math.Max(0, slugs.IndexOf(currentProvider)) : -1;

        var modelBox = new ComboBox
        {
            Header = "Model",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxWidth = 360,
        };
        var customBox = new TextBox
        {
            Header = "Or enter model ID",
            PlaceholderText = "Model name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Holds the model IDs behind modelBox's items in the same order, because the combo box
        // holds only display names.
        var activeModels = new List<string>();

        // Refills the model list for the selected provider. The current model is put first when it
        // belongs to this provider but is missing from the catalogue, so an existing choice is
        // never lost.
        void FillModels()
        {
            modelBox.Items.Clear();
            activeModels.Clear();
            var slug = providerBox.SelectedIndex >= 0 && providerBox.SelectedIndex < slugs.Count
                ? slugs[providerBox.SelectedIndex] : "";
            IReadOnlyList<string> models = providers.FirstOrDefault(p => p.Slug == slug)?.Models
                ?? System.Array.Empty<string>();
            if (slug == currentProvider && !string.IsNullOrEmpty(currentModel) && !models.Contains(currentModel))
                activeModels.Add(currentModel);
            activeModels.AddRange(models);
            foreach (var id in activeModels)
                modelBox.Items.Add(ModelNames.DisplayModelName(id));
            // The current model is selected when it is listed, otherwise the first entry; an empty
            // list leaves nothing selected and the model box is hidden, leaving the free-form ID
            // box as the way in.
            modelBox.SelectedIndex = activeModels.Count > 0 ? System.Math.Max(0, activeModels.IndexOf(currentModel)) : -1;
            modelBox.Visibility = activeModels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The handler is attached after the initial SelectedIndex was set, so the first fill is
        // done explicitly by the call below.
        providerBox.SelectionChanged += (_, _) => FillModels();
        FillModels();

        // dialog is declared before the button so the button's lambda can hide it; Hide makes
        // ShowAsync return without the primary result, so the flag records the choice instead.
        ContentDialog dialog = null;
        if (includeUseMain && !string.IsNullOrEmpty(mainModel))
        {
            var useMain = Kit.Push("Use Main Model", () => { useMainRequested = true; dialog?.Hide(); });
            AutomationProperties.SetAutomationId(useMain, "aux.use-main");
            panel.Children.Add(useMain);
        }
        panel.Children.Add(providerBox);
        panel.Children.Add(modelBox);
        panel.Children.Add(customBox);

        dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = "Choose",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await SafeDialog.ShowAsync(root, dialog);
        // The flag is checked before the dialog result, since closing through Hide would otherwise
        // look like a cancel.
        if (useMainRequested) return (mainProvider, mainModel);
        if (result != ContentDialogResult.Primary) return null;

        // Falls back to the current provider when the selection index does not point into slugs.
        var provider = providerBox.SelectedIndex >= 0 && providerBox.SelectedIndex < slugs.Count
            ? slugs[providerBox.SelectedIndex] : currentProvider;
        // A typed model ID takes precedence over the list. For example, typing " m2 " returns m2
        // with the selected provider, whatever the model box shows.
        var custom = customBox.Text.Trim();
        var model = custom.Length > 0
            ? custom
            : modelBox.SelectedIndex >= 0 && modelBox.SelectedIndex < activeModels.Count
                ? activeModels[modelBox.SelectedIndex] : currentModel;
        // A blank result, with nothing typed, no list selection and no current model, counts as a
        // cancel.
        if (string.IsNullOrWhiteSpace(model)) return null;
        return (provider, model);
    }
}
