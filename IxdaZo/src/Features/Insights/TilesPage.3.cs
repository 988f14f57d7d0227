/*
 * Turns requests to make, change, duplicate or keep a tile updated into a hidden chat with the
 * tile's bot, and builds the page's empty state. The three request methods pick a bot and a
 * prompt, then all pass them to StartTileMakerAsync. That method opens the chat, records an
 * ActiveTileMaker in ActiveMakers and in TilePendingStore, and then sends. AttachMakerSession
 * wires the chat's events so that progress updates the making bar and the tile cells, and a failed
 * turn removes the maker. RestorePendingMakers rebuilds makers from the pending store and finishes
 * any whose turn has already ended, and every path that drops a maker removes it from both
 * ActiveMakers and the store.
 */
using System.Runtime.InteropServices;
using Taltedex.Core;
using Taltedex.Core.Composer;
using Taltedex.Core.Chat;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Windows.Storage.Pickers;
using SkiaSharp;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT;
using IxdaZo;

namespace IxdaZo.Features.Insights;

public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    /// <summary>What the empty Tiles page offers: a new tile, or Artifacts.</summary>
    private FrameworkElement EmptyState()
    {
        // An active search always wins, so a filter that matches nothing shows No Results rather
        // than an empty-page message.
        if (_query.Length > 0) return Kit.Empty("\uE721", "No Results", TileWords.NoTileMatches(_query));
        // Before the pins or hidden set are loaded, this is an empty list, so the Any checks below
        // never touch _pins.
        var tiles = _pins == null || _hidden == null ? [] : _hidden.Visible(_pins.Pins).ToList();
        // True when an in-scope tile exists but sits on another dashboard page, which makes the
        // current page just empty rather than tile-less.
        var elsewhere = tiles.Any(p => (_scope == "all" || p.Profile == _scope) && _pins.PageId(p) != _pins.CurrentPage);
        // True when a bot filter is set and a tile exists here (or pages are not shown) but
        // belongs to another bot, so the heading names the filtered bot.
        var scoped = _scope != "all" && tiles.Any(p => !ShowsPages || _pins.PageId(p) == _pins.CurrentPage);
        // The checks are tried in order: elsewhere first, then scoped, then the plain No Tiles
        // Yet.
        var what = elsewhere ? "This Page Is Empty" : scoped ? TileWords.NoTilesFor(BotName(_scope)) : "No Tiles Yet";
        var artifacts = new Button { Content = "Open Artifacts" };
        AutomationProperties.SetAutomationId(artifacts, "tile.open-artifacts");
        artifacts.Click += (_, _) => Navigator.Open("artifacts");
        UIElement[] actions;
        // A read-only gateway offers only Artifacts, since making a tile needs a bot run.
        if (ReadOnlyGateway) actions = [artifacts];
        else
        {
            var create = new Button { Content = "New Tile", Style = Kit.Style("AccentButtonStyle") };
            AutomationProperties.SetAutomationId(create, "tile.new");
            // Fire-and-forget: the dialog and its failures are handled inside ShowNewTileAsync.
            create.Click += (_, _) => _ = ShowNewTileAsync();
            actions = [create, artifacts];
        }
        var empty = Kit.Empty("\uE718", what, "Pin the pages, pictures and files your bots make, and keep them one click away.", actions);
        // The pin instructions are added only when Kit.Empty returns a Grid whose first child is a
        // StackPanel, and they are skipped otherwise.
        if (empty is Grid g && g.Children.Count > 0
            && g.Children[0] is StackPanel panel)
        {
            // Inserts just before the panel's last child, or at index 0 when the panel is empty,
            // thanks to Math.Max.
            panel.Children.Insert(Math.Max(0, panel.Children.Count - 1),
                new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center }.Also(s =>
                {
                    foreach (var (icon, instruction) in new[]
                    {
                        ("\uE8BD", "In a chat, right-click one and choose Pin as Tile."),
                        ("\uEB9F", "In Artifacts, right-click one and choose Pin as Tile."),
                    })
                        s.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }.Also(row =>
                        {
                            row.Children.Add(new FontIcon { Glyph = icon, FontSize = 13, Foreground = Kit.Brush("AccentTextFillColorPrimaryBrush") });
                            row.Children.Add(Kit.Text(instruction));
                        }));
                }));
        }
        return empty;
    }

    // MARK: - Maker sessions

    /// <summary>Pick a bot and ask — start hidden so the user can keep working.</summary>
    private async Task ShowNewTileAsync()
    {
        // All four are needed later: the client for bots and chats, the pins for pages, and
        // XamlRoot to host the dialog.
        if (_client == null || _pins == null || XamlRoot == null || ReadOnlyGateway) return;
        // Prefers the page's loaded bot list and falls back to the client's list, or to none.
        var bots = _bots.Count > 0 ? _bots : _client.Bots ?? Array.Empty<Bot>();
        // With a bot filter active that bot is preselected, and otherwise the first bot is.
        var preferred = _scope != "all" ? _scope : bots.FirstOrDefault()?.Name;
        var request = await NewTileDialog.ShowAsync(XamlRoot, bots, preferred, _pins.Pages, _pins.CurrentPage, ShowDialog);
        if (request == null) return;                            // cancelled
        var prompt = TilePromptBuilder.NewTilePrompt(request.What, request.Size, request.Schedule);
        var displayed = "New tile: " + request.What;
        // Not awaited, because StartTileMakerAsync catches gateway failures itself and the user
        // keeps working.
        StartTileMakerAsync(request.Bot, request.What, prompt, displayed, request.Size, request.PageId, null);
    }

    /// <summary>Talk to the tile's own bot and ask it to change the tile. <paramref name="duplicate"/>
    /// asks for a copy instead of changing the original.</summary>
    private async Task ShowChangeTileAsync(TilePin pin, bool duplicate = false, string initialWhat = "")
    {
        // Only pins with a gateway path can be changed, since the prompt points the bot at that
        // path.
        if (_client == null || _pins == null || XamlRoot == null || ReadOnlyGateway || pin.GatewayPath is not { } path) return;
        // The bot is matched by the pin's profile name, first in the page's list and then in the
        // client's.
        var bot = _bots.FirstOrDefault(b => b.Name == pin.Profile) ?? _client.Bots?.FirstOrDefault(b => b.Name == pin.Profile);
        if (bot == null) { Toast("This Tile’s Bot Is Gone"); return; }
        string? status = null;
        if (_updates != null)
        {
            // When an update job exists for the tile, its status is shown in the dialog.
            var (job, found) = await _updates.LookupAsync(pin);
            if (found && job != null) status = TileJobs.Status(job, DateTimeOffset.Now);
        }
        var tileName = _pins.Name(pin);
        var ask = await ChangeTileDialog.ShowAsync(XamlRoot, tileName, bot, duplicate, status, initialWhat, ShowDialog);
        if (ask == null) return;
        // A duplicate names the original's path and size so the bot can make a copy, and a change
        // asks for the path to be edited in place.
        var prompt = duplicate
            ? TileJobs.DuplicatePrompt(path, tileName, ask, pin.TileSize, null)
            : TilePromptBuilder.ChangePrompt(path, ask);
        var displayed = duplicate ? "Duplicate " + tileName + ": " + ask : "Change tile " + tileName + ": " + ask;
        // A duplicate passes no changing pin, so it is tracked as a new tile and the original is
        // not versioned.
        StartTileMakerAsync(bot, ask, prompt, displayed, pin.TileSize, _pins.PageId(pin), duplicate ? null : pin, customPath: path);
    }

    /// <summary>
    /// Asks the tile's bot to keep it updated on a schedule, and passes the pin so the run is tied
    /// to that tile.
    /// </summary>
    private async Task StartKeepUpdatedAsync(TilePin pin, TileJobs.Frequency frequency)
    {
        if (_client == null || _pins == null || ReadOnlyGateway || pin.GatewayPath is not { } path) return;
        var bot = _bots.FirstOrDefault(b => b.Name == pin.Profile) ?? _client.Bots?.FirstOrDefault(b => b.Name == pin.Profile);
        if (bot == null) { Toast("This Tile’s Bot Is Gone"); return; }
        var tileName = _pins.Name(pin);
        var prompt = TileJobs.SchedulePrompt(path, tileName, frequency);
        // The maker's What reads like "update " plus the frequency's short form, and that text is
        // what the pending store keeps.
        await StartTileMakerAsync(bot, "update " + frequency.Short, prompt,
            "Keep " + tileName + " updated " + frequency.Short, pin.TileSize, _pins.PageId(pin), pin, customPath: path);
    }

    /// <summary>Start a maker session on the account's own chat transport and let it work in the background.</summary>
    private async Task StartTileMakerAsync(Bot bot, string what, string prompt,
        string displayTitle, TileSize desiredSize, string pageId, TilePin? changingPin, bool acting = false, string? customPath = null, Action? onFinished = null)
    {
        if (_client == null || _pins == null) return;
        var accountId = _client.AccountId;
        ChatSession? chat = null;
        ActiveTileMaker? maker = null;
        try
        {
            // Notes the tile's current version before it is changed, without waiting. Acting runs
            // skip this.
            if (changingPin != null && !acting) _ = NoteTileVersionAsync(changingPin, TileVersionKind.Change, null);
            // An acting run reuses the pin's own session when it has one, and every other run gets
            // a new hidden chat.
            var sessionId = acting && changingPin?.SessionId is { Length: > 0 } assigned
                ? assigned
                : await CreateHiddenTileChatAsync(bot);
            chat = _client.OpenChat(bot.Name, sessionId, displayTitle);
            await chat.OpenAsync();
            // The same timestamp goes to the pending store and is the cutoff that
            // ExtractHandedOverPath and FindTurnError use.
            var askedAt = DateTimeOffset.UtcNow;
            maker = new ActiveTileMaker
            {
                Id = Guid.NewGuid().ToString("N"),
                AccountId = accountId,
                Bot = bot,
                What = what,
                SessionId = sessionId,
                PinId = changingPin?.Id,
                PinName = changingPin is not null ? _pins.Name(changingPin) : null,
                Path = customPath ?? changingPin?.GatewayPath ?? "",
                DashboardPage = pageId,
                DesiredSize = desiredSize,
                Acting = acting,
                AskedAt = askedAt,
                Status = "Working…",
            };
            // Handlers are attached before the send, so a turn that fails during SendAsync already
            // finds them.
            AttachMakerSession(maker, chat, displayTitle, changingPin, onFinished);
            // Persisting the maker before sending lets RestorePendingMakers resume it if the app
            // closes mid-run.
            TilePendingStore.Add(maker.ToPending(), PendingPrefs, askedAt);
            ActiveMakers.Add(maker);
            OnUi(() => Render());
            // Acting runs raise no toast.
            if (!acting)
            Toast(changingPin is not null
                    ? bot.DisplayName + " is changing your tile"
                    : bot.DisplayName + " is making your tile");
            // Only a send that never went out undoes the maker, and every other outcome leaves it running for
            // the chat events to finish.
            if (await chat.SendAsync(prompt, display: acting ? null : displayTitle) is SendOutcome.Refused or SendOutcome.NotConnected or SendOutcome.NotSent)
            {
                StopAndRemoveMaker(maker, chat);
                OnUi(() => { Toast("Couldn’t Send to This Tile"); Render(); });
            }
        }
        catch (GatewayException)
        {
            // If the failure came before the maker was built, only the opened chat needs
            // disposing.
            if (maker is not null) StopAndRemoveMaker(maker, chat);
            else if (chat is not null) await chat.DisposeAsync();
            OnUi(() => { Toast("Couldn’t Send to This Tile"); Render(); });
        }
    }

    /// <summary>
    /// Rebuilds makers for this account from TilePendingStore and reattaches them to their chats.
    /// </summary>
    private void RestorePendingMakers()
    {
        if (_client == null || _pins == null) return;
        var accountId = _client.AccountId;
        var bots = _bots.Count > 0 ? _bots : _client.Bots ?? Array.Empty<Bot>();
        // With no bots known yet it returns early and leaves the pending entries in place for a
        // later call.
        if (bots.Count == 0) return;
        var pending = TilePendingStore.Load(accountId, PendingPrefs);
        if (pending.Count == 0) return;
        foreach (var item in pending)
        {
            // Skips entries that already have a maker, matched by Id or by the same account
            // session, so calling this twice attaches nothing twice.
            if (ActiveMakers.Any(m => m.Id == item.Id || (m.AccountId == accountId && m.SessionId == item.SessionId))) continue;
            var bot = bots.FirstOrDefault(b => b.Name == item.BotId);
            // An entry whose bot no longer exists is dropped from the store for good.
            if (bot == null) { TilePendingStore.Remove(item.Id, accountId, PendingPrefs); continue; }
            // The pin may have been removed since the ask, and then the maker runs as if making a
            // new tile.
            var changingPin = item.PinId is null ? null : _pins.Pins.FirstOrDefault(p => p.Id == item.PinId);
            var displayed = item.PinName is not null ? item.PinName + ": " + item.What : "New tile: " + item.What;
            var chat = _client.OpenChat(bot.Name, item.SessionId, displayed);
            // The stored AskedAt is in seconds and is rounded to whole milliseconds: 12.3456 s
            // becomes 12346 ms.
            var maker = new ActiveTileMaker
            {
                Id = item.Id,
                AccountId = accountId,
                Bot = bot,
                What = item.What,
                SessionId = item.SessionId,
                PinId = item.PinId,
                PinName = item.PinName,
                Path = item.Path,
                DashboardPage = item.DashboardPage,
                DesiredSize = item.DesiredSize,
                Acting = item.Acting,
                AskedAt = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(item.AskedAt * 1000)),
                Status = "Working…",
            };
            // Restored makers have no onFinished callback.
            AttachMakerSession(maker, chat, displayed, changingPin, null);
            ActiveMakers.Add(maker);
            // Opening runs in the background, so restoring never blocks the page.
            _ = OpenRestoredMakerAsync(maker, chat, displayed, changingPin);
        }
    }

    private async Task OpenRestoredMakerAsync(ActiveTileMaker maker, ChatSession chat,
        string displayTitle, TilePin? changingPin)
    {
        try
        {
            await chat.OpenAsync();
            // The maker may have been cancelled or removed while the chat was opening.
            if (!maker.Watching) return;
            UpdateMakerStepWords(maker, chat);
            // If the turn ended while the app was closed, the maker is completed now, and
            // otherwise the chat's events carry it on.
            if (!chat.Busy) await CompleteMakerAsync(maker, chat, displayTitle, changingPin, null);
        }
        catch (Exception)
        {
            // Any failure while reopening drops the maker, unless it was already stopped.
            if (maker.Watching) StopAndRemoveMaker(maker, chat);
        }
    }

    private void AttachMakerSession(ActiveTileMaker maker, ChatSession chat,
        string displayTitle, TilePin? changingPin, Action? onFinished)
    {
        // Shared by the closures below, so the failure path runs at most once even if TurnEnded
        // fires again.
        var completing = 0;
        // Cancelling removes the maker from the list and the store but leaves the chat open. For
        // an acting run it also clears the chat's Completed hook and ends the action.
        maker.CancelAction = () =>
        {
            maker.Watching = false;
            maker.CloseAction = null;
            ActiveMakers.Remove(maker);
            TilePendingStore.Remove(maker.Id, maker.AccountId, PendingPrefs);
            if (maker.Acting)
            {
                chat.Completed = null;
                ActiveActionStore.End(changingPin);
            }
            OnUi(() => Render());
        };

        chat.Changed += () => UpdateMakerStepWords(maker, chat);
        // Progress is surfaced through chat.Changed above. Keep this hook narrow
        // to turn failures so a running bot does not idle between tool events.
        chat.TurnEnded += failed =>
        {
            // Nothing happens once maker.Asked is set, when the turn succeeded, or when the
            // failure was already handled.
            if (maker.Asked || !failed || Interlocked.Exchange(ref completing, 1) != 0) return;
            var err = FindTurnError(chat, maker.AskedAt);
            // An action holds its place until the user tries again — another send trimmed away under it.
            if (maker.Acting && err != null) return;
            StopAndRemoveMaker(maker, chat, changingPin?.Id == null && maker.CancelAction?.Target is null);
            // A missing error or a run-limit error gets a generic toast, and any other error text
            // is shown as it is.
            OnUi(() => { Toast(err is null || GatewayClient.IsRunLimitError(err) ? "That Bot Couldn’t Be Reached" : err); Render(); });
        };
    }

    /// <summary>
    /// Stops watching and removes the maker from both ActiveMakers and the store. Stopping and
    /// disposing the chat are started without waiting.
    /// </summary>
    private void StopAndRemoveMaker(ActiveTileMaker maker, ChatSession? chat, bool stopTurn = false)
    {
        maker.Watching = false;
        ActiveMakers.Remove(maker);
        TilePendingStore.Remove(maker.Id, maker.AccountId, PendingPrefs);
        if (chat is null) return;
        if (stopTurn) chat.StopAsync();
        chat.DisposeAsync().AsTask();
    }

    private void UpdateMakerStepWords(ActiveTileMaker maker, ChatSession chat)
    {
        // The status prefers the title of the last assistant message's in-progress tool, then the
        // chat status, then Working… or Finishing… depending on Busy.
        var lastMessage = chat.Messages.LastOrDefault(m => m.Role == Role.Assistant);
        var call = lastMessage?.Tools.LastOrDefault(t => t.State == ToolState.Running);
        var text = !string.IsNullOrWhiteSpace(call?.Title) ? call!.Title
            : !string.IsNullOrWhiteSpace(chat.Status) ? chat.Status
            : chat.Busy ? "Working…" : "Finishing…";
        // Unchanged text returns early, so repeated Changed events don't re-render the bar.
        if (maker.Status == text) return;
        maker.Status = text;
        OnUi(() =>
        {
            RenderMakingBar(AccountMakers());
            // Only a change run has a pin, and only a cell that is on screen is updated.
            if (maker.PinId is { } pinId && _cells.TryGetValue(pinId, out var cell))
                cell.SetWorking(maker.TileWords);
        });
    }

    /// <summary>Pull a handed-over page path out of the bot's replies since the ask.</summary>
    private static string? ExtractHandedOverPath(ChatSession chat, DateTimeOffset askedAt)
    {
        // Replies from up to 5 seconds before the ask count, and replies with no timestamp always
        // count: with an ask at 100 s, a reply at 96 s is kept and one at 94 s is dropped.
        var cutoff = askedAt.AddSeconds(-5);
        var turn = string.Join("\n", chat.Messages
            .Where(m => m.Role == Role.Assistant
                        && (m.Timestamp ?? DateTimeOffset.MaxValue) >= cutoff)
            .Select(m => m.Text));
        // All kept replies are joined into one text, so the path can be found in any of them.
        return TileWebTheme.ExtractPagePath(turn);
    }

    /// <summary>The last turn failure recorded on a message since the ask.</summary>
    private static string? FindTurnError(ChatSession chat, DateTimeOffset askedAt)
    {
        var cutoff = askedAt.AddSeconds(-5);
        // Uses the same cutoff as ExtractHandedOverPath, and the last matching error wins.
        var turn = chat.Messages
            .Where(m => !String.IsNullOrWhiteSpace(m.Error) && (m.Timestamp ?? DateTimeOffset.MaxValue) >= cutoff);
        return turn.LastOrDefault()?.Error;
    }

    /// <summary>Briefly ring a tile that changed.</summary>
    private void FlashChangedRing(string pinId)
    {
        // The ring is recorded in _ringedPins as well as set on the current cell.
        _ringedPins.Add(pinId);
        if (_cells.TryGetValue(pinId, out var cell)) cell.SetRinged(true);
        // The wait runs off the UI thread, and the ring is cleared back on the UI thread.
        _ = Task.Run(async () =>
        {
            await Task.Delay(_ringDuration);
            OnUi(() =>
            {
                _ringedPins.Remove(pinId);
                if (_cells.TryGetValue(pinId, out var c)) c.SetRinged(false);
            });
        });
    }

    /// <summary>Mark a Tile's current state in its diary.</summary>
    private async Task NoteTileVersionAsync(TilePin pin, TileVersionKind kind, string? what)
    {
        // Only page tiles with a gateway path are versioned, and a read-only gateway is never
        // written to.
        if (_client == null || _pins == null || ReadOnlyGateway || !pin.IsPage
            || pin.GatewayPath is not { } path) return;
        // Any failure is swallowed, so a version note never interrupts a change.
        try
        {
            var version = await new TileVersionStore(_client.Session, pin.Profile, path).NoteAsync(kind, what);
            // Only a positive version number is recorded on the pin and synced.
            if (version.Current > 0)
                OnUi(() => { _pins?.NoteVersion(pin.Id, version.Current); SyncSoon(); });
        }
        catch (Exception) { }
    }


}
