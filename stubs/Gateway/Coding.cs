// Stand-in for the gateway's coding routes: the review of a folder's uncommitted changes (read with the real git
// over the workspace), the pull requests of coding chats as the stand-in's own small records (seeded with
// AddPullRequest; their files are the chat folder's changes), the project-to-repository links and the link-card
// preview of a GitHub pull request.
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    const string PrBase = "/api/plugins/ixdazo-push/sessions";
    readonly Dictionary<string, JsonObject> _pulls = [];
    readonly Dictionary<string, JsonObject> _prRepos = [];

    /// <summary>Gives a stored session a pull request on <paramref name="repo"/> (owner/name).</summary>
    public void AddPullRequest(string storedId, int number, string title, string repo = "acme/widget", string branch = "feature")
    {
        lock (_gate) _pulls[storedId] = new JsonObject
        {
            ["state"] = "open", ["repo"] = repo, ["branch"] = branch, ["base"] = "main", ["number"] = number, ["title"] = title,
            ["url"] = $"https://github.com/{repo}/pull/{number}", ["author"] = User, ["review_decision"] = "review_required",
        };
    }

    /// <summary>Runs git in <paramref name="dir"/>: its output, or null when it fails (not a repository).</summary>
    public static string? Git(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { "-c", "user.name=stand-in", "-c", "user.email=stand-in@localhost", "-c", "core.quotepath=off" }.Concat(args))
            start.ArgumentList.Add(a);
        using var git = Process.Start(start)!;
        var output = git.StandardOutput.ReadToEnd();
        git.StandardError.ReadToEnd();
        git.WaitForExit();
        // "diff --no-index" answers 1 when the files differ.
        return git.ExitCode == 0 || (git.ExitCode == 1 && args.Contains("--no-index")) ? output : null;
    }

    /// <summary>Commits everything in <paramref name="dir"/>, making it a repository first if it is none.</summary>
    public static void CommitAll(string dir, string message = "stand-in commit")
    {
        if (Git(dir, "rev-parse", "--show-toplevel") is null) Git(dir, "init", "-q", "-b", "main");
        Git(dir, "add", "-A");
        Git(dir, "commit", "-q", "--allow-empty", "-m", message);
    }

    /// <summary>Lines added and removed per file, as a git diff counts them (an untracked file: all its lines).</summary>
    static (long Added, long Removed) Counted(string root, string path, params string[] diff)
    {
        if (Git(root, "ls-files", "--error-unmatch", path) is null) return (File.ReadLines(Path.Combine(root, path)).LongCount(), 0);
        var line = (Git(root, [.. diff, "--numstat", "--", path]) ?? "").Split('\t');
        return line.Length == 3 ? (long.TryParse(line[0], out var a) ? a : 0, long.TryParse(line[1], out var r) ? r : 0) : (0, 0);
    }

    /// <summary>A folder's uncommitted changes, a row for what is staged and one for what is not, paths from the
    /// repository root; null outside a repository.</summary>
    static (string Root, List<JsonObject> Files)? Changes(string dir)
    {
        if (Git(dir, "rev-parse", "--show-toplevel")?.Trim() is not { Length: > 0 } root) return null;
        var files = new List<JsonObject>();
        foreach (var line in (Git(root, "status", "--porcelain", "--untracked-files=all") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            foreach (var (code, staged) in new[] { (line[0], true), (line[1], false) })
            {
                if (code == ' ' || (staged && code == '?')) continue;
                var (added, removed) = Counted(root, line[3..], staged ? ["diff", "--cached"] : ["diff"]);
                files.Add(new JsonObject { ["path"] = line[3..], ["status"] = code.ToString(), ["staged"] = staged, ["added"] = added, ["removed"] = removed });
            }
        return (root, files);
    }

    static string Diff(string root, string file, bool staged) =>
        Git(root, "ls-files", "--error-unmatch", file) is null
            ? Git(root, "diff", "--no-index", "--", "/dev/null", file) ?? ""
            : Git(root, staged ? new[] { "diff", "--cached", "--", file } : new[] { "diff", "HEAD", "--", file }) ?? "";

    JsonObject PrStatus(string profile, string id, bool detail)
    {
        if (!_pulls.TryGetValue(id, out var pr)) return new JsonObject { ["state"] = "none" };
        var status = (JsonObject)pr.DeepClone();
        var cwd = _sessions.GetValueOrDefault(id)?.Cwd;
        if (cwd is not null && Directory.Exists(cwd) && Changes(cwd) is (var root, var rows))
        {
            var files = rows.Select(f => Str(f, "path")!).Distinct().Select(path => (Path: path, Count: Counted(root, path, "diff", "HEAD"))).ToList();
            status["size"] = new JsonObject { ["files"] = files.Count, ["additions"] = files.Sum(f => f.Count.Added), ["deletions"] = files.Sum(f => f.Count.Removed) };
            if (detail)
                status["files"] = new JsonArray([.. files.Select(f => new JsonObject
                    { ["path"] = f.Path, ["additions"] = f.Count.Added, ["deletions"] = f.Count.Removed, ["patch"] = Diff(root, f.Path, false) })]);
        }
        return status;
    }

    void MapCoding(WebApplication app)
    {
        app.MapGet("/api/git/review/list", (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"]) is not { } dir) return Outside(r.Query["path"]);
            if (!Directory.Exists(dir)) return Detail(404, "No such folder: " + r.Query["path"]);
            return Changes(dir) is (var root, var files)
                ? Json(new JsonObject { ["root"] = root, ["files"] = new JsonArray([.. files]) })
                : Json(new JsonObject { ["error"] = $"{r.Query["path"]} is not a git repository." });
        });
        app.MapGet("/api/git/review/diff", (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"]) is not { } dir) return Outside(r.Query["path"]);
            if (Git(dir, "rev-parse", "--show-toplevel")?.Trim() is not { Length: > 0 } root)
                return Detail(400, $"{r.Query["path"]} is not a git repository.");
            if (Resolve(Path.Combine(root, r.Query["file"].ToString())) is null) return Outside(r.Query["file"]);
            return Json(new JsonObject { ["file"] = r.Query["file"].ToString(), ["diff"] = Diff(root, r.Query["file"]!, r.Query["staged"] == "true") });
        });
        app.MapGet("/api/git/github-pr", (HttpRequest r) =>
        {
            var repo = $"{r.Query["owner"]}/{r.Query["repo"]}";
            lock (_gate)
                return _pulls.Values.FirstOrDefault(p => Str(p, "repo") == repo && Long(p, "number") == QueryInt(r, "number", 0)) is { } pr
                    ? Json(pr.DeepClone()) : Detail(404, "No such pull request.");
        });

        app.MapPost(PrBase + "/pr-status", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var statuses = new JsonObject();
            lock (_gate)
                foreach (var s in (body["sessions"] as JsonArray ?? []).OfType<JsonObject>())
                    if (Str(s, "profile") is { } profile && Str(s, "id") is { } id)
                        statuses[$"{profile}:{id}"] = PrStatus(profile, id, Bool(body, "detail") == true);
            return Json(new JsonObject { ["statuses"] = statuses });
        });
        app.MapPut(PrBase + "/pr-mark", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Str(body, "id") is not { } id || !_pulls.TryGetValue(id, out var pr)) return Detail(404, "This chat has no pull request.");
                pr["state"] = Bool(body, "closed") == true ? "closed" : "open";
                pr["manual"] = Bool(body, "closed") == true;
                return Json(new JsonObject { ["status"] = PrStatus(Str(body, "profile") ?? "default", id, false) });
            }
        });
        app.MapGet(PrBase + "/pr-repos", () => { lock (_gate) return Json(new JsonObject { ["repos"] = new JsonArray([.. _prRepos.Values.Select(v => v.DeepClone())]) }); });
        app.MapPut(PrBase + "/pr-repos", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Str(body, "project") is not { } project || Resolve(Str(body, "path")) is not { } path) return Outside(Str(body, "path"));
            if (!Directory.Exists(path) || Git(path, "rev-parse", "--show-toplevel") is null)
                return Json(new JsonObject { ["error"] = "not_a_repository" }, 400);
            if (Str(body, "public_repo") is { } pub && !Regex.IsMatch(pub, @"^[\w.-]+/[\w.-]+$"))
                return Json(new JsonObject { ["error"] = "invalid_public_repo" }, 400);
            body["path"] = path;
            lock (_gate) _prRepos[project] = body;
            return Json(new JsonObject { ["repo"] = body.DeepClone() });
        });
        app.MapDelete(PrBase + "/pr-repos", (HttpRequest r) =>
        {
            lock (_gate) return _prRepos.Remove(r.Query["project"].ToString()) ? Json(new JsonObject { ["ok"] = true }) : Detail(404, "No such project.");
        });
    }
}
