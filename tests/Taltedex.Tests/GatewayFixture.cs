using Taltedex.Stubs.Gateway;
using Xunit;

namespace Taltedex.Tests;

/// <summary>
/// The gateway stand-in (stubs/Gateway) on a free loopback port, shared by a test class
/// (IClassFixture&lt;GatewayFixture&gt;) and stopped after it. A test that needs a gateway of
/// its own starts one with <see cref="StartAsync"/> and disposes it.
/// </summary>
public sealed class GatewayFixture : IAsyncLifetime
{
    public const string User = "tester";
    public const string Password = "correct horse";

    public GatewayStandIn Gateway { get; private set; } = null!;

    /// <summary>The address as typed into the sign-in form.</summary>
    public string Url => Gateway.Url;

    public static Task<GatewayStandIn> StartAsync() => GatewayStandIn.StartAsync(User, Password);

    public async Task InitializeAsync() => Gateway = await StartAsync();

    public async Task DisposeAsync() => await Gateway.DisposeAsync();
}
