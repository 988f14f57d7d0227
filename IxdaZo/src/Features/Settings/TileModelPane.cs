/*
 * Builds the Tile Model settings pane and keeps the chosen default and fallback models in a JSON
 * file store. Make returns a host control whose content is rebuilt from scratch by Render each
 * time a local closure variable changes. Work on a background thread or after an await returns to
 * the UI through OnUi. Choosing a model saves it, then reconciles every pinned tile against the
 * store and reloads the job summary. That summary feeds the pause or resume button, which walks
 * the loaded jobs one at a time.
 */
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Settings;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Settings › Models › Tile Model. Picks the model that tile update jobs run
/// on: a default, a fallback for when that fails, a way to apply both to the
/// tiles already pinned, and an overview of those tiles' job activity.
/// </summary>
/// <remarks>
/// This pane owns its own per-account store (<see cref="Store"/>).
/// </remarks>
internal static class TileModelPane
{
    /// <summary>
    /// One account's tile model selection, backed by <see cref="Store"/>.
    /// </summary>
    internal static TileModelSettings SettingsFor(string accountId)
        => new(accountId, Store);

    /// <summary>
    /// One JSON file under AppPaths.Root holds every account's choices. SettingsFor and ApplyAsync
    /// both pass the account id together with this same instance.
    /// </summary>
    internal static readonly IKeyValueStore Store = new JsonFileStore(
        System.IO.Path.Combine(AppPaths.Root, "tile-models.json"));

