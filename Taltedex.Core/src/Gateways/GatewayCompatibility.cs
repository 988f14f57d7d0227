namespace Taltedex.Core.Gateways;

using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Whether an existing Taltedex instance can serve this app's Rooms endpoints.
///
/// An instance is judged by the release date in its status record: one earlier than
/// <see cref="MinimumRelease"/> predates the Rooms endpoints. An instance with no readable,
/// plausible date is treated as <see cref="Unknown"/> rather than as compatible.
///
/// The record's version string is diagnostics only: never parsed, only trimmed and shown.
/// </summary>
public sealed record GatewayCompatibility(CompatibilityKind Kind, OutdatedGateway Outdated = null)
{
    /// <summary>An instance that carries the Rooms endpoints.</summary>
    public static readonly GatewayCompatibility Compatible = new(CompatibilityKind.Compatible);

    /// <summary>An instance with no readable release date, or one that did not answer in time.</summary>
    public static readonly GatewayCompatibility Unknown = new(CompatibilityKind.Unknown);

    /// <summary>The oldest release date of the Taltedex that serves the Rooms endpoints.</summary>
    public static readonly (int Year, int Month, int Day) MinimumRelease = (2026, 9, 21);

    /// <summary>How long a read is given by default before it counts as <see cref="Unknown"/>.</summary>
    public static readonly TimeSpan CheckTime = TimeSpan.FromSeconds(4);

    /// <summary>Judges an instance by the fields of its status record.</summary>
    public static GatewayCompatibility From(JsonNode status)
    {
        // Only a JSON string counts. A numeric or missing release_date leaves raw null and the
        // instance Unknown.
        var raw = J.Get(status, "release_date") is JsonValue d && d.TryGetValue<string>(out var value)
            ? value : null;
        if (raw is null || Parse(raw) is not (int year, int month, int day) release)
            return Unknown;

        // Tuples compare year, then month, then day, so (2026, 9, 20) is Outdated and (2026, 9,
        // 21) or (2027, 1, 1) is Compatible.
        if (release.CompareTo(MinimumRelease) >= 0) return Compatible;

        // Whatever the installed instance reported about itself — its own version string, from its
        // own record — trimmed and truncated, so the window can say what the instance is.
        string version = J.Get(status, "version") is JsonValue v && v.TryGetValue<string>(out var text)
            ? text.Trim() : "";
        // The text is trimmed before it is cut, so leading spaces do not use up the 24 characters.
        if (version.Length > 24) version = version[..24];
        // Only an explicit false turns the update off; a missing or non-boolean value leaves it
        // on.
        bool canUpdate = J.Get(status, "can_update_taltedex") is not JsonValue c || !c.TryGetValue<bool>(out var allowed) || allowed;

        // The date is kept as the record wrote it, so "2026.9.1" is shown as it stands, not
        // reformatted.
        return new GatewayCompatibility(CompatibilityKind.Outdated, new OutdatedGateway(version, raw.Trim(), canUpdate));
    }

    /// <summary>A release date this app knows how to read: three dot-separated numbers — a
    /// four-digit year and a one- or two-digit month and day — with the month from 1 to 12 and
    /// the day from 1 to 31.</summary>
    public static (int Year, int Month, int Day)? Parse(string raw)
    {
        string[] parts = raw.Trim().Split('.');
        // Only digits pass, so signs and inner spaces fail here, and int.Parse below can neither
        // throw nor overflow: a four-digit year is at most 9999.
        if (parts.Length != 3
            || parts[0].Length != 4 || parts[1] is not { Length: 1 or 2 } || parts[2] is not { Length: 1 or 2 }
            || !parts.All(p => p.All(c => c is >= '0' and <= '9')))
            return null;

        int year = int.Parse(parts[0]), month = int.Parse(parts[1]), day = int.Parse(parts[2]);
        return month is < 1 or > 12 || day is < 1 or > 31
            ? null
            : (year, month, day);
    }

