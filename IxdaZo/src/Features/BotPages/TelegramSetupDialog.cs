/*
 * Runs the Telegram bot setup inside a content dialog whose body is rebuilt from the setup
 * object's current phase. Refresh clears the body and picks a builder for that phase (busy,
 * waiting with link and QR code, ready, done, or an error with a retry button). Setup events reach
 * the controls only through host.Ui: a change rebuilds the body, and an applied result hides the
 * dialog and hands the result to the model. A one-second timer rewrites only the expiry label. The
 * order in ShowAsync matters: subscribe, draw once, start the timer and the setup, wait for the
 * dialog to close, then stop the timer and close the setup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltedex.Core.BotPages;

namespace IxdaZo.Features.BotPages;

/// <summary>
/// The Telegram setup dialog: a link or QR code that creates the bot, then
/// the user IDs allowed to message it.
/// </summary>
internal static class TelegramSetupDialog
{
    public static async Task ShowAsync(MessagingModel model)
    {
        // Read-only models get no dialog at all, and setup is never started.
        if (!model.CanWrite)
            return;
        var host = model.Host;
        var setup = model.TelegramSetup();
        // The profile is captured here, so the applied result goes to the profile that was active
        // when the dialog opened, not to whatever model.Profile holds later.
        var profile = model.Profile;

        var body = new StackPanel { Spacing = 16, Width = 420, Padding = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 8) };
        var dialog = new ContentDialog
        {
            Title = "Set Up with Telegram",
            Content = new ScrollViewer { Content = body, MaxHeight = 620 },
            CloseButtonText = "Close",
        };
        // One TextBox serves every rebuild, so typed IDs survive the body being cleared and
        // rebuilt.
        var typedIds = new TextBox
        {
            PlaceholderText = "Telegram User ID",
            IsSpellCheckEnabled = false,
            InputScope = null,
        };
        AutomationProperties.SetAutomationId(typedIds, "telegram.user-id");
        // The box outlives each rebuild, so only the latest Finish button listens to it.
        TextChangedEventHandler? idsChanged = null;

        // Set at most once, so a failed launch triggers a single extra Refresh that adds the
        // failure line to the waiting view.
        var openFailed = false;
        var tick = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Points at the expiry label only while the waiting view is on screen; the timer tick
        // skips its update whenever this is null.
        TextBlock? expires = null;

        void Refresh()
        {
            body.Children.Clear();
            // Clearing the reference keeps the timer from writing to a label that no longer sits
            // in the body.
            expires = null;
            switch (setup.Current)
            {
                // Refresh runs before setup.Start, so the first view is normally this busy state.
                case TelegramSetup.Phase.Idle or TelegramSetup.Phase.Starting:
                    Busy("Starting…");
                    break;
                case TelegramSetup.Phase.Applying:
                    Busy("Saving…");
                    break;
                case TelegramSetup.Phase.Waiting { Start: var start }:
                    ShowWaiting(start);
                    break;
                case TelegramSetup.Phase.Ready { BotUsername: var bot, OwnerUserId: var owner }:
                    ShowReady(bot, owner);
                    break;
                case TelegramSetup.Phase.Applied { Result.BotUsername: var bot }:
                    ShowDone(bot);
                    break;
                case TelegramSetup.Phase.Expired:
                    ShowMessage("\uE916", "Link Expired",
                        "This link expired. Start again.", "Start Again", "telegram.expired");
                    break;
                case TelegramSetup.Phase.Failed { Reason: var reason }:
                    ShowMessage("\uE7BA", "Couldn’t Start Telegram Setup", reason, "Try Again", "telegram.failed");
                    break;
            }
        }

        // Centers a FrameworkElement before adding it; here it is used only for the QR image.
        void Append(UIElement element)
        {
            if (element is FrameworkElement framework)
                framework.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Add(element);
        }

        void Busy(string text)
        {
            // MinHeight keeps the busy view from collapsing the dialog while the setup works.
            var panel = new StackPanel
            {
                Spacing = 12,
                MinHeight = 200,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new ProgressRing { IsActive = true },
                    Wrapping(text, 14, Kit.Secondary),
                },
            };
            AutomationProperties.SetAutomationId(panel, "telegram.busy");
            body.Children.Add(panel);
        }

        // If the launcher reports that nothing opened, the waiting view is redrawn with the
        // failure message. The user can still use the QR code.
        async void OpenTelegram(Uri url)
        {
            var launched = await global::Windows.System.Launcher.LaunchUriAsync(url);
            if (!launched && !openFailed)
            {
                openFailed = true;
                Refresh();
            }
        }

        void ShowWaiting(TelegramSetupStart start)
        {
            // The intro text changes depending on whether a direct link exists; the QR code is
            // drawn whenever the payload encodes.
            body.Children.Add(Wrapping(MessagingWords.WaitingIntro(start.OpenUrl is not null), 14));
            if (start.OpenUrl is not null)
            {
                var open = new Button { Content = "Open Telegram", Style = Kit.Res<Microsoft.UI.Xaml.Style>("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch };
                AutomationProperties.SetAutomationId(open, "telegram.open");
                open.Click += (_, _) => OpenTelegram(start.OpenUrl);
                body.Children.Add(open);
            }
            if (openFailed)
                body.Children.Add(Wrapping(MessagingWords.OpenFailed, 12, Kit.Red));

            var qr = QrCode.Encode(start.QrPayload);
            // A null result from QrCode.Encode means no image and no QR hint are shown.
            if (qr is not null)
            {
                var image = QrImage(qr, 200);
                AutomationProperties.SetName(image, "Telegram setup code");
                AutomationProperties.SetAutomationId(image, "telegram.qr");
                Append(image);
                body.Children.Add(Wrapping("The QR code is for Telegram on another device.", 12, Kit.Secondary));
            }

            var waiting = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Children =
            {
                new ProgressRing { IsActive = true, Width = 16, Height = 16 },
                Kit.Text("Waiting for Telegram…", 14, Kit.Secondary),
            }};
            AutomationProperties.SetAutomationId(waiting, "telegram.waiting");
            body.Children.Add(waiting);

            // A null remaining time leaves the label empty instead of showing a countdown.
            var remaining = setup.Remaining(DateTimeOffset.UtcNow);
            expires = Wrapping(remaining is null ? "" : MessagingWords.ExpiresIn(remaining), 12, Kit.Secondary);
            body.Children.Add(expires);

            if (setup.Notice is { } notice)
                body.Children.Add(Wrapping(notice, 12, Kit.Orange));
        }

        void ShowDone(string bot)
        {
            var column = new StackPanel
            {
                Spacing = 10,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 24, 0, 0),
                Children =
                {
                    new FontIcon { Glyph = "\uE930", FontSize = 40, Foreground = Kit.Green },
                },
            };
            var title = Wrapping(MessagingWords.Connected(bot), 18, bold: true);
            AutomationProperties.SetAutomationId(title, "telegram.connected");
            column.Children.Add(title);
            body.Children.Add(column);
        }

        void ShowReady(string bot, string? owner)
        {
            // The ready view reuses the connected heading and then adds either the known owner or
            // the ID entry.
            ShowDone(bot);
            if (owner is not null)
            {
                body.Children.Add(Wrapping(MessagingWords.OnlyYou(owner), 13, Kit.Secondary));
            }
            else
            {
                var ids = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Kit.Text("Telegram User ID", 12, Kit.Secondary),
                    },
                };
                // Clear on the body only detaches the old ids panel, so the shared TextBox still
                // belongs to it. A UI element can have only one parent, so it must be removed from
                // that panel before being added to the new one.
                if (typedIds.Parent is Panel previousParent)
                    previousParent.Children.Remove(typedIds);
                ids.Children.Add(typedIds);
                ids.Children.Add(Kit.Text("Telegram didn’t say who you are. Type your numeric Telegram user ID (the bot @userinfobot tells you), so only you can message this bot.", 12, Kit.Secondary));
                body.Children.Add(ids);
            }
            if (setup.Notice is { } notice)
            {
                var noticeText = Wrapping(notice, 12, Kit.Red);
                AutomationProperties.SetAutomationId(noticeText, "telegram.notice");
                body.Children.Add(noticeText);
            }
            // The initial enabled state comes from text already typed before this rebuild; a null
            // from UserIds means the text did not parse into allowed IDs.
            var allowed = owner is not null ? new[] { owner } : TelegramSetup.UserIds(typedIds.Text);
            var finish = new Button { Content = "Finish", Style = Kit.Res<Microsoft.UI.Xaml.Style>("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = allowed is not null };
            AutomationProperties.SetAutomationId(finish, "telegram.finish");
            finish.Click += (_, _) =>
            {
                // The IDs are parsed again at click time because the text may have changed since
                // the button was built.
                var ids = owner is not null ? new[] { owner } : TelegramSetup.UserIds(typedIds.Text);
                if (ids is not null)
                    setup.Finish(ids);
            };
            // Detaching before attaching keeps exactly one TextChanged handler on the shared box,
            // however many times the view is rebuilt.
            if (idsChanged is not null)
                typedIds.TextChanged -= idsChanged;
            idsChanged = (_, _) => finish.IsEnabled = TelegramSetup.UserIds(typedIds.Text) is not null;
            typedIds.TextChanged += idsChanged;
            body.Children.Add(finish);
        }

        void ShowMessage(string glyph, string title, string text, string button, string id)
        {
            var column = new StackPanel
            {
                Spacing = 14,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 24, 0, 0),
                Children =
                {
                    new FontIcon { Glyph = glyph, FontSize = 36, Foreground = Kit.Tertiary },
                    Wrapping(title, 18, bold: true),
                    Wrapping(text, 14, Kit.Secondary),
                },
            };
            // Both the expired and failed views restart the whole setup through setup.Start.
            var retry = new Button { Content = button, Style = Kit.Res<Microsoft.UI.Xaml.Style>("AccentButtonStyle"), HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetAutomationId(retry, "telegram.restart");
            retry.Click += (_, _) => setup.Start();
            column.Children.Add(retry);
            // The caller's id tags the column, while the button always carries telegram.restart.
            AutomationProperties.SetAutomationId(column, id);
            body.Children.Add(column);
        }

        // Refresh is handed to host.Ui instead of being called straight from the setup event.
        void Changed() => host.Ui(Refresh);
        void Applied(TelegramSetupApplied applied)
        {
            host.Ui(() =>
            {
                // The dialog is hidden first, which lets the awaited Show below return; the model
                // then receives the result together with the captured profile.
                dialog.Hide();
                model.TelegramApplied(applied, profile);
            });
        }

        // Each tick only rewrites the countdown text and does not rebuild the body.
        tick.Tick += (_, _) =>
        {
            if (expires is not null)
            {
                var remaining = setup.Remaining(DateTimeOffset.UtcNow);
                expires.Text = remaining is not null ? MessagingWords.ExpiresIn(remaining) : "";
            }
        };
        setup.Changed += Changed;
        setup.AppliedEvent += Applied;
        Refresh();
        tick.Start();
        setup.Start();
        // Returns when the user presses Close or when Applied hides the dialog.
        await Kit.Show(host.XamlRoot, dialog);
        tick.Stop();
        // The setup is closed only after the dialog is gone, whether it succeeded or was
        // dismissed.
        setup.Close();
    }

    // Draws the code as black squares with a white quiet zone in a rounded card.
    static FrameworkElement QrImage(QrCode qr, double side)
    {
        // The quiet zone is four modules of white on each side. For a 25-module code, span is 33
        // and cell is 200/33, about 6.06, so module (0,0) starts about 24.2 units in.
        const int quiet = 4;
        var span = qr.Size + quiet * 2;
        var cell = side / span;
        // The canvas background is the white of the quiet zone, and only dark modules get a
        // rectangle.
        var canvas = new Canvas { Width = side, Height = side, Background = new SolidColorBrush(Microsoft.UI.Colors.White) };
        var dark = new SolidColorBrush(Microsoft.UI.Colors.Black);
        for (var y = 0; y < qr.Size; y++)
        {
            for (var x = 0; x < qr.Size; x++)
            {
                if (!qr[x, y])
                    continue;
                // Slight overlap so scaling never leaves hairline gaps.
                var tile = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = cell + 0.25, Height = cell + 0.25, Fill = dark };
                Canvas.SetLeft(tile, (x + quiet) * cell);
                Canvas.SetTop(tile, (y + quiet) * cell);
                canvas.Children.Add(tile);
            }
        }

        // The 12-unit padding on a white card makes the outer size side plus 24, 224 for the 200
        // used above.
        return new Border
        {
            Child = canvas,
            Padding = new Microsoft.UI.Xaml.Thickness(12),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16),
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
        };
    }

    /// <summary>
    /// Centers the text and stretches the block across the body width; size, color and weight pass
    /// through to Kit.Text.
    /// </summary>
    internal static TextBlock Wrapping(string text, double size = 14, Microsoft.UI.Xaml.Media.Brush? color = null, bool bold = false)
    {
        var block = Kit.Text(text, size, color, bold);
        block.TextAlignment = TextAlignment.Center;
        block.HorizontalAlignment = HorizontalAlignment.Stretch;
        return block;
    }
}
