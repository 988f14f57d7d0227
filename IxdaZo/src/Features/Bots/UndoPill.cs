using System;
using System.Linq;
using Taltedex.Core.Bots;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Bots
{
    /// <summary>
    /// The one overlay inside a page. It says what is known undone, says the
    /// way back out loud so the reversal is informed rather than silent,
    /// times out, and swallows its own double click — both commands are correct,
    /// so the second must never run at all.
    /// </summary>
    public static class UndoPill
    {
        /// <summary>The pill on screen now, if any — the Esc accelerator fires from outside the page that shows it.</summary>
        public static FrameworkElement? Current { get; private set; }

        /// <summary>The running life of the pill on screen — its clock is what a suspension stops and resumes.</summary>
        public static UndoPillLife? CurrentLife { get; private set; }

        /// <summary>
        /// Shows the pill in <paramref name="host"/>, replacing any earlier one.
        /// <paramref name="wayBack"/> is a second line stating the consequence —
        /// a way back that evaporates quietly is stated, not discovered after it
        /// has gone.
        /// </summary>
        public static Action Show(Panel host, string label, string? wayBack, Action undo, double seconds = 4)
        {
            // One pill per host: clearing unloads any earlier pill, and its Unloaded handler
            // dismisses it.
            host.Children.Clear();
            var undoButton = new HyperlinkButton
            {
                Content = "Undo",
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            };
            AutomationProperties.SetAutomationId(undoButton, "undo-pill.undo");
            // The button's spoken name carries the label and the way back, so a screen reader
            // hears the consequence before choosing Undo.
            AutomationProperties.SetName(undoButton, BotList.Spoken([label, wayBack ?? "", "Undo"]));

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            text.Children.Add(new TextBlock
            {
                Text = label,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // Without a way back the pill is one line, so its corner radius and padding shrink to
            // match.
            if (wayBack != null)
                text.Children.Add(new TextBlock
                {
                    Text = wayBack, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                });
            var separator = new TextBlock
            {
                Text = "·", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            };
            // Visual decoration, not a second fact to step past in the screen reader.
            AutomationProperties.SetAccessibilityView(separator, AccessibilityView.Raw);

            // The star column gives the text whatever width is left, so a long label wraps to two
            // lines instead of pushing Undo off the row.
            var row = new Grid { ColumnSpacing = 0 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(separator, 1);
            Grid.SetColumn(undoButton, 2);
            row.Children.Add(text);
            row.Children.Add(separator);
            row.Children.Add(undoButton);

            // The countdown can outlast the page that shows it: back, switch
            // page, sign out — each unloads the pill, which dismisses it before
            // its deadline.
            var pill = new Border
            {
                Background = ThemeBrushes.Get("AcrylicInAppFillColorDefaultBrush"),
                BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(wayBack != null ? 16 : 22),
                Padding = new Thickness(14, wayBack != null ? 8 : 6, 4, wayBack != null ? 8 : 6),
                Margin = new Thickness(6),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 44, Child = row,
            };
            AutomationProperties.SetAutomationId(pill, "undo-pill");
            host.Children.Add(pill);
            // Timeout, Undo, Unloaded and the returned action can all call Dismiss; this flag lets
            // only the first one act.
            var gone = false;
            UndoPillPress? press = null;
            UndoPillLife? life = null;
            void Dismiss()
            {
                if (gone) return;
                gone = true;
                press?.Gone();
                life?.End();
                host.Children.Remove(pill);
                // A late dismissal of a replaced pill must not clear Current when a newer pill
                // already holds it.
                if (Current == pill) { Current = null; CurrentLife = null; }
            }
            // Dismiss reads press through the closure, and press is assigned before any event can
            // call Dismiss.
            press = new UndoPillPress(Dismiss, undo);
            undoButton.Click += (_, _) => press.Press();
            // Timers run on the host's dispatcher, so the timeout fires on the UI thread that owns
            // the pill.
            var queue = host.DispatcherQueue;
            life = new UndoPillLife(
                new UndoPillClock(seconds, UndoPillClock.AccessibilityTextScale(TextScale())),
                () => DateTimeOffset.UtcNow,
                (after, fire) => Arm(queue, after, fire),
                Dismiss
            );
            pill.Tag = life;
            // Current is set before Start, so the Esc accelerator can reach a pill from its first
            // moment.
            Current = pill;
            CurrentLife = life;
            // Holds are wired before Start, so a pointer already resting on the pill is counted as
            // soon as it enters.
            Hold(pill, life);
            pill.Unloaded += (_, _) => Dismiss();
            life.Start();
            // The caller can dismiss early; after the first call further calls do nothing.
            return Dismiss;
        }

        /// <summary>
        /// Holds the overlay while a pointer rests on it, while a finger presses
        /// it, and while focus sits in it — the dwell that stops a gesture from
        /// deleting what it was about.
        /// </summary>
        static void Hold(Border pill, UndoPillLife life)
        {
            // Registering with handledEventsToo means presses the Undo button already handled
            // still set and clear the hold.
            const bool handled = true;
            static bool Touch(PointerRoutedEventArgs e) => e.Pointer.PointerDeviceType == PointerDeviceType.Touch;

            pill.AddHandler(UIElement.PointerEnteredEvent, new PointerEventHandler((_, e) =>
            {
                // A mouse or a pen rests on hover. A finger has no hover, so
                // arriving on the pill holds nothing — its press holds instead.
                if (Touch(e)) return;
                life.SetHold(UndoPillHold.Pointer, true);
            }), handled);
            pill.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler((_, e) =>
            {
                // A finger leaving releases its press hold; anything else releases the hover.
                life.SetHold(Touch(e) ? UndoPillHold.Pressed : UndoPillHold.Pointer, false);
            }), handled);
            pill.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
            {
                // A touch press holds as surely as a hover; releasing it starts the
                // time for the person rather than spending it under a finger.
                if (!Touch(e)) return;
                life.SetHold(UndoPillHold.Pressed, true);
            }), handled);
            // Cancel and capture loss share the release path; otherwise a finger lost mid-press
            // would keep the countdown held.
            PointerEventHandler released = (_, e) =>
            {
                if (!Touch(e)) return;
                life.SetHold(UndoPillHold.Pressed, false);
            };
            pill.AddHandler(UIElement.PointerReleasedEvent, released, handled);
            pill.AddHandler(UIElement.PointerCanceledEvent, released, handled);
            pill.AddHandler(UIElement.PointerCaptureLostEvent, released, handled);
            // GotFocus bubbles from the Undo button, so focusing it holds the pill.
            pill.GotFocus += (_, _) => life.SetHold(UndoPillHold.Focus, true);
            pill.LostFocus += (_, _) =>
            {
                // Focus moving within the pill keeps the hold; focus leaving it releases.
                if (!(pill.XamlRoot is { } root && FocusManager.GetFocusedElement(root) is DependencyObject focused && Within(focused, pill)))
                    life.SetHold(UndoPillHold.Focus, false);
            };
        }

        /// <summary>Whether <paramref name="element"/> stands in the visual tree at or inside <paramref name="ancestor"/>.</summary>
        static bool Within(DependencyObject element, DependencyObject ancestor)
        {
            // The walk ends at the root, where GetParent returns null.
            for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
                if (current == ancestor) return true;
            return false;
        }

        /// <summary>The text scale the attention floor sizes itself in — a failure leaves the default size alone.</summary>
        static double TextScale()
        {
            // If the setting cannot be read, a scale of 1 keeps the default timing.
            try { return new Windows.UI.ViewManagement.UISettings().TextScaleFactor; }
            catch (Exception) { return 1; }
        }

        /// <summary>Starts a countdown on the dispatcher — how every pill times its own window.</summary>
        static IDisposable Arm(DispatcherQueue queue, TimeSpan after, Action fire)
        {
            // Each pill gets its own one-shot timer; Tick stops it before firing, so fire runs at
            // most once.
            var timer = queue.CreateTimer();
            timer.Interval = after;
            timer.IsRepeating = false;
            timer.Tick += (t, _) => { t.Stop(); fire(); };
            timer.Start();
            // Disposing stops the timer; after it has fired, disposing only stops it again.
            return new Armed(timer);
        }

        /// <summary>A running countdown, cancellable early.</summary>
        sealed class Armed(DispatcherQueueTimer timer) : IDisposable
        {
            public DispatcherQueueTimer Timer { get; } = timer;
            public void Dispose() => Timer.Stop();
        }
    }
}
