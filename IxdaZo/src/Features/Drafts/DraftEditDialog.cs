/*
 * Builds a modal editor prefilled from a draft's five fields, shows it, and turns the outcome into
 * a result or null. Each field is a TextBox with an automation id, stacked in a width-capped panel
 * inside a height-capped ScrollViewer. Save is enabled only while the body holds non-whitespace
 * text, and after Save every field is trimmed before the result is built.
 */
using Taltedex.Core.Drafts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using IxdaZo.Services;

namespace IxdaZo.Features.Drafts;

/// <summary>
/// Modal editor for a draft's recipients, subject, and body. Recipient fields are single-line
/// and the body scrolls; nothing truncates, and the action row is never pushed off-screen.
/// </summary>
public static class DraftEditDialog
{
    /// <summary>Shows the editor; the result carries the trimmed values the user saved with,
    /// or null when they dismiss it.</summary>
    public static async Task<DraftEditResult?> ShowAsync(Draft current, XamlRoot xamlRoot)
    {
        // With no XamlRoot there is nothing to host the dialog, so the caller gets the same null
        // as a dismissal.
        if (xamlRoot is null) return null;

        var toBox = new TextBox { Header = "To", Text = current.To, PlaceholderText = "Recipient" };
        AutomationProperties.SetAutomationId(toBox, "draft.edit.to");

        var ccBox = new TextBox { Header = "Cc", Text = current.Cc, PlaceholderText = "Comma-separated recipients" };
        AutomationProperties.SetAutomationId(ccBox, "draft.edit.cc");

        var bccBox = new TextBox { Header = "Bcc", Text = current.Bcc, PlaceholderText = "Comma-separated recipients" };
        AutomationProperties.SetAutomationId(bccBox, "draft.edit.bcc");

        var subjectBox = new TextBox { Header = "Subject", Text = current.Subject, PlaceholderText = "Subject" };
        AutomationProperties.SetAutomationId(subjectBox, "draft.edit.subject");

        // MaxHeight 280 plus the auto scrollbar below makes long text scroll inside the box
        // instead of growing the dialog.
        var bodyBox = new TextBox
        {
            Header = "Message",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Text = current.Body,
            MinHeight = 140,
            MaxHeight = 280
        };
        ScrollViewer.SetVerticalScrollBarVisibility(bodyBox, ScrollBarVisibility.Auto);
        AutomationProperties.SetAutomationId(bodyBox, "draft.edit.body");

        var panel = new StackPanel { Spacing = 10, MinWidth = 440, MaxWidth = 540 };
        panel.Children.Add(toBox);
        panel.Children.Add(ccBox);
        panel.Children.Add(bccBox);
        panel.Children.Add(subjectBox);
        panel.Children.Add(bodyBox);

        // Cap the content and scroll within it so the Save/Cancel row is always reachable.
        var body = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled
        };

        // An empty or all-space draft opens with Save disabled.
        var dialog = new ContentDialog
        {
            Title = "Edit Draft",
            Content = body,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(current.Body)
        };
        AutomationProperties.SetAutomationId(dialog, "draft.edit.dialog");
        // Re-applies the same rule on every edit: typing "  " keeps Save off, typing "Hi" turns it
        // on.
        bodyBox.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(bodyBox.Text);

        // Any result other than the primary one, including Cancel, counts as dismissal.
        if (await SafeDialog.ShowAsync(xamlRoot, dialog) != ContentDialogResult.Primary) return null;

        var trimmedBody = bodyBox.Text.Trim();
        // A whitespace-only body such as "   " trims to length 0 and yields null rather than a
        // result.
        if (trimmedBody.Length == 0) return null;

        return new DraftEditResult(toBox.Text.Trim(), ccBox.Text.Trim(), bccBox.Text.Trim(),
            subjectBox.Text.Trim(), trimmedBody);
    }
}
