/*
 * The helper pieces the activity shelf opens: the "All N Helpers" disclosure row that lists every
 * helper of a turn, and the tail dialog that shows one helper's result, steps, files and output.
 * The tail is read from the gateway when the session has a runtime id and kept in the shelf's
 * ActivityStore; the helper's own progress fills whatever the tail leaves out.
 */
using Taltedex.Core.Activity;
using Taltedex.Core.Chat;
using Taltedex.Core.Net;
using IxdaZo.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace IxdaZo.Features.Transcript;

public static class HelperStatusRows
{
    /// <summary>
    /// One row for all of a turn's helpers: "All N Helpers" and how many still run. A click opens
    /// the list, and each helper in it opens its tail.
    /// </summary>
    public static FrameworkElement BuildDisclosureRow(ChatSession session, IReadOnlyList<SubagentProgress> helpers, ActivityStore? store)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = SubagentWords.BackRow(helpers.Count), FontSize = 13, FontWeight = FontWeights.SemiBold });
        var value = new TextBlock
        {
            Text = SubagentWords.BackRowValue(helpers.Count(h => h.IsLive)),
            FontSize = 12,
            Foreground = Res<Brush>("TextFillColorSecondaryBrush"),
        };
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        var button = new Button
        {
            Content = row,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new(0),
            Padding = new(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(button, SubagentWords.BackRow(helpers.Count) + ", " + SubagentWords.CountLine(helpers));
        AutomationProperties.SetAutomationId(button, "activity.helpers.all");
        // The list is the helpers as they stood when the row was built; the shelf rebuilds the row
        // as they change.
        var shown = helpers.ToList();
        button.Click += async (_, _) =>
        {
            SubagentProgress? chosen = null;
            var list = new StackPanel { Spacing = 6 };
            var dialog = new ContentDialog
            {
                Title = SubagentWords.BackRow(shown.Count),
                CloseButtonText = "Done",
                XamlRoot = button.XamlRoot,
                Content = new ScrollViewer { Content = list, MaxHeight = 420 },
            };
            foreach (SubagentProgress child in shown)
            {
                var pick = new HyperlinkButton
                {
                    Content = $"{child.Goal} · {SubagentWords.Status(child.Status)}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                };
                AutomationProperties.SetName(pick, SubagentWords.RowAccessibilityLabel(child));
                pick.Click += (_, _) => { chosen = child; dialog.Hide(); };
                list.Children.Add(pick);
            }
            await SafeDialog.ShowAsync(button.XamlRoot, dialog);
            if (chosen is not null) await ShowTailDialogAsync(button.XamlRoot, session, chosen, store);
        };
        return button;
    }

    /// <summary>
    /// One helper's result, steps, files and output. The tail is asked for first; without one (no
    /// runtime id, an older gateway, a failed read) the dialog shows the helper's own progress.
    /// </summary>
    public static async Task ShowTailDialogAsync(XamlRoot? root, ChatSession session, SubagentProgress child, ActivityStore? store)
    {
        if (root is null) return;
        HelperTailReport? tail = null;
        if (session.RuntimeId is { } runtimeId)
        {
            var (method, parameters) = ActivityStore.SubagentTailRequest(runtimeId, session.Profile, child.Id);
            try
            {
                JsonNode raw = await session.Client.Rpc.RequestAsync(method, parameters, ActivityStore.ReadTimeout);
                if (store is not null) lock (store) store.ApplyTail(child.Id, raw);
                tail = HelperTailReport.Parse(child.Id, raw);
            }
            catch (GatewayException e) { AppLog.Note("activity", $"helper tail unavailable: {e.Code}"); }
            catch (OperationCanceledException) { }
        }
        var report = HelperTailReport.Combine(child, tail);

        var body = new StackPanel { Spacing = 10, MinWidth = 420 };
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        body.Children.Add(Line($"{SubagentWords.Status(child.Status)} · {SubagentWords.Timer(child, now)}", secondary: true));
        if (report.Summary is { Length: > 0 } summary && !child.IsLive)
            body.Children.Add(Line(summary, selectable: true));

        int shownSteps = Math.Min(report.Steps.Count, SubagentWords.ShownSteps);
        if (shownSteps > 0)
        {
            body.Children.Add(Header(SubagentWords.StepsHeader(shownSteps, report.Steps.Count)));
            foreach (HelperTailStep step in report.Steps.Skip(report.Steps.Count - shownSteps))
            {
                var line = Line(step.Text, secondary: !step.IsError);
                if (step.IsError) line.Foreground = Res<Brush>("SystemFillColorCriticalBrush");
                body.Children.Add(line);
            }
        }

        int shownFiles = Math.Min(report.Files.Count, SubagentWords.ShownFiles);
        if (shownFiles > 0)
        {
            body.Children.Add(Header(SubagentWords.FilesHeader(shownFiles, report.Files.Count)));
            foreach (HelperTailFile file in report.Files.Take(shownFiles))
            {
                var line = Line((file.Written ? "Wrote " : "Read ") + file.Path, secondary: true);
                AutomationProperties.SetName(line, SubagentWords.FileAccessibilityLabel(file.Path, file.Written));
                body.Children.Add(line);
            }
        }

        if (report.Output.Length > 0)
        {
            body.Children.Add(Header("Output"));
            if (report.Truncated) body.Children.Add(Line(SubagentWords.TruncatedOutput, secondary: true));
            var output = Line(report.Output, selectable: true);
            output.FontFamily = new FontFamily("Consolas");
            output.FontSize = 12;
            body.Children.Add(output);
        }

        var dialog = new ContentDialog
        {
            Title = child.Goal,
            CloseButtonText = "Done",
            XamlRoot = root,
            Content = new ScrollViewer { Content = body, MaxHeight = 520 },
        };
        await SafeDialog.ShowAsync(root, dialog);
    }

    static TextBlock Header(string text) =>
        new() { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new(0, 4, 0, 0) };

    static TextBlock Line(string text, bool secondary = false, bool selectable = false) => new()
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = selectable,
        Foreground = Res<Brush>(secondary ? "TextFillColorSecondaryBrush" : "TextFillColorPrimaryBrush"),
    };

    static T Res<T>(string key) => ThemeBrushes.Res<T>(key);
}
