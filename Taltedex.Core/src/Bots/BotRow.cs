using System.Diagnostics.CodeAnalysis;
using Taltedex.Core.Model;

namespace Taltedex.Core.Bots;

/// One bar on the dashboard: a bot's identity, its read-model state, the glance attributes,
/// and the raw <see cref="Model"/> (for the settings editor + chat opener).
///
/// Built from the resolved <see cref="RosterProfile"/> + read-model state. Invariants:
///   - <see cref="Preview"/> carries the un-rendered last-message parts; the shell composes the text.
///   - <see cref="LastActive"/> is derived from <see cref="Time"/> (unix seconds); 0 = no activity.
public sealed record BotRow
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Role { get; init; } = "";
    /// <summary>
    /// Default until a last-message preview is supplied.
    /// </summary>
    public RosterPreview.Parts Preview { get; init; } = new(null, "No messages yet", true);
    public double Time { get; init; }
    /// <summary>
    /// Time is unix seconds and may be fractional; scaling to milliseconds keeps sub-second
    /// precision, e.g. 1700000000.25 becomes 1700000000250 ms. The cast drops anything below a
    /// millisecond. Zero, negative or past the last date (a time sent in milliseconds) yields null,
    /// meaning no activity.
    /// </summary>
    public DateTimeOffset? LastActive => J.UnixSeconds(Time);
    public bool IsWorking { get; init; }
    public bool Unread { get; init; }
    public bool Pinned { get; init; }
    public int? PinOrder { get; init; }
    public string? SectionName { get; init; }
    public string? HomeSectionId { get; init; }
    public bool Hidden { get; init; }
    public string? RegistryId { get; init; }
    public string? OpenId { get; init; }
    public long? MessageCount { get; init; }
    public string? NeedsInput { get; init; }
    public bool Waking { get; init; }
    /// Current waiting-on-user reason, if any. Presentation seam between the read model and the
    /// bar; rendered inside the visual by the shell's painter.
    public string? Attention { get; init; }
    /// Current tool/status row text, if any; like <see cref="Attention"/>, rendered by the painter.
    public string? Step { get; init; }
    public bool IsDefault { get; init; }
    public string? ModelName { get; init; }
    public required RosterProfile Profile { get; init; }
    public required Bot Model { get; init; }

    /// <summary>
    /// Read from Profile on each access, so it always matches the profile rather than being stored
    /// on the row.
    /// </summary>
    public string? Handle => Profile.Handle;
}
