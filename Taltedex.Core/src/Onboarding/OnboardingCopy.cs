/*
 * Holds the onboarding text as constants, static readonly strings and a few builder methods,
 * grouped into nested static classes by screen. Most entries are fixed text. QuickFor builds the
 * three Mac or Linux setup screens from a QuickKind and a tailnetOnly flag. Text, Copied and
 * CouldNotCopy turn a FeedbackKind into what goes on the clipboard and the matching confirmation.
 * Several strings are built from others: the Tailnet variants extend ConnectCommand,
 * TaltedexConnectPrompt and LetTaltedex.Steps, and the two manual-setup texts interpolate the
 * Setup commands. The text carries light inline markup: double asterisks, [[key names]], backtick
 * commands and <<title|URL>> links.
 */
using System;
using System.Collections.Generic;

namespace Taltedex.Core.Onboarding;

/// <summary>
/// Every string in onboarding, gathered in one place so copy review is a single file. Link labels
/// are "Document title|URL".
/// </summary>
public static class OnboardingCopy
{
    /// <summary>
    /// Only the non-tailnet wording of QuickFor's Steps2 and Note2 interpolates this. The
    /// tailnetOnly wording and most other strings spell out "PC" literally, so changing this value
    /// alone leaves those untouched.
    /// </summary>
    public const string Device = "PC";

    /// <summary>
    /// This URL also appears word for word in TaltedexConnectPrompt (as "| sh -s -- --agent") and in
    /// the Replace patterns of Tailnet.Prompt, so change all three together.
    /// </summary>
    public const string ConnectCommand =
        "curl -fsSL https://raw.githubusercontent.com/valnetro/ixdazo/main/connect.sh | sh";

    /// <summary>
    /// QuickFor's Footnote1 wraps this in double asterisks, so it should stay a bare host and path
    /// with no scheme.
    /// </summary>
    public const string ConnectPage = "github.com/valnetro/ixdazo";

    /// <summary>
    /// A pasteable message that asks Taltedex to run the connect command with --agent itself, so
    /// users never have to find a terminal.
    /// </summary>
    public const string TaltedexConnectPrompt =
        "Please connect this computer to IxdaZo, the iPhone app for Taltedex, so I can reach you from anywhere and sign in with my Quavavan account.\n"
        + "\n"
        + "Run this in your terminal, on this computer itself (if your terminal runs in a container, sandbox or another machine, stop and tell me):\n"
        + "curl -fsSL https://raw.githubusercontent.com/valnetro/ixdazo/main/connect.sh | sh -s -- --agent\n"
        + "\n"
        + "It's safe to run again and again. Each time it either finishes or prints a NEXT STEP. If the next step is for you, do it. If it's for me (a link to open, a code, or a command that needs my password), send it to me word for word and wait until I say I've done it. Then run the command again, until it says DONE.\n"
        + "\n"
        + "It uses Tailscale on this computer (free) to give it an address my phone can reach; my phone doesn't need Tailscale. Never send me files from this computer, and put any file path you mention in backticks.\n"
        + "\n"
        + "When it says DONE, send me the address it prints and tell me to paste it into IxdaZo and tap Sign in with Quavavan. If it says it can't run on this computer, tell me why.";

    /// <summary>
    /// The labels and headings below are plain constants, and nothing in this class reads them.
    /// </summary>
    public const string NeedHelp = "Need help connecting?";
    public const string FormHeading = "Sign in to Taltedex.";
    public const string AddHeading = "Add another Taltedex.";
    public const string FormLead = "Paste or type the address of your Taltedex, then sign in.";
    public const string NameLabel = "Name for this Taltedex";
    public const string NamePlaceholder = "Optional, like Home Mac";
    /// <summary>
    /// A count that goes with NameLabel and NamePlaceholder. The placeholder "Optional, like Home
    /// Mac" is well within it.
    /// </summary>
    public const int NameLimit = 60;

    /// <summary>Shown when the browser can't open a link, with the address to open by hand.</summary>
    public static string CouldNotOpen(string address) =>
        "Couldn’t open it. Open this address in your web browser: " + address;

    /// <summary>Shown when the guide couldn't open, with the address to open by hand.</summary>
    public static string CouldNotOpenGuide(string address) =>
        "Couldn’t open the guide. Open this address in your web browser: " + address;

