using System;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Bots;
using Taltedex.Core.BotPages;
using Taltedex.Core.Net;
using Taltedex.Core.Sessions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Bots
{
    /// <summary>
    /// A failed write is a failed sentence, not a failed action. This turns the
    /// refusal into a choice — try it once more, or read what was said.
    /// </summary>
    public static class Prompts
    {
        /// <summary>Writes and collects the dialog a write can end with. An inert outcome — a retry superseded by another, a popup leaving with its page — is neither reported nor said.</summary>
        public static async Task<bool> RunAsync(XamlRoot root, string fallbackTitle, Func<Task> write, CancellationToken stop = default)
        {
            // A write already superseded before it starts is never attempted, and no dialog
            // appears.
            if (stop.IsCancellationRequested) return false;
            // Only cancellation after stop, BotWriteException and GatewayException are handled
            // here; any other exception reaches the caller.
            try { await write(); return true; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return false; }
            catch (Exception ex) when (ex is BotWriteException || ex is GatewayException)
            {
                if (stop.IsCancellationRequested) return false; // a superseded retry neither reports nor asks again
                // An empty or missing Title from the exception falls back, so a bare
                // BotWriteException still gets a heading.
                var title = (ex as BotWriteException)?.Title is { Length: > 0 } saidTitle ? saidTitle : fallbackTitle;
                var reason = ex is BotWriteException named ? named.Reason : SessionStore.ReasonOf(ex);
                // Retrying goes back through RunAsync, so the same token check and exception
                // filter apply and a second refusal gets its own dialog.
                var retried = false;
                await FailureAsync(root, title, reason, async () => { retried = await RunAsync(root, fallbackTitle, write, stop); });
                return retried;
            }
        }

        /// <summary>Names the refusal, once. <paramref name="retry"/> offers the write again — the page hands over what re-doing it actually does.</summary>
        public static async Task FailureAsync(XamlRoot root, string title, string reason, Func<Task>? retry = null)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "OK",
                XamlRoot = root,
                DefaultButton = ContentDialogButton.Close,
            };
            // Without a retry the dialog offers only OK.
            if (retry != null) dialog.PrimaryButtonText = "Try Again";
            // The second null check keeps a Primary result from invoking a retry that was never
            // given.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && retry != null) await retry();
        }

        /// <summary>Asks before a change it cannot reverse itself.</summary>
        public static async Task<bool> ConfirmAsync(XamlRoot root, string title, string? message, string action, bool destructive = true)
        {
            // For a destructive action Enter lands on Cancel, so only a deliberate click confirms.
            var dialog = new ContentDialog
            {
                Title = title,
                PrimaryButtonText = action,
                CloseButtonText = "Cancel",
                XamlRoot = root,
                DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
            };
            // A null message leaves the dialog with its title alone.
            if (message != null) dialog.Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        /// <summary>
        /// One field: a name, a description, a reason to end a session. Cancel returns null;
        /// a text the rules refuse keeps OK disabled while the dialog names what is
        /// wrong. requireChange holds OK until the text differs from what it was typed in.
        /// </summary>
        public static async Task<string?> TextAsync(XamlRoot root, string title, string text, string placeholder, string action,
            int maxLength = 0, Func<string, string?>? problem = null, bool requireChange = false)
        {
            var box = new TextBox { Text = text, PlaceholderText = placeholder, MinWidth = 300 };
            // Zero or a negative length leaves the TextBox's own limit in place.
            if (maxLength > 0) box.MaxLength = maxLength;
            var note = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, FontSize = 12,
                Foreground = ThemeBrushes.Get("SystemFillColorCriticalBrush"),
            };
            var dialog = new ContentDialog
            {
                Title = title, PrimaryButtonText = action, CloseButtonText = "Cancel", XamlRoot = root, DefaultButton = ContentDialogButton.Primary,
                Content = new StackPanel { Spacing = 8, Children = { box, note } },
            };
            void Judge()
            {
                var value = box.Text.Trim();
                var said = problem?.Invoke(value);
                note.Text = said ?? "";
                note.Visibility = said == null ? Visibility.Collapsed : Visibility.Visible;
                // OK needs trimmed text that is non-empty and unrefused; with requireChange, typed
                // " Bot " against an original "Bot" still counts as unchanged.
                dialog.IsPrimaryButtonEnabled = value.Length > 0 && said == null && (!requireChange || value != text.Trim());
            }
            box.TextChanged += (_, _) => Judge();
            // Judging once before showing means an empty or refused starting text opens with OK
            // disabled.
            Judge();
            box.SelectAll();
            // The result is trimmed like the text Judge checked; Cancel yields null.
            return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text.Trim() : null;
        }
    }
}
