using System.Net.Http;
using System.Text;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// The plugin pages a gateway's dashboard hosts: the list of their manifests per profile, the files a
/// page is made of (<see cref="PluginDashboardPage.AssetPath"/>), and the calls a page makes through the
/// bridge (<see cref="PluginPageBridge.AllowedPath"/> decides which).
/// </summary>
public sealed class DashboardPagesApi(GatewaySession session)
{
    /// <summary>Where the dashboard lists its plugins' page manifests.</summary>
    public const string ListPath = "/api/dashboard/plugins";

    /// <summary>One profile's pages. Null when the gateway keeps no such list (an older one answers 404);
    /// any other refusal throws.</summary>
    public async Task<IReadOnlyList<PluginDashboardPage>?> ListAsync(string profile, CancellationToken ct = default)
    {
        var a = await session.SendAsync(HttpMethod.Get, ListPath, [KeyValuePair.Create("profile", profile)], null,
            TimeSpan.FromSeconds(20), true, ct);
        if (a.Status == 404) return null;
        if (!a.Ok) throw GatewaySession.HttpError(a);
        return PluginDashboardPage.Read(a.Json);
    }

    /// <summary>One of a page's files, as the gateway sent it.</summary>
    public Task<ByteAnswer> FetchAssetAsync(string path, TimeSpan timeout, CancellationToken ct = default)
        => session.SendBytesAsync(HttpMethod.Get, path, null, null, null, timeout, ct);

    /// <summary>A call a page made through the bridge, on a path the bridge allowed; a text body goes with its
    /// content type.</summary>
    public Task<ByteAnswer> FetchBridgeAsync(HttpMethod method, string path, string? bodyText, string contentType,
        TimeSpan timeout, CancellationToken ct = default)
        => session.SendBytesAsync(method, path, null, bodyText is null ? null : Encoding.UTF8.GetBytes(bodyText),
            bodyText is null ? null : contentType, timeout, ct);
}
