using Taltedex.Core.Browser;
using Taltedex.Core.Composer;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 28: a bot's browser watched frame by frame, then taken over and typed into.</summary>
public sealed class BrowserTests
{
    sealed class Stage : IBrowserViewerHost
    {
        public int Frames;
        public BrowserSize Size;
        public void ShowFrame(BrowserDecodedImage image, BrowserSize pageSize) { Frames++; Size = pageSize; }
    }

    [Fact]
    public async Task ABrowserWatchSessionShowsFramesAndTakesTyping()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.OpenBrowser("default", "https://example.test/start");
        await using var client = await Signed.InAsync(gw.Url);
        var stage = new Stage();
        var viewer = new BrowserViewerController(BrowserService.For(client, new MemoryStore()), new BrowserScope("default", "Default"), stage);
        viewer.Load();
        viewer.Appeared();
        await Signed.Until(() => stage.Frames > 0, "a frame of the page");
        Assert.Equal(new BrowserSize(320, 200), stage.Size);
        // A bot the add-on's file does not list has no entry there, so its view can suggest the update.
        Assert.Null(await viewer.Service.OwnBrowserAsync("ghost"));

        viewer.TakeControl();
        await Signed.Until(() => viewer.Session!.Mine, "control of the browser");
        var before = stage.Frames;
        viewer.KeyText("hello");
        await Signed.Until(() => gw.BrowserText("default") == "hello" && stage.Frames > before, "the typing on the page");
    }
}
