/*
 * Builds a settings surface for a cloud browser service, either embedded in a pane (BuildContent)
 * or inside a ContentDialog (ShowAsync). Both entry points create a controller bound to one model,
 * subscribe to the model's Changed event, which queues Rebuild on the UI dispatcher, and start a
 * load tied to a cancellation token. Rebuild throws away and recreates the whole visual tree on
 * every call, showing a pending confirmation, a key-entry sheet or the main form. Sheet buttons
 * clear the sheet, redraw, then start the model's async operation with the current token.
 */
using Taltedex.Core.Browser;
using IxdaZo.Features.Capabilities;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Browser;

/// <summary>
/// Gateway-level Browser Use Cloud settings.
///
/// The key is backend-local and disclosed; per-bot activation remains per-model. This dialog offers
/// one workflow: an explicit all-bots command that uses the same backend action as each bot.
/// </summary>
public sealed class BrowserCloudSettingsDialog
{
    private readonly BrowserCloudSettingsModel _model;
    /// <summary>
    /// Captured on the creating thread so that Changed events raised on any thread can marshal
    /// Rebuild back to it.
    /// </summary>
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Rebuild replaces the Grid's children each time. The 440–520 width range suits the popup, and
    /// BuildContent lifts it.
    /// </summary>
    private readonly Grid _host = new() { MinWidth = 440, MaxWidth = 520 };
    /// <summary>
    /// Not readonly because the embedded view swaps in a fresh source when it is loaded again after
    /// an unload. Every load and model action takes its token from here.
    /// </summary>
    private CancellationTokenSource _life = new();

    // The single active non-form surface shown inside the dialog.
    private PendingConfirm? _confirm;
    /// <summary>
    /// If both sheet fields are set, _confirm wins because Rebuild checks it first.
    /// </summary>
    private PendingKeyEntry? _keyEntry;

    /// <summary>
    /// Private so that the static builders, which wire up the subscription and the load, are the
    /// only way in.
    /// </summary>
    private BrowserCloudSettingsDialog(BrowserCloudSettingsModel model, DispatcherQueue ui)
    {
        _model = model;
        _ui = ui;
    }

    /// <summary>The dialog body alone, for embedding in the shared pane host. One model owns it;
    /// it must be built once — a second control over the same model would fork the edits and poll loops.</summary>
    public static FrameworkElement BuildContent(BrowserCloudSettingsModel model)
    {
        // This must run on a thread that has a dispatcher queue. Otherwise `ui` is null and
        // OnModelChanged fails.
        var ui = DispatcherQueue.GetForCurrentThread();
        var controller = new BrowserCloudSettingsDialog(model, ui);
        // It fills the pane — the fixed popup width/height would pin it small in the layout view.
        controller._host.MinWidth = 0;
        controller._host.MaxWidth = double.PositiveInfinity;
        model.Changed += controller.OnModelChanged;
        // Each load is tied to _life, which Unloaded cancels; a later Loaded starts a fresh one and
        // subscribes and redraws again (for the first Loaded, BuildContent has done both).
        controller._host.Loaded += (_, _) =>
        {
            // On the first Loaded the source is still live, so only the load runs. After an
            // Unloaded has cancelled it, the old source is disposed and replaced, the handler is
            // attached again, and the view is redrawn before loading.
            if (controller._life.IsCancellationRequested)
            {
                controller._life.Dispose();
                controller._life = new();
                model.Changed += controller.OnModelChanged;
                controller.Rebuild();
            }
            // Not awaited. Results and errors come back only through the model's state and its
            // Changed event.
            model.LoadAsync(controller._life.Token);
        };
        controller._host.Unloaded += (_, _) =>
        {
            // The source is cancelled but not disposed here; disposal happens on the next Loaded.
            model.Changed -= controller.OnModelChanged;
            controller._life.Cancel();
        };
        controller.Rebuild();
        return controller._host;
    }

