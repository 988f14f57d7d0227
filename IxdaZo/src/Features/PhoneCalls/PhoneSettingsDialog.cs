/*
 * Runs a modal settings dialog that edits a working copy of the controller's phone setup and hands
 * it back through SaveSetup only on Save, or earlier when diagnostics run. All state lives in
 * local variables captured by nested functions, and Rebuild throws away and recreates every
 * control from that state, so any handler that changes what is shown calls Rebuild afterwards. The
 * async actions (LoadAccount, CreateConn, FixConn, CreateAsstAsync, ApplyCallProfileAsync,
 * RefreshDiagnosticsAsync) share one pattern: set busy and a status line, rebuild, call the
 * provider API, update the lists and the draft, then clear busy and rebuild in finally. A loop
 * reshows the dialog with the same body panel each time the guide dialog closes.
 */
using Taltedex.Core.PhoneCalls;
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.PhoneCalls;

/// <summary>
/// Guided configuration for Taltedex phone calls (samplehost), shown as a ContentDialog
/// through <c>PageKit.ShowAsync</c>.
/// </summary>
/// <remarks>
/// Configuration only — account access, the app's calling number ("From"), an
/// AI assistant, which Voice API application the calls route through, and the
/// caller's name/voice/preferences. Applying recommended call settings to a chosen
/// assistant is one deliberate action (<c>Optimize assistant for calls</c>).
/// </remarks>
public static class PhoneSettingsDialog
{
    /// <summary>
    /// Voice identifiers listed after the "Assistant default" entry; the chosen string is stored
    /// unchanged in PreferredVoice, and a saved voice not in this array matches no item, so the
    /// picker falls back to the default entry.
    /// </summary>
    private static readonly string[] VoicePresets =
    {
        "samplehost.KokoroTTS.af_heart",
        "samplehost.KokoroTTS.am_adam",
        "samplehost.NaturalHD.astra",
        "samplehost.NaturalHD.orion"
    };

