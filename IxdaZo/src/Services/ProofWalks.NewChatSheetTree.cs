using System.Text.Json.Nodes;
using Taltedex.Core.Sessions;
using Taltedex.Core.Shell;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

/// Walks the proof runner can run by name. They drive the app's own window the way the
/// person does, and check what the window shows and what the stand-in saw.
internal static partial class ProofWalks
{
    /// the New Chat sheet, opened and driven the way you drive it: Ctrl+Shift+N from the
    /// window, every bot a pill, Space lighting the one with the keyboard, the bot's recent
    /// conversation underneath, and its row starting the chat with the keyboard in its composer
    private static async Task NewChatSheetAsync(Func<string, Task> shot)
    {
        var host = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = host.Session.Address.ToString();

        // Waits for research by name, because the pill order and the started chat both check it. A
        // roster without it times out here instead of failing later with a vaguer message.
        await Until(() => ListsHub.Current is { } hub && hub.Bots.HasRoster && hub.Bots.Bot("research") is not null ? hub : null,
            "the roster");
        // If the sheet were already up, the shortcut check below would pass without the keys doing
        // anything.
        if (NewChatDialog() is not null)
        {
            throw new InvalidOperationException("the New Chat sheet was already up");
        }

        // the keys only count while the focus is in the window
        FocusInWindow();
        // KeysAsync answers true whenever the sheet shows, even if the keys went astray, so this
        // only throws when nothing opened it.
        if (!await KeysAsync(() => Keys.Press(0x4E, ctrl: true, shift: true), () => NewChatDialog() is not null,
                "Ctrl+Shift+N"))
        {
            throw new InvalidOperationException("Ctrl+Shift+N didn't open the New Chat sheet");
        }

        var dialog = await Until(NewChatDialog, "new-chat-sheet");
        if (dialog.Title as string != "New Chat" || dialog.PrimaryButtonText != "Start Chat")
        {
            throw new InvalidOperationException(
                $"the sheet reads {dialog.Title} / {dialog.PrimaryButtonText}");
        }

        // every bot, the default first
        var pills = await Until(() => Pills() is { Count: > 1 } set ? set : null, "the sheet's bots");
        var second = NewChatText.BotId("research");
        if (Id(pills[0]) != NewChatText.BotId("default") || Id(pills[1]) != second)
        {
            throw new InvalidOperationException(
                "the pills are " + string.Join(", ", pills.Select(Id)));
        }

        // The lit pill, and whether the second pill is lit and alone.
        ToggleButton? LitPill() => Pills()?.FirstOrDefault(p => p.IsChecked == true);
        bool Lit() => ToggleNamed(second) is { IsChecked: true } && Pills()!.Count(p => p.IsChecked == true) == 1;

        // the tail of a bot's most recent conversation, under its name
        var rowId = NewChatText.RowId(new("/home/taltedex/reading", "Reading", false));
        await Until(() => Find($"new-chat-recent:{rowId}"), "Reading in the sheet");
        await shot("new-chat-sheet");

        // Checking that it starts unlit means the later lit check can only pass because of Space
        // or the click.
        if (Lit())
        {
            throw new InvalidOperationException("research was lit before its pill was pressed");
        }

        // space lights the pill with the keyboard - the same thing the click would have done
        pills[1].Focus(FocusState.Keyboard);
        // Waits for the focus state to catch up, so Space doesn't land on whatever had the
        // keyboard before.
        await Until(() => pills[1].FocusState == FocusState.Keyboard ? pills[1] : null, "the keyboard on the second pill");
        if (!await KeysAsync(() => Keys.Press(0x20), Lit, "Space on the second pill"))
        {
            // When the keys don't reach the window, a click stands in for Space, so the rules
            // below are still checked.
            Mouse.Click(ToggleNamed(second) ?? throw new InvalidOperationException(second + " isn't showing"));
        }

        await Until(() => LitPill() is { } lit && Id(lit) == second ? lit : null, "research lit");
        // The half second gives a press that starts a chat time to close the sheet before it is
        // looked for.
        await Task.Delay(500);

        // lighting a pill starts nothing, and nothing moves the keyboard off the pill
        if (NewChatDialog() is null)
        {
            throw new InvalidOperationException("Space on a pill started a chat (only Return or Start Chat starts)");
        }

        // Compares against the pill looked up again by its ID, not the one captured in pills.
        if (FocusedIn() != ToggleNamed(second))
        {
            throw new InvalidOperationException($"the keyboard left {"research"}'s pill after Space ({Id(FocusedIn() ?? Root)})");
        }

        // the recent conversation's row, pressed, closes the sheet and opens the chat
        var row = (Button)await Until(() => Find($"new-chat-row:{rowId}"), "Reading for research");
        // The RPC count before the press marks where this walk's traffic begins. NewChatStartedIn
        // is given it so only later traffic is judged.
        var messages = await StandIn(url, "/__fixture/state");
        var mark = WalkProof.RpcCount(messages);
        Destination? went = null;
        // Hooked before the press so the navigation it causes can't be missed. The finally unhooks
        // it even when a wait times out.
        Navigator.Requested += Took;

        try
        {
            row.Focus(FocusState.Keyboard);
            // Here, landed means the sheet has closed.
            if (!await KeysAsync(() => Keys.Press(0x20), () => NewChatDialog() is null, "Space on Reading"))
            {
                Mouse.Click(row);
            }

            await Until(() => NewChatDialog() is null ? Root : null, "the sheet to close");
            await Until(() => went, "the new chat to open");
        }
        finally
        {
            Navigator.Requested -= Took;
        }

        // the stand-in saw the chat start: for research, in the reading folder
        string? why = "not read yet";
        // The check answers a reason to fail rather than a value, so this loops by hand instead of
        // using Until.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (why is not null && DateTime.UtcNow < end)
        {
            why = WalkProof.NewChatStartedIn(await StandIn(url, "/__fixture/state"), mark, "research",
                "/home/taltedex/reading");
            if (why is not null)
            {
                await Task.Delay(200);
            }
        }

        if (why is not null)
        {
            throw new InvalidOperationException(why);
        }

        // the chat it opened is research's, with the keyboard already in its composer
        if (went is not ChatDestination chat || chat.Profile != "research")
        {
            throw new InvalidOperationException($"Start opened {went}, not a chat with {"research"}");
        }

        var open = await Until(() => ChatPage.Current is { IsLoaded: true } c ? c : null, "the new chat");
        var box = (TextBox)Need(open, "chat.composer");
        // Any focus state but Unfocused counts.
        await Until(() => box.FocusState is not FocusState.Unfocused ? box : null,
            "the new chat's message box to have the keyboard");
        await shot("new-chat-sheet-started");

        // A named local function, so the same delegate is added and then removed.
        void Took(Destination destination)
        {
            went = destination;
        }
    }