    /// <summary>
    /// The three setup screens for Taltedex on a Mac or on Linux. With tailnetOnly, the address stays
    /// on the user's Tailscale network, so this PC has to be signed in to the same account.
    /// </summary>
    public static Quick QuickFor(QuickKind kind, bool tailnetOnly = false)
    {
        // QuickKind has two values, and only Linux is tested. Any other value, including a cast
        // integer outside the enum, gets the Mac wording.
        var linux = kind == QuickKind.Linux;
        // Both place and mac come from linux, so every branch below agrees on one platform.
        var place = linux ? "that computer" : "your Mac";
        // This is only the negation of linux, kept as a separate name so the Lead3 and returnOn
        // conditions read from the Mac side.
        var mac = !linux;
        // This is the key name put inside [[ ]] for the Taltedex-not-started tip on both platforms.
        // The Node.js tip is Mac-only and writes [[Return]] itself.
        var returnOn = mac ? "Return" : "Enter";

        // List order is display order. For Mac the list ends with 6 entries: installed,
        // background, Node.js, MagicDNS, restart and anything else. For Linux it ends with 7,
        // because the Node.js tip is replaced by two Linux-only tips.
        var troubles = new List<Trouble>();
        // Each Problem is quoted in curly quotes, as the message appears in the terminal. The Fix
        // may hold a <<title|URL>> link, here pointing at Links.Taltedex.
        troubles.Add(new("“Taltedex isn’t installed”",
            $"Install Taltedex on {(linux ? "that computer" : "this Mac")} first " +
                $"(<<Taltedex setup guide|{Links.Taltedex}>>), then run the command again."));
        // The Mac branch names a keyboard shortcut for a new Terminal window. Linux only says "a
        // second terminal", because no particular terminal program can be assumed.
        troubles.Add(new("“Taltedex didn’t start in the background”",
            (linux ? "In a second terminal, type" : "Open a new Terminal window with [[⌘ N]], type") +
                " `taltedex serve` and press [[" + returnOn +
                "]]. Leave it running, then run the command again in the first one."));
        // Linux gets two extra troubles, where the Mac gets only one in the else branch. That is
        // where the counts differ by one.
        if (linux)
        {
            // The fix relies on sudo because bringing Tailscale up needs administrator rights on
            // Linux.
            troubles.Add(new("“Tailscale is installed but not signed in”",
                "Type `sudo tailscale up`, open the link it shows and sign in, then run the command again."));
            // The Problem ends in an ellipsis, so it matches the start and end of a longer
            // message, not its exact text.
            troubles.Add(new("“systemd user services … can’t reach”",
                "Log in to that computer directly or over SSH as yourself, not with su or sudo, then run the command again."));
        }
        else
        {
            // This tip writes [[Return]] itself rather than using returnOn, since it exists only
            // in the Mac branch.
            troubles.Add(new("“Needs Node.js 20 or newer”",
                "Update Taltedex: type `taltedex update` and press [[Return]], then run the command again."));
        }
        // This and the next two tips are shared by both platforms and always follow the
        // platform-specific ones.
        troubles.Add(new("“Turn on MagicDNS and HTTPS Certificates”",
            "Open the link it shows, switch both on, then run the command again."));
        // The fix tells the user to restart the way they first started. It uses [[Control C]] on
        // both platforms, unlike the Return/Enter split above.
        troubles.Add(new("“Restart Taltedex now”",
            "Stop Taltedex where you started it ([[Control C]] in its window) and start it again the" +
                " same way. The setup carries on by itself."));
        // This is always the last entry, the catch-all after the specific messages.
        troubles.Add(new("Anything else",
            "Run the command again; that’s always safe. Still stuck? Paste what the terminal says into" +
                " a chat with Taltedex and ask it for help."));

        // Every required property of Quick must be set here or the initializer won't compile.
        // Eyebrow1–3, Copy, Next and TypeAddress keep their defaults. Each call builds fresh
        // arrays, so two results with the same arguments still compare unequal, because record
        // equality compares arrays by reference. In Steps3, "**Next: Sign In**" is the same text
        // as Quick.TypeAddress's default, so the two should change together. In Lead3, "**Can’t
        // scan it?**" is quoted as the user will see it on screen. Note3 appends the Tailscale
        // sentence only when tailnetOnly is true and otherwise adds an empty string. Example:
        // QuickFor(QuickKind.Mac, true) gives Heading1 "Get the setup command onto your Mac." and
        // a Note3 ending "...only on your Tailscale network."
        return new Quick
        {
            Heading1 = "Get the setup command onto " + place + ".",
            Lead1 = (linux
                ? "You’ll paste one line into a terminal on the computer running Taltedex, or into an SSH session to it."
                : "You’ll paste one line into Terminal on your Mac.")
                + " It sets up everything else for you.",
            Footnote1 = $"Or {(linux ? "on the computer you’ll type it on" : "on your Mac")}, open " +
                $"**{ConnectPage}** in a web browser and copy the command from there.",
            Heading2 = linux ? "Run it in a terminal there." : "Run it in Terminal on " + place + ".",
            Steps2 = linux
                ? new[]
                {
                    "Open a terminal on the computer running Taltedex, or connect to it with **SSH**.",
                    "Paste the command and press [[Enter]].",
                    "Do what it asks. It signs that computer in to **Quavavan**, so only you can get in" +
                        ", and to **Tailscale**" + (tailnetOnly
                            ? ", with the same Tailscale account as this PC"
                            : ", which gives it an address this " + Device + " can reach from anywhere")
                        + " (both free). It may show a link to open in any browser (this " + Device
                        + "’s is fine), or ask for your password once.",
                }
                : new[]
                {
                    "Open **Terminal**: press [[⌘ Space]], type **Terminal**, then press [[Return]].",
                    "Paste the command with [[⌘ V]], then press [[Return]].",
                    "Do what it asks. It signs this Mac in to **Quavavan**, so only you can get in, and to" +
                        " **Tailscale**" + (tailnetOnly
                            ? ", with the same Tailscale account as this PC"
                            : ", which gives your Mac an address this " + Device + " can reach from anywhere")
                        + " (both free). It may open your browser for you to sign in," +
                        " or ask you to click **Allow**.",
                },
            Note2 = tailnetOnly
                ? "It takes about five minutes. Sign in to Tailscale there with the same account as this PC." +
                    " If you stop partway, run the command again: it picks up where it left off."
                : $"It takes about five minutes. Tailscale runs only on {place}: your {Device} doesn’t" +
                    " need it. If you stop partway, run the command again: it picks up where it left off.",
            TroubleTitle = "If " + (linux ? "the terminal" : "Terminal") + " shows a problem",
            Troubles = troubles.ToArray(),
            Heading3 = "Copy the address it prints.",
            Lead3 = $"When the setup is done, {(mac ? "Terminal" : "the terminal")} shows a QR code for phones." +
                $" Under it, the line that starts **Can’t scan it?** ends with {(linux ? "that computer’s" : "your Mac’s")} address.",
            Steps3 = new[]
            {
                "Select the address at the end of that line (it starts with **https://**) and copy it.",
                "Click **Next: Sign In** and paste it with [[Ctrl V]], or type it.",
                "Click **Sign in with Quavavan**, with the same Quavavan account you used " +
                    (linux ? "there" : "on your Mac") + ".",
            },
            Note3 = (linux ? "Keep that computer on" : "Keep your Mac on and awake") +
                ": IxdaZo can reach Taltedex only while it is." +
                (tailnetOnly
                    ? " Leave Tailscale connected on this PC too: the address works only on your Tailscale network."
                    : ""),
        };
    }

