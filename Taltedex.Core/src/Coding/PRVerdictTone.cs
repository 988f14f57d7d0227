namespace Taltedex.Core.Coding;

/// <summary>The colour family a PR's CI verdict shows in.</summary>
public enum PRVerdictTone { Neutral, Active, Positive, Critical }
