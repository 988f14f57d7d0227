/*
 * Turns a Markdown reply into WinUI elements added to a panel. Runs of prose share one selectable
 * RichTextBlock, while top-level code blocks, tables, mermaid diagrams and formulas shown as
 * source each get their own element, which ends the current column. Render saves a set of
 * thread-static fields (link handler, type ramp, formula list, current size and line height, link
 * and streaming flags, emphasis brush), sets them, renders, and then restores them. The lazy
 * Blocks and Inline converters read those fields as they run, so every conversion has to finish
 * inside that window. Formulas are taken out of the text by MathText.Extract before parsing and
 * come back by index through Literal and DisplayFormula, carrying their source as an attached
 * property that the Ctrl+C handler reads through CopyPieces and CopiedText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using IxdaZo.Features.PhoneCalls;
using IxdaZo.Services;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using Block = Microsoft.UI.Xaml.Documents.Block;
using Inline = Microsoft.UI.Xaml.Documents.Inline;

namespace IxdaZo.Controls;

public static class MarkdownRenderer
{
    /// <summary>
    /// Set by a caller to force streaming behaviour on this thread. Render ORs it with its own
    /// streaming argument, so renders made under it inherit the flag without passing it.
    /// </summary>
    [ThreadStatic] internal static bool StreamingContext;

    /// <summary>
    /// Set as the Tag of the panel that TableGrid returns, so code holding the rendered children
    /// can pick out an inline table from the other elements.
    /// </summary>
    internal const string InlineTableTag = "chat.markdown.inline-table";

    /// <summary>
    /// Built once and shared by every render. Emphasis extras supply the '~' delimiter that Inline
    /// turns into strikethrough, pipe tables supply the Table blocks, and task lists supply the
    /// TaskList inlines.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)
        .UsePipeTables()
        .UseAutoLinks()
        .UseTaskLists()
        .Build();

    /// <summary>
    /// Per-thread render state. Render snapshots these before it changes them and writes them back
    /// in a finally, so a render started inside another render leaves the outer one's state as it
    /// was.
    /// </summary>
    [ThreadStatic] private static bool _streaming;
    [ThreadStatic] private static Brush? _emphasisInk;
    [ThreadStatic] private static IReadOnlyList<TakenFormula>? _formulas;

    /// <summary>Receives every followed link while the caller routes links itself.</summary>
    [ThreadStatic] private static Action<string>? _onLink;
    /// <summary>
    /// The font size and line height of the text being built right now. A heading raises them while
    /// its inlines are made, and formulas read them to size themselves, falling back to the body
    /// values when they are zero.
    /// </summary>
    [ThreadStatic] private static double _size;
    [ThreadStatic] private static double _lineHeight;
    /// <summary>
    /// True only while a link's children are converted. Literal then plans formulas with the
    /// NoPicture measurer.
    /// </summary>
    [ThreadStatic] private static bool _inLink;
    [ThreadStatic] private static ChatVisualTokens.TypeRamp? _chatType;
    /// <summary>
    /// Body metrics come from the type ramp when one was passed; otherwise they are 14 and 21.
    /// </summary>
    private static double BodySize => _chatType?.Body.Size ?? 14;
    private static double BodyLineHeight => _chatType?.BodyLine ?? 21;

    /// <summary>The source text an inline formula is copied as.</summary>
    private static readonly DependencyProperty CopyProperty =
        DependencyProperty.RegisterAttached("MathCopy", typeof(object), typeof(MarkdownRenderer), new PropertyMetadata(null));

    /// <summary>The math plan an element was built from.</summary>
    private static readonly DependencyProperty PlanProperty =
        DependencyProperty.RegisterAttached("MathPlan", typeof(object), typeof(MarkdownRenderer), new PropertyMetadata(null));

    private static readonly MathMeasure Measure = Taltedex.Typeset.MathEngine.Measurer;
    /// <summary>
    /// A measurer that answers null to every request, so a plan built with it cannot come out as a
    /// picture.
    /// </summary>
    private static readonly MathMeasure NoPicture = new((_, _, _) => null);

    /// <param name="onLink">
    /// Receives followed links when set. Null leaves web and mail links to open
    /// through the hyperlink itself.
    /// </param>
    public static void Render(string markdown, Panel into, Brush? foreground = null,
        string? trailing = null, Action<string>? onLink = null, ChatVisualTokens.TypeRamp? chatType = null,
        bool streaming = false, Brush? emphasisInk = null)
    {
        // Snapshot of all thread-static state as one tuple. The finally writes it back even when
        // rendering throws.
        var previous = (_onLink, _chatType, _formulas, _size, _lineHeight, _inLink, _streaming, _emphasisInk);
        _onLink = onLink;
        _chatType = chatType;
        // Streaming can come from the argument or from the thread's context flag; it only stops
        // mermaid fences from becoming diagram cards.
        _streaming = streaming || StreamingContext;
        _emphasisInk = emphasisInk;
        // RenderBlocks enumerates every lazy converter before it returns, so the fields are still
        // set while the converters read them.
        try { RenderBlocks(markdown, into, foreground); }
        finally
        {
            (_onLink, _chatType, _formulas, _size, _lineHeight, _inLink, _streaming, _emphasisInk) = previous;
        }
        // The trailing caption is added after the state has been restored, which is why it reads
        // the chatType parameter and not the field.
        if (trailing == null) return;
        var meta = new Run
        {
            Text = "\u2002" + trailing,
            FontSize = chatType?.Caption2.Size ?? 11,
            FontWeight = FontWeights.Normal,
            Foreground = ThemeBrushes.Get("HQLabel2Brush"),
        };
        // Append to the last RichTextBlock paragraph when possible.
        if (into.Children.LastOrDefault() is RichTextBlock rich &&
            rich.Blocks is { Count: > 0 } && rich.Blocks[^1] is Paragraph lastPara)
        {
            // Appended to the text so the caption sits at the end of the last line, not on a line
            // of its own. The leading spacing character keeps it apart from the words.
            lastPara.Inlines.Add(meta);
        }
        else
        {
            // When the last child is a card, a grid or a column without paragraphs, the caption
            // goes below it as its own right-aligned line.
            into.Children.Add(new TextBlock
            {
                Text = trailing,
                FontSize = chatType?.Caption2.Size ?? 11,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = ThemeBrushes.Get("HQLabel2Brush"),
            });
        }
    }

    /// <summary>
    /// The run stored here is what PlanOf reads back.
    /// </summary>
    private static void SetPlan(DependencyObject element, MathRun run) => element.SetValue(PlanProperty, run);

    /// <summary>Returns null when the element has nothing to copy, not an empty string: the two differ.</summary>
    private static string? CopyOf(DependencyObject element) => element.ReadLocalValue(CopyProperty) as string;

    /// <summary>The math plan stored on an element, or null where there is none.</summary>
    public static MathRun? PlanOf(object element) =>
        element is DependencyObject d ? d.ReadLocalValue(PlanProperty) as MathRun : null;

    /// <summary>
    /// Picks one of two plain-text fallbacks or a full parse. Each path first resets the size, line
    /// height and link flag, because the converters that follow read them.
    /// </summary>
    private static void RenderBlocks(string markdown, Panel into, Brush? foreground)
    {
        // Checked on the raw text before any formula extraction is done.
        if (MarkdownComplexity.ExceedsPlainTextLimit(markdown))
        {
            _formulas = null;
            _size = BodySize;
            _lineHeight = BodyLineHeight;
            _inLink = false;
            RenderPlainText(markdown, into, foreground);
            return;
        }

        var extracted = MathText.Extract(markdown);
        // Complexity is judged on the text with the formulas taken out. When it is too complex,
        // Restore puts the formula sources back, so the plain text loses nothing.
        if (MarkdownComplexity.IsTooComplex(extracted.Text))
        {
            _formulas = null;
            _size = BodySize;
            _lineHeight = BodyLineHeight;
            _inLink = false;
            RenderPlainText(MathText.Restore(extracted.Text, extracted.Formulas), into, foreground);
            return;
        }

        // Only this path keeps the formula list, which lets Literal, DisplayFormula and the table
        // code look up spots by index.
        _formulas = extracted.Formulas;
        _size = BodySize;
        _lineHeight = BodyLineHeight;
        _inLink = false;
        var document = Markdown.Parse(extracted.Text, Pipeline);
        // The open prose column, or null when the next converted block has to start a new one
        // below whatever was just added.
        RichTextBlock? prose = null;
        // One selectable column holds the prose. A code block, a table or a formula
        // shown as source closes it, and the prose after it opens a new one.
        RichTextBlock Prose()
        {
            if (prose is not null) return prose;
            prose = new RichTextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
            if (_chatType is not null)
            {
                prose.FontSize = BodySize;
                prose.FontWeight = new Windows.UI.Text.FontWeight { Weight = _chatType.Body.Weight };
            }
            if (foreground is not null) prose.Foreground = foreground;
            // Every column hooks the copy handler, so copying a selection that holds formulas can
            // put their sources on the clipboard.
            prose.PreviewKeyDown += CopyFormulasAsSource;
            into.Children.Add(prose);
            return prose;
        }

        foreach (var block in document)
        {
            // A display formula that could not be typeset shows its source in a code card.
            if (block is ParagraphBlock p
                && p.Inline is { } displayInline
                && DisplayFormula(displayInline) is { Kind: MathRunKind.Source } display)
            {
                prose = null;
                var card = CodeCard(display.Source, null);
                // SetPlan lets PlanOf find the formula behind the card.
                SetPlan(card, display);
                into.Children.Add(card);
                continue;
            }

            if (block is CodeBlock code)
            {
                // Only top-level fences come here. A fence inside a list or quote goes through
                // Blocks and never becomes a card.
                prose = null;
                // A mermaid fence renders as a diagram card once the reply is no longer streaming.
                if (TryBuildMermaidCard(code) is { } diagram)
                    into.Children.Add(diagram);
                else
                    into.Children.Add(CodeCard(code));
                continue;
            }

            // A table ends the column (it needs its own Grid, which Blocks cannot
            // host) so the reading order stays intact: prose above, table, prose below.
            if (block is Table table)
            {
                prose = null;
                into.Children.Add(TableGrid(table));
                continue;
            }

            // Every other block, lists and quotes included, is flattened into paragraphs in the
            // current column. Code blocks and tables nested inside them come out as paragraphs
            // too.
            foreach (var converted in Blocks(block, 0))
            {
                var column = Prose();
                // With a type ramp, each paragraph gets the ramp's gap above it, except the first
                // in a column, and no bottom margin. Headings keep their own margins, and a
                // paragraph whose LineHeight is 0, such as a display formula drawn as a picture,
                // keeps its own gaps.
                if (_chatType is not null && converted is Paragraph paragraph && block is not HeadingBlock && paragraph.LineHeight > 0)
                {
                    paragraph.Margin = new Thickness(paragraph.Margin.Left,
                        column.Blocks.Count == 0 ? 0 : _chatType.ParagraphGap, paragraph.Margin.Right, 0);
                }
                column.Blocks.Add(converted);
            }
        }
    }

    /// <summary>The markdown could not be trusted structurally, so it goes in as text.</summary>
    private static void RenderPlainText(string text, Panel into, Brush? foreground)
    {
        // The whole text goes in as one run in one paragraph, with no Markdown or formula handling
        // at all.
        var rich = new RichTextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        if (_chatType is not null)
        {
            rich.FontSize = BodySize;
            rich.FontWeight = new Windows.UI.Text.FontWeight { Weight = _chatType.Body.Weight };
        }

        if (foreground is not null) rich.Foreground = foreground;

        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8), LineHeight = _chatType is null ? 21 : BodyLineHeight };
        // CRLF pairs become single line feeds, so each line break in the source counts once.
        paragraph.Inlines.Add(new Run { Text = text.Replace("\r\n", "\n") });
        rich.Blocks.Add(paragraph);
        into.Children.Add(rich);
    }

    private static Paragraph Para(ContainerInline? inline, int depth = 0)
    {
        // The indent is 16 per nesting level. The line height is the current one, so a heading
        // gets its raised line height with or without a ramp.
        var paragraph = new Paragraph { Margin = new Thickness(depth * 16, 0, 0, 8),
            LineHeight = _lineHeight };
        if (inline is not null)
            foreach (var run in Inlines(inline)) paragraph.Inlines.Add(run);
        return paragraph;
    }

    private static IEnumerable<Inline> Inlines(ContainerInline container)
    {
        foreach (var inline in container)
        {
            foreach (var converted in Inline(inline)) yield return converted;
        }
    }

    /// <summary>
    /// Prose, with any formula spot swapped for its formula inline. Inside a link
    /// a formula is set as words rather than as a picture.
    /// </summary>
    private static IEnumerable<Inline> Literal(string text)
    {
        // With no formulas, or with neither marker character in the text, the text becomes one Run
        // without calling MathText.Pieces.
        if (_formulas is not { Count: > 0 } formulas || text.IndexOfAny(['\uE000', '\uE002']) < 0)
        {
            yield return new Run { Text = text };
            yield break;
        }

        foreach (var piece in MathText.Pieces(text))
        {
            // Only a spot whose index falls inside the list becomes a formula; any other piece
            // yields a run only when it has text.
            if (piece.Formula is { } n && n >= 0 && n < formulas.Count)
            {
                // Sized from the current heading or body metrics. Inside a link, the NoPicture
                // measurer and the in-link flag keep the formula from becoming a picture.
                var run = MathRunPlan.Inline(formulas[n], _size > 0 ? _size : BodySize,
                    _lineHeight > 0 ? _lineHeight : BodyLineHeight, _inLink ? NoPicture : Measure, _inLink);
                yield return FormulaInline(run);
            }
            else if (piece.Text is { Length: > 0 } literal)
            {
                yield return new Run { Text = literal };
            }
        }
    }

    /// <summary>
    /// The formula this block is, if it is only one: a paragraph whose entire
    /// content is a single formula spot.
    /// </summary>
    private static MathRun? DisplayFormula(ContainerInline inline)
    {
        if (_formulas is not { Count: > 0 }) return null;
        // The paragraph's text is flattened and trimmed, so spaces around a lone spot still leave
        // only that spot. BlockToken then gives the spot's index.
        var text = InlineText(inline).Trim();
        if (MathText.BlockToken(text) is { } n && n >= 0 && n < _formulas.Count)
            // The first display formula of the message takes no top reserve.
            return MathRunPlan.Display(_formulas[n], BodySize, Measure, !_formulas.Take(n).Any(f => f.Block));
        return null;
    }

    /// <summary>
    /// The depth indent lets a display formula inside a list or quote line up with its neighbours.
    /// </summary>
    private static Paragraph DisplayParagraph(MathRun run, int depth) => new()
    {
        // Centred, with the formula's own gaps above and below it.
        TextAlignment = TextAlignment.Center,
        Margin = new Thickness(depth * 16, run.TopGap, 0, 8 + run.BottomGap),
        // A picture keeps the line from growing around it.
        LineHeight = run.Kind == MathRunKind.Picture ? 0 : BodyLineHeight,
        Inlines = { FormulaInline(run) },
    };

    /// <summary>
    /// Builds the element for a formula plan by its kind. A picture comes from MathPictures, words
    /// become a span of runs in a math font, and any other kind becomes a code-font run of the
    /// drawn text. The copy source and the plan are attached to whichever element results.
    /// </summary>
    private static Inline FormulaInline(MathRun run)
    {
        Inline surface;
        switch (run.Kind)
        {
            case MathRunKind.Picture:
                surface = MathPictures.Inline(run);
                break;
            case MathRunKind.Readable:
            {
                var words = new Span { FontFamily = new FontFamily("Cambria Math") };
                foreach (var fragment in run.Text)
                {
                    var piece = new Run { Text = fragment.Text };
                    // Fragments with a limit set carry their own size; the others inherit the
                    // span's size.
                    if (fragment.Limit != 0) piece.FontSize = fragment.Size;
                    words.Inlines.Add(piece);
                }
                surface = words;
                break;
            }
            default:
                // The code-font size keeps the ramp's ratio of inline code to body at the current
                // size. With body 14, inline code 13 and a heading at 16.17, it is round(16.17 ×
                // 13 / 14, 1) = 15. Without a ramp the defaults give 14 × 13 / 14 = 13.
                surface = new Run { Text = run.Drawn, FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"],
                    FontSize = Math.Round((_size > 0 ? _size : BodySize) * (_chatType?.InlineCode ?? 13) / BodySize, 1) };
                break;
        }
        // Only plans that have copy text get the copy property, so CopyOf returns null for all
        // other elements.
        if (run.Copy is { } copy) surface.SetValue(CopyProperty, copy);
        SetPlan(surface, run);
        return surface;
    }

    /// <summary>
    /// Ctrl+C or Ctrl+Insert in a column that holds formulas puts their source on
    /// the clipboard in place of what is drawn.
    /// </summary>
    private static void CopyFormulasAsSource(object sender, KeyRoutedEventArgs e)
    {
        // Any failure is logged and swallowed, so an error while copying does not escape the key
        // handler.
        try
        {
        // Only C or Insert with Control held is handled; every other key passes through untouched.
        if (sender is not RichTextBlock rich ||
            e.Key is not (VirtualKey.C or VirtualKey.Insert) ||
            !Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down))
            return;

        var text = CopiedText(rich);
        // Null means the selection needs no rewriting. Leaving Handled false then lets the
        // built-in copy run.
        if (text is null) return;

        e.Handled = true;
        SafeClipboard.TrySetText(text);
        }
        catch (Exception ex)
        {
            AppLog.Error("math", ex);
        }
    }

    /// <summary>What a copy of this selection should become, or null where there is nothing to rewrite.</summary>
    public static string? CopiedText(RichTextBlock rich)
    {
        // Start and end are put in offset order, so a selection dragged backwards gives the same
        // range.
        if (rich.SelectionStart is not { } a || rich.SelectionEnd is not { } b) return null;
        var from = Math.Min(a.Offset, b.Offset);
        var to = Math.Max(a.Offset, b.Offset);

        var pieces = CopyPieces(rich);

        // Returns null for an empty selection, or when MathCopy.Matters finds nothing in the range
        // that needs rewriting. Otherwise MathCopy.Plain builds the text from the pieces.
        return to <= from || !MathCopy.Matters(pieces, from, to) ? null : MathCopy.Plain(pieces, from, to);
    }

    /// <summary>The column's text as offsets, for the copy rule. </summary>
    public static List<CopyPiece> CopyPieces(RichTextBlock rich)
    {
        // The pieces come in document order, with offsets taken from the column's text pointers.
        // Only Paragraph blocks are read.
        var pieces = new List<CopyPiece>();
        // The gap between two paragraphs copies as one "\n".
        int? pendingBreak = null;
        foreach (var paragraph in rich.Blocks.OfType<Paragraph>())
        {
            var ps = paragraph.ContentStart.Offset;
            var pe = paragraph.ContentEnd.Offset;
            // For example, a paragraph that ends at offset 40 followed by one that starts at 42
            // adds a piece at 40, two long, holding one line feed. No piece goes before the first
            // paragraph or between paragraphs that touch.
            if (pendingBreak is { } prev && ps > prev) pieces.Add(new CopyPiece(prev, ps - prev, "\n", null, false));
            Collect(paragraph.Inlines, ref pieces);
            pendingBreak = pe;
        }
        return pieces;
    }

    private static void Collect(IEnumerable<Inline> inlines, ref List<CopyPiece> pieces)
    {
        foreach (var inline in inlines)
        {
            var start = inline.ContentStart.Offset;
            var end = inline.ContentEnd.Offset;
            // A formula inline becomes a single piece carrying both its drawn text and its source.
            // The last flag records whether it is a Run.
            if (CopyOf(inline) is { } source)
            {
                // What is drawn for the formula, so offsets into the column stay true.
                string drawn = inline is Run literal ? literal.Text
                    : inline is Span span ? string.Concat(span.Inlines.OfType<Run>().Select(r => r.Text))
                    : "\uFFFC";
                // The length is at least one, so a formula never collapses to a zero-width piece.
                pieces.Add(new CopyPiece(start, Math.Max(1, end - start), drawn, source, inline is Run));
            }
            else if (inline is Run run)
                pieces.Add(new CopyPiece(start, Math.Max(run.Text.Length, end - start), run.Text, null, false));
            else if (inline is LineBreak)
                pieces.Add(new CopyPiece(inline.ElementStart.Offset,
                    Math.Max(1, inline.ElementEnd.Offset - inline.ElementStart.Offset), "\n", null, false));
            else if (inline is Span span) Collect(span.Inlines, ref pieces);
        }
    }

    /// <summary>
    /// Converts one Markdown block into WinUI blocks lazily. Each depth level adds 16 to the left
    /// indent. Leaf kinds not matched below yield nothing.
    /// </summary>
    private static IEnumerable<Block> Blocks(Markdig.Syntax.Block block, int depth)
    {
        switch (block)
        {
            case HeadingBlock heading:
            {
                // With the chat type ramp the heading scale is taken from the body size
                // in points and brought back to pixels; without it, fixed sizes by level.
                double size;
                if (_chatType is not null)
                {
                    // Example with a body of 14: 14 / 0.77 = 18.18, times 1.18 for level 1 gives
                    // 21.45, which rounds to 21, and 21 × 0.77 = 16.17.
                    var nativeBody = BodySize / 0.77d;
                    var scale = heading.Level switch { 1 => 1.18, 2 => 1.08, _ => 1d };
                    size = Math.Round(nativeBody * scale, MidpointRounding.AwayFromZero) * 0.77d;
                }
                else
                {
                    size = heading.Level switch { 1 => 20d, 2 => 17.5, 3 => 15.5, _ => 14.5 };
                }
                // The raised size and line height apply only while the heading's inlines are
                // built, so formulas inside it match the heading. The finally restores the body
                // values even if building throws.
                _size = size;
                // Example for 16.17: 16.17 / 0.77 = 21, times 1.28 is 26.88, rounded up to 27, and
                // 27 × 0.77 = 20.79. Without a ramp, level 1 at 20 gives 34 × 0.77 = 26.18.
                _lineHeight = Math.Ceiling(size / 0.77d * 1.28d) * 0.77d;
                Paragraph headingParagraph;
                try { headingParagraph = Para(heading.Inline); }
                finally
                {
                    _size = BodySize;
                    _lineHeight = BodyLineHeight;
                }

                headingParagraph.FontWeight = _chatType is null ? FontWeights.SemiBold
                    : new Windows.UI.Text.FontWeight { Weight = _chatType.Heading(heading.Level).Weight };
                headingParagraph.FontSize = size;
                if (_emphasisInk is not null) headingParagraph.Foreground = _emphasisInk;
                // The fixed margin replaces Para's depth indent, so headings are never indented.
                headingParagraph.Margin = new Thickness(0, 6, 0, 4);
                yield return headingParagraph;
                break;
            }
            case ParagraphBlock paragraph:
            {
                if (paragraph.Inline is not null && DisplayFormula(paragraph.Inline) is { } display)
                    yield return DisplayParagraph(display, depth);
                else
                    yield return Para(paragraph.Inline, depth);
                break;
            }
            case ListBlock list:
            {
                // An ordered list keeps its own numbering, from its start attribute.
                var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var entry in list.OfType<ListItemBlock>())
                {
                    var marker = list.IsOrdered ? $"{number++}{list.OrderedDelimiter} " : "•  ";
                    var first = true;
                    foreach (var child in entry)
                    {
                        foreach (var converted in Blocks(child, depth + 1))
                        {
                            // Only the first paragraph an item produces gets the marker. Later
                            // paragraphs and the paragraphs of nested items come out without it.
                            if (first && converted is Paragraph filled)
                            {
                                filled.Inlines.Insert(0, new Run { Text = marker });
                                // The marker hangs out to the left so wrapped lines
                                // line up under the item's words.
                                filled.TextIndent = -14;
                            }
                            first = false;
                            yield return converted;
                        }
                    }
                }
                break;
            }
            case QuoteBlock quote:
            {
                // A quote indents its content one level deeper and dims its paragraphs. Lists
                // inside it keep their markers.
                foreach (var child in quote)
                    foreach (var converted in Blocks(child, depth + 1))
                    {
                        if (converted is Paragraph quoted) quoted.Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush");
                        yield return converted;
                    }
                break;
            }
            // A code block nested in other blocks: its lines as one monospaced paragraph.
            case CodeBlock code:
            {
                // Takes only the first Count lines, because the Lines array can hold unused slots
                // past Count. Trailing line feeds are trimmed.
                var text = string.Join("\n", code.Lines.Lines
                    .Take(code.Lines.Count)
                    .Select(l => l.Slice.ToString())).TrimEnd('\n');
                yield return new Paragraph
                {
                    Margin = new Thickness(depth * 16 + 8, 2, 0, 8),
                    LineHeight = _chatType?.CodeLine ?? 19,
                    Inlines = { new Run { Text = text, FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"], FontSize = _chatType?.Footnote.Size ?? 13 } },
                };
                break;
            }
            // A table nested in other blocks: one paragraph per row, cells parted by
            // a faint dot, the header row bold.
            case Table table:
            {
                // Each row becomes one paragraph at the current depth, with the ramp's table line
                // height or 20.
                foreach (var tableRow in table.OfType<TableRow>())
                {
                    var rowPara = new Paragraph
                    {
                        Margin = new Thickness(depth * 16, 0, 0, 4),
                        LineHeight = _chatType?.TableLine ?? 20,
                    };
                    if (tableRow.IsHeader) rowPara.FontWeight = FontWeights.SemiBold;
                    var firstCell = true;
                    foreach (var cell in tableRow.OfType<TableCell>())
                    {
                        if (!firstCell)
                        {
                            rowPara.Inlines.Add(new Run
                            {
                                Text = "  ·  ",
                                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                            });
                        }
                        firstCell = false;
                        // Only leaf blocks inside a cell add inlines. Each cell after the first is
                        // preceded by a dimmed dot separator.
                        foreach (var cb in cell.OfType<LeafBlock>())
                        {
                            if (cb.Inline is null) continue;
                            foreach (var ri in Inlines(cb.Inline)) rowPara.Inlines.Add(ri);
                        }
                    }
                    yield return rowPara;
                }
                break;
            }
            // A thematic break (---) -> a faint divider line.
            case ThematicBreakBlock:
            {
                // The dashes are ordinary text, so the divider can be selected and copied like any
                // other line.
                yield return new Paragraph
                {
                    Inlines = { new Run { Text = "———" } },
                    Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
                };
                break;
            }
            case HtmlBlock html:
                // Raw HTML is shown as its source text, not interpreted.
                yield return new Paragraph { Inlines = { new Run { Text = html.Lines.ToString() } } };
                break;
            // Other containers are flattened at the same depth, with no indent of their own.
            case ContainerBlock container:
            {
                foreach (var child in container)
                    foreach (var converted in Blocks(child, depth)) yield return converted;
                break;
            }
        }
    }

    /// <summary>
    /// Converts one Markdig inline into zero or more WinUI inlines, reading the thread-static state
    /// for formulas, links and emphasis.
    /// </summary>
    private static IEnumerable<Inline> Inline(Markdig.Syntax.Inlines.Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                // Literal text goes through Literal, so formula spots inside it become formula
                // inlines.
                foreach (var part in Literal(literal.Content.ToString())) yield return part;
                break;
            case CodeInline codeInline:
            {
                var run = new Run
                {
                    Text = codeInline.Content,
                    FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"],
                    Foreground = ThemeBrushes.Get("AccentTextFillColorPrimaryBrush"),
                };
                // Without a ramp the run keeps the column's font size.
                if (_chatType is not null) run.FontSize = _chatType.InlineCode;
                yield return run;
                break;
            }
            case LineBreakInline lineBreak:
                yield return lineBreak.IsHard
                    ? new LineBreak()
                    : new Run { Text = " " }; // soft breaks join — never show as "\n"
                break;
            case EmphasisInline emphasis:
            {
                Span span;
                // '~' means strikethrough whatever the count. Two or more of any other delimiter
                // means strong, shown at medium weight and in the emphasis brush when one was
                // given. One means italic, so '*x*' is italic and '**x**' is medium.
                if (emphasis.DelimiterChar == '~')
                    span = new Span { TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough };
                else if (emphasis.DelimiterCount >= 2)
                {
                    span = new Span { FontWeight = FontWeights.Medium };
                    if (_emphasisInk is not null)
                        span.Foreground = _emphasisInk;
                }
                else
                    span = new Italic();
                foreach (var child in Inlines(emphasis)) span.Inlines.Add(child);
                yield return span;
                break;
            }
            // Image links do not match here. They fall through to the container case below, which
            // shows their text as plain inlines.
            case LinkInline linkInline when !linkInline.IsImage:
            {
                // A caller-supplied handler takes every link, of any scheme, ahead of the checks
                // below. The click reports the raw destination, or an empty string when the URL is
                // null.
                if (_onLink is { } follow)
                {
                    var hyperlink = new Hyperlink();
                    var destination = linkInline.Url ?? "";
                    hyperlink.Click += (_, _) => follow(destination);
                    var linkContent = false;
                    // The flag is set only while the children are converted, so any formulas in
                    // the link text are set as words.
                    _inLink = true;
                    foreach (var child in Inlines(linkInline)) { hyperlink.Inlines.Add(child); linkContent = true; }
                    _inLink = false;
                    // A link with no text shows its destination instead.
                    if (!linkContent) hyperlink.Inlines.Add(new Run { Text = destination });
                    yield return hyperlink;
                    break;
                }

                // Absolute links in this custom scheme are passed on click to
                // PhoneCallsFeature.TryHandleProposalUri instead of being opened.
                if (Uri.TryCreate(linkInline.Url, UriKind.Absolute, out var registeredLinkUri) &&
                    string.Equals(registeredLinkUri.Scheme, "taltedex", StringComparison.OrdinalIgnoreCase))
                {
                    var destination = linkInline.Url ?? "";
                    var hyperlink = new Hyperlink();
                    hyperlink.Click += (_, _) => PhoneCallsFeature.TryHandleProposalUri(destination, true);
                    var content = false;
                    _inLink = true;
                    foreach (var child in Inlines(linkInline))
                    {
                        hyperlink.Inlines.Add(child);
                        content = true;
                    }
                    _inLink = false;
                    if (!content) hyperlink.Inlines.Add(new Run { Text = destination });
                    yield return hyperlink;
                    break;
                }

                if (Uri.TryCreate(linkInline.Url, UriKind.Absolute, out var linkUri) &&
                    linkUri.Scheme is "http" or "https" or "mailto")
                {
                    // Targets that LinkTargets classes as an issue or pull request show as dimmed
                    // text with no hyperlink.
                    var kind = LinkTargets.Target(linkUri).Kind;
                    if (kind is LinkTargetKind.Refused)
                    {
                        var link = new Span { Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") };
                        var hasLinkContent = false;
                        _inLink = true;
                        foreach (var child in Inlines(linkInline))
                        {
                            link.Inlines.Add(child);
                            hasLinkContent = true;
                        }
                        _inLink = false;
                        if (!hasLinkContent)
                            link.Inlines.Add(new Run { Text = linkInline.Url });
                        yield return link;
                        break;
                    }

                    // Other web and mail links open through NavigateUri.
                    var hyperlink = new Hyperlink { NavigateUri = linkUri };
                    var hasContent = false;
                    _inLink = true;
                    foreach (var child in Inlines(linkInline))
                    {
                        hyperlink.Inlines.Add(child);
                        hasContent = true;
                    }
                    _inLink = false;
                    if (!hasContent)
                        hyperlink.Inlines.Add(new Run { Text = linkInline.Url });
                    yield return hyperlink;
                    break;
                }

                // Relative links and links in other schemes show their text without any link.
                foreach (var child in Inlines(linkInline)) yield return child;
                break;
            }
            case AutolinkInline autolink:
            {
                // An email autolink gets 'mailto:' put in front so it parses as a URI, while the
                // shown text stays the bare address.
                var url = autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url;
                // Only http, https and mailto produce any output in this case.
                if (Uri.TryCreate(url, UriKind.Absolute, out var autoUri) &&
                    autoUri.Scheme is "http" or "https" or "mailto")
                {
                    if (_onLink is { } followAuto)
                    {
                        // The handler receives the URL with its mailto prefix, and the run shows
                        // the text as written.
                        var routed = new Hyperlink();
                        var autoUrl = url;
                        routed.Click += (_, _) => followAuto(autoUrl);
                        routed.Inlines.Add(new Run { Text = autolink.Url });
                        yield return routed;
                        break;
                    }

                    var kind = LinkTargets.Target(autoUri).Kind;
                    if (kind is LinkTargetKind.Refused)
                    {
                        yield return new Run
                        {
                            Text = autolink.Url,
                            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
                        };
                        break;
                    }

                    var hyperlink = new Hyperlink { NavigateUri = autoUri };
                    hyperlink.Inlines.Add(new Run { Text = autolink.Url });
                    yield return hyperlink;
                }
                break;
            }
            case TaskList task:
            {
                // Only the box character is emitted; the item's text follows as its own inlines.
                yield return new Run { Text = task.Checked ? "☑ " : "☐ " };
                break;
            }
            // Other containers contribute their children without any wrapping element.
            case ContainerInline container:
            {
                foreach (var child in Inlines(container)) yield return child;
                break;
            }
            case HtmlInline html:
                // Inline HTML shows as its tag text.
                yield return new Run { Text = html.Tag };
                break;
            case HtmlEntityInline entity:
                // Entities show as their decoded text.
                yield return new Run { Text = entity.Transcoded.ToString() };
                break;
        }
    }

    /// <summary>A table cell's content as plain text, formulas written out as their source.</summary>
    /// <param name="formulas">The formulas taken out for this table, by index.</param>
    private static string CellText(Markdig.Syntax.Block block, IReadOnlyList<TakenFormula>? formulas = null) => block switch
    {
        LeafBlock leaf when leaf.Inline is not null => ExpandFormulaTokens(InlineText(leaf.Inline), formulas),
        ContainerBlock container => string.Join(" ", container.Select(b => CellText(b, formulas))),
        _ => "",
    };

    /// <summary>
    /// Puts the source back where a formula spot stands, for text that holds no
    /// inlines such as a table cell.
    /// </summary>
    private static string ExpandFormulaTokens(string text, IReadOnlyList<TakenFormula>? formulas)
    {
        // An explicit list wins; otherwise the current render's list is used. The table dialog
        // passes its captured list, because by the time it opens the field has been restored.
        var list = formulas ?? _formulas;
        if (list is not { Count: > 0 } || text.IndexOfAny(['\uE000', '\uE002']) < 0) return text;

        var builder = new StringBuilder(text.Length);
        foreach (var piece in MathText.Pieces(text))
        {
            // In-range spots become the formula's written source, and text pieces are copied
            // through.
            if (piece.Formula is { } n && n >= 0 && n < list.Count) builder.Append(list[n].Written);
            else if (piece.Text is not null) builder.Append(piece.Text);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Flattens inlines to text. Literals and code contents are kept as they are, containers are
    /// walked into, and any other inline becomes a single space, so 'a', a line break and 'b' give
    /// 'a b'.
    /// </summary>
    private static string InlineText(ContainerInline c) =>
        string.Concat(c.Select(i => i switch
        {
            LiteralInline l => l.Content.ToString(),
            CodeInline ci => ci.Content,
            ContainerInline nested => InlineText(nested),
            _ => " "
        }));

    /// <summary>
    /// A <see cref="MermaidCardView"/> diagram card for a mermaid fence that parses, once
    /// the reply is no longer streaming; else null, and the fence shows as a code card.
    /// </summary>
    private static FrameworkElement? TryBuildMermaidCard(CodeBlock code)
    {
        // Indented code blocks never become diagrams; only fenced ones can.
        if (_streaming || code is not FencedCodeBlock fenced) return null;
        // The language is the first word of the info string, so 'mermaid theme' gives 'mermaid'.
        // An empty or missing info string gives null.
        var language = fenced.Info?.Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (!MermaidParser.IsMermaidLanguage(language)) return null;
        var source = string.Join("\n", code.Lines.Lines.Take(code.Lines.Count).Select(l => l.Slice.ToString())).TrimEnd('\n');
        // A fence that MermaidParser cannot parse returns null and is shown as a code card.
        return MermaidParser.Parse(source) is { } diagram ? new MermaidCardView(diagram) : null;
    }

    /// <summary>
    /// Each column's alignment, with its natural width and the body cells' widths. A
    /// declared alignment wins; otherwise numeric columns go right. A column wider than
    /// fourteen ems goes left whatever it asked for.
    /// </summary>
    private static TableAlignment[] ResolveColumnAlignments(Table table, List<TableRow> rows, int cols,
        IReadOnlyList<TakenFormula>? formulas, double fontSize,
        out double[] naturalWidths, out List<IReadOnlyList<double>> bodyCellWidths)
    {
        naturalWidths = new double[cols];
        bodyCellWidths = new List<IReadOnlyList<double>>();
        var alignments = new TableAlignment[cols];
        // With no columns, the empty arrays come back and the out lists stay empty.
        if (cols <= 0) return alignments;

        var bodyText = new List<IReadOnlyList<string>>(rows.Count);
        foreach (var row in rows)
        {
            var texts = new string[cols];
            var widths = row.IsHeader ? null : new double[cols];
            for (var c = 0; c < cols; c++)
            {
                // Rows shorter than the widest row get empty text for their missing cells.
                var text = c < row.Count ? CellText((TableCell)row[c], formulas) : "";
                texts[c] = text;
                var width = EstimateCellWidth(text, fontSize, row.IsHeader);
                if (width > naturalWidths[c]) naturalWidths[c] = width;
                if (widths is not null) widths[c] = width;
            }
            // The header row counts toward the natural widths but is left out of the numeric test
            // and the body cell widths.
            if (!row.IsHeader)
            {
                bodyText.Add(texts);
                bodyCellWidths.Add(widths!);
            }
        }

        var numeric = TableData.NumericColumns(bodyText, cols);
        // For example, at a font size of 13 the limit is 182.
        var alignLimit = fontSize * 14d;
        for (var c = 0; c < cols; c++)
        {
            // Natural widths are rounded up and kept at least 28. A column holding only '12.5' at
            // 13 estimates 23.92 and becomes 28.
            naturalWidths[c] = Math.Max(28d, Math.Ceiling(naturalWidths[c]));
            // Columns beyond the table's definitions have no declared alignment.
            TableColumnAlign? declared = c < table.ColumnDefinitions.Count ? table.ColumnDefinitions[c].Alignment : null;
            var alignment = declared switch
            {
                TableColumnAlign.Right => TableAlignment.Right,
                TableColumnAlign.Center => TableAlignment.Center,
                TableColumnAlign.Left => TableAlignment.Left,
                _ => numeric[c] ? TableAlignment.Right : TableAlignment.Left,
            };
            // Only right and centre alignments are overridden. A numeric column whose natural
            // width is 200 at a font size of 13 goes left, because 200 is more than 182.
            if (alignment != TableAlignment.Left && naturalWidths[c] > alignLimit) alignment = TableAlignment.Left;
            alignments[c] = alignment;
        }
        return alignments;
    }

    private static TextAlignment ToTextAlignment(TableAlignment alignment) => alignment switch
    {
        TableAlignment.Center => TextAlignment.Center,
        TableAlignment.Right => TextAlignment.Right,
        _ => TextAlignment.Left,
    };

    /// <summary>A rough width for a cell's text, from per-character widths in ems.</summary>
    private static double EstimateCellWidth(string text, double fontSize, bool bold)
    {
        // Empty or blank text measures zero.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        double ems = 0;
        foreach (var ch in text.Trim())
        {
            ems += ch switch
            {
                ' ' => 0.3,
                'I' or 'i' or 'l' or '1' or '|' or '!' or '\'' or '(' or ')' or ',' or '.' or ':' or ';' => 0.34,
                'f' or 'j' or 'r' or 't' or '-' or '/' => 0.42,
                'M' or 'W' or '@' or '#' or '%' or '&' => 0.86,
                >= 'A' and <= 'Z' => 0.66,
                >= '0' and <= '9' => 0.58,
                >= '\u2E80' => 1,
                _ => 0.54,
            };
        }
        // For example, '12.5' at 13 is 0.34 + 0.58 + 0.34 + 0.58 = 1.84 ems, or 23.92. Bold text
        // adds 6%.
        return ems * fontSize * (bold ? 1.06 : 1);
    }

    /// <summary>
    /// The narrowest each column may go: its widest single word, held between 48 and
    /// 160 and never past the column's natural width.
    /// </summary>
    private static double[] MinimumColumnWidths(List<TableRow> rows, int cols,
        double[] natural, IReadOnlyList<TakenFormula>? formulas, double fontSize)
    {
        var minima = new double[cols];
        for (var c = 0; c < cols; c++)
        {
            // The floor starts at 48, so a column whose words are all narrow still asks for 48.
            double floor = 48;
            foreach (var row in rows)
            {
                if (c >= row.Count) continue;
                // Cell text is split on whitespace, so each token is one word measured on its own.
                foreach (var tok in CellText((TableCell)row[c], formulas).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                {
                    var w = EstimateCellWidth(tok, fontSize, row.IsHeader);
                    if (w > floor) floor = w;
                }
            }
            // For example, a longest word of 210 is clamped to 160, but a column whose natural
            // width is 40 still gets 40, since the minimum never exceeds the natural width.
            minima[c] = Math.Min(natural[c], Math.Clamp(Math.Ceiling(floor), 48d, 160d));
        }
        return minima;
    }

    /// <summary>Sheet mode: a grid of wrapping, selectable text cells with the header row
    /// bold. Columns take their fitted widths (at most 480), or size to their words where
    /// fitting would break short cells.</summary>
    private static FrameworkElement SheetGrid(Table table, IReadOnlyList<TakenFormula>? formulas)
    {
        // Sheet spacing is wider than the inline grid's 16 and 4.
        var grid = new Grid { ColumnSpacing = 20, RowSpacing = 6 };
        var allRows = table.OfType<TableRow>().ToList();
        var cols = allRows.Count == 0 ? 0 : allRows.Max(r => r.Count);
        // Without a ramp the sheet uses 14, one more than the inline grid's 13.
        var fontSize = _chatType?.Footnote.Size ?? 14d;
        var align = ResolveColumnAlignments(table, allRows, cols, formulas, fontSize,
            out var naturalWidths, out var bodyCellWidths);
        var minimums = MinimumColumnWidths(allRows, cols, naturalWidths, formulas, fontSize);
        // 680 less the spacing between columns, but never under 120.
        var cardWidth = Math.Max(120d, 680d - Math.Max(0, cols - 1) * 20d);
        var fitted = TableData.Fit(naturalWidths, minimums, cardWidth);
        // When TableData reports that fitting would break short cells, every column falls back to
        // Auto.
        var squeeze = TableData.SqueezeBreaksShortCells(bodyCellWidths, naturalWidths, fitted);
        for (var c = 0; c < cols; c++)
        {
            // A fitted width of zero or less, or a column missing from the fit, also falls back to
            // Auto.
            var chosen = !squeeze && c < fitted.Count && fitted[c] > 0
                ? new GridLength(Math.Min(480d, fitted[c]))
                : GridLength.Auto;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = chosen });
        }

        for (var r = 0; r < allRows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < allRows[r].Count; c++)
            {
                // Sheet cells are plain TextBlocks built from CellText, so formulas appear as
                // their source text and emphasis as plain words.
                var cell = new TextBlock
                {
                    Text = CellText((TableCell)allRows[r][c], formulas),
                    IsTextSelectionEnabled = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 480,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    TextAlignment = ToTextAlignment(align[c]),
                    FontWeight = allRows[r].IsHeader ? FontWeights.SemiBold : FontWeights.Normal,
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }

        return grid;
    }

    /// <summary>
    /// The whole info string, not just its first word, becomes the card's caption.
    /// </summary>
    private static FrameworkElement CodeCard(CodeBlock code) =>
        CodeCard(string.Join("\n", code.Lines.Lines.Take(code.Lines.Count).Select(l => l.Slice.ToString())).TrimEnd('\n'),
            (code as FencedCodeBlock)?.Info);

    /// <summary>A bordered card: the language as a small caption, then the text in the code font, scrolling sideways.</summary>
    private static FrameworkElement CodeCard(string text, string? lang)
    {
        var stack = new StackPanel { Spacing = 4 };
        // The caption is shown only when there is a language.
        if (!string.IsNullOrWhiteSpace(lang))
        {
            stack.Children.Add(new TextBlock
            {
                Text = lang,
                FontSize = _chatType?.Caption1.Size ?? 11,
                FontWeight = _chatType is null ? FontWeights.Normal : FontWeights.Medium,
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush"),
            });
        }

        // The code never wraps; long lines scroll sideways instead. A LineHeight of 0 leaves the
        // default spacing.
        stack.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            Content = new TextBlock
            {
                Text = text,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.NoWrap,
                FontSize = _chatType?.Footnote.Size ?? 13,
                LineHeight = _chatType?.CodeLine ?? 0,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"],
            },
        });

        // The card is a separate element outside any prose column, so text selection does not
        // cross into it.
        return new Border
        {
            Child = stack,
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 2, 0, 10),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>Inline table: the rows in a horizontally scrolling grid of content-sized
    /// columns, with a caption button below that counts the rows and opens the whole
    /// table as a sheet in a dialog. With <paramref name="sheet"/> set, the sheet alone.</summary>
    private static FrameworkElement TableGrid(Table table, bool sheet = false, IReadOnlyList<TakenFormula>? formulas = null)
    {
        // Captured now because the thread-static list is restored when Render returns, before any
        // click on the button below.
        var capturedFormulas = formulas ?? _formulas;
        // Sheet mode skips the inline grid and the caption button altogether.
        if (sheet) return SheetGrid(table, capturedFormulas);

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 10), ColumnSpacing = 16, RowSpacing = 4 };
        var tableRows = table.OfType<TableRow>().ToList();
        var cols = tableRows.Count == 0 ? 0 : tableRows.Max(r => r.Count);
        var fontSize = _chatType?.Footnote.Size ?? 13d;
        // Only the alignments are used here. The width outputs are thrown away, since every inline
        // column sizes to its content.
        var align = ResolveColumnAlignments(table, tableRows, cols, capturedFormulas, fontSize, out _, out _);

        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        for (var r = 0; r < tableRows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < tableRows[r].Count; c++)
            {
                var alignment = ToTextAlignment(align[c]);
                var cell = new RichTextBlock
                {
                    IsTextSelectionEnabled = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 320,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // Each cell is its own RichTextBlock, so it needs its own copy handler for any
                // formulas it holds.
                cell.PreviewKeyDown += CopyFormulasAsSource;
                // The cell's blocks go through Blocks at depth 0, so links, emphasis and formulas
                // render as they do in prose. Their margins are then reset to zero.
                foreach (var converted in ((TableCell)tableRows[r][c]).SelectMany(x => Blocks(x, 0)))
                {
                    if (converted is Paragraph paragraph)
                    {
                        paragraph.Margin = new Thickness(0);
                        if (_chatType is not null)
                        {
                            paragraph.FontSize = _chatType.Footnote.Size;
                            paragraph.LineHeight = _chatType.TableLine;
                        }
                        if (tableRows[r].IsHeader) paragraph.FontWeight = FontWeights.SemiBold;
                        // A centred display formula stays centred.
                        if (paragraph.TextAlignment != TextAlignment.Center && alignment != TextAlignment.Left)
                            paragraph.TextAlignment = alignment;
                    }
                    cell.Blocks.Add(converted);
                }
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }

        var viewer = new ScrollViewer
        {
            Content = grid,
            // Scroll horizontally rather than let TextWrapping.Wrap crush a narrow
            // column into vertical text.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // A snapshot of every row's cells as text, formulas written as their source, for the
        // dialog's copy button.
        var cells = tableRows
            .Select(r => (IReadOnlyList<string>)r.OfType<TableCell>().Select(c => CellText(c, capturedFormulas)).ToList())
            .ToList();

        // The caption names the body row count; the header row is not counted.
        var bodyRowCount = tableRows.Count(r => !r.IsHeader);

        // The star column takes the row count and trims it, and the auto column keeps the Expand
        // affordance at the right.
        var caption = new Grid { ColumnSpacing = 12 };
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        caption.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        caption.Children.Add(new TextBlock
        {
            Text = TableText.FooterCounts(bodyRowCount, cols),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush"),
        });
        var affordance = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new FontIcon { Glyph = "\uE740", FontSize = 11, Foreground = ThemeBrushes.Get("AccentTextFillColorPrimaryBrush") },
                new TextBlock
                {
                    Text = "Expand",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ThemeBrushes.Get("AccentTextFillColorPrimaryBrush"),
                },
            },
        };
        Grid.SetColumn(affordance, 1);
        caption.Children.Add(affordance);

        // The whole caption is one button, so it takes focus and pointer input and
        // carries the automation name below.
        var open = new Button
        {
            Content = caption,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0, 6, 0, 6),
            Background = new SolidColorBrush(Colors.Transparent),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            CornerRadius = new CornerRadius(0),
            // No rows to open -> nothing to show; leave it disabled.
            IsEnabled = bodyRowCount > 0,
        };
        AutomationProperties.SetName(open, "Expand table");
        AutomationProperties.SetAutomationId(open, "chat.table.expand");
        // Each click builds a fresh sheet from the captured table and formulas. Render has
        // restored the fields by then, so the sheet takes its default sizes from a field that is
        // normally unset.
        open.Click += async (_, _) =>
        {
            // A button that is no longer in a visual tree has no XamlRoot, and the click does
            // nothing.
            if (open.XamlRoot is not { } xamlRoot) return;
            // Sheet mode: open the table itself, laid out as a full grid.
            var dialogContent = TableGrid(table, true, capturedFormulas);
            var dialog = new ContentDialog
            {
                Title = "Table",
                Content = new ScrollViewer
                {
                    Content = dialogContent,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollMode = ScrollMode.Auto,
                    MaxHeight = 560,
                },
                PrimaryButtonText = "Copy as Text",
                CloseButtonText = "Done",
                DefaultButton = ContentDialogButton.Close,
            };
            AutomationProperties.SetAutomationId(dialog, "table.sheet");
            dialog.PrimaryButtonClick += (_, _) =>
            {
                // TableText.Copyable may return null, and then nothing is copied.
                var text = TableText.Copyable(cells);
                if (text is not null) SafeClipboard.TrySetText(text);
            };
            await SafeDialog.ShowAsync(xamlRoot, dialog);
        };

        // The tag lets callers find this panel among the rendered children.
        var stack = new StackPanel
        {
            Tag = InlineTableTag,
            Margin = new Thickness(0, 0, 0, 6),
            Children = { viewer, open },
        };
        return stack;
    }
}
