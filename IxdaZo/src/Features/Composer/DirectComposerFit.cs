/*
 * Lays out the input row whenever sizes change. It decides whether the model chip fits beside the
 * input, whether the input moves to a row of its own, and whether the placeholder can carry the
 * title. Widths come from three probe text blocks kept on the lane canvas, each bound to the font
 * properties of the editor or the chip so they measure the same text layout. SetTitle and SetModel
 * change probe text and re-fit. Fit also runs on size changes of the row, lane, editor and probes,
 * and when the row loads.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using System;

namespace IxdaZo.Features.Composer;

sealed class DirectComposerFit
{
    const string Word = "Message";
    readonly Grid _row;
    readonly Canvas _lane;
    readonly TextBox _editor;
    readonly Button _chip;
    readonly TextBlock _word, _full, _model;
    internal DirectComposerFit(Grid row, Canvas lane, TextBox editor, Button chip)
    {
        _row = row;
        _lane = lane;
        _editor = editor;
        _chip = chip;
        // _word always holds the plain word and sets the label width; _full holds the word plus
        // the title and is used only to pick the placeholder; _model mirrors the chip's text.
        _word = Metric(editor, Word);
        _full = Metric(editor, Word);
        _model = Metric(chip, "");
        // Probe size changes also trigger Fit, so a font change that reaches the probes through
        // their bindings re-fits even when no container resizes.
        foreach (var element in new FrameworkElement[] { row, lane, editor, _word, _full, _model })
            element.SizeChanged += (_, _) => Fit();
        row.Loaded += (_, _) => Fit();
    }
    TextBlock Metric(Control source, string text)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.NoWrap, UseLayoutRounding = false };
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
            block.SetBinding(property, new Binding { Source = source, Path = new PropertyPath(path) });
        // These text blocks live beside the input only so the probes measure with the same text layout as their source.
        // Accessibility views must not see them.
        AutomationProperties.SetAccessibilityView(block, AccessibilityView.Raw);
        _lane.Children.Add(block);
        return block;
    }
    internal void SetTitle(string title)
    {
        // A blank or multi-line title falls back to the plain word: "Notes" gives "Message Notes",
        // but "a\nb" gives "Message".
        _full.Text = string.IsNullOrWhiteSpace(title) || !OneLine(title) ? Word : $"{Word} {title}";
        Fit();
    }
    internal void SetModel(string name)
    {
        var safe = string.IsNullOrWhiteSpace(name) || !OneLine(name) ? "" : name;
        // An unchanged name returns early, skipping the chip content write and the re-fit.
        if (_model.Text == safe) return;
        _model.Text = safe;
        _chip.Content = safe;
        Fit();
    }
    /// <summary>
    /// Rejects CR, LF, vertical tab, form feed, NEL and the Unicode line and paragraph separators.
    /// </summary>
    static bool OneLine(string text)
        => text.AsSpan().IndexOfAny("\r\n\v\f\u0085\u2028\u2029") < 0;
    static double Across(Thickness t) => t.Left + t.Right;
    static double Insets(Control c) => Across(c.Padding) + Across(c.BorderThickness);
    static double Width(TextBlock probe)
    {
        // Measure against an infinite size so end-of-line whitespace keeps the text block's rendered width.
        probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        // Rounded up to whole pixels, so the fit checks compare whole widths.
        return Math.Ceiling(probe.DesiredSize.Width);
    }
    void Fit()
    {
        // Does nothing until the row has a width; Loaded and the later SizeChanged events call Fit
        // again.
        if (_row.ActualWidth <= 0) return;
        double total = _lane.ActualWidth;
        double label = Width(_word) + Insets(_editor);
        double chipWidth = Math.Max(_chip.MinWidth, Width(_model) + Insets(_chip));
        // Example: lane 500, label 90, chip margins 8, chip 150. Since 150 <= min(240, 200) and 90
        // + 4 + 8 + 150 = 252 <= 500, the chip shows. At a lane width of 300 the cap is 120, so
        // the chip hides. An empty model name always hides it.
        bool side = _model.Text.Length > 0 && chipWidth <= Math.Min(240, .4 * total) &&
            label + 4 + Across(_chip.Margin) + chipWidth <= total;
        Visibility visibility = side ? Visibility.Visible : Visibility.Collapsed;
        if (_chip.Visibility != visibility) _chip.Visibility = visibility;
        // When the label alone, with the editor's insets, is wider than the lane, the editor takes
        // row 0 and spans every column; otherwise it sits in row 1, column 1.
        bool below = label > total;
        // Grid placement is written only when it changes, so a Fit that changes nothing makes no
        // layout writes.
        if ((Grid.GetRow(_editor) == 0) != below)
        {
            Grid.SetRow(_editor, below ? 0 : 1);
            Grid.SetColumn(_editor, below ? 0 : 1);
            Grid.SetColumnSpan(_editor, below ? _row.ColumnDefinitions.Count : 1);
        }
        // The titled placeholder only when it fits the editor; otherwise the plain word.
        string placeholder = Width(_full) <= _editor.ActualWidth - Insets(_editor) ? _full.Text : Word;
        if (_editor.PlaceholderText != placeholder) _editor.PlaceholderText = placeholder;
    }
}
