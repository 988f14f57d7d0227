using Taltedex.Core.Composer;
using IxdaZo.Controls;
using IxdaZo.Services;
using IxdaZo.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Composer;

/// <summary>What a slash command or a "btw" says back, each as its own register.</summary>
public static class ComposerRows
{
    /// <summary>A command's output: several lines go in code type under the command, a
    /// single line sits centered after it.</summary>
    public static FrameworkElement Slash(SlashOutputPart part)
    {
        var mono = Ui.Res<FontFamily>("CodeFont");
        // Only line breaks are trimmed. The "error:" test and the single-line test below both see
        // the trimmed text.
        var output = part.Output.Trim('\n', '\r');
        var record = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(40, 6, 40, 6),
            MaxWidth = 680,
        };
        // An error is out of the conversation and has to read as one.
        var ink = Ui.Res<Brush>(output.StartsWith("error:", StringComparison.Ordinal)
            ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        // Trailing newlines were trimmed, so only an inner line break selects the code-type
        // layout.
        if (output.Contains('\n'))
        {
            if (part.Command is { } prefix)
                record.Children.Add(new TextBlock
                {
                    Text = prefix,
                    FontFamily = mono, FontSize = 12, Foreground = ink,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            record.Children.Add(new TextBlock
            {
                Text = output, FontFamily = mono, FontSize = 12, Foreground = ink,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Margin = new Thickness(0, 2, 0, 0),
            });
        }
        else
        {
            // A single line puts the command and the output in one centred TextBlock: the command
            // in code type, the output in body type.
            var line = new TextBlock
            {
                FontSize = 12, Foreground = ink,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                IsTextSelectionEnabled = true,
            };
            if (part.Command is { } prefix)
            {
                line.Inlines.Add(new Run { Text = prefix, FontFamily = mono });
            }
            // An empty output leaves only the command. The " · " separator appears only when both
            // are present.
            if (output.Length > 0)
                line.Inlines.Add(new Run { Text = (part.Command is not null ? " · " : "") + output });
            record.Children.Add(line);
        }
        return record;
    }

    /// <summary>A side result rendered as markdown in an expander, open only for a btw
    /// note.</summary>
    public static FrameworkElement Side(SideResultPart part)
    {
        var content = new StackPanel();
        // The markdown is rendered into the panel before the expander exists.
        MarkdownRenderer.Render(part.Result, content);
        // Kind is compared ordinally and case-sensitively, so "Btw" or "BTW" stays collapsed.
        return new Expander
        {
            Header = part.Title,
            Content = content,
            IsExpanded = part.Kind == "btw",       // a note is glanceable; a report isn't owed an open
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(16, 4, 16, 4),
        };
    }
}
