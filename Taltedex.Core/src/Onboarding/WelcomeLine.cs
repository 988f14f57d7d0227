namespace Taltedex.Core.Onboarding;

/// The welcome screen's line spacing. Pitch is the distance between successive line
/// baselines as a ratio of the nominal font size; EndMargin is the space after the last
/// text line, counted in body line heights.
public readonly record struct WelcomeLine(double Pitch, double EndMargin);
