/*
 * Wraps the vault.* RPC methods: each method builds a JsonObject of parameters, sends it through
 * one shared call delegate with a 20-second timeout, and turns the reply into an id or a list of
 * VaultItemSummary records. Optional profile and origin strings are trimmed and left out when
 * blank, so the far side sees absent keys rather than empty ones. VaultItemSummary.Read rejects
 * entries that are not objects or lack both an id and a label, which is how ListAsync filters out
 * malformed items.
 */
using System.Text.Json.Nodes;

using Taltedex.Core.Rpc;

namespace Taltedex.Core.Settings;

/// <summary>
/// One saved item from <c>vault.list</c>. Secret values are never present — only
/// shape metadata.
/// </summary>
public sealed record VaultItemSummary(
    string Id,
    string Label,
    string Kind,
    string? Origin,
    string? Username,
    string? Source)
{
    /// <summary>
    /// Id and label each fall back to the other, so {"id":" a1 "} gives Id "a1" and Label "a1"; a
    /// missing kind becomes "login".
    /// </summary>
    public static VaultItemSummary? Read(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var id = J.Str(o, "id")?.Trim();
        var label = J.Str(o, "label")?.Trim();
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(label)) return null;
        return new VaultItemSummary(
            Id: string.IsNullOrEmpty(id) ? label ?? "" : id!,
            Label: string.IsNullOrEmpty(label) ? id ?? "" : label!,
            Kind: J.Str(o, "kind")?.Trim() ?? "login",
            Origin: J.Str(o, "origin")?.Trim(),
            Username: J.Str(o, "username")?.Trim(),
            Source: J.Str(o, "source")?.Trim());
    }
}

/// <summary>
/// Headless Password Vault — the <c>vault.*</c> RPCs behind the
/// Settings → Paths &amp; Numbers sheet. Secrets never reach the UI — replies
/// carry metadata only.
/// </summary>
public sealed class VaultApi
{
    /// <summary>
    /// The single path for every request, taking method name, parameters, timeout and cancellation;
    /// the first constructor accepts any such delegate, so no live RpcConnection is needed.
    /// </summary>
    private readonly Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode?>> _call;

    public VaultApi(Func<string, JsonObject, TimeSpan, CancellationToken, Task<JsonNode?>> call) => _call = call;
    public VaultApi(RpcConnection rpc) : this((m, p, t, c) => rpc.RequestAsync(m, p, t, c)) { }

    /// <summary>vault.list → items[].</summary>
    public async Task<List<VaultItemSummary>> ListAsync(string? profile = null, CancellationToken ct = default)
    {
        var p = new JsonObject();
        if (!string.IsNullOrWhiteSpace(profile)) p["profile"] = profile.Trim();
        var r = await _call("vault.list", p, TimeSpan.FromSeconds(20), ct);
        // A reply without items yields an empty list rather than an error, and the null results
        // Read gives for rejected entries are removed by OfType.
        var items = J.Arr(r, "items") ?? new JsonArray();
        return items.Select(VaultItemSummary.Read).OfType<VaultItemSummary>().ToList();
    }

    /// <summary>
    /// vault.add → the new item id. <paramref name="secret"/> is a free-form
    /// JSON object; it is deep-cloned so the payload round-trips unchanged.
    /// </summary>
    public async Task<string> AddAsync(string kind, string label, JsonObject secret, string? origin = null, string? profile = null, CancellationToken ct = default)
    {
        var p = new JsonObject { ["kind"] = kind, ["label"] = label, ["secret"] = secret.DeepClone() };
        if (!string.IsNullOrWhiteSpace(profile)) p["profile"] = profile.Trim();
        if (!string.IsNullOrWhiteSpace(origin)) p["origin"] = origin.Trim();
        var r = await _call("vault.add", p, TimeSpan.FromSeconds(20), ct);
        // When the reply carries no id this returns an empty string, so callers must check for ""
        // rather than null.
        return J.Str(r, "id")?.Trim() ?? "";
    }

    /// <summary>
    /// vault.update → the item id; patches label / origin.
    /// <paramref name="secret"/>, when given, replaces the whole bag — callers
    /// must send the full replacement for a composite item.
    /// </summary>
    public async Task<string> UpdateAsync(
        string id, string? label = null, string? origin = null, JsonObject? secret = null,
        string? profile = null, CancellationToken ct = default)
    {
        var p = new JsonObject();
        if (!string.IsNullOrWhiteSpace(profile)) p["profile"] = profile.Trim();
        // A blank id is left out of the payload instead of being sent empty.
        if (!string.IsNullOrWhiteSpace(id)) p["id"] = id.Trim();
        // Null means leave the field unchanged; an empty string is still sent, unlike profile and
        // id, which are dropped when blank.
        if (label is not null) p["label"] = label;
        if (origin is not null) p["origin"] = origin;
        if (secret is not null) p["secret"] = secret.DeepClone();
        var r = await _call("vault.update", p, TimeSpan.FromSeconds(20), ct);
        // Prefers the id named in the reply; otherwise returns the caller's id exactly as passed,
        // untrimmed.
        return J.Str(r, "id")?.Trim() ?? id ?? "";
    }

    /// <summary>vault.remove — callers replay removes for composite items' extra ids.</summary>
    public Task RemoveAsync(string id, string? profile = null, CancellationToken ct = default)
    {
        // Unlike the other methods the id is sent untrimmed, and the reply is never read, so the
        // returned task only signals completion or failure.
        var p = new JsonObject { ["id"] = id };
        if (!string.IsNullOrWhiteSpace(profile)) p["profile"] = profile.Trim();
        return _call("vault.remove", p, TimeSpan.FromSeconds(20), ct);
    }
}
