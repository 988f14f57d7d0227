using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Updates;

// Windows self-update checker + staging/apply planner.
//
// Release source of truth: **GitHub Releases** via the GitHub REST API. Assets are framed by
// version tag. When the release carries `SHA256SUMS.txt`, the downloaded zip is verified
// against it before staging.
//
// All network/staging work lives behind an injectable `HttpClient` and a caller-supplied
// staging root.
public static class WindowsAppUpdater
{
    /// <summary>GitHub Releases API for the public `ixdazo-app` repo.</summary>
    public const string DefaultReleasesApiUrl =
        "https://api.github.com/repos/valnetro/ixdazo-app/releases?per_page=20";

    /// <summary>Public release feed for the human-readable release page.</summary>
    public const string ReleasesPageUrl = "https://github.com/valnetro/ixdazo-app/releases";

    /// <summary>Tag prefix for Windows releases (`win-v0.1.8`).</summary>
    public const string WinTagPrefix = "win-v";

    /// <summary>Release asset containing lowercase hex SHA-256 lines for per-arch zips.</summary>
    public const string ChecksumsAssetName = "SHA256SUMS.txt";

    /// <summary>Default launcher executable name inside a staged update folder.</summary>
    public const string DefaultExeName = "IxdaZo.exe";

    // =========================================================================
    // SemVer (HQ uses `MAJOR.MINOR.PATCH`; pre-release and build suffixes are
    // parsed down to the leading numeric triple).
    // =========================================================================

