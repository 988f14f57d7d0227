using System;

namespace Taltedex.Core.Tasks;

/// <summary>
/// How an id is made — full UUIDs, written as hex with the dashes taken out.
///
/// <para><b>Every client carries its own, no exchange.</b> A client mints its own id
/// for a new task.</para>
/// </summary>
public static class TodoIds
{
    /// <summary>Mints an id.</summary>
    public static string Make() => Guid.NewGuid().ToString("N");

    /// <summary>An id a client made itself, marked with a <c>local-</c> prefix.</summary>
    public static string Local() => "local-" + Make();

    /// <summary>
    /// Ordinal, so the device culture has no say. A bare Make id is hex only and never carries the
    /// prefix.
    /// </summary>
    public static bool IsLocal(string id) => id.StartsWith("local-", StringComparison.Ordinal);
}
