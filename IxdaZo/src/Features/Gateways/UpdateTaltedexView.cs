/*
 * Draws the update prompt for an UpdateTaltedexModel and redraws whenever the model raises Changed.
 * The buttons call the model's CheckAgainAsync and ContinueAnyway, and the optional static
 * UpdateHook. Render copies the model's texts and busy flag into the controls and announces the
 * status to screen readers. The model owns all state; the view only reflects it.
 */
using System;

using Taltedex.Core.Gateways;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

using IxdaZo.Features.Onboarding;

namespace IxdaZo.Features.Gateways
{
    /// <summary>
    /// Asks the user to update Taltedex, check again, or continue anyway (see UpdateTaltedexModel.cs).
    /// </summary>
    public sealed class UpdateTaltedexView : UserControl
    {
        /// <summary>
        /// Runs Taltedex’s self-update for the given window and is handed a callback that
        /// checks again. When unset, no Update button is shown.
        /// </summary>
        public static Action<XamlRoot, Action> UpdateHook { get; set; }

        private readonly UpdateTaltedexModel _model;
        private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
        private readonly TextBlock _recovery, _release, _status;
        private readonly ProgressRing _ring;
        private readonly Button _check, _continue, _update;

        public UpdateTaltedexView(UpdateTaltedexModel model)
        {
            _model = model;
            var title = new TextBlock { Text = "Update Taltedex", Style = GuideKit.Style("TitleTextBlockStyle"), TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetHeadingLevel(title, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
            _recovery = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"), LineHeight = 21 };
            var nameText = new TextBlock { Text = model.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            _release = new TextBlock { FontSize = 13, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap };
            var card = GuideKit.Card(new StackPanel { Spacing = 3, Children = { nameText, _release } });
            // The Update button exists only when a hook is set and model.Info.CanUpdate holds. The
            // hook is handed the view's XamlRoot and a callback that runs CheckAgainAsync.
            var update = UpdateHook != null && model.Info.CanUpdate
                ? GuideKit.Action("Update Taltedex", () => UpdateHook?.Invoke(XamlRoot, () => _model.CheckAgainAsync()), prominent: true)
                : null;
            // Check Again takes the prominent style only when there is no Update button, so one
            // action always stands out.
            _check = GuideKit.Action("Check Again", () => _model.CheckAgainAsync(), prominent: update == null);
            _update = update;
            _continue = GuideKit.Action("Continue Anyway", _model.ContinueAnyway);
            _ring = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
            _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"), TextAlignment = TextAlignment.Center };
            var busy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 24, Children = { _ring, _status } };
            var column = new StackPanel { Spacing = 14, MaxWidth = 440, Padding = new(24, 32, 24, 32), VerticalAlignment = VerticalAlignment.Center };
            foreach (var child in new UIElement[] { GuideKit.AppIcon(72), title, _recovery, card, update, _check, _continue, busy })
                if (child != null) column.Children.Add(child);
            Content = new ScrollViewer { Content = new Grid { Children = { column } }, HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled };
            // Changed may be raised off the UI thread, so Render is queued onto the dispatcher
            // captured at construction.
            model.Changed += () => _ui.TryEnqueue(Render);
            Render();
        }

        private void Render()
        {
            _recovery.Text = _model.Recovery;
            _release.Text = _model.Release;
            _status.Text = _model.Status;
            // While the model is busy the ring spins and every action is disabled, so no second
            // check or update can start.
            _ring.IsActive = _model.Busy;
            _ring.Visibility = _model.Busy ? Visibility.Visible : Visibility.Collapsed;
            _check.IsEnabled = _continue.IsEnabled = !_model.Busy;
            if (_update != null) _update.IsEnabled = !_model.Busy;
            // Announces the status to screen readers.
            FrameworkElementAutomationPeer.FromElement(_status)?.RaiseNotificationEvent(
                AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.MostRecent,
                _model.Status, "update-taltedex");
        }
    }
}
