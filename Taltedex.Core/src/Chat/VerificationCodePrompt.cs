/*
 * Classifies whether an assistant message is asking the user for a login or two-factor code, using
 * only string phrase tables and three regexes over a canonicalized copy of the text. AsksForCode
 * runs the checks in a fixed order. Explicit OTP wording is checked first. Failing that, delivery
 * or entry phrases are checked after non-OTP "code" terms are stripped. Any hit must then be
 * backed by an ask cue, and a later completion phrase can cancel it. ActiveMessageId applies this
 * test only to the newest user or assistant turn, so code-entry mode lasts only until the user
 * replies.
 */
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Chat;

/// <summary>
/// Detects an assistant turn that is demanding a login/verification code (a 2FA
/// challenge) from the user, so the chat can switch into code-entry mode.
///
/// Two layers share the same lexicon:
///
/// 1. <see cref="AsksForCode"/> — the pure-text classifier for a single message.
///    English only.
///
/// 2. <see cref="ActiveMessageId"/> — finds the message that should own code-entry
///    mode: the newest user or assistant turn, when it is an assistant turn that
///    asks for a code.
///
/// This heuristic is conservative (high precision, moderate recall): clear OTP/2FA
/// phrasings activate; generic delivery language only counts with auth/challenge
/// context; "source code" / "exit code" / "promo code" mentions are stripped before
/// the delivery-language match. Users can always submit manually from the normal
/// composer.
/// </summary>
public static class VerificationCodePrompt
{
    // --- Canonical classifier (English-only) -------------------------------------

    /// <summary>
    /// Words/phrases that are <b>not</b> a login or 2FA code ask even when they
    /// contain the substring "code" (status code, exit code, source code, …).
    /// </summary>
    private static readonly string[] NonOtpCodeTerms =
    {
        "source code", "exit code", "error code", "status code", "http code",
        "response code", "zip code", "postal code", "area code", "country code",
        "dialing code", "promo code", "promotional code", "discount code",
        "coupon code", "referral code", "voucher code", "qr code", "bar code",
        "barcode", "color code", "colour code", "hex code", "cheat code",
        "dress code", "codebase", "code block", "code snippet", "code review",
        "pseudo code", "pseudocode", "invite code", "invitation code", "gift code",
        "redeem code", "airport code", "swift code", "iban code", "morse code",
        "area-code", "zip-code", "vs code",
    };

    /// <summary>
    /// Explicit code-ask phrases, pre-canonicalized (normalized quotes/dashes,
    /// lowercased, single-spaced) so they can be matched directly against the
    /// canonical text.
    /// </summary>
    private static readonly string[] DirectPhrases =
    {
        // --- OTP / 2FA / MFA ---
        "verification code", "one-time code", "one time code",
        "one-time passcode", "one time passcode", "one-time password",
        "one time password", "security code", "login code", "sign-in code",
        "sign in code", "signin code", "confirmation code", "authentication code",
        "auth code", "2fa code", "two-factor code", "two factor code",
        "mfa code", "sms code", "email code", "text message code",
        "authenticator code", "otp code", "verification pin", "login pin",
        "sign-in pin",
    };

    /// <summary>
    /// Delivery and entry phrases that count as a code request when no direct
    /// OTP/2FA phrasing is present; matched after non-OTP "code" terms are stripped.
    /// </summary>
    private static readonly string[] ContextualCodeAsks =
    {
        // "sent/emailed/texted a code" — common 2FA delivery wording.
        "sent a code", "sent you a code", "sent the code", "emailed a code",
        "emailed you a code", "texted a code", "texted you a code",
        "code sent to", "code was sent", "code has been sent", "code to your email",
        "code to your phone", "code to your inbox", "code via email",
        "code via sms", "code via text", "code by email", "code by sms",
        "code by text", "code from your email", "code from your sms",
        "code from your text", "code from your phone", "code from your messages",
        "code from your authenticator", "code in your email", "code in your inbox",
        "code in your messages", "code in your texts",
        // Direct entry prompts.
        "enter the code", "enter your code", "provide the code", "share the code",
        "send me the code", "send the code", "reply with the code", "paste the code",
        "give me the code", "what's the code", "what is the code", "need the code",
        "needs a code", "needs the code", "asking for a code", "asking for the code",
        "prompted for a code", "prompting for a code", "waiting for the code",
        "waiting for a code", "type the code", "input the code", "read me the code",
        "tell me the code",
    };

