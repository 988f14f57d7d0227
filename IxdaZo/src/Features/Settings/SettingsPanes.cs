/*
 * Builds the settings category pages and their subpages as WinUI controls in code. Category picks
 * a top-level page builder from a SettingsCategory, and PageFor maps a string id to a title and a
 * page builder that has not run yet; Go ties the two together by pushing that pair onto the
 * SettingsPage. The General page subscribes to the config store and two reminder events, rebuilds
 * its whole content on every change, and unsubscribes when it is unloaded. The Appearance page
 * reads ThemeService state once when it is built. Its controls write back through ThemeService
 * setters, and its reset asks for confirmation before clearing the theme, both backdrops and the
 * bot chat style.
 */
using System;
using System.Linq;
using IxdaZo.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Settings;

/// <summary>
/// Every settings category page and subpage. The pane shell (<see cref="SettingsPage"/>) owns
/// the back-navigation.
/// </summary>
internal static partial class SettingsPanes
{
    /// <summary>
    /// Icon glyph strings passed as the first argument of the row, toggle and nav helpers.
    /// </summary>
    private const string GBell = "\uEA8F";
    private const string GHalf = "\uE793";
    private const string GPalette = "\uE790";
    private const string GDesktop = "\uE7F4";
    private const string GText = "\uE8D2";
    private const string GWrench = "\uE90F";
    private const string GClock = "\uE823";
    private const string GClip = "\uE723";
    private const string GFolder = "\uE8B7";
    private const string GSmile = "\uE76E";
    private const string GSpeaker = "\uE767";
    private const string GNote = "\uE8D6";
    private const string GMic = "\uE720";
    private const string GInfo = "\uE946";
    private const string GPlay = "\uE768";
    private const string GLink = "\uE8A7";
    private const string GRing = "\uEA3A";
    private const string GDensity = "\uE8FD";
    private const string GBubbles = "\uE8F2";
    private const string GSidebar = "\uE90C";
    private const string GSparkle = "\uE734";
    private const string GKey = "\uE8D7";
    private const string GBolt = "\uE945";
    private const string GCard = "\uE8C7";
    private const string GPeople = "\uE77B";
    private const string GHook = "\uE71B";
    private const string GImport = "\uE896";
    private const string GTransparency = "\uE7F4";
    private const string GCorners = "\uE739";
    private const string GStrip = "\uE8A1";
    private const string GSend = "\uE724";
    private const string GResume = "\uE777";
    private const string GTip = "\uE82F";
    private const string GUpdate = "\uE895";

    /// <summary>
    /// Re-reads FilePreferences.Shared on every access instead of caching it; General wraps it in a
    /// CompletionSoundPrefs.
    /// </summary>
    private static Taltedex.Core.Transcripts.IPreferences Prefs => IxdaZo.Features.Transcript.FilePreferences.Shared;

    /// <summary>
    /// Created on the first SystemReduceTransparency call and then kept for the life of the
    /// process; it stays null until then.
    /// </summary>
    private static global::Windows.UI.ViewManagement.UISettings? _uiSettings;

    /// <summary>
    /// Returns true when Windows reports advanced effects as disabled, so "reduce transparency" is
    /// the negation of AdvancedEffectsEnabled.
    /// </summary>
    private static bool SystemReduceTransparency()
    {
        try
        {
            // The ??= builds the UISettings instance only once; later calls reuse it and just read
            // the current flag.
            return !(_uiSettings ??= new global::Windows.UI.ViewManagement.UISettings())
                .AdvancedEffectsEnabled;
        }
        catch
        {
            // On any exception, including a failure to create UISettings, the system is treated as
            // not reducing transparency. The window transparency toggle then stays enabled.
            return false;
        }
    }

    // ── Category overview pages (top level) ──────────────────────────────────────────────