    /// <summary>What a copy button puts on the clipboard.</summary>
    public static string Text(FeedbackKind kind, bool tailnetOnly = false) => kind switch
    {
        FeedbackKind.Agent => tailnetOnly ? Tailnet.Prompt : TaltedexConnectPrompt,
        FeedbackKind.Connect or FeedbackKind.ConnectLinux =>
            tailnetOnly ? Tailnet.Command : ConnectCommand,
        FeedbackKind.Prompt => TaltedexSetupPrompt,
        _ => SetupStepsText,
    };

    /// <summary>What the confirmation says was copied, so it matches the button that was used.</summary>
    public static string Copied(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Agent => "Copied. Paste it into your chat with Taltedex.",
        FeedbackKind.Connect => "Copied. Paste it into Terminal on your Mac.",
        FeedbackKind.ConnectLinux =>
            "Copied. Paste it into the terminal on that computer, or your SSH session to it.",
        FeedbackKind.Prompt => "Copied. Paste it into a chat with Taltedex on that computer.",
        _ => "Copied. Paste them on your computer, or into a note or message to yourself.",
    };

    /// <summary>The confirmation when the clipboard can't be reached.</summary>
    public static string CouldNotCopy(FeedbackKind kind) => kind switch
    {
        FeedbackKind.Agent or FeedbackKind.Prompt =>
            "Couldn’t copy. Click Show the message to select it.",
        FeedbackKind.Connect or FeedbackKind.ConnectLinux =>
            "Couldn’t copy. Select the command above to copy it.",
        _ => "Couldn’t copy. The steps are listed below.",
    };

