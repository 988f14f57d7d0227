/*
 * Builds two WinUI pieces for thread chat: a standalone busy banner and a modal dialog that shows
 * a ChatSession live. The dialog subscribes to session.Changed and sends each change to the UI
 * dispatcher queue. There it rebuilds the whole message list from scratch, so the view always
 * reflects session.Messages, Busy and Status. One composer button acts as Send or Stop depending
 * on session.Busy. Observing and the Changed handler are set before the dialog opens and undone in
 * a finally block once it closes, however it ends.
 */
using Taltedex.Core.Chat;
using Taltedex.Core.Model;
using IxdaZo.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace IxdaZo.Features.Threads;

/// <summary>A thread's conversation, shown in its own dialog.</summary>
public static class ThreadWindow
{
    /// <summary>
    /// The agent is busy, so expose a way into that work and a way past it.
    /// "Open" is the direct route to the thread already running; "Use Main"
    /// hands the choice back to the caller.
    /// </summary>
    public static FrameworkElement BuildBusyBanner(ThreadBusyBanner banner, Action onUseMain,
        Action<string>? onOpenThread = null)
    {
        // Brushes are looked up once per call, and a new element tree is built every time, so
        // separate banners share no UI state.
        var labelBrush = ThemeBrushes.Get("TextFillColorPrimaryBrush");
        var secondaryBrush = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var cardBg = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush");
        var cardStroke = ThemeBrushes.Get("CardStrokeColorDefaultBrush");

        // Three columns: the icon and actions size to content, and the star column gives the text
        // whatever width is left, so a long Note is trimmed with an ellipsis instead of pushing
        // the buttons out.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new FontIcon
        {
            Glyph = "\uE8BD",
            FontSize = 14,
            Foreground = secondaryBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = banner.Title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = labelBrush,
        });
        text.Children.Add(new TextBlock
        {
            Text = banner.Note,
            FontSize = 11.5,
            Foreground = secondaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Open is added only when there is a non-empty thread key and a callback to take it;
        // otherwise Use Main is the only action. The key is copied to a local, so the click passes
        // the value read at build time.
        var bannerKey = banner.ThreadKey;
        if (!string.IsNullOrEmpty(bannerKey) && onOpenThread != null)
        {
            var openBtn = new Button { Content = "Open", Padding = new Thickness(10, 4, 10, 4), FontSize = 12 };
            AutomationProperties.SetAutomationId(openBtn, "chat.thread.open-busy");
            openBtn.Click += (_, _) => onOpenThread(bannerKey!);
            actions.Children.Add(openBtn);
        }

        var switchBtn = new Button { Content = "Use Main", Padding = new Thickness(10, 4, 10, 4), FontSize = 12 };
        AutomationProperties.SetAutomationId(switchBtn, "chat.thread.use-main");
        switchBtn.Click += (_, _) => onUseMain();
        actions.Children.Add(switchBtn);

        // The icon gets no column setting, so it stays in the default column 0.
        Grid.SetColumn(text, 1);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        grid.Children.Add(actions);

        var shell = new Border
        {
            Child = grid,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(10),
            Background = cardBg,
            BorderBrush = cardStroke,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 6),
        };
        AutomationProperties.SetAutomationId(shell, "chat.thread.busy-banner");
        // The automation name joins title and note as "Title. Note", so assistive tools read both
        // lines as one phrase.
        AutomationProperties.SetName(shell, $"{banner.Title}. {banner.Note}");
        return shell;
    }

    public static async Task ShowAsync(XamlRoot xamlRoot, ChatSession session, string title,
        Action? onClosed = null)
    {
        // Without a XamlRoot nothing is shown, no handler is attached and onClosed is never
        // called.
        if (xamlRoot == null) return;
        // The dispatcher comes from the calling thread, which must be the UI thread, so that
        // session change events can be sent back to it later.
        var ui = DispatcherQueue.GetForCurrentThread();
        var labelBrush = ThemeBrushes.Get("TextFillColorPrimaryBrush");
        var secondaryBrush = ThemeBrushes.Get("TextFillColorSecondaryBrush");
        var cardBg = ThemeBrushes.Get("CardBackgroundFillColorDefaultBrush");
        var cardStroke = ThemeBrushes.Get("CardStrokeColorDefaultBrush");
        var subtleBg = ThemeBrushes.Get("SubtleFillColorSecondaryBrush");

        // Row 0 (star) holds the scrolling message list and row 1 (auto) holds the composer,
        // within a fixed 520 height.
        var root = new Grid { RowSpacing = 10, MinWidth = 480, MaxWidth = 580, Height = 520 };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var list = new StackPanel { Spacing = 8, Padding = new Thickness(2, 4, 8, 4) };
        AutomationProperties.SetAutomationId(list, "thread.messages");
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);

