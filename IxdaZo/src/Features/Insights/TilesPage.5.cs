/*
 * Runs the actions offered on each pinned tile: capturing it as a PNG to share, copying its file
 * to a temp folder to open, share or save, jumping to its chat, unpinning with undo, removing
 * after confirmation, and renaming. Each change to pins or the hidden list is followed by
 * SyncSoon. Prompts posted from a tile's WebView2 pass through _liveGuard, which delivers them
 * now, delays them or rejects them. Each prompt gets an acknowledgement back to the page, and
 * accepted ones go to StartTileMakerAsync. Toast builds its notice on the UI thread, and every
 * dialog goes through ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core;
using Taltedex.Core.Attachments;
using Taltedex.Core.Composer;
using Taltedex.Core.Insights;
using Taltedex.Core.Model;
using Taltedex.Core.Net;
using IxdaZo.Features.Attachments;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Windowing;

namespace IxdaZo.Features.Insights;

/// <summary>The Interactive Tiles catalog.</summary>
public sealed partial class TilesPage : InsightsPage, IKeyRefreshing
{
    /// <summary>
    /// These stores are static, so every instance of the page shares the same store objects and
    /// backing JSON files under AppPaths.Root.
    /// </summary>
    private static readonly IKeyValueStore Prefs = new JsonFileStore(Path.Combine(AppPaths.Root, "tiles-view.json"));
    private static readonly IKeyValueStore PendingPrefs = new JsonFileStore(Path.Combine(AppPaths.Root, "tile-pending-makers.json"));
    private static readonly IKeyValueStore TileModelPrefs = new JsonFileStore(Path.Combine(AppPaths.Root, "tile-models.json"));
    /// <summary>Each account has its own pins, hidden list and sync.</summary>
    private static readonly Dictionary<string, (TilePinStore Pins, TileHidden Hidden, TileSync Sync, TileUpdates Updates)> Accounts = new();
    /// <summary>
    /// Static, so the list is shared by every instance of the page.
    /// </summary>
    private static readonly List<ActiveTileMaker> ActiveMakers = [];

    /// <summary>
    /// True when the pin's profile matches the selected scope, or the scope is "all", and the pin
    /// sits on a page other than the current one. The null-forgiving operator assumes _pins is
    /// already set.
    /// </summary>
    private bool InScopeOffPage(TilePin p) => (_scope == "all" || p.Profile == _scope) && _pins!.PageId(p) != _pins.CurrentPage;
    /// <summary>
    /// When pages aren't shown, every pin counts as shown. Otherwise only pins on the current page
    /// count.
    /// </summary>
    private bool OnShownPage(TilePin p) => !ShowsPages || _pins!.PageId(p) == _pins.CurrentPage;
    /// <summary>
    /// The returned task is discarded, so the click handler doesn't wait for the dialog.
    /// </summary>
    private void NewTileClicked(object a, RoutedEventArgs b) => ShowNewTileAsync();

    /// <summary>
    /// Captures from the grid cell first, then from the open viewer's WebView if it shows this same
    /// pin. A null or empty result means nothing has rendered yet, so only a notice is shown.
    /// </summary>
    private async Task ShareAsImageAsync(TilePin pin)
    {
        byte[]? png = null;
        if (_cells.TryGetValue(pin.Id, out var cell))
            png = await cell.CapturePngAsync();
        if (png is null && _viewer?.Pin.Id == pin.Id && _viewer.WebView is { } web)
            png = await TileWeb.CapturePngAsync(web);
        if (png is null || png.Length == 0)
        {
            Toast("Open the tile first to render its image");
            return;
        }
        try
        {
            var name = _pins?.Name(pin) ?? pin.Name;
            // A blank name falls back to "Tile", and ".png" is appended unless already present, so
            // "Sales" becomes "Sales.png" while "chart.PNG" stays as it is.
            var safe = AttachmentCenter.SafeName(string.IsNullOrWhiteSpace(name) ? "Tile" : name);
            if (!safe.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                safe += ".png";
            // A fresh GUID-named folder per share keeps two tiles with the same name from
            // overwriting each other's image.
            var folder = Path.Combine(Path.GetTempPath(), "HQNTileImage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, safe);
            await File.WriteAllBytesAsync(file, png);
            await MediaActions.ShareAsync(file, safe, null);
        }
        catch (Exception e) when (e is IOException or COMException)
        {
            // Only IO and COM failures while writing or sharing end in this notice; other
            // exceptions propagate to the caller.
            Toast("Couldn’t Render Tile Image");
        }
    }

    private async Task OpenOutside(TilePin pin)
    {
        if (await LocalCopy(pin) is { } path)
            await MediaActions.OpenAsync(path, pin.Label);
    }

    /// <summary>
    /// Shared by OpenOutside, Share and SaveAs. It returns null when there is no client or the
    /// fetch or write fails, after showing an alert, so callers simply do nothing on null.
    /// </summary>
    private async Task<string?> LocalCopy(TilePin pin)
    {
        if (_client is null)
            return null;
        try
        {
            var bytes = await TileFiles.BytesAsync(_client.Session, pin);
            var folder = Path.Combine(Path.GetTempPath(), "HQNTiles-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // An empty label falls back to "file" before SafeName is applied.
            var path = Path.Combine(folder, AttachmentCenter.SafeName(pin.Label.Length > 0 ? pin.Label : "file"));
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch (Exception e) when (e is GatewayException or PagesMessageException or IOException)
        {
            // The second argument tells FailureText whether the pin is an Artifact, so the message
            // can differ by kind.
            await MediaActions.AlertAsync(XamlRoot, "Couldn’t Open File", TileFiles.FailureText(e, pin.Kind == TileKind.Artifact));
            return null;
        }
    }

    private async Task Share(TilePin pin)
    {
        if (await LocalCopy(pin) is { } path)
            await MediaActions.ShareAsync(path, pin.Label, null);
    }

    private async Task SaveAs(TilePin pin)
    {
        if (await LocalCopy(pin) is { } path)
            await MediaActions.SaveAsAsync(path, pin.Label, null);
    }

    /// <summary>
    /// A blank session title falls back to "Chat" for the destination.
    /// </summary>
    private static void ShowInChat(TilePin pin) =>
        IxdaZo.Shell.Navigator.Go(new IxdaZo.Shell.ChatDestination(pin.Profile, pin.SessionId, pin.SessionTitle.Length > 0 ? pin.SessionTitle : "Chat", ""));

    private void Unpin(TilePin pin)
    {
        if (_pins is null)
            return;
        // The store and the pin's index are captured before unpinning, so Undo restores the pin to
        // the same store and position even if _pins changes later.
        var pins = _pins;
        var index = pins.IndexOf(pin.Id);
        var name = pins.Name(pin);
        pins.Unpin(pin.Id);
        SyncSoon();
        Toast(TileWords.Unpinned(name), () =>
        {
            pins.Restore(pin, index);
            SyncSoon();
        });
    }

    private async Task ConfirmRemove(TilePin pin, string name)
    {
        if (!await Confirm(TileWords.RemoveTitle(name), "It’s removed from Artifacts, Tiles and Bot Info in every chat that names it. The file or link itself isn’t deleted. This can’t be undone.", "Remove Artifact"))
            return;
        // Hide is given the pin store along with the id.
        _hidden?.Hide(pin.Id, _pins);
        SyncSoon();
        Toast("Removed");
    }

    private async Task RenameTile(TilePin pin)
    {
        if (_pins is null)
            return;
        // For pins named by their file, the placeholder is the current name; otherwise it is the
        // pin's AutomaticName.
        var automatic = pin.NamedByFile ? _pins.Name(pin) : pin.AutomaticName;
        var box = new TextBox { Text = _pins.Name(pin), PlaceholderText = automatic };
        AutomationProperties.SetAutomationId(box, "tile.rename.field");
        var dialog = new ContentDialog
        {
            Title = "Rename Tile", XamlRoot = XamlRoot,
            Content = new StackPanel { Spacing = 10, Children = { Kit.Text(TileWords.RenameMessage(pin), 13, true, false, true), box } },
            PrimaryButtonText = "Rename", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        if (await ShowDialog(dialog) != ContentDialogResult.Primary)
            return;
        var typed = box.Text.Trim();
        // Typing back either automatic name stores an empty name rather than the text. The
        // comparison uses trimmed text, but any other name is passed as typed.
        _pins.Rename(pin.Id, typed == automatic || typed == pin.AutomaticName ? "" : box.Text);
        SyncSoon();
    }

    /// <summary>
    /// Open and Refresh messages are handled without an acknowledgement. Only messages carrying an
    /// int Id are prompts, and each of those gets exactly one Ack.
    /// </summary>
    private void OnWebMessage(TilePin pin, TileWeb.Message m, WebView2 web)
    {
        if (m.Open)
        {
            Open(pin);
            return;
        }
        if (m.Refresh)
        {
            Reread(pin.Id);
            return;
        }
        if (m.Id is not int id)
            return;
        // On a read-only gateway the prompt is refused with the "read_only" error and never
        // reaches the guard.
        if (ReadOnlyGateway)
        {
            Toast("This gateway is read-only.");
            TileWeb.Ack(web, id, false, "read_only");
            return;
        }
        // The guard sees the pin, the prompt and whether work is already running for it. Wait
        // defers delivery and Reject acknowledges failure with the guard's error. Any other kind
        // falls out of the switch and is delivered now.
        var decision = _liveGuard.Evaluate(pin.Id, m.Prompt, IsWorkingOn(pin.Id), null);
        switch (decision.Kind)
        {
            case TileLiveGuard.DecisionKind.Wait:
                // Fire-and-forget: the delay and the later delivery run without blocking the
                // message handler.
                _ = WaitAndDeliverAsync(pin, m.Prompt.Trim(), web, id, decision.Delay);
                return;
            case TileLiveGuard.DecisionKind.Reject:
                TileWeb.Ack(web, id, false, decision.Error);
                return;
        }
        DeliverLivePrompt(pin, m.Prompt.Trim(), web, id);
    }

    private async Task WaitAndDeliverAsync(TilePin pin, string prompt, WebView2 web, int id, TimeSpan delay)
    {
        try
        {
            // The delay is tied to the page's lifetime token when one exists, and cancellation
            // tells the guard to drop the pending wait.
            await Task.Delay(delay, _life?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            _liveGuard.CancelWait(pin.Id);
            return;
        }
        OnUi(() =>
        {
            // After the delay, the guard decides again on the UI thread using the current working
            // state, because a job may have started meanwhile.
            var decision = _liveGuard.CompleteWait(pin.Id, IsWorkingOn(pin.Id), null);
            if (decision.Kind == TileLiveGuard.DecisionKind.Reject)
            {
                TileWeb.Ack(web, id, false, decision.Error);
                return;
            }
            DeliverLivePrompt(pin, prompt, web, id);
        });
    }

    private void DeliverLivePrompt(TilePin pin, string prompt, WebView2 web, int id)
    {
        // Without a client or a gateway path nothing can be sent, so the prompt is acknowledged as
        // failed with no error code.
        if (_client is null || pin.GatewayPath is not { } path)
        {
            Toast("Couldn’t Send to This Tile");
            TileWeb.Ack(web, id, false, null);
            return;
        }
        // The bot is matched by its Name equal to the pin's Profile.
        var bot = _bots.FirstOrDefault(b => b.Name == pin.Profile);
        if (bot is null)
        {
            Toast("This Tile’s Bot Is Gone");
            TileWeb.Ack(web, id, false, null);
            return;
        }
        _ = SendFromTile(pin, path, bot, prompt, web, id);
    }

    private async Task SendFromTile(TilePin pin, string path, Bot bot, string prompt, WebView2 web, int id)
    {
        if (_client is null || _pins is null)
            return;
        var name = _pins.Name(pin);
        // Success is acknowledged before the tile maker starts, so the web page learns of
        // acceptance immediately rather than after the update.
        OnUi(() => TileWeb.Ack(web, id, true, null));
        // Passes the raw prompt, an action prompt built from the path, name and prompt, and a
        // status line such as "Updating Sales: add totals".
        await StartTileMakerAsync(bot, prompt, TileWords.ActionPrompt(path, name, prompt), "Updating " + name + ": " + prompt,
            pin.TileSize, _pins.PageId(pin), pin, true, path, null);
    }

    private void Toast(string text, Action? undo = null)
    {
        // All UI work is posted through OnUi, so Toast can be called from any thread.
        OnUi(() =>
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = GridSpacing, Children = { Kit.Text(text, 13, false, false, false) } };
            if (undo is not null)
            {
                var undoButton = new HyperlinkButton { Content = "Undo", Padding = new Thickness(4, 0, 4, 0) };
                undoButton.Click += (_, _) =>
                {
                    undo();
                    // Pressing Undo hides the notice at once instead of waiting for the timer.
                    _toast.Visibility = Visibility.Collapsed;
                };
                row.Children.Add(undoButton);
            }
            _toast.Child = row;
            _toast.Visibility = Visibility.Visible;
            AutomationProperties.SetName(_toast, text);
            // Raising a notification lets screen readers announce the text. MostRecent replaces
            // any announcement still queued.
            FrameworkElementAutomationPeer.FromElement(_toast)?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.MostRecent, text, "tiles");
            // The previous timer is stopped so it can't hide this newer notice early. Notices with
            // Undo stay 5 seconds, others 2.
            _toastTimer?.Stop();
            _toastTimer = Ui.CreateTimer();
            _toastTimer.Interval = TimeSpan.FromSeconds(undo is not null ? 5 : 2);
            _toastTimer.IsRepeating = false;
            _toastTimer.Tick += (_, _) => _toast.Visibility = Visibility.Collapsed;
            _toastTimer.Start();
        });
    }

    private async Task<string?> AskName(string title, string name, string action)
    {
        var box = new TextBox { Text = name, PlaceholderText = "Name" };
        AutomationProperties.SetAutomationId(box, "dashboard.page.name");
        var dialog = new ContentDialog
        {
            Title = title, XamlRoot = XamlRoot, Content = box,
            PrimaryButtonText = action, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
        };
        if (await ShowDialog(dialog) != ContentDialogResult.Primary)
            return null;
        // Cancel returns null while an empty entry returns "", so callers can tell the two apart.
        return box.Text.Trim();
    }

    private async Task<bool> Confirm(string title, string message, string action)
    {
        var dialog = new ContentDialog
        {
            Title = title, XamlRoot = XamlRoot, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = action, CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close,
        };
        return await ShowDialog(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Every dialog on the page is shown through SafeDialog using the dialog's own XamlRoot.
    /// </summary>
    private static Task<ContentDialogResult> ShowDialog(ContentDialog dialog) => SafeDialog.ShowAsync(dialog.XamlRoot, dialog);
}