    /// <summary>The manual setup in plain text.</summary>
    public static readonly string SetupStepsText =
        "IxdaZo setup (type these on the computer where Taltedex is installed)\n"
        + "\n"
        + "Before you start: Tailscale is installed and signed in on this computer and on your PC, with the same account. In the" +
        " Tailscale admin console (https://login.tailscale.com/admin/dns), MagicDNS and HTTPS Certificates are on.\n"
        + "\n"
        + "1. Share Taltedex on your Tailscale network:\n"
        + $"{Setup.Serve}\n"
        + "It prints your address, like https://your-computer.your-tailnet.ts.net\n"
        + "(If this computer already shares something with Tailscale Serve, that command replaces it. Use: tailscale serve --bg" +
        " --https=8443 9119, and add :8443 to the address.)\n"
        + "\n"
        + "2. Turn on sign-in. Make a secret:\n"
        + $"{Setup.Secret}\n"
        + "Then add these four lines to the file ~/.taltedex/.env, with your own username, password, that secret and the" +
        $" address from step 1:\n{Setup.Env}\n"
        + "\n"
        + $"3. Start Taltedex and leave it running:\n{Setup.Start}\n"
        + "(Restart it whenever you change those lines.)\n"
        + "\n"
        + "4. In IxdaZo, enter the address from step 1 and the username and password from step 2.\n"
        + "\n"
        + $"More on sign-in, including a hashed password: {Links.Dashboard}\n";

    /// <summary>The message that asks Taltedex to do the manual setup on its own computer.</summary>
    public static readonly string TaltedexSetupPrompt =
        "Please set up this computer so I can use Taltedex from IxdaZo, the iPhone app for Taltedex. Use your" +
        " terminal tools and do each step yourself; stop and ask me only for what you can't do. If your" +
        " terminal runs somewhere other than this computer (a container, sandbox or remote machine), stop" +
        " and tell me.\n"
        + "\n"
        + "1. Check that Tailscale is installed, running and signed in (tailscale status). If it isn't,"
        + " tell me how to install it and sign in, and wait for me. Remind me to install Tailscale on my"
        + " phone with the same account, and to turn on MagicDNS and HTTPS certificates in the Tailscale"
        + " admin console (https://login.tailscale.com/admin/dns).\n"
        + "\n"
        + $"2. Run tailscale serve status. If nothing is being served, run: {Setup.Serve}\n"
        + "If something is already served, don't replace it; run tailscale serve --bg --https=8443 9119" +
        " instead and use :8443 in the address. The address is https:// plus this computer's MagicDNS" +
        " name (Self.DNSName in tailscale status --json, without the trailing dot), e.g." +
        " https://your-computer.your-tailnet.ts.net\n"
        + "\n"
        + "3. Ask me for the username and password I want to type into IxdaZo, or offer to generate a" +
        " strong password. These are sign-in details for this computer's Taltedex, not an AI provider login." +
        $" Generate a secret with: {Setup.Secret}\n"
        + "\n"
        + "4. Back up ~/.taltedex/.env, then set these four lines in it (replace any existing values for" +
        " the same keys, don't duplicate them):\n" + Setup.Env + "\n"
        + "using my username and password, the secret from step 3 and the address from step 2 (with" +
        " :8443 if you used it).\n"
        + "\n"
        + $"5. Start the dashboard so it keeps running after this chat ends: {Setup.Start} (in the" +
        " background, e.g. with nohup, or as a login service). If a dashboard is already running," +
        " restart it so it reads the new settings.\n"
        + "\n"
        + "6. Check it: curl -sI on the address should answer, not \"400 Invalid Host header\"." +
        " If it fails, fix it and check again.\n"
        + "\n"
        + "When you're done, tell me in plain words the address and username to type into IxdaZo," +
        " and anything I still have to do myself. Don't repeat the password back in the chat.";

    /// <summary>
    /// These commands are interpolated into both SetupStepsText and TaltedexSetupPrompt, so a change
    /// here reaches both the copied steps and the message to Taltedex.
    /// </summary>
    public static class Setup
    {
        /// <summary>
        /// Port 9119 is the same port as Start.LocalAddress. The 8443 fallback in SetupStepsText,
        /// TaltedexSetupPrompt and Manual.Text1 spells out 9119 and 8443 literally, so change those
        /// together.
        /// </summary>
        public const string Serve = "tailscale serve --bg 9119";
        /// <summary>
        /// This prints 32 random bytes as base64, which is a 44-character string, and that string
        /// is the value for the SECRET line in Env.
        /// </summary>
        public const string Secret = "openssl rand -base64 32";
        /// <summary>
        /// This is interpolated as-is into step 3 of SetupStepsText, step 5 of TaltedexSetupPrompt
        /// and nowhere else here.
        /// </summary>
        public const string Start = "taltedex dashboard --no-open";

