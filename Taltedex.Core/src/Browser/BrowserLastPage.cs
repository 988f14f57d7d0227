using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taltedex.Core.Browser;

/// <summary>
/// The last page one bot's browser showed, kept for a week after the browser closed.
/// </summary>
/// <remarks>
/// Holds the screenshot as JPEG bytes, so turning it into an image is left to the caller.
/// </remarks>
public sealed class BrowserLastPage : IEquatable<BrowserLastPage> {
    /// <summary>
    /// 4 × 1024 × 1024 bytes.
    /// </summary>
    public const int MaxImage = 4_194_304;
    /// <summary>How long a page is kept after the browser closed.</summary>
    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(7);
    /// <summary>How far past now a page's saved time may lie before it no longer counts as fresh (60 s).</summary>
    public static readonly TimeSpan ClockAhead = TimeSpan.FromSeconds(60);

    // The statuses for which Replaces is false.
    private static readonly HashSet<string> KeepsOwnWords = new(StringComparer.Ordinal) {
        "ready", "starting", "external", "unknown", "not_responding", "off",
    };

    [JsonConstructor]
    public BrowserLastPage(byte[] jpeg, double width, double height, string url, string title, string sessionId, DateTimeOffset at) {
        // A null image becomes an empty array, so Equals and GetHashCode read Jpeg without null
        // checks.
        Jpeg = jpeg ?? Array.Empty<byte>();
        Width = width;
        Height = height;
        Url = url;
        Title = title;
        SessionId = sessionId;
        At = at;
    }

    /// <summary>The screenshot bytes, JPEG.</summary>
    public byte[] Jpeg { get; }
    public double Width { get; }
    public double Height { get; }
    public string? Url { get; }
    public string? Title { get; }
    /// <summary>The Taltedex session that was open. Chat-only panels match this to their own sessions.</summary>
    public string? SessionId { get; }
    /// <summary>When it was kept.</summary>
    public DateTimeOffset At { get; }

    /// <summary>The host the caption names (<see cref="BrowserLastPageAddress.Host"/>).</summary>
    [JsonIgnore]
    public string? Host => BrowserLastPageAddress.Host(Url);

    /// <summary>
    /// Outside chat-only panels every page fits. In one, a page without a SessionId never fits.
    /// Matching is ordinal.
    /// </summary>
    public bool Fits(bool chatOnly, IEnumerable<string> sessionIds) => !chatOnly
        || (!string.IsNullOrEmpty(SessionId) && sessionIds.Contains(SessionId, StringComparer.Ordinal));

    /// <summary>Whether a saved page is still inside its kept window at <paramref name="now"/>: not
    /// yet past <see cref="KeptFor"/> since it was kept, and not stamped more than
    /// <see cref="ClockAhead"/> past it.</summary>
    public bool Fresh(DateTimeOffset now) => now - At < KeptFor && At <= now + ClockAhead;

    /// <summary>The caption under the tile: the bot's name and when the page was shown, with
    /// "yesterday" and "today" read in <paramref name="zone"/>. Passed explicitly so it
    /// tests off the device's clock.</summary>
    public static string Caption(string name, DateTimeOffset at, DateTimeOffset now,
        TimeZoneInfo? zone = null, CultureInfo? culture = null) {
        zone ??= TimeZoneInfo.Local;
        culture ??= CultureInfo.CurrentCulture;
        // Both times are moved into the zone before taking dates, so "today" is the zone's day.
        // Example: 23:30 UTC in UTC+2 is 01:30 on the next day.
        var then = TimeZoneInfo.ConvertTime(at, zone);
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var time = then.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        // Anything older than yesterday, or dated after today by a clock running ahead, gets the
        // full date.
        var when = then.Date == today ? "at " + time
            : then.Date == today.AddDays(-1) ? "yesterday at " + time
            : "on " + then.ToString("MMM d, yyyy", culture) + " at " + time;
        return name + "’s browser has closed. This is the last page it showed, " + when + ".";
    }

    /// <summary>Whether this page replaces a bot's status: when there is none, or it is not one
    /// of the statuses that keep their own words.</summary>
    public static bool Replaces(string? ownStatus) => ownStatus is null || !KeepsOwnWords.Contains(ownStatus);

    /// <summary>
    /// Images are compared byte by byte. double.Equals treats NaN as equal to NaN, so a NaN size
    /// still equals itself.
    /// </summary>
    public bool Equals(BrowserLastPage? other) =>
        other is not null && Jpeg.AsSpan().SequenceEqual(other.Jpeg) && Width.Equals(other.Width) && Height.Equals(other.Height)
        && Url == other.Url && Title == other.Title && SessionId == other.SessionId && At.Equals(other.At);

    public override bool Equals(object? obj) => Equals(obj as BrowserLastPage);
    /// <summary>
    /// Only the image length is hashed. Equal pages have equal lengths, so this agrees with Equals
    /// without walking the bytes.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Jpeg.Length, Width, Height, Url, Title, SessionId, At);
}