    /// <summary>Shows the dialog; saves the setup only when the user chooses Save.</summary>
    public static async Task PresentAsync(
        XamlRoot root,
        PhoneCallController controller,
        IsamplehostApi api,
        IPhoneKeyStore keys)
    {
        // Working copy of the setup, replaced through with-expressions on every edit; the
        // controller's copy changes only where SaveSetup is called.
        var draft = controller.Setup;
        string customWebhookUrl = "";      // empty = the default webhook address
        bool needsCustomWebhookUrl = false;
        var numbers = new List<samplehostNumber>();
        // Null means the connection list is unknown (not loaded yet, or the listing call failed),
        // which hides the create/fix card; an empty list means the account has none, which offers
        // creation instead.
        List<samplehostCallControlAppSummary>? apps = null;   // null = not yet loaded
        var assistants = new List<samplehostAssistant>();
        // Null until a check has run; while null, no results card is drawn.
        IReadOnlyList<PhoneSetupCheckRow>? diagnostics = null;
        string? statusMessage = null;
        string? errorMessage = null;
        // While true, action buttons are drawn disabled; the click handlers themselves do not test
        // it.
        bool busy = false;
        // Set only when LoadAccount completes; it gates the non-call-control warning and the
        // create/fix card.
        bool loaded = false;
        // Set by the guide button just before it hides the dialog, and read by the show loop to
        // decide whether to open the guide and show the dialog again.
        bool openGuideRequested = false;
        // Handlers read these captured variables, and each Rebuild points them at the controls it
        // has just created.
        ComboBox? fromBox = null; ComboBox? connBox = null; ComboBox? asstBox = null;
        TextBox? ownerBox = null; ComboBox? voiceBox = null; ToggleSwitch? recordSwitch = null;
        ToggleSwitch? resultsSwitch = null;
        // Lets the guide button hide whichever dialog is showing; null between showings.
        ContentDialog? activeDialog = null;
        // The one panel reused across every showing; Rebuild clears and refills it.
        var body = new StackPanel { Spacing = 8, MinWidth = 480 };

        // Recreates the whole form from the current state. Each selection box gets its initial
        // SelectedIndex before its handler is attached, so building the form never fires a handler
        // and never triggers a nested Rebuild.
        void Rebuild()
        {
            body.Children.Clear();
            // The key is read from the store on every rebuild, so Connect and Disconnect switch
            // the account section as soon as the form is redrawn.
            bool hasKey = !string.IsNullOrWhiteSpace(keys.ReadKey(controller.AccountId));
            // Matched by exact phone string; null when the saved number is not among the loaded
            // ones.
            samplehostNumber? selectedNumber =
                numbers.FirstOrDefault(n => n.PhoneNumber == draft.FromNumber);
            samplehostCallControlAppSummary? selectedConnection =
                apps?.FirstOrDefault(a => a.Id == draft.ConnectionId);
            bool invalidSavedConnection =
                PhoneConnectionResolver.IsInvalidSavedConnection(draft.ConnectionId, apps);
            bool selectedConnectionNeedsFix = selectedConnection is not null
                && PhoneConnectionResolver.NeedsFix(selectedConnection);
            // Computed only after a successful load, so no warning is shown while numbers and
            // connections are still unknown.
            string? nonCallControlWarning = loaded
                ? PhoneConnectionResolver.NonCallControlWarning(
                    selectedNumber, draft.ConnectionId, apps)
                : null;
            IReadOnlyList<PhoneConnectionResolver.Option> connectionOptions =
                PhoneConnectionResolver.Options(numbers, apps);

            // ── Account ─────────────────────────────────────────────────────
            body.Children.Add(PageKit.Header("samplehost Account"));
            if (!hasKey)
            {
                var keyBox = new PasswordBox { PlaceholderText = "KEY019…" };
                AutomationProperties.SetAutomationId(keyBox, "phone.settings.key");
                var connect = PageKit.Push("Connect samplehost", () =>
                {
                    // Blank input is ignored. The key is saved before loading so that later
                    // ReadKey calls in the other buttons find it.
                    string typed = keyBox.Password.Trim();
                    if (typed.Length == 0) return;
                    controller.SaveApiKey(typed);
                    // Not awaited; LoadAccount reports its own errors and redraws the form itself.
                    _ = LoadAccount(typed);
                }, emphasized: true);
                connect.IsEnabled = !busy;
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(keyBox);
                Grid.SetColumn(connect, 1);
                row.Children.Add(connect);
                body.Children.Add(row);
            }
            else
            {
                var accountRow = new Grid { ColumnSpacing = 8 };
                accountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                accountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                accountRow.Children.Add(PageKit.Text("samplehost API key saved in Windows Credential Locker.", 13, color: PageKit.Secondary));
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // Reads the key again at click time; if it has been removed meanwhile, the click
                // does nothing.
                var refresh = PageKit.Quiet("Refresh", () => { if (keys.ReadKey(controller.AccountId) is { } k) _ = LoadAccount(k); });
                refresh.IsEnabled = !busy;
                actions.Children.Add(refresh);
                var disconnect = PageKit.Quiet("Disconnect", () =>
                {
                    // Clears every loaded list and flag so nothing from the old account is shown,
                    // while the draft keeps its choices for the next key.
                    controller.RemoveApiKey();
                    numbers.Clear(); apps = null; assistants.Clear(); diagnostics = null;
                    loaded = false; needsCustomWebhookUrl = false; customWebhookUrl = "";
                    statusMessage = null; errorMessage = null; Rebuild();
                });
                disconnect.Foreground = PageKit.Critical;
                disconnect.IsEnabled = !busy;
                actions.Children.Add(disconnect);
                Grid.SetColumn(actions, 1);
                accountRow.Children.Add(actions);
                body.Children.Add(PageKit.Card(accountRow));
            }
            if (!string.IsNullOrEmpty(errorMessage))
                body.Children.Add(PageKit.Text(errorMessage, 12, color: PageKit.Critical));
            if (!string.IsNullOrEmpty(statusMessage))
                body.Children.Add(PageKit.Text(statusMessage, 12, color: PageKit.Secondary));

            // ── Calling ──────────────────────────────────────────────────────
            body.Children.Add(PageKit.Header("Calling Configuration"));

            // "From number": the samplehost number the calls are placed from.
            fromBox = new ComboBox
            {
                MinWidth = 220,
                PlaceholderText = "Select a samplehost number"
            };
            AutomationProperties.SetAutomationId(fromBox, "phone.settings.from");
            foreach (var n in numbers)
                fromBox.Items.Add(new ComboBoxItem
                {
                    Content = PhoneFormatting.FormatShown(n.PhoneNumber),
                    Tag = n
                });
            // A saved From number that the account did not return gets its own item so the
            // selection is not lost. Before any load, numbers is empty, so this item is the only
            // one. Its tag carries the saved connection, with the remaining fields null.
            if (draft.FromNumber is { } savedFrom &&
                !numbers.Any(n => n.PhoneNumber == savedFrom))
            {
                fromBox.Items.Add(new ComboBoxItem
                {
                    Content = PhoneFormatting.FormatShown(savedFrom),
                    Tag = new samplehostNumber(savedFrom, draft.ConnectionId, null, null, null)
                });
            }
            // Finds the item whose number equals the draft; -1 leaves the box unselected and
            // showing its placeholder.
            int fromIndex = fromBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i =>
                (i.Tag as samplehostNumber)?.PhoneNumber == draft.FromNumber);
            if (fromIndex >= 0) fromBox.SelectedIndex = fromIndex;
            fromBox.SelectionChanged += (_, _) =>
            {
                // Choosing the number that is already set returns early (ordinal compare), so the
                // saved connection is not replaced by the resolver's pick.
                if (fromBox.SelectedItem is not ComboBoxItem item) return;
                if (item.Tag is not samplehostNumber n ||
                    string.Equals(n.PhoneNumber, draft.FromNumber, StringComparison.Ordinal)) return;
                // The current connection is passed as the fallback; an empty result is stored as
                // null so "no connection" is always null rather than "".
                string bestConnection = PhoneConnectionResolver.PreferredConnection(
                    n.PhoneNumber, numbers, apps, draft.ConnectionId ?? "");
                draft = draft with
                {
                    FromNumber = n.PhoneNumber,
                    ConnectionId = bestConnection.Length == 0 ? null : bestConnection
                };
                Rebuild();
            };
            body.Children.Add(Row("From number", fromBox));

            // Connection: which samplehost Voice API (Call Control) application places the
            // calls.
            connBox = new ComboBox
            {
                MinWidth = 220,
                PlaceholderText = "Select Voice API connection"
            };
            AutomationProperties.SetAutomationId(connBox, "phone.settings.connection");
            // Each item's Tag holds the connection id string that is compared with
            // draft.ConnectionId.
            foreach (var option in connectionOptions)
                connBox.Items.Add(new ComboBoxItem { Content = option.Name, Tag = option.Id });
            // A saved connection id that is not among the options leaves the box unselected.
            int connIndex = connBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i =>
                (i.Tag as string) == draft.ConnectionId);
            if (connIndex >= 0) connBox.SelectedIndex = connIndex;
            connBox.SelectionChanged += (_, _) =>
            {
                if (connBox.SelectedItem is not ComboBoxItem item) return;
                // Reselecting the current connection is ignored, which avoids a pointless Rebuild.
                if (item.Tag is not string id ||
                    string.Equals(id, draft.ConnectionId, StringComparison.Ordinal)) return;
                draft = draft with { ConnectionId = id };
                Rebuild();
            };
            body.Children.Add(Row("Voice connection", connBox));

