/*
 * The one WebView2 environment the app's web surfaces share (tiles, plugin pages, preview tabs,
 * artifact views, page pictures).
 * Its user data lives under the app's own data root, since an unpackaged app's folder beside the
 * executable may not be writable. Created once, on first use; a failed creation is not kept, so the
 * next surface tries again.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace IxdaZo.Services;

public static class WebViewEnv
{
    private static Task<CoreWebView2Environment>? _shared;
    private static readonly object Gate = new();

    /// <summary>The shared environment; throws when the WebView2 runtime is missing.</summary>
    public static Task<CoreWebView2Environment> GetAsync()
    {
        lock (Gate)
        {
            if (_shared is null || _shared.IsFaulted || _shared.IsCanceled)
                _shared = CreateAsync();
            return _shared;
        }
    }

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        var folder = Path.Combine(AppPaths.Root, "WebView2");
        Directory.CreateDirectory(folder);
        return await CoreWebView2Environment.CreateWithOptionsAsync(null, folder, new CoreWebView2EnvironmentOptions());
    }
}
