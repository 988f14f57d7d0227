/*
 * Exercises ScreenSession against the gateway's display socket. It opens the session, waits for
 * the Live phase and a frame, takes over, types, and hands back, polling each stage before the
 * next because each one completes asynchronously. A second test feeds MacScreenReadiness a health
 * report with a paused helper and checks which message it picks.
 */
using System.Text.Json.Nodes;
using Taltedex.Core.Composer;
using Taltedex.Core.Screen;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 29: a bot's screen over the display socket, watched and then driven.</summary>
public sealed class ScreenTests
{
    [Fact]
    public async Task TheScreenViewerConnectsGetsAFrameAndTypesOnceInControl()
    {
        await using var gw = await GatewayFixture.StartAsync();
        await using var client = await Signed.InAsync(gw.Url);
        var service = ScreenService.For(client, new ScreenHolds(new MemoryStore()));
        var session = service.Session("default", "Default");
        var frames = 0;
        // Each frame arrives at 4 bytes per pixel, so a 160 by 100 frame is 64,000 bytes.
        session.OnFrame = (image, width, height) => { Assert.Equal(160 * 100 * 4, image.Length); frames++; };
        session.Open();
        await Signed.Until(() => session.CurrentPhase is ScreenSession.Phase.Live && frames > 0, "the first frame");

        session.TakeOver();
        await Signed.Until(() => session.CanSendInput, "control of the screen");
        // Counting frames from this point proves that a frame arrived after typing, not only
        // before it.
        var before = frames;
        session.Type("hi");
        await Signed.Until(() => gw.ScreenText("default") == "hi" && frames > before, "the keys on the screen");
        session.HandBack();
        await Signed.Until(() => !session.Holding, "the hand-back");
    }

    [Fact]
    public void AViewOnlyMacWhoseHelperIsPausedIsToldToResumeNotThatViewingIsReady()
    {
        // The helper has screen permission but is paused, and control is false, so the message has
        // to be about resuming rather than about being ready.
        var health = JsonNode.Parse("""
            {"installed":true,"platform":"darwin","ok":true,"drift":[],"enabled":true,"control":false,
             "helper":{"ok":true,"tcc":{"screen":true},"paused":true}}
            """)!;
        var status = new ScreenStatus { Supported = true, Installed = true, Display = "This Mac" };
        Assert.Equal("Resume sharing from IxdaZo Screen’s menu on the Mac.", MacScreenReadiness.Message(health, status));
    }
}
