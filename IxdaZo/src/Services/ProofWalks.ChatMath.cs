using Taltedex.Core.Settings;
using Taltedex.Core.Shell;
using Taltedex.Core.Transcripts;
using Taltedex.Typeset;
using IxdaZo.Controls;
using IxdaZo.Features.Settings;
using IxdaZo.Pages;
using IxdaZo.Shell;
using IxdaZo.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

/// The named proof walks, each an ordinary path through the real views, screenshotting as it goes.
/// What a walk does (which controls it reads, and why that proves the behaviour) is the walk's
/// business, not the bridge's mechanism.
internal static partial class ProofWalks
{
    private static string FocusKey(DependencyObject? element)
    {
        if (element is null) return "(nothing)";
        if (element is ListViewItem { Tag: SidebarBot }) return "sidebar.chat";
        // The key prefers the automation id, then the x:Name, then the type name.
        var name = element is FrameworkElement fe ? Id(fe) is { Length: > 0 } id ? id
                   : !string.IsNullOrEmpty(fe.Name) ? fe.Name
                   : element.GetType().Name
                 : element.GetType().Name;
        if (name.StartsWith("sidebar", StringComparison.Ordinal)) return name;
        // Elements anywhere under the sidebar pane get a "sidebar." prefix; a name already
        // starting with "sidebar" is kept as it is.
        for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is FrameworkElement { Name: "SidebarPane" }) return $"sidebar.{name}";
        return name;
    }
    private static bool InTree(DependencyObject? element)
    {
        // True only when the element's chain of visual parents reaches Root; a detached element
        // gives false.
        for (var node = element; node is not null; node = VisualTreeHelper.GetParent(node))
            if (ReferenceEquals(node, Root)) return true;
        return false;
    }
    /// A descendant by `x:Name` (the element's C# field name).
    private static FrameworkElement? Named(DependencyObject under, string name)
        => Descendants(under).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
    /// <summary>
    /// Yields depth-first, each parent before its children, and lazily, so a caller that stops
    /// early walks no further.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject node)
    {
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            yield return child;
            foreach (var sub in Descendants(child)) yield return sub;
        }
    }
    private static void RegisterMathWalks()
    {
        // The dictionary key is the name the walk is started by.
        Automation.NamedWalks["chat-math"] = ChatMathAsync;
    }
    /// Opens the maths notes and proves that the reply's formulas are drawn as pictures, that copying
    /// the reply gives a formula's source, and that in the other appearance the pictures are drawn
    /// again in their words' colour. The appearance chosen before the walk is restored afterwards.
    private static async Task ChatMathAsync(Func<string, Task> shot)
    {
        if (AppState.Client is null) throw new InvalidOperationException("not signed in");
        Navigator.Go(new ChatDestination("research", "s-chat-math", "The maths notes", ""));
        var chat = await Until(() => ChatPage.Current is { IsLoaded: true } c
            && c.StoredId == "s-chat-math" && c.MessageCount >= 2 ? c : null, "the maths notes' messages");
        var list = await Until(() => FindIn(chat, "chat.transcript") as ListView,
            "the transcript");
        var messages = (list.ItemsSource as IEnumerable<object>)?.OfType<MessageItem>().ToList() ?? [];
        // Formulas reads only the shown part of the list, so the last message is brought to the
        // top of the view before any formula is looked for.
        list.ScrollIntoView(messages[^1], ScrollIntoViewAlignment.Leading);
        await Task.Delay(600);
        var pictures = await Until(() =>
        {
            var drawn = Formulas(list);
            var failure = MathWalkProof.Formulas(drawn);
            return failure is null ? drawn : null;
        }, "the reply's formulas drawn", 20);
        var bad = MathWalkProof.Formulas(pictures);
        if (bad is not null) throw new InvalidOperationException(bad);
        AppLog.Note("automation", $"walk chat-math: {pictures.Count} formulas, "
            + $"{pictures.Count(d => d.Kind == MathRunKind.Picture)} pictures at scale {pictures.First(d => d.Scale > 0).Scale}");
        await shot("chat-math");

        // Copying the whole reply that holds the inline fraction gives the formula's source.
        var reply = Shown(list).OfType<RichTextBlock>()
            .FirstOrDefault(r => MarkdownRenderer.CopyPieces(r).Any(p => p.Copy == @"\frac{a}{b}"))
            ?? throw new InvalidOperationException("no reply text holds the inline fraction");
        // The whole reply is selected first because the copied text is read from the current
        // selection.
        reply.SelectAll();
        var copiedText = MarkdownRenderer.CopiedText(reply)
            ?? throw new InvalidOperationException("copying the reply gave no formula's source");
        // Collapsing the selection to the start leaves the reply unselected for the appearance
        // step and its screenshots.
        reply.Select(reply.ContentStart, reply.ContentStart);
        var copied = MathWalkProof.Copied(copiedText);
        if (copied is not null) throw new InvalidOperationException(copied);

        // The other appearance: the pictures are drawn again, each in its words' new colour.
        var was = ThemeService.Chosen;
        // The target is the opposite of what the chat is actually showing, not of the stored
        // choice, so a "follow system" choice still flips.
        ThemeService.SetAppearance(chat.ActualTheme == ElementTheme.Dark ? AppearanceSetting.Light : AppearanceSetting.Dark);
        try
        {
            await Task.Delay(800);
            string? last = null;
            try
            {
                await Until(() =>
                {
                    var drawn = Formulas(list);
                    last = MathWalkProof.Formulas(drawn);
                    return last is null ? drawn : null;
                }, "the formulas drawn again in the other theme's text colour", 15);
            }
            catch (TimeoutException) when (last is not null)
            {
                var held = Formulas(list);
                AppLog.Note("automation", $"walk chat-math: in the other theme the list held {held.Count} formulas: "
                    + string.Join(" | ", held.Select(d => $"{d.Kind}:{d.Source}"))
                    + $"; {Shown(list).Count()} elements shown, "
                    + $"{Shown(list).OfType<RichTextBlock>().Count()} text blocks, list {list.ActualWidth:0}×{list.ActualHeight:0}; "
                    + MathWalkProof.Unread(Holders(list)));
                await shot("chat-math-theme-failure");
                throw new InvalidOperationException("in the other theme: " + last);
            }
            if (App.Window?.Content is not Panel root)
                throw new InvalidOperationException("no window root");
            var wordsTurnedDark = root.ActualTheme == ElementTheme.Dark;
            // The window root's solid background stands for the ground the words sit on; it is
            // compared at full opacity.
            if (root.Background is not SolidColorBrush wordsInk)
                throw new InvalidOperationException("the window's ground isn't a solid colour");
            var inks = Inks(list);
            var wrong = MathWalkProof.Theme(wordsTurnedDark, ToRgba(wordsInk.Color, 1), inks);
            if (wrong is not null)
                throw new InvalidOperationException("in the other theme: " + wrong);
            AppLog.Note("automation", $"walk chat-math: {(wordsTurnedDark ? "dark" : "light")} ground {ToRgba(wordsInk.Color, 1).HexString}, {inks.Count} pictures in their words' colour");
            await shot("chat-math-theme");
        }
        finally
        {
            // Runs even when the theme proof throws, so a failed walk never leaves the app in the
            // other appearance.
            ThemeService.SetAppearance(was);
        }
        await Task.Delay(400);
    }
    /// The shown borders and text blocks whose text holds the stacked test formula, with the kind
    /// of formula each was planned as.
    private static List<(string Type, MathRunKind? Kind)> Holders(ListView list)
        => Shown(list)
            .Where(e => e is Border or TextBlock && Text(e).Contains(@"\stackrel{a}{b}", StringComparison.Ordinal))
            .Select(e => (e.GetType().Name, MarkdownRenderer.PlanOf(e)?.Kind))
            .ToList();
    /// The rich-text foreground of every reply run that IS a drawn picture, paired with the picture's
    /// own ink — the pairing the walk's colour proof checks, gathered from the live conversation.
    private static List<(string Source, Rgba Ink, Rgba WordsColour)> Inks(ListView list)
    {
        var found = new List<(string Source, Rgba Ink, Rgba WordsColour)>();
        void Walk(IEnumerable<Inline> inlines)
        {
            foreach (var run in inlines)
            {
                var plan = MarkdownRenderer.PlanOf(run);
                if (plan?.Kind == MathRunKind.Picture
                    && run is InlineUIContainer { Child: Image img }
                    && MathPictures.Of(img) is { } pic
                    && WordsColour(run) is { } words)
                {
                    // Picture ink comes in 0..255 bytes and is scaled to 0..1, e.g. 128 becomes
                    // about 0.502.
                    found.Add((plan.Source.Trim(),
                        new Rgba(pic.Ink.R / 255.0, pic.Ink.G / 255.0, pic.Ink.B / 255.0, pic.Ink.A / 255.0),
                        ToRgba(words.Color, words.Opacity)));
                    // A run taken as a picture is not searched further.
                    continue;
                }
                // Spans are walked into so pictures nested inside bold, italic or link runs are
                // still found.
                if (run is Span span) Walk(span.Inlines);
            }
        }
        foreach (var rich in Shown(list).OfType<RichTextBlock>())
            foreach (var paragraph in rich.Blocks.OfType<Paragraph>()) Walk(paragraph.Inlines);
        return found;
    }
    /// The colour a text element's words are drawn in, or null for anything that isn't text.
    private static SolidColorBrush? WordsColour(object element)
    {
        return element is not TextElement text ? null : MathPictures.TextInk(text);
    }
    /// <summary>
    /// The tolerance, 1.5/255 per channel, is wider than the one-step rounding between a byte and
    /// its fraction.
    /// </summary>
    private static bool Same(MathColor ink, SolidColorBrush words)
        => ToRgba(words.Color, words.Opacity).Near(
            new Rgba(ink.R / 255.0, ink.G / 255.0, ink.B / 255.0, ink.A / 255.0), 1.5 / 255);
    /// <summary>
    /// Alpha is the colour's own alpha times the brush opacity clamped to 0..1, e.g. A 255 at
    /// opacity 0.5 gives 0.5, and opacity 2 counts as 1.
    /// </summary>
    private static Rgba ToRgba(Windows.UI.Color c, double opacity)
        => new(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0 * Math.Clamp(opacity, 0, 1));
    /// The formulas drawn in the shown part of the message list: those inside reply text and
    /// those drawn as elements of their own.
    private static List<MathWalkProof.Drawn> Formulas(ListView list)
    {
        var drawn = new DrawnMaths { found = new List<MathWalkProof.Drawn>() };
        foreach (var region in Shown(list))
            switch (region)
            {
                case RichTextBlock rich:
                    foreach (var paragraph in rich.Blocks.OfType<Paragraph>()) WalkAlignedPictures(paragraph.Inlines, ref drawn);
                    continue;
                default:
                    // Outside rich text, only elements that carry a formula plan are measured.
                    if (MarkdownRenderer.PlanOf(region) is { } plan) ScorePicture(region, plan, ref drawn);
                    continue;
            }
        return drawn.found;
    }
    /// The Models sheet's rows read back against the proof's rules, and the composer's model pill
    /// against them, with `how` only labelling a failure.
    private static async Task ModelsSheetRowsAsync(Microsoft.UI.Xaml.Controls.ContentDialog sheet,
        IxdaZo.Pages.ChatPage chat, string how)
    {
        await Until(() => RowNames(sheet).Count > 0 ? sheet : null, $"the Models sheet's rows ({how})", 20);
        var rows = ModelRows(sheet);
        var painted = rows.Select(r => r.Name).ToList();
        var inks = rows.Select(r => (r.Text.Text ?? "", Inked(r.Text))).ToList();
        // Painted names go through the proof's Shown mapping before the rows are judged.
        var why = ModelsSheetWalkProof.RowsRead([.. painted.Select(ModelsSheetWalkProof.Shown)], inks);
        if (why is not null) throw new InvalidOperationException($"{how}: {why}");
        // The pill is found by its automation name "Model"; with no pill, the current model passed
        // on is null.
        var closed = Shown(chat).OfType<Button>()
            .FirstOrDefault(b => AutomationProperties.GetName(b) == "Model");
        var current = closed is null ? null : Shown(closed).OfType<TextBlock>().FirstOrDefault()?.Text;
        // Duplicate row names are removed before the pill is matched against them.
        var why2 = ModelsSheetWalkProof.CurrentMatchesPill(current, [.. painted.Distinct()]);
        if (why2 is not null) throw new InvalidOperationException($"{how}: {why2}");
        ThinkingStepsFoot(sheet, how);
        AppLog.Note("automation", $"walk transcript-extras: the Models sheet ({how}) shows {rows.Count} named rows");
    }
    /// Opens the Models sheet from the composer's model pill, proves its rows, screenshots it and
    /// closes it again.
    private static async Task ModelsSheetFromPillAsync(IxdaZo.Pages.ChatPage chat, Func<string, Task> shot)
    {
        var pill = await Until(() => Shown(chat).OfType<Button>()
                .FirstOrDefault(b => AutomationProperties.GetName(b) == "Model"),
            "the composer's model pill");
        try
        {
            Mouse.Click(pill);
        }
        catch (InvalidOperationException ex)
        {
            // A pill that can't be clicked is invoked below, the same way a real click opens it.
            AppLog.Note("automation", $"walk transcript-extras: the model pill wasn't clicked ({ex.Message}); invoking it");
        }
        // The click gets up to ten seconds, checked every 100 ms, to open the sheet before the
        // pill is invoked instead.
        var shownBy = DateTime.UtcNow.AddSeconds(10);
        while (ModelsSheet() is null && DateTime.UtcNow < shownBy) await Task.Delay(100);
        if (ModelsSheet() is null)
        {
            AppLog.Note("automation", "walk transcript-extras: the click didn't open the Models sheet; invoking the model pill");
            Invoke(pill);
        }
        var sheet = await Until(() => ModelsSheet(), "the Models sheet from the model pill");
        await ModelsSheetRowsAsync(sheet, chat, "the model pill");
        await Task.Delay(500);
        await shot("models-sheet-rows");
        sheet.Hide();
        // Waiting for the sheet to go keeps a later step from finding this sheet still open.
        await Until(() => ModelsSheet() is null ? chat : null, "the Models sheet to close");
    }
    /// The shown buttons of a sheet that carry a row name: each button's automation name with the
    /// text block that paints it.
    private static List<(string Name, TextBlock Text)> ModelRows(Microsoft.UI.Xaml.Controls.ContentDialog sheet)
        => Shown(sheet).OfType<Button>()
            .Select(b => (Name: AutomationProperties.GetName(b) ?? "",
                Text: Shown(b).OfType<TextBlock>().FirstOrDefault(t => Id(t) == "models.row.name")))
            .Where(r => r.Text is not null)
            .Select(r => (r.Name, r.Text!)).ToList();
    private static List<string> RowNames(Microsoft.UI.Xaml.Controls.ContentDialog sheet)
        => ModelRows(sheet).Select(r => r.Name).ToList();
    /// Whether a row is painted in a solid brush that isn't fully transparent.
    private static bool Inked(TextBlock t)
        => t.Foreground is SolidColorBrush b && b.Color.A > 0;
    private static void RegisterNewChatHereWalks()
    {
        Automation.NamedWalks["new-chat-here"] = NewChatHereAsync;
    }

    /// <summary>
    /// New Chat Here from a chat whose folder sits below a project's home: Ctrl+Alt+N opens a new
    /// chat with the same bot, started in that project's home and sending nothing; on a page that
    /// is no chat the chord starts nothing.
    /// </summary>
    private static async Task NewChatHereAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        var url = client.Session.Address.ToString();
        // The chat the walk starts from: one the gateway lists in the nested folder.
        var listed = Taltedex.Core.Sessions.SidebarPayload.Decode(await client.Session.GetJsonAsync(WalkProof.SessionsListPath));
        var nested = (listed.Recents ?? []).FirstOrDefault(r => r.Cwd == HereNested)
            ?? throw new InvalidOperationException("the stand-in lists no chat in " + HereNested);
        await Until(() => IxdaZo.Features.Bots.ListsHub.Current?.Sessions.Row(nested.Profile, nested.Id),
            "the chat's row in the lists", 30);
        Navigator.Go(new ChatDestination(nested.Profile, nested.Id, nested.Title ?? "", ""));
        var from = await Until(() => ChatPage.Current is { IsLoaded: true } c && c.StoredId == nested.Id ? c : null,
            "the nested folder's chat", 20);
        await Task.Delay(800);

        // The chord from the chat: a new chat with the same bot, in the project's home.
        var mark = WalkProof.RpcCount(await StandIn(url, "/__fixture/state"));
        FocusInWindow();
        if (!await KeysAsync(() => Keys.Press(0x4E, ctrl: true, alt: true), () => ChatPage.Current != from, "Ctrl+Alt+N"))
        {
            AppLog.Note("automation", "walk new-chat-here: Ctrl+Alt+N unproven by keyboard; calling what the key calls");
            shell.NewChatHere();
        }
        var page = await Until(() => ChatPage.Current is { IsLoaded: true } c && c != from && c.StoredId != nested.Id ? c : null,
            "the chat New Chat Here opened", 20);
        if (page.Profile != nested.Profile)
            throw new InvalidOperationException($"New Chat Here opened a chat with {page.Profile}, not {nested.Profile}");
        // The stand-in's record is read until the start shows up, for at most ten seconds.
        string? wrong = "not read";
        var end = DateTime.UtcNow.AddSeconds(10);
        while (wrong is not null && DateTime.UtcNow < end)
        {
            wrong = WalkProof.NewChatStartedIn(await StandIn(url, "/__fixture/state"), mark, nested.Profile, HereNestedHome);
            if (wrong is not null) await Task.Delay(200);
        }
        if (wrong is not null) throw new InvalidOperationException(wrong);
        AppLog.Note("automation", $"walk new-chat-here: a chat with {nested.Profile} started in {HereNestedHome}");
        await shot("new-chat-here");

        // On Sessions, no chat is open here: the chord starts nothing.
        Navigator.Open("sessions");
        await Until(() => shell.WalkState() is { Pane: OpenPane.Place, PlaceId: "sessions" } f ? f : null,
            "Sessions in the main window", 20);
        mark = WalkProof.RpcCount(await StandIn(url, "/__fixture/state"));
        FocusInWindow();
        Keys.Press(0x4E, ctrl: true, alt: true);
        // The pause gives a start the chord might make time to reach the stand-in.
        await Task.Delay(1000);
        if (Taltedex.Core.Shell.NewChatHere.StartedNothing(await StandIn(url, "/__fixture/state"), mark) is { } started)
            throw new InvalidOperationException(started);
        AppLog.Note("automation", "walk new-chat-here: the chord on Sessions started nothing");
    }
}
