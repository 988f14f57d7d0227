namespace Taltedex.Core.Coding;

/// <summary>A PR's review decision.</summary>
public enum PRReviewVerdict { None, Approved, ChangesRequested, ReviewRequired, Commented }
