/*
 * Adds find-in-chat to every chat opened after Register runs. Each opened chat gets its own
 * ChatFindBar, with find shortcuts on the chat's page and an Esc handler in the composer. A single
 * global hook sends every drawn message view to the bar that ForView returns for it.
 * ChatContextFindHost adapts a ChatContext to IChatFindHost by reading the session and transcript
 * live on each call, so it keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using IxdaZo.Controls;
using IxdaZo.Services;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;
using WucControl = Microsoft.UI.Xaml.Controls.Control;

namespace IxdaZo.Features.ChatFind
{
    public static class ChatFindFeature
    {
        public static void Register()
        {
            // The Drawn hook is shared by all chats; a view for which ForView returns null is
            // skipped.
            ChatExtensions.OnOpen!.Add(ctx => Install(ctx));
            MessageView.Drawn += view => ChatFindBar.ForView(view)?.Paint(view);
        }

        static void Install(ChatContext ctx)
        {
            // One bar per chat; its keys go on the chat's page.
            ChatFindBar bar = new ChatFindBar(ctx);
            InstallKeys(ctx.Page, bar);
            // The handler returns true to claim the key; any other key, or Esc with no bar open,
            // returns false and is left unclaimed.
            ctx.ComposerKeys.Add(e =>
            {
                // Esc in the composer closes an open bar and takes the key.
                if (e.Key != VirtualKey.Escape || !bar.IsOpen) return false;
                bar.Close();
                return true;
            });
        }

        /// <summary>The chat's find accelerators, on the host page: Ctrl+F
        /// opens the bar, Ctrl+G and F3 step forward, Ctrl+Shift+G and
        /// Shift+F3 step back, and Esc closes an open bar.</summary>
        internal static void InstallKeys(UIElement page, ChatFindBar bar)
        {
            Accelerator(page, VirtualKey.F, VirtualKeyModifiers.Control,
                bar.Open);
            Accelerator(page, VirtualKey.G, VirtualKeyModifiers.Control,
                () => bar.Step(true));
            Accelerator(page, VirtualKey.F3, VirtualKeyModifiers.None,
                () => bar.Step(true));
            Accelerator(page, VirtualKey.G, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
                () => bar.Step(false));
            Accelerator(page, VirtualKey.F3, VirtualKeyModifiers.Shift,
                () => bar.Step(false));
            var esc = new KeyboardAccelerator { Key = VirtualKey.Escape };
            // Esc is marked handled only while the bar is open, so a closed bar leaves Esc free
            // for the rest of the page.
            esc.Invoked += (_, e) =>
            {
                if (!bar.IsOpen) return;
                e.Handled = true;
                bar.Close();
            };
            page.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            page.KeyboardAccelerators.Add(esc);
        }

        /// <summary>An accelerator on the page that marks the key handled
        /// and runs <paramref name="run"/>.</summary>
        static void Accelerator(UIElement page, VirtualKey key,
            VirtualKeyModifiers mods, Action run)
        {
            var acc = new KeyboardAccelerator
            {
                Key = key,
                Modifiers = mods
            };
            acc.Invoked += (_, e) =>
            {
                // The key is marked handled before run, so the shortcut stops here instead of also
                // reaching the focused control.
                e.Handled = true;
                run();
            };
            // Hidden placement stops WinUI from showing these key combinations in the page's
            // tooltips.
            page.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
            page.KeyboardAccelerators.Add(acc);
        }
    }

    /// <summary>
    /// Every member reads the context at call time, so a value is never stale, and nothing is
    /// cached between calls.
    /// </summary>
    internal sealed class ChatContextFindHost : IChatFindHost
    {
        readonly ChatContext _ctx;

        public ChatContextFindHost(ChatContext ctx) => _ctx = ctx;

        public WucControl Transcript => _ctx.Transcript;

        public IReadOnlyList<ChatMessage> Messages => _ctx.Session.Messages;

        public bool HasOlder => _ctx.Session.HasOlder;

        public Task LoadOlderAsync() => _ctx.Session.LoadOlderAsync();

        public void KeyboardAfterClose(WucControl rest)
        {
            // Give the keyboard a landing the instant Find closes.
            if (!rest.Focus(FocusState.Programmatic))
            {
                AppLog.Note("chatfind", "the keyboard stayed put after Find closed");
            }
        }

        /// <summary>
        /// A view with no item or owner gives null here, which does not match the chat's session,
        /// so the view counts as not owned.
        /// </summary>
        public bool Owns(MessageView view) =>
            ReferenceEquals(view.Item?.Owner?.Session, _ctx.Session);

        public void BringIntoView(string messageId)
        {
            // If ItemsSource is not a sequence of MessageItem, or no item has the id, nothing
            // scrolls; Leading puts the match at the top edge.
            var item = (_ctx.Transcript.ItemsSource as IEnumerable<MessageItem>)?
                .FirstOrDefault(i => i.Id == messageId);
            if (item is not null)
                _ctx.Transcript.ScrollIntoView(item, ScrollIntoViewAlignment.Leading);
        }

        /// <summary>
        /// The transcript is searched again on every read, and the result is null until its
        /// template has produced a ScrollViewer.
        /// </summary>
        public ScrollViewer? Scroller =>
            ChatFindBar.Descendants<ScrollViewer>(_ctx.Transcript).FirstOrDefault();

        /// <summary>
        /// Handlers are passed straight to the session's event, so removing one needs the same
        /// delegate instance.
        /// </summary>
        public event Action Changed
        {
            add => _ctx.Session.Changed += value;
            remove => _ctx.Session.Changed -= value;
        }

        public event Action Closed
        {
            add => _ctx.Closed += value;
            remove => _ctx.Closed -= value;
        }
    }
}
