/*
 * Call limits as compile-time constants. For example, 1800 seconds is thirty minutes, and rings
 * stop at 45 seconds.
 */
namespace Taltedex.Core.PhoneCalls;

public static class PhoneLimits
{
    public const int MaxGoalChars = 1000;
    public const int MaxNameChars = 80;
    public const int MaxCallSeconds = 1800;
    public const int RingTimeoutSeconds = 45;
    public const int StraightToVoicemailSeconds = 3;
    public const int MaxHistoryCalls = 50;
    public const int MaxLinesPerCall = 300;
}
