/*
 * Defines the serializable record for a recorded memo file and turns three memo enums into
 * lowercase wire strings. Equality on the record compares the peak samples one by one instead of
 * by list reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Voice;

public sealed record MemoFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("seconds")] double Seconds,
    [property: JsonPropertyName("peaks")] IReadOnlyList<double> Peaks,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("words"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Words = null)
{
    /// <summary>
    /// Peaks are compared with SequenceEqual, so two records built from different list instances
    /// holding the same samples are equal.
    /// </summary>
    public bool Equals(MemoFile? other) =>
        other is not null && Path == other.Path && Seconds.Equals(other.Seconds)
        && Mime == other.Mime && Words == other.Words && Peaks.SequenceEqual(other.Peaks);

    /// <summary>
    /// Only Peaks.Count enters the hash. This stays consistent with Equals, because equal sequences
    /// always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Path, Seconds, Mime, Words, Peaks.Count);
}

public static class MemoRaw
{
    /// <summary>
    /// An unlisted value falls to the discard arm. For example, an action other than the three
    /// named ones maps to "draft", a stop reason to "cancel", and a tip to "talk".
    /// </summary>
    public static string Of(MemoEndAction action) => action switch
    {
        MemoEndAction.Cancel => "cancel",
        MemoEndAction.Review => "review",
        MemoEndAction.Send => "send",
        _ => "draft",
    };

    public static string Of(MemoStopReason reason) => reason switch
    {
        MemoStopReason.Interrupted => "interrupted",
        MemoStopReason.RouteLost => "route-lost",
        MemoStopReason.Reset => "reset",
        MemoStopReason.Background => "background",
        MemoStopReason.Error => "error",
        MemoStopReason.Limit => "limit",
        _ => "cancel",
    };

    public static string Of(MemoTip tip) => tip switch
    {
        MemoTip.NowHold => "now-hold",
        MemoTip.HoldToRecord => "hold-to-record",
        _ => "talk",
    };
}
