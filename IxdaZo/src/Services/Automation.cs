/*
 * Drives a hidden screenshot walk that runs only when HQW_AUTOMATION names a JSON plan file.
 * RunAsync checks the plan and signs in to the app or to each extra account. It then opens pages
 * and runs registered or named walks, saving numbered PNG captures and a timestamped log. Captures
 * go through SaveAsync, which renders an element and, unless a quiet probe is supplied, composites
 * open popups onto it. Popups get an opaque backdrop so translucent flyouts still show up in the
 * capture. The Walks, NamedWalks and BoundWalks registries must be filled before RunAsync reaches
 * them.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core;
using Taltedex.Core.Net;
using Taltedex.Core.Notifications;
using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using IxdaZo;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace IxdaZo.Services;


/// <summary>
/// Hidden verification, off unless launched with the environment request set. Requests arrive
/// by plan file.
/// </summary>
public static class Automation
{
    /// <summary>The element to capture instead of the window content.</summary>
    public static UIElement ShotOf { get; set; }

    /// <summary>
    /// Created lazily by ShotBackground and then only recoloured, so any element holding this brush
    /// follows theme changes.
    /// </summary>
    private static SolidColorBrush _shotGround;

    /// <summary>The capture background: the platform background under high contrast, otherwise the theme's shot ground.</summary>
    public static Brush ShotBackground()
    {
        // Under high contrast the shared resource brush is returned on every call and the cached
        // brush is neither created nor repainted.
        if (ThemeService.SystemHighContrast) return (Brush)Application.Current.Resources["SolidBackgroundFillColorBaseBrush"];
        // One stable instance, repainted in place.
        if (_shotGround is null)
        {
            // The brush is assigned before painting because PaintShotGround does nothing while the
            // field is null.
            _shotGround = new SolidColorBrush();
            PaintShotGround(ThemeService.Dark);
        }
        return _shotGround;
    }

    /// <summary>Repaint the stable ShotGround instance for the given theme.</summary>
    public static void PaintShotGround(bool dark)
    {
        // A theme change before the first ShotBackground call is skipped; the later first call
        // paints with the theme current at that point.
        if (_shotGround is null) return;
        _shotGround.Color = ThemeService.ToColor(ThemeKeys.ShotGround(dark));
    }

    /// <summary>
    /// Any non-empty value turns automation on; the same value is read later as the plan file path.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("HQW_AUTOMATION") is { Length: > 0 };
    /// <summary>True when only the app-owned proof route may run.</summary>
    public static bool AppOnly => Enabled && Environment.GetEnvironmentVariable("HQW_APP_PROOF") == "1";
    /// <summary>
    /// Built once at type initialisation from the process environment; RunAsync treats a null
    /// result as an unauthorised runner outside app-only mode.
    /// </summary>
    internal static DesktopProof Desktop { get; } = DesktopProof.ForRunner(Environment.GetEnvironmentVariable, OperatingSystem.IsWindows());

    public static async Task RunAsync(MainWindow window)
    {
        // Default capture folder beside the app binaries; a valid plan replaces it before the
        // first shot is taken.
        string shots = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "shots"));
        // Stays null until a folder is known, and the finally block writes automation.log only
        // when it is set, so early exits leave no log file.
        string logDirectory = null;
        bool planReady = false;
        var log = new List<string>();
        int step = 0;

        void Log(string s)
        {
            // Entries are buffered in memory and written out together at the end; each one is also
            // sent to AppLog straight away.
            log.Add($"{DateTimeOffset.Now:HH:mm:ss.fff} {s}");
            AppLog.Note("automation", s);
        }

        Task Shot(string name) => ShotAsync(name, null);

        async Task ShotAsync(string name, ToastQuietProbe quiet)
        {
            // The lifetime is checked before and after the settle delay so a window closed during
            // the wait ends the walk instead of capturing.
            window.Lifetime.RequireOpen(null);
            await Settle();
            window.Lifetime.RequireOpen(null);
            quiet?.RecheckChat();
            // The counter goes up before formatting, so the first capture is 01-sign-in.png; past
            // 99 the prefix grows to three digits.
            string file = Path.Combine(shots, $"{++step:00}-{name}.png");
            try
            {
                // Plain shots capture ShotOf when it is set, but probe-bound shots always capture
                // the window content.
                if (quiet is null) await SaveAsync(ShotOf ?? window.Content, file);
                else await SaveAsync(window.Content, file, quiet);
                Log("shot " + file);
            }
            catch (Exception exception) when (quiet is null)
            {
                // Only plain shots swallow a capture error; with a quiet probe the exception
                // reaches the walk's caller.
                Log($"shot {name} failed: {exception.Message}");
            }
            window.Lifetime.RequireOpen(null);
        }

        try
        {
            bool quietPush = Environment.GetEnvironmentVariable("HQW_QUIET_PUSH") != null;
            // Because && binds tighter than ||, the runner check applies when quiet push is
            // requested or when a non-app-only run has no desktop proof.
            if (quietPush || !AppOnly && Desktop is null)
                ToastQuietProbe.RequireRunner(OperatingSystem.IsWindows(), Environment.GetEnvironmentVariable);
            if (!AppOnly && Desktop is null)
            {
                // No log folder is set yet, so this line reaches AppLog only and no automation.log
                // is written.
                Log("walk toasts: toast-quiet-stop/v1 phase=runner gap=runner-not-authorized");
                return;
            }
            // With quiet push, the default shot folder receives the log even when the plan later
            // fails to load.
            if (quietPush) logDirectory = shots;
            JsonNode cfg;
            try
            {
                string requestFile = Environment.GetEnvironmentVariable("HQW_AUTOMATION");
                cfg = JsonNode.Parse(await File.ReadAllTextAsync(requestFile));
            }
            catch (Exception exception) when (!AppOnly && exception is not OutOfMemoryException)
            {
                throw QuietWalkStopped.UnreadablePlan();
            }
            window.Lifetime.RequireOpen(null);
            var dispatch = new ReplyWalkDispatch(cfg, NamedWalks, BoundWalks);
            // Quiet push always forces the reply plan and uniqueness checks; otherwise they are
            // skipped only for an app-only run or a contrast pass.
            if (quietPush || !AppOnly && !ReplyWalkDispatch.IsContrastPass(cfg))
            {
                ReplyQuietReadback.RequirePlan(cfg);
                dispatch.RequireUnique();
            }
            // Only a literal JSON true counts; a string "true" or a missing key leaves gateway
            // false.
            bool gateway = J.Get(cfg, "extrasOnly")?.GetValueKind() == JsonValueKind.True;
            if (AppOnly && !gateway) throw new InvalidOperationException("app-only proof requires extrasOnly");
            if (AppOnly && !AppProofPlan.Accepts(cfg["extras"])) throw new InvalidOperationException("app-only proof requires the named loopback fixture walks");
            // A non-app-only plan needs either extrasOnly or the fixed loopback url, plus an
            // extras array whose every url passes FixtureAddress. A missing extras array fails,
            // while an empty one passes.
            if (!AppOnly && !((gateway || J.Str(cfg, "url") == "http://127.0.0.1:9711")
                && cfg["extras"] is JsonArray navExtras && !navExtras.Any(extra => !FixtureAddress(J.Str(extra, "url")))))
                throw new InvalidOperationException("expected loopback fixture receipts");
            // The plan may name its own capture folder; otherwise captures go under the app data
            // root.
            shots = J.Str(cfg, "shots") ?? Path.Combine(AppPaths.Root, "shots");
            Directory.CreateDirectory(shots);
            logDirectory = shots;
            // After this point failures are logged with their exception and a failure shot,
            // instead of the generic plan rejection below.
            planReady = true;
            window.ShowSignIn();
            // Polls up to 10 seconds for the root screen before the first capture.
            await Until(window.Lifetime, () => window.RootScreenLoaded, 10);
            await Shot("sign-in");
            window.Lifetime.RequireOpen(null);
            if (gateway)
            {
                Log("extras only");
            }
            else
            {
                var session = await AppState.SignIn.PasswordAsync(GatewayAddress.FromTyped(J.Str(cfg, "url")), J.Str(cfg, "username"), J.Str(cfg, "password"), window.Lifetime.StopToken);
                window.Lifetime.RequireOpen(session);
                AppState.Adopt(session);
                window.Lifetime.RequireOpen(null);
                window.ShowShell();
                // The chat must be loaded and show at least one message within 40 seconds, or
                // Until throws a TimeoutException.
                await Until(window.Lifetime, () => ChatPage.Current?.IsLoaded == true && ChatPage.Current.MessageCount > 0, 40);
                Log("chat open");
                await Shot("chat");
                window.Lifetime.RequireOpen(null);
                if (J.Str(cfg, "message") is { } message && ChatPage.Current is { } chat)
                {
                    chat.AutomationSend(message);
                    // Waits first for the send to make the page busy and then for it to go idle,
                    // so the capture shows the settled reply; a send that never turns busy times
                    // out after 10 seconds.
                    await Until(window.Lifetime, () => chat.IsBusy, 10);
                    await Until(window.Lifetime, () => !chat.IsBusy, 60);
                    Log("reply settled");
                    await Shot("reply");
                }
                // Each place is opened in turn and captured after a fixed 1.5 second delay; the
                // log records whether XAML metadata resolves for the page type.
                foreach (var place in Places.All)
                {
                    window.Lifetime.RequireOpen(null);
                    var xaml = (Application.Current as IXamlMetadataProvider)?.GetXamlType(place.Page);
                    Log($"opening {place.Id} ({place.Page.Name}, XAML type: {xaml?.FullName ?? "missing"})");
                    Navigator.Open(place.Id);
                    await Task.Delay(1500);
                    window.Lifetime.RequireOpen(null);
                    await Shot("place-" + place.Id);
                }
                // Registered walks run in list order, each receiving the plain Shot capture.
                foreach (var walk in Walks) { window.Lifetime.RequireOpen(null); await walk(Shot); }
            }
            // Extras run in both modes; a missing extras array yields no iterations.
            var extras = cfg["extras"]?.AsArray() ?? new JsonArray();
            foreach (JsonNode extra in extras.OfType<JsonNode>())
            {
                window.Lifetime.RequireOpen(null);
                string tag = J.Str(extra, "tag") ?? "extra";
                // Reserved extras run under stricter rules: the plan and selection are rechecked
                // around each step, per-account places are skipped, and any failure becomes an
                // incomplete stop.
                bool reserved = dispatch.Reserves(extra);

                void RequireReservedPlan()
                {
                    ReplyQuietReadback.RequirePlan(cfg);
                    dispatch.RequireSelection(extra);
                }

                try
                {
                    if (reserved) RequireReservedPlan();
                    // Each extra signs in with its own url and credentials, independent of the
                    // main sign-in above.
                    var account = await AppState.SignIn.PasswordAsync(GatewayAddress.FromTyped(J.Str(extra, "url")), J.Str(extra, "username"), J.Str(extra, "password"), window.Lifetime.StopToken);
                    window.Lifetime.RequireOpen(account);
                    if (reserved)
                    {
                        try
                        {
                            RequireReservedPlan();
                            // The session is rejected when IsQuavavan is set or when its address
                            // or username differs, as exact strings, from the plan entry.
                            if (account.IsQuavavan || account.Address.ToString() != J.Str(extra, "url") || account.Account.Username != J.Str(extra, "username"))
                                throw QuietWalkStopped.Incomplete();
                        }
                        catch
                        {
                            // The session is not adopted yet, so it is disposed here before the
                            // error propagates.
                            account.Dispose();
                            throw;
                        }
                    }
                    AppState.Adopt(account);
                    window.Lifetime.RequireOpen(null);
                    if (reserved)
                    {
                        RequireReservedPlan();
                        // Adopting must make this exact session the current client session;
                        // reference inequality means another session took its place.
                        if (account != AppState.Client?.Session) throw QuietWalkStopped.Incomplete();
                    }
                    window.ShowShell();
                    // A fixed three second pause lets the shell load before anything else runs.
                    await Task.Delay(3000);
                    window.Lifetime.RequireOpen(null);
                    Log($"signed in to {tag}");
                    if (reserved)
                    {
                        RequireReservedPlan();
                    }
                    else
                    {
                        // Every page of the per-account places list, signed in.
                        foreach (JsonNode place in extra["places"]?.AsArray() ?? new JsonArray())
                        {
                            window.Lifetime.RequireOpen(null);
                            // Entries that are not strings are skipped, so a malformed id does not
                            // stop the account's other places.
                            if (J.AsString(place) is not { } placeId) continue;
                            Navigator.Open(placeId);
                            await Task.Delay(2500);
                            window.Lifetime.RequireOpen(null);
                            await Shot($"{tag}-{placeId}");
                        }
                    }
                    foreach (JsonNode walk in extra["walks"]?.AsArray() ?? new JsonArray())
                    {
                        window.Lifetime.RequireOpen(null);
                        if (J.AsString(walk) is not { } walkName) continue;
                        Log($"{tag} walk {walkName}");
                        // The dispatcher resolves the walk name through the named or bound
                        // registries and supplies both plain and probe-bound capture functions.
                        await dispatch.RunAsync(extra, tag, walkName, account, ReplyQuietReadback.Bind, Shot, ShotAsync);
                        window.Lifetime.RequireOpen(null);
                        Log($"{tag} walk {walkName} finished");
                    }
                }
                catch (QuietWalkStopped)
                {
                    // Stops from a reserved walk end the whole run rather than moving on to the
                    // next extra.
                    throw;
                }
                catch (OperationCanceledException) when (window.Lifetime.IsClosing) { throw; }
                catch (Exception) when (reserved) { throw QuietWalkStopped.Incomplete(); }
                catch (Exception exception)
                {
                    // A non-reserved extra that fails is logged and captured, and the loop then
                    // continues with the next extra.
                    Log($"{tag} failed: {exception.GetType().Name}: {exception.Message.Trim()}");
                    // Only the first eight non-empty stack lines are logged, trimmed, to keep the
                    // log short.
                    foreach (string line in (exception.StackTrace ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(8))
                        Log($"{tag}   {line}");
                    window.Lifetime.RequireOpen(null);
                    await Shot($"{tag}-failure");
                }
            }
            window.Lifetime.RequireOpen(null);
            Log("done");
        }
        catch (QuietWalkStopped stop)
        {
            // Quiet stops log their own stop line rather than a failure.
            Log($"walk toasts: {stop.StopLine}");
        }
        // A genuine window close cancels the wait above; the walk has no evidence to report.
        catch (OperationCanceledException) when (window.Lifetime.IsClosing)
        {
            // The walk is abandoned without a failure shot because the window is going away.
            Log("walk stopped: window closing");
        }
        catch (Exception) when (!planReady)
        {
            // Any error before the plan is ready gets a fixed line: an app-only plan rejection or
            // a reply-walk plan stop.
            Log(AppOnly ? "failed: invalid app-only plan" : "walk toasts: toast-quiet-stop/v1 phase=plan gap=not-reply-walk");
        }
        catch (Exception exception)
        {
            Log($"failed: {exception.GetType().Name}: {exception.Message}");
            // The if governs the whole try statement, so no failure shot is attempted while the
            // window is closing.
            if (!window.Lifetime.IsClosing)
            try
            {
                await Shot("failure");
            }
            catch (WindowShutdown.WalkEnded)
            {
                Log("walk stopped: window closing");
            }
        }
        finally
        {
            // Runs on every exit path; the log is written only when its folder exists, and
            // window.Close is handed to the lifetime to finish the walk.
            await window.Lifetime.FinishWalkAsync(async () =>
            {
                if (logDirectory is not null && Directory.Exists(logDirectory)) await File.WriteAllLinesAsync(Path.Combine(logDirectory, "automation.log"), log);
            }, window.Close);
        }
    }

    internal static Task SaveColdFixtureChatAsync(ChatPage chat)
    {
        // Refuses unless the current session uses the fixed loopback address and the given chat is
        // loaded, current, and has the expected stored id; a null client also fails this check.
        if (AppState.Client?.Session.Address.ToString() != "http://127.0.0.1:9736" ||
            !chat.IsLoaded ||
            chat.StoredId != "20260929_120000_aabbcc02" ||
            ChatPage.Current != chat) throw new InvalidOperationException("not the cold fixture chat");
        // Writes to a fixed name in the default folder beside the binaries, not the plan's shots
        // folder, and composites popups because no probe is passed.
        return SaveAsync(chat, Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "shots", "toast-cold-opened.png")));
    }

    static async Task SaveAsync(UIElement element, string file, ToastQuietProbe quiet = null)
    {
        var target = new RenderTargetBitmap();
        // The probe is rechecked between every awaited step, so a chat change during rendering or
        // encoding stops the capture before the file is written.
        quiet?.RecheckChat();
        await target.RenderAsync(element);
        quiet?.RecheckChat();
        // The pixels are premultiplied BGRA, four bytes per pixel, row-major at the bitmap's
        // physical size.
        byte[] pixels = (await target.GetPixelsAsync()).ToArray();
        // Only plain captures composite popups; probe-bound captures save the bare element render.
        if (quiet is null) await DrawOpenPopupsAsync(element, pixels, target.PixelWidth, target.PixelHeight);
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        quiet?.RecheckChat();
        // The DPI is scaled by the rasterization scale so the PNG's nominal size matches the
        // element's logical size, for example 144 DPI at a 1.5 scale.
        double scale = element.XamlRoot?.RasterizationScale ?? 1;
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)target.PixelWidth, (uint)target.PixelHeight, 96 * scale, 96 * scale, pixels);
        await encoder.FlushAsync();
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        await stream.AsStream().ReadExactlyAsync(bytes);
        quiet?.RecheckChat();
        await File.WriteAllBytesAsync(file, bytes);
    }

    // Render the open popups by compositing their subtrees onto the root capture.
    static async Task DrawOpenPopupsAsync(UIElement root, byte[] pixels, int width, int height)
    {
        var xamlRoot = root.XamlRoot;
        // Without a XAML root or with zero width there is no scale to map popup positions, so the
        // capture is left as it is.
        if (xamlRoot is null || root.ActualSize.X <= 0) return;
        // Physical pixels per logical unit; for example a 1500 pixel render of a 1000 wide root
        // gives 1.5.
        float scale = width / root.ActualSize.X;
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot))
        {
            // Popups whose child is not a laid-out FrameworkElement are skipped.
            if (popup.Child is not FrameworkElement child || child.ActualWidth <= 0) continue;
            try
            {
                var target = new RenderTargetBitmap();
                await target.RenderAsync(child);
                byte[] overlay = (await target.GetPixelsAsync()).ToArray();
                var point = child.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
                int originX = (int)Math.Round(point.X * scale), originY = (int)Math.Round(point.Y * scale);
                // The backdrop is filled before compositing so the popup's translucent pixels
                // blend over an opaque panel colour.
                FillPopupBackdrop(popup, child, root, pixels, width, height, scale);
                for (int y = 0; y < target.PixelHeight; y++)
                {
                    int ty = originY + y;
                    // Rows and columns that fall outside the root capture are clipped one pixel at
                    // a time.
                    if (ty < 0 || ty >= height) continue;
                    for (int x = 0; x < target.PixelWidth; x++)
                    {
                        int tx = originX + x;
                        if (tx < 0 || tx >= width) continue;
                        int source = (y * target.PixelWidth + x) * 4, destination = (ty * width + tx) * 4;
                        int alpha = 255 - overlay[source + 3];
                        // Premultiplied source-over, clamped at 255: an overlay alpha of 128 gives
                        // a weight of 127, so an overlay channel of 100 over 200 becomes 100 +
                        // 200*127/255 = 199.
                        for (int channel = 0; channel < 4; channel++) pixels[destination + channel] = (byte)Math.Min(255, overlay[source + channel] + pixels[destination + channel] * alpha / 255);
                    }
                }
            }
            catch (Exception exception) { AppLog.Note("automation", "popup not drawn: " + exception.GetType().Name); }
        }
    }

    // Flyouts carry a translucent background that the capture does not show, so fill the
    // panel's rounded rect with an opaque colour before the popup is drawn over it.
    static void FillPopupBackdrop(Popup popup, FrameworkElement popupChild, UIElement root, byte[] pixels, int width, int height, double scale)
    {
        var (panel, backdrop) = PopupFill(popup, popupChild);
        // Tooltips and panels with no detectable backdrop get no fill.
        if (panel is null) { AppLog.Note("automation", "popup fill: none found under " + popupChild.GetType().Name); return; }
        AppLog.Note("automation", $"popup fill: {panel.GetType().Name} {backdrop}");
        var point = panel.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0));
        double panelX = point.X * scale, panelY = point.Y * scale;
        double panelWidth = panel.ActualWidth * scale, panelHeight = panel.ActualHeight * scale;
        // The top-left radius is used for every corner and capped at half the smaller side, so
        // small panels become pill shapes rather than inverted corners.
        double radius = Math.Min(panel.CornerRadius.TopLeft * scale, Math.Min(panelWidth, panelHeight) / 2);
        for (int y = (int)Math.Max(0, Math.Floor(panelY)); y < Math.Min(height, Math.Ceiling(panelY + panelHeight)); y++)
            for (int x = (int)Math.Max(0, Math.Floor(panelX)); x < Math.Min(width, Math.Ceiling(panelX + panelWidth)); x++)
            {
                double dx = x + 0.5 - panelX, dy = y + 0.5 - panelY;
                // cx and cy measure how far the pixel centre lies beyond the corner circle's
                // centre; both stay zero along the straight edges.
                double cx = dx < radius ? radius - dx : dx > panelWidth - radius ? dx - (panelWidth - radius) : 0;
                double cy = dy < radius ? radius - dy : dy > panelHeight - radius ? dy - (panelHeight - radius) : 0;
                // For a radius of 8, a pixel at dx = dy = 1 gives cx = cy = 7, and 98 > 64, so
                // that corner pixel is left unfilled.
                if (cx * cx + cy * cy > radius * radius) continue;
                if (dx < 0 || dy < 0 || dx > panelWidth || dy > panelHeight) continue;
                int destination = (y * width + x) * 4;
                // Bytes are written in B, G, R, A order to match the Bgra8 buffer, with full
                // alpha.
                pixels[destination] = backdrop.B;
                pixels[destination + 1] = backdrop.G;
                pixels[destination + 2] = backdrop.R;
                pixels[destination + 3] = 255;
            }
    }

    static (Control panel, Windows.UI.Color backdrop) PopupFill(Popup popup, FrameworkElement popupChild)
    {
        // Any tooltip in the subtree cancels the fill for the whole popup.
        if (Under(popupChild).OfType<ToolTip>().Any()) return (null, default); // tooltips carry no backdrop
        // Collected in depth-first pre-order, so the first matching control nearest the root of
        // the subtree wins.
        var panels = Under(popupChild).OfType<Control>().Where(c => c.ActualWidth > 0).ToList();
        foreach (var panel in panels)
        {
            // A flyout presenter qualifies when it has a system backdrop or its background is not
            // an opaque solid colour.
            if (panel is MenuFlyoutPresenter presenter && (presenter.SystemBackdrop is not null || !IsOpaque(presenter.Background)))
                return (presenter, OpaqueFill(presenter));
            // For an acrylic background the brush's fallback colour serves as the opaque fill.
            if (panel.Background is AcrylicBrush acrylic) return (panel, acrylic.FallbackColor);
        }
        if (popup.SystemBackdrop is not null)
        {
            // With a popup-level system backdrop, the first visible control whose background is
            // not opaque receives the fill.
            var opaque = panels.FirstOrDefault(c => !IsOpaque(c.Background));
            if (opaque != null) return (opaque, OpaqueFill(opaque));
        }
        return (null, default);
    }

    /// <summary>
    /// Only a solid colour with full alpha counts as opaque; a null brush or any other brush type
    /// does not.
    /// </summary>
    static bool IsOpaque(Brush brush) => brush is SolidColorBrush { Color.A: 255 };

    static Windows.UI.Color OpaqueFill(Control presenter)
    {
        if (presenter.Background is SolidColorBrush { Color.A: 255 } spec) return spec.Color;
        // When the background is not an opaque solid colour, a fixed opaque colour is chosen by
        // the presenter's actual theme.
        return presenter.ActualTheme == ElementTheme.Dark ? ColorHelper.FromArgb(255, 44, 44, 44) : ColorHelper.FromArgb(255, 249, 249, 249);
    }

    static IEnumerable<DependencyObject> Under(DependencyObject node)
    {
        // Lazily yields the node and then its visual descendants in depth-first pre-order by
        // recursion.
        yield return node;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Under(VisualTreeHelper.GetChild(node, i))) yield return child;
    }

    /// <summary>
    /// Walks run for every non-gateway plan, while the named entries are chosen by name through the
    /// reply walk dispatcher.
    /// </summary>
    public static readonly List<Func<Func<string, Task>, Task>> Walks = [];
    public static readonly Dictionary<string, Func<Func<string, Task>, Task>> NamedWalks = [];
    /// <summary>
    /// Bound walk names are matched with ordinal, case-sensitive comparison.
    /// </summary>
    internal static readonly Dictionary<string, Func<Func<string, Task>, ToastQuietProbe, Task>> BoundWalks = new(StringComparer.Ordinal);

    internal static bool FixtureAddress(string url) => DesktopProof.FixtureAddress(url);
    private static async Task Until(WindowShutdown lifetime, Func<bool> condition, int seconds)
    {
        // The condition is checked before the deadline, so a condition that becomes true right at
        // the deadline still returns normally.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Each poll checks the window first, so a close ends the wait rather than letting it
            // run to timeout.
            lifetime.RequireOpen(null);
            if (condition()) return;
            if (DateTime.UtcNow > until) throw new TimeoutException("waited too long");
            await Task.Delay(100);
        }
    }
    private static async Task Settle()
    {
        // A fixed pause, then a yield so queued work can run before the capture renders.
        await Task.Delay(600);
        await Task.Yield();
    }

}
