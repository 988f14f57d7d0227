/*
 * Builds the onboarding guide's screens, one per OnboardingStep, from GuideKit pieces and
 * OnboardingCopy text. Screens never switch pages themselves: each button calls back into the
 * shared GuideContext, through Go for another step or, on the start screen, Fill with a fixed
 * local address. Screens that read c.Reach.TailnetOnly also get a tailnet toggle that rewrites
 * their message text in place. Failed link opens and copy results show in each screen's own error
 * or status line, which is handed to GuideKit.Page.
 */
using System;
using Taltedex.Core.Onboarding;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// Has no fields. Every screen is built from the GuideContext passed in, so anything the screens
/// share lives in that context.
/// </summary>
public static class GuideScreens
{
    /// <summary>
    /// Maps each step to a freshly built screen. Any step without a case here, OnboardingStep.Connect
    /// included, throws ArgumentOutOfRangeException.
    /// </summary>
    public static FrameworkElement Build(OnboardingStep step, GuideContext c) => step switch
    {
        OnboardingStep.Welcome => new WelcomeScreen(c),
        OnboardingStep.Start => Start(c),
        OnboardingStep.GetTaltedex => GetTaltedex(c),
        OnboardingStep.Taltedex => LetTaltedex(c),
        OnboardingStep.Where => Where(c),
        OnboardingStep.Mac1 => QuickCommand(OnboardingCopy.QuickKind.Mac, c),
        OnboardingStep.Linux1 => QuickCommand(OnboardingCopy.QuickKind.Linux, c),
        OnboardingStep.Mac2 => QuickRun(OnboardingCopy.QuickKind.Mac, c),
        OnboardingStep.Linux2 => QuickRun(OnboardingCopy.QuickKind.Linux, c),
        OnboardingStep.Mac3 => QuickAddress(OnboardingCopy.QuickKind.Mac, c),
        OnboardingStep.Linux3 => QuickAddress(OnboardingCopy.QuickKind.Linux, c),
        OnboardingStep.Other1 => WindowsTailscale(c),
        OnboardingStep.Other2 => WindowsMessage(c),
        OnboardingStep.Manual => Manual(c),
        _ => throw new ArgumentOutOfRangeException(nameof(step)),
    };

    /// <summary>
    /// Builds the start page. Each row in OnboardingCopy.Start.Choices goes to its own Step, except
    /// the row whose Id is "here", which fills in a fixed local address instead.
    /// </summary>
    private static FrameworkElement Start(GuideContext c)
    {
        var choices = new StackPanel { Spacing = 10 };
        foreach (var choice in OnboardingCopy.Start.Choices)
        {
            // Each foreach pass gives the lambda a fresh copy of choice, so every row acts on its
            // own entry and not on the last one in the list.
            choices.Children.Add(GuideKit.ChoiceRow(choice.Glyph, choice.Title, choice.Text,
                () => { if (choice.Id == "here") c.Fill("http://127.0.0.1:9119"); else c.Go(choice.Step); }));
        }
        // It is added after the loop, so this row always comes last, below every entry from the
        // copy.
        choices.Children.Add(GuideKit.ChoiceRow("\uE9CE", "I don’t have Taltedex yet", "See the two ways to get one.",
            () => c.Go(OnboardingStep.GetTaltedex)));

        // The arguments are the heading, the body, the footer actions (none here), the line for
        // errors (none here) and the centring flag from the context.
        return GuideKit.Page("Where is your Taltedex?",
            [GuideKit.Paragraph("IxdaZo connects to the Taltedex you already use. Pick where yours runs."),
            choices], null, null, c.Centred);
    }

    private static FrameworkElement GetTaltedex(GuideContext c)
    {
        // Shared with OpenLink below, so if the guide fails to open,
        // OnboardingCopy.CouldNotOpenGuide is shown here; Page gets the same line as its fourth
        // argument.
        var link = GuideKit.ErrorLine();
        var buttons = new StackPanel { Spacing = 10 };
        buttons.Children.Add(GuideKit.ChoiceRow("\uE896", "Install it on a computer",
            "Opens the Taltedex guide. Follow it on a Mac, Linux, Windows or a server.",
            () => GuideKit.OpenLink(c.Actions, "https://taltedex-agent.nousresearch.com/docs/", link, OnboardingCopy.CouldNotOpenGuide)));

        return GuideKit.Page("Get Taltedex first.",
            [GuideKit.Paragraph("Taltedex is the AI agent that IxdaZo talks to. There are two ways to get one."),
            buttons,
            GuideKit.Paragraph("After you install it, come back here and click **I’ve Installed Taltedex**.")],
            [GuideKit.Action("I’ve Installed Taltedex", () => c.Go(OnboardingStep.Start), prominent: false)],
            link, c.Centred);
    }

