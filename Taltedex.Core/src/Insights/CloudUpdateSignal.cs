/*
 * Nested record cases for pattern matching; Settling carries display words and Failed carries a
 * reason.
 */
namespace Taltedex.Core.Insights
{

    public abstract record CloudUpdateSignal
    {
        public sealed record Asked : CloudUpdateSignal;

        public sealed record Settling(string Words) : CloudUpdateSignal;

        public sealed record Ready : CloudUpdateSignal;

        public sealed record Failed(string Reason) : CloudUpdateSignal;
    }
}