    /// <summary>
    /// Only the open popups are searched, because a ContentDialog draws in a popup.
    /// </summary>
    private static ContentDialog? NewChatDialog()
        => InPopups().OfType<ContentDialog>().FirstOrDefault(d => Id(d) == "new-chat-sheet");

    /// the sheet's bot pills
    private static List<ToggleButton>? Pills()
        => InPopups().OfType<ToggleButton>().Where(p => Id(p).StartsWith("new-chat-bot-", StringComparison.Ordinal)).ToList();

    /// sends keys to the window and waits for them to land; when they don't, says so in the
    /// log and answers whether what was asked for happened anyway
    private static async Task<bool> KeysAsync(Func<bool> send, Func<bool> landed, string what)
    {
        Keys.Front();
        // A send that fails skips the wait and goes straight to the log line.
        if (send())
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < end)
            {
                if (landed())
                {
                    AppLog.Note("automation", $"walk keys: {what} by keyboard");
                    return true;
                }

                await Task.Delay(100);
            }
        }

        AppLog.Note("automation", $"walk keys: {what} didn't reach the window (foreground {(Keys.InFront() ? "ours" : "another")}); using UI Automation");
        // The last read reports whether the thing happened anyway by the time the wait ended.
        return landed();
    }

    private static async Task<JsonNode> StandIn(string url, string path)
    {
        var lifetime = App.Window.Lifetime;
        // Checked before and after the request, so a window closed mid-request stops the walk.
        // StopToken also cancels the request itself.
        lifetime.RequireOpen();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var text = await http.GetStringAsync(url.TrimEnd('/') + path, lifetime.StopToken);
        lifetime.RequireOpen();
        return JsonNode.Parse(text)!;
    }

    private static string Id(DependencyObject e)
        => AutomationProperties.GetAutomationId(e) ?? "";

    private static FrameworkElement Root => (FrameworkElement)App.Window.Content;

    /// shown elements, nothing behind a collapsed one
    private static IEnumerable<FrameworkElement> Shown(DependencyObject node)
    {
        // A collapsed element hides its whole subtree, but elements with zero opacity or
        // off-screen still count as shown.
        if (node is UIElement ui && ui.Visibility == Visibility.Collapsed)
        {
            yield break;
        }

        if (node is FrameworkElement element)
        {
            yield return element;
        }

        var n = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < n; i++)
        {
            foreach (var found in Shown(VisualTreeHelper.GetChild(node, i)))
            {
                yield return found;
            }
        }
    }

    private static IEnumerable<FrameworkElement> InPopups()
    {
        var xamlRoot = Root.XamlRoot;
        if (xamlRoot is null)
        {
            return [];
        }

        // Lazy, so each enumeration reads the popups open at that moment.
        return VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot)
            .Where(p => p.Child is not null)
            .SelectMany(p => Shown(p.Child!));
    }

    /// the keyboard's element in our window, or null when nothing in it has it
    private static FrameworkElement? FocusedIn()
    {
        var xamlRoot = Root.XamlRoot;
        return xamlRoot is null
            ? null
            : FocusManager.GetFocusedElement(xamlRoot) as FrameworkElement;
    }

    /// puts the keyboard somewhere in the window: the open chat's composer, or the account
    /// menu when there's no chat open
    private static void FocusInWindow()
    {
        // IsLoaded rules out a page that is current but not yet in the tree.
        if (ChatPage.Current is { IsLoaded: true } chat && FindIn(chat, "chat.composer") is TextBox box)
        {
            box.Focus(FocusState.Keyboard);
        }
        else if (Find("shell.account") is Control account)
        {
            account.Focus(FocusState.Keyboard);
        }
    }

    /// is this element inside that subtree, itself included
    private static bool Within(DependencyObject element, DependencyObject ancestor)
    {
        for (DependencyObject? node = element; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// the contents of the window's open popups
    private static IEnumerable<DependencyObject> PopupRoots()
    {
        var xamlRoot = Root.XamlRoot;
        return xamlRoot is null
            ? []
            : VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot)
                .Where(p => p.Child is not null)
                .Select(p => p.Child!);
    }

    /// the first element with this automation ID under any of these roots
    private static FrameworkElement? All(IEnumerable<DependencyObject> roots, string id)
    {
        // Unlike Find, this doesn't skip collapsed elements. It searches depth first, and the
        // first root wins.
        foreach (var node in roots)
        {
            if (node is FrameworkElement element && Id(element) == id)
            {
                return element;
            }

            var n = VisualTreeHelper.GetChildrenCount(node);
            for (var i = 0; i < n; i++)
            {
                if (All([VisualTreeHelper.GetChild(node, i)], id) is { } found)
                {
                    return found;
                }
            }
        }

        return null;
    }

    private static FrameworkElement? Find(string id)
        => Shown(Root).FirstOrDefault(e => Id(e) == id);

    private static FrameworkElement? FindIn(DependencyObject under, string id)
        => Shown(under).FirstOrDefault(e => Id(e) == id);

    private static FrameworkElement Need(string id)
        => Find(id) ?? throw new InvalidOperationException(id + " isn't showing");

    private static FrameworkElement Need(DependencyObject under, string id)
        => FindIn(under, id) ?? throw new InvalidOperationException(id + " isn't showing");

    /// a control's automation pattern, asked of the same peer a screen reader's query gets
    private static T Pattern<T>(FrameworkElement element, PatternInterface pattern)
        where T : class
    {
        // Null when the element gives no peer, and then it fails the same way as a missing
        // pattern.
        var peer = FrameworkElementAutomationPeer.CreatePeerForElement(element);
        return peer?.GetPattern(pattern) as T
            ?? throw new InvalidOperationException($"{Id(element)} has no {pattern} pattern");
    }

    private static void Invoke(FrameworkElement element)
    {
        if (FrameworkElementAutomationPeer.CreatePeerForElement(element) is IInvokeProvider invoke)
        {
            invoke.Invoke();
            return;
        }

        throw new InvalidOperationException(Id(element) + " can't be invoked");
    }

    private static async Task<T> Until<T>(Func<T?> get, string what, int seconds = 15) where T : class
    {
        var lifetime = App.Window.Lifetime;
        // A timeout under ten seconds is raised to ten, so seconds: 5 still waits 10.
        var end = DateTime.UtcNow.AddSeconds(Math.Max(10, seconds));
        while (true)
        {
            lifetime.RequireOpen();
            // Read before the deadline test, so there is always one read after time runs out.
            if (get() is { } value)
            {
                return value;
            }

            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("waited too long for " + what);
            }

            // The delay is tied to StopToken, so closing the window ends the wait by cancelling
            // the delay.
            await Task.Delay(100, lifetime.StopToken);
        }
    }
}
