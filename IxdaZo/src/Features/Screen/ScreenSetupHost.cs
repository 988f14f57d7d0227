using Taltedex.Core.Screen;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Composer;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;

namespace IxdaZo.Features.Screen;

/// IxdaZo's side of Screen Control setup: the bot's chat, the gateway being asked, and the answers read. The rest - what to do with them - is in Taltedex.Core.Screen.ScreenSetupModel.
internal sealed class ScreenSetupHost : IScreenSetupHost
{
    /// <summary>The account the gateway is asked for - the one that's signed in.</summary>
    public string? AccountId => AppState.Client?.AccountId;

    /// <summary>Anything that would cover the bot's card, shut - the sheet above the chat, and the screen itself. Yield first, so what was watching one can see it's gone.</summary>
    public async Task CloseCoversAsync()
    {
        // Shuts the screen view and brings the main window forward, where the chat is.
        ScreenWindow.CloseOpen();
        App.Window?.Activate();
        // Lets anything watching the closed windows run before the caller goes on.
        await Task.Yield();
    }

    /// <summary>That bot's chat, wherever the user is looking at it. Setup only goes into a chat that's already open - it checks whether the open one is the right bot's and the pane in focus. Null when it isn't open.</summary>
    public IScreenSetupChat? OpenChat()
    {
        var chat = ChatPage.Current;
        // No XamlRoot means the page isn't in a live tree, so there's no chat to use.
        if (chat?.XamlRoot is null) return null;
        var controller = ComposerController.For(chat);
        if (controller is null) return null;
        // True only when the shell reports focus on the chat pane for this same profile. With no
        // shell or no key state, it's false.
        var keyed = ShellPage.Current?.KeyState() is { } keys
                    && keys.Pane == OpenPane.Chat
                    && keys.Profile == controller.Composer.Session.Profile;
        return new ScreenSetupChat(controller.Composer, keyed);
    }

    /// <summary>Opens the chat with the given bot, if it's in the list.</summary>
    public void OpenBotChat(string profile)
    {
        // A bot that isn't in the list is logged, and the app stays where it is.
        if (ListsHub.Current?.Bots.Bot(profile) is { } bot) Navigator.Go(new BotChatDestination(bot.Model));
        else AppLog.Note("screen", "setup: the bot isn't in the list");
    }

    /// <summary>"Opening setup…" in the composer's progress row until the thing it opened can be held back.</summary>
    public IDisposable? ShowOpening(IScreenSetupChat chat)
    {
        var controller = ChatPage.Current is { } current ? ComposerController.For(current) : null;
        // The status only goes to the composer of this exact session object. For any other chat
        // there is nothing to show and nothing to dispose.
        if (controller is null || !ReferenceEquals(controller.Composer.Session, chat.Session)) return null;
        controller.SetStatus("Opening setup…");
        return new Opening(controller);
    }

    private sealed class Opening(ComposerController composer) : IDisposable
    {
        /// <summary>
        /// Makes Dispose run once, so a second call can't wipe a status set after it.
        /// </summary>
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            composer.SetStatus(null);
        }
    }

    /// <summary>Setup came back with something in the way - say so how the rest of the app says it.</summary>
    public void Failed(ScreenSetupError failure, IScreenSetupChat chat)
    {
        var (title, detail, _) = ScreenInfoRowWords.SetupFailed(failure);
        // With no chat page on screen, the main window's content is used.
        if ((ChatPage.Current?.XamlRoot ?? App.Window?.Content?.XamlRoot) is not { } root)
        {
            AppLog.Note("screen", "setup failed with nowhere to say it");
            return;
        }
        Prompts.FailureAsync(root, title, detail, null);
    }

    /// <summary>Everything setup needs to know about Screen Control at once - both at the same moment, since what's left to do depends on what the gateway says and what's downloaded.</summary>
    public Task<ScreenSetupBundle> LoadBundleAsync() => ScreenSetupBundle.Load(null);

    /// <summary>One line into the log, under screen.</summary>
    public void Note(string line) => AppLog.Note("screen", line);
}
