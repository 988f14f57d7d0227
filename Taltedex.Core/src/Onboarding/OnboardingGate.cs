namespace Taltedex.Core.Onboarding;

/// Whether onboarding begins on the Welcome page or goes straight to Connect.
///
/// Pure, so the decision is testable on its own: the host passes what launch knows
/// about the app (a deep link, a prefilled address, why a previous session ended, and
/// whether this account has signed in before) and gets back where to start.
///
/// Welcome is shown once to anyone who has never signed in, because this is the first
/// sight of the product; the other three entries all mean the user came here on
/// purpose and already knows what Taltedex is.
public static class OnboardingGate
{
    /// Where onboarding begins.
    public enum Entry
    {
        /// The landing page: what Taltedex is, then Get started.
        Welcome,
        /// The sign-in form, the step a back arrow rests on.
        Form,
    }

    /// Welcome for someone who neither has a reason to be here (no deep link, no
    /// prefilled address, no explanation of why they were signed out) nor has signed in
    /// before. Anything else opens the form directly.
    public static Entry EntryFor(string? linkAddress, string? prefillAddress,
                                 string? notice, bool signedInBefore)
    {
        // Whitespace-only values count as absent, so a blank deep link, prefill or notice still
        // leaves a first-time user on Welcome. Any one real value, or an earlier sign-in, is
        // enough to skip it.
        bool arrivedOnPurpose = HasText(linkAddress) || HasText(prefillAddress)
                                || HasText(notice) || signedInBefore;
        return arrivedOnPurpose ? Entry.Form : Entry.Welcome;
    }

    static bool HasText(string? text) => !string.IsNullOrWhiteSpace(text);
}
