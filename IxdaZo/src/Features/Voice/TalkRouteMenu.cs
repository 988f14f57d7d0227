/*
 * Builds the two WinUI flyouts the voice UI shows: one for audio output routes and one for voice
 * options. The route flyout fetches the current output devices, gives them to the TalkController,
 * and checks the active one; each item calls back into the controller so a pick applies at once.
 * The options flyout reads the session scope, controller state and shared preferences while it is
 * built, then wires its items to talk start/end, engine and live-voice choice, dictation,
 * read-aloud, help and settings. Labels and check marks are set only when a flyout is built.
 */
namespace IxdaZo.Features.Voice;

using Windows.Media.Devices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Taltedex.Core.Settings;
using Taltedex.Core.Voice;
using IxdaZo.Features.Transcript;
using IxdaZo.Pages;
using IxdaZo.Shell;
using IxdaZo.Services;
using UI = Microsoft.UI.Xaml.Controls;

/// <summary>
/// Live editor for the talk route's output device, on the dock and indicator flyouts (menu
/// entries call <see cref="TalkController.SelectRoute"/> so the route changes at once).
/// </summary>
public static class TalkRouteMenu
{
    /// <summary>
    /// Flyout listing the current output routes — clicking one re-routes a live talk instantly.
    /// </summary>
    public static MenuFlyout BuildAudioRouteFlyout(TalkController controller)
    {
        // The route list is fetched fresh on every build, and SetRoutes runs before ActiveRoute is
        // read, so the check mark comes from the controller state after it has seen this exact
        // list.
        var routes = WindowsVoiceAudio.ListOutputRoutes();
        controller.SetRoutes(routes);
        // With no active route, active is null and no item below gets checked.
        var active = controller.ActiveRoute?.Id;
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.TopEdgeAlignedRight };
        // A disabled item that serves only as a heading for the route list.
        flyout.Items.Add(new MenuFlyoutItem { Text = "Audio Output", IsEnabled = false });
        foreach (var route in routes)
        {
            // Any route kind not listed here falls through to the default glyph.
            var glyph = route.Kind switch
            {
                TalkRouteKind.Bluetooth => "\uE702",
                TalkRouteKind.Headphones => "\uE7F6",
                TalkRouteKind.Usb => "\uE88E",
                _ => "\uE767",
            };
            // A ToggleMenuFlyoutItem flips its own check when clicked, but the other route items
            // keep their old checks until the flyout is built again.
            var item = new ToggleMenuFlyoutItem
            {
                Text = route.Name,
                Icon = new FontIcon { Glyph = glyph },
                IsChecked = route.Id == active,
            };
            string routeId = route.Id;
            item.Click += (_, _) => controller.SelectRoute(routeId);
            flyout.Items.Add(item);
        }
        flyout.Items.Add(new MenuFlyoutSeparator());
        var speakToggle = new ToggleMenuFlyoutItem
        {
            Text = "Speak Replies",
            Icon = new FontIcon { Glyph = "\uE995" },
            IsChecked = controller.CurrentState.SpeakReplies,
        };
        AutomationProperties.SetAutomationId(speakToggle, "talk.route.speakReplies");
        // IsChecked is read inside the handler after the click has flipped it, so the controller
        // receives the new value.
        speakToggle.Click += (_, _) => controller.SetSpeakReplies(speakToggle.IsChecked);
        flyout.Items.Add(speakToggle);
        return flyout;
    }


    /// <summary>
    /// Voice options menu: start or end talk, engine and live voice choice, dictation,
    /// read-aloud, help and settings.
    /// </summary>
    public static MenuFlyout BuildVoiceOptionsFlyout(
        ChatContext ctx, TalkController controller,
        bool liveOffered = false, bool grokOffered = false)
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.TopEdgeAlignedRight };
        // MemoScope is used when present and DraftScope otherwise, so the start/end choice follows
        // the scope the session currently has.
        var scope = ctx.Session.MemoScope ?? ctx.Session.DraftScope;
        // The click handler below uses this snapshot rather than asking the controller again, so a
        // talk that ends elsewhere while the menu is open still leads to End being called.
        var activeHere = controller.IsActiveIn(scope);
        var startEnd = new MenuFlyoutItem
        {
            Text = activeHere ? "End Voice Conversation" : "Start Voice Conversation",
            Icon = new FontIcon { Glyph = activeHere ? "\uE71A" : "\uE995" },
        };
        AutomationProperties.SetAutomationId(startEnd, "voice.menu.talk");
        startEnd.Click += (_, _) =>
        {
            if (activeHere)
            {
                controller.End(TalkEnd.User);
            }
            else
            {
                TalkFeature.StartTalk(ctx);
            }
        };
        flyout.Items.Add(startEnd);

        // Engine submenu — dimmed when unavailable.
        var engineMenu = new MenuFlyoutSubItem
        {
            Text = $"Voice Mode ({TalkEngineInfo.Label(controller.PreferredEngine)})",
            Icon = new FontIcon { Glyph = "\uE7F5" },
        };
        // Classic is always enabled, while the two live engines depend on the caller's flags;
        // AddEngineItem still enables whichever engine is currently preferred.
        AddEngineItem(engineMenu, controller, TalkEngine.Classic, enabled: true);
        AddEngineItem(engineMenu, controller, TalkEngine.GptLive, enabled: liveOffered);
        AddEngineItem(engineMenu, controller, TalkEngine.GrokLive, enabled: grokOffered);
        flyout.Items.Add(engineMenu);

        TalkEngine prefEngine = controller.PreferredEngine;
        // The live-voice submenu appears only when the preferred engine is a live one, and its
        // list and stored choice are both looked up for that engine.
        if (TalkEngineInfo.IsLive(prefEngine))
        {
            var liveVoices = LiveVoices.For(prefEngine);
            // Voice ids are compared without regard to case, so if the stored id matches none of
            // the listed voices, no item is checked.
            string chosen = TalkPrefs.LiveVoice(FilePreferences.Shared, prefEngine);
            var voiceMenu = new MenuFlyoutSubItem
            {
                Text = "Live Voice",
                Icon = new FontIcon { Glyph = "\uE720" },
            };
            foreach (var voice in liveVoices)
            {
                var item = new ToggleMenuFlyoutItem
                {
                    Text = $"{voice.Name} — {voice.Description}",
                    IsChecked = string.Equals(voice.Id, chosen, StringComparison.OrdinalIgnoreCase),
                };
                string chosenId = voice.Id;
                // A voice pick only writes the shared preference for that engine; the controller
                // is not called here.
                item.Click += (_, _) => TalkPrefs.SetLiveVoice(
                    FilePreferences.Shared, prefEngine, chosenId);
                voiceMenu.Items.Add(item);
            }
            flyout.Items.Add(voiceMenu);
        }

        flyout.Items.Add(new MenuFlyoutSeparator());

        var dictate = new MenuFlyoutItem
        {
            Text = "Dictate with Taltedex",
            Icon = new FontIcon { Glyph = "\uE720" },
        };
        AutomationProperties.SetAutomationId(dictate, "voice.menu.dictate");
        dictate.Click += (_, _) => DictationFeature.StartDictation(ctx);
        flyout.Items.Add(dictate);

        var readReplies = new ToggleMenuFlyoutItem
        {
            Text = "Read Replies Aloud",
            Icon = new FontIcon { Glyph = "\uE767" },
            IsChecked = VoicePrefs.ReadsRepliesAloud(FilePreferences.Shared),
        };
        AutomationProperties.SetAutomationId(readReplies, "voice.menu.readReplies");
        // The preference is toggled on every click, but the notice appears only when the hosting
        // page is a ChatPage.
        readReplies.Click += (_, _) =>
        {
            // The notice lets the user confirm what they toggled.
            var state = ReadRepliesAloud.Toggle(FilePreferences.Shared);
            if (ctx.Page is ChatPage chat)
            {
                chat.ShowNotice(state, ReadRepliesAloud.NoticeDuration);
            }
        };
        flyout.Items.Add(readReplies);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var howVoiceWorks = new MenuFlyoutItem
        {
            Text = "How Voice Works",
            Icon = new FontIcon { Glyph = "\uE946" },
        };
        AutomationProperties.SetAutomationId(howVoiceWorks, "voice.menu.howItWorks");
        howVoiceWorks.Click += (_, _) =>
            TalkIntroDialog.ShowHowVoiceWorksAsync(
                ctx.Page.XamlRoot, ctx.Session.Title, liveOffered || grokOffered);
        flyout.Items.Add(howVoiceWorks);

        var settings = new MenuFlyoutItem
        {
            Text = "Voice Settings…",
            Icon = new FontIcon { Glyph = "\uE713" },
        };
        AutomationProperties.SetAutomationId(settings, "voice.menu.settings");
        settings.Click += (_, _) => SettingsWindows.Show("voice");
        flyout.Items.Add(settings);
        return flyout;
    }

    /// <summary>
    /// Adds one engine entry to the submenu; clicking it makes that engine the preferred one,
    /// including when the entry is enabled only because it is already chosen.
    /// </summary>
    private static void AddEngineItem(
        MenuFlyoutSubItem parent, TalkController controller, TalkEngine engine, bool enabled)
    {
        var item = new ToggleMenuFlyoutItem
        {
            Text = TalkEngineInfo.Label(engine),
            IsChecked = controller.PreferredEngine == engine,
            // Keep the chosen engine enabled even when unavailable so the selection stays visible.
            IsEnabled = enabled || controller.PreferredEngine == engine,
        };
        item.Click += (_, _) => controller.SetPreferredEngine(engine);
        parent.Items.Add(item);
    }
}