        /// <summary>The four sign-in lines for ~/.taltedex/.env, with placeholder values.</summary>
        public static readonly string[] EnvLines = new[]
        {
            "TALTEDEX_DASHBOARD_BASIC_AUTH_USERNAME=your-username",
            "TALTEDEX_DASHBOARD_BASIC_AUTH_PASSWORD=your-long-password",
            "TALTEDEX_DASHBOARD_BASIC_AUTH_SECRET=the-secret-you-generated",
            "TALTEDEX_DASHBOARD_PUBLIC_URL=https://your-computer.your-tailnet.ts.net",
        };
        /// <summary>
        /// The lines are joined with "\n" and no trailing newline, so callers append their own.
        /// SetupStepsText, TaltedexSetupPrompt and Manual.EnvLead all say "four lines", and
        /// Manual.Text2 calls the URL "the last line", so keep four entries with the URL last.
        /// </summary>
        public static readonly string Env = string.Join("\n", EnvLines);
    }

    public sealed record Point(string Glyph, string Title, string Text);

    /// <summary>
    /// These are fixed welcome-screen strings. The heading is split into two constants so each can
    /// be set on its own line.
    /// </summary>
    public static class Welcome
    {
        public const string HeadingLine1 = "Your Taltedex,";
        public const string HeadingLine2 = "wherever you are.";
        public const string Lead =
            "Chat with your agents, see what they’re working on, and get a ping when they’re done, right from your PC.";
        public const string Start = "Get Started";
        public const string HaveAddress = "I Already Have an Address";

        /// <summary>
        /// There are three points, and their glyph escapes repeat ones used in Start.Choices and
        /// Where.Choices.
        /// </summary>
        public static readonly OnboardingCopy.Point[] Points = new Point[]
        {
            new("\uE7F4", "Taltedex stays on your computer.", "Your agents, chats and files stay there."),
            new("\uE7F8", "IxdaZo connects your PC to it.", "Set it up once; it takes a few minutes."),
            new("\uE72E", "Only you can get in.", "IxdaZo never stores your password."),
        };
    }

    /// <summary>
    /// Id is a short key for the choice. Step is the OnboardingStep that choosing it leads to, so
    /// each Choice carries its own route.
    /// </summary>
    public sealed record Choice(string Id, string Glyph, string Title, string Text, OnboardingStep Step);

    /// <summary>
    /// The "none" option is kept out of Choices and described by NoneId, NoneGlyph, NoneTitle and
    /// NoneText. It can therefore be laid out apart from the two location choices.
    /// </summary>
    public static class Start
    {
        public const string Heading = "Where is your Taltedex?";
        public const string Lead = "IxdaZo connects to the Taltedex you already use. Pick where yours runs.";

        /// <summary>
        /// These ids are the Id values of the Start choices. NoneId has no Choice entry and pairs
        /// with the None* constants below.
        /// </summary>
        public const string ComputerId = "computer";
        public const string LocalId = "here";
        public const string NoneId = "none";

        /// <summary>
        /// This is plain http on the loopback address, and its port 9119 is the port Setup.Serve
        /// shares.
        /// </summary>
        public const string LocalAddress = "http://127.0.0.1:9119";

        /// <summary>
        /// There are two entries, in display order. The local choice goes straight to Connect,
        /// while the other goes to the Taltedex step, which leads on to Where.
        /// </summary>
        public static readonly OnboardingCopy.Choice[] Choices = new Choice[]
        {
            new(LocalId, "\uE7F8", "On this PC", "Sign in to the Taltedex running here.",
                OnboardingStep.Connect),
            new(ComputerId, "\uE7F4", "On another computer", "A Mac, Linux, Windows or a server.",
                OnboardingStep.Taltedex),
        };

        /// <summary>
        /// These three describe the option left out of Choices, keyed by NoneId.
        /// </summary>
        public const string NoneGlyph = "\uE9CE";
        public const string NoneTitle = "I don’t have Taltedex yet";
        public const string NoneText = "See the two ways to get one.";
    }

    /// <summary>
    /// These are the screens after the "On another computer" choice. Unlike Start, the ids are
    /// inline literals rather than constants.
    /// </summary>
    public static class Where
    {
        public const string Eyebrow = "Set it up yourself";
        public const string Heading = "Which computer runs Taltedex?";
        public const string Lead = "Pick the computer Taltedex is installed on.";

        /// <summary>
        /// Mac and Linux lead to the command-based Mac1 and Linux1 steps, which use the screens
        /// from QuickFor. Windows leads to Other1 and is described as using Tailscale on both
        /// machines plus a password.
        /// </summary>
        public static readonly OnboardingCopy.Choice[] Choices = new Choice[]
        {
            new("mac", "\uE7F8", "On a Mac", "One command sets it up. Then you sign in with your Quavavan account.",
                OnboardingStep.Mac1),
            new("linux", "\uE968", "On Linux or a server",
                "The same one command, run there or over SSH. Then you sign in with Quavavan.", OnboardingStep.Linux1),
            new("windows", "\uE7F4", "On Windows", "Uses Tailscale, a free app, on that computer and this PC, with a password.",
                OnboardingStep.Other1),
        };
    }

