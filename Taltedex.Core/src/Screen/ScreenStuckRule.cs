using System;
namespace Taltedex.Core.Screen;
/// <summary>
/// The rule by which a display watches a link it is presenting and decides
/// when it has gone past tolerance: silence between bytes, waiting for a first
/// picture, and a decode that never finishes.
/// </summary>
public record struct ScreenStuckRule
{
    public double Limit { readonly get; set; }
    public double FirstLimit { readonly get; set; }
    public bool Waiting { readonly get; set; }
    public bool AwaitingFirst { readonly get; set; }
    public double LastByte { readonly get; set; }
    public double? DecodingSince { readonly get; set; }
    public ScreenStuckRule(
        double lastByte,
        double limit = 8.0,
        double firstLimit = 20.0,
        bool waiting = true,
        bool awaitingFirst = false,
        double? decodingSince = null)
    {
        Limit = limit;
        FirstLimit = firstLimit;
        Waiting = waiting;
        AwaitingFirst = awaitingFirst;
        LastByte = lastByte;
        DecodingSince = decodingSince;
    }
    /// <summary>
    /// Whether its state has gone past tolerance, and in which way. A decode
    /// past its limit is always a stall; silence while awaiting a first
    /// picture is tolerated up to the larger of both limits.
    /// </summary>
    public readonly ScreenStuckVerdict? Verdict(double now)
    {
        // This is checked before Waiting and only against Limit. A hung decode is a stall even
        // when silence is not watched or a first picture is awaited.
        if (DecodingSince is { } since && now - since >= Limit)
            return ScreenStuckVerdict.Stuck;
        if (!Waiting) return null;
        // Max keeps a FirstLimit below Limit from shortening the wait. Limit 8 with FirstLimit 20
        // gives NoPicture after 20, and FirstLimit 5 still waits 8.
        if (AwaitingFirst)
            return now - LastByte >= Math.Max(Limit, FirstLimit)
                ? ScreenStuckVerdict.NoPicture : null;
        return now - LastByte >= Limit ? ScreenStuckVerdict.Stuck : null;
    }
    /// <summary>
    /// Whether its state is past tolerance either way.
    /// </summary>
    public readonly bool IsStuck(double now) => Verdict(now) is not null;
}
