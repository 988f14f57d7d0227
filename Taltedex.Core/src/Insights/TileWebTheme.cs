/*
 * Builds the CSS and JavaScript a host injects into tile web pages, and reads what comes back. A
 * TileThemePalette feeds PreludeCss. Its text is reused by PreludeScript for first load, by
 * ApplyThemeScript to repaint a page that is already running, and by ThemeKey to tell palettes
 * apart. All three also pass the palette's page colour through GroundJs to the legibility pass.
 * NeedsReloadAfterThemeApply reads the reply to ApplyThemeScript, so those two are used as a pair.
 * ExtractPagePath and FirstLine work on agent reply text and share no state.
 */
using System.Text.RegularExpressions;
using Taltedex.Core.Settings;

namespace Taltedex.Core.Insights;

/// <summary>Theming and host scripts for web page tiles: the palette, its stylesheet, and the prelude injected into each tile's WebView2.</summary>
public static partial class TileWebTheme
{
    /// <summary>How long an accepted prompt keeps its tile live.</summary>
    public static readonly TimeSpan ReplyGrace = TimeSpan.FromSeconds(12);

    /// <summary>Seconds after acceptance at which the tile is checked again during the grace.</summary>
    public static readonly int[] ReplyGraceDelaysSeconds = [1, 3, 6, 12];

