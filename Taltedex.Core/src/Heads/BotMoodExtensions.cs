/*
 * Extension methods on BotMood. Done and Failed play once, holding 2.4 and 1.9 seconds. Every
 * other mood is standing, with length zero. A mood's wire name is its enum name in lowercase.
 */
namespace Taltedex.Core.Heads;

public static class BotMoodExtensions
{
    /// <summary>True for the moods that play once; everything else is a standing state.</summary>
    public static bool IsOnce(this BotMood mood) => mood switch
    {
        BotMood.Done or BotMood.Failed => true,
        _ => false,
    };

    /// <summary>How many seconds a once-mood holds. Zero for the standing moods.</summary>
    public static double Length(this BotMood mood) => mood switch
    {
        BotMood.Done => 2.4,
        BotMood.Failed => 1.9,
        _ => 0.0,
    };

    /// <summary>The mood's lowercase wire name.</summary>
    public static string WireName(this BotMood mood) => mood.ToString().ToLowerInvariant();
}
