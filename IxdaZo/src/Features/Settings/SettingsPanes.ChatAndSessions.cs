/*
 * Builds the settings panes in code as WinUI element trees, using the Kit helpers for pages,
 * sections and rows. Theme cards draw a skin's seed colours and pick that skin on click. Local
 * preferences are read and written straight through static settings objects, while gateway values
 * go through a GatewayConfigStore that is made once per client and shared by every pane that asks
 * for it. The auto-archive pane shows the shared pattern: draw from the store's cached values,
 * save through the store, reload if the save fails, and redraw on the UI thread whenever the store
 * reports a change. Chat and TaltedexCategory both set page.FileActions, so the page holds the
 * actions of whichever of those panes was built last.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using IxdaZo.Services;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Voice;
using Taltedex.Core;
using Taltedex.Core.Attachments;
using Taltedex.Core.Chat;
using Taltedex.Core.Composer;
using Taltedex.Core.Sessions;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Taltedex.Core.Voice;

namespace IxdaZo.Features.Settings;

/// <summary>
///   The panes of every category. They are kept apart from SettingsPage and its
///   shell, which decides what is shown, from the navigation, and from the files
///   the Taltedex category reads and writes.
/// </summary>
internal static partial class SettingsPanes
{
    /// One skin as a card: a two-color picture of its own dark and light seeds
    /// (or, for a dark-only skin, a single wide one), the tag that calls
    /// it out, the name, and a paragraph of what it is.
    private static FrameworkElement SkinCard(Skin skin, bool chosen, ThemeState state)
    {
        // In the desktop look the picture uses the control shape radius capped at 6, otherwise a
        // fixed 6; a control radius of 10 still gives 6, and a radius of 4 gives 4.
        var silhouette = new Grid { Height = 72, CornerRadius = new CornerRadius(state.DesktopLook ? Math.Min(6, state.ShapeRadius(ShapeRole.Control, 6)) : 6) };
        // A one-look skin fills the whole picture with its light seeds; any other skin is split
        // into light on the left and dark on the right.
        var pair = skin.HasOneLook ? new[] { skin.Light } : new[] { skin.Light, skin.Dark };
        for (var i = 0; i < pair.Length; i++)
        {
            // Each seed gets an equal star column, so two seeds split the width 50/50 and one seed
            // takes all of it.
            silhouette.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var half = Swatch(pair[i]);
            Grid.SetColumn(half, i);
            silhouette.Children.Add(half);
        }

        var name = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        name.Children.Add(new TextBlock { Text = skin.Label, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // The tag appears only when the skin names a mode tag; "Dark Only" gets one glyph, and any
        // other tag text gets the other.
        if (skin.OnlyModeTag is { } onlyMode)
        {
            var tag = new Border
            {
                CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 2),
                Background = Kit.B("HQPressedBrush"),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 4,
                    Children =
                    {
                        new FontIcon { Glyph = onlyMode == "Dark Only" ? "\uE708" : "\uE706", FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = onlyMode, FontSize = 12, FontWeight = FontWeights.SemiBold },
                    },
                },
            };
            name.Children.Add(tag);
        }

        var top = new Grid();
        top.Children.Add(name);
        // The check mark shares the grid cell with the name and is pushed right, so it overlays
        // the same line rather than adding a row.
        if (chosen)
            top.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Right, Foreground = Kit.B("AccentTextFillColorPrimaryBrush") });

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(silhouette);
        body.Children.Add(top);
        body.Children.Add(new TextBlock { Text = skin.Description, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });

        // The chosen card is marked by a 2 px accent border, while other cards get a 1 px card
        // stroke.
        var card = new Button
        {
            Content = body, Padding = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(state.ShapeRadius(ShapeRole.Card, 10)),
            BorderThickness = new Thickness(chosen ? 2 : 1),
            Background = Kit.B("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = chosen ? Kit.B("AccentFillColorDefaultBrush") : Kit.B("CardStrokeColorDefaultBrush"),
        };
        // Screen readers hear ", chosen" on the current skin, and each card gets an automation id
        // built from the skin id, so there is one id per skin.
        AutomationProperties.SetName(card, skin.Label + (chosen ? ", chosen" : ""));
        AutomationProperties.SetHelpText(card, skin.Description);
        AutomationProperties.SetAutomationId(card, "theme.skin." + skin.Id);
        // Whether the card is chosen is fixed when it is built, so clicking the current skin does
        // nothing, and the check mark only moves once the cards are built again.
        card.Click += (_, _) => { if (!chosen) ThemeService.PickSkin(skin.Id); };
        return card;
    }

    /// A miniature of a theme: background, a filled bar, a dimmer one, a card,
    /// a field and an accent spot, drawn with that theme's own colors.
    private static FrameworkElement Swatch(SkinSeeds s)
    {
        // Each call makes a new brush from one seed colour; the brushes are not shared between
        // previews.
        SolidColorBrush C(Rgba c) => new(ThemeService.ToColor(c));
        var preview = new Grid { Background = C(s.Background), Padding = new Thickness(8) };

        var lines = new StackPanel { Spacing = 5 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(new Border { Width = 26, Height = 8, CornerRadius = new CornerRadius(2), Background = C(s.Brand) });
        head.Children.Add(new Border { Width = 46, Height = 4, CornerRadius = new CornerRadius(2), Background = C(s.Foreground), VerticalAlignment = VerticalAlignment.Center });
        lines.Children.Add(head);
        lines.Children.Add(new Border { Width = 76, Height = 3, CornerRadius = new CornerRadius(1.5), HorizontalAlignment = HorizontalAlignment.Left, Background = C(s.MutedForeground) });
        lines.Children.Add(new Border { Height = 12, CornerRadius = new CornerRadius(2), Background = C(s.Card) });
        preview.Children.Add(lines);

        // The field box sits in the same grid cell as the bars and is pinned to the top right, so
        // it overlaps the header line instead of stacking below the card bar.
        preview.Children.Add(new Border
        {
            Width = 28, Height = 9, CornerRadius = new CornerRadius(2), BorderThickness = new Thickness(1),
            BorderBrush = C(s.Border), Background = C(s.Input),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        });
        return preview;
    }

    /// Chats: tool calls and what the message list shows.
    private static FrameworkElement Chat(SettingsPage page)
    {
        var noBeyond = new StackPanel { Padding = new Thickness(14, 10, 14, 10), Tag = "row:attachment-limit" };
        noBeyond.Children.Add(new IxdaZo.Features.Attachments.LargestAttachmentRow());

        // The row is kept in a variable so its switch can be found and given an automation id
        // before it is placed in the page.
        var strip = Kit.Toggle("\uE8A1", "Other Chats at the Top",
            null,
            SessionStripRules.IsEnabled, on => SessionStripRules.IsEnabled = on,
            "row:session-strip");
        // Kit.Toggle returns a panel, and only the ToggleSwitch inside it gets this id; the row
        // keeps its own "row:" tag.
        foreach (var t in strip.Children.OfType<ToggleSwitch>()) AutomationProperties.SetAutomationId(t, "settings.session-strip");

        // Under Models, not its own item: clearing is a control over that
        // page's lists, and kept apart it is one more thing to find.
        UIElement? clearModels = null;
        // Clearing favourites needs a connected client with an account id; without one,
        // clearModels stays null and the Models section is given a null item in its place.
        if (AppState.Client is { AccountId: { } account } client)
        {
            var modelPrefs = IxdaZo.Features.Composer.ComposerServices.Prefs(account);
            var clearStatus = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14, 0, 14, 0), Visibility = Visibility.Collapsed,
                Foreground = Kit.B("TextFillColorSecondaryBrush") };
            var clearWrap = new StackPanel { Spacing = 4 };
            // The UI callback does nothing here, because this pane shows status through
            // StatusChanged below.
            var modelUi = new SettingsFileUi(clearWrap, (_, _) => { });
            var modelActions = new SettingsFileActions(ConfigStore(client), modelUi) { Models = modelPrefs };
            // Registers these actions and their panel with the page; TaltedexCategory later sets
            // this back to null.
            page.FileActions = (modelActions, clearWrap);
            // Status can arrive off the UI thread, so it is queued onto the panel's dispatcher; a
            // null status hides the line, and any text shows it.
            modelActions.StatusChanged += t => clearWrap.DispatcherQueue?.TryEnqueue(() =>
            {
                clearStatus.Text = t ?? "";
                clearStatus.Visibility = t is null ? Visibility.Collapsed : Visibility.Visible;
            });
            var clear = Kit.Push("Clear Model Favorites…", () => modelActions.ConfirmClearModelsAsync(), false);
            AutomationProperties.SetAutomationId(clear, "settings.clear-models");
            clearWrap.Children.Add(Kit.Row("\uE734", "Favorite & Recent Models",
                null, clear, "row:clear-models"));
            clearWrap.Children.Add(clearStatus);
            clearModels = clearWrap;
        }

        // Three sections of local chat settings, then Models, whose last item is the clear panel
        // or null when disconnected.
        return Kit.Page(
            Kit.Section("Conversation Display", null, [
                Kit.Nav("\uE90F", "Tool Calls", ToolCallStyleWords.Title(ChatDisplaySettings.Style), () => Go(page, "tool-calls"), "settings.tool-calls"),
                Kit.Toggle("\uE823", "Fewer Timestamps",
                    "Shows a day line only when the date changes, and a time only under the bot’s replies.",
                    ChatDisplaySettings.FewerTimestamps, on => ChatDisplaySettings.FewerTimestamps = on, "row:fewer-timestamps"),
                Kit.Toggle("\uE76E", "Message Reactions",
                    "Adds Tapbacks to a message’s menu, and lets the bot react to yours.",
                    ChatDisplaySettings.Reactions, on => ChatDisplaySettings.Reactions = on, "row:message-reactions"),
                Kit.Toggle(null, "Greeting on Empty Chats",
                    null,
                    Taltedex.Core.Chat.ChatIntro.IsOn, on => Taltedex.Core.Chat.ChatIntro.IsOn = on, "row:intro-splash"),
            ]),
            Kit.Section("Toolbar & Navigation", null, [
                Kit.Toggle("\uE8B7", "Files Button in Chats",
                    null,
                    ChatPrefs.FileBrowser, on => ChatPrefs.FileBrowser = on,
                    "row:file-browser"),
                strip,
            ]),
            Kit.Section("Sending & New Chats", null, [
                // The note is the shortcut: switching the meaning of Send would
                // be easy to miss otherwise.
                Kit.Picker("\uE724", "Send While Replying",
                    "What Send does while a reply runs: Steer adds your message to that reply, Queue sends it when the reply finishes. Ctrl+Enter does the other one.",
                    new[] { ("Steer", "steer"), ("Queue", "queue") }, ChatPrefs.SendWhileBusy,
                    v => ChatPrefs.SendWhileBusy = v, "row:send-while-busy", Kit.DefaultPickerMaxWidth, true),
                Kit.Toggle("\uE8B7", "New Chat Asks for a Project",
                    "Off, New Chat with a bot picked on Sessions starts in no project at once, with no sheet.",
                    ChatPrefs.NewChatAsksProject, on => ChatPrefs.NewChatAsksProject = on,
                    "row:new-chat-asks-project"),
                noBeyond,
            ]),
            Kit.Section("Models", null, [Kit.Nav("\uE945", "Models", null, () => Go(page, "models"), "settings.models"), Kit.Nav("\uE734", "Auxiliary Models", null, () => Go(page, "auxiliary-models"), "settings.auxiliary-models"), clearModels]));
    }

    /// <summary>
    /// The page is built inside a ContentControl so it can be rebuilt in place without replacing
    /// the element the caller holds.
    /// </summary>
    private static FrameworkElement ToolCalls()
    {
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };

        // Each Build reads the style again, and the collapse section calls Build when a style is
        // picked, so host.Content is replaced with a page that matches the new style.
        void Build()
        {
            var inlineOn = ChatDisplaySettings.Style.Folds();
            host.Content = Kit.Page(
                Kit.Section("Tool Icons", "We always show tool and tool group icons in tool call blocks.", [
                    Kit.Toggle("\uE8D4", "Show Tool Icons", null,
                        Prefs.Get("chatShowToolIcons") != "false",
                        on => Prefs.Set("chatShowToolIcons", on ? "true" : "false"),
                        "row:tool-icons"),
                ]),
                Kit.Section("Collapse Verbose Tool Output", SettingsWords.ToolCallStyleFooter, [
                    new ToolCollapseMocksSection(inlineOn, style => Build(), _ => { }),
                ]));
        }

        // The first build runs before the host is returned, so it never appears empty.
        Build();
        return host;
    }

    /// One radio line: a dot on the left, the words beside it.
    private static UIElement Radio(string group, string title, string? detail, bool on, Action pick, string id)
    {
        var words = new StackPanel { Spacing = 3 };
        words.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (detail is not null)
            words.Children.Add(new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });

        // GroupName ties all lines with the same group into one exclusive set; IsChecked reflects
        // the value at build time.
        var r = new RadioButton { Content = words, GroupName = group, IsChecked = on, Margin = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(r, title);
        AutomationProperties.SetAutomationId(r, id);
        // Help text is set only when there is a detail line, so lines without one carry no empty
        // hint.
        if (detail is not null) AutomationProperties.SetHelpText(r, detail);

        // Programmatic "checked" must not read as a click, or visiting a page
        // would change the settings it shows.
        r.Checked += (_, _) => { if (!on) pick(); };
        return r;
    }

    /// Taltedex itself: the upstream settings that live on the gateway, and the
    /// few preferences this app has of its own.
    private static FrameworkElement TaltedexCategory(SettingsPage page)
    {
        // Cleared first, so the page keeps no file actions from a Chat pane built earlier unless
        // this pane's own section sets them again.
        page.FileActions = null;

        // The file actions section appears only when connected, and model preferences are passed
        // to it only when the client has an account id, otherwise null.
        return Kit.Page(
            Kit.Section("Behavior & Runtime", "Voice’s Read Replies Aloud and Send Memo on Release, and the default project folder, are kept on this PC.", [
                Kit.Nav("\uE945", "Models", null, () => Go(page, "models"), "settings.config.models"),
                Kit.Nav("\uE720", "Voice", null, () => Go(page, "voice"), "settings.config.voice"),
                Kit.Nav("\uE8B7", "Archiving & Project Folder", null, () => Go(page, "sessions"), "settings.sessions"),
                Kit.Nav("\uE8A7", "Browser Use Cloud", null, () => Go(page, "browser-cloud"), "settings.browser-cloud"),
            ]),
            AppState.Client is { } c ? FileActionsSection(page, ConfigStore(c), c.AccountId is { } a ? IxdaZo.Features.Composer.ComposerServices.Prefs(a) : null) : null);
    }

    /// The provider accounts kept in the gateway's config.
    private static FrameworkElement ProviderAccounts()
    {
        // Connected, the accounts pane is bound to this client's shared config store;
        // disconnected, a single placeholder row is shown instead.
        return AppState.Client is { } client
            ? Pages.ProviderAccountsPane.Make(ConfigStore(client))
            : Kit.Page(Kit.Section("Provider Accounts",
                "Connect to your gateway to manage multiple Claude and provider accounts.",
                [Kit.Row(null, "Connect to your gateway to change these settings.", null, null, null)]));
    }

    /// <summary>
    /// One store per client is made on first request and handed back on later calls, so every pane
    /// for that client shares its loaded values and its Changed events.
    /// </summary>
    private static GatewayConfigStore ConfigStore(TaltedexClient client)
    {
        // Set here so it is in place before the first of these stores is built.
        GatewayConfigStore.Log ??= line => AppLog.Note("settings", line);
        // The factory runs only when no store is held for this client yet, building the API over
        // the client's session.
        return ConfigStores.GetValue(client, c => new GatewayConfigStore(new GatewayConfigApi(c.Session, null), false));
    }

    private static FrameworkElement Sessions()
    {
        // Both a client and an account id are needed; without them only the default-folder
        // placeholder is shown.
        if (AppState.Client is not { AccountId: { } projectAccount } client)
            return Kit.Page(Kit.Section("Default Project Folder", Taltedex.Core.Settings.SettingsWords.DefaultFolderFooter,
                [Kit.Row(null, "Connect to your gateway to change these settings.", null, null, null)]));

        var configStore = ConfigStore(client);
        // Auto-archive values come from the gateway store, while the default folder is kept per
        // account.
        return Kit.Page(
            AutoArchiveSections(configStore),
            DefaultFolderSection(projectAccount));
    }

    private static FrameworkElement AutoArchiveSections(GatewayConfigStore store)
    {
        var root = new StackPanel { Spacing = 22 };
        var status = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // True only while Render writes control values, so Toggled events raised by that writing
        // are not saved back to the gateway.
        var syncing = false;

        var toggle = new ToggleSwitch { OnContent = "", OffContent = "", MinWidth = 0 };
        AutomationProperties.SetName(toggle, "Auto-Archive Stale Chats");
        AutomationProperties.SetAutomationId(toggle, "sessions.auto-archive");
        // Toggled fires on programmatic changes too, so the syncing check is what keeps Render
        // from saving; user changes go into the store's draft, which sends them after its pause.
        toggle.Toggled += (_, _) => { if (!syncing) AutoArchive.Toggle(store, toggle.IsOn); };

        // The placeholder shows only when the box is empty; the number input scope asks for a
        // numeric on-screen keyboard.
        var days = new TextBox { PlaceholderText = "30", Width = 70, TextAlignment = TextAlignment.Right, InputScope = NumberScope() };
        AutomationProperties.SetName(days, "Archive After");
        AutomationProperties.SetAutomationId(days, "sessions.auto-archive-days");
        // Enter saves and marks the key handled; leaving the box saves as well, so pressing Enter
        // and then tabbing away sends the same value twice.
        days.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { _ = SaveDaysAsync(); e.Handled = true; } };
        days.LostFocus += (_, _) => _ = SaveDaysAsync();

        var unit = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        unit.Children.Add(days);
        unit.Children.Add(new TextBlock { Text = "days", VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.B("TextFillColorSecondaryBrush") });
        var afterRow = Kit.Row(null, "Archive After", null, unit, "row:auto-archive-days");

        // Folds in and out as the toggle moves, the way the controls under any
        // other switch do on these pages; shown as always-on it read as a bug.
        var daysWrap = new StackPanel();
        daysWrap.Children.Add(new Border { Height = 1, Margin = new Thickness(48, 0, 0, 0), Background = Kit.B("DividerStrokeColorDefaultBrush")});
        daysWrap.Children.Add(afterRow);

        var autoArchive = new StackPanel();
        autoArchive.Children.Add(Kit.Row(null, "Auto-Archive Stale Chats", null, toggle, "row:auto-archive"));
        autoArchive.Children.Add(daysWrap);

        var archiveSection = Kit.Section(null, "Pinned chats are never archived, and nothing is deleted.", [autoArchive]);
        root.Children.Add(status);
        root.Children.Add(archiveSection);

        var daysFilled = false;   // leave what the user is typing alone while it refreshes

        // Writes the store's values into the controls; the day box is filled only on the first
        // pass, after a save, or when it is empty, so a refresh does not overwrite typing in
        // progress.
        void Render()
        {
            syncing = true;
            // Setting IsOn can raise Toggled, which syncing suppresses here.
            toggle.IsOn = AutoArchive.Enabled(store);
            if (!daysFilled || string.IsNullOrWhiteSpace(days.Text))
            {
                days.Text = AutoArchive.StoredDays(store).ToString();
                daysFilled = true;
            }
            // Visibility follows the value just set from the store, not a pending user change.
            daysWrap.Visibility = toggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
            // A failed save shows its card; a failed load its words; otherwise nothing.
            status.Content = store.Failure is { } failure ? SaveFailureCard(store, failure)
                : store.Phase == GatewayConfigStore.LoadPhase.Failed && store.LoadError is { } error
                    ? Kit.Section(AutoArchive.LoadFailedTitle, error, Kit.Push("Try Again", () => _ = store.LoadAsync(true)))
                    : null;
            syncing = false;
        }

        // Store changes may come from a background task, so Render is queued onto the UI thread;
        // it is skipped if the root has no dispatcher.
        void OnChanged() => root.DispatcherQueue?.TryEnqueue(Render);

        // This subscription lasts until the root unloads, because the shared store outlives the
        // pane.
        store.Changed += OnChanged;

        Task SaveDaysAsync()
        {
            // AutoArchive writes a different whole number of 1 or more while the feature is on;
            // other text shows the stored count again, e.g. "abc", "0" and "-3" give it back.
            days.Text = AutoArchive.CommitDays(store, days.Text);
            return Task.CompletedTask;
        }

        // Unsubscribing on unload stops the shared store from keeping this pane's Render alive and
        // calling it.
        root.Unloaded += (_, _) => store.Changed -= OnChanged;
        // The first draw uses whatever the store already holds; the load below is not awaited, and
        // its results arrive through Changed.
        Render();
        _ = store.LoadAsync(false);
        return root;
    }

    /// <summary>
    /// A fresh input scope is made for each call, asking for a number layout.
    /// </summary>
    private static InputScope NumberScope() => new() { Names = { new InputScopeName(InputScopeNameValue.Number) } };
}
