/*
 * Turns one desktop-status JSON object into an immutable record and compares such records by
 * value. Booleans that are absent default to false, and absent strings stay null. Entries in
 * "missing" that ScreenJson.AsString turns into null are dropped. The blocker is normalised
 * through ScreenWire.Plain, and the nested lease is parsed by ScreenLease.Parse. Equality and
 * hashing are written by hand so that the Missing list compares by content.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Screen;

// The desktop's wire status.
public sealed record ScreenStatus
{
    public string? ProfileKey { get; init; }

    public bool Supported { get; init; }

    public bool Installed { get; init; }

    public bool Running { get; init; }

    public IReadOnlyList<string> Missing { get; init; } = [];

    public string? Display { get; init; }

    public string? Geometry { get; init; }

    public string? InstallCommand { get; init; }

    public string? Blocker { get; init; }

    public string? Placement { get; init; }

    public ScreenLease? Lease { get; init; }

    public static ScreenStatus? Parse(JsonNode? value)
    {
        // Null, arrays and primitive values all give null rather than a default status.
        if (value is not JsonObject)
        {
            return null;
        }

        // A blocker is kept only when it is still non-empty after ScreenWire.Plain, so an empty or
        // blank-after-normalising value reads as no blocker.
        string? Plain(string key) =>
            ScreenJson.Str(value, key) is { } raw
            && ScreenWire.Plain(raw) is { Length: > 0 } plain
                ? plain
                : null;

        var status = new ScreenStatus
        {
            ProfileKey = ScreenJson.Str(value, "profile_key"),
            Supported = ScreenJson.Bool(value, "supported") ?? false,
            Installed = ScreenJson.Bool(value, "installed") ?? false,
            Running = ScreenJson.Bool(value, "running") ?? false,
            Missing = value["missing"] is JsonArray missing
                ? [.. missing.Select(ScreenJson.AsString).OfType<string>()]
                : [],
            Display = ScreenJson.Str(value, "display"),
            Geometry = ScreenJson.Str(value, "geometry"),
            InstallCommand = ScreenJson.Str(value, "install_command"),
            Blocker = Plain("blocker"),
            Placement = ScreenJson.Str(value, "placement"),
            Lease = ScreenLease.Parse(value["lease"]),
        };
        return status;
    }

    /// <summary>
    /// Matches the exact display text only, so any other string or a null display gives false.
    /// </summary>
    public bool IsMac => Display == "This Mac";

    /// <summary>
    /// A running desktop is never reported as blocked, even when a blocker string is present.
    /// </summary>
    public bool IsBlocked => !Running && Blocker is not null;

    /// <summary>
    /// The default record equality would compare the Missing list by reference; here it is compared
    /// element by element, in order.
    /// </summary>
    public bool Equals(ScreenStatus? other) =>
        other is not null
        && ProfileKey == other.ProfileKey
        && Supported == other.Supported
        && Installed == other.Installed
        && Running == other.Running
        && Missing.SequenceEqual(other.Missing)
        && Display == other.Display
        && Geometry == other.Geometry
        && InstallCommand == other.InstallCommand
        && Blocker == other.Blocker
        && Placement == other.Placement
        && Lease == other.Lease;

    /// <summary>
    /// Hashes a subset of the fields and uses only the length of Missing, but records that are
    /// equal under Equals agree on all of these, so equal records always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            ProfileKey,
            Supported,
            Installed,
            Running,
            Missing.Count,
            Display,
            Geometry,
            Lease);
}
