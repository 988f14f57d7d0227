/*
 * The screen viewer as a feature: one ScreenService per signed-in account, the bot menu's "Watch
 * Screen" item, and Open, which builds the viewer, its page and its window. Setup requests go
 * through the shared ledger and ScreenSetupHost, as the setup card and sheet expect.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Screen;
using IxdaZo.Features.Browser;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using BotRow = Taltedex.Core.Bots.BotRow;

namespace IxdaZo.Features.Screen;

public static class ScreenFeature
{
    static readonly ScreenHolds Holds = new(new JsonFileStore(Path.Combine(AppPaths.Root, "screen.json")));
    static ScreenService? _service;
    static string? _serviceAccount;

    static bool _following;

    /// <summary>Where the latest screenshots are read from instead of the account's gateway, when
    /// set (a stand-in screen).</summary>
    internal static Func<IScreenshotGateway>? Stand { get; set; }

    /// <summary>The bot menu item, or null while there is no connection.</summary>
    public static MenuFlyoutItem? MenuItem(BotRow bot)
    {
        if (AppState.Client is null) return null;
        var item = new MenuFlyoutItem { Text = ScreenKind.Live.MenuTitle(), Icon = new FontIcon { Glyph = "\uE7F4" } };
        AutomationProperties.SetAutomationId(item, "bot-menu.screen");
        item.Click += (_, _) => Open(bot.Id, bot.Name);
        return item;
    }

    /// <summary>Opens the screen of one profile in its window; the open window when it already shows
    /// that profile, null without a connection or while another screen is open.</summary>
    internal static ScreenViewerPage? Open(string profile, string name, ScreenService? with = null)
    {
        if (ScreenWindow.Showing is { } showing && showing.Page.Viewer.Profile == profile)
        {
            showing.Activate();
            return showing.Page;
        }
        if (AppState.Client is not { } client || (with ?? Service(client)) is not { } service) return null;
        var ui = DispatcherQueue.GetForCurrentThread();
        ScreenViewerPage? page = null;
        var viewer = ScreenViewerController.Open(profile, name, service, new PageHost(() => page),
            new DispatcherBrowserTimers(ui), RenderingFrameTicks.Instance,
            v =>
            {
                var requester = new ScreenSetupRequester(new ScreenSetupHost());
                ScreenSetupLedger.Shared.Configure(v, client.AccountId,
                    async resume => (await requester.RequestAsync(v.Profile, resume))!,
                    () => App.Window?.Activate(), null);
            });
        if (viewer is null) return null;
        var feed = (Stand?.Invoke() ?? service.Client as IScreenshotGateway) is { } shots ? new ScreenshotFeed(shots, profile, name) : null;
        page = new ScreenViewerPage(viewer, feed, (src, owner) => ReadImageAsync(client, src, owner));
        var window = new ScreenWindow(page);
        viewer.Load();
        // The page draws each frame the session delivers, beside the stage state that places it.
        var placed = viewer.Session.OnFrame;
        viewer.Session.OnFrame = (image, width, height) => { page.Stage.Show(image, width, height); placed?.Invoke(image, width, height); };
        window.Activate();
        return page;
    }

    /// <summary>A saved screenshot's bytes, read from the gateway host's files.</summary>
    static Task<byte[]> ReadImageAsync(TaltedexClient client, string path, string? profile) =>
        TileFiles.ImageAsync(client.Session, new TilePin { Id = path, Kind = TileKind.Image, Value = path, Profile = profile ?? "" });

    /// <summary>The service for the signed-in account, made on first use and kept per account.</summary>
    static ScreenService? Service(TaltedexClient client)
    {
        if (_service is not null && _serviceAccount == client.AccountId) return _service;
        Drop();
        if (!_following)
        {
            // Another account, or none, closes the viewer and drops that account's service.
            _following = true;
            AppState.ClientChanged += next =>
            {
                if (next is null || next.AccountId != _serviceAccount) { ScreenWindow.CloseOpen(); Drop(); }
            };
        }
        _service = ScreenService.For(client, Holds);
        _service.Note = line => AppLog.Note("screen", line);
        _serviceAccount = client.AccountId;
        return _service;
    }

    static void Drop()
    {
        _service?.Shutdown();
        _service = null;
        _serviceAccount = null;
    }

    /// <summary>The viewer is built before its page (the page needs the viewer), so the host it is
    /// given forwards to the page once it exists.</summary>
    sealed class PageHost(Func<ScreenViewerPage?> page) : IScreenViewerHost
    {
        public void Render(ScreenViewerState state) => page()?.Render(state);
        public bool KeyboardFocused => page()?.KeyboardFocused ?? false;
        public void RaiseKeyboard() => page()?.RaiseKeyboard();
        public void LowerKeyboard() => page()?.LowerKeyboard();
        public void Announce(string text) => page()?.Announce(text);
        public void CopyText(string text) => page()?.CopyText(text);
        public Task<string?> ReadClipboard() => page()?.ReadClipboard() ?? Task.FromResult<string?>(null);
        public void SetStageView(ScreenView view, bool animated) => page()?.SetStageView(view, animated);
        public void ZoomStage(double factor) => page()?.ZoomStage(factor);
        public void FitStage() => page()?.FitStage();
        public void KeepAwake(bool on) => page()?.KeepAwake(on);
        public void PresentControlSetup(Action gone) { if (page() is { } p) p.PresentControlSetup(gone); else gone(); }
        public void Dismiss() => page()?.Dismiss();
        public void TakeKeys() => page()?.TakeKeys();
    }
}