            // Shown only when the resolver returned a message, which needs loaded to be true.
            if (!string.IsNullOrEmpty(nonCallControlWarning))
            {
                var warningRow = new Grid { ColumnSpacing = 8 };
                warningRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                warningRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var icon = new FontIcon
                {
                    Glyph = "\uE7BA",
                    FontSize = 15,
                    Foreground = PageKit.Solid(PageKit.Orange),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                warningRow.Children.Add(icon);
                var warningText = PageKit.Text(
                    nonCallControlWarning, 12, color: PageKit.Solid(PageKit.Orange));
                Grid.SetColumn(warningText, 1);
                warningRow.Children.Add(warningText);
                var warningBar = PageKit.Card(warningRow);
                warningBar.BorderBrush = PageKit.Solid(PageKit.Orange);
                AutomationProperties.SetAutomationId(warningBar, "phone.settings.texml-warning");
                body.Children.Add(warningBar);
            }

            // ── Create / fix Call Control Application ────────────────────────
            if (hasKey && loaded && apps is not null && (apps.Count == 0 || selectedConnectionNeedsFix
                || invalidSavedConnection || needsCustomWebhookUrl))
            {
                var setup = new StackPanel { Spacing = 8 };
                // With an empty list the card explains creation; otherwise, if the selected
                // connection needs repair, it explains what is missing.
                if (apps.Count == 0)
                {
                    setup.Children.Add(PageKit.Text(
                        "This samplehost account has no Voice API (Call Control) application yet. "
                        + "TeXML applications created for AI Assistants can’t place outbound calls "
                        + "here. IxdaZo can create a Voice API connection, set up its Outbound "
                        + "Voice Profile, and link your number in one click.",
                        12, color: PageKit.Secondary));
                }
                else if (selectedConnectionNeedsFix)
                {
                    setup.Children.Add(PageKit.Text(
                        "The chosen Voice API application is missing an https:// webhook URL "
                        + "or Outbound Voice Profile, which samplehost requires before placing "
                        + "calls.",
                        12, color: PageKit.Secondary));
                }

                // The box is recreated on every rebuild, so its text is restored from
                // customWebhookUrl. The header says the URL is required once a failure has set
                // needsCustomWebhookUrl.
                var webhookBox = new TextBox
                {
                    Text = customWebhookUrl,
                    PlaceholderText = "https://voice-events.invalid/ixdazo",
                    Header = needsCustomWebhookUrl
                        ? "Webhook URL (required by samplehost)"
                        : "Custom webhook URL (optional)"
                };
                AutomationProperties.SetAutomationId(webhookBox, "phone.settings.webhook-url");
                // Only stores the text and does not rebuild, so typing keeps focus in the box.
                webhookBox.TextChanged += (_, _) => customWebhookUrl = webhookBox.Text;
                setup.Children.Add(webhookBox);
                setup.Children.Add(PageKit.Text(
                    "Leave blank to use IxdaZo’s no-server webhook address, or enter any "
                    + "https:// URL you own.",
                    11, color: PageKit.Tertiary));

                // Create is offered only when the account has no connections; otherwise Fix is
                // offered when the selection needs repair or the saved id is rejected.
                if (apps.Count == 0)
                {
                    var create = PageKit.Push(busy ? "Setting up…" : "Create Voice Connection",
                        () => { if (keys.ReadKey(controller.AccountId) is { } k) _ = CreateConn(k); },
                        emphasized: true);
                    create.IsEnabled = !busy;
                    AutomationProperties.SetAutomationId(create, "phone.settings.create-connection");
                    setup.Children.Add(create);
                }
                else if (selectedConnectionNeedsFix || invalidSavedConnection)
                {
                    var fix = PageKit.Push(busy ? "Fixing…" : "Fix Voice Connection",
                        () => { if (keys.ReadKey(controller.AccountId) is { } k) _ = FixConn(k); },
                        emphasized: true);
                    fix.IsEnabled = !busy;
                    AutomationProperties.SetAutomationId(fix, "phone.settings.fix-connection");
                    setup.Children.Add(fix);
                }
                body.Children.Add(PageKit.Card(setup));
            }

            // ── Assistant ──────────────────────────────────────────────────
            var assistantRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            asstBox = new ComboBox { MinWidth = 170 };
            AutomationProperties.SetAutomationId(asstBox, "phone.settings.assistant");
            foreach (var a in assistants)
                asstBox.Items.Add(new ComboBoxItem { Content = a.Name, Tag = a.Id });
            // A saved assistant that was not loaded is shown by its raw id so the selection
            // survives.
            if (draft.AssistantId is { } savedA &&
                !assistants.Any(a => a.Id == savedA))
            {
                asstBox.Items.Add(new ComboBoxItem { Content = savedA, Tag = savedA });
            }
            int asstIndex = asstBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i =>
                (i.Tag as string) == draft.AssistantId);
            if (asstIndex >= 0) asstBox.SelectedIndex = asstIndex;
            // Stores the id without rebuilding, so controls that depend on AssistantId, such as
            // the optimize button, change only at the next rebuild.
            asstBox.SelectionChanged += (_, _) =>
            {
                if (asstBox.SelectedItem is not ComboBoxItem item) return;
                if (item.Tag is string id) draft = draft with { AssistantId = id };
            };
            assistantRow.Children.Add(asstBox);
            var createAsst = PageKit.Quiet("Create", () =>
            {
                if (keys.ReadKey(controller.AccountId) is { } k) _ = CreateAsstAsync(k);
            });
            // Creating an assistant needs a saved key; busy also disables it.
            createAsst.IsEnabled = hasKey && !busy;
            AutomationProperties.SetAutomationId(createAsst, "phone.settings.create-assistant");
            assistantRow.Children.Add(createAsst);
            body.Children.Add(Row("AI Assistant", assistantRow));

