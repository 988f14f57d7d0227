using System.Runtime.InteropServices;
using static Taltedex.Core.Auth.SignIn;
using Taltedex.Core.Net;

namespace Taltedex.Core.Onboarding;

// SignInWays stands in OnboardingSteps.cs; the identical repeat that stood here is left out (SignInCopy.2.cs).

/// <summary>
/// Both is the only value for which ShowsQuavavan and ShowsPassword are both true. Quavavan and Password
/// each hide exactly one way.
/// </summary>
public static class SignInWaysExtensions
{
    /// This form is set to show the Quavavan button.
    public static bool ShowsQuavavan(this SignInWays w) => w != SignInWays.Password;

    /// This form is set to show the username and password fields.
    public static bool ShowsPassword(this SignInWays w) => w != SignInWays.Quavavan;

    /// Which ways the form shows for a probe. While the host's address probe is still in
    /// flight, or found nothing this form recognises, both stay lit, which is the safe
    /// default: a way to sign in that is wrongly hidden locks the person out, while one
    /// shown too long is at worst a wrong tap.
    public static SignInWays From(Probe? probe)
    {
        // A null probe, which is one still in flight, and a probe with Known false both land here.
        // Only a non-null probe that recognised the address gets past this line.
        if (probe is not { Known: true } p) return SignInWays.Both;
        // The form narrows only when exactly one way is reported. That is what lets ShowsPassword
        // hide the fields.
        if (p.Quavavan && !p.Password) return SignInWays.Quavavan;
        if (p.Password && !p.Quavavan) return SignInWays.Password;
        // A recognised probe that reports both ways, or neither, keeps both lit. This way a probe
        // answer can never hide every way to sign in.
        return SignInWays.Both;
    }
}

/// The wording the sign-in page uses. Dictionary rather than switch so that two codes can
/// read identically without the duplication tripping a lint rule. Platform-free, which is
/// why it lives in the core: this is the part of the copy a test can reach.
public static class SignInCopy
{
    // These are the lines sitting under the address when a probe could not tell how to
    // sign in: no answer at all from the address, or an answer but no usable sign-in
    // methods.
    public const string UnreachableNote = "Can’t reach this address right now. Check that it’s typed right, or sign in anyway.";
    // Deliberately neutral about where this address is served: the note keeps the address
    // as it was typed and only explains what went wrong.
    public const string UnansweredWaysNote = "This address answered, but didn’t say how to sign in. Check the address, including any :port at the end, or sign in anyway.";
    /// Primary Quavavan CTA label (browser OAuth).
    public const string SignInWithQuavavan = "Sign in with Quavavan";
    /// Quavavan button label while the browser flow is running.
    public const string SigningIn = "Signing In…";
    /// Password sign-in CTA label.
    public const string SignInButton = "Sign In";
    /// The waiting label on the password sign-in button.
    public const string Continue = "Continue";
    /// Shown while the address is being checked.
    public const string Checking = "Checking…";
    /// Divider label between the two sign-in methods when both apply.
    public const string OrWithPassword = "or with a password";
    /// Address field accessible name and label.
    public const string AddressLabel = "Taltedex address";
    /// Example placeholder shown before the address field is filled in.
    public const string AddressPlaceholder = "my-mac.tail1234.ts.net";
    /// Username field label.
    public const string Username = "Username";
    /// Password field label.
    public const string Password = "Password";
    /// Paste-from-clipboard button label for the address field.
    public const string Paste = "Paste";
    /// Label pointing at switching to another Quavavan account.
    public const string OtherQuavavanAccount = "Use Another Quavavan Account";
    /// Shown below the address field when switching to another gateway needs a new sign-in.
    public const string SignInToSwitch = "Sign in again to switch to this gateway.";

    /// The caption under the address after a probe, and null when the probe recognised
    /// how to sign in.
    public static string? ProbeNote(Probe p) => p switch
    {
        { Known: true } => null,
        _ when !p.Answered => UnreachableNote,
        _ => UnansweredWaysNote,
    };

    /// Maps a thrown exception to a machine code in Messages. Exposed for direct
    /// assertion: the forms flag the offending field (MarksAddress/MarksPassword).
    public static string Code(Exception? error) => error switch
    {
        OperationCanceledException => "quavavan-cancelled",
        GatewayException g => g.Code switch
        {
            "bad-password" => "auth-rejected",
            // A refusal before any reply: a certificate problem reads as tls, anything
            // else as unreachable.
            "offline" => g.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                         || g.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                             ? "tls" : "unreachable",
            "http" => g.Status switch
            {
                401 or 403 => "auth-rejected",
                // Rate-limited sign-in attempts: still HTTP, but the person can do
                // something concrete (wait).
                429 => "rate-limited",
                _ => "gateway-error",
            },
            // Any other gateway refusal reads the same as an unexpected failure here,
            // unless the code itself is one of the words in Messages.
            _ => Messages.ContainsKey(g.Code) ? g.Code : "gateway-error",
        },
        _ => "gateway-error",
    };

