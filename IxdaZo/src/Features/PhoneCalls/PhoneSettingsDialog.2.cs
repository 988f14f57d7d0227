/*
 * Builds and shows a modal Telnyx phone-settings dialog covering the API key, calling number,
 * voice connection, AI assistant, voice preferences and a setup check. Every edit replaces a local
 * draft record through `with` expressions instead of touching the controller. The shared locals
 * (draft, numbers, assistants, diagnostics, statusMessage, busy) are captured by the nested
 * functions, and any change to them is followed by a call to Rerender, which rebuilds the whole
 * body. Remote loading, assistant creation and diagnostics run without being awaited by their
 * buttons; each sets busy and a status message first and clears busy in a finally block. The draft
 * is written through controller.SaveSetup when diagnostics run and when the user confirms with
 * Save.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.PhoneCalls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Features.Kanban;

namespace IxdaZo.Features.PhoneCalls;

/// <summary>Phone &amp; Voice Settings dialog. Changes are saved when the user confirms with Save.</summary>
public static class PhoneSettingsDialog
{
    /// <summary>
    /// Returns once the dialog closes; remote loads started along the way are not awaited and may
    /// still finish while the dialog is open.
    /// </summary>
    public static async Task PresentAsync(XamlRoot root, PhoneCallController controller,
        ITelnyxApi api, IPhoneKeyStore keys)
    {
        // Working copy of the setup; reassigning it with `with` never changes controller.Setup
        // until SaveSetup is called.
        var draft = controller.Setup;
        // Captured by the nested functions below; LoadRemoteAsync swaps in new lists, and Rerender
        // reads whatever the variables hold at that moment.
        List<TelnyxNumber> numbers = new();
        List<TelnyxAssistant> assistants = new();
        IReadOnlyList<PhoneSetupCheckRow>? diagnostics = null;
        string? statusMessage = null;
        // While true, Connect, Create and Check are disabled so no second remote operation can
        // start from the dialog.
        bool busy = false;

        // ---- Sections ----
        var body = new StackPanel { Spacing = 8, MinWidth = 460 };

        // Clears and recreates every control on each call, so event handlers are attached to fresh
        // controls each time and nothing is patched in place.
        void Rerender()
        {
            body.Children.Clear();

            // 1. Connect
            body.Children.Add(PageKit.Header("Telnyx Account"));
            // A missing, empty or whitespace-only stored key counts as disconnected and shows the
            // key entry row instead of the saved-key card.
            bool hasKey = !string.IsNullOrWhiteSpace(keys.ReadKey(controller.AccountId));
            if (hasKey)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(PageKit.Text("Telnyx API key saved in Windows Credential Locker.", 13,
                    color: PageKit.Secondary));
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                buttons.Children.Add(PageKit.Quiet("Refresh", () =>
                {
                    var savedKey = keys.ReadKey(controller.AccountId);
                    // Reloads numbers and assistants with the stored key; a null key starts
                    // nothing.
                    if (savedKey is not null) _ = LoadRemoteAsync(savedKey);
                }));
                var disconnectButton = PageKit.Quiet("Disconnect", () =>
                {
                    // Clears the loaded lists and diagnostics along with the key, but the draft
                    // keeps its number, connection and assistant values.
                    controller.RemoveApiKey(); numbers.Clear(); assistants.Clear(); diagnostics = null; Rerender();
                });
                disconnectButton.Foreground = PageKit.Critical;
                buttons.Children.Add(disconnectButton);
                Grid.SetColumn(buttons, 1);
                row.Children.Add(buttons);
                body.Children.Add(PageKit.Card(row));
            }
            else
            {
                var hint = new Grid { ColumnSpacing = 8 };
                hint.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                hint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var keyBox = new PasswordBox { PlaceholderText = "KEY019…" };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(keyBox, "phone.settings.key");
                hint.Children.Add(keyBox);
                var connectButton = PageKit.Push("Connect Telnyx", () =>
                {
                    var key = keyBox.Password.Trim();
                    // An empty or all-space entry is ignored, so nothing is saved or loaded.
                    if (key.Length == 0) return;
                    // The key is saved before loading so the Rerender that LoadRemoteAsync
                    // performs first already finds a key and shows the saved-key card.
                    controller.SaveApiKey(key);
                    _ = LoadRemoteAsync(key);
                }, accent: true);
                connectButton.IsEnabled = !busy;
                Grid.SetColumn(connectButton, 1);
                hint.Children.Add(connectButton);
                body.Children.Add(hint);
            }

            // 2. Calling configuration
            body.Children.Add(PageKit.Header("Calling Configuration"));

            var fromBox = new ComboBox { MinWidth = 200, PlaceholderText = "Select or type in Telnyx" };
            foreach (var num in numbers)
                fromBox.Items.Add(new ComboBoxItem { Content = PhoneFormatting.FormatShown(num.PhoneNumber), Tag = num });
            // When the draft holds a number that the loaded list lacks, for example before loading
            // finishes, a synthetic item keeps it visible and selectable.
            if (draft.FromNumber is not null && !numbers.Any(n => n.PhoneNumber == draft.FromNumber))
                fromBox.Items.Add(new ComboBoxItem { Content = PhoneFormatting.FormatShown(draft.FromNumber), Tag = new TelnyxNumber(draft.FromNumber, draft.ConnectionId, null, null) });
            // Matches by phone number; when nothing matches, the index is -1 and the box is left
            // without a selection.
            int fromIndex = fromBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(
                i => (i.Tag as TelnyxNumber)?.PhoneNumber == draft.FromNumber);
            // The index is set before SelectionChanged is subscribed, so showing the current value
            // never writes back to the draft.
            if (fromIndex >= 0) fromBox.SelectedIndex = fromIndex;
            fromBox.SelectionChanged += (_, __) =>
            {
                if (fromBox.SelectedItem is ComboBoxItem item && item.Tag is TelnyxNumber num)
                    draft = draft with { FromNumber = num.PhoneNumber, ConnectionId = num.ConnectionId ?? draft.ConnectionId };
            };
            body.Children.Add(Row("From number", fromBox));

            var connBox = new TextBox { Text = draft.ConnectionId ?? "", PlaceholderText = "Call Control Application ID", Width = 200 };
            // Whitespace-only text is stored as null, and any other text is trimmed.
            connBox.TextChanged += (_, __) => draft = draft with { ConnectionId = string.IsNullOrWhiteSpace(connBox.Text) ? null : connBox.Text.Trim() };
            body.Children.Add(Row("Voice connection ID", connBox));

            var assistantRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var asstBox = new ComboBox { MinWidth = 160 };
            foreach (var a in assistants)
                asstBox.Items.Add(new ComboBoxItem { Content = a.Name, Tag = a.Id });
            // An assistant ID not among the loaded assistants is still shown, with the raw ID as
            // its label.
            if (draft.AssistantId is not null && !assistants.Any(a => a.Id == draft.AssistantId))
                asstBox.Items.Add(new ComboBoxItem { Content = draft.AssistantId, Tag = draft.AssistantId });
            int asstIndex = asstBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(
                i => i.Tag as string == draft.AssistantId);
            if (asstIndex >= 0) asstBox.SelectedIndex = asstIndex;
            asstBox.SelectionChanged += (_, __) =>
            {
                if (asstBox.SelectedItem is ComboBoxItem item && item.Tag is string id)
                    draft = draft with { AssistantId = id };
            };
            assistantRow.Children.Add(asstBox);
            var createButton = PageKit.Quiet("Create", async () =>
            {
                // Needs the stored key; when none is saved the click does nothing.
                var key = keys.ReadKey(controller.AccountId);
                if (key is null) return;
                // Re-renders before the await so the busy state and progress text appear while the
                // request runs.
                busy = true; statusMessage = "Creating Telnyx AI Assistant…"; Rerender();
                try
                {
                    var created = await api.CreateAssistantAsync(key, "Taltedex Phone Assistant",
                        draft.OwnerName, draft.PreferredVoice);
                    assistants.Add(created);
                    // The new assistant is appended and becomes the selection in the draft, so the
                    // Rerender in finally shows it selected.
                    draft = draft with { AssistantId = created.Id };
                    statusMessage = $"Created assistant “{created.Name}”.";
                }
                catch (System.Exception ex) { statusMessage = PhoneMessages.Format(ex, key); }
                finally { busy = false; Rerender(); }
            });
            // Creating an assistant needs a saved key as well as no other operation in progress.
            createButton.IsEnabled = hasKey && !busy;
            assistantRow.Children.Add(createButton);
            body.Children.Add(Row("AI Assistant", assistantRow));

            // 3. Voice & preferences
            body.Children.Add(PageKit.Header("Voice & Preferences"));
            var ownerBox = new TextBox { Text = draft.OwnerName, PlaceholderText = "Your name (spoken on calls)", Width = 200 };
            // The trimmed name is stored on every keystroke, while the box keeps the untrimmed
            // text until the next Rerender.
            ownerBox.TextChanged += (_, __) => draft = draft with { OwnerName = ownerBox.Text.Trim() };
            body.Children.Add(Row("Your name", ownerBox));

            var voiceBox = new ComboBox { MinWidth = 200 };
            // The first entry is tagged with an empty string, which the handler below turns into a
            // null PreferredVoice.
            voiceBox.Items.Add(new ComboBoxItem { Content = "Assistant default", Tag = "" });
            foreach (var v in VoicePresets) voiceBox.Items.Add(new ComboBoxItem { Content = v, Tag = v });
            int voiceIndex = voiceBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i => i.Tag as string == (draft.PreferredVoice ?? ""));
            // A null voice matches the empty tag at index 0, and "Telnyx.NaturalHD.orion" matches
            // index 4; a voice not in the list also shows as index 0 but stays in the draft until
            // the user picks another.
            voiceBox.SelectedIndex = voiceIndex >= 0 ? voiceIndex : 0;
            voiceBox.SelectionChanged += (_, __) =>
            {
                if (voiceBox.SelectedItem is ComboBoxItem item && item.Tag is string v)
                    draft = draft with { PreferredVoice = v.Length == 0 ? null : v };
            };
            body.Children.Add(Row("Call voice", voiceBox));

            // Empty On and Off content hides the switch's own labels, since the row label
            // describes it.
            var recordSwitch = new ToggleSwitch { IsOn = draft.RecordCalls, OnContent = "", OffContent = "" };
            recordSwitch.Toggled += (_, __) => draft = draft with { RecordCalls = recordSwitch.IsOn };
            body.Children.Add(Row("Record calls", recordSwitch));

            var resultsSwitch = new ToggleSwitch { IsOn = draft.SendResultsToChat, OnContent = "", OffContent = "" };
            resultsSwitch.Toggled += (_, __) => draft = draft with { SendResultsToChat = resultsSwitch.IsOn };
            body.Children.Add(Row("Post call results in chat", resultsSwitch));

            // 4. Diagnostics
            body.Children.Add(PageKit.Header("Diagnostics"));
            // The label follows the shared busy flag, so it also reads "Checking…" while numbers
            // load or an assistant is being created.
            var checkButton = PageKit.Push(busy ? "Checking…" : "Check My Setup", () =>
            {
                _ = RunDiagnosticsAsync();
            });
            checkButton.IsEnabled = !busy;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(checkButton, "phone.settings.check");
            body.Children.Add(checkButton);
            if (!string.IsNullOrEmpty(statusMessage))
                body.Children.Add(PageKit.Text(statusMessage, 12, color: PageKit.Secondary));

            if (diagnostics is not null)
            {
                var diagList = new StackPanel { Spacing = 6 };
                // Each row is a coloured dot beside the check's title, its detail and, when
                // present, its fix text.
                foreach (var row in diagnostics)
                {
                    // Any state other than Pass, Warn or Fail is drawn in grey.
                    var color = row.State switch
                    {
                        PhoneSetupCheckState.Pass => PageKit.Green,
                        PhoneSetupCheckState.Warn => PageKit.Orange,
                        PhoneSetupCheckState.Fail => PageKit.Red,
                        _ => PageKit.Rgb(142, 142, 147),
                    };
                    var diagRow = new Grid { ColumnSpacing = 8 };
                    diagRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    diagRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    diagRow.Children.Add(PageKit.Dot(color));
                    var diagText = new StackPanel { Spacing = 1 };
                    diagText.Children.Add(PageKit.Text(row.Title, 13, bold: true));
                    diagText.Children.Add(PageKit.Text(row.Detail, 12, color: PageKit.Secondary));
                    if (!string.IsNullOrEmpty(row.Fix))
                        diagText.Children.Add(PageKit.Text(row.Fix, 12, color: PageKit.Solid(color)));
                    Grid.SetColumn(diagText, 1);
                    diagRow.Children.Add(diagText);
                    diagList.Children.Add(diagRow);
                }
                body.Children.Add(PageKit.Card(diagList));
            }
        }

        // Load remote data (called by the Connect / Refresh buttons)
        async Task LoadRemoteAsync(string apiKey)
        {
            // Numbers are fetched before assistants; if the numbers call throws, both lists keep
            // their previous contents, and if the assistants call throws, only the numbers are
            // replaced.
            busy = true; statusMessage = "Loading Telnyx numbers and assistants…"; Rerender();
            try
            {
                var loadedNumbers = await api.AllPhoneNumbersAsync(apiKey);
                numbers = loadedNumbers.ToList();
                var loadedAssistants = await api.AssistantsAsync(apiKey);
                assistants = loadedAssistants.ToList();
                // Only empty draft fields are defaulted to the first loaded number and first
                // assistant, so existing choices are never overwritten.
                if (draft.FromNumber is null)
                {
                    if (numbers.FirstOrDefault() is { } n)
                        draft = draft with { FromNumber = n.PhoneNumber, ConnectionId = n.ConnectionId ?? draft.ConnectionId };
                }
                if (draft.AssistantId is null && assistants.FirstOrDefault() is { } a)
                    draft = draft with { AssistantId = a.Id };
                // For example, 2 numbers and 0 assistants gives "Loaded 2 numbers and 0
                // assistants."
                statusMessage = $"Loaded {numbers.Count} numbers and {assistants.Count} assistants.";
            }
            catch (System.Exception ex) { statusMessage = PhoneMessages.Format(ex, apiKey); }
            finally { busy = false; Rerender(); }
        }

        // Save changes and refresh diagnostics
        async Task RunDiagnosticsAsync()
        {
            busy = true; statusMessage = "Checking Telnyx setup…"; Rerender();
            try
            {
                // The draft is persisted before checking, so running diagnostics saves the
                // settings even if the dialog is later cancelled.
                controller.SaveSetup(draft);
                // The stored key is passed as read, including when it is null.
                diagnostics = await PhoneSetupCheck.RunAsync(api, keys.ReadKey(controller.AccountId), draft);
                // An exception skips this line, so the "Checking" text stays, while finally still
                // clears busy and re-renders.
                statusMessage = null;
            }
            finally { busy = false; Rerender(); }
        }

        // The first render happens before any loading so the dialog opens with content.
        Rerender();

        // Read existing key immediately (populate numbers/assistants)
        var existingKey = keys.ReadKey(controller.AccountId);
        // When a key is already stored, numbers and assistants start loading as soon as the dialog
        // is built.
        if (existingKey is not null && existingKey.Length > 0)
            _ = LoadRemoteAsync(existingKey);

        // Scrolling is limited to a height of 560 so the sections stay inside the dialog.
        var dialog = new ContentDialog
        {
            Title = "Phone & Voice Settings",
            Content = new ScrollViewer { Content = body, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        var result = await PageKit.ShowAsync(root, dialog);
        // Cancel or dismissal leaves the controller's setup untouched, apart from any save already
        // made by the diagnostics check.
        if (result == ContentDialogResult.Primary)
            controller.SaveSetup(draft);
    }

    /// <summary>
    /// Lays out one settings line, with the label in the stretching left column and the control in
    /// the auto-sized right column, both vertically centred.
    /// </summary>
    private static FrameworkElement Row(string label, FrameworkElement control)
    {
        var row = new Grid { ColumnSpacing = 12, MinHeight = 36 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = PageKit.Text(label, 14, bold: false, color: null);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// Voice IDs listed after "Assistant default"; each entry is its own label and tag, so a chosen
    /// preset is stored in PreferredVoice verbatim.
    /// </summary>
    private static readonly string[] VoicePresets = new[]
    {
        "Telnyx.KokoroTTS.af_heart", "Telnyx.KokoroTTS.am_adam", "Telnyx.NaturalHD.astra", "Telnyx.NaturalHD.orion",
    };
}
