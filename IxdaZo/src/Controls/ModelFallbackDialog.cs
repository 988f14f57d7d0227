/*
 * The detail behind a model fallback notice: which model failed and why, which one answered, when
 * the first can be tried again, the fix command the reason names and the settings it mentions.
 * Choose a Model and Provider Settings use the caller's actions, or the settings window without.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Chat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Controls;

/// <summary>
/// Builds the fallback detail dialog; BuildTechnicalDump supplies both its selectable text and a
/// plain string that can be used on its own.
/// </summary>
public static class ModelFallbackDialog
{
    /// <summary>
    /// Each optional action left null either hides its button (runInTerminal, setEnvVar) or, for
    /// openModels and openProviders, falls back to opening the settings window.
    /// </summary>
    public static async Task ShowAsync(XamlRoot? root, ModelFallbackRow.DetailModel detail,
        Action? openModels, Action? openProviders, Action<string>? runInTerminal, Action<string>? setEnvVar)
    {
        var body = new StackPanel { Spacing = 8, MaxWidth = 460 };
        // The dump is selectable, so the user can copy any part of it straight from the dialog.
        body.Children.Add(new TextBlock { Text = BuildTechnicalDump(detail), TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
        // The fix-command row exists only when there is a primary command, and Run in Terminal
        // also needs both a runnable command and a runInTerminal action.
        if (detail.PrimaryCommand is { } command)
        {
            var copy = new Button { Content = "Copy Fix Command" };
            copy.Click += (_, _) => SafeClipboard.TrySetText(command);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { copy } };
            if (detail.RunnableCommand is { } runnable && runInTerminal is not null)
            {
                var run = new Button { Content = "Run in Terminal" };
                run.Click += (_, _) => runInTerminal(runnable);
                row.Children.Add(run);
            }
            body.Children.Add(row);
        }
        // One Set button is added per mentioned setting, and none at all when the list is empty or
        // no setEnvVar action was given.
        if (setEnvVar is not null)
            foreach (var name in detail.Fallback.MentionedEnvVars)
            {
                var set = new Button { Content = $"Set {name}…" };
                set.Click += (_, _) => setEnvVar(name);
                body.Children.Add(set);
            }
        // Close is the default button, so pressing Enter dismisses the dialog without acting.
        var dialog = new ContentDialog
        {
            Title = "Model Fallback",
            Content = new ScrollViewer { Content = body },
            PrimaryButtonText = "Choose a Model",
            SecondaryButtonText = "Provider Settings",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
        };
        // Any result other than Primary or Secondary, including Close, does nothing further.
        switch (await SafeDialog.ShowAsync(root, dialog))
        {
            case ContentDialogResult.Primary:
                if (openModels is not null) openModels(); else SettingsWindows.Show("models");
                break;
            case ContentDialogResult.Secondary:
                if (openProviders is not null) openProviders(); else SettingsWindows.Show("providers");
                break;
        }
    }

    /// <summary>Everything the notice knows, as plain lines for a bug report.</summary>
    public static string BuildTechnicalDump(ModelFallbackRow.DetailModel detail)
    {
        var f = detail.Fallback;
        var text = new StringBuilder();
        // The provider is added only when present, so primary "a" with provider "b" gives "Primary
        // model: a via b", and with no provider just "Primary model: a".
        text.AppendLine($"Primary model: {f.Primary}{(f.PrimaryProvider is { } p ? " via " + p : "")}");
        text.AppendLine($"Answered by: {f.Fallback}{(f.FallbackProvider is { } q ? " via " + q : "")}");
        text.AppendLine($"Category: {f.Category}");
        // Optional fields that are null are left out rather than printed empty.
        if (f.Reason is { } reason) text.AppendLine($"Reason: {reason}");
        if (f.HttpStatus is { } status) text.AppendLine($"Status: {status}");
        if (f.RetryAfterSeconds is { } seconds) text.AppendLine($"Primary retry in: {seconds} s");
        if (detail.PrimaryCommand is { } command) text.AppendLine($"Fix command: {command}");
        if (f.MentionedEnvVars.Count > 0) text.AppendLine($"Settings mentioned: {string.Join(", ", f.MentionedEnvVars)}");
        // TrimEnd drops the trailing newline that the last AppendLine leaves when there is no
        // notice text.
        if (f.RawText.Length > 0) text.Append($"Notice: {f.RawText}");
        return text.ToString().TrimEnd();
    }
}
