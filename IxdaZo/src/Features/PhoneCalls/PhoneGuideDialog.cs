/*
 * Builds the in-app phone-call help dialog. PresentAsync wraps the element tree from BuildContent
 * in a height-capped ScrollViewer inside a ContentDialog and shows it through PageKit.ShowAsync
 * against the caller's XamlRoot. BuildContent stacks four PageKit cards: numbered setup steps,
 * icon-led usage rows, troubleshooting with a copy button, and verification limits. GuideStep and
 * GuideRow supply the two row layouts. The only interactive piece is the copy button, whose click
 * handler changes the title text and icon created beside it, so no state outlives one built tree.
 */
using IxdaZo.Features.Kanban;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.PhoneCalls;

/// <summary>
/// In-app instructions for setting up and using phone calls.
/// </summary>
public static class PhoneGuideDialog
{
    /// <summary>
    /// Returns the task from PageKit.ShowAsync, so a caller can await the dialog's dismissal. The
    /// root must belong to a loaded window, because a ContentDialog can only be shown within one.
    /// </summary>
    public static Task PresentAsync(XamlRoot root)
    {
        // The ScrollViewer's MaxHeight of 560 keeps the long guide inside the dialog, and the Auto
        // setting shows a scroll bar only when the content overflows. Close is the only button and
        // also the default, so pressing Enter dismisses the dialog.
        var d = new ContentDialog
        {
            Title = "Phone Calls — Setup & how to use",
            Content = new ScrollViewer { Content = BuildContent(), MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        // The automation ID gives UI tests and assistive tools a fixed handle on the dialog,
        // whatever its title text.
        AutomationProperties.SetAutomationId(d, "phone.guide");
        return PageKit.ShowAsync(root, d);
    }

    /// <summary>
    /// Every call creates new elements, which matters because a XAML element can only have one
    /// parent at a time. Sections appear in the order they are added to the panel.
    /// </summary>
    public static FrameworkElement BuildContent()
    {
        // The width range of 460 to 560 bounds how wide the wrapped paragraphs run, whatever size
        // the dialog takes.
        var panel = new StackPanel { Spacing = 8, MinWidth = 460, MaxWidth = 560 };
        panel.Children.Add(PageKit.Header("Quick setup"));

        // The step numbers are plain strings drawn exactly as given. Reordering the Add calls
        // without renumbering them would show the steps out of sequence.
        var steps = new StackPanel { Spacing = 10 };
        steps.Children.Add(GuideStep("1", "Add credit & get a samplehost number",
            "In portal.samplehost.com, add a few dollars of credit under Billing and buy an active voice number under Numbers › Buy Numbers."));
        steps.Children.Add(GuideStep("2", "Connect your samplehost API key",
            "Create an API key under Keys & Credentials › API Keys and paste it into Phone Settings. Your key stays in Windows Credential Locker and is never sent to your gateway."));
        steps.Children.Add(GuideStep("3", "Create your Voice API connection & AI Assistant",
            "Use Create Voice Connection and Create right in Phone Settings. One click configures an Outbound Voice Profile, a Voice API (Call Control) application, your number assignment, and a tuned voice assistant."));
        steps.Children.Add(GuideStep("4", "Run Check My Setup",
            "Click Check My Setup in Phone Settings to confirm your key, number, Voice API connection, outbound profile, assistant, and balance all pass."));
        panel.Children.Add(PageKit.Card(steps, 12));

        panel.Children.Add(PageKit.Header("How to use Phone Calls"));
        var usage = new StackPanel { Spacing = 10 };
        // Each glyph is a font code point drawn in the row's narrow left column by GuideRow.
        usage.Children.Add(GuideRow("\uE734", "Ask your bot in any chat",
            "Ask in plain words — for example, “Call Corner Bistro at 212 555 0142 to book a table for two at 7” or “Call me to plan my afternoon.” Your bot prepares a Call card with the goal and opening line. Nothing dials until you click Review and Place call."));
        usage.Children.Add(GuideRow("\uE717", "Start a call manually",
            "Open any chat, click Phone Call, pick Someone else or Myself, enter the phone number and purpose, then review the opening line before dialing."));
        usage.Children.Add(GuideRow("\uE8F2", "Follow & steer live",
            "Watch the live transcript as they speak (a few seconds behind while samplehost streams batches). If the assistant needs a decision only you have, a Waiting on you card appears with click-to-answer choices. You can also whisper instructions at any point to guide it mid-call."));
        usage.Children.Add(GuideRow("\uE8A5", "Automatic chat summary",
            "When the call ends, IxdaZo posts a summary card, any questions you answered, and the transcript back into the chat so your bot knows what happened."));
        panel.Children.Add(PageKit.Card(usage, 12));

        // SECTION: Troubleshooting connection_id & TeXML errors
        panel.Children.Add(PageKit.Header("Troubleshooting connection_id & TeXML errors"));
        var troubleshoot = new StackPanel { Spacing = 8 };
        // Everything in this card shares one StackPanel, so the headings, body text and button all
        // use its 8-pixel spacing.
        troubleshoot.Children.Add(PageKit.Text("Use Voice API (Call Control), not TeXML", 14, bold: true, wrap: true));
        troubleshoot.Children.Add(PageKit.Text(
            "When an AI Assistant turns on telephony in samplehost, samplehost automatically creates a TeXML Application for it. Outbound calls from IxdaZo use samplehost’s Voice API (POST /v2/calls), which rejects TeXML and SIP connections with “connection_id (Call Control App ID) is either invalid or does not exist.”",
            12, color: PageKit.Secondary, wrap: true));
        troubleshoot.Children.Add(PageKit.Text(
            "Use Create Voice Connection in Phone Settings so IxdaZo sets up a real Voice API application and links your number to it. If you create one manually in the samplehost portal, go to Voice › Programmable Voice › Voice API Applications (not TeXML), attach an enabled Outbound Voice Profile allowing your country, assign your phone number to it, and set an https:// webhook URL.",
            12, color: PageKit.Secondary, wrap: true));
        // The title and URL text blocks are kept in locals so that the click handler below can
        // reach the title.
        var copyTitle = PageKit.Text("Copy no-server webhook URL", 13, bold: true, wrap: true);
        var copyUrl = PageKit.Text(
            "https://voice-events.invalid/ixdazo",
            12,
            color: PageKit.Secondary,
            wrap: true);
        var copyIcon = new FontIcon { Glyph = "\uE8C8", FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        // The star column gives the title and URL all the remaining width, while the Auto column
        // shrinks to fit the icon, keeping it pinned at the right.
        var copyGrid = new Grid { ColumnSpacing = 10 };
        copyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        copyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copyLeft = new StackPanel { Spacing = 2 };
        copyLeft.Children.Add(copyTitle);
        copyLeft.Children.Add(copyUrl);
        copyGrid.Children.Add(copyLeft);
        // copyLeft needs no SetColumn call because elements default to column 0. Only the icon is
        // moved to the second column.
        Grid.SetColumn(copyIcon, 1);
        copyGrid.Children.Add(copyIcon);
        // Stretch is set for both the button and its content. Without the content setting, the
        // grid would collapse to its natural width and the icon would no longer sit at the
        // button's right edge.
        var copyWebhook = new Button { Content = copyGrid, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 8, 10, 8) };
        AutomationProperties.SetAutomationId(copyWebhook, "phone.guide.copy-webhook");
        // The lambda captures copyTitle and copyIcon. After the first click they stay in the
        // copied state until the dialog is rebuilt, and later clicks copy again and reassign the
        // same values. The URL literal here repeats the one shown in copyUrl, so both must change
        // together.
        copyWebhook.Click += (_, _) =>
        {
            PageKit.Copy("https://voice-events.invalid/ixdazo");
            copyTitle.Text = "Copied webhook URL";
            copyIcon.Glyph = "\uE73E";
            copyIcon.Foreground = PageKit.Solid(PageKit.Green);
        };
        troubleshoot.Children.Add(copyWebhook);
        // Set at size 11 in the tertiary color, this note is visually subordinate to the button
        // above it.
        troubleshoot.Children.Add(PageKit.Text("IxdaZo reads call status, events, and transcripts directly from samplehost with your API key, so no webhook server is needed.", 11, color: PageKit.Tertiary, wrap: true));
        panel.Children.Add(PageKit.Card(troubleshoot, 12));

        // SECTION: Calling outside your own number
        panel.Children.Add(PageKit.Header("Calling outside your own number"));
        // This card uses tighter 6-pixel spacing than the troubleshooting card because it holds
        // only a heading and two paragraphs.
        var verifiedOnly = new StackPanel { Spacing = 6 };
        verifiedOnly.Children.Add(PageKit.Text("Why a new samplehost account may only call your Verified Number", 14, bold: true, wrap: true));
        verifiedOnly.Children.Add(PageKit.Text("Brand-new samplehost accounts start at Level 1 verification. At Level 1, samplehost often restricts outbound calls to numbers you have verified under Verified Numbers in the samplehost portal, caps hourly call volume, or plays a brief automated-call notice.", 12, color: PageKit.Secondary, wrap: true));
        verifiedOnly.Children.Add(PageKit.Text("To call businesses and other people freely, complete Level 2 verification in the samplehost portal and make sure your Outbound Voice Profile lists the destination country (such as US).", 12, color: PageKit.Secondary, wrap: true));
        panel.Children.Add(PageKit.Card(verifiedOnly, 12));

        return panel;
    }

    /// <summary>
    /// The fixed 20-pixel first column keeps step numbers aligned down the list, and the star
    /// column wraps the title and detail. Top alignment keeps the number beside the title's first
    /// line when the detail runs to several lines.
    /// </summary>
    static FrameworkElement GuideStep(string number, string title, string detail)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var n = PageKit.Text(number, 14, bold: true, color: PageKit.Accent, wrap: true);
        n.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(n);
        var right = new StackPanel { Spacing = 2 };
        right.Children.Add(PageKit.Text(title, 13, bold: true, wrap: true));
        right.Children.Add(PageKit.Text(detail, 12, color: PageKit.Secondary, wrap: true));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// This uses the same two-column layout as GuideStep but shows a FontIcon in place of a number.
    /// The 2-pixel top margin nudges the icon down to sit level with the 13-point title.
    /// </summary>
    static FrameworkElement GuideRow(string glyph, string title, string detail)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = new FontIcon { Glyph = glyph, FontSize = 14, VerticalAlignment = VerticalAlignment.Top, Foreground = PageKit.Accent, Margin = new Thickness(0, 2, 0, 0) };
        grid.Children.Add(icon);
        var right = new StackPanel { Spacing = 2 };
        right.Children.Add(PageKit.Text(title, 13, bold: true, wrap: true));
        right.Children.Add(PageKit.Text(detail, 12, color: PageKit.Secondary, wrap: true));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }
}
