using Taltedex.Core;
using Taltedex.Core.Auth;
using Taltedex.Core.Net;
using Xunit;

namespace Taltedex.Tests;

/// <summary>A client signed in as the app signs in (SignIn over a token store, then TaltedexClient), and a wait.</summary>
static class Signed
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    public static async Task<TaltedexClient> InAsync(string url, ITokenStore? store = null, ITranscriptCache? cache = null)
    {
        var session = await new SignIn(store ?? new MemoryTokenStore())
            .PasswordAsync(GatewayAddress.FromTyped(url), GatewayFixture.User, GatewayFixture.Password);
        var client = new TaltedexClient(session, cache);
        await client.Rpc.WhenReadyAsync(new CancellationTokenSource(Wait).Token);
        return client;
    }

    /// <summary>Polls until <paramref name="done"/> holds; fails naming <paramref name="what"/>.</summary>
    public static async Task Until(Func<bool> done, string what)
    {
        for (var end = DateTime.UtcNow + Wait; !done(); await Task.Delay(20))
            if (DateTime.UtcNow > end) Assert.Fail("timed out waiting for " + what);
    }

    public static string TempDir() => Directory.CreateTempSubdirectory("taltedex-tests-").FullName;
}
