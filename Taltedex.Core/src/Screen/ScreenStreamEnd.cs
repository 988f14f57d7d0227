/*
 * Four nested records share one abstract base, so callers can pattern-match the outcome and read
 * any case's data.
 */
namespace Taltedex.Core.Screen
{
    public abstract record ScreenStreamEnd
    {
        /// <summary>
        /// Code is nullable, so a Closed value can carry a Reason with no numeric code.
        /// </summary>
        public sealed record Closed(int? Code, string Reason) : ScreenStreamEnd;

        public sealed record Failed(string Name) : ScreenStreamEnd;

        public sealed record Stuck : ScreenStreamEnd;

        public sealed record NoPicture : ScreenStreamEnd;
    }
}
