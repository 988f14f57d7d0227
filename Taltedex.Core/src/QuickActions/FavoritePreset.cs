/*
 * Names the four built-in favorites layouts a preset action can install in place of the current
 * page.
 */
namespace Taltedex.Core.QuickActions;

/// <summary>One of the four built-in favorites views the preset action can replace the
/// current page with -- ids stable so tests can assert against them directly.</summary>
public enum FavoritePreset
{
    CommandCenter,
    DailyFocus,
    VoiceFirst,
    BuilderOps
}
