using Taltedex.Core.Onboarding;

namespace IxdaZo.Features.Onboarding;

/// <summary>
/// What an introduction needs the rest of the app to answer: <see cref="Go"/> moves to another
/// step and <see cref="Fill"/> hands a command on, so the introductions work through these
/// callbacks only.
/// </summary>
public sealed class GuideContext
{
    public required Action<OnboardingStep> Go { get; init; }
    public required Action<string> Fill { get; init; }
    public GuideActions Actions { get; init; } = GuideActions.Live;
    /// <summary>
    /// Pages given one context share this SetupReach, so the switch on one page reaches commands on
    /// another; it starts off.
    /// </summary>
    public SetupReach Reach { get; init; } = new();

    /// <summary>Whether a page centres its content vertically rather than scrolling from the top.</summary>
    public bool Centred { get; init; }
}
