// Stand-in for the gateway server's file routes over its workspace folder: list, read, write, download,
// uploads and folders, and the attach calls that hand a chat's files and images to its next prompt. Paths
// outside the workspace are refused.
using System.Text;
using System.Text.Json.Nodes;

namespace Taltedex.Stubs.Gateway;

public sealed partial class GatewayStandIn
{
    /// <summary>A gateway path as a full path inside the workspace (relative ones from the session's
    /// folder); null when it points outside.</summary>
    string? Resolve(string? path, string? sessionId = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string? cwd;
        lock (_gate) cwd = sessionId is null ? null : (_runtimes.GetValueOrDefault(sessionId)?.S ?? _sessions.GetValueOrDefault(sessionId))?.Cwd;
        var full = Path.GetFullPath(Path.Combine(cwd ?? Workspace, path));
        return full == Workspace || full.StartsWith(Workspace + Path.DirectorySeparatorChar) ? full : null;
    }

    static IResult Outside(string? path) => Json(new JsonObject { ["detail"] = $"{path} is outside the gateway's workspace.", ["error"] = "forbidden_path" }, 403);

    static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp",
        ".txt" or ".md" or ".cs" or ".py" or ".log" => "text/plain", ".json" => "application/json", ".html" => "text/html",
        ".m4a" => "audio/mp4", ".wav" => "audio/wav", ".mp3" => "audio/mpeg", ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };

    static JsonObject Entry(FileSystemInfo f) => new()
    {
        ["name"] = f.Name, ["path"] = f.FullName, ["is_directory"] = f is DirectoryInfo,
        ["size"] = f is FileInfo file ? file.Length : null, ["modified"] = new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeSeconds(),
    };

    void MapFiles(WebApplication app)
    {
        app.MapGet("/api/fs/list", (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"], r.Query["session_id"]) is not { } dir) return Outside(r.Query["path"]);
            if (!Directory.Exists(dir)) return Detail(404, "No such folder: " + r.Query["path"]);
            return Json(new JsonObject { ["path"] = dir, ["entries"] = new JsonArray([.. new DirectoryInfo(dir).EnumerateFileSystemInfos().Select(Entry)]) });
        });
        app.MapGet("/api/fs/read-text", async (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"], r.Query["session_id"]) is not { } file) return Outside(r.Query["path"]);
            if (!File.Exists(file)) return Detail(404, "No such file: " + r.Query["path"]);
            var bytes = await File.ReadAllBytesAsync(file);
            var binary = bytes.Contains((byte)0);
            var shown = bytes.Length > 1024 * 1024 ? bytes[..(1024 * 1024)] : bytes;
            return Json(new JsonObject
            {
                ["path"] = file, ["text"] = binary ? "" : Encoding.UTF8.GetString(shown), ["binary"] = binary,
                ["truncated"] = shown.Length < bytes.Length, ["byte_size"] = bytes.Length,
            });
        });
        app.MapPost("/api/fs/write-text", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Resolve(Str(body, "path"), Str(body, "session_id")) is not { } file) return Outside(Str(body, "path"));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllTextAsync(file, Str(body, "content") ?? Str(body, "text") ?? "");
            return Json(new JsonObject { ["ok"] = true, ["path"] = file, ["byte_size"] = new FileInfo(file).Length });
        });
        app.MapGet("/api/fs/download", (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"], r.Query["session_id"]) is not { } file) return Outside(r.Query["path"]);
            return File.Exists(file) ? Results.File(file, Mime(file)) : Detail(404, "No such file: " + r.Query["path"]);
        });
        app.MapGet("/api/fs/read-data-url", async (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"], r.Query["session_id"]) is not { } file) return Outside(r.Query["path"]);
            if (!File.Exists(file)) return Detail(404, "No such file: " + r.Query["path"]);
            var url = $"data:{Mime(file)};base64,{Convert.ToBase64String(await File.ReadAllBytesAsync(file))}";
            return Json(new JsonObject { ["path"] = file, ["mime"] = Mime(file), ["data_url"] = url });
        });
        app.MapGet("/api/fs/default-cwd", () => Json(new JsonObject { ["cwd"] = Workspace }));
        app.MapGet("/api/fs/git-root", (HttpRequest r) =>
        {
            if (Resolve(r.Query["path"]) is not { } path) return Outside(r.Query["path"]);
            var dir = new DirectoryInfo(path);
            while (dir != null && dir.FullName.StartsWith(Workspace) && !Directory.Exists(Path.Combine(dir.FullName, ".git"))) dir = dir.Parent;
            return Json(new JsonObject { ["root"] = dir != null && dir.FullName.StartsWith(Workspace) ? dir.FullName : null });
        });

        app.MapGet("/api/files", () => Json(new JsonObject { ["path"] = Workspace }));
        app.MapPost("/api/files/mkdir", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Resolve(Str(body, "path")) is not { } dir) return Outside(Str(body, "path"));
            if (Directory.Exists(dir)) return Detail(409, "That folder already exists.");
            Directory.CreateDirectory(dir);
            return Json(new JsonObject { ["ok"] = true, ["path"] = dir });
        });
        // multipart: path (the file's destination), overwrite, file.
        app.MapPost("/api/files/upload-stream", async (HttpRequest r) =>
        {
            if (!r.HasFormContentType) return Detail(400, "Send the file as multipart/form-data.");
            var form = await r.ReadFormAsync();
            // A file part sent with an empty file name arrives as a plain field.
            if (form.Files.GetFile("file") is not { } upload) return Detail(400, form.ContainsKey("file") ? "The upload has no file name." : "No file in the upload.");
            string? asked = form["path"].ToString() is { Length: > 0 } p ? p : upload.FileName;
            if (string.IsNullOrWhiteSpace(Path.GetFileName(asked))) return Detail(400, "The upload has no file name.");
            if (Resolve(asked) is not { } file) return Outside(asked);
            if (File.Exists(file) && form["overwrite"] != "true") return Detail(409, "A file is already there.");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using (var target = File.Create(file)) await upload.CopyToAsync(target);
            return Json(new JsonObject { ["ok"] = true, ["path"] = file, ["size"] = upload.Length });
        });
        app.MapDelete("/api/files", async (HttpRequest r) =>
        {
            var body = await Body(r);
            if (Resolve(Str(body, "path")) is not { } path || path == Workspace) return Outside(Str(body, "path"));
            if (Directory.Exists(path)) Directory.Delete(path, Bool(body, "recursive") == true);
            else if (File.Exists(path)) File.Delete(path);
            else return Detail(404, "Nothing is there.");
            return Json(new JsonObject { ["ok"] = true });
        });

        On("image.attach", p =>
        {
            var file = Resolve(Str(p, "path"), Str(p, "session_id"));
            if (file is null || !File.Exists(file)) return new JsonObject { ["attached"] = false, ["message"] = "No image found at " + Str(p, "path") };
            lock (_gate) LiveRuntime(p).Images.Add(file);
            var (w, h) = PngSize(file);
            return new JsonObject { ["attached"] = true, ["path"] = file, ["width"] = w, ["height"] = h };
        });
        On("image.attach_bytes", p =>
        {
            var name = Path.GetFileName(Str(p, "filename") ?? "");
            if (name.Length == 0 || Str(p, "content_base64") is not { } data) throw new RpcError(4000, "invalid_params");
            var file = Path.Combine(Workspace, ".attachments", NewId(6), name);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, Convert.FromBase64String(data));
            lock (_gate) LiveRuntime(p).Images.Add(file);
            return new JsonObject { ["attached"] = true, ["path"] = file, ["mime"] = Mime(file) };
        });
        On("image.detach", p =>
        {
            lock (_gate) return new JsonObject { ["detached"] = LiveRuntime(p).Images.Remove(Resolve(Str(p, "path"), Str(p, "session_id")) ?? "") };
        });
        On("file.attach", p =>
        {
            lock (_gate) LiveRuntime(p);
            var file = Resolve(Str(p, "path"), Str(p, "session_id"));
            if (file is null || !File.Exists(file)) return new JsonObject { ["attached"] = false, ["message"] = "No file found at " + Str(p, "path") };
            return new JsonObject { ["attached"] = true, ["path"] = file, ["ref_text"] = "@file:" + file, ["uploaded"] = false };
        });
    }

    /// <summary>A PNG's pixel size from its header; nulls for anything else.</summary>
    static (int? W, int? H) PngSize(string file)
    {
        var head = new byte[24];
        using (var s = File.OpenRead(file)) if (s.Read(head) < 24 || head[1] != 'P' || head[2] != 'N' || head[3] != 'G') return (null, null);
        return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20)));
    }
}