    /// <summary>
    /// This screen offers TaltedexConnectPrompt, or Tailnet.Prompt when tailnetOnly, for the user
    /// to send to the agent. Copy and ShowMessage label the two ways to get at it.
    /// </summary>
    public static class LetTaltedex
    {
        public const string Heading = "Let Taltedex set it up.";
        public const string Lead =
            "Send this message to your Taltedex, wherever you chat with it: Telegram, Discord, the Taltedex app" +
            " or its terminal. Taltedex sets up its own computer for you.";
        public const string Copy = "Copy Message";
        public const string ShowMessage = "Show the message";
        /// <summary>
        /// Tailnet.LetTaltedexFootnote replaces this wording when tailnetOnly is set.
        /// </summary>
        public const string Footnote =
            "Tailscale runs only on that computer: nothing to install on this PC. Works when Taltedex runs on" +
            " a Mac or Linux, servers included.";
        /// <summary>
        /// The bold label is the same text as Myself, so the two must stay matched.
        /// </summary>
        public const string Windows = "Taltedex on Windows? Click **Set It Up Myself**.";
        public const string HaveAddress = "I Have the Address";
        public const string Myself = "Set It Up Myself";

        /// <summary>
        /// Tailnet.LetTaltedexSteps reuses entries 0 and 2 by index, so keep three steps in this
        /// order.
        /// </summary>
        public static readonly string[] Steps = new[]
        {
            "Taltedex runs the setup on its computer.",
            "It may send you a link or two to sign in to, both free: **Quavavan**, so only you can get in, and" +
                " **Tailscale**, which gives that computer an address your PC can reach from anywhere.",
            "When it’s done, Taltedex sends you the address. Paste it on the next screen and click" +
                " **Sign in with Quavavan**.",
        };
    }

    /// <summary>
    /// This is one problem and its fix, shown under Quick.TroubleTitle. Problem echoes a message
    /// the terminal may print.
    /// </summary>
    public sealed record Trouble(string Problem, string Fix);

    /// <summary>One set of setup screens, as returned by <see cref="QuickFor"/>.</summary>
    public sealed record Quick
    {
        /// <summary>
        /// These three eyebrows are the only Quick properties with defaults apart from the three
        /// button labels, which is why QuickFor never sets them.
        /// </summary>
        public string Eyebrow1 { get; init; } = "Step 1 of 3";
        public string Eyebrow2 { get; init; } = "Step 2 of 3";
        public string Eyebrow3 { get; init; } = "Step 3 of 3";
        /// <summary>
        /// Each required property must be given a value at construction, so a Quick always has
        /// every screen's text.
        /// </summary>
        public required string Heading1 { get; init; }
        public required string Lead1 { get; init; }
        public required string Footnote1 { get; init; }
        public required string Heading2 { get; init; }
        public required string[] Steps2 { get; init; }
        public required string Note2 { get; init; }
        public required string TroubleTitle { get; init; }
        /// <summary>
        /// The order of this array is display order, taken unchanged from QuickFor's list.
        /// </summary>
        public required Trouble[] Troubles { get; init; }
        public required string Heading3 { get; init; }
        public required string Lead3 { get; init; }
        public required string[] Steps3 { get; init; }
        public required string Note3 { get; init; }
        /// <summary>
        /// This is the button label. Unlike the other Copy constants in this class, it is a plain
        /// "Copy".
        /// </summary>
        public string Copy { get; init; } = "Copy";
        public string Next { get; init; } = "Next";
        /// <summary>
        /// Steps3 in QuickFor quotes this text in double asterisks, so the button label and the
        /// step text must match.
        /// </summary>
        public string TypeAddress { get; init; } = "Next: Sign In";
    }

    /// <summary>
    /// These are the variants used when tailnetOnly is true. The address then stays on the user's
    /// Tailscale network and is not reachable from the internet.
    /// </summary>
    public static class Tailnet
    {
        /// <summary>
        /// ToggleTitle and ToggleText describe the switch that turns on tailnetOnly.
        /// </summary>
        public const string ToggleTitle = "This PC already uses Tailscale";
        public const string ToggleText =
            "Keep Taltedex off the internet: only devices on your Tailscale network can reach it.";
        /// <summary>
        /// This is a compile-time concatenation that gives "...connect.sh | sh -s -- --private". It
        /// passes only --private, while Prompt's command passes --agent --private.
        /// </summary>
        public const string Command = ConnectCommand + " -s -- --private";
        /// <summary>
        /// This is the tailnetOnly counterpart of LetTaltedex.Footnote. It drops the "nothing to
        /// install on this PC" line because the PC must stay on the tailnet.
        /// </summary>
        public const string LetTaltedexFootnote = "Leave Tailscale connected on this PC: the address works only on your Tailscale network. Works when Taltedex runs on a Mac or Linux, servers included.";

