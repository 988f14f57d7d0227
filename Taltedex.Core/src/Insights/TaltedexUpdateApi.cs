using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>Taltedex updating itself — asking whether there’s anything newer to take, taking it, and reading the
/// update back out.</summary>
/// <remarks>
/// Like every other API here, it decides nothing: it asks the gateway and reads its answers.
/// </remarks>
public sealed class TaltedexUpdateApi(IGatewayRest rest)
{
    /// <summary>The connection this reads through and writes back into.</summary>
    public IGatewayRest Rest { get; } = rest;

    /// <summary>Asks the gateway whether Taltedex has anything newer available. <paramref name="force"/> asks it to
    /// check now.</summary>
    public async Task<TaltedexUpdateCheck> CheckAsync(bool force) =>
        TaltedexUpdateCheck.Parse(await Rest.JsonAsync(
            HttpMethod.Get, "/api/taltedex/update/check",
            force ? new[] { new KeyValuePair<string, string>("force", "true") } : null,
            null, TimeSpan.FromSeconds(45)));

    /// <summary>Asks the gateway to take the update now and returns the action’s name — <c>taltedex-update</c> when
    /// the answer names none. A refusal in the gateway’s answer is thrown.</summary>
    public async Task<string> StartAsync()
    {
        JsonNode result = await Rest.JsonAsync(
            HttpMethod.Post, "/api/taltedex/update", null, null, TimeSpan.FromSeconds(30));
        // A refusal can arrive inside a successful answer, so it is checked before the name is
        // read.
        TaltedexUpdateRefusal? refusal = TaltedexUpdateRefusal.Parse(result);
        if (refusal is not null) throw refusal;
        // This default matches StatusAsync's default name, so polling works when the answer names
        // nothing.
        return J.Str(result, "name") ?? "taltedex-update";
    }

    /// <summary>The gateway’s view of the update action — running, the captured output, exit.</summary>
    public async Task<GatewayActionStatus> StatusAsync(string name = "taltedex-update",
        System.Threading.CancellationToken ct = default) =>
        GatewayActionStatus.Parse(await Rest.JsonAsync(
            HttpMethod.Get, $"/api/actions/{Uri.EscapeDataString(name)}/status",
            [new KeyValuePair<string, string>("lines", "200")], null, TimeSpan.FromSeconds(10), ct), name);

    /// <summary>The receipt of the last update, or null where there isn’t one — a failed read means there’s nothing
    /// to say. Reads <c>summary</c> first, then <c>receipt</c>.</summary>
    public async Task<TaltedexUpdateReceipt?> ReceiptAsync()
    {
        try
        {
            JsonNode result = await Rest.JsonAsync(HttpMethod.Get, "/api/taltedex/update/receipt", null, null, TimeSpan.FromSeconds(10));
            // "receipt" is read only when "summary" doesn't parse to a receipt.
            return TaltedexUpdateReceipt.Parse(J.Get(result, "summary")) ?? TaltedexUpdateReceipt.Parse(J.Get(result, "receipt"));
        }
        catch (Exception)
        {
            // Any failure, a missing route included, reads as "no receipt".
            return null;
        }
    }

    /// <summary>The Taltedex version string the gateway is running — "Taltedex Agent v0.13.0 (2026.5.7)". Null when it
    /// isn’t read.</summary>
    public async Task<string?> VersionAsync()
    {
        try
        {
            string? version = J.Str(await Rest.JsonAsync(HttpMethod.Get, "/api/status", null, null, TimeSpan.FromSeconds(10)), "version");
            // An empty version string counts as not read.
            return version is { Length: > 0 } ? version : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
