/*
 * Builds the chat rows for the composer's two result parts. Slash turns local command output into
 * a centred monospace block whose colour depends on its text, and Side wraps a markdown answer in
 * an expander. Every call returns a new element, with fonts and brushes looked up by key from the
 * theme through Ui.Res.
 */
using Taltedex.Core.Composer;
using Taltedex.Core.Model;
using Taltedex.Core.Voice;
using IxdaZo.Controls;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using Windows.Foundation;
using Windows.System;

namespace IxdaZo.Features.Composer;

/// Output of a slash command that runs locally and returns text into the chat. Reads like a terminal, not a
/// chat message: centred, unbubbled, monospace, and quiet in colour - an error is red, everything else grey.
/// Multi-line output (eg `/cron list`) opens with the command in the same mono face, then the table below it.
public static class ComposerRows
{
    public static FrameworkElement Slash(SlashOutputPart part)
    {
        var mono = Ui.Res<FontFamily>("CodeFont");
        // Leading and trailing line breaks are trimmed first so they don't count as multi-line:
        // output "done\n" renders as a single line.
        var text = part.Output.Trim('\n', '\r');
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(40, 6, 40, 6),
            MaxWidth = 680,
        };
        // The text is red only when the trimmed output starts with exactly "error:" (an ordinal,
        // case-sensitive match); "Error:" stays grey.
        var brush = Ui.Res<Brush>(text.StartsWith("error:", StringComparison.Ordinal)
            ? "SystemFillColorCriticalBrush"
            : "TextFillColorSecondaryBrush");
        // Multi-line output keeps its own line breaks in a left-aligned, selectable block under
        // the panel's centring; only single-line output is centre-aligned as text.
        if (text.Contains('\n'))
        {
            if (part.Command is not null)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = part.Command,
                    FontFamily = mono,
                    FontSize = 12,
                    Foreground = brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = mono,
                FontSize = 12,
                Foreground = brush,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Margin = new Thickness(0, 2, 0, 0),
            });
            return panel;
        }
        // Single-line output becomes one selectable block: the command in mono, then the text in
        // the inherited font. For example, "/model" with output "ok" shows as "/model · ok".
        var line = new TextBlock
        {
            FontSize = 12,
            Foreground = brush,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            IsTextSelectionEnabled = true,
        };
        if (part.Command is not null) line.Inlines.Add(new Run { Text = part.Command, FontFamily = mono });
        // If the output is empty after trimming, the command shows alone; if there is no command,
        // the separator is dropped and only the text shows.
        if (text.Length > 0) line.Inlines.Add(new Run { Text = (part.Command is not null ? " · " : "") + text });
        panel.Children.Add(line);
        return panel;
    }

    /// Side results render as markdown inside an expander.
    public static FrameworkElement Side(SideResultPart part)
    {
        var panel = new StackPanel();
        MarkdownRenderer.Render(part.Result, panel);
        // Only side results of kind "btw" open expanded; every other kind starts collapsed with
        // just its title visible.
        return new Expander
        {
            Header = part.Title,
            Content = panel,
            IsExpanded = part.Kind == "btw", // an answer someone asked for
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(16, 4, 16, 4),
        };
    }
}
