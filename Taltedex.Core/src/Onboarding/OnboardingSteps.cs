/*
 * Onboarding steps in order, numbered from Welcome at zero, plus three sign-in choices.
 */
namespace Taltedex.Core.Onboarding;

public enum OnboardingStep
{
    Welcome,
    Start,
    GetTaltedex,
    Taltedex,
    Where,
    Mac1, Mac2, Mac3,
    Linux1, Linux2, Linux3,
    Other1, Other2,
    Manual,
    Connect
}

public enum SignInWays { Both, Quavavan, Password }