    /// <summary>
    /// Cue phrases (including "?") that signal a question/instruction asking for
    /// something, so bare code statements don't activate.
    /// </summary>
    private static readonly string[] AskCues =
    {
        "?", "please", "enter", "send", "share", "reply", "paste", "give",
        "provide", "type", "what's", "what is", "need", "needs", "asking",
        "waiting", "sent", "emailed", "texted", "check your", "let me know",
        "forward", "drop", "prompted", "prompting", "input",
    };

    /// <summary>
    /// Completion phrasings after a 2FA exchange. When one appears and no question
    /// or code ask follows it, an earlier ask in the same message is treated as stale.
    /// Does not make <see cref="AsksForCode"/> return true on its own.
    /// </summary>
    private static readonly string[] CompletedPhrases =
    {
        "logged in successfully", "signed in successfully", "successfully logged in",
        "successfully signed in", "i'm logged in", "i am logged in", "i'm signed in",
        "i am signed in", "now logged in", "now signed in", "we're logged in",
        "we're signed in", "login succeeded", "sign-in succeeded", "verification succeeded",
        "verified successfully", "login complete", "sign-in complete",
    };

    /// <summary>Auth / challenge / delivery markers that qualify a bare "otp" or "passcode".</summary>
    private static readonly string[] AuthOrDeliveryContext =
    {
        "email", "inbox", "sms", "text", "phone", "message", "authenticator",
        "login", "log in", "sign in", "sign-in", "signin", "verify", "verification",
        "2fa", "mfa", "two-factor", "two factor", "account", "enter", "send",
        "share", "sent",
    };

    /// <summary>"6-digit code", "4 digit pin", etc.</summary>
    private static readonly Regex DigitCodeRegex = new(
        @"\b[4-8][- ]?digit\s+(?:code|pin|passcode)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Standalone OTP token (avoid substring false positives).</summary>
    private static readonly Regex OtpWordRegex = new(
        @"\botp\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Standalone "passcode" word.</summary>
    private static readonly Regex PasscodeWordRegex = new(
        @"\bpasscode\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Normalize a code entry for submission: trimmed only (codes are case-sensitive).</summary>
    public static string Normalize(string raw) => (raw ?? "").Trim();

    /// <summary>
    /// Detects a verification/login-code ask in a single message. Normalizes case,
    /// collapses whitespace, and normalizes curly quotes/dashes so variants
    /// ("Verification code:", "6-digit  code") still match. English (US) only.
    /// </summary>
    public static bool AsksForCode(string text)
    {
        // Null, empty and whitespace-only input all canonicalize to "", so they never count as an
        // ask.
        var canonical = Canonical(text);
        if (canonical.Length == 0) return false;

        // OTP/2FA wording is an unambiguous verification prompt (precision).
        bool otpPhrase = ContainsAny(canonical, DirectPhrases)
            || DigitCodeRegex.IsMatch(canonical)
            || (OtpWordRegex.IsMatch(canonical) && HasAuthOrDeliveryContext(canonical))
            || (PasscodeWordRegex.IsMatch(canonical) && HasAuthOrDeliveryContext(canonical));

        // Otherwise fall back to delivery/entry phrases, ignoring non-OTP "code" terms.
        var trimmed = StripNonOtpCodeTerms(canonical);
        bool contextual = otpPhrase
            ? false
            : ContainsAny(trimmed, ContextualCodeAsks);

        // Even a matched ask still needs a cue such as "?", "please" or "enter" somewhere in the
        // full canonical text, not just in the stripped copy.
        if (!otpPhrase && !contextual) return false;

        // Require a question/instruction cue so a bare code statement ("your code is
        // 4567.") doesn't read as an ask.
        if (!ContainsAny(canonical, AskCues)) return false;

        // A later "I'm logged in" / "verification succeeded" supersedes an older
        // request. If no question or code ask follows the last completion phrase,
        // treat the ask as stale.
        var completedEnd = LastMatchEnd(CompletedPhrases, canonical);
        if (completedEnd >= 0)
        {
            // The slice starts one past the last completion phrase found by LastMatchEnd, so only
            // text after the final completion is inspected.
            var after = canonical[completedEnd..];
            bool openCueAfterCompletion =
                after.Contains('?', StringComparison.Ordinal)
                || ContainsAny(after, DirectPhrases)
                || DigitCodeRegex.IsMatch(after)
                || (OtpWordRegex.IsMatch(after) && HasAuthOrDeliveryContext(after))
                || (PasscodeWordRegex.IsMatch(after) && HasAuthOrDeliveryContext(after))
                || ContainsAny(after, ContextualCodeAsks);
            // Unlike the earlier cue check, only "?" or a code ask of the kinds above reopens the
            // request here; words like "please" after the completion do not.
            if (!openCueAfterCompletion) return false;
        }

        // Reached only when an ask matched, a cue is present, and no completion phrase closes it.
        return true;
    }

    /// <summary>
    /// Returns the id of the chat message that should own code-entry mode, or
    /// <c>null</c> when no message should: the newest user or assistant turn must be
    /// an assistant turn whose text asks for a code.
    /// </summary>
    public static string? ActiveMessageId(IReadOnlyList<ChatMessage> messages)
    {
        // The scan runs from the end of the list backwards. Turns with any role other than user or
        // assistant are skipped, so they never hide or end an assistant's code request.
        ChatMessage? newest = null;
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].Role is Role.User or Role.Assistant) { newest = messages[i]; break; }
        }
        // An empty list, or one with no user or assistant turns, yields null.
        if (newest == null) return null;

        if (newest.Role == Role.Assistant)
        {
            // Concatenate multiple text parts so a prompt split across parts still
            // registers as a single instruction.
            var text = string.Join('\n', newest.Parts.OfType<TextPart>().Select(p => p.Text));
            // Joining with '\n' is harmless because Canonical folds newlines into single spaces. A
            // phrase split across two text parts therefore still matches, and non-text parts are
            // ignored.
            return AsksForCode(text) ? newest.Id : null;
        }

        // The newest turn is a user turn, which usually means the code was already answered, so no
        // message owns code-entry mode.
        return null;
    }

