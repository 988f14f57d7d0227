namespace Taltedex.Core.Onboarding;

/// Which screens have been visited, and so where back leads — and which page the ? opens.
///
/// A stack rather than a single Back target, because setup is a chain: Support
/// can be reached from Start, which itself sits past Where, so a single "previous step"
/// would lead back into the wrong page. Reaching a step with Go(...) deliberately
/// destroys whatever lies beyond it: a person who opens Need help? from the Mac sign-in
/// form, reads it, and presses back lands on a fresh Mac screen 1, never in the middle
/// of finishing that Mac.
///
/// Pure, so navigation is testable on its own.
public sealed class OnboardingStack
{
    readonly List<OnboardingStep> _steps;

    /// Welcome for the first sight of the product, the form for everyone else. The
    /// Welcome screen sits as the left end of this stack: one arrow steps back from
    /// the form to Welcome and forth again.
    public OnboardingStack(bool root, OnboardingGate.Entry entry)
    {
        // Only a root stack with a Form entry starts at [Welcome, Connect], so the back arrow can
        // reach Welcome. A non-root stack starts at [Connect] alone and cannot go back until
        // something is pushed.
        _steps = root
            ? entry != OnboardingGate.Entry.Welcome
                ? [OnboardingStep.Welcome, OnboardingStep.Connect]
                : [OnboardingStep.Welcome]
            : [OnboardingStep.Connect];
    }

    /// Every visited step, Welcome first (when the stack has one), never empty.
    public IReadOnlyList<OnboardingStep> Steps => _steps;

    /// Where the person is now.
    public OnboardingStep Current => _steps[^1];

    /// Something is in flight right now (sign-in, reading the address, a help action).
    /// Owned here so CanGoBack is computed from one place.
    public bool Busy { get; set; }

    /// Whether this session has taken in Taltedex's handoff at least once. Remembered
    /// rather than derived so that leaving and coming back cannot walk a finished setup
    /// backwards into the handoff the person has already read. Only HelpStep reads it.
    public bool SawMessage { get; private set; }

    /// There is somewhere to go back to, and nothing is in flight.
    public bool CanGoBack => !Busy && _steps.Count > 1;

    /// Which page Need help? opens: the handoff chat once it has been seen, otherwise
    /// the Start step.
    public OnboardingStep HelpStep => SawMessage ? OnboardingStep.Taltedex
                                                 : OnboardingStep.Start;

    /// Reach a step: back to one already on the stack, or forward to a new one.
    /// Reaching a step already on the stack destroys everything that lies beyond it.
    public bool Go(OnboardingStep step, out bool leftForm)
    {
        leftForm = false;
        // Reaching the current step, or any step while busy, changes nothing and returns false.
        // leftForm then stays false and no later steps are dropped.
        if (Busy || step == Current) return false;
        // Read before the stack changes, so it reports whether the step being left is the sign-in
        // form.
        leftForm = Current == OnboardingStep.Connect;
        // Set before the stack changes and never cleared. HelpStep keeps pointing at Taltedex even
        // after a later Go pops Taltedex off the stack.
        if (step == OnboardingStep.Taltedex) SawMessage = true;

        int existing = _steps.IndexOf(step);
        // Example: [Connect, Start, Mac1, Mac2] with Go(Start) removes 4 - 1 - 1 = 2 entries and
        // leaves [Connect, Start]. A step not on the stack is pushed instead.
        if (existing >= 0) _steps.RemoveRange(existing + 1, _steps.Count - existing - 1);
        else _steps.Add(step);
        return true;
    }

    /// Pop back one visited step. False when there is nowhere to go.
    public bool Back()
    {
        if (!CanGoBack) return false;
        // CanGoBack requires at least two entries, so popping never empties the stack and Current
        // stays valid.
        _steps.RemoveAt(_steps.Count - 1);
        return true;
    }

    /// The caption above a setup screen's heading.
    public static string Eyebrow(OnboardingStep step) => step switch
    {
        OnboardingStep.Where   => "Set it up yourself",
        OnboardingStep.Mac1 or OnboardingStep.Linux1 => "Step 1 of 3",
        OnboardingStep.Mac2 or OnboardingStep.Linux2 => "Step 2 of 3",
        OnboardingStep.Mac3 or OnboardingStep.Linux3 => "Step 3 of 3",
        OnboardingStep.Other1 => "Step 1 of 2",
        OnboardingStep.Other2 => "Step 2 of 2",
        OnboardingStep.Manual => "Without Taltedex’s help",
        _ => "",
    };
}
