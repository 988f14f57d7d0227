/*
 * Draws the key entry step that replaces the dialog's normal view while _keyEntry is set. Save
 * reads the typed key, clears the step and redraws, then hands the key to the model's
 * SaveKeyAsync. Cancel only clears and redraws.
 */
using Taltedex.Core.Browser;
using IxdaZo.Features.Capabilities;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace IxdaZo.Features.Browser;

/// <summary>Paste-your-key entry, showing the masked field in place while typing.</summary>
internal sealed partial class BrowserChoiceDialog
{
    /// <summary>The paste box: masked, name-labelled, and enabled only with text in it.</summary>
    private UIElement BuildKeyEntryView(PendingKeyEntry entry)
    {
        var panel = new StackPanel
        {
            Spacing = 10,
            Padding = new Thickness(0, 4, 0, 4),
            Children =
            {
                Kit.Text("Browser Use API Key", 16, bold: true),
                Kit.Text(
                    "Paste your Browser Use Cloud API key. It is stored on the computer "
                        + "running Taltedex and checked with Browser Use.",
                    13,
                    secondary: true)
            }
        };

        var input = new PasswordBox { PlaceholderText = "bu_…" };
        AutomationProperties.SetName(input, "Browser Use API Key");
        AutomationProperties.SetAutomationId(input, "browser.cloud.keyInput");
        panel.Children.Add(input);

        // ThenSwitch, set when the key is asked for by picking Browser Use Cloud, relabels the
        // button and tells SaveKeyAsync to switch as well. Save starts disabled because the box
        // starts empty.
        var save = Kit.Button(
            entry.ThenSwitch ? "Save & Switch" : "Save Key",
            () =>
            {
                // The key is read before the view is torn down. It is passed as typed, untrimmed,
                // although only the trimmed length decides whether Save is enabled.
                var key = input.Password;
                _keyEntry = null;
                Rebuild();
                // The save task is started and not awaited here.
                _model.SaveKeyAsync(key, entry.ThenSwitch, _life.Token);
            },
            accent: true,
            enabled: false);

        // Only text you can use enables Save, so a blank field can’t be saved.
        input.PasswordChanged += (_, _) => save.IsEnabled = input.Password.Trim().Length > 0;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Cancel drops the typed key without saving anything.
        buttons.Children.Add(Kit.Button("Cancel", () => { _keyEntry = null; Rebuild(); }, accent: false, enabled: true));
        buttons.Children.Add(save);
        panel.Children.Add(buttons);

        return panel;
    }
}