    /// <summary>Shows the dialog and refreshes installation/key/bot state while it is open.</summary>
    public static async Task ShowAsync(BrowserCloudSettingsModel model, XamlRoot root)
    {
        var ui = DispatcherQueue.GetForCurrentThread();
        var controller = new BrowserCloudSettingsDialog(model, ui);

        // Subscribing before Rebuild and LoadAsync means no Changed raised by the load is missed.
        model.Changed += controller.OnModelChanged;
        var dialog = new ContentDialog
        {
            Title = "Browser Use Cloud",
            Content = controller._host,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        AutomationProperties.SetAutomationId(dialog, "browser.cloud.dialog");
        controller.Rebuild();
        model.LoadAsync(controller._life.Token);
        // Completes when the dialog closes. Exceptions from showing are swallowed so that cleanup
        // still runs and the caller sees a normal finish.
        try { await dialog.ShowAsync(); }
        catch (Exception) { }
        finally
        {
            // Detaching first stops late model events from queuing redraws of a closed dialog.
            // Cancelling then stops any load or action still using the token.
            model.Changed -= controller.OnModelChanged;
            controller._life.Cancel();
            controller._life.Dispose();
        }
    }

    /// <summary>
    /// The bool from TryEnqueue is ignored, so a redraw that cannot be queued is simply dropped.
    /// </summary>
    private void OnModelChanged() => _ui.TryEnqueue(Rebuild);

    private void Rebuild()
    {
        _host.Children.Clear();
        // Sheet navigation — exactly one surface at a time, driven by the two private fields.
        if (_confirm is { } confirm) { _host.Children.Add(BuildConfirmView(confirm)); return; }
        if (_keyEntry is { } entry) { _host.Children.Add(BuildKeyEntryView(entry)); return; }

        var stack = new StackPanel { Spacing = 0 };
        // Any non-null Working value, even an empty string, disables the action buttons.
        var busy = _model.Working is not null;

        // The action-failure notice sits above whichever state follows. Its close button calls
        // DismissFailure on the model.
        if (!string.IsNullOrEmpty(_model.Failure))
        {
            stack.Children.Add(Kit.Section(null,
                [Kit.Notice(_model.Failure!, "\uE7BA", Kit.Critical, close: _model.DismissFailure)]));
        }

        // The states take precedence in this order: loading, load failure, missing add-on, cloud
        // data, then the version message. For example, while Loading is true the key rows are
        // hidden even if Cloud is already set.
        if (_model.Loading)
        {
            stack.Children.Add(Kit.Busy("Reading Browser Use Cloud…"));
        }
        else if (!string.IsNullOrEmpty(_model.LoadFailure))
        {
            // Retry reads _life when clicked, so it uses whatever source is current at that
            // moment.
            stack.Children.Add(Kit.LoadError("Couldn’t Load Browser Use Cloud", _model.LoadFailure!,
                () => _model.LoadAsync(_life.Token)));
        }
        else if (_model.AddOnMissing)
        {
            var children = new List<UIElement>
            {
                Kit.Plain("Install or update the browser add-on to use Browser Use Cloud.")
            };
            // The setup button appears only when the model supplies a SetUp action.
            if (_model.SetUp is { } setUp)
            {
                children.Add(Kit.Pad(Kit.Button("Set Up Browser Add-on", setUp, accent: true), 9));
            }
            stack.Children.Add(Kit.Section(null, children));
        }
        else if (_model.Cloud is { } cloud)
        {
            var keyRows = new List<UIElement>
            {
                Kit.Row(
                    "Browser Use API Key",
                    cloud.KeySet ? (cloud.KeyHint ?? "Saved") : "Not set",
                    trailing: Kit.Button(cloud.KeySet ? "Change" : "Add Key",
                        () => { _keyEntry = new PendingKeyEntry(false); Rebuild(); },
                        accent: !cloud.KeySet, enabled: !busy))
            };
            if (cloud.KeySet)
            {
                keyRows.Add(Kit.Row("Remove API Key", "Stops using Browser Use Cloud across your bots.",
                    trailing: Kit.Button("Remove",
                        () =>
                        {
                            // Run reads _life.Token only when it is invoked. After a reload it
                            // therefore gets the fresh source, not the one that existed when the
                            // sheet opened.
                            _confirm = new PendingConfirm(
                                "Remove Browser Use API Key?",
                                $"Every bot using Browser Use Cloud will switch back to {_model.OtherBrowser}.",
                                "Remove Key",
                                Destructive: true,
                                Run: () => _model.ForgetKeyAsync(_life.Token));
                            Rebuild();
                        }, enabled: !busy)));
            }
            stack.Children.Add(Kit.Section("API Key", keyRows,
                "Stored on the computer running Taltedex and used only to open cloud browsers for your bots."));

            if (_model.OffersAll)
            {
                // Turning on with a saved key applies to all bots at once. Turning on without a
                // key opens key entry with ThenAll true. Turning off asks for confirmation first.
                // If that sheet is cancelled, the redraw builds the switch again from cloud.All,
                // so its visual state returns to the model's value.
                var bulk = Kit.SwitchRow("Use for All Bots", cloud.All, on =>
                {
                    if (on)
                    {
                        if (cloud.KeySet)
                        {
                            // Fire and forget, like the other actions; progress and errors arrive
                            // through Working, Failure and Changed.
                            _ = _model.ApplyAllAsync(true, _life.Token);
                        }
                        else
                        {
                            _keyEntry = new PendingKeyEntry(true);
                            Rebuild();
                        }
                        return;
                    }

                    _confirm = new PendingConfirm(
                        "Turn Off Browser Use Cloud for All Bots?",
                        $"Each bot will switch back to {_model.OtherBrowser}.",
                        "Turn Off",
                        Destructive: false,
                        Run: () => _model.ApplyAllAsync(false, _life.Token));
                    Rebuild();
                }, enabled: !busy, subtitle: "Switch every bot with browser tools enabled to Browser Use Cloud.");

                // When SkippedLine returns null, the footer falls back to the default hint.
                var foot = BrowserCloudSettingsModel.SkippedLine(_model.Skipped);
                stack.Children.Add(Kit.Section("All Bots", [bulk],
                    foot ?? "You can also switch individual bots in their Browser settings."));
            }
        }
        else
        {
            // Reached when loading succeeded and the add-on is present, but the model has no Cloud
            // data.
            stack.Children.Add(Kit.Pad(Kit.Text(
                "Browser Use Cloud requires a newer version of the browser add-on on this gateway.", color: Kit.Critical), 12));
        }

        var working = _model.Working;
        // An empty Working string blocks the buttons without adding a progress line. A text such
        // as "Saving…" blocks them and shows the line.
        if (working is { Length: > 0 })
        {
            stack.Children.Add(Kit.Busy(working));
        }

        // The scroll viewer caps the form's height so that long content scrolls inside the dialog.
        _host.Children.Add(new ScrollViewer
        {
            Content = stack,
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
    }

    // MARK: - Sheets (inside the same dialog)

    /// <summary>Destructive actions confirm in place — never through a second modal on top of ours.</summary>
    private sealed record PendingConfirm(
        string Title,
        string Message,
        string Action,
        bool Destructive,
        Func<Task> Run);

    /// <summary>The engaging path supplies the key, then applies afterwards.</summary>
    private sealed record PendingKeyEntry(bool ThenAll);

    private UIElement BuildConfirmView(PendingConfirm confirm)
    {
        var stack = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(0, 4, 0, 4),
            Children =
            {
                Kit.Text(confirm.Title, 16, bold: true),
                Kit.Text(confirm.Message, 14, true)
            }
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };

        buttons.Children.Add(Kit.Button("Cancel", () => { _confirm = null; Rebuild(); }));
        var confirmButton = Kit.Button(confirm.Action, () =>
        {
            var run = confirm.Run;
            // The sheet is cleared and the form redrawn before the action starts. The action's
            // Working state then shows on the restored form.
            _confirm = null;
            Rebuild();
            _ = run();
        }, accent: !confirm.Destructive);
        // Destructive actions drop the accent style and use the critical colour instead.
        if (confirm.Destructive)
        {
            confirmButton.Foreground = Kit.Critical;
        }
        buttons.Children.Add(confirmButton);

        stack.Children.Add(buttons);
        return stack;
    }

    private UIElement BuildKeyEntryView(PendingKeyEntry entry)
    {
        var stack = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(0, 4, 0, 4),
            Children =
            {
                Kit.Text("Browser Use API Key", 16, bold: true),
                Kit.Text("Paste your Browser Use Cloud API key. It is stored on the computer running Taltedex and checked with Browser Use.", 13, true)
            }
        };

        var input = new PasswordBox { PlaceholderText = "bu_…" };
        AutomationProperties.SetName(input, "Browser Use API Key");
        AutomationProperties.SetAutomationId(input, "browser.cloud.settings.keyInput");
        stack.Children.Add(input);

        var save = Kit.Button(entry.ThenAll ? "Save & Use for All Bots" : "Save Key", () =>
        {
            // The password is read before Rebuild discards this PasswordBox.
            var key = input.Password;
            _keyEntry = null;
            Rebuild();
            // ThenAll lets the model apply the key to all bots after saving, which finishes the
            // switch path that opened this sheet.
            _ = _model.SaveKeyAsync(key, entry.ThenAll, _life.Token);
        }, accent: true, enabled: false);
        // Save stays disabled while the box is empty or holds only whitespace.
        input.PasswordChanged += (_, _) => save.IsEnabled = input.Password.Trim().Length > 0;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Cancel discards the typed key and any pending all-bots intent.
        buttons.Children.Add(Kit.Button("Cancel", () => { _keyEntry = null; Rebuild(); }));
        buttons.Children.Add(save);
        stack.Children.Add(buttons);
        return stack;
    }
}
