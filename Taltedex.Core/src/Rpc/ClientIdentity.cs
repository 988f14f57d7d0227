/*
 * Builds the identity record the client sends once on connect and turns it into JSON. Current
 * takes the running assembly's version as three parts, runs it through SanitizedVersion, and
 * ToJson always writes name and kind but writes version only when it survived.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Rpc;

/// <summary>The <c>clientIdentity</c> dictionary DesktopRpcClient announces on connect and
/// nowhere else: name + kind travel with every notification; version is best-effort sanitized.</summary>
public sealed record ClientIdentity(string Name, string Kind, string Version)
{
    /// <summary>This client's identity: name "ixdazo-windows" (server's iOS/macOS matching is
    /// prefix-based), kind "desktop", version the running assembly's version.</summary>
    public static ClientIdentity Current()
    {
        // ToString(3) gives major.minor.build, such as "1.4.2"; the value is null when the
        // assembly has no version.
        var raw = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        // The ! leaves the value unchanged: a rejected version stays null here and ToJson then
        // omits it.
        return new ClientIdentity(
            "ixdazo-windows",
            "desktop",
            SanitizedVersion(raw)!);
    }

    /// <summary>Sanitize a raw version string: trim whitespace, reject empty or over-64 strings,
    /// and reject ANY character outside the visible ASCII range (&lt;= 0x20 / &gt;= 0x7F).</summary>
    /// <returns>The trimmed value, or null if rejected.</returns>
    public static string? SanitizedVersion(string? raw)
    {
        // A null raw value is treated as empty and so yields null.
        var trimmed = raw?.Trim() ?? "";
        // "1.2.3 beta" is rejected by its inner space, and a 65-character string by its length.
        if (trimmed.Length == 0 || trimmed.Length > 64) return null;
        // Any char <= 0x20 (including inner spaces) or >= 0x7F fails.
        // Deliberately the same ASCII-only rule on every platform.
        if (!trimmed.All(c => c > 0x20 && c < 0x7F)) return null;
        return trimmed;
    }

    /// <summary>The JSON payload: {name, kind} plus version iff non-null.</summary>
    public JsonObject ToJson()
    {
        var obj = new JsonObject
        {
            ["name"] = Name,
            ["kind"] = Kind,
        };
        // With a null version the payload has only the name and kind keys.
        if (Version is not null) obj["version"] = Version;
        return obj;
    }
}
