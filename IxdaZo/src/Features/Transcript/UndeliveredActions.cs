/*
 * Tracks messages whose delivery is unconfirmed and acts on them. Clicking the line built by
 * CheckLine starts Check, which holds the message id in a shared set while it asks the session and
 * redraws the item before and after, so CheckLine, reading the set through IsChecking, switches
 * between link and plain text. Perform runs the resend and delete menu choices.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Transcripts;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Transcript;

/// Actions for a message whose delivery is unconfirmed: check whether the computer running Taltedex
/// got it, send it again, or delete it.
public static class UndeliveredActions
{
    /// <summary>
    /// Ids with a check in flight, shared by all items; every access locks the set itself.
    /// </summary>
    static readonly HashSet<string> Checking = new();

    public static bool IsChecking(string messageId) { lock (Checking) return Checking.Contains(messageId); }

    public static FrameworkElement CheckLine(MessageItem item, Brush critical)
    {
        var checking = IsChecking(item.Message.Id);
        var t = new TextBlock
        {
            Text = checking ? "Checking Delivery…" : "Delivery Unconfirmed · Check",
            FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = critical,
        };
        // While a check runs, or when the item has no owner, the line is plain text and cannot
        // start another check.
        if (checking || item.Owner is null)
        {
            t.HorizontalAlignment = HorizontalAlignment.Left; t.Margin = new Thickness(0, 3, 2, 0);
            return t;
        }
        var owner = item.Owner;
        var button = new HyperlinkButton
        {
            Content = t, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 1, -4, 0),
            HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 0,
        };
        AutomationProperties.SetAutomationId(button, "chat.delivery-check");
        AutomationProperties.SetName(button, "Delivery Unconfirmed · Check");
        AutomationProperties.SetHelpText(button, "Checks whether the computer running Taltedex got this message");
        // The task is discarded; Check catches and logs session failures itself.
        button.Click += (_, _) => _ = Check(item, owner.Session);
        return button;
    }

    public static async Task Check(MessageItem item, ChatSession session)
    {
        var id = item.Message.Id;
        // Add returns false for an id already present, so a repeated click during a check returns
        // at once.
        lock (Checking) { if (!Checking.Add(id)) return; }
        item.Redraw();
        bool? found = null;
        // On exception found stays null, which selects the retry notice; the finally clears the id
        // and redraws even then.
        try { found = await session.CheckDeliveryAsync(id); }
        catch (Exception e) { AppLog.Error("transcript", e); }
        finally { lock (Checking) { Checking.Remove(id); } item.Redraw(); }

        // Only confirmed delivery skips the notice.
        var message = found == true ? null
            : found == false ? "The computer running Taltedex doesn’t have this message yet."
            : "Couldn’t check right now. Try again in a moment.";
        if (message is null) return;
        // The notice appears only if the open chat page belongs to the same session.
        if (ChatPage.Current is { } chat && chat.StoredId == session.StoredId)
            chat.ShowNotice(message, TimeSpan.FromSeconds(3), resendable: false);
    }

    public static void Perform(ChatSession session, MessageMenuItem id, string messageId)
    {
        switch (id)
        {
            case MessageMenuItem.Retry:
                // The fault-only continuation reads Exception so a failed resend is observed; a
                // null task gets nothing attached.
                session.SendAgain(messageId)?.ContinueWith(t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
                break;
            case MessageMenuItem.Delete:
                session.DeleteUndelivered(messageId);
                break;
        }
    }
}
