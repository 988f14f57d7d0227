using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Insights;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.System;

namespace IxdaZo.Features.Insights;

/// The page that draws a card. Browser chrome is switched off, and web links are handed
/// to the system browser instead of being followed inside the view.
public static class TileWeb
{
    /// Runs in the page before its own scripts.
    public static string Prelude(bool dark, bool talks, bool inTile)
    {
        var foreground = dark ? "rgba(255,255,255,1.000)" : "rgba(0,0,0,1.000)";
        var muted = dark ? "rgba(235,235,245,0.600)" : "rgba(60,60,67,0.600)";
        var accent = dark ? "rgba(10,132,255,1.000)" : "rgba(0,122,255,1.000)";
        var border = dark ? "rgba(84,84,88,0.650)" : "rgba(60,60,67,0.290)";
        var card = dark ? "rgba(44,44,46,1.000)" : "rgba(255,255,255,1.000)";

        // The :where rules carry zero specificity, and the style is prepended, so a card's own CSS
        // always wins over these defaults.
        var style = ":root{" +
            $"--foreground:{foreground};--muted-foreground:{muted};--accent:{accent};--border:{border};" +
            $"--card:{card};--hq-radius:16px;color-scheme:{(dark ? "dark" : "light")};color:var(--foreground);" +
            "font-family:'Segoe UI Variable','Segoe UI',system-ui,sans-serif;-webkit-text-size-adjust:100%}" +
            ":where(html,body){margin:0;padding:0;background:transparent}" +
            ":where(body){padding:12px 16px;box-sizing:border-box}" +
            // A card's media should not be able to draw past its column.
            ":where(img,svg,canvas,video){max-width:100%}" +
            ":where(svg[viewBox]){height:auto}";
        // Ids count up from 1, and each pending promise waits in w until Ack answers with the same
        // id. If postMessage throws, it resolves at once as undelivered.
        var chat = talks
            ? "var n=0,w={};window.__taltedexAck=function(id,r){var f=w[id];delete w[id];if(f)f(r)};" +
              "window.taltedex={send:function(p){return new Promise(function(res){var id=++n;w[id]=res;" +
              "try{window.chrome.webview.postMessage({id:id,prompt:String(p)})}" +
              "catch(e){delete w[id];res({ok:false,error:'undelivered'})}})}};" +
              // A card marks what is clickable by setting data-taltedex-send on it.
              "document.addEventListener('click',function(e){" +
              "var t=e.target&&e.target.closest&&e.target.closest('[data-taltedex-send]');" +
              "if(t){e.preventDefault();window.taltedex.send(t.getAttribute('data-taltedex-send'))}},true);"
            // Outside the app a talk has nowhere to reach.
            : "window.taltedex={send:function(){return Promise.resolve({ok:false,error:'undelivered'})}};";

        // A page may have no <head>, so the meta and the style fall back to documentElement.
        var js = "(function(){" +
            "var m=document.querySelector('meta[name=viewport]');" +
            "if(!m){m=document.createElement('meta');m.name='viewport';m.content='width=device-width,initial-scale=1';(document.head||document.documentElement).appendChild(m)}" +
            "var s=document.createElement('style');s.textContent=" + JsonSerializer.Serialize(style) +
            ";(document.head||document.documentElement).prepend(s);" + chat + "})();";

        // A tile is a card, drawn the same way, but the whole area is the control. No
        // selection, and no scrolling: overflow is hidden rather than made reachable.
        // window.taltedex.refresh is the one request the tile itself may make.
        if (inTile)
        {
            // This runs after the first script, so window.taltedex keeps send. Its click listener is
            // on the bubble phase, after the capturing data-taltedex-send handler has called
            // preventDefault, so a send click never also opens the tile.
            js += "(function(){" +
                "var s=document.createElement('style');s.textContent=':where(html,body){user-select:none;overflow:hidden}';" +
                "(document.head||document.documentElement).appendChild(s);" +
                "function post(m){try{window.chrome.webview.postMessage(m)}catch(e){}}" +
                "window.taltedex=window.taltedex||{};window.taltedex.refresh=function(){post({refresh:true})};" +
                // Anything that takes a press of its own keeps it, as does anything drawn
                // with a pointer cursor.
                "function pressable(t){for(var e=t;e&&e.nodeType===1;e=e.parentElement){" +
                "if(e.matches('a[href],button,input,select,textarea,label,summary,details,[data-taltedex-send],[onclick],[role=button],[data-hq-tap]'))return true;" +
                "if(getComputedStyle(e).cursor==='pointer')return true}return false}" +
                "document.addEventListener('click',function(e){if(e.defaultPrevented||pressable(e.target))return;post({open:true})},false);"
                + "})();";
        }

        return js;
    }

    /// What came back from the page.
    public sealed record Message(int? Id, string? Prompt, bool Open, bool Refresh);

    /// Null when the message is unreadable or not an object.
    public static Message? Read(CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonNode? m;
        try { m = JsonNode.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return null; }
        // A missing open or refresh field reads as false.
        return m is JsonObject ? new Message((int?)J.Int(m, "id"), J.Str(m, "prompt"), J.Bool(m, "open") ?? false, J.Bool(m, "refresh") ?? false) : null;
    }

    public static void Ack(WebView2 web, int id, bool ok, string? error = null)
    {
        // The error text is serialized as a JSON string so it drops into the script as a valid
        // literal.
        var result = ok ? "{ok:true}" : "{ok:false,error:" + JsonSerializer.Serialize(error ?? "undelivered") + "}";
        // The guard covers pages built without talks, which define no __taltedexAck. Nothing runs
        // while CoreWebView2 is still null.
        web.CoreWebView2?.ExecuteScriptAsync($"window.__taltedexAck && window.__taltedexAck({id}, {result})");
    }

    /// The environment every renderer of a card shares. False when the runtime is
    /// missing or the WebView will not start.
    public static async Task<bool> PrepareAsync(WebView2 web, bool dark, bool talks, bool inTile)
    {
        try { await web.EnsureCoreWebView2Async(); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or FileNotFoundException)
        { return false; }

        var cv = web.CoreWebView2;
        cv.Settings.AreDefaultContextMenusEnabled = false;
        cv.Settings.AreDevToolsEnabled = false;
        cv.Settings.IsZoomControlEnabled = false;
        cv.Settings.IsStatusBarEnabled = false;
        cv.Settings.AreBrowserAcceleratorKeysEnabled = false;
        // Registered before anything is shown, so it runs in every document this view loads.
        await cv.AddScriptToExecuteOnDocumentCreatedAsync(Prelude(dark, talks, inTile));

        cv.NavigationStarting += (_, a) =>
        {
            // Every http or https navigation is cancelled, including one the page starts itself,
            // so the view only ever shows what Show hands it. Parseable links are opened in the
            // system browser.
            if (a.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || a.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                a.Cancel = true;
                if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var uri))
                    _ = Launcher.LaunchUriAsync(uri);
            }
        };
        cv.NewWindowRequested += (_, a) =>
        {
            // Marked handled in all cases, so no popup window ever opens. Only http and https
            // addresses go on to the system browser; any other scheme is dropped.
            a.Handled = true;
            if (Uri.TryCreate(a.Uri, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                _ = Launcher.LaunchUriAsync(uri);
        };

        // Transparent here and on the page body, so the card sits on the app's own background.
        web.DefaultBackgroundColor = Colors.Transparent;
        return true;
    }

    /// <summary>
    /// If WithViewport returns null, the html is shown unchanged.
    /// </summary>
    public static void Show(WebView2 web, string html) => web.NavigateToString(TileFiles.WithViewport(html) ?? html);
}
