/*
 * Turns the JSON from the credential listing, add and remove commands into immutable records,
 * filling missing fields with defaults. ParseList walks the providers array, each provider parses
 * its entries array, and each entry falls back to its 1-based array position when it has no index.
 * Nodes that are not JSON objects, and providers without a name, are dropped silently, so a result
 * can be shorter than its input. The add and remove results are each parsed from their own
 * payload.
 */
using System.Text.Json.Nodes;

namespace Taltedex.Core.Settings;

/// <summary>
/// Readonly row from <c>taltedex config credentials</c> (<c>taltedex.credential_listing/v1</c>).
/// </summary>
public sealed record CredentialPoolEntry(
    int Index,
    string Id,
    string Label,
    string AuthType,
    string Source = "",
    int Priority = 0,
    string? LastStatus = null,
    int RequestCount = 0,
    string TokenPreview = "",
    bool HasRefresh = false)
{
    /// <summary>
    /// Compares case-insensitively, so "OAuth" and "oauth" both count as OAuth.
    /// </summary>
    public bool IsOAuth => string.Equals(AuthType, "oauth", StringComparison.OrdinalIgnoreCase);

    public static CredentialPoolEntry? Parse(JsonNode? json, int fallbackIndex)
    {
        // A null or non-object node yields null, so callers can skip it.
        if (json is not JsonObject) return null;

        // When no index is present, the caller's position is used; for example, the third array
        // item becomes index 3.
        var index = (int)(J.Int(json, "index") ?? fallbackIndex);
        var idRaw = (J.Str(json, "id") ?? "").Trim();
        // A blank or whitespace id becomes a synthetic one such as entry-3, so every row has a
        // non-empty id.
        var id = idRaw.Length > 0 ? idRaw : $"entry-{index}";

        var last = J.Str(json, "last_status")?.Trim();
        // The status is trimmed and lowercased so later comparisons ignore case; an absent status
        // stays null rather than empty.
        var lastNorm = last?.ToLowerInvariant();

        // A missing priority defaults to index minus one, floored at zero: index 3 gives 2, and
        // index 0 gives 0. A missing auth type defaults to api_key.
        return new CredentialPoolEntry(
            Index: index,
            Id: id,
            Label: (J.Str(json, "label") ?? "").Trim(),
            AuthType: (J.Str(json, "auth_type") ?? "api_key").Trim(),
            Source: (J.Str(json, "source") ?? "").Trim(),
            Priority: (int)(J.Int(json, "priority") ?? Math.Max(0, index - 1)),
            LastStatus: lastNorm,
            RequestCount: (int)(J.Int(json, "request_count") ?? 0),
            TokenPreview: (J.Str(json, "token_preview") ?? "").Trim(),
            HasRefresh: J.Bool(json, "has_refresh") ?? false);
    }
}

/// <summary>Provider slice of <c>taltedex.credential_listing/v1</c>.</summary>
public sealed record CredentialPoolProvider(
    string Provider,
    IReadOnlyList<CredentialPoolEntry> Entries)
{
    public static CredentialPoolProvider? Parse(JsonNode? json)
    {
        if (json is not JsonObject) return null;

        // Provider names are trimmed and lowercased; an empty name rejects the whole slice.
        var pid = (J.Str(json, "provider") ?? "").Trim().ToLowerInvariant();
        if (pid.Length == 0) return null;

        var entries = new List<CredentialPoolEntry>();
        var arr = J.Arr(json, "entries");
        if (arr is not null)
        {
            for (var i = 0; i < arr.Count; i++)
            {
                // The fallback index is the array position plus one even when earlier items were
                // skipped, so numbering follows the raw array.
                var entry = CredentialPoolEntry.Parse(arr[i], i + 1);
                if (entry is not null) entries.Add(entry);
            }
        }

        return new CredentialPoolProvider(pid, entries);
    }

    public static IReadOnlyList<CredentialPoolProvider> ParseList(JsonNode? json)
    {
        var list = new List<CredentialPoolProvider>();
        // A missing providers array yields an empty list.
        foreach (var p in J.Arr(json, "providers") ?? new JsonArray())
        {
            var parsed = Parse(p);
            if (parsed is not null) list.Add(parsed);
        }

        return list;
    }
}

/// <summary>
/// Payload from <c>taltedex config credentials add &lt;provider&gt; --json</c>
/// (<c>taltedex.credential_add/v1</c>).
/// </summary>
public sealed record CredentialPoolAddResult(
    bool Ok,
    string Provider,
    int Count)
{
    /// <summary>
    /// An absent ok is read as success, and an absent count as zero.
    /// </summary>
    public static CredentialPoolAddResult Parse(JsonNode json) => new(
        Ok: J.Bool(json, "ok") ?? true,
        Provider: (J.Str(json, "provider") ?? "").Trim(),
        Count: (int)(J.Int(json, "count") ?? 0));
}

/// <summary>
/// Payload from <c>taltedex config credentials remove &lt;provider&gt; &lt;N&gt; --json</c>.
/// </summary>
public sealed record CredentialPoolRemoveResult(
    bool Ok,
    string Provider,
    int Count,
    IReadOnlyList<string> Cleaned,
    IReadOnlyList<string> Hints)
{
    /// <summary>
    /// OfType&lt;string&gt; drops null conversions, so both lists hold only strings; absent arrays
    /// give empty lists.
    /// </summary>
    public static CredentialPoolRemoveResult Parse(JsonNode json) => new(
        Ok: J.Bool(json, "ok") ?? true,
        Provider: (J.Str(json, "provider") ?? "").Trim(),
        Count: (int)(J.Int(json, "count") ?? 0),
        Cleaned: (J.Arr(json, "cleaned") ?? new JsonArray())
            .Select(J.AsString)
            .OfType<string>()
            .ToList(),
        Hints: (J.Arr(json, "hints") ?? new JsonArray())
            .Select(J.AsString)
            .OfType<string>()
            .ToList());
}