            // ── Caller ─────────────────────────────────────────────────────
            body.Children.Add(PageKit.Header("Voice & Preferences"));
            // The box shows the draft's name as stored. On each change the trimmed text is saved,
            // with no rebuild, so focus stays in the box.
            ownerBox = new TextBox { Text = draft.OwnerName, PlaceholderText = "Your name (spoken on calls)", Width = 220 };
            AutomationProperties.SetAutomationId(ownerBox, "phone.settings.name");
            ownerBox.TextChanged += (_, _) => draft = draft with { OwnerName = ownerBox.Text.Trim() };
            body.Children.Add(Row("Your name", ownerBox));

            voiceBox = new ComboBox { MinWidth = 220 };
            // "Assistant default" option always present first.
            voiceBox.Items.Add(new ComboBoxItem { Content = "Assistant default", Tag = "" });
            foreach (string voice in VoicePresets)
                voiceBox.Items.Add(new ComboBoxItem { Content = voice, Tag = voice });
            // A null PreferredVoice is compared as "" so it matches the default entry; an unknown
            // saved voice gives -1 and selects index 0 without changing the draft.
            int voiceIndex = voiceBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i =>
                (i.Tag as string) == (draft.PreferredVoice ?? ""));
            voiceBox.SelectedIndex = voiceIndex >= 0 ? voiceIndex : 0;
            voiceBox.SelectionChanged += (_, _) =>
            {
                if (voiceBox.SelectedItem is not ComboBoxItem item) return;
                if (item.Tag is not string voice) return;
                draft = draft with { PreferredVoice = voice.Length == 0 ? null : voice };
            };
            body.Children.Add(Row("Call voice", voiceBox));

            // Empty On/Off content hides the switch's own labels, because the row already carries
            // one.
            recordSwitch = new ToggleSwitch { IsOn = draft.RecordCalls, OnContent = "", OffContent = "" };
            AutomationProperties.SetAutomationId(recordSwitch, "phone.settings.record");
            recordSwitch.Toggled += (_, _) => draft = draft with { RecordCalls = recordSwitch.IsOn };
            body.Children.Add(Row("Record calls", recordSwitch));

            resultsSwitch = new ToggleSwitch { IsOn = draft.SendResultsToChat, OnContent = "", OffContent = "" };
            AutomationProperties.SetAutomationId(resultsSwitch, "phone.settings.results");
            resultsSwitch.Toggled += (_, _) => draft = draft with { SendResultsToChat = resultsSwitch.IsOn };
            body.Children.Add(Row("Post call results in chat", resultsSwitch));

            // ── Diagnostics ────────────────────────────────────────────────
            body.Children.Add(PageKit.Header("Diagnostics & Guide"));
            var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Offered even without a key; RefreshDiagnosticsAsync passes whatever ReadKey returns,
            // null included.
            var check = PageKit.Push(busy ? "Checking…" : "Check My Setup",
                () => _ = RefreshDiagnosticsAsync(), emphasized: false);
            check.IsEnabled = !busy;
            AutomationProperties.SetAutomationId(check, "phone.settings.check");
            actionsRow.Children.Add(check);
            // Shown only when there is a key and an assistant id is set.
            if (hasKey && !string.IsNullOrWhiteSpace(draft.AssistantId))
            {
                var optimize = PageKit.Quiet("Optimize assistant for calls",
                    () => { if (keys.ReadKey(controller.AccountId) is { } k) _ = ApplyCallProfileAsync(k); });
                optimize.IsEnabled = !busy;
                AutomationProperties.SetAutomationId(optimize, "phone.settings.optimize");
                actionsRow.Children.Add(optimize);
            }
            // Hiding the dialog ends its ShowAsync await; the show loop then sees the flag and
            // opens the guide.
            var helpBtn = PageKit.Quiet("Setup & how to use", () =>
            {
                openGuideRequested = true;
                activeDialog?.Hide();
            });
            AutomationProperties.SetAutomationId(helpBtn, "phone.settings.guide");
            actionsRow.Children.Add(helpBtn);
            body.Children.Add(actionsRow);

            if (diagnostics is not null)
            {
                var rows = new StackPanel { Spacing = 6 };
                foreach (var row in diagnostics)
                {
                    var r = new Grid { ColumnSpacing = 8 };
                    r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    // Ready is green, Problem orange and Blocked red; any other state is drawn
                    // grey.
                    var color = row.State switch
                    {
                        PhoneSetupCheckState.Ready => PageKit.Green,
                        PhoneSetupCheckState.Problem => PageKit.Orange,
                        PhoneSetupCheckState.Blocked => PageKit.Red,
                        _ => PageKit.Rgb(142, 142, 147)
                    };
                    r.Children.Add(PageKit.Dot(color, 8));
                    var text = new StackPanel { Spacing = 1 };
                    text.Children.Add(PageKit.Text(row.Title, 13, bold: true));
                    text.Children.Add(PageKit.Text(row.Detail, 12, color: PageKit.Secondary));
                    // The fix hint appears only when the row has one, in the same color as its
                    // dot.
                    if (!string.IsNullOrEmpty(row.Fix))
                        text.Children.Add(PageKit.Text(row.Fix, 12, color: PageKit.Solid(color)));
                    Grid.SetColumn(text, 1);
                    r.Children.Add(text);
                    rows.Children.Add(r);
                }
                body.Children.Add(PageKit.Card(rows));
            }
        }

        // Returns the trimmed URL the user typed, or the built-in default address when the box is
        // blank or whitespace.
        string CustomWebhookOrDefault()
        {
            string typed = customWebhookUrl.Trim();
            if (typed.Length != 0) return typed;
            return "https://voice-events.invalid/ixdazo";
        }

        // When the default webhook address is rejected, ask the user for their own URL.
        void ReactToConnectionFailure(Exception ex, string apiKey)
        {
            // The message is formatted the same way as the error line, then lowercased so the
            // keyword checks below are case-insensitive. For example, a message containing
            // "Webhook URL" matches "webhook".
            string message = PhoneMessages.Format(ex, apiKey).ToLowerInvariant();
            // Once the user has typed a URL of their own, a failure no longer changes the flag.
            if (!string.IsNullOrWhiteSpace(customWebhookUrl)) return;
            if (message.Contains("webhook", StringComparison.Ordinal)
                || message.Contains("url", StringComparison.Ordinal)
                || message.Contains("10003", StringComparison.Ordinal))
                needsCustomWebhookUrl = true;
        }

        // Numbers and assistants must load, or the whole load fails into catch. The connection
        // list may fail on its own without stopping the load. When the assistants call throws,
        // numbers and apps have already been replaced but loaded stays false.
        async Task LoadAccount(string apiKey)
        {
            busy = true; errorMessage = null;
            statusMessage = "Loading samplehost numbers, voice connections, and assistants…";
            Rebuild();
            try
            {
                IReadOnlyList<samplehostNumber> phones = await api.AllPhoneNumbersAsync(apiKey);
                numbers = phones.ToList();
                try
                {
                    IReadOnlyList<samplehostCallControlAppSummary> connections
                        = await api.CallControlAppsAsync(apiKey);
                    apps = connections.ToList();
                }
                catch (Exception)
                {
                    // The Voice API connection list is optional; keep configuration usable.
                    apps = null;
                }
                IReadOnlyList<samplehostAssistant> voices = await api.AssistantsAsync(apiKey);
                assistants = voices.ToList();
                // Fills in defaults in order: the first number when none is saved, then a
                // connection for that number.
                if (string.IsNullOrWhiteSpace(draft.FromNumber)
                    && numbers.FirstOrDefault() is { } firstNumber)
                    draft = draft with { FromNumber = firstNumber.PhoneNumber };
                if (!string.IsNullOrWhiteSpace(draft.FromNumber))
                {
                    // Asks the resolver for the best connection for the From number, with the
                    // saved id as fallback.
                    string best = PhoneConnectionResolver.PreferredConnection(
                        draft.FromNumber, numbers, apps, draft.ConnectionId ?? "");
                    // The saved connection is replaced unless the resolver found nothing and the
                    // saved id is rejected. In that one case the rejected id is kept, so
                    // invalidSavedConnection stays true and the Fix button appears. For example, a
                    // saved id that the resolver rejects with best empty stays as it is, while a
                    // saved id it accepts with best empty becomes null.
                    if (!PhoneConnectionResolver.IsInvalidSavedConnection(draft.ConnectionId, apps)
                        || best.Length > 0)
                    {
                        draft = draft with { ConnectionId = best.Length == 0 ? null : best };
                    }
                }
                else if (apps?.Count == 1 && string.IsNullOrWhiteSpace(draft.ConnectionId))
                {
                    draft = draft with { ConnectionId = apps[0].Id };
                }
                // A lone assistant is chosen only when none is saved.
                if (string.IsNullOrWhiteSpace(draft.AssistantId) && assistants.Count == 1)
                    draft = draft with { AssistantId = assistants[0].Id };
                loaded = true;
                // An unknown connection list is reported as zero connections.
                int connCount = apps?.Count ?? 0;
                statusMessage = $"Loaded {numbers.Count} numbers, {connCount} Voice API connections, and {assistants.Count} assistants.";
            }
            catch (Exception ex)
            {
                errorMessage = PhoneMessages.Format(ex, apiKey);
                statusMessage = null;
            }
            finally
            {
                busy = false;
                Rebuild();
            }
        }

        // Provisions a new Voice API connection and merges the result into the local state. The
        // number sent is the one matching the draft, else the account's only number, else null.
        async Task CreateConn(string apiKey)
        {
            busy = true; errorMessage = null;
            statusMessage = "Creating Voice API connection…";
            Rebuild();
            try
            {
                samplehostNumber? selectedNumber =
                    numbers.FirstOrDefault(n => n.PhoneNumber == draft.FromNumber)
                    ?? (numbers.Count == 1 ? numbers[0] : null);
                string webhook = CustomWebhookOrDefault();
                (samplehostCallControlAppSummary app, samplehostNumber? updatedNumber)
                    = await api.ProvisionVoiceConnectionAsync(apiKey, selectedNumber, webhook);
                // The connection list may be null if listing failed during load; the new app is
                // added once, deduplicated by id.
                apps ??= new List<samplehostCallControlAppSummary>();
                if (!apps.Any(a => a.Id == app.Id)) apps.Add(app);
                if (updatedNumber is not null)
                {
                    // The provider's updated copy replaces the local number with the same
                    // non-blank Id; numbers without an Id are never replaced.
                    int i = numbers.FindIndex(n =>
                        !string.IsNullOrWhiteSpace(n.Id) && n.Id == updatedNumber.Id);
                    if (i >= 0) numbers[i] = updatedNumber;
                }
                // A From number already in the draft is kept; an empty one is filled from the
                // number sent to the API.
                draft = draft with
                {
                    FromNumber = string.IsNullOrWhiteSpace(draft.FromNumber)
                        ? selectedNumber?.PhoneNumber : draft.FromNumber,
                    ConnectionId = app.Id
                };
                // Success clears any earlier demand for a custom webhook URL, so the card reverts
                // to the optional wording.
                needsCustomWebhookUrl = false;
                statusMessage = $"Created Voice API connection “{app.ApplicationName ?? "IxdaZo Voice"}”.";
            }
            catch (Exception ex)
            {
                // Runs before the error line is set, so a webhook-related failure makes the next
                // rebuild ask for a URL.
                ReactToConnectionFailure(ex, apiKey);
                errorMessage = PhoneMessages.Format(ex, apiKey);
                statusMessage = null;
            }
            finally
            {
                busy = false;
                Rebuild();
            }
        }

        // Repairs the draft's connection, then reloads the connection list so NeedsFix is
        // evaluated on the provider's current data.
        async Task FixConn(string apiKey)
        {
            busy = true; errorMessage = null;
            statusMessage = "Fixing Voice API connection…";
            Rebuild();
            try
            {
                samplehostNumber? selectedNumber =
                    numbers.FirstOrDefault(n => n.PhoneNumber == draft.FromNumber)
                    ?? (numbers.Count == 1 ? numbers[0] : null);
                string webhook = CustomWebhookOrDefault();
                (string connectionId, string connectionName, samplehostNumber? updatedNumber)
                    = await api.RepairVoiceConnectionAsync(
                        apiKey, draft.ConnectionId, selectedNumber, webhook);
                try
                {
                    IReadOnlyList<samplehostCallControlAppSummary> connections
                        = await api.CallControlAppsAsync(apiKey);
                    apps = connections.ToList();
                }
                catch (Exception)
                {
                    apps = new List<samplehostCallControlAppSummary>
                    {
                        new(connectionId, connectionName, true, webhook, "configured")
                    };
                }
                // Updates the matching number the same way as CreateConn does.
                if (updatedNumber is not null)
                {
                    int i = numbers.FindIndex(n =>
                        !string.IsNullOrWhiteSpace(n.Id) && n.Id == updatedNumber.Id);
                    if (i >= 0) numbers[i] = updatedNumber;
                }
                // Selects the repaired connection's id and fills in the From number only when it
                // was empty.
                draft = draft with
                {
                    FromNumber = string.IsNullOrWhiteSpace(draft.FromNumber)
                        ? selectedNumber?.PhoneNumber : draft.FromNumber,
                    ConnectionId = connectionId
                };
                needsCustomWebhookUrl = false;
                statusMessage = $"Updated Voice API connection “{connectionName}”.";
            }
            catch (Exception ex)
            {
                ReactToConnectionFailure(ex, apiKey);
                errorMessage = PhoneMessages.Format(ex, apiKey);
                statusMessage = null;
            }
            finally
            {
                busy = false;
                Rebuild();
            }
        }

        // Creates an assistant with a fixed name plus the draft's owner name and voice, appends it
        // to the list and selects it, so the next rebuild shows it as the chosen item.
        async Task CreateAsstAsync(string apiKey)
        {
            busy = true; errorMessage = null;
            statusMessage = "Creating samplehost AI Assistant…";
            Rebuild();
            try
            {
                samplehostAssistant created = await api.CreateAssistantAsync(
                    apiKey, "IxdaZo Caller", draft.OwnerName, draft.PreferredVoice);
                assistants.Add(created);
                draft = draft with { AssistantId = created.Id };
                statusMessage = $"Created assistant “{created.Name}”.";
            }
            catch (Exception ex) { errorMessage = PhoneMessages.Format(ex, apiKey); statusMessage = null; }
            finally { busy = false; Rebuild(); }
        }

        // Returns before any busy or status change when no assistant is selected. The draft's
        // RecordCalls setting is passed along with the assistant id.
        async Task ApplyCallProfileAsync(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(draft.AssistantId)) return;
            busy = true; errorMessage = null;
            statusMessage = "Optimizing assistant for phone calls…";
            Rebuild();
            try
            {
                await api.OptimizeAssistantAsync(apiKey, draft.AssistantId!, draft.RecordCalls);
                statusMessage = "Assistant updated for smoother phone calls (deepgram/flux, interruptions, aicoustics).";
            }
            catch (Exception ex) { errorMessage = PhoneMessages.Format(ex, apiKey); statusMessage = null; }
            finally { busy = false; Rebuild(); }
        }

        // Saves the draft to the controller before checking, so the check sees the current edits
        // and those edits are stored even if the dialog is later cancelled.
        async Task RefreshDiagnosticsAsync()
        {
            busy = true; errorMessage = null; statusMessage = "Checking samplehost setup…";
            Rebuild();
            try
            {
                controller.SaveSetup(draft);
                // The key may be null here, because the Check button is enabled without one.
                string? apiKey = keys.ReadKey(controller.AccountId);
                diagnostics = await PhoneSetupCheck.RunAsync(api, apiKey, draft);
                statusMessage = null;
            }
            finally { busy = false; Rebuild(); }
        }

        // Lays out one settings row: the label fills the left column and the control sits at its
        // natural width on the right, both vertically centered.
        UIElement Row(string label, FrameworkElement control)
        {
            var grid = new Grid { ColumnSpacing = 12, MinHeight = 36 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = PageKit.Text(label, 14);
            title.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(title);
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
            return grid;
        }

        // Fills the body once before the first showing; the load started below redraws it again
        // when its results arrive.
        Rebuild();
        {
            // Auto-load when re-opened with a saved account.
            if (keys.ReadKey(controller.AccountId) is { } apiKey && apiKey.Length > 0)
                _ = LoadAccount(apiKey);
        }
        // "Setup & how to use" opens a second dialog. Choosing it closes this dialog
        // with the edits in memory (Save still applies them), shows the guide, and
        // rebuilds and reopens this dialog on the way back.
        ContentDialogResult choice;
        // Each pass wraps the same body in a new ScrollViewer and ContentDialog. The loop exits
        // when the dialog closes for any reason other than the guide button.
        for (;;)
        {
            // Reset so that only a guide click during this showing causes another pass.
            openGuideRequested = false;
            var scroll = new ScrollViewer { Content = body, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var dialog = new ContentDialog
            {
                Title = "Phone & Voice Settings",
                Content = scroll,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
            activeDialog = dialog;
            choice = await PageKit.ShowAsync(root, dialog);
            activeDialog = null;
            // Detaching the body from this ScrollViewer lets the next pass place it in a new one,
            // since a XAML element can have only one parent.
            scroll.Content = null;
            if (!openGuideRequested) break;
            // The form state is kept in memory while the guide dialog is open; the dialog is
            // rebuilt on return so it reflects that state.
            await PhoneGuideDialog.PresentAsync(root);
            Rebuild();
        }

        // Only the Save button writes the draft back; Cancel or any other close leaves the
        // controller's setup as it was, apart from a save already made by diagnostics.
        if (choice == ContentDialogResult.Primary) controller.SaveSetup(draft);
    }
}
