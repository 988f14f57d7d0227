/*
 * Turns chat markdown into WinUI elements appended to a panel. Render saves the thread-static
 * render state, sets the link handler and type ramp, and calls RenderBlocks. RenderBlocks pulls
 * formulas out with MathText, parses the remaining text with Markdig and walks the top-level
 * blocks. Prose blocks pass through Blocks, Para and Inline into paragraphs that share one
 * RichTextBlock, while code blocks, code-kind display formulas and tables become separate cards
 * that end the current RichTextBlock. Formula tokens in literal text become inlines that carry
 * their plan and copy text as attached properties, and CopyPieces and CopiedText read those back
 * so ctrl+c copies formula source.
 */
using Taltedex.Core.Settings;
using Taltedex.Core.Transcripts;
using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Automation;
using System;
using System.Collections.Generic;
using System.Linq;
using IxdaZo.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;

using DDoc = Microsoft.UI.Xaml.Documents.Paragraph;
using DInline = Microsoft.UI.Xaml.Documents.Inline;
using TypeRamp = Taltedex.Core.Settings.ChatVisualTokens.TypeRamp;
using Windows.UI;

namespace IxdaZo.Controls;

/// <summary>
/// Renders chat message markdown into RichTextBlock/Run/Hyperlink/Paragraph
/// elements, with code cards, tables and math formulas.
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// The pipeline is built once and shared by every render; the extensions enabled here produce
    /// the table and tilde-emphasis nodes that the switches below handle.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder()
            .UseEmphasisExtras()      // strikethrough (~~)
            .UsePipeTables()
            .UseAutoLinks()
            .UseTaskLists()
            .Build();

    // Per-render state for inline styles, saved and restored around each render.
    [ThreadStatic]
    private static IReadOnlyList<TakenFormula> _formulas;
    /// <summary>
    /// Link handler for the current render; when set, Inline routes every non-image link's click to
    /// it with the raw URL.
    /// </summary>
    [ThreadStatic]
    private static Action<string>? _onLink;
    /// <summary>
    /// Point size and line height for formulas in the text being built. They hold body values
    /// except while a heading is converted, and Literal and FormulaInline treat zero as unset.
    /// </summary>
    [ThreadStatic]
    private static double _size, _lineHeight;
    /// <summary>
    /// True only while a link's label is being converted, so formulas inside link text are planned
    /// without pictures.
    /// </summary>
    [ThreadStatic]
    private static bool _inLink;
    /// <summary>
    /// The type ramp for the current render, or null, in which case fixed fallback sizes are used
    /// throughout.
    /// </summary>
    [ThreadStatic]
    private static TypeRamp? _chatType;

    /// <summary>
    /// Marks the StackPanel that TableGrid returns, so a table can be told apart from other
    /// children of the panel.
    /// </summary>
    internal const string InlineTableTag = "chat.markdown.inline-table";

    public static void Render(
        string markdown, Panel into, Brush? foreground = null, string? trailing = null,
        Action<string>? onLink = null, TypeRamp? chatType = null)
    {
        // Saving the previous values and restoring them in finally means a Render that runs during
        // another Render on the same thread leaves the outer render's state intact, even if
        // conversion throws.
        var inherited = (_onLink, _chatType, _formulas, _size, _lineHeight, _inLink);
        _onLink = onLink;
        _chatType = chatType;
        try { RenderBlocks(markdown, into, foreground); }
        finally
        {
            (_onLink, _chatType, _formulas, _size, _lineHeight, _inLink) = inherited;
        }
        // The trailing note is built after the state is restored, so it reads the chatType
        // parameter rather than the field; without a Caption2 size it uses 11 point.
        if (trailing == null) return;
        // The trailing note joins the last paragraph when there is one,
        // else it goes below as its own right-aligned line.
        var run = new Run { Text = "\u2002" + trailing, FontSize = chatType?.Caption2.Size ?? 11, FontWeight = FontWeights.Normal,
            Foreground = ThemeBrushes.Get("HQLabel2Brush") };
        // The note goes inline only when the panel's last child is a RichTextBlock ending in a
        // Paragraph; a code card or table as the last child sends it to the separate TextBlock
        // below.
        if (into.Children.LastOrDefault() is RichTextBlock rich
            && rich.Blocks is { Count: > 0 } blocks
            && blocks[blocks.Count - 1] is Paragraph para)
        {
            para.Inlines.Add(run);
            return;
        }
        into.Children.Add(new TextBlock { Text = trailing, FontSize = chatType?.Caption2.Size ?? 11,
            HorizontalAlignment = HorizontalAlignment.Right, Foreground = ThemeBrushes.Get("HQLabel2Brush") });
    }

    /// <summary>
    /// Without a type ramp, body text falls back to 14 point on a 21 point line.
    /// </summary>
    private static double BodySize => _chatType?.Body.Size ?? 14;
    private static double BodyLineHeight => _chatType?.BodyLine ?? 21;

    /// <summary>Per-element text that selection-copy uses in place of the drawn glyphs.</summary>
    private static readonly DependencyProperty CopyProperty =
        DependencyProperty.RegisterAttached("MathCopy", typeof(object), typeof(MarkdownRenderer), new PropertyMetadata(null));
    /// <summary>
    /// The plan is attached to code cards and formula inlines so that PlanOf can later find it from
    /// the element.
    /// </summary>
    private static void SetPlan(DependencyObject element, MathRun run) => element.SetValue(PlanProperty, run);
    /// <summary>
    /// Returns null when no copy text was set locally, which CopyPieces takes to mean the element
    /// is plain text.
    /// </summary>
    private static string? CopyOf(DependencyObject element) => element.ReadLocalValue(CopyProperty) as string;

    /// <summary>The formula plan attached to a rendered element, if any.</summary>
    public static MathRun? PlanOf(object? element)
        => element is DependencyObject d ? d.ReadLocalValue(PlanProperty) as MathRun : null;
    /// <summary>
    /// Registered as object, so PlanOf casts the value back and yields null for anything that is
    /// not a MathRun.
    /// </summary>
    private static readonly DependencyProperty PlanProperty =
        DependencyProperty.RegisterAttached("MathPlan", typeof(object), typeof(MarkdownRenderer), new PropertyMetadata(null));

    /// <summary>
    /// The shared measurer from the typesetting engine, which may supply pictures for formulas.
    /// </summary>
    private static readonly MathMeasure Measure = Taltedex.Typeset.MathEngine.Measurer;
    /// <summary>A measurer that offers no pictures, so formulas fall back to text.</summary>
    private static readonly MathMeasure NoPicture = new MathMeasure((_, _, _) => null);

    /// <summary>
    /// Walks the top-level Markdig blocks in order and appends elements to the panel, so the order
    /// on screen matches the source.
    /// </summary>
    private static void RenderBlocks(
        string markdown, Panel into, Brush? foreground)
    {
        // Formulas are pulled out before parsing so Markdig never sees their TeX; the returned
        // text carries tokens that Literal and DisplayFormula map back to math.Formulas by index.
        var math = MathText.Extract(markdown);
        Microsoft.UI.Xaml.Controls.RichTextBlock? prose = null;
        // Creates the prose RichTextBlock lazily and reuses it for consecutive prose blocks;
        // setting prose to null makes the next call add a fresh one after whatever card came
        // between.
        Microsoft.UI.Xaml.Controls.RichTextBlock Prose()
        {
            if (prose != null) return prose;
            // Selection is enabled so the copy handler below has a selection to read.
            prose = new RichTextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
            if (_chatType != null)
            {
                prose.FontSize = BodySize;
                prose.FontWeight = new global::Windows.UI.Text.FontWeight { Weight = _chatType.Body.Weight };
            }
            // The caller's text colour, when given.
            if (foreground != null) prose.Foreground = foreground;
            // ctrl+c copies the source TeX, not the drawn glyphs.
            prose.PreviewKeyDown += CopyFormulasAsSource;
            // The block joins the panel only when first needed, so source that yields no
            // paragraphs adds no empty RichTextBlock.
            into.Children.Add(prose);
            return prose;
        }
        // These fields must be set before conversion, because Blocks, Literal and DisplayFormula
        // read them instead of taking parameters.
        _formulas = math.Formulas;
        var (size, lineHeight) = (BodySize, BodyLineHeight);
        _size = size; _lineHeight = lineHeight; _inLink = false;
        var doc = Markdown.Parse(math.Text, Pipeline);
        foreach (var block in doc)
        {
            // A paragraph holding nothing but a display formula drawn as code
            // gets its own card.
            if (block is ParagraphBlock { Inline: { } whole } && DisplayFormula(whole) is { Kind: MathRunKind.Code } display)
            {
                prose = null;   // a card breaks the prose run
                var card = CodeCard(display.Source, null);
                // The card carries the formula plan, so PlanOf can tell it apart from an ordinary
                // code block.
                SetPlan(card, display);
                into.Children.Add(card);
                continue;
            }
            switch (block)
            {
                case CodeBlock code:
                    prose = null;   // cards break the prose run
                    into.Children.Add(CodeCard(code));
                    break;
                case Table table:
                    prose = null;
                    into.Children.Add(TableGrid(table));
                    break;
                default:
                    // One Markdig block may expand into several paragraphs, for example one per
                    // paragraph in a list item, and all of them go into the same prose block.
                    foreach (var db in Blocks(block, 0))
                    {
                        var container = Prose();
                        // With a type ramp, the first paragraph in a RichTextBlock gets no top
                        // gap, later ones get ParagraphGap, and Para's bottom margin of 8 is
                        // dropped. Headings keep their own margin, and picture display paragraphs,
                        // whose LineHeight is 0, are left alone.
                        if (_chatType != null && block is not HeadingBlock && db is Paragraph p && p.LineHeight > 0)
                            p.Margin = new Thickness(p.Margin.Left,
                                container.Blocks.Count == 0 ? 0 : _chatType.ParagraphGap, p.Margin.Right, 0);
                        container.Blocks.Add(db);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Converts one Markdig block into document blocks, recursing into containers. Lists and quotes
    /// raise depth by one, so Para indents nested text by 16 per level.
    /// </summary>
    private static IEnumerable<Microsoft.UI.Xaml.Documents.Block> Blocks(Markdig.Syntax.Block block, int depth)
    {
        switch (block)
        {
            case HeadingBlock h:
                // Without a ramp, levels 1 to 3 use 22, 19 and 16.5 point and deeper levels 15,
                // with a line height of 1.3 times the size rounded up; for level 1 that is
                // ceil(28.6) = 29.
                var headingRamp = _chatType;
                var hSize = headingRamp != null
                    ? headingRamp.Heading(h.Level).Size
                    : h.Level switch { 1 => 22.0, 2 => 19, 3 => 16.5, _ => 15 };
                (_size, _lineHeight) = (hSize,
                    headingRamp?.HeadingLine(h.Level) ?? Math.Ceiling(hSize * 1.3));
                Paragraph para;
                // The heading size is placed in the shared fields only while its inlines are
                // converted, so formulas inside match the heading; finally resets them to body
                // values even if conversion throws.
                try { para = Para(h.Inline!); }
                finally { (_size, _lineHeight) = (BodySize, BodyLineHeight); }
                para.FontWeight = _chatType == null
                    ? FontWeights.SemiBold : new global::Windows.UI.Text.FontWeight { Weight = _chatType.Heading(h.Level).Weight };
                para.FontSize = hSize;
                // Fixed heading spacing; RenderBlocks does not override it because its gap logic
                // skips HeadingBlock.
                para.Margin = new Thickness(0, 6, 0, 4);
                yield return para;
                break;
            case ParagraphBlock p:
                if (p.Inline != null && DisplayFormula(p.Inline) is { } display)
                    // A display formula inside prose gets its own paragraph.
                    yield return DisplayParagraph(display, depth);
                else
                    // Also inside lists and quotes — Para() carries the
                    // container's nesting indent.
                    yield return Para(p.Inline!, depth);
                break;
            case ListBlock list:
                // OrderedStart is the source's first number, so a list beginning "3." numbers its
                // items "3. ", "4. " and so on; a missing or unparseable start counts from 1.
                int n = int.TryParse(list.OrderedStart, out int s) ? s : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var marker = list.IsOrdered ? $"{n++}{list.OrderedDelimiter} " : "•  ";
                    var hanging = true;   // the item's first paragraph hangs
                    foreach (var sub in item)
                        foreach (var db in Blocks(sub, depth + 1))
                        {
                            // First paragraph hangs: marker first, wrapped lines
                            // indent.
                            if (hanging && db is Paragraph ip)
                            {
                                ip.Inlines.Insert(0, new Run { Text = marker });
                                // The negative indent pulls the first line, marker included, to
                                // the left so wrapped lines line up with the text after the
                                // marker.
                                ip.TextIndent = -14;
                            }
                            // Cleared after the first yielded block of any kind, so only an item's
                            // first block can receive the marker.
                            hanging = false;
                            yield return db;
                        }
                }
                break;
            case QuoteBlock quote:
                foreach (var sub in quote)
                    foreach (var db in Blocks(sub, depth + 1))
                    {
                        // Quote paragraphs, nested ones included, get the secondary text colour;
                        // other block types pass through unchanged.
                        if (db is Paragraph p) p.Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush");
                        yield return db;
                    }
                break;
            case ThematicBreakBlock:
                // A thematic break is drawn as a short line of dashes in the tertiary colour.
                yield return new Paragraph { Inlines = { new Run { Text = "———" } },
                    Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush") };
                break;
            case HtmlBlock html:
                // Raw HTML is shown as literal text and not interpreted.
                yield return new Paragraph { Inlines = { new Run { Text = html.Lines.ToString() } } };
                break;
            default:
                // Other container blocks are flattened at the same depth; leaf blocks not matched
                // above produce nothing.
                if (block is ContainerBlock c)
                    foreach (var sub in c)
                        foreach (var db in Blocks(sub, depth))
                            yield return db;
                break;
        }
    }

    /// <summary>
    /// Uses the current line height from the shared field, so a Para call made during heading
    /// conversion gets the heading's line height.
    /// </summary>
    private static DDoc Para(ContainerInline inline, int depth = 0)
    {
        var p = new DDoc
        {
            // Nested containers (list items, blockquotes) indent by depth.
            Margin = new Thickness(depth * 16, 0, 0, 8),
            // A fixed line height per point size.
            LineHeight = _lineHeight,
        };
        // A null inline still yields an empty, indented paragraph.
        if (inline == null) return p;
        foreach (var run in Inlines(inline)) p.Inlines.Add(run);
        return p;
    }

    private static IEnumerable<DInline> Inlines(ContainerInline container)
    {
        foreach (var inline in container)
            foreach (var run in Inline(inline))
                yield return run;
    }

    /// <summary>
    /// Maps one Markdig inline to zero or more WinUI inlines; inline kinds not listed here produce
    /// nothing.
    /// </summary>
    private static IEnumerable<DInline> Inline(Markdig.Syntax.Inlines.Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                foreach (var piece in Literal(literal.Content.ToString())) yield return piece;
                break;
            case CodeInline code:
                // Inline code uses the app's CodeFont resource and the accent colour; with a ramp,
                // its size is InlineCode.
                var run = new Run { Text = code.Content,
                    FontFamily = (FontFamily)Application.Current.Resources["CodeFont"],
                    Foreground = ThemeBrushes.Get("AccentTextFillColorPrimaryBrush") };
                if (_chatType != null) run.FontSize = _chatType.InlineCode;
                yield return run;
                break;
            case LineBreakInline br:
                yield return br.IsHard ? new Microsoft.UI.Xaml.Documents.LineBreak()
                    : new Run { Text = " " };   // soft break = wrap point
                break;
            case EmphasisInline em:
                // Tilde emphasis becomes a plain Span with strikethrough, double delimiters such
                // as ** give Bold, and single ones give Italic.
                Span wrapper =
                    em.DelimiterChar == '~' ? new Span() :
                    em.DelimiterCount >= 2 ? (Span)new Bold() : new Italic();
                if (em.DelimiterChar == '~')
                    wrapper.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
                foreach (var sub in Inlines(em)) wrapper.Inlines.Add(sub);
                yield return wrapper;
                break;
            case LinkInline link:
                var onLink = _onLink;
                // Whenever onLink is given, every non-image link goes through it, including
                // taltedex: and http links. The branches below are only reached without a handler.
                if (!link.IsImage && onLink != null)
                {
                    var card = new Hyperlink();
                    var destination = link.Url ?? "";
                    // The URL is copied into a local, so each hyperlink's click passes its own
                    // destination.
                    card.Click += (_, _) => onLink(destination);
                    var empty = true;
                    // The flag is set around the label so Literal plans any formulas in it without
                    // pictures; the label is fully enumerated before the flag is cleared.
                    _inLink = true;
                    foreach (var sub in Inlines(link)) { card.Inlines.Add(sub); empty = false; }
                    _inLink = false;
                    // A link with no label shows its destination, which is an empty string when
                    // the URL is null.
                    if (empty) card.Inlines.Add(new Run { Text = destination });
                    yield return card;
                    break;
                }
                if (!link.IsImage && Uri.TryCreate(link.Url, UriKind.Absolute, out var callUri)
                    && callUri.Scheme.Equals("taltedex", StringComparison.OrdinalIgnoreCase))
                {
                    // taltedex:// links go to the phone-call feature, which only
                    // proposes the call.
                    var call = new Hyperlink();
                    var rawPhoneUrl = link.Url ?? "";
                    // Passes the raw URL string rather than the parsed Uri, so the feature sees
                    // the link exactly as written.
                    call.Click += (_, _) =>
                        IxdaZo.Features.PhoneCalls.PhoneCallsFeature.TryHandleProposalUri(rawPhoneUrl, true, null, null);
                    var nonEmpty = false;
                    _inLink = true;
                    foreach (var sub in Inlines(link)) { call.Inlines.Add(sub); nonEmpty = true; }
                    _inLink = false;
                    if (!nonEmpty)
                        call.Inlines.Add(new Run { Text = rawPhoneUrl });
                    yield return call;
                    break;
                }
                if (!link.IsImage && Uri.TryCreate(link.Url, UriKind.Absolute, out var uri)
                    && (uri.Scheme is "http" or "https" or "mailto"))
                {
                    // Targets that LinkTargets classifies as email or phone get no NavigateUri;
                    // other http, https and mailto targets navigate to the parsed Uri.
                    var hyp = Taltedex.Core.Transcripts.LinkTargets.Target(uri).Kind
                        is Taltedex.Core.Transcripts.LinkTargetKind.Email or Taltedex.Core.Transcripts.LinkTargetKind.Phone
                        ? new Hyperlink()
                        : new Hyperlink { NavigateUri = uri };
                    var nonEmpty = false;
                    _inLink = true;
                    foreach (var sub in Inlines(link)) { hyp.Inlines.Add(sub); nonEmpty = true; }
                    _inLink = false;
                    if (!nonEmpty) hyp.Inlines.Add(new Run { Text = link.Url });
                    yield return hyp;
                }
                else
                {
                    // Any other link still shows its text.
                    foreach (var sub in Inlines(link)) yield return sub;
                }
                break;
            case AutolinkInline auto:
                // Email autolinks get a mailto: prefix for the navigation target, while the
                // visible text stays the bare address.
                string alt = auto.IsEmail ? "mailto:" + auto.Url : auto.Url;
                if (Uri.TryCreate(alt, UriKind.Absolute, out var autoUri))
                    yield return new Hyperlink { NavigateUri = autoUri,
                        Inlines = { new Run { Text = auto.Url } } };
                break;
            // Any other container inline is flattened into its children.
            case ContainerInline other:
                foreach (var sub in Inlines(other)) yield return sub;
                break;
            case HtmlInline html:
                // Inline HTML tags are shown as their literal text.
                yield return new Run { Text = html.Tag };
                break;
            case HtmlEntityInline entity:
                // Entities are shown as their decoded text.
                yield return new Run { Text = entity.Transcoded.ToString() };
                break;
        }
    }

    /// <summary>Literal text, with the formula tokens it carries turned into
    /// formula inlines.</summary>
    private static IEnumerable<DInline> Literal(string text)
    {
        // Fast path: when there are no formulas, or the text contains neither of the two
        // characters checked here, the literal becomes a single Run.
        var formulas = _formulas;
        if (formulas == null || formulas.Count <= 0 || text.IndexOfAny(new[] { '\uE000', '\uE002' }) < 0)
        {
            yield return new Run { Text = text };
            yield break;
        }
        foreach (var piece in MathText.Pieces(text))
        {
            // A token whose index falls outside the formula list is dropped rather than drawn, and
            // so is any empty text piece.
            if (piece.Formula is int index && index >= 0 && index < formulas.Count)
            {
                // Formula size follows the surrounding text, falling back to body metrics when the
                // fields are zero; inside a link, the NoPicture measurer forces a text rendering.
                var plan = MathRunPlan.Inline(formulas[index], _size > 0 ? _size : BodySize,
                    _lineHeight > 0 ? _lineHeight : BodyLineHeight, _inLink ? NoPicture : Measure, _inLink);
                yield return FormulaInline(plan);
                continue;
            }
            if (!string.IsNullOrEmpty(piece.Text))
                yield return new Run { Text = piece.Text };
        }
    }

    /// <summary>The display formula a paragraph consists of, or <c>null</c>.</summary>
    private static MathRun? DisplayFormula(ContainerInline inline)
    {
        var formulas = _formulas;
        if (formulas == null || formulas.Count <= 0) return null;
        // The paragraph's trimmed plain text must be a block token and nothing else; any other
        // text around it keeps the formula inline.
        if (MathText.BlockToken(InlineText(inline).Trim()) is not int index || index < 0 || index >= formulas.Count)
            return null;
        // Display formulas are always planned at body size with the picture-capable measurer.
        return MathRunPlan.Display(formulas[index], BodySize, Measure, false, null);
    }

    private static DDoc DisplayParagraph(MathRun run, int depth)
    {
        // Picture formulas get LineHeight 0 so the line sizes itself to the image, and the
        // formula's own top and bottom gaps are added to the margins.
        var p = new DDoc
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(depth * 16, run.TopGap, 0, 8 + run.BottomGap),
            LineHeight = run.Kind == MathRunKind.Picture ? 0 : BodyLineHeight,
        };
        p.Inlines.Add(FormulaInline(run));
        return p;
    }

    private static DInline FormulaInline(MathRun run)
    {
        DInline result;
        // Picture plans become an image inline from MathPictures, text plans a Cambria Math span,
        // and any other kind the drawn text in the code font.
        switch (run.Kind)
        {
            case MathRunKind.Picture:
                result = MathPictures.Inline(run);
                break;
            case MathRunKind.Text:
                var span = new Span { FontFamily = new FontFamily("Cambria Math") };
                foreach (var piece in run.Text)
                {
                    var part = new Run { Text = piece.Text };
                    // Only pieces with a nonzero Limit get their own size; the others inherit the
                    // surrounding font size.
                    if (piece.Limit != 0) part.FontSize = piece.Size;
                    span.Inlines.Add(part);
                }
                result = span;
                break;
            default:
                result = new Run { Text = run.Drawn,
                    FontFamily = (FontFamily)Application.Current.Resources["CodeFont"],
                    FontSize = Math.Round((_size > 0 ? _size : BodySize) * (_chatType?.InlineCode ?? 13) / BodySize, 1) };
                break;
        }
        // Copy text and plan are attached to the returned inline so CopyPieces and PlanOf can find
        // them.
        if (run.Copy != null) result.SetValue(CopyProperty, run.Copy);
        SetPlan(result, run);
        return result;
    }

    /// <summary>
    /// The copy pieces of a rich text block — one per run, line break and
    /// formula, in document order, plus the gaps between paragraphs.
    /// </summary>
    public static System.Collections.Generic.List<Taltedex.Core.Transcripts.CopyPiece> CopyPieces(RichTextBlock rich)
    {
        // Pieces use the text-pointer offsets of the rendered inlines, so their positions line up
        // with the SelectionStart and SelectionEnd offsets that CopiedText compares.
        var pieces = new System.Collections.Generic.List<Taltedex.Core.Transcripts.CopyPiece>();
        void Collect(IEnumerable<DInline> inlines)
        {
            foreach (var inline in inlines)
            {
                // Formula elements get a length of at least 1, so a picture spanning no offsets
                // still covers one position; plain runs use the longer of their text length and
                // their offset span.
                var start = inline.ContentStart.Offset;
                var end = inline.ContentEnd.Offset;
                if (CopyOf(inline) is { } fragment)
                {
                    // The shown text is the run's text, the concatenated text of a span's runs, or
                    // the object replacement character for anything else, such as a picture.
                    var shown = inline switch
                    {
                        Run shownRun => shownRun.Text,
                        Span shownSpan => string.Concat(shownSpan.Inlines.OfType<Run>().Select(r => r.Text)),
                        _ => "￼",
                    };
                    pieces.Add(new Taltedex.Core.Transcripts.CopyPiece(start, Math.Max(1, end - start), shown, fragment, inline is Run));
                }
                else if (inline is Run textRun)
                    pieces.Add(new Taltedex.Core.Transcripts.CopyPiece(start, Math.Max(textRun.Text.Length, end - start), textRun.Text, null, false));
                else if (inline is LineBreak)
                    pieces.Add(new Taltedex.Core.Transcripts.CopyPiece(inline.ElementStart.Offset,
                        Math.Max(1, inline.ElementEnd.Offset - inline.ElementStart.Offset), "\n", null, false));
                else if (inline is Span span)
                    Collect(span.Inlines);
            }
        }
        // Offsets between the end of one paragraph and the start of the next become a newline
        // piece; a paragraph ending at 40 followed by one starting at 42 adds a piece at 40 with
        // length 2.
        int? previousEnd = null;
        // Every block that RenderBlocks adds to a RichTextBlock is a Paragraph, so filtering on
        // Paragraph loses nothing from those blocks.
        foreach (var para in rich.Blocks.OfType<Paragraph>())
        {
            int blockStart = para.ContentStart.Offset;
            int blockEnd = para.ContentEnd.Offset;
            if (previousEnd is { } gapStart && blockStart > gapStart)
                pieces.Add(new Taltedex.Core.Transcripts.CopyPiece(gapStart, blockStart - gapStart, "\n", null, false));

            Collect(para.Inlines);
            previousEnd = blockEnd;
        }
        return pieces;
    }

    /// <summary>ctrl+c inside the bubble copies each formula's source TeX —
    /// selection-copy returning the math instead of the pixels.</summary>
    private static void CopyFormulasAsSource(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Exceptions from reading the selection or writing the clipboard are logged under "math"
        // and do not escape the key handler.
        try
        {
        // Reacts only to C or Insert pressed while Control is down; any other key is left to
        // default handling.
        if (sender is not RichTextBlock rich
       || (e.Key != VirtualKey.C && e.Key != VirtualKey.Insert)) return;
        // Only the copy chords (ctrl+c, ctrl+insert).
        var ctrl = Microsoft.UI.Input.InputKeyboardSource
            .GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        if (!ctrl) return;
        // When CopiedText returns null the event stays unhandled, so the RichTextBlock's own copy
        // runs instead.
        var text = CopiedText(rich);
        if (text == null) return;
        // Marking the event handled keeps the default copy from replacing the substituted text on
        // the clipboard.
        e.Handled = true;
        var data = new DataPackage();
        data.SetText(text);
        Clipboard.SetContent(data);
        }
        catch (Exception ex) { AppLog.Error("math", ex); }
    }

    /// <summary>The substituted copy of a formula selection — or <c>null</c> when
    /// none applies or when plain copying already serves it.</summary>
    public static string? CopiedText(RichTextBlock rich)
    {
        // A backward selection is normalised with min and max, and an empty selection returns
        // null.
        if (rich.SelectionStart is not { } start || rich.SelectionEnd is not { } end) return null;
        int lo = Math.Min(start.Offset, end.Offset), hi = Math.Max(start.Offset, end.Offset);
        if (hi <= lo) return null;
        var pieces = CopyPieces(rich);
        // MathCopy decides from the pieces whether the range involves substituted text; when it
        // does not, null lets plain copying proceed.
        return MathCopy.Matters(pieces, lo, hi) ? MathCopy.Plain(pieces, lo, hi) : null;
    }

    /// <summary>The fenced/indented code card: tinted fill, language label,
    /// horizontal scroll so long lines never wrap.</summary>
    private static FrameworkElement CodeCard(CodeBlock code)
    {
        // Only the first Count entries of Lines hold real lines, hence Take; trailing newlines are
        // trimmed so the card ends at its last line of code.
        var text = string.Join("\n",
            code.Lines.Lines.Take(code.Lines.Count).Select(l => l.Slice.ToString())).TrimEnd('\n');
        // Indented code blocks have no info string, so they get no label.
        string? lang = (code as FencedCodeBlock)?.Info;
        return CodeCard(text, lang);
    }

    /// <summary>The code card for a text, with an optional language label —
    /// also used for display formulas shown as their source.</summary>
    private static FrameworkElement CodeCard(string text, string? lang)
    {
        var stack = new StackPanel { Spacing = 4 };
        // Null or whitespace-only labels are left out.
        if (!string.IsNullOrWhiteSpace(lang))
            stack.Children.Add(new TextBlock { Text = lang, FontSize = _chatType?.Caption1.Size ?? 11,
                FontWeight = _chatType == null ? FontWeights.Normal : FontWeights.Medium,
                Foreground = ThemeBrushes.Get("TextFillColorTertiaryBrush") });

        var viewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled,
            Content = new TextBlock { Text = text, IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.NoWrap, FontSize = _chatType?.Footnote.Size ?? 13,
                LineHeight = _chatType?.CodeLine ?? 0,
                FontFamily = (FontFamily)Application.Current.Resources["CodeFont"] },
        };
        stack.Children.Add(viewer);

        return new Microsoft.UI.Xaml.Controls.Border
        {
            Child = stack, Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 2, 0, 10),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrushes.Get("SubtleFillColorSecondaryBrush"),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
        };
    }

    /// <summary>GFM table → Grid (columns size to content; pipe alignment
    /// isn't rendered). Wide tables scroll horizontally instead of overflowing
    /// the card; the "Expand" footer opens the full grid in a dialog.</summary>
    private static FrameworkElement TableGrid(Table table, bool sheet = false)
    {
        // The expanded dialog is rendered by SheetGrid, which shows the cells as plain text.
        if (sheet) return SheetGrid(table);   // expanded dialog
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 10), ColumnSpacing = 16, RowSpacing = 4 };
        var rows = table.OfType<TableRow>().ToList();
        // The column count comes from the widest row, so shorter rows leave their last columns
        // empty; a three-cell header over a two-cell row gives three columns.
        int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < rows[r].Count; c++)
            {
                var cell = new RichTextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 320 };
                // Cell blocks go through the same Blocks conversion as prose, so emphasis, links
                // and formulas render inside cells; paragraph margins are then cleared.
                foreach (var db in ((TableCell)rows[r][c]).SelectMany(b => Blocks(b, 0)))
                {
                    if (db is Paragraph cellParagraph)
                    {
                        cellParagraph.Margin = new Thickness(0);
                        if (_chatType != null)
                        {
                            cellParagraph.FontSize = _chatType.Footnote.Size;
                            cellParagraph.LineHeight = _chatType.TableLine;
                        }
                        if (rows[r].IsHeader)
                            cellParagraph.FontWeight = FontWeights.SemiBold;
                    }
                    cell.Blocks.Add(db);
                }
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        var scroller = new ScrollViewer { Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto, VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // Cell strings captured now, reused by the expanded copy.
        var cells = rows.Select(r => r.OfType<TableCell>()
            .Select(c => CellText(c)).ToList() as IReadOnlyList<string>).ToList();
        // The footer counts data rows only; when there are none, the Expand button is disabled.
        int dataRows = rows.Count(r => !r.IsHeader);
        var footer = new Grid { ColumnSpacing = 12 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(new TextBlock { Text = TableText.FooterCounts(dataRows, cols), FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrushes.Get("TextFillColorSecondaryBrush") });
        var expand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center };
        expand.Children.Add(new FontIcon { Glyph = "\uE740", FontSize = 11,
            Foreground = ThemeBrushes.Get("AccentTextFillColorPrimaryBrush") });
        expand.Children.Add(new TextBlock { Text = "Expand", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.Get("AccentTextFillColorPrimaryBrush") });
        Grid.SetColumn(expand, 1);
        footer.Children.Add(expand);
        var open = new Button { Content = footer, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0, 6, 0, 6),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderBrush = ThemeBrushes.Get("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0), CornerRadius = new CornerRadius(0),
            IsEnabled = dataRows > 0 };
        AutomationProperties.SetName(open, "Expand table");
        AutomationProperties.SetAutomationId(open, "chat.table.expand");
        open.Click += async (_, _) =>
        {
            // ContentDialog needs a XamlRoot, so a click from a button outside any visual tree
            // does nothing.
            if (open.XamlRoot == null) return;
            // The dialog content is rebuilt from the parsed table on every click.
            var expanded = TableGrid(table, sheet: true);
            var dialog = new ContentDialog
            {
                Title = "Table",
                Content = new ScrollViewer { Content = expanded,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollMode = ScrollMode.Auto, MaxHeight = 560 },
                PrimaryButtonText = "Copy as Text", CloseButtonText = "Done",
                DefaultButton = ContentDialogButton.Close, XamlRoot = open.XamlRoot,
            };
            AutomationProperties.SetAutomationId(dialog, "table.sheet");
            dialog.PrimaryButtonClick += (_, _) =>
            {
                // When Copyable returns null, the clipboard is left untouched.
                if (Taltedex.Core.Transcripts.TableText.Copyable(cells) is not { } tsv) return;
                var data = new DataPackage();
                data.SetText(tsv);
                Clipboard.SetContent(data);
            };
            await dialog.ShowAsync();
        };
        // The scroller and the expand footer are stacked together under InlineTableTag.
        return new StackPanel { Tag = InlineTableTag, Margin = new Thickness(0, 0, 0, 6), Children = { scroller, open } };
    }

    /// <summary>Grid for the expanded dialog: bold header row, selectable
    /// plain-text cells.</summary>
    private static FrameworkElement SheetGrid(Table table)
    {
        // Uses the same row and column layout as TableGrid, but with plain-text cells, a wider
        // maximum cell width and bold header rows.
        var grid = new Grid { ColumnSpacing = 20, RowSpacing = 6 };
        var rows = table.OfType<TableRow>().ToList();
        int cols = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < rows[r].Count; c++)
            {
                var cell = new TextBlock
                {
                    Text = CellText((TableCell)rows[r][c]),
                    IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, MaxWidth = 480,
                    FontWeight = rows[r].IsHeader ? FontWeights.SemiBold : FontWeights.Normal,
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    /// <summary>Plain text of a block, for table cells.</summary>
    private static string CellText(Markdig.Syntax.Block block) => block switch
    {
        LeafBlock leaf when leaf.Inline is { } c => InlineText(c),
        ContainerBlock container => string.Join(" ", container.Select(CellText)),
        _ => "",
    };

    /// <summary>Plain-text render of an inline run: backticks / emphasis
    /// markers stripped, link labels bare.</summary>
    private static string InlineText(ContainerInline c) => string.Concat(c.Select(i => i switch
    {
        LiteralInline l => l.Content.ToString(),
        CodeInline code => code.Content,
        ContainerInline nested => InlineText(nested),
        _ => " ",
    }));
}
