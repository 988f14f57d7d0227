/*
 * Turns a finished turn's page file into a cropped bitmap card by loading it in a hidden WebView2
 * and screenshotting a chosen region. Shared hands ReadAsync (find the file for a context) and
 * DrawAsync (render it) to PageSnapshots. Watch hooks each chat session once, so that a turn end
 * following a busy edge posts NoteTurnEnded on the UI thread. DrawAsync depends on Host for an
 * offscreen parent and on CaptureAsync to turn a CSS-pixel rectangle into device pixels. The state
 * shared across calls is the cached host canvas and the table of watched sessions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Taltedex.Core.Chat;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.Attachments;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Features.Transcript;

/// <summary>Finished-turn page cards: app plumbing around <see cref="PageSnapshots"/>.</summary>
internal static class PagePictures
{
    /// <summary>
    /// Cached offscreen parent for capture WebViews; Host rebuilds it once it has lost its parent,
    /// for example after the window content is replaced.
    /// </summary>
    private static Canvas? _host;

    /// <summary>
    /// Snapshot store that calls ReadAsync to locate a page file and DrawAsync to render it.
    /// </summary>
    public static readonly PageSnapshots<PagePicture> Shared = new(ReadAsync, DrawAsync);

    /// <summary>Who and which page; null when the account or the chat is gone.</summary>
    public static PageContext? Context(ChatSession session) =>
        session is null || AppState.Client is not { } client ? null
        : new PageContext(client.AccountId, session.Profile);

    /// <summary>
    /// A ConditionalWeakTable holds each session only weakly, so its edge tracker lives exactly as
    /// long as the session and never keeps a closed chat alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        ChatSession, PageTurnEdge> Watched = new();

    /// <summary>Once per chat: see the busy edge and the turn end, quietly.</summary>
    public static void Watch(ChatSession session)
    {
        // Makes Watch idempotent, so repeated calls never stack duplicate event handlers.
        if (Watched.TryGetValue(session, out _)) return;
        var edge = new PageTurnEdge();
        Watched.Add(session, edge);
        // Seeds the tracker with the current busy state before subscribing, so a turn that is
        // already running counts.
        edge.Saw(session.Busy);
        session.Changed += () => edge.Saw(session.Busy);
        session.TurnEnded += _ =>
        {
            // The chat event arrives off the UI thread; the cursor reads the GUI.
            if (AppShutdown.Stopping || !edge.Ended() || Context(session) is not { } context) return;
            App.Window?.DispatcherQueue.TryEnqueue(() =>
            {
                // Shutdown is checked again because it may begin between enqueueing and dispatch.
                if (!AppShutdown.Stopping) Shared.NoteTurnEnded(context);
            });
        };
    }

    /// <summary>
    /// Returns null instead of throwing when there is no current media context, when that context
    /// belongs to a different profile, or when the read fails. Failures are logged by exception
    /// type only.
    /// </summary>
    private static async Task<string?> ReadAsync(string path, string name, PageContext context)
    {
        var media = MediaContext.Current;
        if (media is null || media.Profile != context.Profile) return null;
        try { return await media.Center.Media.PagePictureFileAsync(path, name, media.Profile, media.SessionId); }
        catch (Exception e) { AppLog.Note("page-cards", "page picture read failed: " + e.GetType().Name); return null; }
    }

    /// <summary>Offscreen host for the capture WebViews: lazily adopted under the window's root panel.</summary>
    private static Canvas? Host()
    {
        // Reuses the cached canvas only while it is still attached.
        if (_host is { Parent: not null }) return _host;
        if (App.Window?.Content is not Panel panel) return null;
        _host = new Canvas { IsHitTestVisible = false, Width = 0, Height = 0,
                             HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        AutomationProperties.SetAccessibilityView(_host, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // Spans the grid's rows, and inserting at index 0 puts the canvas beneath all other
        // children in z-order.
        if (panel is Grid) Grid.SetRowSpan(_host, 8);
        panel.Children.Insert(0, _host);
        return _host;
    }

    /// <summary>
    /// Converts DIPs to device pixels, rounded and clamped at zero; for example, 100.4 at scale 1.5
    /// gives 150.6, which rounds to 151.
    /// </summary>
    static uint DevicePixels(double v, ref Scratch s) => (uint)Math.Max(0, Math.Round(v * s.scale));
    struct Scratch { public double scale; }

    /// <summary>
    /// Returns null during shutdown, when there is no host, on a failed or slow load, or on an
    /// unusable crop.
    /// </summary>
    static async Task<PagePicture?> DrawAsync(string file, bool dark, PageShape shape)
    {
        if (IxdaZo.Services.AppShutdown.Stopping || Host() is not { } host) return null;
        var zoom = shape.Zoom;
        var (width, height) = shape.Size;
        var background = dark ? Windows.UI.Color.FromArgb(0xFF, 0x1C, 0x1C, 0x1E) : Microsoft.UI.Colors.White;
        // Lays out at width/zoom. With width 800 and zoom 2 the control is 400 wide, and
        // CaptureAsync later scales the result back up to 800.
        var web = new WebView2 { Width = Math.Round(width / zoom), Height = Math.Round(height / zoom),
            IsHitTestVisible = false, IsTabStop = false, DefaultBackgroundColor = background };
        // Keeps the control in the visual tree but far outside the visible area.
        Canvas.SetLeft(web, -10000); host.Children.Add(web);
        try
        {
            // Every capture uses the app's one shared environment.
            var environment = await WebViewEnv.GetAsync();
            var options = environment.CreateCoreWebView2ControllerOptions();
            // Separate profile names keep light and dark captures in separate WebView2 profiles.
            options.ProfileName = dark ? "page-pictures-dark" : "page-pictures-light";
            await web.EnsureCoreWebView2Async(environment, options);
            var core = web.CoreWebView2;
            core.Profile.PreferredColorScheme = dark ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            var page = new Uri(PageEncoding.DrawableFile(file)).AbsoluteUri;
            core.NavigationStarting += (_, e) =>
            {
                // Cancels any navigation that does not start with the page's own URI, about: or
                // data:.
                if (!e.Uri.StartsWith(page, StringComparison.OrdinalIgnoreCase) &&
                    !e.Uri.StartsWith("about:", StringComparison.Ordinal) &&
                    !e.Uri.StartsWith("data:", StringComparison.Ordinal)) e.Cancel = true;
            };
            // Never target="_blank": a captured <a target="_blank"> must not open a window.
            core.NewWindowRequested += (_, e) => { e.Handled = true; };
            // Asynchronous continuations keep the awaiting code from running inline inside the
            // WebView event handler.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            // A dead browser process never raises NavigationCompleted.
            core.ProcessFailed += (_, _) => loaded.TrySetResult(false);
            core.Navigate(page);
            // Gives up on timeout or on an unsuccessful load; TrySetResult means only the first
            // signal counts.
            if (await Task.WhenAny(loaded.Task, Task.Delay(PageSnapshotRules.LoadLimit)) != loaded.Task
                || !await loaded.Task) return null;
            await Task.Delay(PageSnapshotRules.Settle);
            // Phone locks its own width, so it goes straight to the content box.
            if (!shape.IsPhone)
            {
                // Tests whether the content fits the viewport within one pixel. If it does, the
                // whole control is captured, and when zoomed, width rescales the result to full
                // size.
                if (await EvalAsync<bool?>(core, "(function(){var d=document.documentElement;return d.scrollHeight<=Math.min(d.clientHeight,innerHeight)+1&&d.scrollWidth<=d.clientWidth+1})()") is true)
                    return await CaptureAsync(web, new(0, 0, web.Width, web.Height),
                        zoom == 1 ? null : width);
                // If the content does not fit at zoomed size, the layout is retried at full size
                // before cropping.
                if (zoom != 1)
                {
                    web.Width = width; web.Height = height;
                    await Task.Delay(PageSnapshotRules.Repaint);
                    if (await EvalAsync<bool?>(core, "(function(){var d=document.documentElement;return d.scrollHeight<=Math.min(d.clientHeight,innerHeight)+1&&d.scrollWidth<=d.clientWidth+1})()") is true)
                        return await CaptureAsync(web, new(0, 0, web.Width, web.Height));
                }
                // Frame: skip sizing, capture the box the resize handle left.
                if (shape.IsFrame)
                {
                    // A frame is resized to the box it was left at, and cropping then proceeds at
                    // that size.
                    var (resizedWidth, resizedHeight) = shape.FrameAsBox.Size;
                    web.Width = resizedWidth; web.Height = resizedHeight;
                    await Task.Delay(PageSnapshotRules.Repaint);
                }
            }
            // Returns [viewportWidth, left, top, width, height] in document coordinates. The first
            // svg, canvas, img or table of at least 160×100 wins, padded by 8. Otherwise the box
            // is the union of visible elements that carry text, have a non-page fill, or are media
            // or form controls, skipping fills that cover the viewport. If that box is taller than
            // 1.25 times its width, its height is capped at 260; for example, a 400×600 box
            // becomes 400×260. An empty page yields a top strip of at most 260.
            var raw = await EvalAsync<double[]>(core,
                "(function(){var d=document.documentElement,h=Math.ceil(d.scrollHeight),w=d.clientWidth,y=window.scrollY;" +
                // A canvas/SVG/chart is drawn in intrinsic pixels, which the clip only cuts.
                "var els=document.querySelectorAll('svg,canvas,img,table');" +
                "for(var i=0;i<els.length;i++){var r=els[i].getBoundingClientRect();" +
                "if(r.width>=160&&r.height>=100)return [w,Math.max(0,r.left-8),Math.max(0,r.top+y-8),Math.min(w,r.width+16),r.height+16]}" +
                // Content box, not the light/dark background body binds to.
                "var bg=[getComputedStyle(d).backgroundColor,getComputedStyle(document.body).backgroundColor];" +
                "var L=1e9,T=1e9,R=-1,B=-1,all=document.body.querySelectorAll('*');" +
                "for(var j=0;j<all.length;j++){var e=all[j],s=getComputedStyle(e);" +
                "if(s.visibility==='hidden'||+s.opacity===0)continue;" +
                "var q=e.getBoundingClientRect();if(q.width<1||q.height<1)continue;" +
                "var text=false;for(var c=e.firstChild;c;c=c.nextSibling)if(c.nodeType===3&&c.nodeValue.trim()){text=true;break}" +
                "var fill=s.backgroundImage!=='none'||(!/rgba\\(.*, 0\\)$|transparent/.test(s.backgroundColor)&&bg.indexOf(s.backgroundColor)<0);" +
                "if(!text&&!fill&&!/^(IMG|SVG|CANVAS|VIDEO|INPUT|BUTTON|SELECT|TEXTAREA)$/i.test(e.tagName))continue;" +
                "if(fill&&!text&&q.width>=w-1&&q.height>=d.clientHeight-1)continue;" +
                "L=Math.min(L,q.left);T=Math.min(T,q.top+y);R=Math.max(R,q.right);B=Math.max(B,q.bottom+y)}" +
                "if(R<0)return [w,0,0,w,Math.min(h,260)];" +
                "L=Math.max(0,L-8);T=Math.max(0,T-8);R=Math.min(w,R+8);B=Math.min(h,B+8);" +
                "return [w,L,T,R-L,(B-T)<=(R-L)*1.25?B-T:Math.min(B-T,260)]})()");
            // CaptureRect validates the script result against the control width; a null or empty
            // result ends the draw with null.
            if (!(PageSnapshotRules.CaptureRect(raw ?? Array.Empty<double>(), web.Width) is { } crop)) return null;
            // Grows the control 20 past the crop's bottom edge so the region is actually rendered
            // before capture.
            if (crop.MaxY > web.Height) { web.Height = crop.MaxY + 20; await Task.Delay(PageSnapshotRules.Repaint); }
            return await CaptureAsync(web, crop);
        }
        catch (Exception e) { AppLog.Note("page-cards", "page picture failed: " + e.GetType().Name); return null; }
        finally { host.Children.Remove(web); try { web.Close(); } catch (Exception) { } }
    }

    static async Task<PagePicture?> CaptureAsync(WebView2 web, PageRect rect, double? width = null)
    {
        var s = new Scratch { scale = 1 };
        using var stream = new InMemoryRandomAccessStream();
        await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Device pixels per DIP; a 1200-pixel capture of an 800-wide control gives 1.5.
        s.scale = (double)decoder.PixelWidth / Math.Max(1, web.Width);
        // Clamps the origin inside the image, and the size to at least one pixel and no further
        // than the image edge.
        var bounds = new BitmapBounds { X = Math.Min(DevicePixels(rect.X, ref s), decoder.PixelWidth - 1),
            Y = Math.Min(DevicePixels(rect.Y, ref s), decoder.PixelHeight - 1) };
        bounds.Width = Math.Max(1u, Math.Min(DevicePixels(rect.Width, ref s), decoder.PixelWidth - bounds.X));
        bounds.Height = Math.Max(1u, Math.Min(DevicePixels(rect.Height, ref s), decoder.PixelHeight - bounds.Y));
        var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            new BitmapTransform { Bounds = bounds }, ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var pixels = new PagePixels((int)bounds.Width, (int)bounds.Height, data.DetachPixelData());
        // Converts the pixel size back to DIPs and applies the width ratio. For example, 600 px at
        // scale 1.5 gives 400 DIPs, and with width 800 on a 400-wide control the display width
        // becomes 800.
        var factor = width is { } wide ? wide / web.Width : 1;
        var dw = bounds.Width / s.scale * factor;
        var dh = bounds.Height / s.scale * factor;
        return new PagePicture(pixels, dw, dh);
    }

    static async Task<T?> EvalAsync<T>(CoreWebView2 core, string script)
    {
        // ExecuteScriptAsync returns JSON text; any script or deserialization failure yields
        // default, which is null for the types used here.
        try { return JsonSerializer.Deserialize<T>(await core.ExecuteScriptAsync(script)); }
        catch (Exception) { return default; }
    }
}
