/*
 * Tests the data path behind the Settings panes. ModelSettingsApi handles the main model, and
 * GatewayConfigStore over IGatewayConfigApi handles config values: Set stages an edit and Flush
 * sends it. Values are read back through a newly signed-in client to show they were saved on the
 * gateway and not just held locally. Two test doubles replace the platform and the API: Unreadable
 * reports a picked file that yields no data, and HeldSave pauses the first save so an edit can be
 * made while it is in flight.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Settings;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 23: the model settings and the gateway config, as the Settings panes read and write them.</summary>
public sealed class SettingsTests
{
    [Fact]
    public async Task AModelAndAConfigSettingChangedInOneClientAreReadBackByANewOne()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using (var client = await Signed.InAsync(gw.Url))
        {
            var models = new ModelSettingsApi(client.Session);
            // Index 1 of the only provider's models is the large one. Changing to it needs
            // confirmation, so the first call without confirmExpensive is expected to throw.
            var large = (await models.GetModelOptionsAsync()).Single().Models[1];
            await Assert.ThrowsAsync<ModelConfirmRequiredException>(() => models.SetModelAsync("main", "stand-in", large));
            await models.SetModelAsync("main", "stand-in", large, confirmExpensive: true);
            var store = new GatewayConfigStore(new GatewayConfigApi(client.Session));
            await store.LoadAsync();
            // Set only stages the edit. Flush sends it before the client is disposed, which is why
            // the next client can read it.
            store.Set("agent.reasoning_effort", JsonValue.Create("high"));
            await store.Flush();
        }

        await using var again = await Signed.InAsync(gw.Url);
        Assert.Equal(new MainModelInfo("stand-in", "stand-in-echo-large"), await new ModelSettingsApi(again.Session).GetModelInfoAsync());
        var fresh = new GatewayConfigStore(new GatewayConfigApi(again.Session));
        await fresh.LoadAsync();
        Assert.Equal("high", fresh.Value("agent.reasoning_effort")!.GetValue<string>());
        // The defaults are read separately, so both the saved value and the gateway's default of
        // medium can be checked.
        Assert.Equal("medium", ConfigPath.Get(await fresh.DefaultsAsync(), "agent.reasoning_effort")!.GetValue<string>());
    }

    [Fact]
    public async Task AnEditTheGatewayRefusesFallsBackAndIsKeptToRetryAndAFallbackNobodyOffersIsAnIssue()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var store = new GatewayConfigStore(new GatewayConfigApi(client.Session));
        await store.LoadAsync();

        // The gateway refuses an unknown model. After Flush the store shows the previous value
        // again, while Failure.Patch keeps the refused edit so it can be retried.
        store.Set("model.default", JsonValue.Create("no-such-model"));
        await store.Flush();

        Assert.Equal("stand-in-echo", store.Value("model.default")!.GetValue<string>());
        Assert.Equal("no-such-model", ConfigPath.Get(store.Failure!.Patch, "model.default")!.GetValue<string>());
        // This fallback names a model no provider offers, and ConfigIssuesApi then returns exactly
        // one issue for it, flagged as a warning.
        store.Set("fallback_providers", new JsonArray("stand-in:retired-model"));
        await store.Flush();
        var issue = Assert.Single(await new ConfigIssuesApi(client.Session).FetchAsync());
        Assert.Equal((true, "Fallback model retired-model is not offered by any provider."), (issue.IsWarning, issue.Message));
    }

    [Fact]
    public async Task AnEditMadeWhileTheLastSaveIsOnItsWayIsSavedToo()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        // HeldSave blocks SaveConfigAsync until Go is set, giving the test a window in which a
        // save is in flight.
        var api = new HeldSave(new GatewayConfigApi(client.Session));
        var store = new GatewayConfigStore(api);
        await store.LoadAsync();

        store.Set("agent.reasoning_effort", JsonValue.Create("high"));
        // The first Flush is started but not awaited. Sending completing means that save has
        // reached the API.
        var first = store.Flush();
        await api.Sending.Task;
        // This edit is made while the first save is blocked. The second Flush has to send it, so
        // both the store and a fresh read from the gateway show low, not high.
        store.Set("agent.reasoning_effort", JsonValue.Create("low"));
        api.Go.SetResult();
        await first;
        await store.Flush();

        Assert.Equal("low", store.Value("agent.reasoning_effort")!.GetValue<string>());
        Assert.Equal("low", ConfigPath.Get(await store.FreshAsync(), "agent.reasoning_effort")!.GetValue<string>());
    }

    [Fact]
    public async Task AnImportFileThatCouldNotBeReadIsToldAsNotASettingsFile()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var ui = new Unreadable();
        await new SettingsFileActions(new GatewayConfigStore(new GatewayConfigApi(client.Session)), ui).PickImportAsync();
        Assert.Equal((SettingsFileWords.ImportFailedTitle, SettingsFileWords.NotASettingsFile), ui.Failed);
    }

    /// <summary>The platform's file dialogs, where the picked file could not be read.</summary>
    sealed class Unreadable : ISettingsFileUi
    {
        public (string, string)? Failed;
        public Task<bool> ConfirmAsync(string title, string message, string action) => Task.FromResult(false);
        public Task<bool> SaveAsync(string fileName, byte[] data) => Task.FromResult(false);
        /// <summary>
        /// A picked file with a null payload represents a file that could not be read. The
        /// null-forgiving operator only silences the compiler's nullable warning.
        /// </summary>
        public Task<PickedSettingsFile> PickAsync() => Task.FromResult(new PickedSettingsFile(null!));
        /// <summary>
        /// Fail records the title and reason, so the test can check which message the import chose.
        /// </summary>
        public void Fail(string title, string reason) => Failed = (title, reason);
        public void Done(string title, string detail) { }
    }

    /// <summary>The gateway's config API, with the first save held until the test lets it go.</summary>
    sealed class HeldSave(IGatewayConfigApi api) : IGatewayConfigApi
    {
        /// <summary>
        /// Sending tells the test that a save has started, and Go releases it. TrySetResult does
        /// not throw when Sending is already set, and once Go is set later saves pass straight
        /// through.
        /// </summary>
        public readonly TaskCompletionSource Sending = new(), Go = new();
        public Task<JsonNode> ConfigAsync(CancellationToken ct = default) => api.ConfigAsync(ct);
        public Task<JsonNode> DefaultsAsync(CancellationToken ct = default) => api.DefaultsAsync(ct);
        public async Task SaveConfigAsync(JsonObject patch, CancellationToken ct = default)
        {
            Sending.TrySetResult();
            await Go.Task;
            await api.SaveConfigAsync(patch, ct);
        }
    }

    [Fact]
    public async Task AFavouriteModelMarkedOnOnePcReachesAnotherThroughTheGateway()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        // Each simulated PC gets its own preferences, local stores and sync object but shares the
        // account and the gateway channel, so changes cross between them through the gateway.
        UiPreferencesSync Pc(ModelPrefs prefs) => new(client.AccountId, prefs, new ProviderPrefsStore(Signed.TempDir()),
            new ModelCatalogCache(), new MemoryStore(), new GatewayUiPreferencesChannel(client.Session));
        var (here, there) = (new ModelPrefs(client.AccountId, new MemoryStore()), new ModelPrefs(client.AccountId, new MemoryStore()));
        using var hereSync = Pc(here);
        using var thereSync = Pc(there);

        here.ToggleFavorite("stand-in", "stand-in-echo-large");
        // FlushNowAsync pushes the change at once, and PullNowAsync with force reads it back
        // without waiting for any schedule.
        await hereSync.FlushNowAsync();
        await thereSync.PullNowAsync(force: true);

        Assert.Equal([ModelPrefs.Key("stand-in", "stand-in-echo-large")], there.Favorites);
        Assert.True(thereSync.GatewaySupported);

        // Unmarked and left to the debounce, with no flush, it reaches the other PC too.
        hereSync.Debounce = TimeSpan.FromMilliseconds(50);
        here.ToggleFavorite("stand-in", "stand-in-echo-large");
        for (var i = 0; i < 50 && there.Favorites.Count > 0; i++)
        {
            await Task.Delay(100);
            await thereSync.PullNowAsync(force: true);
        }
        Assert.Empty(there.Favorites);
    }
}
