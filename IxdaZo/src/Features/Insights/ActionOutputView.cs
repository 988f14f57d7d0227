/*
 * Shows the live state of a gateway action run as a status row and an output section. Subscribing
 * to the run's Changed event queues a full Render on the UI dispatcher queue, so each change
 * rebuilds the whole view instead of editing it in place. The host must call Detach when the view
 * is discarded, or the run keeps calling into it. BarItems supplies a share button for the host's
 * bar.
 */
using System;
using System.Linq;
using Taltedex.Core.Insights;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Insights;

internal sealed class ActionOutputView : UserControl
{
    private readonly GatewayActionRun _run;
    private readonly Func<ActionPhase, ActionWords?> _words;
    private readonly string _title;
    /// <summary>
    /// Captured at construction, so the view must be created on the UI thread that OnChanged later
    /// posts renders to.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();

    public ActionOutputView(GatewayActionRun run, Func<ActionPhase, ActionWords?> words, string title)
    {
        _run = run;
        _words = words;
        _title = title;
        // Subscribing before the first Render means a change during construction still queues a
        // later render.
        run.Changed += OnChanged;
        Render();
    }

    /// <summary>
    /// TryEnqueue's result is ignored, so if the queue no longer accepts work that render is
    /// dropped.
    /// </summary>
    void OnChanged() => _ui.TryEnqueue(Render);

    public void Detach() => _run.Changed -= OnChanged;

    public UIElement[] BarItems()
    {
        // Lines are read at click time, so every current line is shared, not just the 400 shown;
        // with no lines the click does nothing.
        var share = Kit.BarButton("\uE72D", "Share", () => { if (_run.Lines.Count > 0) _ = Share.TextFileAsync(string.Join("\n", _run.Lines), _title); });
        AutomationProperties.SetAutomationId(share, "action-output.share");
        return [share];
    }

    void Render()
    {
        var scroll = Kit.Column(out var column);
        AutomationProperties.SetAutomationId(scroll, "action-output.list");
        // A null from _words for this phase means no status section is drawn at all.
        if (_words(_run.Phase) is { } words)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Padding = new Thickness(16, 12, 16, 12) };
            if (words.IsBusy)
            {
                stack.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            }
            else
            {
                stack.Children.Add(new FontIcon { Glyph = words.IsError ? "\uE7BA" : "\uE930", FontSize = 16, Foreground = new SolidColorBrush(words.IsError ? Kit.Orange : Kit.Green) });
            }
            stack.Children.Add(Kit.Text(words.Text, 14, wrap: true));
            AutomationProperties.SetAutomationId(stack, "action-output.status");
            AutomationProperties.SetName(stack, words.Text);
            column.Children.Add(Kit.Section(null, [stack]));
        }
        UIElement output;
        // The placeholder follows _run.IsBusy, not the status words.
        if (_run.Lines.Count == 0)
        {
            output = new Border
            {
                Padding = new Thickness(16, 12, 16, 12),
                Child = Kit.Text(_run.IsBusy ? "Waiting for output…" : "No output.", 14, secondary: true),
            };
        }
        else
        {
            var lines = string.Join("\n", _run.Lines.TakeLast(400));
            var text = new TextBlock
            {
                Text = lines,
                FontFamily = (FontFamily)Application.Current.Resources["CodeFont"],
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Padding = new Thickness(16, 12, 16, 12)
            };
            AutomationProperties.SetAutomationId(text, "action-output.lines");
            output = text;
        }
        column.Children.Add(Kit.Section("Output", [output]));
        // A new scroll viewer replaces the old one, so scroll position and selection reset on
        // every render.
        Content = scroll;
    }
}