    /// <summary>
    /// Checks up to 6000 non-blank text parents and form fields. It composites ancestor backgrounds
    /// down to the ground, skipping a translucent layer over a background image, and measures the
    /// WCAG contrast of the composited ink. Where that is too low, it steps HSL lightness toward
    /// white or black, up to 40 times. Each override is logged and undone before the next run,
    /// except ones the page has since changed. Reruns follow a MutationObserver and are spaced at
    /// 25 times the last run's cost, clamped to 200-5000 ms, so a 20 ms run waits 500 ms.
    /// takeRecords drops mutations caused by its own writes.
    /// </summary>
    private const string LegibilitySource = """
        (function(){
        var GROUND=__GROUND__,FLOOR=3,GOAL=4.5,MOST=6000,SKIP=/^(script|style|noscript|template|textarea|option|title|desc|metadata)$/i;
        var EDGES=['border-top-color','border-right-color','border-bottom-color','border-left-color','outline-color'];
        var mine=[],memo={},timer=0,last=0,gap=200,watch=null;
        var cv=document.createElement('canvas');cv.width=cv.height=1;var cx=cv.getContext('2d',{willReadFrequently:true});
        function rgba(c){var v=memo[c];if(v)return v;cx.clearRect(0,0,1,1);cx.fillStyle='#010203';cx.fillStyle=c;
          if(cx.fillStyle==='#010203'&&!/^(#010203|rgb\(1, ?2, ?3\))$/i.test(c))return memo[c]=[0,0,0,0];
          cx.fillRect(0,0,1,1);var d=cx.getImageData(0,0,1,1).data;return memo[c]=[d[0],d[1],d[2],d[3]/255]}
        function over(t,u){var a=t[3];return [t[0]*a+u[0]*(1-a),t[1]*a+u[1]*(1-a),t[2]*a+u[2]*(1-a),1]}
        function lum(c){function f(v){v/=255;return v<=0.03928?v/12.92:Math.pow((v+0.055)/1.055,2.4)}
          return 0.2126*f(c[0])+0.7152*f(c[1])+0.0722*f(c[2])}
        function ratio(a,b){var x=lum(a),y=lum(b);return (Math.max(x,y)+0.05)/(Math.min(x,y)+0.05)}
        function css(c){return 'rgb('+Math.round(c[0])+','+Math.round(c[1])+','+Math.round(c[2])+')'}
        function hsl(c){var r=c[0]/255,g=c[1]/255,b=c[2]/255,mx=Math.max(r,g,b),mn=Math.min(r,g,b),l=(mx+mn)/2,d=mx-mn,h=0,s=0;
          if(d>0){s=d/(1-Math.abs(2*l-1));h=mx===r?((g-b)/d)%6:mx===g?(b-r)/d+2:(r-g)/d+4;h*=60;if(h<0)h+=360}return [h,Math.min(1,s),l]}
        function rgb(h,s,l){var c=(1-Math.abs(2*l-1))*s,x=c*(1-Math.abs((h/60)%2-1)),m=l-c/2,
          v=h<60?[c,x,0]:h<120?[x,c,0]:h<180?[0,c,x]:h<240?[0,x,c]:h<300?[x,0,c]:[c,0,x];return [(v[0]+m)*255,(v[1]+m)*255,(v[2]+m)*255]}
        function lift(ink,back,goal){var up=ratio([255,255,255],back)>=ratio([0,0,0],back),k=hsl(ink),c=ink;
          for(var i=1;i<=40&&ratio(c,back)<goal;i++)c=rgb(k[0],k[1],up?k[2]+(1-k[2])*i/40:k[2]*(1-i/40));return c}
        function goal(ink,back){if(back!==GROUND)return GOAL;
          var made=lum(back)<0.18?[255,255,255,1]:[28,28,30,1];
          return Math.max(GOAL,Math.min(ratio(over(ink,made),made),hsl(ink)[1]>0.2?7:16))}
        function ground(el,seen){
          if(!el||el.nodeType!==1)return GROUND;
          if(seen.has(el))return seen.get(el);
          var cs=getComputedStyle(el),layer=rgba(cs.backgroundColor),image=cs.backgroundImage,out;
          if(image&&image!=='none'&&/url\(/.test(image)&&layer[3]<0.999){seen.set(el,null);return null}
          if(layer[3]>=0.999)out=layer;
          else{var under=ground(el.parentElement,seen);out=under===null?null:(layer[3]>0?over(layer,under):under)}
          seen.set(el,out);return out}
        function set(el,p,v){var s=el.style,was=s.getPropertyValue(p),pri=s.getPropertyPriority(p);s.setProperty(p,v,'important');
          mine.push([el,p,was,pri,s.getPropertyValue(p)])}
        function undo(){for(var i=mine.length-1;i>=0;i--){var m=mine[i],s=m[0].style;
          if(s.getPropertyValue(m[1])!==m[4]||s.getPropertyPriority(m[1])!=='important')continue;
          if(m[2])s.setProperty(m[1],m[2],m[3]);else s.removeProperty(m[1])}mine=[]}
        function need(cs,back){if(back!==GROUND||lum(GROUND)>=0.18)return FLOOR;var px=parseFloat(cs.fontSize),w=parseInt(cs.fontWeight,10)||400;
          return px>=24||(px>=18.66&&w>=700)?FLOOR:GOAL}
        function check(el,seen){
          if(typeof SVGElement!=='undefined'&&el instanceof SVGElement)return;
          var cs=getComputedStyle(el);if(cs.display==='none'||cs.visibility==='hidden')return;
          if(cs.webkitBackgroundClip==='text'||cs.backgroundClip==='text')return;
          var tf=cs.webkitTextFillColor,prop=tf&&tf!==cs.color?'-webkit-text-fill-color':'color',raw=prop==='color'?cs.color:tf;
          var back=ground(el,seen);if(back===null||!raw||raw==='none'||/url\(/.test(raw))return;
          var ink=rgba(raw);if(ink[3]<0.1)return;
          var laid=over(ink,back),had=ratio(laid,back);if(had>=need(cs,back))return;
          var to=css(lift(laid,back,had<FLOOR?goal(ink,back):GOAL));set(el,prop,to);
          if(prop==='color')EDGES.forEach(function(p){if(cs.getPropertyValue(p)===raw)set(el,p,to)})}
        function run(){
          clearTimeout(timer);timer=0;if(!document.body)return;
          var t0=performance.now();undo();
          var seen=new Map(),done=new Set(),n=0,walk=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT),node;
          while((node=walk.nextNode())&&n<MOST){var el=node.parentElement;
            if(!el||done.has(el)||!/\S/.test(node.nodeValue)||SKIP.test(el.tagName))continue;
            done.add(el);n++;check(el,seen)}
          document.querySelectorAll('input,textarea,select').forEach(function(el){if(n++<MOST)check(el,seen)});
          if(watch)watch.takeRecords();
          gap=Math.max(200,Math.min(5000,(performance.now()-t0)*25));last=Date.now()}
        function soon(){var wait=last+gap-Date.now();clearTimeout(timer);if(wait<=0)run();else timer=setTimeout(run,wait)}
        function start(){run();if(watch||!document.body)return;watch=new MutationObserver(soon);
          watch.observe(document.documentElement,{subtree:true,childList:true,characterData:true,attributes:true,
            attributeFilter:['class','style','hidden','open']})}
        if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',start);else start();
        window.addEventListener('load',run);
        window.__hqLegible={run:run,setGround:function(g){GROUND=g;memo={};run()},count:function(){return mine.length},wait:function(){return gap}};
        })();
        """;

