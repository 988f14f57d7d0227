/*
 * Tests the app's update check against the fixture's release feed, including downloading and
 * staging a release. It also covers the gateway's own update: offer, confirmation, waiting for a
 * busy bot, and the version it ends on. A final test checks a gateway that is already current.
 */
using System.Runtime.InteropServices;
using Taltedex.Core.Chat;
using Taltedex.Core.Insights;
using Taltedex.Core.Updates;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 34: the app's update check against a release feed on this machine, and the gateway updating itself.</summary>
public sealed class UpdatesTests
{
    [Fact]
    public async Task AnUpdateCheckOffersANewerReleaseAndNothingWhenThereIsNone()
    {
        await using var gw = await GatewayFixture.StartAsync();
        using var http = new HttpClient();
        var current = new Version(0, 2, 0);
        // Every check uses the current version 0.2.0 on X64 against the fixture's feed.
        Task<UpdateCheckResult> Check() => WindowsAppUpdater.CheckForUpdateAsync(http, current, Architecture.X64, gw.ReleasesUrl);

        // The feed has no releases yet, so both calls report up to date and carry no release.
        Assert.Equal((UpdateStatus.UpToDate, null), ((await Check()).Status, (await Check()).Release));
        // 0.1.9 is older than 0.2.0 and is not offered; 0.3.1 is newer and is.
        gw.AddRelease("win-v0.1.9");
        gw.AddRelease("win-v0.3.1");
        var check = await Check();
        Assert.Equal((UpdateStatus.UpdateAvailable, "win-v0.3.1"), (check.Status, check.Release!.Tag));

        var staged = await WindowsAppUpdater.DownloadAndStageAsync(http, check.Release, Signed.TempDir());
        // The staged exe's text names the tag, which shows that the staged copy came from the
        // offered release.
        Assert.Equal("IxdaZo win-v0.3.1", File.ReadAllText(Path.Combine(staged.ContentDir, "IxdaZo.exe")));
    }

    [Fact]
    public async Task TheGatewayUpdatesOnceItsBusyBotHasFinishedAndLandsOnTheNewVersion()
    {
        await using var gw = await GatewayFixture.StartAsync();
        // The fixture advertises 0.14.0, and each reply chunk is slowed to 100 ms so the bot is
        // still busy when the update is confirmed.
        gw.NewerVersion = "0.14.0";
        gw.ChunkDelay = TimeSpan.FromMilliseconds(100);
        var id = gw.AddSession("default", "Busy");
        await using var client = await Signed.InAsync(gw.Url);
        var chat = client.OpenChat("default", id, "Busy");
        await chat.OpenAsync();
        var update = new TaltedexUpdate(client.AccountId, "Home", "here", new TaltedexUpdateApi(new SessionRest(client.Session)))
            { PollInterval = TimeSpan.FromMilliseconds(50), VersionReadDelay = TimeSpan.FromMilliseconds(50) };
        var said = new List<string?>();
        // Changed may fire off the test thread, so every RowStatus is collected under a lock,
        // letting the wait message be checked after the run.
        update.Changed += () => { lock (said) said.Add(update.RowStatus); };

        update.Check();
        await Signed.Until(() => update.Phase == TaltedexUpdate.PhaseKind.Asking, "the offer");
        Assert.Equal("0.14.0 Available · 1 change", TaltedexUpdateCenter.Shared.CheckFor(client.AccountId)!.UpdateWords);
        // This starts a slow reply on "default", so the update must wait for that bot to finish.
        Assert.Equal(SendOutcome.Sent, await chat.SendAsync("one two three four five six"));
        update.Confirm();
        await Signed.Until(() => update.Phase == TaltedexUpdate.PhaseKind.Ended, "the update");

        Assert.Equal(new TaltedexUpdateEnd.Updated("0.14.0"), update.End);
        Assert.Contains("Wait for Bots: Waiting for default to finish", said);
        // Once updated, the gateway's own check no longer finds a newer version.
        Assert.False((await new CommandCenterApi(client.Session).UpdateCheckAsync()).UpdateAvailable);
    }

    [Fact]
    public async Task AGatewayOnTheNewestTaltedexIsUpToDateAndRefusesAnUpdate()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var api = new TaltedexUpdateApi(new SessionRest(client.Session));
        var update = new TaltedexUpdate(client.AccountId, "Home", "here", api);

        update.Check();
        await Signed.Until(() => update.Phase == TaltedexUpdate.PhaseKind.Ended, "the check");
        // No newer version is set here, so the check ends at the fixture's 0.13.0.
        Assert.Equal((new TaltedexUpdateEnd.UpToDate("0.13.0"), "Taltedex Is Up to Date"), (update.End, update.Headline));
        // Calling StartAsync directly is refused, with a message naming the current version.
        Assert.Equal("Taltedex 0.13.0 is the newest.", (await Assert.ThrowsAsync<TaltedexUpdateRefusal>(api.StartAsync)).Message);
    }
}