    // --- Shared helpers -----------------------------------------------------------

    private static string Canonical(string text)
    {
        // Returning "" here lets AsksForCode exit early without allocating.
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Normalize "smart" quotes/dashes, lower-case, single-space.
        var normalized = text
            .Replace('’', '\'')
            .Replace('‘', '\'')
            .Replace('–', '-')
            .Replace('—', '-')
            .ToLowerInvariant();
        // A null separator array splits on any whitespace. For example, "6-digit\n\n  CODE"
        // becomes "6-digit code", which DigitCodeRegex and the phrase tables can match.
        return string.Join(' ', normalized.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// A plain substring test, so markers like "text" or "account" also match inside longer words.
    /// </summary>
    private static bool HasAuthOrDeliveryContext(string text)
        => ContainsAny(text, AuthOrDeliveryContext);

    /// <summary>
    /// Each term is replaced by a space rather than removed, so the words on either side do not
    /// fuse into a new phrase. Terms are applied in array order, ordinally, on already lowercased
    /// text.
    /// </summary>
    private static string StripNonOtpCodeTerms(string text)
    {
        var s = text;
        foreach (var term in NonOtpCodeTerms)
            s = s.Replace(term, " ", StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// Ordinal substring search with no word boundaries. It returns true on the first hit, and
    /// false for an empty text or phrase list.
    /// </summary>
    private static bool ContainsAny(string text, string[] phrases)
    {
        foreach (var phrase in phrases)
            if (text.Contains(phrase, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Last index one past the final matching phrase in <paramref name="text"/>, or -1.</summary>
    private static int LastMatchEnd(string[] phrases, string text)
    {
        // Every phrase is located by its last occurrence, and the furthest end wins. For example,
        // with "login complete" ending at 40 and "i'm logged in" ending at 25, the result is 40.
        var end = -1;
        foreach (var phrase in phrases)
        {
            var idx = text.LastIndexOf(phrase, StringComparison.Ordinal);
            if (idx < 0) continue;
            var e = idx + phrase.Length;
            if (e > end) end = e;
        }
        return end;
    }
}
