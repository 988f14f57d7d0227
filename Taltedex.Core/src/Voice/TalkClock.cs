namespace Taltedex.Core.Voice;

/// <summary>
/// The Talk window's elapsed line. Same strings the voice memos print, so
/// the clocks agree.
/// </summary>
public static class TalkClock
{
    /// <summary>
    /// Forwards to MemoPolicy. Change formats there to keep the Talk and memo clocks in step.
    /// </summary>
    public static string Elapsed(double seconds) => MemoPolicy.Length(seconds);

    public static string Total(double seconds) => MemoPolicy.Total(seconds);
}
