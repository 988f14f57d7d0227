/*
 * Builds the favourites page's add tile and each tile's ··· menu, applies arrangement edits, and
 * runs tile actions while showing their outcome. Every list edit goes through Change with a lambda
 * over the layout list, and many menu handlers first set _focusAfter or call FocusTileAfter with
 * the tile's id. The _editing flag and _currentPage decide which menu shape is built. Action
 * runners find the bot through ListsHub.Current, open its chat and poll with
 * QuickTileRun.DeliverAsync until it is on screen. Background sends and job runs mark the tile
 * running in _live, record a result label and always clear the running state in a finally block.
 */
using IxdaZo.Features.Bots;
using IxdaZo.Features.Kanban;
using IxdaZo.Features.Voice;
using IxdaZo.Services;
using IxdaZo.Shell;
using Taltedex.Core.Bots;
using Taltedex.Core.Jobs;
using Taltedex.Core.QuickActions;
using Taltedex.Core.Voice;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Page = Microsoft.UI.Xaml.Controls.Page;

namespace IxdaZo.Features.QuickActions;

/// <summary>The Favorites view: tiles that start real Taltedex work. Tap a tile and its action
/// starts; turn Edit on to rearrange; its ··· menu has the settings (size, height, edit,
/// duplicate, move, remove).</summary>
public sealed partial class QuickActionsPage : Page, IKeyRefreshing
{
    /// <summary>The "+ Add Action" tile: a dashed rounded outline around a plus and its words;
    /// the whole cell is one button that opens the add sheet.</summary>
    private FrameworkElement AddTile(QuickTileLayoutPlan plan)
    {
        // One accent brush is shared by the plus icon, the label and the dashed outline, so all
        // three always match.
        var accent = PageKit.Brush("AccentTextFillColorPrimaryBrush");
        var content = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
            Children =
            {
                new FontIcon { Glyph = "\uE710", FontSize = 18, Foreground = accent },
                new TextBlock
                {
                    Text = "Add Action",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = accent,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.WrapWholeWords,
                },
            },
        };
        // The grid stacks its children: the outline rectangle and the centred content share one
        // cell, and the plan's AddMinHeight sets the cell's smallest height.
        var field = new Grid { MinHeight = plan.AddMinHeight };
        // Added first, so it draws behind the content. With no size set it stretches to fill the
        // grid. Dash lengths are multiples of the stroke thickness: at 1.5 that gives 6-pixel
        // dashes and 4.5-pixel gaps.
        field.Children.Add(new Rectangle
        {
            Stroke = accent,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX = 14,
            RadiusY = 14,
        });
        field.Children.Add(content);
        // Zero padding, no background, no border and stretched content make the whole cell
        // clickable while only the dashed outline shows.
        var button = new Button
        {
            Content = field,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new Thickness(0),
            Background = null,
            BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetAutomationId(button, "quick-actions.add-tile");
        AutomationProperties.SetName(button, "Add Action");
        // The task from ShowAddAsync is not awaited; the click handler returns at once.
        button.Click += (_, _) => ShowAddAsync();
        return button;
    }