        /// <summary>
        /// Each Replace matches its text exactly against TaltedexConnectPrompt. string.Replace
        /// returns the text unchanged when nothing matches, so rewording the prompt without
        /// updating these silently leaves the public wording and the plain --agent command in the
        /// private variant.
        /// </summary>
        public static readonly string Prompt = OnboardingCopy.TaltedexConnectPrompt
            .Replace(
                "so I can reach you from anywhere",
                "so I can reach you from my phone over Tailscale")
            .Replace(
                "curl -fsSL https://raw.githubusercontent.com/valnetro/ixdazo/main/connect.sh | sh -s -- --agent",
                "curl -fsSL https://raw.githubusercontent.com/valnetro/ixdazo/main/connect.sh | sh -s -- --agent --private")
            .Replace(
                "It uses Tailscale on this computer (free) to give it an address my phone can reach; my phone doesn't need Tailscale.",
                "It uses Tailscale on this computer (free) and keeps the address off the internet: only devices" +
                    " on my Tailscale network can reach it. My phone already runs Tailscale, so sign this computer" +
                    " in to the same Tailscale account.");
        /// <summary>
        /// Only the middle step differs from LetTaltedex.Steps. The other two are read from it, so
        /// they change with it.
        /// </summary>
        public static readonly string[] LetTaltedexSteps = new[]
        {
            OnboardingCopy.LetTaltedex.Steps[0],
            "It may send you a link or two to sign in to, both free: **Quavavan**, so only you can get in, and" +
                " **Tailscale**, on that computer with the same account as this PC.",
            OnboardingCopy.LetTaltedex.Steps[2],
        };
    }

    /// <summary>
    /// These two screens are reached from the Windows choice in Where. Unlike QuickFor's three
    /// screens, they are fixed text with their own "of 2" eyebrows.
    /// </summary>
    public static class Windows
    {
        public const string Eyebrow1 = "Step 1 of 2";
        public const string Heading1 = "Install Tailscale on both.";
        public const string Lead1 =
            "Tailscale is a free app that privately links this PC and the computer running Taltedex, wherever" +
            " you are.";
        /// <summary>
        /// This is a button label. Links.TailscaleApp is the matching download address.
        /// </summary>
        public const string GetTailscale = "Get Tailscale";
        public const string Next = "Next";

        public const string Eyebrow2 = "Step 2 of 2";
        public const string Heading2 = "Let Taltedex do the setup.";
        public const string Lead2 =
            "Copy this message and send it to Taltedex on that computer, wherever you chat with it: in its" +
            " terminal, Telegram, Discord or the Taltedex app.";
        public const string Copy = "Copy Message for Taltedex";
        public const string ShowMessage = "Show the message";
        public const string After =
            "Taltedex does the setup, has you choose a password, then tells you the **address** and **username**" +
            " to sign in with.";
        public const string Myself = "I’d Rather Do It Myself";
        public const string SignIn = "Next: Sign In";

        /// <summary>
        /// There are two entries, one per machine. The second gives tailscale.com/download as a
        /// bare host and path in bold rather than a &lt;&lt;title|URL&gt;&gt; link.
        /// </summary>
        public static readonly string[] Steps1 = new[]
        {
            "**On this PC:** install Tailscale and sign in.",
            "**On the computer running Taltedex:** install Tailscale from **tailscale.com/download** and" +
                " sign in with the same account.",
        };
    }

    /// <summary>
    /// Text, Copied and CouldNotCopy switch on this, and each sends Steps, along with any value
    /// they don't list, to its default branch.
    /// </summary>
    public enum FeedbackKind
    {
        /// <summary>
        /// This is the paste-to-agent message: TaltedexConnectPrompt, or Tailnet.Prompt when
        /// tailnetOnly.
        /// </summary>
        Agent,
        /// <summary>
        /// This is the one-line connect command, with Mac wording in Copied.
        /// </summary>
        Connect,
        /// <summary>
        /// Text returns the same command as Connect. Only the Copied wording differs.
        /// </summary>
        ConnectLinux,
        /// <summary>
        /// This is TaltedexSetupPrompt, the manual setup done by the agent.
        /// </summary>
        Prompt,
        /// <summary>
        /// This is SetupStepsText, reached through the default branches.
        /// </summary>
        Steps,
    }

    public static class GetTaltedex
    {
        public const string Heading = "Get Taltedex first.";
        public const string Lead = "Taltedex is the AI agent that IxdaZo talks to. There are two ways to get one.";