    public static FrameworkElement Category(SettingsPage page, Taltedex.Core.Settings.SettingsCategory c) => c switch
    {
        Taltedex.Core.Settings.SettingsCategory.General => General(page),
        Taltedex.Core.Settings.SettingsCategory.Appearance => Appearance(page),
        Taltedex.Core.Settings.SettingsCategory.Chat => Chat(page),
        Taltedex.Core.Settings.SettingsCategory.Sounds => Notifications(),
        Taltedex.Core.Settings.SettingsCategory.Gateway => TaltedexCategory(page),
        Taltedex.Core.Settings.SettingsCategory.Account => AccountsCategory(page),
        Taltedex.Core.Settings.SettingsCategory.Tools => ToolsCategory(page),
        Taltedex.Core.Settings.SettingsCategory.About => AboutCategory(page),
        _ => AboutCategory(page),
    };

    // ── Subpages, addressable by id ──────────────────────────────────────────────────────

    public static (string Title, Func<FrameworkElement> Build)? PageFor(SettingsPage page, string target) => target switch
    {
        "theme" => ("Theme", () => Theme()),
        "chat-bubbles" => ("Chat Bubbles", () => ChatBubblesPage()),
        "backgrounds" => ("Backgrounds", () => BackgroundsPane.Make()),
        "tool-calls" => ("Tool Calls", () => ToolCalls()),
        "notifications" => ("Notifications", () => Notifications()),
        "proactivity-beta" => ("Proactivity (Beta)", () => ProactivityBetaPane.Make(page)),
        "models" => ("Models", () => ModelSettingsPane.MakeHub(page)),
        "main-model" => ("Main Model", () => ModelSettingsPane.MakeMainModel(page)),
        "fallback-models" => ("Fallback Models", () => ModelSettingsPane.MakeFallbackModels(page)),
        "auxiliary-models" => ("Auxiliary Models", () => ModelSettingsPane.MakeAuxiliaryModels(page)),
        "moa" => ("Mixture of Agents", () => ModelSettingsPane.MakeMoa(page)),
        "tile-model" => ("Tile Model", () => TileModelPane.Make(page)),
        "voice" => ("Voice", () => Voice()),
        "sessions" => ("Archiving & Project Folder", () => Sessions()),
        "provider-accounts" => ("Provider Accounts", () => ProviderAccounts()),
        "browser-cloud" => ("Browser Use Cloud", () => IxdaZo.Features.Browser.BrowserFeature.BuildCloudSettingsContent()),
        "vault" => ("Passwords", () => VaultPane(page)),
        "providers" => ("Providers", () => ModelSettingsPane.MakeProviders()),
        "keys" => ("Keys", () => ModelSettingsPane.MakeKeys()),
        "billing" => ("Billing", () => ModelSettingsPane.MakeBilling()),
        "sidebar" => ("Sidebar", () => SidebarSettingsPage.Make()),
        "about" => ("About", () => About(page)),
        "diagnostics" => ("Diagnostics", () => DiagnosticsPane.Make()),
        "licenses" => ("Open-Source Licenses", () => Licenses(page)),
        _ => null,
    };

    /// <summary>
    /// Unknown ids make PageFor return null, which does not match the positional pattern, so a
    /// mistyped target does nothing and raises no error. The builder delegate is passed as is, not
    /// a page that has already been built.
    /// </summary>
    private static void Go(SettingsPage page, string target)
    {
        if (PageFor(page, target) is var (title, build))
        {
            page.Push(title, build);
        }
    }