        var composer = new Grid { ColumnSpacing = 8 };
        composer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        composer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With AcceptsReturn off, Enter adds no newline, and the KeyDown handler below turns it
        // into Send.
        var input = new TextBox { PlaceholderText = "Reply in thread…", AcceptsReturn = false };
        AutomationProperties.SetAutomationId(input, "thread.composer");
        var sendBtn = new Button { Content = "Send", Padding = new Thickness(14, 6, 14, 6) };
        AutomationProperties.SetAutomationId(sendBtn, "thread.send");
        Grid.SetColumn(sendBtn, 1);
        composer.Children.Add(input);
        composer.Children.Add(sendBtn);
        Grid.SetRow(composer, 1);
        root.Children.Add(composer);

        // Clears and recreates every child on each change instead of patching the list, so the
        // view never drifts from the session, at a cost that grows with the message count.
        void RebuildMessages()
        {
            UiTree.ClearPanel(list);
            var msgs = session.Messages;
            // The placeholder appears only when there are no messages and no reply is running;
            // while busy, the typing row stands in for it.
            if (msgs.Count == 0 && !session.Busy)
            {
                list.Children.Add(new TextBlock
                {
                    Text = "No messages in this thread yet.",
                    FontSize = 13,
                    Foreground = secondaryBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 24, 0, 0),
                });
            }
            foreach (var m in msgs)
            {
                var body = m.Text.Trim();
                // Messages that are blank after trimming are dropped unless they carry an Error,
                // which then becomes the bubble text. For example, Text "  " with Error "timeout"
                // shows a bubble reading "timeout".
                if (body.Length == 0 && m.Error == null) continue;
                var isUser = m.Role == Role.User;
                // System messages are shown as centred, muted text rather than a bubble.
                if (m.Role == Role.System)
                {
                    list.Children.Add(new TextBlock
                    {
                        Text = body,
                        FontSize = 12,
                        Foreground = secondaryBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 2),
                    });
                    continue;
                }
                // User messages sit on the right with the subtle fill; all other roles sit on the
                // left with the card fill.
                var bubble = new Border
                {
                    Background = isUser ? subtleBg : cardBg,
                    BorderBrush = cardStroke,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(11, 8, 11, 8),
                    CornerRadius = new CornerRadius(10),
                    HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    MaxWidth = 440,
                    Child = new TextBlock
                    {
                        Text = body.Length > 0 ? body : m.Error ?? "",
                        FontSize = 13.5,
                        Foreground = labelBrush,
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true,
                    },
                };
                list.Children.Add(bubble);
            }
            // The typing row is always added last, below the newest message, and shows the
            // session's Status or "Replying…" when Status is null.
            if (session.Busy)
            {
                var typing = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(4, 2, 0, 2),
                };
                typing.Children.Add(new ProgressRing { IsActive = true, Width = 14, Height = 14 });
                typing.Children.Add(new TextBlock
                {
                    Text = session.Status ?? "Replying…",
                    FontSize = 12,
                    Foreground = secondaryBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                list.Children.Add(typing);
            }
            // The label follows Busy to match Send(), which stops the agent instead of sending
            // while a reply is running.
            sendBtn.Content = session.Busy ? "Stop" : "Send";
            // Jumps to the bottom without animation after each rebuild, so the newest message and
            // typing row stay in view.
            scroll.UpdateLayout();
            scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
        }

        void Send()
        {
            // While busy, both the button and Enter stop the agent, and any typed text stays in
            // the box.
            if (session.Busy)
            {
                _ = session.StopAsync();
                return;
            }
            // Whitespace-only input is ignored. The box is cleared before sending, and the
            // returned task is not awaited; the view updates only through Changed.
            var text = input.Text.Trim();
            if (text.Length == 0) return;
            input.Text = "";
            _ = session.SendAsync(text);
        }

        sendBtn.Click += (_, _) => Send();
        input.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                Send();
                e.Handled = true;
            }
        };

        // Observing stays true only while the dialog is open and is reset in the finally block.
        session.Observing = true;
        // TryEnqueue moves every rebuild onto the UI thread, whichever thread raises Changed.
        void OnChanged() => ui.TryEnqueue(RebuildMessages);
        session.Changed += OnChanged;
        // The first render happens before the dialog opens, so existing messages are visible at
        // once.
        RebuildMessages();

        var dlg = new ContentDialog
        {
            Title = string.IsNullOrWhiteSpace(title) ? "Thread" : title,
            Content = root,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.None,
        };
        // The finally block detaches the handler and clears Observing even if showing the dialog
        // throws, so a closed dialog never keeps rebuilding.
        try
        {
            await SafeDialog.ShowAsync(xamlRoot, dlg);
        }
        finally
        {
            session.Changed -= OnChanged;
            session.Observing = false;
            // Stops any typing ring left in the list once the dialog is gone.
            UiTree.DeactivateProgressRings(list);
            // onClosed runs last, after all cleanup on the session is done.
            onClosed?.Invoke();
        }
    }
}