    /// <summary>
    /// The message, steps and footer slots are created once and then filled by Mirror. Turning the
    /// tailnet toggle on or off reruns Mirror and updates all three without rebuilding the page.
    /// </summary>
    private static FrameworkElement LetTaltedex(GuideContext c)
    {
        var message = GuideKit.Block(OnboardingCopy.Text(OnboardingCopy.FeedbackKind.Agent, c.Reach.TailnetOnly));
        // These are empty ContentControls used as slots. Mirror swaps their Content, so the
        // controls keep their place in the page.
        var steps = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        var foot = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };

        // Casts message.Child to TextBlock, so it relies on GuideKit.Block wrapping a TextBlock.
        // The tailnet flag picks both the step list and the first footer sentence.
        void Mirror()
        {
            ((TextBlock)message.Child).Text = OnboardingCopy.Text(OnboardingCopy.FeedbackKind.Agent, c.Reach.TailnetOnly);
            steps.Content = GuideKit.Steps(c.Reach.TailnetOnly ? OnboardingCopy.Tailnet.LetTaltedexSteps : OnboardingCopy.LetTaltedex.Steps);
            foot.Content = GuideKit.Paragraph((c.Reach.TailnetOnly
                    ? "Leave Tailscale connected on this PC: the address works only on your Tailscale network. "
                    : "Tailscale runs only on that computer: nothing to install on this PC. ")
                + "Works when Taltedex runs on a Mac or Linux, servers included. "
                + "Taltedex on Windows? Click **Set It Up Myself**.");
        }

        // Has to run before the page is built. Otherwise steps and foot are still empty when
        // GuideKit.Page lays them out.
        Mirror();
        var disclosure = GuideKit.Disclosure("Show the message", message);
        // The flag is passed as a delegate, not a value, so the card reads TailnetOnly each time
        // it calls it, including after a toggle.
        var command = GuideKit.CommandCard(OnboardingCopy.FeedbackKind.Agent, "Copy Message", c.Actions, () => c.Reach.TailnetOnly, disclosure);
        var toggle = GuideKit.TailnetToggle(c.Reach, Mirror);

