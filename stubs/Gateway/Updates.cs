// Stand-in for the gateway server updating itself (/api/taltedex/update...): the check compares the running
// version with the newest release the stand-in was handed, and the update runs as the "taltedex-update"
// action: it waits for replies still running, installs, restarts (the sockets drop) and lands on the new
// version, leaving a receipt. Beside it, a stand-in for the app's release feed (not the gateway's): a
// releases list on this machine, /stand-in/releases, whose zips and checksums are made from each tag.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string UpdateAction = "taltedex-update", ReleasesPath = "/stand-in/releases";
    readonly List<string> _releases = [];
    JsonObject? _receipt;

    /// <summary>The Taltedex version the gateway runs (/api/status).</summary>
    public string Version { get; set; } = "0.13.0";
    /// <summary>The newer Taltedex the gateway can update to; null when it runs the newest.</summary>
    public string? NewerVersion { get; set; }
    /// <summary>The app's release feed on this machine, as the update check is pointed at it.</summary>
    public string ReleasesUrl => Url + ReleasesPath;

    /// <summary>Publishes an app release (its tag, e.g. "win-v0.2.0") on the release feed.</summary>
    public void AddRelease(string tag)
    {
        lock (_gate) _releases.Add(tag);
    }

    static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>A release's zip: the launcher, whose text names the tag.</summary>
    static byte[] ReleaseZip(string tag)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        using (var exe = new StreamWriter(zip.CreateEntry("IxdaZo.exe").Open()))
            exe.Write("IxdaZo " + tag);
        return buffer.ToArray();
    }

    JsonObject Release(string tag) => new()
    {
        ["tag_name"] = tag, ["name"] = "IxdaZo " + tag, ["draft"] = false, ["prerelease"] = tag[(tag.IndexOf('v') + 1)..].Contains('-'),
        ["body"] = "Release " + tag, ["html_url"] = $"{ReleasesUrl}/{tag}", ["published_at"] = DateTimeOffset.UtcNow.ToString("o"),
        ["assets"] = new JsonArray([.. new[] { "IxdaZo-win-x64.zip", "IxdaZo-win-arm64.zip", "SHA256SUMS.txt" }.Select(name => new JsonObject
        {
            ["name"] = name, ["browser_download_url"] = $"{ReleasesUrl}/{tag}/{name}",
            ["size"] = name.EndsWith(".zip") ? ReleaseZip(tag).Length : 0,
        })]),
    };

    /// <summary>The update's course: drain, install, restart, land on <paramref name="to"/>.</summary>
    async Task RunUpdateAsync(string from, string to, List<string> lines)
    {
        void Say(string line, int? exit = null) { lock (_gate) { lines.Add(line); _actions[UpdateAction] = (exit is null, exit, lines); } }
        string[] Busy() { lock (_gate) return [.. _runtimes.Values.Where(rt => rt.Running != null).Select(rt => rt.S.Profile).Distinct()]; }
        if (Busy() is { Length: > 0 } busy)
        {
            Say("Waiting for active work: " + string.Join(", ", busy));
            while (Busy().Length > 0) await Task.Delay(50);
        }
        Say($"Installing Taltedex {to}");
        await Task.Delay(100);
        Say("Restarting the gateway");
        Restart();
        lock (_gate)
        {
            Version = to;
            NewerVersion = null;
            _receipt = new JsonObject { ["succeeded"] = true, ["pre_sha"] = Sha(from)[..12], ["post_sha"] = Sha(to)[..12], ["post_version"] = to };
        }
        Say($"Updated from {from} to {to}", 0);
    }

    void MapUpdates(WebApplication app)
    {
        app.MapGet("/api/taltedex/update/check", () =>
        {
            lock (_gate)
                return Json(new JsonObject
                {
                    ["update_available"] = NewerVersion != null, ["behind"] = NewerVersion != null ? 1 : 0, ["can_apply"] = true,
                    ["current_version"] = Version, ["source_version"] = NewerVersion, ["install_method"] = "git", ["channel"] = "stable",
                    ["commits"] = new JsonArray([.. NewerVersion is { } v ? [new JsonObject { ["sha"] = Sha(v)[..12], ["summary"] = "Taltedex " + v }] : Array.Empty<JsonObject>()]),
                });
        });
        app.MapPost("/api/taltedex/update", () =>
        {
            lock (_gate)
            {
                if (NewerVersion is not { } to) return Json(new JsonObject { ["ok"] = false, ["message"] = $"Taltedex {Version} is the newest." });
                if (_actions.TryGetValue(UpdateAction, out var running) && running.Running) return Detail(409, "An update is already running.");
                var lines = new List<string>();
                _actions[UpdateAction] = (true, null, lines);
                _ = Task.Run(() => RunUpdateAsync(Version, to, lines));
                return Json(new JsonObject { ["ok"] = true, ["name"] = UpdateAction });
            }
        });
        app.MapGet("/api/taltedex/update/receipt", () =>
        {
            lock (_gate) return _receipt is null ? Detail(404, "No update has run.") : Json(new JsonObject { ["summary"] = _receipt.DeepClone() });
        });

        app.MapGet(ReleasesPath, () => { lock (_gate) return Json(new JsonArray([.. _releases.Select(Release)])); });
        app.MapGet(ReleasesPath + "/{tag}/{name}", (string tag, string name) =>
        {
            lock (_gate)
                if (!_releases.Contains(tag)) return Results.NotFound();
            if (name == "SHA256SUMS.txt")
            {
                var zip = Convert.ToHexString(SHA256.HashData(ReleaseZip(tag))).ToLowerInvariant();
                return Results.Text($"{zip}  IxdaZo-win-x64.zip\n{zip}  IxdaZo-win-arm64.zip\n");
            }
            return name.EndsWith(".zip") ? Results.Bytes(ReleaseZip(tag), "application/zip") : Results.NotFound();
        });
    }
}
