using static Taltedex.Core.Shell.TypeToChat;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using IxdaZo.Features.OpenQuickly;
using IxdaZo.Features.Shortcuts;
using IxdaZo.Shell;

namespace IxdaZo.Features.TypeToChat;

// Typing in the chat window while nothing text-like holds focus moves the keyboard
// to the message box. The decision lands in PreviewKeyDown, before the character
// exists; the character then arrives through CharacterReceived and is inserted into
// the message box when the relay says the key press was forwarded.
public static class TypeToChatFeature
{
    public static void Register()
    {
        ChatExtensions.OnOpen.Add(Attach);
    }

    sealed class Session
    {
        public ChatContext ctx = null!;
        public UIElement? root;
        public Relay relay = null!;
        public TextBox box = null!;
        public RoutedEventHandler? loaded;

        public void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            var forwarded = false;
            try
            {
                // A key that something else already handled is never taken.
                if (e.Handled) return;
                var xamlRoot = box.XamlRoot;
                if (xamlRoot is null) return;

                var ctrl = Down(VirtualKey.Control);
                var alt = Down(VirtualKey.Menu);
                var win = Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows);
                var key = (int)e.Key;
                // Keys that Takes rejects return before the focus and popups are inspected.
                if (!Takes(key, ctrl, alt, win)) return;

                var scene = new Scene(
                    ctx.Page.IsLoaded && ctx.Page.XamlRoot == xamlRoot,
                    xamlRoot.IsHostVisible,
                    Covered(xamlRoot),
                    FocusKind(FocusManager.GetFocusedElement(xamlRoot) as DependencyObject, ctx.Dock),
                    ctx.Dock.Content != null,
                    BoxReady(Shown(box), box.IsEnabled, box.IsReadOnly));
                if (!Forwards(key, ctrl, alt, win, scene)) return;

                IxdaZo.Services.AppLog.Note("keys", "typed with nothing focused: the message box takes the keyboard");
                // Focus can fail. forwarded then stays false, and the character is not inserted by
                // this feature.
                forwarded = box.Focus(FocusState.Programmatic);
            }
            finally
            {
                // In finally, so every key press tells the relay whether it was forwarded, early
                // returns included. OnCharacterReceived depends on that answer for the character
                // that follows.
                relay.KeyDown(forwarded);
            }
        }

        public void OnCharacterReceived(UIElement sender, CharacterReceivedRoutedEventArgs e)
        {
            // The character counts as in the box when it comes from the box or from anything
            // inside it.
            var inBox = e.OriginalSource is DependencyObject source && Within(source, box);
            if (!relay.Character(inBox) || e.Handled) return;
            // Control characters such as backspace or enter are left to the box itself.
            if (char.IsControl(e.Character)) return;
            e.Handled = true;
            Insert(box, e.Character.ToString());
        }

        public void Hook()
        {
            // Runs at most once per session: Loaded can fire repeatedly, and Attach may also call
            // this directly.
            if (root is not null) return;
            var content = ctx.Page.XamlRoot?.Content;
            if (content is null) return;
            root = content;
            root.PreviewKeyDown += OnPreviewKeyDown;
            root.CharacterReceived += OnCharacterReceived;
        }

        public void OnLoaded(object sender, RoutedEventArgs e) => Hook();

        public void Unhook()
        {
            // Runs even when the root was never hooked, so the Loaded handler never outlives the
            // chat.
            ctx.Page.Loaded -= loaded;
            if (root is null) return;
            root.PreviewKeyDown -= OnPreviewKeyDown;
            root.CharacterReceived -= OnCharacterReceived;
            root = null;
        }
    }

    static void Attach(ChatContext ctx)
    {
        // Hook the window's root once the page is loaded and has a XamlRoot, and
        // unhook when the chat closes.
        var s = new Session();
        s.ctx = ctx;
        s.root = null;
        s.relay = new Relay();
        s.box = s.ctx.Composer;
        s.loaded = s.OnLoaded;
        s.ctx.Page.Loaded += s.loaded;
        // A page that is already loaded will not raise Loaded for this attach, so hook now.
        if (s.ctx.Page.IsLoaded) s.Hook();
        s.ctx.Closed += s.Unhook;
    }

    // Reads the modifier state for the current thread.
    static bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    // The window counts as covered while the quick-open panel or the shortcuts sheet
    // is open, or any popup other than a tooltip.
    static bool Covered(XamlRoot root) =>
        OpenQuicklyPanel.IsOpen || ShortcutsSheet.IsOpen ||
        VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Any(p => p.Child is not ToolTip);

    // Which kind of element holds focus: nothing, something inside the dock, a
    // control that takes text, a combo box, or anything else.
    static Focus FocusKind(DependencyObject? focused, ContentControl dock) {
        if (focused is null) return Focus.Nothing;
        if (Within(focused, dock)) return Focus.QuestionDock;
        // The walk goes from the focused element upward, and the nearest text control or combo box
        // decides.
        for (var el = focused; el is not null; el = VisualTreeHelper.GetParent(el)) {
            if (el is TextBox or RichEditBox or PasswordBox or AutoSuggestBox or NumberBox or RichTextBlock or TextBlock) return Focus.TextInput;
            if (el is ComboBox) return Focus.ChoiceBox;
        }
        return Focus.Other;
    }

    // The composer is shown only if no element in its ancestry is collapsed.
    static bool Shown(UIElement box) {
        for (DependencyObject? el = box; el is not null; el = VisualTreeHelper.GetParent(el))
            if (el is UIElement ui && ui.Visibility == Visibility.Collapsed) return false;
        return true;
    }

    static bool Within(DependencyObject? element, DependencyObject ancestor) {
        // The element itself counts as within the ancestor.
        for (DependencyObject? el = element; el is not null; el = VisualTreeHelper.GetParent(el)) if (el == ancestor) return true; return false;
    }

    static void Insert(TextBox box, string typed)
    {
        // Example: text "abc", SelectionStart 1, SelectionLength 1, typed "x" gives "axc" with the
        // caret at 2.
        var at = Math.Clamp(box.SelectionStart, 0, box.Text.Length);
        // Replace the current selection, clamped to the text.
        var selected = Math.Clamp(box.SelectionLength, 0, box.Text.Length - at);
        box.Text = box.Text.Remove(at, selected).Insert(at, typed);
        box.SelectionStart = at + typed.Length;
    }
}