    /// <summary>The light or dark palette painted into tile WebView2s; the desktop look takes its own corner radius.</summary>
    public static TileThemePalette DefaultPalette(bool dark, bool desktopLook = false, int desktopRadius = 4) => dark
        ? new(new(1, 1, 1, 1), new(0xEB / 255.0, 0xEB / 255.0, 0xF5 / 255.0, 0.6), new(0x0A / 255.0, 0x84 / 255.0, 1, 1),
              new(0x54 / 255.0, 0x54 / 255.0, 0x58 / 255.0, 0.65), new(0x2C / 255.0, 0x2C / 255.0, 0x2E / 255.0, 1),
              new(0x1C / 255.0, 0x1C / 255.0, 0x1E / 255.0, 1), true,
              desktopLook ? desktopRadius : 16)
        : new(new(0, 0, 0, 1),
              new(0x3C / 255.0, 0x3C / 255.0, 0x43 / 255.0, 0.6), new(0, 0x7A / 255.0, 1, 1),
              new(0x3C / 255.0, 0x3C / 255.0, 0x43 / 255.0, 0.29), new(1, 1, 1, 1),
              new(0xF2 / 255.0, 0xF2 / 255.0, 0xF7 / 255.0, 1), false,
              desktopLook ? desktopRadius : 16);

