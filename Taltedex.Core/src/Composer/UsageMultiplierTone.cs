/*
 * Grades a model's usage multiplier into three tones for the menu.
 */
namespace Taltedex.Core.Composer;

/// <summary>How heavy a model's usage multiplier reads in the menu.</summary>
public enum UsageMultiplierTone
{
    Low,
    Mid,
    High
}