    /// <summary>
    /// Builds the page titled "Notifications", the General category. The returned
    /// ContentControl is a stable host whose Content is replaced on every Render.
    /// </summary>
    private static FrameworkElement General(SettingsPage page)
    {
        // IsTabStop is false so the wrapper itself never takes keyboard focus. Stretch alignment
        // lets each rebuilt content fill the pane width.
        var host = new ContentControl { IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Created once per page build and captured by every Render, so the sound toggle always
        // reads and writes the same preferences object.
        var soundPrefs = new Taltedex.Core.Settings.CompletionSoundPrefs(Prefs);
        // Without an AppState.Client there is no store. The quiet cards then show both toggles
        // off, and the version-up cards are left out entirely.
        var configStore = IxdaZo.Services.AppState.Client is { } client
            ? ConfigStore(client) : null;
        // Set on Unloaded and never reset. From then on Render returns at once, even if the same
        // host is loaded again.
        bool disposed = false;
        // The handler is attached before LoadAsync starts, so a Changed raised when the load
        // finishes is not missed. LoadAsync is not awaited, so the first Render below runs with
        // whatever Config holds at that moment.
        if (configStore is not null) { configStore.Changed += OnStoreChanged; configStore.LoadAsync(); }
        // These are static events; until the handler is removed they keep the closure, and with it
        // the host, reachable.
        Taltedex.Core.Notifications.AddOnReminder.Changed += OnStoreChanged;
        Taltedex.Core.Capabilities.PluginUpdateReminder.Changed += OnStoreChanged;
        host.Unloaded += OnHostUnloaded;
        // Renders once before returning so the host has content at once, even before the store
        // load finishes.
        Render();
        return host;

        // Every source rebuilds the whole page rather than patching single controls, so each
        // toggle shows the latest stored value. The sources may raise off the UI thread, so the
        // rebuild is queued onto the host's.
        void OnStoreChanged() => host.DispatcherQueue?.TryEnqueue(Render);

        // A quiet happening's switch, saved into the gateway's settings.
        ToggleSwitch Switch(bool on, string key, string name)
        {
            var toggle = new ToggleSwitch { IsOn = on, OnContent = "", OffContent = "", MinWidth = 0, IsEnabled = configStore?.Config is not null };
            AutomationProperties.SetName(toggle, name);
            toggle.Toggled += (_, _) => { if (toggle.IsOn != on) configStore?.Set(key, System.Text.Json.Nodes.JsonValue.Create(toggle.IsOn)); };
            return toggle;
        }
        ToggleSwitch offlineToggle(bool on) => Switch(on, IxdaZo.Features.Notifications.CompactNotificationPreferences.OfflineKey, "Bot went quiet");
        ToggleSwitch completionToggle(bool on) => Switch(on, IxdaZo.Features.Notifications.CompactNotificationPreferences.CompletionKey, "Reply finished");
        TextBlock versionUpBodyLabel(bool on) => new() { Text = on ? "On" : "Off", Foreground = Kit.B("TextFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };

        // The document with the reminder turned on or off, and the store told of it.
        System.Text.Json.Nodes.JsonNode DocWithVersionUpReminder(System.Text.Json.Nodes.JsonNode doc, bool on) =>
            Taltedex.Core.Settings.ConfigPath.Set(doc.DeepClone(), TelegramVersionUpReminderPolicy.ConfigKey, System.Text.Json.Nodes.JsonValue.Create(on));
        void WriteVersionUpReminder(System.Text.Json.Nodes.JsonNode doc) =>
            configStore?.Set(TelegramVersionUpReminderPolicy.ConfigKey, Taltedex.Core.Settings.ConfigPath.Get(doc, TelegramVersionUpReminderPolicy.ConfigKey)?.DeepClone()!);

        // Removes exactly the three subscriptions made above. A new change source added to General
        // needs its matching removal here, or the static events keep the page alive.
        void OnHostUnloaded(object sender, RoutedEventArgs e)
        {
            disposed = true;
            if (configStore is not null) configStore.Changed -= OnStoreChanged;
            Taltedex.Core.Notifications.AddOnReminder.Changed -= OnStoreChanged;
            Taltedex.Core.Capabilities.PluginUpdateReminder.Changed -= OnStoreChanged;
        }

        // Builds a fresh reminders stack each time. AppendSection runs before appendVersionUp,
        // which fixes the order of the cards on screen.
        void Render()
        {
            if (disposed) return;
            var reminders = new StackPanel { Spacing = 12 };
            AppendSection(reminders);
            appendVersionUp(reminders);
            // Replacing Content throws away the previous controls. No control state carries over
            // between renders, and everything is read again from soundPrefs and the store's
            // document.
            host.Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(22, 6, 22, 22),
                Children =
                {
                    new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold,
                      Text = "Notifications", TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = IxdaZo.Features.Notifications.NotificationsPagePolicy.PageDescription,
                        FontSize = 12, LineHeight = 18, Foreground = Kit.B("TextFillColorSecondaryBrush"),
                        Margin = new Thickness(0, -4, 0, 0), TextWrapping = TextWrapping.Wrap,
                        MaxWidth = Kit.PageContentMaxWidth, HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top },
                    Kit.Section("Sound",
                        "Bounce and color marks stay on; only the sound is optional.",
                        Kit.Toggle(GSpeaker, "Play a sound when a reply finishes", null,
                            soundPrefs.IsOn, on => soundPrefs.IsOn = on,
                            "setting.notifications.sound")),
                    Kit.Section("Reminders",
                        "Off by default. Turning one ON is what makes the bell ring; nothing else about notifications changes.",
                        reminders),
                },
            };
        }

        // Adds the card for quiet happenings. Its two toggles start from flags that
        // CompactNotificationPreferences.Read takes from the store's current document.
        void AppendSection(Panel stack)
        {
            // With no store or no document yet, both flags default to false. For example, with no
            // client the pair is (false, false) and both toggles start off. The tuple names must
            // match what Read returns, because off.Offline and off.Completion are used below.
            var off = configStore?.Config is { } doc
                ? IxdaZo.Features.Notifications.CompactNotificationPreferences.Read(doc)
                : (Offline: false, Completion: false);
            stack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        PowerToast("\uE945", "Quiet happenings", "No sound — a banner and the taskbar dot.", new Border
                        {
                            CornerRadius = new CornerRadius(4),
                            Background = Kit.B("ControlFillColorDefaultBrush"),
                            Padding = new Thickness(6, 2, 6, 2),
                            Child = new TextBlock { Text = "Off by default", FontSize = 10, Foreground = Kit.B("TextFillColorTertiaryBrush") },
                        }),
                        Labelled("\uEA8F", "Bot went quiet", "Fires once as a bot goes quiet; another nudge only if it stays quiet 10 more minutes.",
                            offlineToggle(off.Offline)),
                        Labelled("\uE73E", "Reply finished", "Fires once per bot, only when more than one bot is working.",
                            completionToggle(off.Completion)),
                        Labelled("\uE946", "Quiet, first replies and chat size", "Named in Chat Bubbles, where they live.",
                            Kit.Nav("\uE790", "Go to Chat Bubbles", null, () => Go(page, "chat-bubbles"))),
                    },
                },
            });
        }

        // Adds the version-up card, and under it the release check card when opted in. Both depend
        // on the store's document.
        void appendVersionUp(Panel stack)
        {
            // Before the store has a document, nothing is added. The cards appear on the next
            // Render, once Changed fires.
            if (configStore?.Config is not { } doc)
            {
                return;
            }
            // Read once per render. The toggle below starts from this value and also decides
            // whether the second card is shown.
            var optedIn = TelegramVersionUpReminderPolicy.IsOptedIn(doc);
            var reminder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        PowerToast(TelegramVersionUpReminderPolicy.ReminderTitle, "Banner and sound. The add-on still posts into the shared bot group.", new Border
                        {
                            CornerRadius = new CornerRadius(4),
                            Background = Kit.B("ControlFillColorDefaultBrush"),
                            Padding = new Thickness(6, 2, 6, 2),
                            Child = new TextBlock { Text = "Off by default", FontSize = 10,
                                Foreground = Kit.B("TextFillColorTertiaryBrush") },
                        }),
                        Labelled("\uEA8F", "Party chat add on", "Out of the box, a phone bot gets no much needed assistance. Every time someone writes a bot in PM, you write the same answer for every user, copied from an earlier conversation, helping only one person at a time, while others remain lost - until one day an upstream change lands that this Mac couldn't keep up with blindly. This add on means your phone bot can respond to multiple users using the same answer which you can keep updated in the shared bot group.",
                            versionUpBodyLabel(optedIn)),
                        Kit.Toggle("\uEA8F",
                            TelegramVersionUpReminderPolicy.ReminderTitle,
                            "Out-of-the-box Telegram bots paraphrase every reply from scratch, which becomes the top WTF the instant Schnitzel moves first. This add-on remembers what you say in PMs, so the bot quotes you word for word, and what your team answers in the group, so the whole team cites one answer. Every time someone writes a bot in PM, Turn on what you say and what the group answers.",
                            optedIn,
                            on => WriteVersionUpReminder(DocWithVersionUpReminder(doc, on)),
                            TelegramVersionUpReminderPolicy.SettingAutomationId,
                            true),
                    },
                },
            };
            // The first card is always added once a document exists; the second depends on the
            // opt-in flag below.
            stack.Children.Add(reminder);
            // Opted out gives one card; opted in gives two. Turning the toggle on only adds the
            // release check card after a store change triggers a new Render.
            if (!optedIn)
            {
                return;
            }
            // The small badge in the release check card's header.
            var update = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = Kit.B("ControlFillColorDefaultBrush"),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock { Text = "Release check", FontSize = 10,
                    Foreground = Kit.B("TextFillColorTertiaryBrush") },
            };
            // The release check card, built only when the user has opted in. It shows
            // PluginUpdateReminderPolicy's title and description.
            var updateReminder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 14, 16, 14),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        PowerToast(PluginUpdateReminderPolicy.ReminderTitle, PluginUpdateReminderPolicy.Description, update),
                        Kit.Toggle(
                            PluginUpdateReminderPolicy.ReminderGlyph,
                            PluginUpdateReminderPolicy.ReminderTitle,
                            "Point at an exact version_json@VERSION dispatch ref. Schnitzel is refused first unless that ref resolves to 0.108.2, or to an update_stage newer than 0.108.1, and the release reports cleanly upgrade_available there.",
                            true,
                            _ => { },
                            PluginUpdateReminderPolicy.ToggleAutomationId,
                            false),
                    },
                },
            };
            // Added after the version-up card, so it sits directly beneath it.
            stack.Children.Add(updateReminder);
        }
    }

    /// <summary>
    /// A rounded badge with white semibold 11-point text. With a corner radius of 10 and a one-line
    /// text this small, the ends come out fully rounded.
    /// </summary>
    private static Border ReminderBadge(string text) => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(7, 1, 7, 2),
        Background = Kit.B("SystemFillColorCriticalBrush"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
        },
    };

    /// <summary>A card's heading: an optional glyph, the title and what it does, and a badge on the right.</summary>
    private static UIElement PowerToast(string glyph, string title, string detail, UIElement badge)
    {
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (glyph.Length > 0) head.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, VerticalAlignment = VerticalAlignment.Top });
        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        words.Children.Add(new TextBlock { Text = detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Kit.B("TextFillColorSecondaryBrush") });
        Grid.SetColumn(words, 1);
        head.Children.Add(words);
        if (badge is FrameworkElement b) b.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn((FrameworkElement)badge, 2);
        head.Children.Add(badge);
        return head;
    }

    private static UIElement PowerToast(string title, string detail, UIElement badge) => PowerToast("", title, detail, badge);

    /// <summary>One line of a card: a glyph, the title with its note beneath, and the control on the right.</summary>
    private static UIElement Labelled(string glyph, string title, string detail, UIElement control)
    {
        var row = Kit.Row(glyph, title, detail, control, null);
        AutomationProperties.SetName(row, title);
        return row;
    }

    /// <summary>
    /// Wraps a Kit.Row in a transparent, borderless, zero-padding Button so the whole row is one
    /// click target. The trailing area holds the badge, then a small chevron glyph. The same id
    /// serves as the row's id, the button's Tag and its AutomationId.
    /// </summary>
    private static Button ReminderNavRow(string glyph, string title, UIElement badge, Action open, string id)
    {
        var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        trailing.Children.Add(badge);
        trailing.Children.Add(new FontIcon
        {
            Glyph = "\uE76C", FontSize = 11,
            Foreground = Kit.B("TextFillColorTertiaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var row = Kit.Row(glyph, title, null, trailing, id);
        var button = new Button
        {
            Content = row,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Tag = id,
        };
        // The button's content is a composite row, so the title is set as its accessible name
        // explicitly.
        AutomationProperties.SetName(button, title);
        AutomationProperties.SetAutomationId(button, id);
        // Each click calls the supplied open callback, for example a Go call to a subpage id.
        button.Click += (_, _) => open();
        return button;
    }

    /// <summary>One summary for the backgrounds row: Chat's when it has a source, else Sidebar's.</summary>
    private static string BackdropSummary()
    {
        // Loads both places on every call, so the summary reflects the stored prefs at build time.
        // If Chat has no source, Sidebar's prefs provide the summary. Chat's prefs are passed to
        // Summary in either case, so Summary(chat) is called on Chat or on Sidebar.
        var chat = BackdropPainter.Prefs.Load(Taltedex.Core.Settings.BackdropPlace.Chats);
        var sidebar = BackdropPainter.Prefs.Load(Taltedex.Core.Settings.BackdropPlace.App);
        return (chat.Source is not null ? chat : sidebar).Summary(chat);
    }

    // ── Appearance ───────────────────────────────────────────────────────────────────────

    private static FrameworkElement Appearance(SettingsPage page)
    {
        // A snapshot taken once. The shown code subscribes to no theme change here, so the rows
        // reflect the state at the moment the page was built.
        var state = ThemeService.State;
        // Read once and used three times: for the effective toggle value, for whether the toggle
        // is enabled, and for the footer text of the Look section.
        bool systemReduce = SystemReduceTransparency();
        UIElement appearanceRow;
        // When the current skin forces an appearance, a read-only text row shows the forced title
        // in place of a picker. Otherwise the picker lists every AppearanceSetting value,
        // preselects ThemeService.Chosen and writes through SetAppearance. Both branches keep the
        // row id "row:appearance".
        if (Taltedex.Core.Settings.Appearance.ForcedBy(state.Skin) is { } forced)
            appearanceRow = Kit.Row(
                GHalf, "Light or Dark", null,
                new TextBlock { Text = Taltedex.Core.Settings.Appearance.Title(forced),
                    Foreground = Kit.B("TextFillColorSecondaryBrush") },
                "row:appearance");
        else
            appearanceRow = Kit.Picker(
                GHalf, "Light or Dark", null,
                Enum.GetValues<Taltedex.Core.Settings.AppearanceSetting>()
                    .Select(a => (Taltedex.Core.Settings.Appearance.Title(a), a)).ToList(),
                ThemeService.Chosen, ThemeService.SetAppearance, "row:appearance");
        // The last argument enables the toggle only when the system is not reducing transparency.
        // For example, with Windows effects off, systemReduce is true and the toggle is disabled.
        // It shows WindowTransparency.IsEffective(true) rather than the stored choice.
        var windowTransparency = Kit.Toggle(
            GTransparency, "Window Transparency",
            null,
            Taltedex.Core.Settings.WindowTransparency.IsEffective(systemReduce),
            on => ThemeService.SetWindowTransparency(on), "row:window-transparency",
            !systemReduce);
        // Kit.Toggle returns a container rather than the switch itself. The automation id
        // therefore goes on each ToggleSwitch inside it, and the container keeps its row id.
        foreach (var toggle in windowTransparency.Children.OfType<ToggleSwitch>())
        {
            AutomationProperties.SetAutomationId(
                toggle, "settings.window-transparency");
        }
        // Built only for the Desktop Look. Otherwise they stay null and are passed to the Look
        // section as null entries.
        Grid? highContrast = null; UIElement? corners = null; // Desktop Look only
        if (state.DesktopLook)
        {
            highContrast = Kit.Toggle(
                GHalf, "High Contrast",
                null,
                state.HighContrast, on => ThemeService.SetHighContrast(on), "row:high-contrast");
            foreach (var toggle in highContrast.Children.OfType<ToggleSwitch>())
            {
                AutomationProperties.SetAutomationId(toggle, "theme.highContrast");
            }
            corners = TaltedexCornersRow(state);
        }
        // Default button is Close, so pressing Enter in the dialog cancels instead of resetting.
        var resetAppearance = Kit.Push("Reset Appearance…", async () =>
        {
            var confirm = new ContentDialog
            {
                Title = "Reset Appearance?",
                Content = new TextBlock
                {
                    Text = Taltedex.Core.Settings.SettingsWords.ResetAppearanceMessage,
                    TextWrapping = TextWrapping.Wrap,
                },
                PrimaryButtonText = "Reset Appearance",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
            };
            // Any result other than Primary, whether Cancel, Escape or a dismissal, returns with
            // nothing changed.
            if (await SafeDialog.ShowAsync(page.XamlRoot, confirm) != ContentDialogResult.Primary)
            {
                return;
            }
            // Clears the theme first, then the Chat and App backdrops, then sets the bot chats
            // style back to its default, Branch. All four make up the reset that the dialog confirms.
            ThemeService.ResetAppearance();
            BackdropPainter.Prefs.Reset(Taltedex.Core.Settings.BackdropPlace.Chats);
            BackdropPainter.Prefs.Reset(Taltedex.Core.Settings.BackdropPlace.App);
            Taltedex.Core.Sessions.BotChatsStylePrefs.Current = Taltedex.Core.Sessions.BotChatsStyleKind.Branch;
        });
        // The button is centered inside a stretched, padded panel, which gives it a full-width row
        // of its own in the last section.
        resetAppearance.HorizontalAlignment = HorizontalAlignment.Center;
        AutomationProperties.SetAutomationId(resetAppearance, "settings.appearance-reset");
        var resetRow = new StackPanel { Padding = new Thickness(14, 10, 14, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch };
        resetRow.Children.Add(resetAppearance);

        // Sections are built in display order. Backgrounds appears only outside the Desktop Look,
        // the density control only when DensityRow.Shown allows it, and High Contrast and corners
        // only inside the Desktop Look.
        return Kit.Page(
            Kit.Section("Look",
                Taltedex.Core.Settings.SettingsWords.LookFooter(state),
                LookModePicker(state),
                appearanceRow,
                Kit.Nav(GPalette, "Theme", state.Skin.Label,
                    () => Go(page, "theme"), "settings.theme-row"),
                windowTransparency, highContrast, corners),
            Kit.Section("Text Size",
                Taltedex.Core.Settings.SettingsWords.ScaleNote,
                UiScaleRow()),
            Kit.Section("Chats", null,
                Kit.Nav(GBubbles, "Chat Bubbles",
                    Taltedex.Core.Settings.ChatBubbles.Value(state),
                    () => Go(page, "chat-bubbles"), "settings.chat-bubbles-row"),
                !state.DesktopLook ? Kit.Nav(GPalette, "Backgrounds",
                    BackdropSummary(), () => Go(page, "backgrounds"),
                    "settings.backgrounds") : null,
                ThinkingBarControl()),
            Kit.Section("Bots & Sessions",
                Taltedex.Core.Settings.DensityRow.ListsNote(state),
                Taltedex.Core.Settings.DensityRow.Shown(state) ? DensityControl(state) : null,
                BotChatsStyleControl(),
                WorkingRingRow()),
            Kit.Section("App", null,
                Kit.Nav(GSidebar, "Sidebar", null,
                    () => Go(page, "sidebar"), "settings.tab-order"),
                ChatsUnderBotsControl()),
            Kit.Section(null, Taltedex.Core.Settings.DeviceWord.OnlyHere,
                resetRow));
    }

    /// <summary>
    /// Two cards in equal star columns form a choice between two options. Native is selected when
    /// DesktopLook is false, and Taltedex when it is true, so exactly one card shows as selected.
    /// </summary>
    private static FrameworkElement LookModePicker(Taltedex.Core.Settings.ThemeState state)
    {
        var root = new Grid
        {
            ColumnSpacing = 10,
            Padding = new Thickness(14, 12, 14, 12),
            Tag = "row:desktop-look",
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AutomationProperties.SetAutomationId(root, "theme.desktopLook");
        // The second argument is the DesktopLook value the card stands for, and the third marks it
        // as the current choice.
        var native = LookCard("Native", false, !state.DesktopLook, state);
        var taltedex = LookCard("Taltedex", true, state.DesktopLook, state);
        root.Children.Add(native);
        // Native stays in the default column 0; only the Taltedex card needs an explicit column.
        Grid.SetColumn(taltedex, 1);
        root.Children.Add(taltedex);
        return root;
    }
}
