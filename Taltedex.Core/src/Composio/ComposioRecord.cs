/*
 * The Composio account record as stored in the default profile's ui_meta under Key, plus the MCP
 * server entry written into a profile's config. Read and ToJson round-trip the same three fields,
 * userId, sessionId and allBots. Entry puts only a ${COMPOSIO_API_KEY} placeholder in the
 * x-api-key header, so the key itself stays in the environment store. NewUserId appends 12
 * lowercase hex characters from 6 random bytes to a fixed prefix.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composio;

/// <summary>
/// What gets written to a profile's gateway config to turn Composio on.
/// </summary>
/// <param name="UserId">The Composio user id for this install.</param>
/// <param name="SessionId">The chat's session id, for resuming.</param>
/// <param name="AllBots">Whether the record covers all bots.</param>
public sealed record ComposioRecord(string UserId, string SessionId, bool AllBots)
{
    /// <summary>Where this lives, so nothing else collides with it.</summary>
    public const string Key = "dispatch-composio";

    /// <summary>
    /// The name it is registered under, so removal finds it and nothing else.
    /// </summary>
    public const string Server = "composio";

    /// <summary>
    /// The environment variable holding the key.
    /// </summary>
    public const string EnvKey = "COMPOSIO_API_KEY";

    /// <summary>A fresh, random user id.</summary>
    public static string NewUserId() => "dispatch-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));

    /// <summary>Reads back what was written, or <see langword="null"/>.</summary>
    /// <param name="value">A profile's gateway state, or <see langword="null"/>.</param>
    public static ComposioRecord? Read(JsonNode? value)
    {
        // A record exists only when the node is present and a userId can be read from it. Without
        // a userId, the other fields are never looked at.
        if (value is null || J.Text(value, "userId") is not { } userId) return null;
        // A missing sessionId becomes the empty string. allBots is true only when the lookup
        // returns exactly true, so a missing or non-true value reads as false.
        return new ComposioRecord(userId, J.Str(value, "sessionId") ?? "", J.Bool(value, "allBots") == true);
    }

    /// <summary>
    /// The record as it is stored.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["userId"] = UserId,
        ["sessionId"] = SessionId,
        ["allBots"] = AllBots,
    };

    /// <summary>
    /// The entry for a profile's config. The key is referenced, never stored.
    /// </summary>
    /// <param name="mcpUrl">The gateway's MCP endpoint.</param>
    public static JsonObject Entry(string mcpUrl) => new()
    {
        ["url"] = mcpUrl,
        ["headers"] = new JsonObject { ["x-api-key"] = "${" + EnvKey + "}" },
    };
}