    /// <summary>
    /// Parses an HQ version string (`"0.1.0"`, `"v0.1.0"`, `"win-v0.1.0"`,
    /// `"0.1.1-beta.2"`, `"0.1.1+sha.abc"`) into a `System.Version` triple.
    /// A missing patch component defaults to zero (`"1.2"` → `1.2.0`).
    /// Anything with fewer than two components or that can't be coerced into
    /// non-negative integers returns `Version(0, 0, 0)` so downstream
    /// comparisons treat a broken remote version as "unknowable" rather than
    /// "newer than everything."
    /// </summary>
    public static Version ParseVersion(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new Version(0, 0, 0);
        var trimmed = raw.Trim();
        // Strip an optional "win-v" / "v" prefix.
        if (trimmed.StartsWith(WinTagPrefix, StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[WinTagPrefix.Length..];
        else if (trimmed.StartsWith('v') || trimmed.StartsWith('V'))
            trimmed = trimmed[1..];
        // Drop any pre-release / build-metadata tail before the core triple.
        var dash = trimmed.IndexOfAny(new[] { '-', '+' });
        if (dash >= 0) trimmed = trimmed[..dash];

        var parts = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return new Version(0, 0, 0);

        if (!int.TryParse(parts[0], out var major) || major < 0) return new Version(0, 0, 0);
        if (!int.TryParse(parts[1], out var minor) || minor < 0) return new Version(0, 0, 0);
        var patch = 0;
        if (parts.Length >= 3)
        {
            if (!int.TryParse(parts[2], out patch) || patch < 0) return new Version(0, 0, 0);
        }
        return new Version(major, minor, patch);
    }

    /// <summary>
    /// Clamps a parsed `Version` to a three-component value so `.ToString(3)`
    /// always works — e.g. `Version(1, 0)` becomes `Version(1, 0, 0)`.
    /// </summary>
    public static Version Normalize(Version version) =>
        new(Math.Max(0, version.Major), Math.Max(0, version.Minor), Math.Max(0, version.Build));

    /// <summary>
    /// True when `candidate` is strictly greater than `current`.
    /// </summary>
    public static bool IsNewer(Version candidate, Version current) =>
        Normalize(candidate) > Normalize(current);

    /// <summary>Exact per-arch zip name expected on a Windows release.</summary>
    public static string ExpectedZipAssetName(Architecture arch) =>
        arch == Architecture.Arm64 ? "IxdaZo-win-arm64.zip" : "IxdaZo-win-x64.zip";

    /// <summary>Lowercase arch token embedded in artifact names (`win-x64` / `win-arm64`).</summary>
    public static string ArchitectureToken(Architecture arch) =>
        arch == Architecture.Arm64 ? "win-arm64" : "win-x64";

    // =========================================================================
    // GitHub release parsing (pure — fixture-testable without network).
    // =========================================================================

    /// <summary>
    /// Parses the GitHub `/releases` JSON array (or a single release object), skips drafts
    /// and pre-releases, and returns the newest release that carries the expected per-arch zip
    /// and a parseable tag. Returns null when no Windows release asset is present.
    /// </summary>
    public static WindowsReleaseInfo? PickLatestRelease(
        string releasesJson,
        Architecture arch,
        bool includePrereleases = false)
    {
        if (string.IsNullOrWhiteSpace(releasesJson)) return null;

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(releasesJson);
        }
        catch (JsonException)
        {
            return null;
        }

        var items = root switch
        {
            JsonArray arr => arr.OfType<JsonObject>(),
            JsonObject obj => new[] { obj },
            _ => Array.Empty<JsonObject>(),
        };

        var exactName = ExpectedZipAssetName(arch);
        var archToken = ArchitectureToken(arch);

        WindowsReleaseInfo? best = null;
        foreach (var release in items)
        {
            if (JsonBool(release, "draft")) continue;
            if (!includePrereleases && JsonBool(release, "prerelease")) continue;

            var tag = JsonStr(release, "tag_name")?.Trim() ?? "";
            var version = ParseVersion(tag);
            if (version == new Version(0, 0, 0)) continue;

            var assets = ParseAssets(release["assets"] as JsonArray);
            var zip = assets.FirstOrDefault(a => string.Equals(a.Name, exactName, StringComparison.OrdinalIgnoreCase))
                ?? assets.FirstOrDefault(a =>
                    a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                    a.Name.Contains(archToken, StringComparison.OrdinalIgnoreCase));
            if (zip is null) continue;

            var checksums = assets.FirstOrDefault(a =>
                string.Equals(a.Name, ChecksumsAssetName, StringComparison.OrdinalIgnoreCase));

            var title = JsonStr(release, "name")?.Trim();
            if (string.IsNullOrEmpty(title)) title = "IxdaZo " + version.ToString(3);

            var notes = JsonStr(release, "body") ?? "";
            var htmlUrl = JsonStr(release, "html_url")?.Trim();
            if (string.IsNullOrEmpty(htmlUrl)) htmlUrl = ReleasesPageUrl;

            DateTimeOffset? publishedAt = null;
            var publishedRaw = JsonStr(release, "published_at");
            if (!string.IsNullOrEmpty(publishedRaw) && DateTimeOffset.TryParse(publishedRaw, out var pub))
            {
                publishedAt = pub;
            }

            var candidate = new WindowsReleaseInfo(tag, version, title, notes, htmlUrl, zip, checksums, publishedAt);
            if (best is null || IsNewer(candidate.Version, best.Version))
                best = candidate;
        }
        return best;
    }

    private static bool JsonBool(JsonObject obj, string key) =>
        obj[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static string? JsonStr(JsonObject obj, string key) =>
        obj[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static List<WindowsReleaseAsset> ParseAssets(JsonArray? array)
    {
        var list = new List<WindowsReleaseAsset>();
        if (array is null) return list;
        foreach (var node in array)
        {
            if (node is not JsonObject obj) continue;
            var name = JsonStr(obj, "name")?.Trim();
            var url = JsonStr(obj, "browser_download_url")?.Trim();
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url)) continue;
            long size = 0;
            if (obj["size"] is JsonValue sv && sv.TryGetValue<long>(out var s)) size = s;
            list.Add(new WindowsReleaseAsset(name, url, size));
        }
        return list;
    }

    /// <summary>
    /// Extracts the SHA-256 line for a release zip name from a `SHA256SUMS.txt` body.
    /// Lines look like `hexhash  IxdaZo-win-x64.zip`.
    /// </summary>
    public static string? ParseChecksumForFile(string? checksumsText, string fileName)
    {
        if (string.IsNullOrWhiteSpace(checksumsText) || string.IsNullOrWhiteSpace(fileName))
            return null;

        var target = Path.GetFileName(fileName.Trim());
        foreach (var rawLine in checksumsText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var split = line.IndexOfAny(new[] { ' ', '\t' });
            if (split <= 0) continue;
            var hash = line[..split].Trim();
            if (!IsHexSha256(hash)) continue;
            var rest = line[(split + 1)..].Trim().TrimStart('*').Trim();
            if (rest.Length == 0) continue;
            if (string.Equals(Path.GetFileName(rest), target, StringComparison.OrdinalIgnoreCase))
                return hash.ToLowerInvariant();
        }
        return null;
    }

    private static bool IsHexSha256(string value)
    {
        if (value.Length != 64) return false;
        foreach (var c in value)
        {
            var ok = c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>Returns true when the file's SHA-256 hex matches `expectedHex` (case-insensitive).</summary>
    public static bool VerifyFileSha256(string filePath, string expectedHex)
    {
        if (!File.Exists(filePath) || string.IsNullOrWhiteSpace(expectedHex)) return false;
        var normalized = expectedHex.Trim();
        if (!IsHexSha256(normalized)) return false;

        using var stream = File.OpenRead(filePath);
        var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return string.Equals(hash, normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the caller can create a uniquely-named file inside
    /// `directoryPath` and immediately delete it — the same affordance the
    /// apply script needs to copy the staged files into the install folder.
    /// </summary>
    public static bool IsDirectoryWritable(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath)) return false;
        if (!Directory.Exists(directoryPath)) return false;
        var probe = Path.Combine(directoryPath, $".taltedex-update-probe-{Guid.NewGuid():N}.tmp");
        try
        {
            using (File.Create(probe)) { }
            File.Delete(probe);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves the directory inside a download-extract tree that contains `IxdaZo.exe`
    /// (or another launcher name): either the extract root itself or its single subfolder.
    /// </summary>
    public static string ResolveStagedContentRoot(string extractedDir, string exeName = DefaultExeName)
    {
        var direct = Path.Combine(extractedDir, exeName);
        if (File.Exists(direct)) return extractedDir;

        var subdirs = Directory.GetDirectories(extractedDir);
        if (subdirs.Length == 1)
        {
            var nested = Path.Combine(subdirs[0], exeName);
            if (File.Exists(nested)) return subdirs[0];
        }

        throw new InvalidDataException("Update archive does not contain " + exeName + ".");
    }

    // =========================================================================
    // Apply-update PowerShell script builder (pure).
    // =========================================================================

    /// <summary>
    /// Builds the PowerShell payload that applies a staged update:
    ///
    ///   1. Wait for the parent PID to exit (`Get-Process -Id` polling loop,
    ///      up to 30s).
    ///   2. `Copy-Item -Recurse -Force` the staged folder onto the install
    ///      directory, retrying up to ten times while file handles are released.
    ///   3. `Start-Process` the new executable from `installDir`.
    ///   4. Delete the staging root.
    /// </summary>
    public static string BuildApplyScript(int waitPid, string stagedDir, string installDir, string stagingRoot, string exeName = DefaultExeName)
    {
        // Inline single-quote escape — PowerShell string literals want every
        // single-quote character (including the typographic ones) doubled.
        static string PsQuote(string s) => "'" + s.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";

        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine($"$waitPid = {waitPid}");
        sb.AppendLine($"$stagedDir = {PsQuote(stagedDir)}");
        sb.AppendLine($"$installDir = {PsQuote(installDir)}");
        sb.AppendLine($"$stagingRoot = {PsQuote(stagingRoot)}");
        sb.AppendLine($"$exeName = {PsQuote(exeName)}");
        sb.AppendLine();
        sb.AppendLine("# Wait up to 30 seconds for IxdaZo.exe to exit cleanly");
        sb.AppendLine("for ($i = 0; $i -lt 120; $i++) {");
        sb.AppendLine("    if (-not (Get-Process -Id $waitPid -ErrorAction SilentlyContinue)) { break }");
        sb.AppendLine("    Start-Sleep -Milliseconds 250");
        sb.AppendLine("}");
        // Short extra pause so file handles are released before copying.
        sb.AppendLine("Start-Sleep -Milliseconds 350");
        sb.AppendLine();
        sb.AppendLine("# Copy staged files into the install directory with brief retries for releasing handles");
        sb.AppendLine("$copied = $false");
        sb.AppendLine("for ($attempt = 0; $attempt -lt 10 -and -not $copied; $attempt++) {");
        sb.AppendLine("    try {");
        sb.AppendLine("        Copy-Item -Path (Join-Path $stagedDir '*') -Destination $installDir -Recurse -Force");
        sb.AppendLine("        $copied = $true");
        sb.AppendLine("    } catch {");
        sb.AppendLine("        Start-Sleep -Milliseconds 500");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        // Bail WITHOUT deleting staging if every retry fails, so the
        // downloaded build is kept.
        sb.AppendLine("if (-not $copied) { exit 1 }");
        sb.AppendLine();
        sb.AppendLine("# Relaunch the updated app");
        sb.AppendLine("$exePath = Join-Path $installDir $exeName");
        sb.AppendLine("if (Test-Path $exePath) {");
        sb.AppendLine("    Start-Process -FilePath $exePath -WorkingDirectory $installDir");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Clean up temporary staging folder");
        sb.AppendLine("Remove-Item -Path $stagingRoot -Recurse -Force -ErrorAction SilentlyContinue");
        return sb.ToString();
    }

    // =========================================================================
    // Async check + staging entrypoints.
    // =========================================================================

    /// <summary>Fetches release metadata from GitHub and classifies the outcome.</summary>
    public static async Task<UpdateCheckResult> CheckForUpdateAsync(
        HttpClient http,
        Version currentVersion,
        Architecture arch,
        string? apiUrl = null,
        CancellationToken ct = default)
    {
        var normalizedCurrent = Normalize(currentVersion);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, apiUrl ?? DefaultReleasesApiUrl);
            req.Headers.UserAgent.Add(new ProductInfoHeaderValue("IxdaZo-Windows", normalizedCurrent.ToString(3)));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));

            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new UpdateCheckResult(UpdateStatus.UpToDate, normalizedCurrent, null, null);
            }
            if (!resp.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(
                    UpdateStatus.Failed,
                    normalizedCurrent,
                    null,
                    $"GitHub returned HTTP {(int)resp.StatusCode}.");
            }

            var body = await resp.Content.ReadAsStringAsync(ct);
            var latest = PickLatestRelease(body, arch, includePrereleases: false);
            if (latest is null || !IsNewer(latest.Version, normalizedCurrent))
            {
                return new UpdateCheckResult(UpdateStatus.UpToDate, normalizedCurrent, latest, null);
            }

            return new UpdateCheckResult(UpdateStatus.UpdateAvailable, normalizedCurrent, latest, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new UpdateCheckResult(
                UpdateStatus.Failed,
                normalizedCurrent,
                null,
                "Couldn’t reach GitHub to check for updates.");
        }
    }

    /// <summary>Downloads and extracts the update under `updatesRoot\{version}\`.</summary>
    public static async Task<StagedWindowsUpdate> DownloadAndStageAsync(
        HttpClient http,
        WindowsReleaseInfo release,
        string updatesRoot,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var stagingDir = Path.Combine(updatesRoot, release.Version.ToString(3));
        if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true);
        Directory.CreateDirectory(stagingDir);

        var zipPath = Path.Combine(stagingDir, Path.GetFileName(release.ZipAsset.Name));
        progress?.Report(0.0);

        using (var req = new HttpRequestMessage(HttpMethod.Get, release.ZipAsset.DownloadUrl))
        {
            req.Headers.UserAgent.Add(new ProductInfoHeaderValue("IxdaZo-Windows", release.Version.ToString(3)));
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            var totalBytes = resp.Content.Headers.ContentLength ?? release.ZipAsset.SizeBytes;
            await using var remote = await resp.Content.ReadAsStreamAsync(ct);
            await using var local = File.Create(zipPath);
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await remote.ReadAsync(buffer, ct)) > 0)
            {
                await local.WriteAsync(buffer.AsMemory(0, read), ct);
                copied += read;
                if (totalBytes > 0) progress?.Report(Math.Min(0.9, 0.9 * copied / totalBytes));
            }
        }

        if (release.ChecksumsAsset is not null)
        {
            progress?.Report(0.92);
            using var req = new HttpRequestMessage(HttpMethod.Get, release.ChecksumsAsset.DownloadUrl);
            req.Headers.UserAgent.Add(new ProductInfoHeaderValue("IxdaZo-Windows", release.Version.ToString(3)));
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
            resp.EnsureSuccessStatusCode();
            var checksums = await resp.Content.ReadAsStringAsync(ct);
            var expected = ParseChecksumForFile(checksums, release.ZipAsset.Name);
            if (expected is null || !VerifyFileSha256(zipPath, expected))
            {
                try { File.Delete(zipPath); } catch (IOException) { /* best-effort */ }
                throw new InvalidDataException("Downloaded update failed SHA-256 integrity verification.");
            }
        }

        progress?.Report(0.95);
        var extracted = Path.Combine(stagingDir, "extracted");
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extracted, overwriteFiles: true);
        var root = ResolveStagedContentRoot(extracted);

        progress?.Report(1.0);
        return new StagedWindowsUpdate(release, root, stagingDir);
    }
}
