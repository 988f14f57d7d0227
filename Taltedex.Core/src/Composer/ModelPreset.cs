namespace Taltedex.Core.Composer;

/// <summary>
/// A model's remembered reasoning effort and Fast mode; null where nothing is remembered.
/// </summary>
public sealed record ModelPreset(string? Effort, bool? Fast);
