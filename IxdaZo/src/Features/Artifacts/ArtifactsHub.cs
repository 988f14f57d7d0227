using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Artifacts;
using IxdaZo.Services;

namespace IxdaZo.Features.Artifacts;

/// <summary>The per-gateway half of the Artifacts log: the <see cref="ArtifactsStore"/> every window shares (so the index is built once and the window just rebinds), its <see cref="ArtifactPreviews"/> over its cache, and the scope/filter that are this page's own. The cache lives under <c>&lt;state&gt;/cache/artifacts/&lt;hash&gt;/</c>, a sibling of the store's file under <c>pages/</c>.</summary>
internal static class ArtifactsHub
{
    private static string? _account;
    private static ArtifactsStore? _store;
    private static ArtifactPreviews? _previews;

    public static string PagesRoot => Path.Combine(AppPaths.Root, "pages");

    /// <summary>Cut down to 16 so every one of these paths stays under the legacy MAX_PATH.</summary>
    public static string Hash(string accountId) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accountId)))[..16];

    /// <summary>
    /// Same account id always lands in the same 16-hex-character folder, the one the store's pages/
    /// file also uses.
    /// </summary>
    public static string CacheRoot(string accountId) => Path.Combine(AppPaths.Root, "cache", "artifacts", Hash(accountId));

    /// <summary>The store and its previews for this gateway, building them on the first ask for it.</summary>
    public static (ArtifactsStore Store, ArtifactPreviews Previews) For(TaltedexClient client)
    {
        // Only one store is held at a time. It is reused only while both halves exist and the
        // account matches, so switching gateway rebuilds both.
        if (_store is not null && _previews is not null && _account == client.AccountId) return (_store, _previews);
        _store?.Reset(); // a different gateway than the one last used here
        _account = client.AccountId;
        var prefs = Prefs(client.AccountId);
        _store = new ArtifactsStore(
            new GatewayArtifactSource(client.Session),
            Path.Combine(PagesRoot, Hash(client.AccountId), "artifacts-index.json"),
            ArtifactHidden.Of(client.AccountId, PagesRoot),
            prefs.Scope)
            {
                // Reads client.Bots on every call, so the list follows the gateway's current bots.
                // A null list gives no profiles rather than an error.
                ProfilesProvider = () =>
                {
                    var list = new List<string>();
                    list.AddRange((client.Bots ?? []).Select(b => b.Name));
                    return list;
                },
                DisplayName = p => client.Bots?.FirstOrDefault(b => b.Name == p)?.DisplayName ?? (p == "default" ? "Taltedex" : p),
            };
        // Previews read through the store's own source, so both always point at the same gateway.
        _previews = new ArtifactPreviews(_store.Source, CacheRoot(client.AccountId));
        // Sessions just read: mark their previews stale.
        _store.SessionsRead += rows => _previews!.MarkStale(rows.Select(r => r.Id));
        AppLog.Note("artifacts", "store made for the gateway in use");
        return (_store, _previews);
    }

    /// <summary>Drop the held store and its previews.</summary>
    public static void Reset()
    {
        _store?.Reset();
        _store = null;
        _previews = null;
        _account = null;
    }

    // This page's last scope/filter, per gateway (shared by every window; `pages/<hash>/artifacts-page.json`).
    private static string PrefsFile(string accountId) => Path.Combine(PagesRoot, Hash(accountId), "artifacts-page.json");

    /// <summary>
    /// A missing or unreadable file gives scope "all" and no filter. Only IO and access errors are
    /// caught; anything else propagates.
    /// </summary>
    public static PagePrefs Prefs(string accountId)
    {
        try
        {
            var node = J.Parse(File.ReadAllText(PrefsFile(accountId)));
            return new PagePrefs(J.Text(node, "scope") ?? "all", ArtifactKinds.Parse(J.Str(node, "filter")));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new PagePrefs("all", null); }
    }

    public static void SavePrefs(string accountId, PagePrefs prefs)
    {
        try
        {
            var file = PrefsFile(accountId);
            // The per-account folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // With no filter, "all" is written. Write failures are dropped silently.
            var node = new JsonObject
            {
                ["scope"] = prefs.Scope,
                ["filter"] = (prefs.Filter is { } k ? ArtifactKinds.Raw(k) : null) ?? "all",
            };
            File.WriteAllText(file, node.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public sealed record PagePrefs(string Scope, ArtifactKind? Filter);
}