    /// The sentence shown for a thrown exception.
    public static string Message(Exception? error) => Messages[Code(error)];

    /// Which field a message refers to.
    public static bool MarksAddress(string code) => code
        is "insecure-url" or "tailscale-ip" or "invalid-url" or "unreachable"
        or "timeout" or "tls" or "not-taltedex";

    /// Which field a message refers to.
    public static bool MarksPassword(string code) => code
        is "auth-rejected" or "session-ended";

    /// The line under the sign-in heading, by which ways this Taltedex offers.
    public static string Subtitle(SignInWays? ways) => ways switch
    {
        SignInWays.Quavavan => "This Taltedex uses Quavavan sign-in. Use the Quavavan account it was set up with.",
        SignInWays.Password => "This Taltedex uses a username and password. To sign in with your Quavavan account instead, it needs a one-time setup on its computer: click Need help connecting? below.",
        _ => "Paste or type the address of your Taltedex, then sign in.",
    };

    /// The note at the foot of the sign-in form.
    public static string Footnote(SignInWays? ways) => ways == SignInWays.Quavavan
        ? "Quavavan handles the sign-in in your web browser; IxdaZo never sees your Quavavan password. Your session stays in Windows Credential Locker to reconnect."
        : "IxdaZo keeps your session in Windows Credential Locker to reconnect. Your password is never stored.";

    /// The hint asking for the address before a button can be used.
    public static string EnterAddressThen(string button) => $"Enter the address, then click {button}.";

    // A thrown exception made readable.
    public static readonly Dictionary<string, string> Messages = new()
    {
        ["auth-rejected"]     = "Taltedex didn’t accept that username or password.",
        ["no-password"]       = "No password sign-in here: try Sign in with Quavavan, or add TALTEDEX_DASHBOARD_BASIC_AUTH_USERNAME and TALTEDEX_DASHBOARD_BASIC_AUTH_PASSWORD to ~/.taltedex/.env on the computer running Taltedex and restart the Taltedex dashboard.",
        ["signed-out"]        = "Sign in to Taltedex to continue.",
        ["session-ended"]     = "Your session on this Taltedex ended. Enter your password to sign in again.",
        ["insecure-url"]      = "Use an https:// address. Plain http:// works only for private addresses: your local network, a VPN such as Tailscale or WireGuard, and names ending in .local, .lan, .internal or .home.arpa.",
        ["invalid-url"]       = "Enter the full address, like https://my-mac.tail1234.ts.net.",
        ["missing-fields"]    = "Enter the address, username and password.",
        ["unreachable"]       = "Can’t reach that address. Check that it’s typed right and that the computer running Taltedex is on. If you use Tailscale, check that it’s on here too.",
        ["timeout"]           = "Taltedex didn’t answer in time. Check that the computer running it is on and awake, and that Tailscale is on if you use it.",
        ["tls"]               = "PC doesn’t trust the HTTPS certificate at this address. Use a certificate from a public authority, such as Tailscale HTTPS.",
        ["not-taltedex"]        = "That address answered, but it isn’t Taltedex. Check the address, including any :port at the end.",
        ["rate-limited"]      = "Taltedex is limiting sign-in attempts. Wait a minute, then try again.",
        ["keychain-locked"]   = "Unlock your PC, then try again.",
        ["keychain-unreadable"] = "Your saved sign-in couldn’t be read. Sign in again.",
        ["keychain-unavailable"] = "PC couldn’t open your saved sign-in. Try again.",
        ["gateway-error"]     = "Couldn’t sign in. Check the Taltedex address and try again.",
        ["tailscale-off"]     = "Turn on Tailscale to reach your Taltedex, then try again.",
        // The sentence must say the computer's Taltedex, not this app, is out of date.
        ["gateway-outdated"]  = "The computer running Taltedex runs a version of Taltedex that’s too old for IxdaZo. Update Taltedex on it, then try again.",
        // The requesting host is not on the gateway's allowed-host list: the fix is to
        // register the address on the gateway itself.
        ["host-rejected"]     = "Taltedex doesn’t accept connections at this address yet. On the computer running Taltedex, set TALTEDEX_DASHBOARD_PUBLIC_URL in ~/.taltedex/.env to this exact address, restart the Taltedex dashboard, then try again.",
        ["quavavan-unavailable"]  = "This Taltedex doesn’t offer Sign in with Quavavan yet. Sign in with its username and password, or finish the Mac setup: click Need help connecting? below.",
        // A cancellation, never shown.
        ["quavavan-cancelled"]    = "",
        ["quavavan-failed"]       = "Quavavan sign-in didn’t finish. Try again.",
        ["not-owner"]         = "This Quavavan account isn’t allowed in. Sign out of Quavavan in your web browser, then sign in with the one this Taltedex was set up with.",
    };
}
