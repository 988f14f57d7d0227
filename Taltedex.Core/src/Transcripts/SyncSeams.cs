namespace Taltedex.Core.Transcripts
{
    using System;

    /// <summary>One how-long-the-turn-took reading, keyed to the outcome message it belongs to.</summary>
    public readonly record struct TurnMarkEntry(string Key, double Seconds);

    /// <summary>The last reading there was for one chat.</summary>
    public sealed record SeenMark(string NewestId, int Count, DateTimeOffset At);

    /// <summary>One chat's last reading, in the order the list is kept.</summary>
    public readonly record struct SeenEntry(string Chat, SeenMark Mark);

    /// <summary>Where a corner that opens on a chat should put its cursor.</summary>
    public readonly record struct SeenLanding(bool Unseen, int FirstIndex)
    {
        /// <summary>Nothing to bookmark — wait at the end of the chat.</summary>
        public static readonly SeenLanding Usual = new(false, 0);

        /// <summary>There is something new: wait on the first row it added.</summary>
        public static SeenLanding UnseenAt(int index) => new(true, index);
    }
}
