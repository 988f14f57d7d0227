/*
 * Sets up, themes and watches the WebView2 surfaces that show dashboard tiles. PrepareAsync must
 * run first: it creates the core, turns off browser chrome, registers a theme prelude to run on
 * every new document and blocks in-place web navigation. It records the prelude's id, flags and
 * theme key in a per-WebView state. ApplyThemeAsync later reads that state to swap the prelude and
 * restyle the shown document, and does nothing when the theme key is unchanged. Read and Ack carry
 * tile messages in and prompt acknowledgements back out, and CapturePngAsync snapshots the
 * surface.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Taltedex.Core.Settings;
using IxdaZo.Features.Settings;
using IxdaZo.Services;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.System;

namespace IxdaZo.Features.Insights;

/// <summary>WebView2 plumbing for dashboard tiles: theming, tile messages, ACKed
/// prompts, the navigation fence and snapshots.</summary>
public static class TileWeb
{
    /// <summary>Theme state lives with the WebView object rather than a URL key, so
    /// one document-created prelude per WebView survives navigation and remounts.</summary>
    private sealed class WebThemeState
    {
        /// <summary>
        /// Id returned when the prelude was registered; kept so the old prelude can be removed
        /// before a new one is added, or preludes would stack on the next document.
        /// </summary>
        public string? ScriptId;
        /// <summary>
        /// Key of the last applied palette; an equal key makes ApplyThemeAsync return early.
        /// </summary>
        public string? ThemeKey;
        /// <summary>
        /// Talks and InTile are stored at prepare time so a re-registered prelude keeps the same
        /// flags.
        /// </summary>
        public bool Talks;
        public bool InTile;
    }

    /// <summary>
    /// Keyed on the WebView instance without keeping it alive, so the state is dropped with the
    /// control; GetOrCreateValue yields a state with null fields for an unseen WebView.
    /// </summary>
    private static readonly ConditionalWeakTable<WebView2, WebThemeState> States = new();

    /// <summary>The app's theme tokens as a tile palette, with the desktop look's
    /// radius; the default palette if the tokens cannot be read.</summary>
    public static TileThemePalette CurrentPalette(bool dark)
    {
        // Any failure while reading tokens falls back to the default palette, so a tile always
        // gets one.
        try
        {
            var tokens = ThemeService.Set.Tokens(dark);
            // Without the desktop look the radius is a fixed 16.
            var radius = ThemeService.State.DesktopLook
                ? ThemeService.State.DesktopCorners
                : 16;
            return new TileThemePalette(
                tokens.Label, tokens.Label2, tokens.Tint, tokens.Separator,
                tokens.GroupedCard, tokens.Page, dark, radius);
        }
        catch (Exception) { return TileWebTheme.DefaultPalette(dark); }
    }

    public static string ThemeKey(bool dark) => TileWebTheme.ThemeKey(CurrentPalette(dark));
    public static string Prelude(bool dark, bool talks, bool inTile) =>
        TileWebTheme.PreludeScript(CurrentPalette(dark), talks, inTile);

    /// <summary>Parse a tile's window.taltedex.send(...) message. Malformed messages
    /// and non-object JSON yield null.</summary>
    public static Message? Read(CoreWebView2WebMessageReceivedEventArgs e)
    {
        System.Text.Json.Nodes.JsonNode? parsed;
        // Unparseable JSON returns null, and valid JSON that is not an object is rejected just
        // below.
        try { parsed = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson); }
        catch (System.Text.Json.JsonException) { return null; }
        if (parsed is not System.Text.Json.Nodes.JsonObject json) return null;
        var id = J.Int(json, "id");
        // A missing id stays null, and Open and Refresh are set only when the value compares equal
        // to true.
        return new Message(id is null ? (int?)null : (int)id.Value,
            J.Str(json, "prompt"), J.Bool(json, "open") == true,
            J.Bool(json, "refresh") == true);
    }

    /// <summary>ACK a prompt request back to the tile's page.</summary>
    public static void Ack(WebView2 web, int id, bool ok, string? error = null)
    {
        // The error text is JSON-serialized so quotes and backslashes form a valid script string;
        // a null error with ok false sends {ok:false,error:"undelivered"}.
        var detail = ok ? "{ok:true}" :
            "{ok:false,error:" +
            System.Text.Json.JsonSerializer.Serialize(error ?? "undelivered") + "}";
        // The __taltedexAck guard makes this a no-op on a page without the hook; the script task is
        // not awaited, and a missing core skips the call.
        web.CoreWebView2?.ExecuteScriptAsync(
            $"window.__taltedexAck && window.__taltedexAck({id}, {detail})");
    }

    public sealed record Message(int? Id, string? Prompt, bool Open, bool Refresh);

    /// <summary>Create, configure, and navigate the WebView of one tile. False means
    /// the surface could not come up (a missing WebView2 runtime fails safe).</summary>
    public static async Task<bool> PrepareAsync(WebView2 web, bool dark, bool talks, bool inTile)
    {
        try
        {
            var env = await WebViewEnv.GetAsync();
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException or FileNotFoundException) { return false; }

        var core = web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        SetPreferredColorScheme(core, dark);
        var palette = CurrentPalette(dark);
        // The prelude is registered per WebView; its state is kept for later
        // theme changes.
        var state = States.GetOrCreateValue(web);
        state.Talks = talks;
        state.InTile = inTile;
        state.ThemeKey = TileWebTheme.ThemeKey(palette);
        // The prelude runs on documents created after registration, so it is added before any tile
        // content is shown.
        state.ScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
            TileWebTheme.PreludeScript(palette, talks, inTile));

        // Only http and https are cancelled; other schemes navigate normally.
        core.NavigationStarting += (sender, a) =>
        {
            // The fence: no in-place navigation off the tile's own content.
            // Plain links open in the default browser instead.
            if (a.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || a.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                a.Cancel = true;
                // An unparseable address is still cancelled, just not opened.
                if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var external))
                    _ = Launcher.LaunchUriAsync(external);
            }
        };
        core.NewWindowRequested += (sender, a) =>
        {
            // Marking it handled without supplying a window stops WebView2 from opening a popup;
            // non-web schemes are dropped.
            a.Handled = true;
            if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var external)
                && external.Scheme is "http" or "https")
                _ = Launcher.LaunchUriAsync(external);
        };
        // Transparent, so a document with no explicit background does not show
        // a white surface.
        web.DefaultBackgroundColor =
            Microsoft.UI.Colors.Transparent;
        return true;
    }

    /// <summary>Apply the app appearance to a tile WebView: re-register the document
    /// prelude and apply the theme to the shown document. False when nothing changed
    /// or the WebView is not ready; true when the shown document needs a reload.</summary>
    public static async Task<bool> ApplyThemeAsync(WebView2 web, bool dark)
    {
        var core = web.CoreWebView2;
        // A WebView not yet prepared is left untouched.
        if (core is null) return false;

        var palette = CurrentPalette(dark);
        var key = TileWebTheme.ThemeKey(palette);
        var state = States.GetOrCreateValue(web);
        if (state.ThemeKey == key) return false;
        // The key is stored before the script calls, so if they throw, a retry with the same
        // palette still returns false.
        state.ThemeKey = key;

        // Register the next document first, then apply the theme to the
        // already-shown document.
        SetPreferredColorScheme(core, dark);
        try
        {
            // The old prelude is removed first so the next document does not run two preludes.
            if (!string.IsNullOrEmpty(state.ScriptId))
                core.RemoveScriptToExecuteOnDocumentCreated(state.ScriptId!);
            state.ScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                TileWebTheme.PreludeScript(palette, state.Talks, state.InTile));

            var old = await core.ExecuteScriptAsync(TileWebTheme.ApplyThemeScript(palette));
            // The apply script's JSON result decides whether the shown document must be reloaded.
            return TileWebTheme.NeedsReloadAfterThemeApply(old);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException) { return false; }
    }

    private static void SetPreferredColorScheme(CoreWebView2 core, bool dark)
    {
        // Best-effort native baseline before the document prelude takes over;
        // not a design palette.
        try
        {
            // A missing profile or a failure here is ignored; the prelude does the real theming.
            if (core.Profile is { } profile)
                profile.PreferredColorScheme = dark
                    ? CoreWebView2PreferredColorScheme.Dark
                    : CoreWebView2PreferredColorScheme.Light;
        }
        catch (Exception) { }
    }

    /// <summary>Capture the web tile's WebView2 surface as PNG; null when there is
    /// no surface, the capture is empty or it fails.</summary>
    public static async Task<byte[]?> CapturePngAsync(WebView2 web)
    {
        var core = web.CoreWebView2;
        if (core is null) return null;
        try
        {
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await core.CapturePreviewAsync(
                Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, stream);
            // Rewinds after the capture has written, or the copy would read nothing and return
            // null.
            stream.Seek(0);
            using var bytes = stream.AsStreamForRead();
            using var memory = new System.IO.MemoryStream();
            await bytes.CopyToAsync(memory);
            // An empty capture yields null, not an empty array.
            return memory.Length > 0 ? memory.ToArray() : null;
        }
        catch (Exception e) when (e is COMException or InvalidOperationException) { return null; }
    }

    /// <summary>Show a document web tile from its HTML, with a viewport meta added
    /// where one is needed.</summary>
    public static void Show(WebView2 web, string html)
    {
        // When WithViewport returns null, the original HTML is shown unchanged.
        web.NavigateToString(TileFiles.WithViewport(html) ?? html);
    }
}
