using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>The interruptible question dock's own Border: it carries the AutomationProperties.Name "Question" and
    /// its Skip/Cancel/Skip All buttons.</summary>
    private static Border? QuestionDockIn(IxdaZo.Pages.ChatPage chat) =>
        Shown(chat).OfType<Border>().FirstOrDefault(b =>
            AutomationProperties.GetName(b) == "Question"
            && Shown(b).OfType<Button>().Any(x => x.Content is string s && s is "Skip" or "Cancel" or "Skip All"));

    /// <summary>A button sitting in a question dock, by what it says.</summary>
    private static Button? DockButton(FrameworkElement? dock, string words) =>
        dock is null
            ? null
            : Shown(dock).OfType<Button>().FirstOrDefault(b => b.Content is string s && s == words);

    /// <summary>Forms the pass judges, from a question dock's shown controls alone.</summary>
    private static Taltedex.Core.Shell.SettledQuestionsWalkProof.DockSeen SeenDock(FrameworkElement dock)
    {
        // Only buttons whose content is a string give labels; other buttons are dropped.
        var labels = Shown(dock).OfType<Button>().Select(b => b.Content as string).OfType<string>().ToList();
        return new(
            Shown(dock).OfType<TextBlock>().FirstOrDefault(t => t.FontSize >= 15 && t.Text.Length > 0)?.Text,
            labels,
            DockButton(dock, "Send")?.IsEnabled ?? false);
    }

    /// <summary>POST straight at the stand-in and read back what it answered.</summary>
    private static async Task<JsonNode?> SettledPostAsync(string url, string path, JsonObject body)
    {
        // A new client is made for each call, and the timeout caps each POST at ten seconds.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(url.TrimEnd('/') + path, content);
        if (!response.IsSuccessStatusCode)
        {
            // Any non-success status throws, with the path and numeric code in the message.
            throw new InvalidOperationException($"the stand-in's {path} answered {(int)response.StatusCode}");
        }

        var body2 = await response.Content.ReadAsStringAsync();
        // An empty reply gives null, because JsonNode.Parse throws on empty text.
        return body2.Length == 0 ? null : JsonNode.Parse(body2);
    }

    /// <summary>Registers the Star Map's first-opening pass with the shell's named walks.</summary>
    private static void RegisterStarMapFirstOpenWalks()
    {
        Automation.NamedWalks["star-map-first-open"] = StarMapFirstOpenAsync;
    }

    /// <summary>Proves a first opening of the Star Map shows each stand-in control's own state in one read: for every
    /// control it seeds the stand-in, opens the Map, checks what is shown against the reads the stand-in served, and
    /// finally checks the controls didn't all come back the same view.</summary>
    private static async Task StarMapFirstOpenAsync(Func<string, Task> shot)
    {
        // This throw comes before the try, so when no one is signed in the finally never re-seeds
        // the graph.
        var c = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = c.Session.Address.ToString();
        var seen = new Dictionary<Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control, Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Seen>();
        try
        {
            foreach (var control in Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Order)
            {
                var name = Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Name(control);

                // A Map still open from before is left first, so this opening is a fresh one.
                if (IxdaZo.Features.Insights.StarMapPage.Current is not null)
                {
                    // Opening another page is what closes the Map; the wait that follows holds
                    // until Current is null.
                    IxdaZo.Shell.Navigator.Open("usage", null);
                    await Until(() => IxdaZo.Features.Insights.StarMapPage.Current is null ? new object() : null, "Star Map to close", 15);
                }

                await StandInPost(url, "/__fixture/graph", Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Knobs(control));
                // The count is taken after seeding, so after minus before covers only reads made
                // by this opening. For example, before 4 and after 5 means one read was served.
                var before = Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Served(await StandIn(url, "/__fixture/state"));

                IxdaZo.Shell.Navigator.Open("star-map", null);
                var page = await Until(() =>
                {
                    var map = IxdaZo.Features.Insights.StarMapPage.Current;
                    // A page is accepted only once it is loaded and its phase word has left
                    // "loading".
                    return map is not null && map.IsLoaded && map.PhaseWord != "loading" ? map : null;
                }, "the " + name + " opening's first read", 20);

                // The loading element is skipped here. Only when the canvas shows with stars is
                // drawing and settling awaited; any other state goes straight on.
                if (Id(await Until(() => Taltedex.Core.Shell.StarMapFirstOpenWalkProof.StateIds.Select(id => Find(id)).FirstOrDefault(e => e is not null && Id(e) != "more.page.loading"), "the " + name + " opening's state on screen", 15)) == "starmap.canvas"
                    && page.ShownStars > 0)
                {
                    await Until(() => page.DrawnStars > 0 && page.MapSettled ? page : null, "the Map's stars", 15);
                }

                // Any late read still lands before the count is taken.
                await System.Threading.Tasks.Task.Delay(1500);
                var after = Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Served(await StandIn(url, "/__fixture/state"));

                // Every value read below comes from this page instance. A replacement page would
                // carry another opening's counts.
                if (IxdaZo.Features.Insights.StarMapPage.Current != page)
                {
                    throw new InvalidOperationException("the " + name + " opening's page was replaced");
                }

                // Unlike the wait above, this pick does not skip the loading element, so a page
                // that fell back to loading is seen as loading.
                var stateNow = Taltedex.Core.Shell.StarMapFirstOpenWalkProof.StateIds.Select(id => Find(id)).FirstOrDefault(e => e is not null);
                var lines = stateNow is null ? new List<string>() : Shown(stateNow).OfType<TextBlock>().Select(t => t.Text).Where(t => t.Length > 0).ToList();
                var subtitle = Find("starmap.subtitle") is Microsoft.UI.Xaml.Controls.TextBlock sub && !string.IsNullOrEmpty(sub.Text) ? sub.Text : null;
                var seenNow = new Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Seen(
                    page.PhaseWord,
                    stateNow is null ? null : Id(stateNow),
                    lines,
                    stateNow is not null && FindIn(stateNow, "more.page.retry") is not null,
                    Find("more.bot-picker") is not null,
                    subtitle,
                    page.ShownSkills,
                    page.ShownCards,
                    page.ShownStars,
                    page.ShownEdges,
                    page.DrawnStars,
                    page.DrawnEdges,
                    page.GraphReads,
                    page.Retries,
                    page.Profile);

                AppLog.Note("automation", $"walk star-map-first-open: {name}: {seenNow.Phase}, {seenNow.StateId ?? "no state"}, "
                    + $"\"{string.Join(" | ", lines.Take(3))}\", {seenNow.Skills} skills, {seenNow.Cards} cards, {seenNow.DrawnStars} stars and {seenNow.DrawnEdges} links drawn, "
                    + $"{seenNow.PageReads} read(s), stand-in served {after - before}");

                // Check gets both counts, so this control's expected reads are judged against the
                // test service's own tally.
                var failure = Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Check(control, seenNow, before, after);
                if (failure is not null)
                {
                    throw new InvalidOperationException(name + ": " + failure);
                }

                // A control is recorded only once its own check has passed, so Distinct sees only
                // views that passed.
                seen[control] = seenNow;
                switch (control)
                {
                    case Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control.Seeded:
                        // Seeded is the only control that takes two shots.
                        await shot("star-map-first-seeded");
                        await shot("star-map-first-open");
                        break;
                    case Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control.Error:
                        await shot("star-map-first-error");
                        break;
                    case Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control.Empty:
                        await shot("star-map-first-empty");
                        break;
                    case Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control.Unsupported:
                        await shot("star-map-first-unsupported");
                        break;
                    case Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control.Bare:
                        await shot("star-map-first-bare");
                        break;
                }
            }

            // Across the whole pass: the controls didn't come back the same view.
            var distinct = Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Distinct(seen);
            if (distinct is not null)
            {
                throw new InvalidOperationException(distinct);
            }

            AppLog.Note("automation", "walk star-map-first-open: seeded, error, empty and unavailable each showed their own state on a first opening");
        }
        finally
        {
            try
            {
                // The finally always seeds the Seeded graph again, so later walks start from it. A
                // failure here is only logged, because a throw from the finally would replace the
                // walk's own exception.
                await StandInPost(url, "/__fixture/graph", Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Knobs(Taltedex.Core.Shell.StarMapFirstOpenWalkProof.Control.Seeded));
            }
            catch (Exception ex)
            {
                AppLog.Note("automation", "walk star-map-first-open: couldn't seed the stand-in again: " + ex.Message);
            }
        }
    }

    /// <summary>Judges the Tasks page's view pills: each pill's own paint, exactly one picked pill, the picked and an
    /// unpicked pill inside the content viewport, and the page's pill mismatch control.</summary>
    private static List<string> PillFills(
        (string Name, DependencyObject? Root)[] roots, IReadOnlyDictionary<string, uint> named)
    {
        var failures = new List<string>();

        // Every pill from whichever root Tasks lives in.
        var pills = roots
            .SelectMany(r => Shown(r.Root))
            .OfType<ButtonBase>()
            .Where(p => Id(p).StartsWith("tasks.view.", StringComparison.Ordinal))
            .ToList();
        // Every checked toggle is counted, including one outside the viewport. pickedId is set
        // only for pills that are in view.
        var picked = 0;
        string? pickedId = null;
        string? unpickedId = null;
        foreach (var pill in pills)
        {
            var paint = PillPaint(pill, named, out var presenterMeasured);
            if (paint is not null)
            {
                failures.Add(paint);
            }

            if (pill is ToggleButton toggle)
            {
                if (toggle.IsChecked == true)
                {
                    picked++;
                }

                if (presenterMeasured is not null)
                {
                    var inView = InPillViewport(presenterMeasured);
                    if (inView is null)
                    {
                        failures.Add($"Tasks · {Id(toggle)}: couldn't resolve the scroll-content viewport up to the window root");
                        // A pill whose viewport can't be resolved adds a failure and is left out
                        // of both ids.
                        continue;
                    }

                    if (inView == false)
                    {
                        if (toggle.IsChecked == true)
                        {
                            failures.Add("Tasks · the picked pill is outside the viewport");
                        }

                        // An unpicked pill outside the viewport is not a failure by itself. The
                        // check below fails only when no unpicked pill is in view.
                        continue;
                    }

                    if (toggle.IsChecked == true)
                    {
                        pickedId = Id(toggle);
                    }
                    else if (toggle.IsChecked == false && unpickedId is null)
                    {
                        unpickedId = Id(toggle);
                    }
                }
            }
        }

        // Both zero and two or more checked pills fail.
        if (picked != 1)
        {
            failures.Add($"Tasks · {picked} picked pills shown (one is)");
        }

        if (unpickedId is null)
        {
            failures.Add("Tasks · no unpicked view pill in the viewport");
        }

        // The mismatch control is laid out inside the page's content, which must be a Panel.
        if ((roots.Select(r => r.Root).OfType<IxdaZo.Features.Tasks.TasksPage>().FirstOrDefault()?.Content) is not Panel contentHost)
        {
            failures.Add("Tasks · can't lay out the pill mismatch control");
        }
        else
        {
            var mismatch = PillMismatchControl(contentHost, named);
            if (mismatch is not null)
            {
                failures.Add(mismatch);
            }
        }

        AppLog.Note("automation",
            $"walk high-contrast: Tasks {pills.Count} pills judged, {picked} picked; in the content viewport: picked {pickedId ?? "none"}, unpicked {unpickedId ?? "none"}");
        return failures;
    }

    /// <summary>Judges one pill's rendered paint: the template ContentPresenter's background against its one visible label's
    /// foreground, and any coloured run inside that label, returning the first defect or nothing.</summary>
    /// <param name="measured">The template ContentPresenter found, or null.</param>
    private static string? PillPaint(
        ButtonBase pill, IReadOnlyDictionary<string, uint> named, out ContentPresenter? measured)
    {
        var label = "Tasks · " + Id(pill);
        // measured is set before any early return, so the caller gets the presenter even when its
        // paint fails.
        measured = PillPresenter(pill);
        if (measured is not { } presenter)
        {
            return label + ": couldn't resolve one visible template ContentPresenter after layout";
        }

        uint chip;
        if (OpaqueRgb(presenter.Background) is { } c0)
        {
            chip = c0;
        }
        else
        {
            return label + ": ContentPresenter.Background isn't an opaque solid colour";
        }

        // Take(2) is enough to tell one label from several. A label counts if it is the content
        // itself or a direct child of a Panel content.
        var texts = Shown(presenter).OfType<TextBlock>()
            .Where(t => HasPaintArea(t) && (t == presenter.Content
                || presenter.Content is Panel panel && VisualTreeHelper.GetParent(t) == panel))
            .Take(2).ToArray();
        uint words;
        if (texts is [{ } txt] && OpaqueRgb(txt.Foreground) is { } w0)
        {
            words = w0;
        }
        else
        {
            return label + ": couldn't resolve one visible label with an opaque foreground";
        }

        // Whether the pill is checked chooses which surface the pair is judged against.
        var pickedValue = pill is ToggleButton tb && tb.IsChecked == true;
        var surface = Taltedex.Core.Settings.ContrastTheme.PillSurface(pickedValue);
        // Any adjustment other than None counts as enforced for the label.
        var enforcedNow = txt.HighContrastAdjustment != Microsoft.UI.Xaml.ElementHighContrastAdjustment.None;
        if (Taltedex.Core.Settings.ContrastTheme.Judge(label, surface, chip, words, enforcedNow, named) is { } why)
        {
            return why;
        }

        // A coloured run inside the label carries its own pair.
        foreach (var run in txt.Inlines.OfType<Microsoft.UI.Xaml.Documents.Run>())
        {
            // A run counts as coloured when its Foreground is non-null or set locally. Any other
            // run keeps the label's pair already judged.
            if (run.Foreground is not null || run.ReadLocalValue(Microsoft.UI.Xaml.Documents.TextElement.ForegroundProperty)
                    != DependencyProperty.UnsetValue)
            {
                if (OpaqueRgb(run.Foreground) is not { } w1)
                {
                    return label + ": a text run has no opaque foreground";
                }

                if (Taltedex.Core.Settings.ContrastTheme.Judge(label + " (a text run)", surface, chip, w1,
                        enforcedNow, named) is { } why2)
                {
                    return why2;
                }
            }
        }

        AppLog.Note("automation", $"walk high-contrast: {label} ({surface}): presenter #{chip:X6}, words #{words:X6}");
        return null;
    }

    /// <summary>The template's own ContentPresenter: the one visible presenter named "ContentPresenter" whose visual parent
    /// is the pill itself, or nothing when there isn't exactly one.</summary>
    private static ContentPresenter? PillPresenter(ButtonBase pill)
    {
        // These calls make sure the template parts exist and ActualWidth and ActualHeight are
        // current before HasPaintArea reads them.
        pill.ApplyTemplate();
        pill.UpdateLayout();
        // Only a presenter whose visual parent is the pill counts, so presenters nested deeper in
        // the content are ignored. Two or more matches give null.
        return Shown(pill).OfType<ContentPresenter>()
            .Where(p => p.Name == "ContentPresenter" && VisualTreeHelper.GetParent(p) == pill && HasPaintArea(p))
            .Take(2).ToArray() is [{ } presenter] ? presenter : null;
    }

    /// <summary>Whether an element is in a window with a size, and it and every visual ancestor are visible and fully opaque.</summary>
    private static bool HasPaintArea(FrameworkElement element)
    {
        // Without a XamlRoot, the element is not in a window, and its size can't be trusted.
        if (element.XamlRoot is null || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return false;
        }

        for (DependencyObject? cur = element; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            // Any ancestor with opacity below 1 blends the colours, so the brush colours would not
            // match what is painted.
            if (cur is UIElement ui && (ui.Visibility != Visibility.Visible || ui.Opacity != 1))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether a pill's ContentPresenter lies inside the window content's bounds, or nothing when the presenter has
    /// no window content to measure against.</summary>
    private static bool? InPillViewport(ContentPresenter presenter)
    {
        // The result is null, not false, when there is no window content. The caller reports that
        // as its own failure.
        if ((presenter.XamlRoot?.Content as FrameworkElement) is not { } root)
        {
            return null;
        }

        // Bounds are mapped into the root's coordinates, so they can be compared with the root's
        // own size.
        System.Drawing.RectangleF Bounds(FrameworkElement element)
        {
            var r = element.TransformToVisual(root).TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
            return new System.Drawing.RectangleF((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
        }

        // The viewports on the way from the pill up to the window's root, nearest first: each
        // scroller's content viewport, the scroll viewer that frames it, then the root itself.
        IEnumerable<(Taltedex.Core.Shell.TaskPillViewportProof.Boundary, System.Drawing.RectangleF)> Viewports()
        {
            for (var cur = VisualTreeHelper.GetParent(presenter); cur is not null; cur = VisualTreeHelper.GetParent(cur))
            {
                if (ReferenceEquals(cur, root))
                {
                    yield return (Taltedex.Core.Shell.TaskPillViewportProof.Boundary.Root, Bounds(root));
                    yield break;
                }
                if (cur is ScrollContentPresenter content)
                    yield return (Taltedex.Core.Shell.TaskPillViewportProof.Boundary.ContentViewport, Bounds(content));
                else if (cur is ScrollViewer scroller)
                    yield return (Taltedex.Core.Shell.TaskPillViewportProof.Boundary.ScrollViewer, Bounds(scroller));
            }
        }

        return Taltedex.Core.Shell.TaskPillViewportProof.InView(Bounds(presenter), Viewports());
    }

    /// <summary>The #RRGGBB of an opaque solid brush, or nothing for any other brush or a translucent one.</summary>
    private static uint? OpaqueRgb(Microsoft.UI.Xaml.Media.Brush? brush) =>
        brush is Microsoft.UI.Xaml.Media.SolidColorBrush s && s.Color.A == 255 && brush.Opacity == 1 ? Rgb(s.Color) : null;
}
