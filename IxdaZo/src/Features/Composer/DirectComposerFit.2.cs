using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Composer;

/// <summary>The Direct window's adaptive <c>Message</c> row. Hidden labels copy the
/// editor's and the chip's typography to measure the placeholder and the model name; the
/// chip shows only where it fits, the editor takes its own line when even the plain word
/// doesn't fit, and the placeholder carries the title when there is room.</summary>
internal sealed class DirectComposerFit
{
    private const string Word = "Message";

    private readonly Grid _row;
    private readonly Canvas _lane;
    private readonly TextBox _editor;
    private readonly Button _chip;
    private readonly TextBlock _word;
    private readonly TextBlock _full;
    private readonly TextBlock _model;

    internal DirectComposerFit(Grid row, Canvas lane, TextBox editor, Button chip)
    {
        _row = row;
        _lane = lane;
        _editor = editor;
        _chip = chip;
        // Both probes start as the plain word. SetTitle later changes only _full.
        _word = Metric(editor, Word);
        _full = Metric(editor, Word);
        // The probes are bound to the editor's and chip's font properties, so a font or text-scale
        // change resizes them and reruns Fit.
        _model = Metric(chip, "");
        // The probes are watched too, because their width changes with text or font even when the
        // row doesn't move.
        foreach (FrameworkElement element in new FrameworkElement[] { row, lane, editor, _word, _full, _model })
            element.SizeChanged += (_, _) => Fit();
        row.Loaded += (_, _) => Fit();
    }

    private TextBlock Metric(Control source, string text)
    {
        // Layout rounding is off so the measurement is unrounded. Width rounds up itself.
        var metric = new TextBlock { Text = text, TextWrapping = TextWrapping.NoWrap, UseLayoutRounding = false };
        foreach (var (property, path) in new (DependencyProperty, string)[]
        {
            (TextBlock.FontFamilyProperty, nameof(TextBlock.FontFamily)),
            (TextBlock.FontSizeProperty, nameof(TextBlock.FontSize)),
            (TextBlock.FontStyleProperty, nameof(TextBlock.FontStyle)),
            (TextBlock.FontWeightProperty, nameof(TextBlock.FontWeight)),
            (TextBlock.FontStretchProperty, nameof(TextBlock.FontStretch)),
            (TextBlock.CharacterSpacingProperty, nameof(TextBlock.CharacterSpacing)),
            (TextBlock.IsTextScaleFactorEnabledProperty, nameof(TextBlock.IsTextScaleFactorEnabled)),
            (FrameworkElement.LanguageProperty, nameof(FrameworkElement.Language)),
        })
            metric.SetBinding(property, new Binding { Source = source, Path = new PropertyPath(path) });
        // Raw keeps the measuring labels out of the accessibility content and control views.
        AutomationProperties.SetAccessibilityView(metric, AccessibilityView.Raw);
        // A Canvas measures its children with unbounded size, so the lane never squeezes a probe's
        // width.
        _lane.Children.Add(metric);
        return metric;
    }

    internal void SetTitle(string title)
    {
        // A blank or multi-line title falls back to the plain word. For example, "Alpha" becomes
        // "Message Alpha".
        _full.Text = string.IsNullOrWhiteSpace(title) || !OneLine(title) ? Word : "Message " + title;
        Fit();
    }

    internal void SetModel(string name)
    {
        var label = string.IsNullOrWhiteSpace(name) || !OneLine(name) ? "" : name;
        // An unchanged label skips resetting the chip content and refitting.
        if (_model.Text == label) return;
        _model.Text = label;
        _chip.Content = label;
        Fit();
    }

    /// <summary>True when the text holds no line or paragraph break of any kind.</summary>
    private static bool OneLine(string text)
        => text.AsSpan().IndexOfAny("\r\n\v\f\u0085\u2028\u2029") < 0;

    private static double Across(Thickness t) => t.Left + t.Right;
    private static double Insets(Control c) => Across(c.Padding) + Across(c.BorderThickness);

    /// <summary>The probe's unconstrained desired width, rounded up.</summary>
    private static double Width(TextBlock probe)
    {
        probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(probe.DesiredSize.Width);
    }

    /// <summary>Re-evaluates every input on each call; does nothing until the row has a
    /// width.</summary>
    private void Fit()
    {
        // Before the first layout the width is 0. Loaded and SizeChanged call Fit again once there
        // is one.
        if (_row.ActualWidth <= 0) return;
        double lane = _lane.ActualWidth;

        double editorWidth = Width(_word) + Insets(_editor);
        // The chip is never counted narrower than its MinWidth.
        double chipWidth = Math.Max(_chip.MinWidth, Width(_model) + Insets(_chip));
        // Example: a 500-wide lane caps the chip at min(240, 200) = 200, so a 210-wide chip hides
        // even if it would fit. The editor also needs its word, a 4 px gap and the chip's margins.
        var chipVisible = _model.Text.Length > 0                // an empty model never shows
            && chipWidth <= Math.Min(240.0, 0.4 * lane)         // …and a model wider than the
            && editorWidth + 4 + Across(_chip.Margin) + chipWidth <= lane   // 240 ceiling is
                ? Visibility.Visible : Visibility.Collapsed;    // droppable, not squeezed at it
        if (_chip.Visibility != chipVisible) _chip.Visibility = chipVisible;

        // When even the plain word plus the editor's insets exceed the lane, the editor moves to
        // row 0 across every column. Otherwise it sits in row 1, column 1.
        bool elide = editorWidth > lane;
        // The editor is repositioned only when its row disagrees with elide, so repeated passes
        // don't touch the grid properties.
        if (Grid.GetRow(_editor) == 0 != elide)
        {
            Grid.SetRow(_editor, elide ? 0 : 1);
            Grid.SetColumn(_editor, elide ? 0 : 1);
            Grid.SetColumnSpan(_editor, elide ? _row.ColumnDefinitions.Count : 1);
        }

        // This uses the editor width from the last layout. The editor's own SizeChanged reruns Fit
        // once a new width lands, and the title shows only if it fits inside the insets.
        var placeholder = Width(_full) <= _editor.ActualWidth - Insets(_editor) ? _full.Text : Word;
        if (_editor.PlaceholderText != placeholder) _editor.PlaceholderText = placeholder;
    }
}