    /// <summary>
    /// Returns a stable host whose Content is swapped on each render, so the automation id on the
    /// host survives rebuilds. With no client it returns a fixed notice page instead, and nothing
    /// is loaded.
    /// </summary>
    public static FrameworkElement Make(SettingsPage page)
    {
        var host = new ContentControl
        {
            IsTabStop = false,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(host, "tile-model.list");

        // When no client exists, no settings, API objects or background load are created at all.
        var client = AppState.Client;
        if (client == null)
        {
            return Kit.Page(Kit.Section(null, null,
                Kit.Row(null, "Connect to your gateway to configure Tile Model.", null)));
        }

        var accountId = client.AccountId;
        var settings = SettingsFor(accountId);
        var modelApi = new ModelSettingsApi(client.Session);
        var updates = new TileUpdates(client.Session);
        var pins = Insights.TilesPage.PinsFor(client);

        // The closure locals below are the pane's whole state. Render reads them and every handler
        // mutates them, so a change only shows after a Render. Providers starts empty until
        // LoadAsync fills it.
        IReadOnlyList<ModelProviderOption> providers = [];
        TileModelPick? chosen = settings.DefaultModel;
        TileModelPick? fallback = settings.FallbackModel;
        var applying = false;
        string? status = null;
        var statusIsIssue = false;
        TileActivitySummary? activity = null;
        var currentJobs = new List<TileCronJob>();
        var togglingAll = false;
        var disposed = false;

        // Runs work on the host's dispatcher, checking disposed both now and again when the work
        // is dequeued. Unload can happen between the two checks, and nothing must be rebuilt after
        // that. With no dispatcher queue the work runs inline.
        void OnUi(Action work)
        {
            if (disposed) return;
            var dq = host.DispatcherQueue;
            if (dq != null) dq.TryEnqueue(() => { if (!disposed) work(); });
            else work();
        }

        // --- Model changes → apply to tiles ---

        async Task ApplyAsync()
        {
            // Drops a call made while a reconcile is already running. This check comes before any
            // await, so two clicks in a row can't both pass it. The option rows and the apply
            // button are also disabled while applying is true.
            if (applying) return;
            AppLog.Note("settings", "tile model: default " +
                (chosen is null ? "bots" : "picked") + ", fallback " +
                (fallback is null ? "bots" : "picked"));
            // Tell the sync that this account's choices changed.
            TileModelSync.Shared.NotifyChanged(accountId);

            // The first render shows the progress indicator and clears any old status line,
            // because Render shows status only when applying is false.
            applying = true;
            status = null;
            statusIsIssue = false;
            OnUi(Render);
            try
            {
                // The sync gets the Store rather than the chosen and fallback locals. That is why
                // SetDefault and SetFallback write settings before calling here.
                var (updated, adoptedFailures) = await TileModelSync.Shared.ReconcileAllAsync(
                    pins.Pins, accountId, Store, updates, false);
                status = TileModels.AppliedWords(updated, adoptedFailures);
                // The status is marked as a problem when any failure is reported, even if other
                // tiles were updated. For example, 5 updated and 1 failure shows the text in the
                // critical color.
                statusIsIssue = adoptedFailures.Count > 0;
            }
            catch (Exception ex)
            {
                status = SettingsErrorText.Save(ex);
                statusIsIssue = true;
            }
            finally
            {
                // The finally block clears the flag and re-renders even when the sync throws, so
                // the controls never stay disabled. The activity reload then reflects the
                // reconciled jobs.
                applying = false;
                OnUi(Render);
                await LoadActivityAsync();
            }
        }

        void SetDefault(TileModelPick? pick)
        {
            // Choosing the option that is already selected, such as "Each Bot's Own Model" when
            // chosen is already null, returns here without saving or starting a reconcile.
            if (pick == chosen) return;
            chosen = pick;
            // The setting is saved before the reconcile starts. The task is discarded; ApplyAsync
            // catches its own failures and reports them through status.
            settings.DefaultModel = pick;
            _ = ApplyAsync();
        }

        void SetFallback(TileModelPick? pick)
        {
            if (pick == fallback) return;
            fallback = pick;
            settings.FallbackModel = pick;
            _ = ApplyAsync();
        }

        async Task PickAsync(bool isFallback)
        {
            var current = isFallback ? fallback : chosen;
            var title = isFallback ? "Fallback Model" : "Default Model";
            var subtitle = isFallback
                ? "Tried when a tile’s picked model fails."
                : "Every tile’s job runs this unless the tile has its own.";

            // Before the host is in the visual tree its XamlRoot can be null, so the page's root
            // is used instead. A null from the dialog means it was cancelled or left blank, and
            // nothing changes.
            var picked = await ShowModelChooserDialogAsync(
                host.XamlRoot ?? page.XamlRoot, title, subtitle,
                providers, current?.Provider ?? "", current?.Model ?? "");
            if (picked is not { } choice) return;

            // The choice goes through SetDefault or SetFallback, whose == check skips the save and
            // reconcile when the pick matches the current value.
            var pick = new TileModelPick(choice.Provider, choice.Model);
            if (isFallback) SetFallback(pick);
            else SetDefault(pick);
        }

        // Bulk pause/resume, one job at a time. Only jobs actually differing
        // from the target state are touched.
        async Task ToggleAllAsync(bool pause)
        {
            if (togglingAll) return;
            togglingAll = true;
            OnUi(Render);
            try
            {
                // Loops over the list that was current when the toggle started. LoadActivityAsync
                // assigns a new list rather than changing this one, so a reload mid-loop doesn't
                // disturb the enumeration.
                foreach (var job in currentJobs)
                {
                    // Jobs already in the target state are skipped. Pausing three jobs where one
                    // is already paused therefore makes two calls.
                    if (TileJobs.IsPaused(job) == pause) continue;
                    try { await updates.SetPausedAsync(job, pause); }
                    catch (Exception ex)
                    {
                        // A failure on one job is logged by exception type only, and the loop
                        // moves on to the rest.
                        AppLog.Note("settings", "tile toggle pause failed: " + ex.GetType().Name);
                    }
                }
            }
            finally
            {
                // No explicit render is needed here, because LoadActivityAsync always ends with
                // OnUi(Render), which picks up the cleared flag.
                togglingAll = false;
                await LoadActivityAsync();
            }
        }

        // --- Rendering ---

        UIElement Option(string title, string? subtitle, bool selected, string id, Action onPick)
        {
            // Three columns hold the radio-style marker, the title and subtitle, and the check
            // mark, which appears only on the selected row.
            var grid = new Grid
            {
                Padding = new Thickness(14, 10, 14, 10),
                ColumnSpacing = 12,
                MinHeight = 44,
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var marker = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(selected ? 5 : 1.5),
                BorderBrush = Kit.B(selected ? "AccentFillColorDefaultBrush"
                                             : "TextFillColorSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The marker is hidden from assistive technology. Selection is announced through the
            // row's name and its "Selected" item status instead.
            AutomationProperties.SetAccessibilityView(marker, AccessibilityView.Raw);
            grid.Children.Add(marker);

            var text = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.Children.Add(new TextBlock
            {
                Text = title,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Kit.B("TextFillColorPrimaryBrush"),
            });
            if (!string.IsNullOrEmpty(subtitle))
            {
                text.Children.Add(new TextBlock
                {
                    Text = subtitle,
                    FontSize = 12,
                    Foreground = Kit.B("TextFillColorSecondaryBrush"),
                });
            }
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            if (selected)
            {
                var check = new FontIcon
                {
                    Glyph = "\uE73E",       // Segoe Fluent Icons: CheckMark.
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Kit.B("AccentTextFillColorPrimaryBrush"),
                };
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
            }

            var row = new Button
            {
                Content = grid,
                Padding = new Thickness(0),
                // Span the whole pane, not just the widest option label.
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                IsEnabled = !applying,
            };
            // The accessible name adds the subtitle (the provider name on a picked row), so
            // "Choose a Model…" rows are announced by title alone.
            AutomationProperties.SetName(row, subtitle is null ? title : $"{title}, {subtitle}");
            AutomationProperties.SetAutomationId(row, id);
            if (selected) AutomationProperties.SetItemStatus(row, "Selected");
            // On the picked row, onPick reopens the chooser even when a model is already set, so
            // the row doubles as an edit button.
            row.Click += (_, _) => onPick();
            return row;
        }

        void Render()
        {
            // After unload nothing is rebuilt. Unloaded has already released the progress rings in
            // this host.
            if (disposed) return;
            // Deactivate any progress ring in the content being replaced
            // before the rebuild.
            Services.UiTree.DeactivateProgressRings(host);

            var current = new List<UIElement>();
            current.Add(Kit.Section("Default Model",
                "Separate from your bots’ chat model. A cheaper, faster model usually " +
                "handles tile updates well.",
                Option("Each Bot’s Own Model", null, chosen is null,
                    "tile-model.default.bots", () => SetDefault(null)),
                Option(chosen is { } c ? TileModels.Name(c) : "Choose a Model…",
                    chosen is null ? null : ModelSettingsWords.ProviderName(chosen.Provider, providers),
                    chosen is not null, "tile-model.default.pick", () => PickAsync(false))));

            // The footer text comes from both choices, so changing the default also refreshes the
            // fallback section's explanation.
            current.Add(Kit.Section("Fallback Model", TileModels.Footer(chosen, fallback),
                Option("Each Bot’s Own Fallback", null, fallback is null,
                    "tile-model.fallback.bots", () => SetFallback(null)),
                Option(fallback is { } f ? TileModels.Name(f) : "Choose a Model…",
                    fallback is null ? null : ModelSettingsWords.ProviderName(fallback.Provider, providers),
                    fallback is not null, "tile-model.fallback.pick", () => PickAsync(true))));

            var applyRow = Kit.Push("Apply to Existing Tiles", () => _ = ApplyAsync());
            applyRow.IsEnabled = !applying;
            AutomationProperties.SetAutomationId(applyRow, "tile-model.apply");
            var applyRows = new List<UIElement>
            {
                Kit.Row("\uE895", "Apply to Existing Tiles",
                    "Updates every scheduled tile job to match the choices above.",
                    applyRow, id: "row:tile-model-apply"),
            };
            // The progress indicator and the status line are exclusive. The status line appears
            // only once applying is false and a message exists.
            if (applying)
            {
                var indicator = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Padding = new Thickness(14, 10, 14, 10),
                };
                indicator.Children.Add(new ProgressRing
                {
                    IsActive = true, Width = 16, Height = 16,
                });
                indicator.Children.Add(new TextBlock
                {
                    Text = "Updating your tiles…",
                    Foreground = Kit.B("TextFillColorSecondaryBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                applyRows.Add(indicator);
            }
            else if (!string.IsNullOrEmpty(status))
            {
                var statusBlock = new TextBlock
                {
                    Text = status,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(14, 10, 14, 10),
                    Foreground = Kit.B(statusIsIssue
                        ? "SystemFillColorCriticalBrush"
                        : "TextFillColorSecondaryBrush"),
                };
                AutomationProperties.SetAutomationId(statusBlock, "tile-model.status");
                applyRows.Add(statusBlock);
            }
            current.Add(Kit.Section(null, null, [.. applyRows]));

            // A summary of the pinned pages' job health, with a control to
            // pause or resume every one of those jobs.
            if (activity is not null)
            {
                var summary = activity;
                var activityRows = new List<UIElement>();
                var activityText = new StackPanel
                {
                    Spacing = 3,
                    Padding = new Thickness(14, 10, 14, 10),
                };
                activityText.Children.Add(new TextBlock
                {
                    Text = summary.Headline,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Kit.B("TextFillColorPrimaryBrush"),
                    TextWrapping = TextWrapping.Wrap,
                });
                if (!string.IsNullOrEmpty(summary.Detail))
                {
                    activityText.Children.Add(new TextBlock
                    {
                        Text = summary.Detail,
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Kit.B(summary.FailingJobs > 0
                            ? "SystemFillColorCriticalBrush"
                            : "TextFillColorSecondaryBrush"),
                    });
                }
                AutomationProperties.SetAutomationId(activityText, "tile-model.activity");
                activityRows.Add(activityText);

                // With no jobs, only the summary text is shown, without the toggle row.
                if (summary.TotalJobs > 0)
                {
                    // Pause only when something is actually running — a
                    // fully paused set offers resume, whatever a failing job
                    // on its own would suggest.
                    var willPause = summary.ActiveJobs > 0;

                    var actionRow = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                    };
                    if (togglingAll)
                    {
                        actionRow.Children.Add(new ProgressRing
                        {
                            IsActive = true, Width = 16, Height = 16,
                        });
                    }
                    var toggleAll = Kit.Push(
                        willPause ? "Pause All Tile Updates" : "Resume All Tile Updates",
                        () => ToggleAllAsync(willPause));
                    toggleAll.IsEnabled = !togglingAll;
                    AutomationProperties.SetAutomationId(toggleAll, "tile-model.toggle-all");
                    actionRow.Children.Add(toggleAll);
                    activityRows.Add(Kit.Row(
                        willPause ? "\uE769" : "\uE768",
                        willPause ? "Pause All Tile Updates" : "Resume All Tile Updates",
                        null, actionRow,
                        id: "row:tile-model-toggle-all"));
                }

                current.Add(Kit.Section("Tile Activity", null,
                    [.. activityRows]));
            }

            host.Content = Kit.Page([.. current]);
        }

        // Release an in-tree progress ring before this subtree unloads — see
        // `UiTree.DeactivateProgressRings`.
        host.Unloaded += (_, _) =>
        {
            // Setting disposed stops OnUi and Render from touching the removed tree, including
            // work already queued.
            disposed = true;
            IxdaZo.Services.UiTree.DeactivateProgressRings(host);
        };

        // The first render runs synchronously with no providers and no activity. LoadAsync fills
        // both in and re-renders.
        Render();

        // Runs off the UI thread, which is why the load methods reach the UI only through OnUi.
        _ = Task.Run(LoadAsync);

        async Task LoadAsync()
        {
            try
            {
                // On failure providers stays empty. The chooser dialog then offers only the
                // current provider, or no provider at all.
                providers = await modelApi.GetModelOptionsAsync();
            }
            catch (Exception) { /* Providers stay empty. */ }
            await LoadActivityAsync();
        }

        async Task LoadActivityAsync()
        {
            // Only pins where IsPage is true contribute jobs to the summary and to bulk pause or
            // resume.
            var pagePins = pins.Pins.Where(p => p.IsPage).ToList();
            if (pagePins.Count == 0)
            {
                // Both values are cleared rather than kept, so a stale summary and stale toggle
                // targets vanish once no page pins remain.
                currentJobs = [];
                activity = null;
                OnUi(Render);
                return;
            }
            try
            {
                var jobs = await updates.AllJobsAsync(pagePins);
                currentJobs = jobs;
                activity = TileActivitySummary.Summarize(jobs);
            }
            catch (Exception ex)
            {
                // On failure the previous currentJobs and activity are kept, and the render below
                // redraws them unchanged.
                AppLog.Note("settings", "tile model activity load failed: " + ex.GetType().Name);
            }
            OnUi(Render);
        }

        return host;
    }

    /// <summary>
    /// Asks for a model: a provider <b>ComboBox</b> (with a "(Not Set Up)"
    /// marker on providers that are not ready), a model <b>ComboBox</b> that
    /// repopulates from it on change, and a free-text model ID that wins
    /// when filled in.
    /// </summary>
    private static async Task<(string Provider, string Model)?> ShowModelChooserDialogAsync(
        XamlRoot? root, string title, string note,
        IReadOnlyList<ModelProviderOption> providers,
        string currentProvider, string currentModel)
    {
        // Without a XamlRoot the dialog can't be shown, so this returns null, which the caller
        // treats as a cancel.
        if (root == null) return null;

        var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
        panel.Children.Add(new TextBlock
        {
            Text = note,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Kit.B("TextFillColorSecondaryBrush"),
        });

        var providerBox = new ComboBox { Header = "Provider" };
        providerBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        providerBox.MaxWidth = 360;
        // Slugs stays index-aligned with providerBox.Items; selected indices are mapped back
        // through it. A current provider missing from the list is put first so it stays
        // selectable. For example, providers [a, b] with current c gives [c, a, b] and selects c.
        var slugs = providers.Select(p => p.Slug).ToList();
        if (!string.IsNullOrEmpty(currentProvider) && !slugs.Contains(currentProvider))
            slugs.Insert(0, currentProvider);

        foreach (var slug in slugs)
        {
            var option = providers.FirstOrDefault(x => x.Slug == slug);
            providerBox.Items.Add(option is null
                ? ModelSettingsWords.ProviderName(slug, null)
                : option.IsReady ? option.Name : $"{option.Name} (Not Set Up)");
        }
        // An empty or unknown current provider makes IndexOf return -1, which is clamped to the
        // first entry.
        providerBox.SelectedIndex = slugs.Count > 0 ? Math.Max(0, slugs.IndexOf(currentProvider)) : -1;

        var modelBox = new ComboBox { Header = "Model" };
        modelBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        modelBox.MaxWidth = 360;

        var customBox = new TextBox
        {
            Header = "Or enter model ID",
            PlaceholderText = "Model name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // ActiveModels holds raw model IDs in the same order as the display names added to
        // modelBox. The final choice is read back by index from this list.
        var activeModels = new List<string>();
        // The handler is attached after the initial SelectedIndex is set, so the first fill is
        // done by the explicit PopulateModels call below.
        providerBox.SelectionChanged += (_, _) => PopulateModels();

        void PopulateModels()
        {
            modelBox.Items.Clear();
            activeModels.Clear();

            // Guards against a selection index outside the slugs list. An empty slug matches no
            // provider and yields no models.
            var selSlug = providerBox.SelectedIndex >= 0 && providerBox.SelectedIndex < slugs.Count
                ? slugs[providerBox.SelectedIndex] : "";
            var models = providers.FirstOrDefault(p => p.Slug == selSlug)?.Models
                         ?? Array.Empty<string>();

            // Keep the caller's CURRENT selection offered first when editing the
            // same provider, so a model the provider's list no longer carries
            // still resolves to it instead of a blank selection.
            if (selSlug == currentProvider && !string.IsNullOrEmpty(currentModel)
                && !models.Contains(currentModel))
            {
                activeModels.Add(currentModel);
            }
            activeModels.AddRange(models);

            foreach (var m in activeModels)
                modelBox.Items.Add(ModelNames.DisplayModelName(m));

            // The current model is selected when it is in the list; otherwise, such as after
            // switching provider, the first model is. With no models nothing is selected and the
            // box is hidden, leaving only the free-text field.
            modelBox.SelectedIndex = activeModels.Count > 0
                ? Math.Max(0, activeModels.IndexOf(currentModel))
                : -1;
            modelBox.Visibility = activeModels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        PopulateModels();

        panel.Children.Add(providerBox);
        panel.Children.Add(modelBox);
        panel.Children.Add(customBox);

        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = "Choose",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await SafeDialog.ShowAsync(root, dialog) != ContentDialogResult.Primary)
            return null;

        // If no valid provider is selected, the caller's current provider is returned instead.
        var provider = providerBox.SelectedIndex >= 0 && providerBox.SelectedIndex < slugs.Count
            ? slugs[providerBox.SelectedIndex] : currentProvider;
        var custom = customBox.Text.Trim();
        // A trimmed free-text ID overrides the combo box. An empty selection falls back to the
        // current model.
        var model = custom.Length > 0 ? custom
            : modelBox.SelectedIndex >= 0 && modelBox.SelectedIndex < activeModels.Count
                ? activeModels[modelBox.SelectedIndex] : currentModel;
        // A blank result becomes null, so the caller never stores an empty model name.
        return string.IsNullOrWhiteSpace(model) ? null : (provider, model);
    }
}