    /// <summary>The ··· menu: the arrangement and settings actions (the whole library in edit,
    /// one-tap settings otherwise).</summary>
    private MenuFlyout Menu(QuickTile tile)
    {
        // Local helper that builds a menu item with an icon and runs the given delegate on click.
        MenuFlyoutItem Item(string text, string glyph, System.Action run)
        {
            var item = new MenuFlyoutItem
            {
                Text = text,
                Icon = new FontIcon { Glyph = glyph },
            };
            item.Click += (_, _) => run();
            return item;
        }
        var menu = new MenuFlyout();
        // The handlers capture the id and act on whichever tile holds that id when they are
        // clicked.
        var id = tile.Id;
        if (tile.Known == QuickTileKind.Section)
        {
            // Section headers: collapse or expand, edit, move and remove; size does not apply.
            var collapsed = tile.Collapsed == true;
            menu.Items.Add(Item(collapsed ? "Expand Section" : "Collapse Section",
                collapsed ? "\uE70D" : "\uE70E",
                () => Change(l => l.ToggleSection(id))));
            menu.Items.Add(Item("Edit…", "\uE9E9", () => ShowSetupAsync(tile)));
            AppendMoveToPageSubmenu(menu, tile);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Item("Remove", "\uE738", () => Remove(id)));
            return menu;
        }
        // Three menu shapes are built: section headers (handled above), direct size and height
        // choices outside edit, and the reorder menu in edit.
        if (!_editing)
        {
            // Outside edit, the size and height choices are offered directly, so a keyboard
            // or Narrator user can pick them in one step.
            var small = new RadioMenuFlyoutItem
            {
                Text = "Small",
                GroupName = "size",
                IsChecked = tile.EffectiveSize == QuickTileSize.Small,
            };
            small.Click += (_, _) =>
            {
                _focusAfter = "quick-tile-" + id;
                SetSize(id, QuickTileSize.Small);
            };
            var wide = new RadioMenuFlyoutItem
            {
                Text = "Wide",
                GroupName = "size",
                IsChecked = tile.EffectiveSize == QuickTileSize.Wide,
            };
            wide.Click += (_, _) =>
            {
                _focusAfter = "quick-tile-" + id;
                SetSize(id, QuickTileSize.Wide);
            };
            menu.Items.Add(small);
            menu.Items.Add(wide);
            var sizes = new MenuFlyoutSubItem
            {
                Text = "More Sizes",
                Icon = new FontIcon { Glyph = "\uE740" },
            };
            // This submenu uses its own per-tile group name, so the current size can show checked
            // both here and in the Small/Wide pair above.
            foreach (var candidate in QuickTileSizes.Choices(tile.Known, false))
            {
                var target = candidate;
                var item = new RadioMenuFlyoutItem
                {
                    Text = QuickTileSizes.Title(target),
                    GroupName = "all-sizes-" + id,
                    IsChecked = tile.EffectiveSize == target,
                };
                item.Click += (_, _) =>
                {
                    FocusTileAfter(id);
                    SetSize(id, target);
                };
                sizes.Items.Add(item);
            }
            menu.Items.Add(sizes);
            // Height choices, for kinds that have a short form.
            if (tile.Known == null || QuickTileKinds.SupportsShort(tile.Known.Value))
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                var tall = new RadioMenuFlyoutItem
                {
                    Text = "Tall",
                    GroupName = "height",
                    IsChecked = !tile.Short,
                };
                tall.Click += (_, _) =>
                {
                    FocusTileAfter(id);
                    SetShort(id, false);
                };
                var shortHeight = new RadioMenuFlyoutItem
                {
                    Text = "Short",
                    GroupName = "height",
                    IsChecked = tile.Short,
                };
                shortHeight.Click += (_, _) =>
                {
                    FocusTileAfter(id);
                    SetShort(id, true);
                };
                menu.Items.Add(tall);
                menu.Items.Add(shortHeight);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Item("Edit…", "\uE9E9", () => ShowSetupAsync(tile)));
            menu.Items.Add(Item("Duplicate", "\uE8C8", () => Duplicate(id)));
            AppendMoveToPageSubmenu(menu, tile);
            menu.Items.Add(Item("Remove", "\uE738", () => Remove(id)));
            return menu;
        }
        menu.Items.Add(Item("Edit", "\uE9E9", () => ShowSetupAsync(tile)));
        menu.Items.Add(Item("Duplicate", "\uE8C8", () => Duplicate(id)));
        AppendMoveToPageSubmenu(menu, tile);
        menu.Items.Add(Item("Remove", "\uE738", () => Remove(id)));
        // The position counts only the tiles on the current page and is -1 when the tile isn't
        // there, which hides both Move Up and Move Down. With three tiles, index 0 gets only Move
        // Down and index 2 only Move Up.
        var onPage = _list.TilesOn(_currentPage);
        var position = onPage.FindIndex(t => t.Id == id);
        if (position > 0)
        {
            menu.Items.Add(Item("Move Up", "\uE74A", () =>
            {
                _focusAfter = "quick-tile-" + id;
                Step(id, -1);
            }));
        }
        if (position >= 0 && position < onPage.Count - 1)
        {
            menu.Items.Add(Item("Move Down", "\uE74B", () =>
            {
                _focusAfter = "quick-tile-" + id;
                Step(id, 1);
            }));
        }
        // Label, glyph and target come from the tile record captured when the menu was built, so
        // the toggle always flips that snapshot's Wide value.
        menu.Items.Add(Item(tile.Wide ? "Make Small" : "Make Wide",
            tile.Wide ? "\uE73F" : "\uE740", () =>
            {
                _focusAfter = "quick-tile-" + id;
                SetWide(id, !tile.Wide);
            }));
        if (tile.Known == null || QuickTileKinds.SupportsShort(tile.Known.Value))
        {
            menu.Items.Add(Item(tile.Short ? "Make Tall" : "Make Short",
                tile.Short ? "\uE740" : "\uE73F", () =>
            {
                FocusTileAfter(id);
                SetShort(id, !tile.Short);
            }));
        }
        return menu;
    }

    /// <summary>"Move to Page" items, when there is more than one page — arranging across
    /// pages without dragging. The tile's own page is left out.</summary>
    private void AppendMoveToPageSubmenu(MenuFlyout menu, QuickTile tile)
    {
        // With a single page there is nowhere to move to, so no submenu is added.
        if (!_list.HasMultiplePages)
        {
            return;
        }
        var move = new MenuFlyoutSubItem
        {
            Text = "Move to Page",
            Icon = new FontIcon { Glyph = "\uE8DE" },
        };
        foreach (var page in _list.AllPages)
        {
            // The tile's own page is skipped, so the submenu lists only other pages.
            if (page.Id == tile.ResolvedPageId)
            {
                continue;
            }
            var targetId = page.Id;
            var targetName = page.Name;
            var item = new MenuFlyoutItem { Text = targetName };
            item.Click += (_, _) =>
            {
                // The notice is shown after Change returns, whether or not the move changed
                // anything.
                Change(l => l.MoveTile(tile.Id, targetId));
                _notice.Show("Moved to " + targetName, 2);
            };
            move.Items.Add(item);
        }
        // Adds the submenu only if at least one other page was listed, so an empty submenu is
        // never shown.
        if (move.Items.Count > 0)
        {
            menu.Items.Add(move);
        }
    }

    private void SetEditing(bool editing)
    {
        // Edit mode can't be turned on with an empty list: with zero tiles _editing stays false.
        // The page is then reloaded in either case.
        _editing = editing && _list.Tiles.Count > 0;
        Reload();
    }

    private void Remove(string id)
    {
        // The name is read before removal, while the tile is still in the list. An unknown id
        // gives a null name, and no notice is shown.
        var name = _list.Tiles.FirstOrDefault(t => t.Id == id)?.Name;
        Change(l => l.Remove(id));
        if (name != null)
        {
            _notice.Show("Removed " + name, 2);
        }
    }

    private void Duplicate(string id)
    {
        // The copy is set inside the Change lambda. If it is still null afterward, no notice is
        // shown.
        QuickTile copy = null;
        Change(l => copy = l.Duplicate(id));
        if (copy != null)
        {
            _notice.Show("Duplicated " + copy.Name, 2);
        }
    }

    private void SetWide(string id, bool wide)
    {
        Change(l => l.SetWide(id, wide));
    }

    private void SetSize(string id, QuickTileSize size)
    {
        Change(l => l.SetSize(id, size));
    }

    private void SetShort(string id, bool isShort)
    {
        Change(l => l.SetShort(id, isShort));
    }

    /// <summary>
    /// Replaces the tile only when its width or height actually differs, and clears Size so Wide
    /// and Short alone govern. For example, a wide, tall tile set to wide and short becomes Wide
    /// true, Short true, Size null.
    /// </summary>
    private void SetDimensions(string id, bool wide, bool isShort)
    {
        Change(l =>
        {
            var tile = l.Tiles.FirstOrDefault(t => t.Id == id);
            if (tile != null && (tile.Wide != wide || tile.Short != isShort))
            {
                l.Replace(tile with { Wide = wide, Short = isShort, Size = null });
            }
        });
    }

    /// <summary>
    /// With several pages the step stays within the current page; otherwise it moves over the whole
    /// list. The notice appears only when the list reports that a move happened.
    /// </summary>
    private void Step(string id, int delta)
    {
        var moved = false;
        Change(l => moved = _list.HasMultiplePages
            ? l.StepOnPage(id, delta, _currentPage)
            : l.Step(id, delta));
        if (moved)
        {
            _notice.Show(delta < 0 ? "Moved up" : "Moved down", 2);
        }
    }

    // ---- Running -----------------------------------------------------------------------------

    /// <summary>Tap entry point: runs the tile's action and logs a failure by the tile's kind
    /// and the exception's type only — never its prompts, words, or names. Cancellation is
    /// left to the caller.</summary>
    private async Task RunLoggedAsync(QuickTile tile)
    {
        // The filter lets OperationCanceledException pass through to the caller. Every other
        // failure is logged and swallowed.
        try
        {
            await RunTileAsync(tile);
        }
        catch (System.Exception error) when (error is not OperationCanceledException)
        {
            // Only the tile's kind and the exception's type name are logged, never the exception's
            // message.
            AppLog.Note("quick-actions", "tap " + tile.Kind + " failed: " + error.GetType().Name);
        }
    }

    /// <summary>Opens the Bot's chat and, once it is on screen, either starts Talk to Bot
    /// (<paramref name="startTalk"/>) or puts focus on the composer's microphone.</summary>
    private async Task OpenBotVoiceAsync(string profile, QuickTile tile, bool startTalk)
    {
        // A missing hub leaves row null, so it gives the same missing-bot notice as an unknown
        // profile.
        var hub = ListsHub.Current;
        var row = hub?.Bots.Bot(profile);
        if (row == null)
        {
            await NoticeAsync(QuickTileRules.MissingBot(tile), "Couldn’t Run That Action");
            return;
        }
        string botChat = null;
        // A failed chat-id lookup is ignored: botChat stays null and the search below falls back
        // to any open chat of this bot.
        try
        {
            botChat = await hub.Bots.BotChatIdAsync(profile);
        }
        catch (System.Exception error) when (error is not OperationCanceledException) { }
        // Any open sheet is dismissed before navigating to the chat.
        _dismissSheet?.Invoke();
        Navigator.Go(new BotChatDestination(row.Model));
        ChatContext openCtx = null;
        // The predicate prefers the exact chat by id when one is known, else any open chat of this
        // bot, and keeps what it finds in openCtx. If none ever appears, the method returns
        // without doing anything more.
        await QuickTileRun.DeliverAsync(() =>
        {
            var context = botChat != null
                ? QuickActionsFeature.FindOpenChat(profile, botChat)
                : null;
            context ??= QuickActionsFeature.FindOpenBotChat(profile);
            openCtx = context;
            return openCtx != null;
        }, 80);
        if (openCtx == null)
        {
            return;
        }
        if (startTalk)
        {
            // Same as tapping the chat composer's own Talk to Bot button.
            TalkFeature.StartTalk(openCtx);
        }
        else
        {
            // Warm the voice device, then focus the composer's microphone.
            VoiceMemosFeature.EnsureStarted();
            // Looks for the mic control by its automation id among the composer's trailing
            // controls; if there is none, nothing is focused.
            openCtx.ComposerTrailing.Children
                .OfType<Control>()
                .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "composer.mic")
                ?.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>Opens the Bot's chat and types the prepared words into it once it is on screen.
    /// Without a known chat for the Bot, the chat just opens.</summary>
    private async Task SendInBotChatAsync(string profile, string words)
    {
        var hub = ListsHub.Current;
        var sendRow = hub?.Bots.Bot(profile);
        if (sendRow == null)
        {
            // Unlike the voice path, this notice names the profile directly.
            await NoticeAsync("IxdaZo has no bot named “" + profile + "”.", "Couldn’t Start a New Chat");
            return;
        }
        string botChat = null;
        try
        {
            botChat = await hub.Bots.BotChatIdAsync(profile);
        }
        catch (System.Exception error) when (error is not OperationCanceledException) { }
        _dismissSheet?.Invoke();
        Navigator.Go(new BotChatDestination(sendRow.Model));
        // With no known chat id the chat is only opened; the prepared words are not sent.
        if (botChat == null)
        {
            return;
        }
        // DeliverAsync reporting false is only logged; the user sees the chat open without the
        // words.
        if (!await QuickTileRun.DeliverAsync(() => QuickActionsFeature.SendInOpenChat(profile, botChat, words), 80))
        {
            AppLog.Note("quick-actions", "send in bot chat: the chat never came up for its words");
        }
    }

    /// <summary>Background send with the outcome shown on the tile: running while it goes,
    /// then Sent or Failed, and a line saying what happened.</summary>
    private async Task SendBackgroundWithFeedbackAsync(string tileId, string profile, string fallbackBotName, string words)
    {
        var hub = ListsHub.Current;
        var client = AppState.Client;
        // Both a client and a hub are needed. Without either, the tile records an "Offline"
        // failure and a failure message is shown.
        if (client == null || hub == null)
        {
            var needsApp = new QuickTileSaid.Failed("Open IxdaZo once so it knows your bots, then run the shortcut again.");
            _live.RecordFeedback(tileId, false, "Offline");
            Say(needsApp);
            return;
        }
        // Running is set before the try, so the finally block clears it even if the send throws.
        _live.SetRunning(tileId, true);
        try
        {
            // The Bot's display name, else the tile's saved one, else the profile itself.
            var botName = BotName(profile) ?? fallbackBotName ?? profile;
            var result = await QuickTileRun.SendInBackgroundAsync(
                client, profile, botName,
                ct => hub.Bots.BotChatIdAsync(profile, ct),
                words);
            AppLog.Note("quick-actions",
                result is QuickTileSaid.Done ? "send: sent" : "send: failed");
            // Only a Done result counts as success and records "Sent"; any other result records
            // "Failed".
            _live.RecordFeedback(tileId, result is QuickTileSaid.Done,
                result is QuickTileSaid.Done ? "Sent" : "Failed");
            Say(result);
        }
        finally
        {
            _live.SetRunning(tileId, false);
        }
    }

    private async Task RunJobWithFeedbackAsync(string tileId, string key, string name)
    {
        var jobs = Features.Jobs.JobsServices.Store;
        // Known jobs are passed only when the store's scope is "all"; otherwise QuickTileRun.Job
        // gets null.
        var job = QuickTileRun.Job(key, jobs?.Scope == "all" ? KnownJobs(jobs) : null);
        // Uses the store's API if there is one, else a new JobsApi over the client's session. If
        // neither exists, the tile records "Missing".
        var api = jobs?.Api ?? (AppState.Client != null ? new JobsApi(AppState.Client.Session) : null);
        if (job == null || api == null)
        {
            _live.RecordFeedback(tileId, false, "Missing");
            Say(new QuickTileSaid.Failed("“" + name + "” isn’t on this gateway."));
            return;
        }
        _live.SetRunning(tileId, true);
        try
        {
            var result = await QuickTileRun.RunJobAsync(api, job.Value.Profile, job.Value.Id, name);
            AppLog.Note("quick-actions",
                result is QuickTileSaid.Done ? "run job: started" : "run job: refused");
            // A Done result records "Running", because the job has only started; any other result
            // records "Failed".
            _live.RecordFeedback(tileId, result is QuickTileSaid.Done,
                result is QuickTileSaid.Done ? "Running" : "Failed");
            Say(result);
            // The refresh is started but not awaited.
            jobs?.RefreshAsync(); // so the result shows in its place on Scheduled Work
        }
        finally
        {
            _live.SetRunning(tileId, false);
        }
    }

    /// <summary>
    /// Uses the store's title for the job when a store exists, else the tile's own name.
    /// </summary>
    private Task RunJobCardNowAsync(QuickTile tile, CronJob job) =>
        RunJobWithFeedbackAsync(tile.Id, job.Key, Features.Jobs.JobsServices.Store?.Title(job) ?? tile.Name);
}
