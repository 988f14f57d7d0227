/*
 * Turns one session object from gateway JSON into a record, yielding null when the object or its
 * id is missing.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Model;

public sealed record SessionRef(
    string Id,
    string? ResolvedId,
    string? Title,
    string? RootTitle,
    string? Preview,
    DateTimeOffset? LastActive,
    long? MessageCount)
{
    /// <summary>
    /// Uses the resolved id when the gateway supplied one, otherwise the raw id.
    /// </summary>
    public string OpenId => ResolvedId ?? Id;

    public static SessionRef? From(JsonNode? n)
    {
        var id = n is null ? null : J.Text(n, "id");
        if (id is null) return null;
        return new SessionRef(id, J.Text(n, "resolved_id"), J.Text(n, "title"),
            J.Text(n, "root_title"), J.Text(n, "preview"),
            J.UnixTime(n, "last_active"), J.Int(n, "message_count"));
    }
}