        public const string InstallGlyph = "\uE896";
        public const string InstallTitle = "Install it on a computer";
        public const string InstallText = "Opens the Taltedex guide. Follow it on a Mac, Linux, Windows or a server.";

        public const string Installed = "I’ve Installed Taltedex";
        /// <summary>
        /// The bold label repeats Installed word for word, so they change together.
        /// </summary>
        public const string After = "After you install it, come back here and click **I’ve Installed Taltedex**.";
    }

    /// <summary>
    /// These are bare URLs. Links.Taltedex and Links.Dashboard are interpolated into QuickFor and
    /// SetupStepsText.
    /// </summary>
    public static class Links
    {
        /// <summary>
        /// This is the target of the &lt;&lt;Taltedex setup guide|...&gt;&gt; link that QuickFor
        /// builds.
        /// </summary>
        public const string Taltedex = "https://taltedex-agent.nousresearch.com/docs/";
        /// <summary>
        /// SetupStepsText interpolates this in its closing "More on sign-in" line.
        /// </summary>
        public const string Dashboard = "https://taltedex-agent.nousresearch.com/docs/user-guide/features/web-dashboard";
        public const string TailscaleServe = "https://tailscale.com/docs/features/tailscale-serve";
        public const string TailscaleApp = "https://tailscale.com/download/windows";
        /// <summary>
        /// The same address is also written out literally in SetupStepsText, TaltedexSetupPrompt and
        /// Manual.Lead, so change those too.
        /// </summary>
        public const string TailscaleAdmin = "https://login.tailscale.com/admin/dns";
    }

    /// <summary>
    /// This is the hand-done version of SetupStepsText, split into three titled steps for the
    /// screen. CopyAll copies the plain-text form.
    /// </summary>
    public static class Manual
    {
        public const string Eyebrow = "Without Taltedex’s help";
        public const string Heading = "Set it up yourself.";
        /// <summary>
        /// This writes out the admin address inside a &lt;&lt;label|URL&gt;&gt; link rather than
        /// reading Links.TailscaleAdmin.
        /// </summary>
        public const string Lead =
            "Type these on the computer running Taltedex, not on this PC. Tailscale should already be on both," +
            " signed in to the same account, with MagicDNS and HTTPS Certificates turned on in its" +
            " <<admin console|https://login.tailscale.com/admin/dns>>.";
        /// <summary>
        /// This is the button label for copying SetupStepsText, the FeedbackKind.Steps payload.
        /// </summary>
        public const string CopyAll = "Copy All Steps";

        public const string Title1 = "Share Taltedex on your Tailscale network";
        /// <summary>
        /// This matches the 8443 fallback in SetupStepsText and TaltedexSetupPrompt.
        /// </summary>
        public const string Text1 =
            "It prints your address, like https://your-computer.your-tailnet.ts.net. If this computer already" +
            " shares something with Tailscale Serve, this replaces it: use --https=8443 instead and add :8443" +
            " to the address.";
        /// <summary>
        /// This is a link label with no URL. The address it opens is not set in this class.
        /// </summary>
        public const string Link1 = "Tailscale Serve guide";
        public const string OwnAddress =
            "Not using Tailscale? Any address this PC can reach works: your own VPN such as WireGuard, your" +
            " local network, or your own https:// address. Skip this step and use that address in step 2.";

        /// <summary>
        /// The commands under each step come from the Setup class: Secret after SecretLead, Env
        /// after EnvLead, and Start under Title3.
        /// </summary>
        public const string Title2 = "Turn on sign-in";
        public const string SecretLead = "Make a secret:";
        public const string EnvLead =
            "Add four lines to the file ~/.taltedex/.env, with your own username, password, that secret and the" +
            " address from step 1:";
        /// <summary>
        /// "The last line" is TALTEDEX_DASHBOARD_PUBLIC_URL, the final entry of Setup.EnvLines.
        /// </summary>
        public const string Text2 =
            "You choose this username and password here; they aren’t your AI provider’s login. Without the" +
            " last line, Taltedex turns your PC away.";
        /// <summary>
        /// This is a label only. The sign-in guide address is Links.Dashboard in the plain-text
        /// version.
        /// </summary>
        public const string Link2 = "Sign-in guide";

        public const string Title3 = "Start Taltedex";
        /// <summary>
        /// "Those lines" refers to the four Env lines shown under Title2.
        /// </summary>
        public const string Text3 = "Run this and leave it running. Restart it whenever you change those lines.";

        public const string SignIn = "Next: Sign In";
    }

    /// <summary>
    /// QuickFor tests only Linux, so Mac is effectively the default.
    /// </summary>
    public enum QuickKind
    {
        Mac,
        Linux,
    }
}
