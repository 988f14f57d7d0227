/*
 * Draws the confirmation step that replaces the dialog's normal view while _confirm is set, and
 * builds the Remove Key action that sets it. Elsewhere a button stores a PendingConfirm and calls
 * Rebuild, which then shows BuildConfirmView. Both of its buttons clear _confirm and redraw, and
 * only the action button starts the stored Run.
 */
using Taltedex.Core.Browser;
using IxdaZo.Features.Capabilities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace IxdaZo.Features.Browser;

/// <summary>A consequential confirmation: what happens and the button that does it.</summary>
internal sealed partial class BrowserChoiceDialog
{
    /// <summary>The confirmation: its title, what happens, and Cancel beside the button that does it.</summary>
    private UIElement BuildConfirmView(PendingConfirm confirm)
    {
        var panel = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(0, 4, 0, 4),
            Children =
            {
                Kit.Text(confirm.Title, 16, bold: true),
                Kit.Text(confirm.Message, 14, secondary: true)
            }
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        buttons.Children.Add(Kit.Button(
            "Cancel",
            () =>
            {
                // Clearing _confirm before Rebuild is what brings the normal view back; nothing is
                // run.
                _confirm = null;
                Rebuild();
            },
            accent: false,
            enabled: true));

        var go = Kit.Button(
            confirm.Action,
            () =>
            {
                // The view is cleared and redrawn before Run starts, so progress reported through
                // the model's Changed event lands on the normal view. The returned Task is not
                // awaited here.
                var run = confirm.Run;
                _confirm = null;
                Rebuild();
                run();
            },
            accent: !confirm.Destructive,
            enabled: true);
        // A destructive action drops the accent style and uses the critical colour instead, as
        // Remove Key does.
        if (confirm.Destructive)
        {
            go.Foreground = Kit.Critical;
        }
        buttons.Children.Add(go);
        panel.Children.Add(buttons);

        return panel;
    }

    /// <summary>Asks before removing the key; a hosted bot falls back to Taltedex Cloud’s browser.</summary>
    private Action Forget(BrowserCloud _, bool? hosted)
    {
        // Nothing is asked until the Remove button is clicked. Only hosted == true gives the
        // Taltedex Cloud wording, while false or null gives the own-computer wording.
        return () =>
        {
            _confirm = new PendingConfirm(
                "Remove Browser Use API Key?",
                $"Bots using Browser Use Cloud will switch back to "
                    + $"{($"{(hosted == true ? "Taltedex Cloud’s browser" : "their own browser on the computer running Taltedex")}")}.",
                "Remove Key",
                Destructive: true,
                () => _model.ForgetKeyAsync(_life.Token));
            Rebuild();
        };
    }
}
