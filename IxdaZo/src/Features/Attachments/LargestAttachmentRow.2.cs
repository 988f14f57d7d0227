using System;
using Taltedex.Core.Attachments;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Features.Attachments;

/// <summary>
/// The "Largest Attachment" row.
/// </summary>
public sealed class LargestAttachmentRow : StackPanel
{
    /// <summary>
    /// Builds a grid row holding the label, the number box and the "MB" unit, then puts a smaller
    /// hint line beneath it.
    /// </summary>
    public LargestAttachmentRow()
    {
        Spacing = 4;

        var inputRow = new Grid { ColumnSpacing = 8 };
        // The star column takes the leftover width, so the box and the unit sit together at the
        // right edge.
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        inputRow.Children.Add(new TextBlock { Text = "Largest Attachment", VerticalAlignment = VerticalAlignment.Center });

        // The box opens on the stored limit and accepts 1 to 100.
        var box = new NumberBox
        {
            Minimum = 1,
            Maximum = 100,
            Value = AttachmentLimit.Megabytes,
            Width = 90,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 1,
            LargeChange = 10,
        };
        AutomationProperties.SetName(box, "Largest Attachment, in MB");
        box.ValueChanged += (_, e) =>
        {
            // Blank or non-numeric: revert to the current value.
            if (double.IsNaN(e.NewValue))
            {
                // Writing the stored limit back refills the cleared box.
                box.Value = AttachmentLimit.Megabytes;
                return;
            }

            // Fractions are floored before storing, so 12.7 becomes 12.
            AttachmentLimit.Megabytes = (int)Math.Floor(e.NewValue);
            // The box is reset only when it differs from the stored limit, e.g. 12.7 shows 12;
            // that re-raises ValueChanged with 12, which matches and stops.
            if (box.Value != AttachmentLimit.Megabytes)
            {
                box.Value = AttachmentLimit.Megabytes;
            }
        };
        Grid.SetColumn(box, 1);
        inputRow.Children.Add(box);

        var unit = new TextBlock { Text = "MB", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(unit, 2);
        inputRow.Children.Add(unit);

        Children.Add(inputRow);

        // The hint uses the theme's secondary text brush.
        Children.Add(new TextBlock
        {
            Text = "Files larger than this aren’t attached or previewed. Default: 100 MB. Set on this PC for every bot.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        });
    }
}
