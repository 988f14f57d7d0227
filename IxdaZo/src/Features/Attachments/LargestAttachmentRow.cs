/*
 * Builds a labelled number box that reads and writes the shared AttachmentLimit.Megabytes value,
 * with a unit label and a wrapped hint beneath it. The box starts at the stored limit, and every
 * edit is written back at once, so there is no separate save step.
 */
using Taltedex.Core.Attachments;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Attachments;

/// <summary>The “Largest attachment” control shared by Settings and LOCAL storage.</summary>
public sealed class LargestAttachmentRow : StackPanel
{
    public LargestAttachmentRow()
    {
        Spacing = 4;
        // Three columns: the label stretches, while the box and the "MB" text size to fit, keeping
        // the unit right after the box.
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = "Largest Attachment", VerticalAlignment = VerticalAlignment.Center });
        NumberBox size = new()
        {
            Minimum = 1,
            Maximum = 100,
            Value = AttachmentLimit.Megabytes,
            Width = 90,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 1,
            LargeChange = 10,
        };
        AutomationProperties.SetName(size, "Largest Attachment, in MB");
        size.ValueChanged += (_, e) =>
        {
            // Clearing the box gives NaN, so the stored limit is put back instead of being
            // written.
            if (double.IsNaN(e.NewValue)) { size.Value = AttachmentLimit.Megabytes; return; }
            AttachmentLimit.Megabytes = (int)Math.Floor(e.NewValue);
            // Shows what the limit actually holds after the write, so a typed 7.6 is floored and
            // the box shows 7.
            if (size.Value != AttachmentLimit.Megabytes) size.Value = AttachmentLimit.Megabytes;
        };
        Grid.SetColumn(size, 1);
        row.Children.Add(size);
        TextBlock unit = new() { Text = "MB", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(unit, 2);
        row.Children.Add(unit);
        Children.Add(row);
        Children.Add(new TextBlock
        {
            Text = "Files larger than this aren’t attached or previewed. Default: 100 MB. Set on this PC for every bot.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        });
    }
}
