using Taltedex.Core.Artifacts;
using Xunit;

namespace Taltedex.Tests;

/// <summary>Job 18: what the bots produced, through ArtifactsStore over the gateway, as the Artifacts page joins it.</summary>
public sealed class ArtifactsTests
{
    [Fact]
    public async Task EveryBotsPicturesFilesAndLinksAreListedAndAPictureOpens()
    {
        await using var gw = await GatewayFixture.StartAsync();
        gw.AddBot("writer");
        var chart = Path.Combine(gw.Workspace, "chart.png");
        await File.WriteAllBytesAsync(chart, [1, 2, 3]);
        gw.AddSession("default", "Report", ["plot it", $"Here it is:\nMEDIA: {chart}\nData from https://example.org/tides"]);
        gw.AddSession("writer", "Draft", ["write it", "Saved to `/home/me/draft.md`."]);
        await using var client = await Signed.InAsync(gw.Url);
        await client.BotsAsync();
        var dir = Signed.TempDir();
        var store = new ArtifactsStore(new GatewayArtifactSource(client.Session), Path.Combine(dir, "index.json"),
            ArtifactHidden.Of(client.AccountId, dir)) { ProfilesProvider = () => [.. client.Bots!.Select(b => b.Name)] };

        await store.RefreshAsync(true);

        Assert.Null(store.LoadError);
        Assert.Equal(["chart.png", "draft.md", "example.org/tides"], store.Artifacts.Select(a => a.Label).Order());
        var picture = store.Artifacts.Single(a => a.Kind == ArtifactKind.Image);
        Assert.Equal("default", picture.Profile);
        Assert.Equal([1, 2, 3], await ArtifactReads.ImageAsync(store.Source, picture));

        // The next start shows what was found before it reads anything.
        var next = new ArtifactsStore(store.Source, Path.Combine(dir, "index.json"), ArtifactHidden.Of(client.AccountId, dir));
        next.Prepare();
        Assert.Equal(store.Artifacts.Select(a => a.Value), next.Artifacts.Select(a => a.Value));

        // A note opens whole, as the viewer splits it: an empty front matter block, a heading ending in '#', a rule.
        var (facts, body) = ArtifactLinks.FrontMatter("---\n---\n## Notes on C#\nFirst part.\n\n---\n\nSecond part.");
        Assert.Empty(facts);
        Assert.Equal("## Notes on C#\nFirst part.\n\n---\n\nSecond part.", body);
        Assert.Equal("Notes on C#", Assert.Single(ArtifactLinks.Headings(body)).Text);
    }
}
