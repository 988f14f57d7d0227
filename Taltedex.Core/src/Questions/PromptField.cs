namespace Taltedex.Core.Questions;

/// <summary>
/// One field a <see cref="PromptSheetCopy"/> asks for: its kind, its placeholder and an
/// optional label.
/// </summary>
public sealed record PromptField(PromptFieldKind Kind, string Placeholder, string? Label = null);
