namespace Taltedex.Core.Groups;

using System.Collections.Generic;
using System.Text.Json.Nodes;

/// <summary>One participant in the group chat, resolved from the current catalog.</summary>
public sealed record GroupSeat(
    string Key,
    string Name,
    string Display,
    string Handle,
    GroupMember Descriptor)
{
    public string? Title { get; init; }
    /// <summary>
    /// Defaults to an empty list when not set.
    /// </summary>
    public IReadOnlyList<string> Friendly { get; init; } = [];
    /// <summary>
    /// Defaults to an empty list when not set.
    /// </summary>
    public IReadOnlyList<string> PreviousNames { get; init; } = [];
    public JsonNode? Head { get; init; }

    /// <summary>A peer member living on another online gateway: complete for display and
    /// delivery routing, but never driven locally; see <see cref="CanDrive"/>.</summary>
    public bool Remote { get; init; }

    /// <summary>The owning gateway's user-chosen name (e.g. "Second Mac"). Null when the
    /// bridge does not send it. Unused for local seats.</summary>
    public string? RemoteLabel { get; init; }

    /// <summary>A local seat whose runtime cannot be resolved on this machine yet; it is
    /// never driven.</summary>
    public bool Missing { get; init; }

    /// <summary>Only local, resolvable seats can drive or persist a runtime.</summary>
    public bool CanDrive => !Remote && !Missing;
}