        return GuideKit.Page("Let Taltedex set it up.",
            [GuideKit.Paragraph("Send this message to your Taltedex, wherever you chat with it: Telegram, Discord, the Taltedex app or its terminal. Taltedex sets up its own computer for you."),
            command, steps, foot, toggle],
            [GuideKit.Action("I Have the Address", () => c.Go(OnboardingStep.Connect), prominent: true),
            GuideKit.Action("Set It Up Myself", () => c.Go(OnboardingStep.Where), prominent: false)],
            null, c.Centred);
    }

    private static FrameworkElement Where(GuideContext c)
    {
        var choices = new StackPanel { Spacing = 10 };
        foreach (var choice in OnboardingCopy.Where.Choices)
        {
            choices.Children.Add(GuideKit.ChoiceRow(choice.Glyph, choice.Title, choice.Text, () => c.Go(choice.Step)));
        }
        return GuideKit.Page("Which computer runs Taltedex?",
            [GuideKit.Paragraph("Pick the computer Taltedex is installed on."), choices], null, null, c.Centred);
    }

    /// <summary>
    /// First of the three quick screens. For Mac it uses FeedbackKind.Connect and moves on to Mac2;
    /// for Linux it uses ConnectLinux and moves on to Linux2.
    /// </summary>
    private static FrameworkElement QuickCommand(OnboardingCopy.QuickKind kind, GuideContext c)
    {
        // A Mac uses the Terminal command; Linux the same command, confirmed for a terminal there.
        var feedback = kind == OnboardingCopy.QuickKind.Mac ? OnboardingCopy.FeedbackKind.Connect : OnboardingCopy.FeedbackKind.ConnectLinux;
        // The content is read once, with the flag as it was when the page was built. The toggle
        // below only rewrites the command text, so the heading, lead and footnote stay as they
        // were.
        var content = OnboardingCopy.QuickFor(kind, c.Reach.TailnetOnly);
        var command = GuideKit.Block(OnboardingCopy.Text(feedback, c.Reach.TailnetOnly));
        var card = GuideKit.CommandCard(feedback, content.Copy, c.Actions, () => c.Reach.TailnetOnly, command);

        // Only the command block's TextBlock is rewritten. The card re-reads the flag through its
        // own delegate.
        var toggle = GuideKit.TailnetToggle(c.Reach, () =>
        {
            ((TextBlock)command.Child).Text = OnboardingCopy.Text(feedback, c.Reach.TailnetOnly);
        });

        return GuideKit.Page(content.Heading1,
            [GuideKit.Paragraph(content.Lead1),
            card,
            GuideKit.Paragraph(content.Footnote1),
            toggle],
            [GuideKit.Action(content.Next,
                () => c.Go(kind == OnboardingCopy.QuickKind.Mac ? OnboardingStep.Mac2 : OnboardingStep.Linux2))],
            null, c.Centred);
    }

    /// <summary>
    /// Second quick screen. Each trouble item becomes a bold problem line above its fix, and the
    /// whole list sits inside a collapsed disclosure. Next leads to Mac3 or Linux3.
    /// </summary>
    private static FrameworkElement QuickRun(OnboardingCopy.QuickKind kind, GuideContext c)
    {
        // This page has no toggle, so the content stays as the flag was when it was built.
        var content = OnboardingCopy.QuickFor(kind, c.Reach.TailnetOnly);
        var error = GuideKit.ErrorLine();
        var trouble = new StackPanel { Spacing = 14 };

        foreach (var item in content.Troubles)
        {
            var card = new StackPanel { Spacing = 3 };
            card.Children.Add(new TextBlock { Text = item.Problem, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // Links in the fix text call onLink with their address. Every failure is written to
            // the one error line that Page receives.
            card.Children.Add(GuideKit.Paragraph(item.Fix, onLink: address => GuideKit.OpenLink(c.Actions, address, error)));
            trouble.Children.Add(card);
        }

        return GuideKit.Page(content.Heading2,
            [GuideKit.Steps(content.Steps2),
            GuideKit.Note(content.Note2),
            GuideKit.Disclosure(content.TroubleTitle, trouble)],
            [GuideKit.Action(content.Next,
                () => c.Go(kind == OnboardingCopy.QuickKind.Mac ? OnboardingStep.Mac3 : OnboardingStep.Linux3))],
            error, c.Centred);
    }

    /// <summary>
    /// Last quick screen: a lead, steps and a note, with one action that goes on to Connect.
    /// </summary>
    private static FrameworkElement QuickAddress(OnboardingCopy.QuickKind kind, GuideContext c)
    {
        var content = OnboardingCopy.QuickFor(kind, c.Reach.TailnetOnly);

        return GuideKit.Page(content.Heading3,
            [GuideKit.Paragraph(content.Lead3),
            GuideKit.Steps(content.Steps3),
            GuideKit.Note(content.Note3)],
            [GuideKit.Action(content.TypeAddress, () => c.Go(OnboardingStep.Connect))],
            null, c.Centred);
    }

    /// <summary>
    /// Builds two numbered steps by hand from Windows.Steps1[0] and [1], so Steps1 needs at least
    /// two entries or this throws. Only the first step gets the download link.
    /// </summary>
    private static FrameworkElement WindowsTailscale(GuideContext c)
    {
        var error = GuideKit.ErrorLine();

        var first = new StackPanel { Spacing = 10 };
        first.Children.Add(GuideKit.Paragraph(OnboardingCopy.Windows.Steps1[0], null, false, true));
        first.Children.Add(GuideKit.Link("Get Tailscale", () => GuideKit.OpenLink(c.Actions, "https://tailscale.com/download/windows", error)));

        var steps = new StackPanel { Spacing = 18 };
        steps.Children.Add(GuideKit.StepRow(1, first));
        steps.Children.Add(GuideKit.StepRow(2, GuideKit.Paragraph(OnboardingCopy.Windows.Steps1[1], null, false, true)));

        return GuideKit.Page("Install Tailscale on both.",
            [GuideKit.Paragraph("Tailscale is a free app that privately links this PC and the computer running Taltedex, wherever you are."),
            steps],
            [GuideKit.Action("Next", () => c.Go(OnboardingStep.Other2))],
            error, c.Centred);
    }

    /// <summary>
    /// This card gets () =&gt; false, so the tailnet flag is always off here. The text is the fixed
    /// TaltedexSetupPrompt, and there is no toggle.
    /// </summary>
    private static FrameworkElement WindowsMessage(GuideContext c)
    {
        var card = GuideKit.CommandCard(OnboardingCopy.FeedbackKind.Prompt, "Copy Message for Taltedex",
            c.Actions, () => false, GuideKit.Disclosure("Show the message", GuideKit.Block(OnboardingCopy.TaltedexSetupPrompt)));

        // A body control rather than a footer action, so it sits centred under the text as a
        // secondary route to Manual.
        var self = new HyperlinkButton { Content = "I’d Rather Do It Myself", HorizontalAlignment = HorizontalAlignment.Center };
        self.Click += (_, _) => c.Go(OnboardingStep.Manual);

        return GuideKit.Page("Let Taltedex do the setup.",
            [GuideKit.Paragraph("Copy this message and send it to Taltedex on that computer, wherever you chat with it: in its terminal, Telegram, Discord or the Taltedex app."),
            card,
            GuideKit.Paragraph("Taltedex does the setup, has you choose a password, then tells you the **address** and **username** to sign in with."),
            self],
            [GuideKit.Action("Next: Sign In", () => c.Go(OnboardingStep.Connect))],
            null, c.Centred);
    }

    /// <summary>
    /// Three numbered sections of commands with guide links, plus a link that copies every step.
    /// Link failures go to the error line and copy results go to the status line.
    /// </summary>
    private static FrameworkElement Manual(GuideContext c)
    {
        // The heading's automation name adds the number, so assistive tools read "2. Turn on
        // sign-in" while the screen shows only the title. StepRow is given the same number.
        static StackPanel Section(int number, string title, params UIElement[] content)
        {
            var panel = new StackPanel { Spacing = 10 };
            var heading = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            AutomationProperties.SetName(heading, $"{number}. {title}");
            panel.Children.Add(heading);
            foreach (var item in content) panel.Children.Add(item);
            return new StackPanel { Children = { GuideKit.StepRow(number, panel) } };
        }

        var error = GuideKit.ErrorLine();
        var status = GuideKit.StatusLine();
        var all = GuideKit.Link("Copy All Steps", () =>
        {
            // Clearing the line first means a second click with the same result still changes the
            // text, rather than setting an identical value.
            GuideKit.Say(status, "");
            // Copy reports success as a bool. True shows Copied for the Steps kind; false shows
            // CouldNotCopy.
            GuideKit.Say(status, c.Actions.Copy(OnboardingCopy.SetupStepsText)
                ? OnboardingCopy.Copied(OnboardingCopy.FeedbackKind.Steps)
                : OnboardingCopy.CouldNotCopy(OnboardingCopy.FeedbackKind.Steps));
        });
        var footer = new StackPanel { Spacing = 4, Children = { all, status } };

        // Shared by the intro paragraph's link markup and every section link, so all their
        // failures show in one error line.
        void OpenDoc(string? address) => GuideKit.OpenLink(c.Actions, address, error);

        return GuideKit.Page("Set it up yourself.",
            [GuideKit.Paragraph(
                "Type these on the computer running Taltedex, not on this PC. Tailscale should already be on both, signed in to the same account, with MagicDNS and HTTPS Certificates turned on in its <<admin console|https://login.tailscale.com/admin/dns>>.",
                onLink: OpenDoc),
            footer,
            Section(1, "Share Taltedex on your Tailscale network",
                GuideKit.Block("tailscale serve --bg 9119"),
                GuideKit.Paragraph("It prints your address, like https://your-computer.your-tailnet.ts.net. If this computer already shares something with Tailscale Serve, this replaces it: use --https=8443 instead and add :8443 to the address."),
                GuideKit.Link("Tailscale Serve guide", () => OpenDoc("https://tailscale.com/docs/features/tailscale-serve")),
                GuideKit.Paragraph("Not using Tailscale? Any address this PC can reach works: your own VPN such as WireGuard, your local network, or your own https:// address. Skip this step and use that address in step 2.")),
            Section(2, "Turn on sign-in",
                GuideKit.Paragraph("Make a secret:"),
                GuideKit.Block("openssl rand -base64 32"),
                GuideKit.Paragraph("Add four lines to the file ~/.taltedex/.env, with your own username, password, that secret and the address from step 1:"),
                GuideKit.Block(OnboardingCopy.Setup.Env),
                GuideKit.Paragraph("You choose this username and password here; they aren’t your AI provider’s login. Without the last line, Taltedex turns your PC away."),
                GuideKit.Link("Sign-in guide", () => OpenDoc("https://taltedex-agent.nousresearch.com/docs/user-guide/features/web-dashboard"))),
            Section(3, "Start Taltedex",
                GuideKit.Paragraph("Run this and leave it running. Restart it whenever you change those lines."),
                GuideKit.Block("taltedex dashboard --no-open"))],
            [GuideKit.Action("Next: Sign In", () => c.Go(OnboardingStep.Connect))],
            error, c.Centred);
    }
}
