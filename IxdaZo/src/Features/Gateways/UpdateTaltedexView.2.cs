/*
 * Renders an UpdateTaltedexModel as a centered page with an icon, title, recovery text, a name and
 * release card, action buttons and a status line with a progress ring. The constructor builds the
 * controls once. Render then copies the model's texts and busy flag into them, and it runs again
 * on the UI thread whenever the model raises Changed. The Update button exists only if the static
 * UpdateHook was set before construction and the model reports CanUpdate.
 */
using IxdaZo.Features.Onboarding;
using Taltedex.Core.Gateways;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Gateways;

/// <summary>Shown when Taltedex needs an update. Offers the app updater when one is wired up
/// and the install can update; "Continue Anyway" is always available so a wrong update read
/// never locks the user out.</summary>
public sealed class UpdateTaltedexView : UserControl
{
    private readonly UpdateTaltedexModel _model;
    private readonly DispatcherQueue _ui;
    private readonly TextBlock _recovery;
    private readonly TextBlock _release;
    private readonly TextBlock _status;
    private readonly ProgressRing _ring;
    private readonly Button _check;
    private readonly Button _continue;
    private readonly Button? _update;

    /// <summary>
    /// Read only in the constructor, so setting it afterward adds no button to views that already
    /// exist. The hook receives the view's XamlRoot and a callback that re-checks the model.
    /// </summary>
    public static Action<XamlRoot, Action>? UpdateHook { get; set; }

    public UpdateTaltedexView(UpdateTaltedexModel model)
    {
        _ui = DispatcherQueue.GetForCurrentThread();
        _model = model;

        var title = new TextBlock
        {
            Text = "Update Taltedex",
            Style = GuideKit.Style("TitleTextBlockStyle"),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        _recovery = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"),
            LineHeight = 21,
        };
        var name = new TextBlock { Text = model.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _release = new TextBlock { FontSize = 13, Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"), TextWrapping = TextWrapping.Wrap };
        var card = GuideKit.Card(new StackPanel { Spacing = 3, Children = { name, _release } });

        // Without the Update button, Check Again becomes the prominent action.
        _update = UpdateHook != null && model.Info.CanUpdate
            ? GuideKit.Action("Update Taltedex", () => UpdateHook?.Invoke(XamlRoot, () => _model.CheckAgainAsync()), prominent: true)
            : null;
        _check = GuideKit.Action("Check Again", () => _model.CheckAgainAsync(), prominent: _update == null);
        _continue = GuideKit.Action("Continue Anyway", _model.ContinueAnyway, prominent: false);

        // The status row's MinHeight of 24 keeps the layout from jumping when the collapsed ring
        // appears.
        _ring = new ProgressRing { Width = 16, Height = 16, IsActive = false, Visibility = Visibility.Collapsed };
        _status = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = GuideKit.Brush("TextFillColorSecondaryBrush"),
            TextAlignment = TextAlignment.Center,
        };
        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 24,
            Children = { _ring, _status },
        };

        var page = new StackPanel
        {
            Spacing = 14, MaxWidth = 440, Padding = new Thickness(24, 32, 24, 32),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The array is nullable so _update can sit in its slot. Null entries are skipped while the
        // remaining order is kept.
        foreach (UIElement view in new UIElement?[]
        {
            GuideKit.AppIcon(72), title, _recovery, card, _update, _check, _continue, status,
        })
        {
            if (view != null) page.Children.Add(view);
        }

        Content = new ScrollViewer
        {
            Content = new Grid { Children = { page } },
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        // Render touches controls, so each Changed notification is posted to the dispatcher
        // captured at construction instead of running on the raising thread.
        model.Changed += () => _ui.TryEnqueue(Render);
        Render();
    }

    private void Render()
    {
        _recovery.Text = _model.Recovery;
        _release.Text = _model.Release;
        _status.Text = _model.Status;
        _ring.IsActive = _model.Busy;
        _ring.Visibility = _model.Busy ? Visibility.Visible : Visibility.Collapsed;
        // Every action button is disabled while busy, including Continue Anyway, so no second
        // check or exit starts during one in progress.
        _check.IsEnabled = _continue.IsEnabled = !_model.Busy;
        if (_update != null) _update.IsEnabled = !_model.Busy;
        // Republish the status line even when its text is unchanged: a retry that fails the
        // same way would otherwise be announced as nothing happened.
        FrameworkElementAutomationPeer.FromElement(_status)?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.MostRecent, _model.Status, "update-taltedex");
    }
}
