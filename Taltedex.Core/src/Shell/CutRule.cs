namespace Taltedex.Core.Shell;

/// <summary>
/// A visible control whose own text may be cut by its own layout box:
/// where it is, whether it wraps, whether mac truncates it, what it shows, and
/// its Swift counterpart.
/// </summary>
public sealed record CutRule(string Area, bool Wraps, bool MacTruncates, string What, string Swift);