    /// <summary>A colour as a CSS <c>rgba()</c> value.</summary>
    public static string CssColor(Rgba c) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"rgba({Rgba.Byte(c.R)},{Rgba.Byte(c.G)},{Rgba.Byte(c.B)},{c.A:0.000})");

    /// <summary>The page colour as the opaque JavaScript array the legibility pass measures against.</summary>
    public static string GroundJs(Rgba page) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[{Rgba.Byte(page.R)},{Rgba.Byte(page.G)},{Rgba.Byte(page.B)},1]");

    /// <summary>CSS custom properties for the palette, a <c>color-scheme</c>, and light base styles for tile pages.</summary>
    public static string PreludeCss(TileThemePalette p) =>
        $":root{{--foreground:{CssColor(p.Label)};--muted-foreground:{CssColor(p.Label2)};" +
        $"--accent:{CssColor(p.Tint)};--border:{CssColor(p.Separator)};--card:{CssColor(p.Card)};" +
        $"--hq-radius:{p.Radius}px;color-scheme:{(p.Dark ? "dark" : "light")};color:var(--foreground);accent-color:var(--accent);" +
        "font-family:'Segoe UI Variable','Segoe UI',system-ui,sans-serif;-webkit-text-size-adjust:100%}" +
        ":where(html,body){margin:0;padding:0;background:transparent}" +
        ":where(body){padding:12px 16px;box-sizing:border-box;overflow-wrap:break-word}" +
        ":where(img,svg,canvas,video){max-width:100%}:where(svg[viewBox]){height:auto}" +
        ":where(input,select,textarea,button){font:inherit;color:inherit}" +
        ":where(label:has(>input[type=checkbox],>input[type=radio])){display:inline-flex;align-items:baseline;gap:.4em}" +
        ":where(a){color:var(--accent)}:where(pre){white-space:pre-wrap}" +
        ":where(hr){border:0;border-top:1px solid var(--border)}:where(iframe){max-width:100%;border:0}";

    /// <summary>A short key for a palette, hashed from its stylesheet and ground, so two palettes can be told apart.</summary>
    public static string ThemeKey(TileThemePalette p)
    {
        // The dark flag, the whole stylesheet and the ground all feed the key, so changing any
        // colour, the radius or the scheme gives a different key.
        var text = (p.Dark ? "d|" : "l|") + PreludeCss(p) + "|" + GroundJs(p.Page);
        // FNV-1a style 64-bit hash: each UTF-8 byte is XORed in, then the value is multiplied by
        // the prime, wrapping silently in ulong arithmetic under the default unchecked context.
        var hash = 0xcbf29ce484222325UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(text)) { hash ^= b; hash *= 1099511628211UL; }
        // Sixteen zero-padded hex digits follow a d- or l- prefix, so the scheme can be read from
        // the key alone.
        return (p.Dark ? "d-" : "l-") + hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Escapes text to ride inside a JavaScript template literal.</summary>
    public static string EscapeJsTemplate(string text) =>
        text.Replace(@"\", @"\\").Replace("`", @"\`").Replace("$", @"\$");

    /// <summary>Repaints a running tile with the palette through the prelude's <c>__hqApplyTheme</c> hook, or answers <c>'reload'</c> where the hook is missing.</summary>
    public static string ApplyThemeScript(TileThemePalette p)
    {
        // Escaping stops backslashes, backticks and dollar signs in the stylesheet from closing or
        // interpolating the template literal it is spliced into.
        var css = EscapeJsTemplate(PreludeCss(p));
        var dark = p.Dark ? "true" : "false";
        var ground = GroundJs(p.Page);
        // The expression's value is the script's result: the hook's boolean where the prelude
        // installed it, otherwise the string 'reload'.
        return "typeof window.__hqApplyTheme==='function'?window.__hqApplyTheme(`" + css + "`," + dark + "," + ground + "):'reload'";
    }

    /// <summary>Reads <see cref="ApplyThemeScript"/>'s raw JSON reply: <see langword="true"/> where the page must reload - it draws its own scheme, has no hook yet, or gave no answer.</summary>
    public static bool NeedsReloadAfterThemeApply(string scriptResult)
    {
        // An empty reply means the script gave no value, and that is treated as needing a reload.
        if (string.IsNullOrWhiteSpace(scriptResult)) return true;
        var text = scriptResult.Trim();
        // JSON true is the hook reporting a page that paints its own colours, the quoted reload
        // string is a missing hook, and null is no answer. A reply of false, or anything else,
        // keeps the page as it is.
        return text == "true" || text == "\"reload\"" || text == "null";
    }

    /// <summary>The script injected into a tile page: the theme stylesheet, the send bridge where the tile talks, SVG fitting, scheme detection with the <c>__hqApplyTheme</c> hook, the legibility pass and, inside a tile, its click handling.</summary>
    public static string PreludeScript(TileThemePalette p, bool talks, bool inTile)
    {
        // The stylesheet is escaped once here and written into the style element through a
        // template literal.
        var css = EscapeJsTemplate(PreludeCss(p));
        var dark = p.Dark ? "true" : "false";
        // When the tile talks, each send gets a rising id and parks its resolver until the host
        // calls __taltedexAck with that id. A failed postMessage resolves at once with undelivered.
        // Clicks on data-taltedex-send elements are caught in the capture phase and
        // default-prevented, which also stops the in-tile open handler from firing. When it
        // doesn't talk, send always resolves undelivered.
        var posts = talks
            ? "var n=0,w={};window.__taltedexAck=function(id,r){var f=w[id];delete w[id];if(f)f(r)};window.taltedex={send:function(p){return new Promise(function(res){var id=++n;w[id]=res;try{window.chrome.webview.postMessage({id:id,prompt:String(p)})}catch(e){delete w[id];res({ok:false,error:'undelivered'})}})}};document.addEventListener('click',function(e){var t=e.target&&e.target.closest&&e.target.closest('[data-taltedex-send]');if(t){e.preventDefault();window.taltedex.send(t.getAttribute('data-taltedex-send'))}},true);"
            : "window.taltedex={send:function(){return Promise.resolve({ok:false,error:'undelivered'})}};";
        // scheme() reads the body's background, falling back to the html element's when it is
        // missing or under half opaque, and weights it 0.299/0.587/0.114; color() components run
        // 0-1, hence the 255 scale. When the page's lightness contradicts the palette, it
        // overrides --foreground and --muted-foreground to contrast with the page. schemeOwned
        // lets the next call remove those overrides first. __hqApplyTheme swaps the stylesheet
        // text and resets the legibility ground, then reruns both on the next frame. It returns
        // true when a canvas, or an inline script reading the scheme or palette variables,
        // suggests the page paints itself.
        var tail = "var dark=" + dark + ",schemeOwned=false;function scheme(){var r=document.documentElement.style;if(schemeOwned){r.colorScheme='';r.removeProperty('--foreground');r.removeProperty('--muted-foreground');schemeOwned=false}var c=getComputedStyle(document.body).backgroundColor,m=c&&c.match(/[\\d.]+/g);if(!m||m.length<3||(m.length>3&&+m[3]<0.5)){c=getComputedStyle(document.documentElement).backgroundColor;m=c&&c.match(/[\\d.]+/g)}if(m&&m.length>=3&&!(m.length>3&&+m[3]<0.5)){var k=/^color\\(/.test(c)?255:1,l=(0.299*m[0]+0.587*m[1]+0.114*m[2])*k/255;var light=l>0.5;r.colorScheme=light?'light':'dark';if(light===dark){r.setProperty('--foreground',light?'#1c1c1e':'#f2f2f7');r.setProperty('--muted-foreground',light?'rgba(60,60,67,0.75)':'rgba(235,235,245,0.7)')}schemeOwned=true}}window.__hqApplyTheme=function(css,isDark,ground){dark=!!isDark;var st=s||document.getElementById('__hq-theme');if(st)st.textContent=css;if(document.body)scheme();if(window.__hqLegible&&window.__hqLegible.setGround)window.__hqLegible.setGround(ground);requestAnimationFrame(function(){if(document.body)scheme();if(window.__hqLegible)window.__hqLegible.run()});if(document.querySelector('canvas'))return true;var re=/prefers-color-scheme|getComputedStyle|--foreground|--card|--accent|--muted-foreground|--border/;for(var i=0;i<document.scripts.length;i++){if(re.test(document.scripts[i].textContent||''))return true}return false};document.addEventListener('DOMContentLoaded',function(){fit();scheme();if(document.body)new MutationObserver(fit).observe(document.body,{subtree:true,childList:true,attributes:true,attributeFilter:['width','height']})});})();";
        // The viewport meta and the theme style come first, the style prepended so the page's own
        // sheets follow it. Then come the send bridge, fit and the tail, and the tail closes this
        // outer function. The legibility pass and the tile part run as separate functions after
        // it. fit adds a viewBox to an attribute-sized SVG that has none when it is wider than the
        // viewport less 8 px. For example, a 600 by 300 SVG in a 400 px viewport gets viewBox 0 0
        // 600 300 and scales to full width.
        var doc = "(function(){" +
            // A device-width viewport unless the page brings its own.
            "var m=document.querySelector('meta[name=viewport]');if(!m){m=document.createElement('meta');m.name='viewport';m.content='width=device-width,initial-scale=1';(document.head||document.documentElement).appendChild(m)}" +
            "var s=document.createElement('style');s.id='__hq-theme';s.textContent=`" + css + "`;(document.head||document.documentElement).prepend(s);" +
            posts +
            "function fit(){var vw=document.documentElement.clientWidth;document.querySelectorAll('svg[width][height]:not([viewBox])')" +
            ".forEach(function(g){var w=parseFloat(g.getAttribute('width')),h=parseFloat(g.getAttribute('height'));" +
            "if(w>0&&h>0&&w>vw-8){g.setAttribute('viewBox','0 0 '+w+' '+h);g.setAttribute('preserveAspectRatio','xMinYMin meet');" +
            "g.style.width='100%';g.style.height='auto'}})}" + tail +
            LegibilityScript(p.Page) +
            (inTile ? "(function(){var s=document.createElement('style');" +
                "s.textContent=':where(html,body){user-select:none;overflow:hidden}';" +
                "(document.head||document.documentElement).appendChild(s);" +
                "function post(m){try{window.chrome.webview.postMessage(m)}catch(e){}}" +
                "window.taltedex=window.taltedex||{};window.taltedex.refresh=function(){post({refresh:true})};" +
                // A click on nothing pressable asks the host to open.
                "function pressable(t){for(var e=t;e&&e.nodeType===1;e=e.parentElement){if(e.matches('a[href],button,input,select,textarea,label,summary,details,[data-taltedex-send],[onclick],[role=button],[data-hq-tap]'))return true;if(getComputedStyle(e).cursor==='pointer')return true}return false}" +
                "document.addEventListener('click',function(e){if(e.defaultPrevented||pressable(e.target))return;post({open:true})},false);})();" : "");
        // Inside a tile, selection and scrolling are off and taltedex.refresh posts refresh. A click
        // reaches the host as open only if it arrives unprevented in the bubble phase and lands on
        // nothing pressable. Pressable is judged by tag, role, handler attributes or a pointer
        // cursor on the element or any ancestor.
        return doc;
    }

    /// <summary>The pass that lifts text colours too faint against their ground, with the page colour as the default ground.</summary>
    public static string LegibilityScript(Rgba page) =>
        LegibilitySource.Replace("__GROUND__", GroundJs(page), StringComparison.Ordinal);

    /// <summary>Pulls the last saved-page path out of a reply, or <see langword="null"/>.</summary>
    public static string? ExtractPagePath(string? text)
    {
        // Null or blank text has no path.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // The most recent wins.
        var mediaMatches = MediaHtmlRx().Matches(text);
        // A MEDIA: tag outranks any bare path, and within either kind the last match wins: 'saved
        // /a/x.html, then MEDIA: ~/b/y.htm' gives ~/b/y.htm.
        if (mediaMatches.Count > 0) return mediaMatches[mediaMatches.Count - 1].Groups[1].Value.Trim();

        // A bare path must start at the beginning of the text or after whitespace, a backtick, a
        // parenthesis or a quote, so a path that follows a scheme's colon is not taken.
        var bare = BareHtmlRx().Matches(text);
        // The lookahead leaves trailing punctuation out: '(see /tmp/r.html).' yields /tmp/r.html.
        return bare.Count > 0 ? bare[bare.Count - 1].Groups[1].Value.Trim() : null;
    }

    /// <summary>The first line of a problem, shortened and ending in punctuation.</summary>
    public static string FirstLine(string? problem)
    {
        if (string.IsNullOrWhiteSpace(problem)) return "";
        // RemoveEmptyEntries skips leading blank lines, but a first line of only spaces still wins
        // and trims to empty.
        var line = problem.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                          .FirstOrDefault()?.Trim() ?? "";
        if (line.Length == 0) return "";
        // A line over 160 characters keeps 159 plus an ellipsis, so the result is at most 160 long
        // and already ends in punctuation.
        var shown = line.Length > 160 ? line[..159] + "…" : line;
        // A full stop is added unless the line ends in . ! ? or an ellipsis: 'Disk full' becomes
        // 'Disk full.'.
        return ".!?…".Contains(shown[^1]) ? shown : shown + ".";
    }

    /// <summary>
    /// The path starts with / or ~/, may be wrapped in backticks, ends in .htm or .html in any
    /// case, and must be followed by whitespace or the end.
    /// </summary>
    [GeneratedRegex(@"MEDIA:\s*`?((?:/|~/)[^\s`""'<>]+?\.html?)`?(?=\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex MediaHtmlRx();

    /// <summary>
    /// The lazy body stops at the first .htm or .html that the closing lookahead accepts.
    /// </summary>
    [GeneratedRegex(@"(?:^|[\s`(""'])((?:/|~/)[^\s`""'<>()]+?\.html?)(?=[\s`)""'.,:;]|$)", RegexOptions.IgnoreCase)]
    private static partial Regex BareHtmlRx();
}
