/*
 * Shows a modal dialog with a masked entry box and a paste button, and turns the button the user
 * pressed into a Save, Remove or Cancel result. Save is enabled only while the trimmed entry is
 * non-empty, and Remove is offered only when isSet says a value already exists.
 */
using IxdaZo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Capabilities;

/// A new value for a secret the machine keeps. The secret stays masked.
internal static class SecretDialog
{
    /// <summary>
    /// Closed set of outcomes for callers to switch on; only Save carries text, already trimmed.
    /// </summary>
    public abstract record Result
    {
        public sealed record Save(string Value) : Result;
        public sealed record Remove : Result;
        public sealed record Cancel : Result;
    }

    public static async Task<Result> ShowAsync(XamlRoot root, string title, string name, bool isSet, string placeholder)
    {
        var box = new PasswordBox { PlaceholderText = placeholder ?? (isSet ? "Enter a new value" : "Paste the key"), Width = 320 };
        AutomationProperties.SetName(box, name);
        // A null paste result leaves the box unchanged.
        var paste = Kit.Button("Paste", async () => { var text = await Kit.Paste(); if (text is not null) box.Password = text; });
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        entry.Children.Add(box);
        entry.Children.Add(paste);
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Kit.Text(name, 12, false, true, true, Kit.Secondary));
        body.Children.Add(entry);
        body.Children.Add(Kit.Text(isSet ? "A value is stored on the computer running Taltedex. Saving replaces it." : "Stored on the computer running Taltedex for this bot.", 12, secondary: true));
        // An empty SecondaryButtonText hides Remove, so Secondary can only come back when isSet is
        // true.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            SecondaryButtonText = isSet ? "Remove" : "",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Text such as "   " trims to nothing and keeps Save disabled.
        box.PasswordChanged += (_, _) => dialog.IsPrimaryButtonEnabled = box.Password.Trim().Length > 0;
        var result = await Kit.Show(root, dialog);
        var value = box.Password.Trim();
        // The box is emptied after reading; only the trimmed copy leaves.
        box.Password = "";
        // A Primary result with a blank value still falls through to Cancel.
        return result switch
        {
            ContentDialogResult.Primary when value.Length > 0 => new Result.Save(value),
            ContentDialogResult.Secondary => new Result.Remove(),
            _ => new Result.Cancel(),
        };
    }
}
