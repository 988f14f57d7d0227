/*
 * Builds an immutable disconnect result from the CLI's JSON. Blank provider and mode fall back to
 * the caller's values, while a blank revoke error or connections URL becomes null. Missing JSON
 * yields the fallbacks, Revoked false and an empty list.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// Result of an OAuth provider disconnect (CLI JSON shape).
/// </summary>
public sealed record OAuthDisconnectResult(
    string Provider,
    string Mode,
    bool Revoked,
    string? RevokeError,
    string? ConnectionsUrl,
    IReadOnlyList<string> RemovedSubs)
{
    public static OAuthDisconnectResult Parse(JsonNode? json, string fallbackProvider, string fallbackMode)
    {
        // The value is trimmed before the length test, so "  " fails it and fallbackProvider is
        // used.
        var provider = J.Str(json, "provider")?.Trim() is { Length: > 0 } p ? p : fallbackProvider;
        var mode = J.Str(json, "mode")?.Trim() is { Length: > 0 } m ? m : fallbackMode;
        var revoked = J.Bool(json, "revoked") ?? false;
        var revokeError = J.Str(json, "revoke_error")?.Trim() is { Length: > 0 } re ? re : null;
        var connectionsUrl = J.Str(json, "connections_url")?.Trim() is { Length: > 0 } cu ? cu : null;
        var removed = new List<string>();
        // Non-string array items are dropped, and a missing array adds nothing.
        removed.AddRange(J.Arr(json, "removed_subs")?.Select(J.AsString).OfType<string>() ?? []);
        return new OAuthDisconnectResult(provider, mode, revoked, revokeError, connectionsUrl, removed);
    }
}