    /// <summary>Runs a caller's own read of an instance's compatibility, capped at
    /// <paramref name="cap"/> (<see cref="CheckTime"/> when not given): a read that fails, is
    /// cancelled or runs past the cap counts as <see cref="Unknown"/>.</summary>
    public static async Task<GatewayCompatibility> CappedAsync(
        Func<CancellationToken, Task<GatewayCompatibility>> read,
        TimeSpan? cap = null, CancellationToken stop = default)
    {
        // When stop is already cancelled, the read is never started.
        if (stop.IsCancellationRequested) return Unknown;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var token = cts.Token;
        // The read runs on the pool, so one that blocks before its first await cannot hold up the
        // timer below.
        var reading = Task.Run(async () =>
        {
            try
            {
                stop.ThrowIfCancellationRequested();
                return await read(token);
            }
            catch (Exception)
            {
                // Every failure, cancellation included, becomes Unknown, so reading never faults
                // and awaiting it cannot throw.
                return Unknown;
            }
        });

        // The delay also ends on stop, so a caller's cancel wins the race just as a timeout does.
        var timeout = Task.Delay(cap ?? CheckTime, stop);
        // A read that finishes after stop is cancelled is still discarded as Unknown.
        if (await Task.WhenAny(reading, timeout) == reading)
            return stop.IsCancellationRequested ? Unknown : await reading;

        // This tells a late read to stop. It is not awaited, and whatever it returns later is
        // dropped.
        await cts.CancelAsync();
        return Unknown;
    }
}

/// <summary>
/// How an existing Taltedex instance stands against this app's Rooms endpoints.
/// </summary>
public enum CompatibilityKind
{
    /// <summary>Serves the Rooms endpoints.</summary>
    Compatible,

    /// <summary>No readable release date, or no answer in time.</summary>
    Unknown,

    /// <summary>Predates the Rooms endpoints.</summary>
    Outdated,
}

/// <summary>
/// What is known about an instance that cannot carry the Rooms endpoints.
/// </summary>
/// <param name="Version">What the instance says about itself (<c>version</c>), trimmed,
/// 24 characters at the most; empty when it does not say.</param>
/// <param name="ReleaseDate">Its release date (<c>release_date</c>) as the record gives it,
/// trimmed.</param>
/// <param name="CanUpdate">Whether this install's own <c>taltedex update</c> is allowed — the
/// record's own <c>can_update_taltedex</c>, true when the record does not say.</param>
public sealed record OutdatedGateway(string Version, string ReleaseDate, bool CanUpdate = true);

/// <summary>
/// The outcome of a sign-in once the instance is checked: <see cref="Enter"/> to carry on, or
/// the outdated instance to offer an update for.
/// </summary>
public sealed record SignInOutcome(OutdatedGateway Update)
{
    /// <summary>Carry on, with no update to offer.</summary>
    public static readonly SignInOutcome Enter = new((OutdatedGateway)null);
}

/// <summary>
/// The words both places use — the window's text and the accessibility names match it, so
/// what a screen says and what a reader says are never two sets of words.
/// </summary>
public static class OutdatedCopy
{
    public const string Title = "Update Taltedex";

    /// <summary>
    /// Re-reads the instance — for when the user has just updated it.
    /// </summary>
    public const string CheckAgain = "Check Again";

    public const string ContinueAnyway = "Continue Anyway";
    public const string Checking = "Checking…";
    public const string StillOlder = "Still the older version. An update can take a few minutes.";

    /// <summary>What to do about it — running the update where this install may, updating the
    /// way it was installed where it may not.</summary>
    public static string Recovery(bool canUpdate)
        => "IxdaZo needs a newer version of Taltedex than the computer running Taltedex has, and parts of the app won’t work until it’s updated. "
            + (canUpdate
                ? "On the computer running Taltedex, run “taltedex update”, then check again."
                : "Update Taltedex on " + HostWord.UpdateTarget + " the way it was installed, then check again.");

    /// <summary>What is known about it, from its own record: what it calls itself and its
    /// release date.</summary>
    public static string Release(OutdatedGateway info)
        => (info.Version.Length == 0 ? "Taltedex" : "Taltedex " + info.Version) + " · released " + info.ReleaseDate;
}
