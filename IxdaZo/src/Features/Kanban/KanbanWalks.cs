/*
 * Registers four named automation walks that drive the Kanban page's board picker and task detail,
 * check what each shows, and pass screenshot names to the caller's shot callback. Each walk starts
 * with OpenBoardAsync, which navigates to the page and waits for an enabled board button with a
 * title. From there it acts through automation peers via Invoke, and polls with Until until the
 * expected elements appear or the wait times out. Shown walks the visual tree from Root or a
 * popup's child and skips collapsed subtrees; Find, Rows and Paragraphs build on it by matching
 * automation ids or element types. A failed check throws, which ends the walk at that step.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Features.Kanban;

// The Kanban walks (see Automation.NamedWalks): each drives the board picker or a task's
// detail through automation peers, checks what it shows as it goes, and takes screenshots.
internal static class KanbanWalks
{
    /// <summary>
    /// Automation-id prefix shared by the Boards-list rows; the text after it is the board's key,
    /// so Id(r)[Row.Length..] turns "kanban.boards.row.bakery-orders" into "bakery-orders".
    /// </summary>
    private const string Row = "kanban.boards.row.";

    /// <summary>
    /// Adds the walks to the shared NamedWalks table by name; calling this twice overwrites the
    /// same four entries rather than adding more.
    /// </summary>
    public static void Register()
    {
        Services.Automation.NamedWalks["kanban-boards-menu"] = MenuAsync;
        Services.Automation.NamedWalks["kanban-boards-list"] = ListAsync;
        Services.Automation.NamedWalks["kanban-boards-search"] = SearchAsync;
        Services.Automation.NamedWalks["kanban-task-markdown"] = TaskMarkdownAsync;
    }

    /// <summary>
    /// Checks the eight-board case: the picker shows a menu of toggle items, exactly one of them
    /// checked for Release 2.4, with no radio items and no Boards list, and then the menu is closed
    /// again.
    /// </summary>
    private static async Task MenuAsync(Func<string, Task> shot)
    {
        var button = await OpenBoardAsync();
        Invoke(button);

        // Eight boards show as a menu rather than the Boards list. If Invoke leaves the
        // menu shut, the wait opens the button's flyout directly.
        var items = await Until(() => InPopups()
            .OfType<ToggleMenuFlyoutItem>().Where(i => Id(i).StartsWith("kanban.boards.menu.", StringComparison.Ordinal)).ToList() is { Count: > 0 } all ? all : null,
            "the boards menu", allowFlyoutNudge: button);
        if (items.Count != 8) throw new InvalidOperationException($"the boards menu lists {items.Count} boards, not 8");

        // Marked with a check, not radio items.
        if (InPopups().OfType<RadioMenuFlyoutItem>().FirstOrDefault(i => Id(i).StartsWith("kanban.boards.menu.", StringComparison.Ordinal)) is { } radio)
            throw new InvalidOperationException(Id(radio) + " is a radio item, not a ✓");
        if (Find("kanban.boards") is not null) throw new InvalidOperationException("8 boards pushed the Boards list");

        // Collects the ids of checked items; the list pattern below passes only when exactly one
        // item is checked and it is release-2-4.
        var ticked = items.Where(i => i.IsChecked).Select(Id).ToList();
        if (ticked is not ["kanban.boards.menu.release-2-4"]) throw new InvalidOperationException("ticked: " + string.Join(", ", ticked));
        await shot("kanban-boards-menu");

        // Hide is skipped when the button has no flyout; the wait then ends once no toggle items
        // remain in any open popup.
        button.Flyout?.Hide();
        await Until(() => InPopups().OfType<ToggleMenuFlyoutItem>().Any() ? null : button, "the menu to close");
    }

    /// <summary>
    /// Checks the nine-board case: opening the list, picking Bakery Orders, closing with Back,
    /// Escape and Alt+Left without a board change, then picking Release 2.4 to leave the board as
    /// the walk found it.
    /// </summary>
    private static async Task ListAsync(Func<string, Task> shot)
    {
        var button = await OpenBoardAsync();

        // Nine boards open the Boards list, with Release 2.4 ringed and no search field.
        var rows = await OpenListAsync(button, 9);
        if (Find("kanban.boards.search") is not null) throw new InvalidOperationException("9 boards show a search field");
        await shot("kanban-boards-list");

        // Picking a row opens that board, and the reopened list rings it.
        Invoke(rows.Single(r => Id(r) == "kanban.boards.row.bakery-orders"));
        // The pick counts as done only when the list has left the tree and the button's text reads
        // the new board's title.
        await Until(() => Find("kanban.boards") is null && Title(button) == "Bakery Orders" ? button : null, "Bakery Orders to open");
        await shot("kanban-boards-picked");
        // Reopening confirms the ring moved, since OpenListAsync now requires bakery-orders to be
        // the one selected row.
        rows = await OpenListAsync(button, 9, "bakery-orders");

        // Back mid-list: the list closes, the board doesn't change.
        Invoke(Need("kanban.boards.back"));
        await Until(() => Find("kanban.boards") is null ? button : null, "Back to close the list");
        if (Title(button) != "Bakery Orders") throw new InvalidOperationException("Back changed the board");

        // Escape and Alt+Left close the list through the page's own accelerators,
        // without changing the board either.
        foreach (var (key, mods, label) in new[]
        {
            (Windows.System.VirtualKey.Escape, Windows.System.VirtualKeyModifiers.None, "Escape"),
            (Windows.System.VirtualKey.Left, Windows.System.VirtualKeyModifiers.Menu, "Alt+Left")})
        {
            await OpenListAsync(button, 9, "bakery-orders");
            var page = Shown(Root).OfType<KanbanPage>().FirstOrDefault();
            if (page is null) throw new InvalidOperationException("no Kanban page");
            Services.AppLog.Note("automation", "walk keys: " + label + " on Boards");
            // The key goes to the page through PressForWalk; a false return is taken to mean the
            // page has no accelerator for that key, and ends the walk.
            if (!page.PressForWalk(key, mods)) throw new InvalidOperationException("the Kanban page has no " + label + " accelerator");
            await Until(() => Find("kanban.boards") is null ? button : null, label + " to close the list");
            if (Title(button) != "Bakery Orders") throw new InvalidOperationException(label + " changed the board");
        }

        // Picking Release 2.4 again puts the board back.
        rows = await OpenListAsync(button, 9, "bakery-orders");
        Invoke(rows.Single(r => Id(r) == "kanban.boards.row.release-2-4"));
        await Until(() => Find("kanban.boards") is null && Title(button) == "Release 2.4" ? button : null, "Release 2.4 to open again");
    }

    /// <summary>
    /// Checks the thirteen-board case, where the list gains a search field; the walk sets the
    /// field's Text directly and waits for the filtered rows.
    /// </summary>
    private static async Task SearchAsync(Func<string, Task> shot)
    {
        var button = await OpenBoardAsync();

        // Thirteen boards bring a search field; "plan" leaves two boards, in order.
        await OpenListAsync(button, 13, "release-2-4");
        ((TextBox)Need("kanban.boards.search")).Text = "plan";
        // Polls until exactly two rows remain, so a row count caught before filtering finishes
        // keeps the wait going; each row id is cut to its board key for an order-sensitive
        // comparison.
        var left = (await Until(() => { var r = Rows(); return r.Count == 2 ? r : null; }, "the search to leave two boards"))
            .Select(r => Id(r)[Row.Length..]).ToList();
        if (left is not ["launch-plan", "trip-planning"]) throw new InvalidOperationException("the search left " + string.Join(", ", left));
        await shot("kanban-boards-search");

        Invoke(Need("kanban.boards.back"));
        await Until(() => Find("kanban.boards") is null ? button : null, "Back to close the list");
    }

    /// <summary>
    /// Opens three tasks in turn and checks that the description, the comments and a run's result
    /// are rendered from Markdown into RichTextBlock paragraphs and inlines, not shown as raw
    /// syntax, with a round trip through the editor in between.
    /// </summary>
    private static async Task TaskMarkdownAsync(Func<string, Task> shot)
    {
        // A task's description is drawn from Markdown: a heading, lists, bold, italic,
        // a link and a code card.
        await OpenBoardAsync();
        var description = await OpenTaskTextAsync("Draft the launch thread", "kanban.task.text.description");
        var paras = Paragraphs(description);
        var heading = paras.FirstOrDefault(p => Text(p).Trim() == "Launch thread")
            ?? throw new InvalidOperationException("no \"Launch thread\" heading paragraph");
        // Passes at SemiBold weight or heavier and size 16 or more; a bold paragraph at size 20
        // passes, while a normal-weight one at size 14 fails.
        if (heading.FontWeight.Weight < FontWeights.SemiBold.Weight || heading.FontSize < 16) // the document's <h2> style
            throw new InvalidOperationException($"the heading isn't a heading: weight {heading.FontWeight.Weight}, size {heading.FontSize}");
        if (paras.Any(p => Text(p).Contains("## ", StringComparison.Ordinal))) throw new InvalidOperationException("\"## \" drawn as words");
        // Bullet items are matched by their drawn prefix, a bullet and two spaces, so a change to
        // that prefix fails this check.
        if (!paras.Any(p => Text(p).StartsWith("•  the export menu", StringComparison.Ordinal))
            || !paras.Any(p => Text(p).StartsWith("•  the new shortcuts", StringComparison.Ordinal)))
            throw new InvalidOperationException("the bulleted list items aren't there: " + Dump(paras));
        if (!paras.Any(p => Text(p).StartsWith("1. style guide", StringComparison.Ordinal)))
            throw new InvalidOperationException("the numbered list item isn't there: " + Dump(paras));
        // Flattening also collects nested spans, so a Bold inside another span is still found.
        var inlines = Inlines(paras).ToList();
        if (!inlines.OfType<Bold>().Any(b => SpanText(b) == "short")) throw new InvalidOperationException("\"short\" isn't bold");
        if (!inlines.OfType<Italic>().Any(i => SpanText(i) == "friendly")) throw new InvalidOperationException("\"friendly\" isn't italic");
        var link = inlines.OfType<Hyperlink>().FirstOrDefault(h => SpanText(h) == "style guide")
            ?? throw new InvalidOperationException("no \"style guide\" link");
        if (link.NavigateUri?.AbsoluteUri != "https://example.com/style")
            throw new InvalidOperationException("the link goes to " + (link.NavigateUri?.AbsoluteUri ?? "nothing"));
        // The code card is a plain TextBlock rather than a paragraph, so it is searched for among
        // the shown elements under the description.
        var code = Shown(description).OfType<TextBlock>().FirstOrDefault(t => t.Text == "make thread-preview")
            ?? throw new InvalidOperationException("no code card with make thread-preview");
        // Compares with the app-wide CodeFont resource; a missing FontFamily counts as an empty
        // source and fails, and the cast throws if the resource isn't a FontFamily.
        if (!(code.FontFamily?.Source ?? "").Equals(((FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["CodeFont"]).Source, StringComparison.Ordinal))
            throw new InvalidOperationException("the code card's font is " + code.FontFamily?.Source);

        // "Plain line one" and "Plain line two" stay two lines of one paragraph, not
        // joined with a space.
        if (!paras.Any(p => Text(p).Contains("Plain line one\nPlain line two", StringComparison.Ordinal)))
            throw new InvalidOperationException("the plain lines aren't two lines: " + Dump(paras));
        if (paras.Any(p => Text(p).Contains("Plain line one Plain line two", StringComparison.Ordinal)))
            throw new InvalidOperationException("the plain lines were joined with a space");
        Services.AppLog.Note("automation", $"kanban-task-markdown: description {paras.Count} paragraphs, link {link.NavigateUri}, code font {code.FontFamily?.Source}");
        await shot("kanban-task-markdown");

        // Edit puts the raw Markdown back in the editor.
        Invoke(Need("kanban.task.edit"));
        // The editor is found by its own id and must be a TextBox; its Text is checked for
        // Markdown markers that rendering would have removed.
        var editor = await Until(() => Find("kanban.task.body") as TextBox, "the description editor");
        if (!editor.Text.StartsWith("## Launch thread", StringComparison.Ordinal)
            || !editor.Text.Contains("**short**", StringComparison.Ordinal) || !editor.Text.Contains("```sh", StringComparison.Ordinal))
            throw new InvalidOperationException("the editor doesn't hold the raw Markdown");
        await shot("kanban-task-markdown-edit");
        Invoke(Need("kanban.task.cancel"));
        // Cancel counts as done once the editor is gone and the rendered description is showing
        // again.
        await Until(() => Find("kanban.task.body") is null ? Find("kanban.task.text.description") : null, "Cancel to close the editor");

        // On the release-notes task: bold in the description, and both comments drawn
        // by the Markdown renderer.
        var commentTask = "Approve the 2.4 release notes";
        var clarified = Paragraphs(await OpenTaskTextAsync(commentTask, "kanban.task.text.description"));
        if (!Inlines(clarified).OfType<Bold>().Any(b => SpanText(b) == "yes"))
            throw new InvalidOperationException("\"yes\" isn't bold: " + Dump(clarified));
        if (clarified.Any(p => Text(p).Contains("**", StringComparison.Ordinal))) throw new InvalidOperationException("\"**\" drawn as words");
        // Waits for at least one comment and then checks the count separately, so a wrong count
        // gets its own message rather than a timeout.
        var comments = await Until(() =>
        {
            var c = Shown(Root).Where(e => Id(e) == "kanban.task.text.comment").ToList();
            return c.Count > 0 ? c : null;
        }, "the comments");
        if (comments.Count != 2) throw new InvalidOperationException($"{comments.Count} comments drawn, not 2");
        // Each comment must hold the phrase inside a rendered paragraph; a comment with no
        // RichTextBlock paragraphs fails.
        if (comments.Any(c => !Paragraphs(c).Any(p => Text(p).Contains("Want the export section first", StringComparison.Ordinal))))
            throw new InvalidOperationException("a comment isn't drawn by the Markdown renderer");
        await shot("kanban-task-markdown-comments");

        // A run's result is drawn by the Markdown renderer too.
        var resultTask = "Summarize the open-planning paper";
        var result = Paragraphs(await OpenTaskTextAsync(resultTask, "kanban.task.text.result"));
        if (!result.Any(p => Text(p).Contains("One page, three takeaways", StringComparison.Ordinal)))
            throw new InvalidOperationException("the Result isn't drawn by the Markdown renderer");
        await shot("kanban-task-markdown-result");
    }

    /// <summary>
    /// Opens the task's detail and returns the element holding its text once it has paragraphs. The task's id is
    /// derived from a hash of its title.
    /// </summary>
    private static async Task<FrameworkElement> OpenTaskTextAsync(string title, string textId)
    {
        // The id is "t_" plus the first eight hex digits of the SHA-256 of the title's UTF-8
        // bytes, lowercased, so it depends on the exact title text and changes with any edit to
        // it.
        var id = "t_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(title))).Substring(0, 8).ToLowerInvariant();
        var page = await Until(() => Shown(Root).OfType<KanbanPage>().FirstOrDefault(), "the Kanban page");
        // Logs whether the task's card is on screen; the detail is opened by id either way.
        Services.AppLog.Note("automation", "kanban-task-markdown: " + (Find("kanban-task-" + id) is not null ? "card shown" : "card off screen")
            + " for " + id);
        page.OpenTask(id);
        // Waits until the detail shows this title and the requested text element has at least one
        // paragraph, so a detail still showing an earlier task, or not yet drawn, keeps the wait
        // going.
        var el = await Until(() =>
            Find("kanban.task.title") is TextBlock t && t.Text == title && Find(textId) is { } e && Paragraphs(e).Count > 0
            ? e : null, title + ": " + textId);
        return el;
    }

    /// <summary>
    /// Gathers the Paragraph blocks of every shown RichTextBlock under the node, in tree order;
    /// other block types are skipped.
    /// </summary>
    private static List<Paragraph> Paragraphs(Microsoft.UI.Xaml.DependencyObject node)
        => Shown(node).OfType<RichTextBlock>().SelectMany(r => r.Blocks.OfType<Paragraph>()).ToList();

    private static IEnumerable<Inline> Inlines(IEnumerable<Paragraph> paras)
        => paras.SelectMany(p => Flatten(p.Inlines));

    /// <summary>
    /// Depth-first, each inline is yielded before its children, so a Bold holding an Italic yields
    /// the Bold, then the Italic, then the Italic's runs.
    /// </summary>
    private static IEnumerable<Inline> Flatten(InlineCollection inlines)
    {
        foreach (var i in inlines)
        {
            yield return i;
            if (i is Span s) foreach (var c in Flatten(s.Inlines)) yield return c;
        }
    }

    private static string Text(Paragraph p) => Words(p.Inlines);
    private static string SpanText(Span s) => Words(s.Inlines);
    /// <summary>
    /// Runs give their text, line breaks give "\n", spans recurse, and any other inline gives
    /// nothing.
    /// </summary>
    private static string Words(InlineCollection inlines) => string.Concat(inlines.Select(i =>
        i switch { Run r => r.Text, LineBreak => "\n", Span s => Words(s.Inlines), _ => "" }));

    /// <summary>
    /// Joins paragraph texts with " | " and escapes newlines, so a failure message stays on one
    /// line.
    /// </summary>
    private static string Dump(IEnumerable<Paragraph> paras)
        => string.Join(" | ", paras.Select(p => Text(p).Replace("\n", "\\n")));

    /// <summary>
    /// The wait needs an enabled DropDownButton whose content is a non-empty string.
    /// </summary>
    private static async Task<DropDownButton> OpenBoardAsync()
    {
        Shell.Navigator.Open("kanban");
        return await Until(() => Find("kanban.board") is DropDownButton { IsEnabled: true } b && Title(b) is { Length: > 0 } ? b : null,
            "the board button");
    }

    /// <summary>
    /// Opens the board picker and waits for the Boards list, which has to show
    /// <paramref name="count"/> rows and ring only the <paramref name="current"/> board.
    /// </summary>
    private static async Task<List<FrameworkElement>> OpenListAsync(DropDownButton button, int count, string current = "release-2-4")
    {
        // Invoke opens the picker; the wait needs both the Boards container and at least one row
        // to be showing.
        Invoke(button);
        var rows = await Until(() =>
            Find("kanban.boards") is null ? null
            : Rows() is { Count: > 0 } r ? r : null, "the Boards list");
        if (rows.Count != count) throw new InvalidOperationException($"the Boards list shows {rows.Count} boards, not {count}");
        var ringing = rows.Where(r => AutomationProperties.GetItemStatus(r) == "Selected")
            .Select(r => Id(r)[Row.Length..]).ToList();
        // Passes only when exactly one row reports ItemStatus "Selected" and its key equals
        // current; no selected row, or two, fails.
        if (ringing is not [var one] || one != current) throw new InvalidOperationException("ticked: " + string.Join(", ", ringing));
        return rows;
    }

    /// <summary>The board picker's text: its Content, as a string.</summary>
    private static string Title(ContentControl b) => b.Content as string ?? "";
    /// <summary>
    /// A missing automation id reads as the empty string, so the prefix and equality checks never
    /// get null.
    /// </summary>
    private static string Id(DependencyObject e) => AutomationProperties.GetAutomationId(e) ?? "";

    /// <summary>The main window's content, the root the walks search.</summary>
    private static FrameworkElement Root => (FrameworkElement)App.Window.Content;

    /// <summary>
    /// Yields the node and its descendants depth-first in visual-tree order and stops at a
    /// collapsed element, so its whole subtree is skipped; a node that isn't a FrameworkElement
    /// isn't yielded, but its children are still walked.
    /// </summary>
    private static IEnumerable<FrameworkElement> Shown(Microsoft.UI.Xaml.DependencyObject node)
    {
        // Only visible elements count - the pages stay in the tree, collapsed
        if (node is Microsoft.UI.Xaml.UIElement ui && ui.Visibility == Microsoft.UI.Xaml.Visibility.Collapsed) yield break;
        if (node is FrameworkElement f) yield return f;
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(node);
        for (var i = 0; i < count; i++)
            foreach (var descendant in Shown(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(node, i)))
                yield return descendant;

    }

    /// <summary>The open popups (flyouts, menus) on the window - a flyout is its own
    /// tree, not part of the one under its button.</summary>
    private static IEnumerable<FrameworkElement> InPopups()
    {
        // Without a XamlRoot there are no popups to search, so the result is empty.
        var xr = Root.XamlRoot;
        return xr is null ? [] : Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(xr)
            .Where(p => p.Child is not null).SelectMany(p => Shown(p.Child));
    }

    /// <summary>
    /// Returns the first match in tree order, or null; an element under a collapsed ancestor is
    /// never found.
    /// </summary>
    private static FrameworkElement? Find(string id) => Shown(Root).FirstOrDefault(e => Id(e) == id);
    private static FrameworkElement Need(string id) => Find(id) ?? throw new InvalidOperationException(id + " isn't showing");
    /// <summary>
    /// Rows are the shown elements whose id starts with Row, in tree order, which the search check
    /// compares as the list's order.
    /// </summary>
    private static List<FrameworkElement> Rows() => Shown(Root).Where(e => Id(e).StartsWith(Row, StringComparison.Ordinal)).ToList();

    private static void Invoke(FrameworkElement element)
    {
        // Accepts only peers that provide the invoke pattern; any other peer throws with the
        // element's id.
        if (Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(element)
                is Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider invoke) { invoke.Invoke(); return; }
        throw new InvalidOperationException(Id(element) + " can't be invoked");
    }

    /// <summary>
    /// Polls get every 100 ms until it returns non-null, throwing TimeoutException once more than
    /// the given seconds (15 by default) have passed. The value is checked before the deadline, so
    /// a value present at the last poll still wins.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> get, string what, int seconds = 15, Button? allowFlyoutNudge = null) where T : class
    {
        var start = DateTime.UtcNow;
        var nudged = false;
        while (true)
        {
            if (get() is { } value) return value;
            if (DateTime.UtcNow - start > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("waited too long for " + what);
            // Given a button, a wait that is still going after three seconds opens the
            // button's flyout itself, once.
            if (!nudged && allowFlyoutNudge?.Flyout is { } flyout && DateTime.UtcNow - start > TimeSpan.FromSeconds(3))
            {
                // Set before ShowAt, so a wait opens the flyout at most once even if it stays
                // shut.
                nudged = true;
                Services.AppLog.Note("automation", "kanban: Invoke left the boards menu shut; showing it directly");
                flyout.ShowAt(allowFlyoutNudge);
            }
            // Awaits between polls rather than blocking, so pending layout and input can run.
            await Task.Delay(100);
        }
    }
}
