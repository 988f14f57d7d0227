/*
 * Reads and writes Composio state through a swappable transport, in two separate places. The
 * account record lives in the default profile's ui_meta and goes through the profiles.list and
 * profiles.configure RPCs. The on/off switch is per profile: an environment key plus an MCP server
 * entry named composio. Every write checks ReadOnly first and throws CapabilityException, so a
 * read-only gateway never receives a change. Both switches end by reloading MCP so the change
 * takes effect.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Capabilities;

namespace Taltedex.Core.Composio;

/// <summary>
/// Reads and makes the Composio change.
/// </summary>
/// <remarks>
/// Everything goes through the <em>gateway</em>, so every profile that uses the tool sees it on
/// the next turn.
/// </remarks>
public sealed class ComposioGateway(IComposioGatewayTransport transport)
{
    /// <summary>Builds the default capabilities-gateway transport.</summary>
    public ComposioGateway(CapabilitiesApi api)
        : this(new CapabilitiesComposioTransport(api)) { }

    /// <summary>Forwards to the underlying transport.</summary>
    public bool ReadOnly => transport.ReadOnly;

    /// <summary>
    /// Where this lives, whether or not it is on.
    /// </summary>
    public async Task<ComposioRecord?> RecordAsync(CancellationToken ct = default)
    {
        // Sessions are left out because only profile metadata is needed. The call has a 30-second
        // timeout.
        var profiles = await transport.CallRpcAsync(
            "profiles.list",
            new JsonObject { ["include_sessions"] = false },
            TimeSpan.FromSeconds(30),
            ct).ConfigureAwait(false);
        // The reply is accepted either as an object with a "profiles" array or as a bare array.
        // Anything else means no record.
        if ((J.Arr(profiles, "profiles") ?? profiles as JsonArray) is not { } rows) return null;
        // Only the row named default is consulted, whichever profile the server entry lives in.
        // WriteAsync targets the same profile.
        var meta = J.Obj(rows.FirstOrDefault(row => J.Text(row, "name") == "default"), "ui_meta");
        // The record sits under ComposioRecord.Key inside ui_meta, separate from other metadata
        // keys.
        return ComposioRecord.Read(J.Get(meta, ComposioRecord.Key));
    }

    /// <summary>
    /// Stores the marker. <see langword="null"/> removes it.
    /// </summary>
    /// <remarks>
    /// Only ever the <em>whole</em> key is written.
    /// </remarks>
    public async Task WriteAsync(ComposioRecord? record, CancellationToken ct = default)
    {
        // The guard runs before any RPC, so a read-only gateway is never sent a write.
        if (ReadOnly) throw new CapabilityException("", "This gateway is read-only.");
        // The payload holds only this one key. A null record writes a null value under the key,
        // which is how removal is requested.
        var payload = new JsonObject { [ComposioRecord.Key] = record?.ToJson() };
        var result = await transport.CallRpcAsync(
            "profiles.configure",
            new JsonObject { ["name"] = "default", ["ui_meta"] = payload },
            TimeSpan.FromSeconds(30),
            ct).ConfigureAwait(false);
        // Saving counts as successful only when applied.ui_meta comes back exactly true. Any other
        // reply throws, so a write the gateway ignored is never treated as saved.
        if (J.Bool(J.Obj(result, "applied"), "ui_meta") != true) throw new CapabilityException("", "This gateway couldn’t save the Composio setting.");
    }

    /// <summary>
    /// The entry registered under this name, if any.
    /// </summary>
    /// <param name="profile">The profile to look at.</param>
    /// <param name="ct">A cancellation token.</param>
    public async Task<McpServer?> ServerAsync(string profile, CancellationToken ct = default) =>
        (await transport.McpServersAsync(profile, ct).ConfigureAwait(false)).FirstOrDefault(s => s.Name == "composio");

    // MARK: On / off

    /// <summary>
    /// Writes the entry straight into the profile's own config.
    /// </summary>
    /// <param name="profile">The profile to turn it on in.</param>
    /// <param name="key">The Composio key.</param>
    /// <param name="mcpUrl">The MCP endpoint.</param>
    /// <param name="ct">A cancellation token.</param>
    public async Task TurnOnAsync(string profile, string key, string mcpUrl, CancellationToken ct = default)
    {
        // The guard comes before the key is stored, so a read-only gateway gets neither the key
        // nor the entry.
        if (ReadOnly) throw new CapabilityException("", "This gateway is read-only.");
        // The key sits in the store; the entry only ever references it, so a copied config leaks nothing.
        await transport.SetEnvAsync("COMPOSIO_API_KEY", key, profile, ct).ConfigureAwait(false);
        // Removing first means re-enabling, for example with a new mcpUrl, replaces the existing
        // entry under the name instead of adding a second one. The name equals
        // ComposioRecord.Server, which ServerAsync also matches.
        await transport.McpRemoveAsync("composio", profile, ct).ConfigureAwait(false);
        // The key was stored in the previous step, so the placeholder in the entry already has a
        // value when the server is loaded.
        await transport.McpAddAsync("composio", ComposioRecord.Entry(mcpUrl), null, profile, ct).ConfigureAwait(false);
        // The reload makes the running gateway pick up the new server. Without it, the entry sits
        // in config unused.
        await transport.ReloadMcpAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the entry and the key.
    /// </summary>
    public async Task TurnOffAsync(string profile, CancellationToken ct = default)
    {
        // The guard runs before either removal, so a read-only gateway is left untouched.
        if (ReadOnly) throw new CapabilityException("", "This gateway is read-only.");
        // Removes the same name that TurnOnAsync registers. The key is deleted after it.
        await transport.McpRemoveAsync("composio", profile, ct).ConfigureAwait(false);
        // Removing only the endpoint leaves a live key behind, which is not the same as off.
        await transport.DeleteEnvAsync("COMPOSIO_API_KEY", profile, ct).ConfigureAwait(false);
        // The reload drops the removed server from the running gateway.
        await transport.ReloadMcpAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The wire value, for when it genuinely has to go somewhere. Never logged.
    /// </summary>
    /// <param name="profile">The profile holding it.</param>
    /// <param name="ct">A cancellation token.</param>
    public Task<string> RevealKeyAsync(string profile, CancellationToken ct = default) =>
        transport.RevealEnvAsync("COMPOSIO_API_KEY", profile, ct);
}
