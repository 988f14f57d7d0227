using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Taltedex.Core.Settings;
using Taltedex.Core.Voice;
using Taltedex.Core.Kanban;
using Taltedex.Core.Bots;
using Taltedex.Core.Models;
using Taltedex.Core.Shell;
using Taltedex.Core.Sessions;
using Taltedex.Core.Updates;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Windows.ApplicationModel.Activation;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using IxdaZo.Controls;
using IxdaZo.Features.Bots;
using IxdaZo.Features.Settings;
using IxdaZo.Features.Tasks;
using IxdaZo.Pages;
using IxdaZo.Services;
using IxdaZo.Shell;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.ViewManagement;
namespace IxdaZo.Services;

/// <summary>
/// Walks that check what the app LOOKS like rather than what it does: text cut short under the Windows text-size
/// preference, and the app's colours under the Windows high-contrast setting. Both only read the UISettings the app
/// already reads.
/// </summary>
internal static partial class ProofWalks
{
    /// <summary>
    /// THEME.md's proof rule: a control must be SEEN to fail to follow the app's contrast pair, not just handed the value.
    /// A ToggleButton configured with the proper fill whose presenter is then given a different one: the pill check has
    /// to report the fill actually painted, not the configured one.
    /// Returns null when the bug is caught.
    /// </summary>
    private static string? PillMismatchControl(Panel host, IReadOnlyDictionary<string, uint> named)
    {
        // This unpacks 0xRRGGBB into an opaque brush, and each byte cast keeps the low 8 bits:
        // 0x1A2B3C gives R 0x1A, G 0x2B, B 0x3C.
        SolidColorBrush BrushOf(uint rgb) => new(ColorHelper.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        var properFill = BrushOf(named["ButtonFace"]);
        uint proof = named["ButtonText"];
        var pill = new ToggleButton
        {
            Background = properFill,
            Foreground = BrushOf(proof),
            IsHitTestVisible = false, IsTabStop = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Content = new TextBlock { Text = "Test", Foreground = BrushOf(proof), HighContrastAdjustment = ElementHighContrastAdjustment.None },
        };
        AutomationProperties.SetAutomationId(pill, "contrast.mismatch");
        // The template's resource gets the same fill, so every configured source agrees and only
        // the presenter differs later.
        pill.Resources["ToggleButtonBackground"] = properFill;
        host.Children.Add(pill);
        try
        {
            // The first call proves the pill starts in the proper pair. It also finds the
            // presenter whose fill is then overridden.
            string? err = PillPaint(pill, named, out var presenter);
            if (err != null) return "Tasks · mismatch control didn't start in the expected pair: " + err;
            if (presenter == null) return "Tasks · mismatch control has no visible ContentPresenter";
            // XOR with 0xFFFFFF inverts every channel, so the fill differs from ButtonFace in all
            // three: 0x000000 becomes 0xFFFFFF, and 0x1A2B3C becomes 0xE5D4C3.
            uint mismatch = named["ButtonFace"] ^ 0xFFFFFF;
            presenter.Background = BrushOf(mismatch);
            // Only the presenter may change. The pill's Background and its ToggleButtonBackground
            // resource must still hold ButtonFace, or the control isn't testing a presenter-only
            // mismatch.
            if (OpaqueRgb(presenter.Background) != mismatch || OpaqueRgb(pill.Background) != named["ButtonFace"]
                || OpaqueRgb(pill.Resources["ToggleButtonBackground"] as Brush) != named["ButtonFace"])
                return "Tasks · couldn't induce a presenter-only fill mismatch";
            string? judged = ContrastTheme.Judge("Tasks · contrast.mismatch", ContrastTheme.Surface.Pill,
                mismatch, proof, false, named);
            string? painted = PillPaint(pill, named, out _);
            // A pass needs both results. The judge must reject the mismatched fill, and PillPaint
            // must return that same finding, which shows it read the presenter's painted fill. A
            // null from PillPaint means it went by the configured fill.
            if (judged != null && painted == judged)
            {
                AppLog.Note("automation", $"walk high-contrast: Tasks mismatch control rejected presenter "
                    + $"#{mismatch:X6} with configured #{Rgb(properFill.Color):X6}");
                return null;
            }

            return $"Tasks · mismatch control didn't report its painted fill #{mismatch:X6}: "
                + $"{painted ?? "accepted configured fill"}";
        }
        finally
        {
            // Removing the pill in finally keeps it out of the host even when a check throws.
            // UpdateLayout drops it from layout before the pages are walked.
            host.Children.Remove(pill);
            host.UpdateLayout();
        }
    }

    /// <summary>Registers the text-scale and high-contrast walks in Automation's named-walk table.</summary>
    private static void RegisterTextScaleWalks()
    {
        // The keys are the walk names Automation looks up.
        Automation.NamedWalks["text-scale"] = TextScaleAsync;
        Automation.NamedWalks["high-contrast"] = HighContrastAsync;
    }

    /// <summary>
    /// Text scale: the Windows text-size preference read, the three pages walked under it, and every text that gets
    /// cut short reported with whether the Mac cuts it too.
    /// </summary>
    private static async Task TextScaleAsync(Func<string, Task> shot)
    {
        double scale = new UISettings().TextScaleFactor;
        AppLog.Note("automation", $"walk text-scale: UISettings.TextScaleFactor {scale:0.##}");
        string? scaleError = TextScaleWalkProof.Scale(scale);
        if (scaleError != null) throw new InvalidOperationException(scaleError);

        var cut = new List<CutText>();
        var visited = await ThreePagesAsync("text-scale", TextScaleWalkProof.Shots, shot, (page, roots) =>
        {
            int before = cut.Count;
            foreach (var (area, root) in roots)
                foreach (var t in Shown(root).OfType<TextBlock>())
                {
                    // Only laid-out text that was actually trimmed counts. Zero width means it
                    // isn't shown.
                    if (!t.IsTextTrimmed || t.ActualWidth <= 0) continue;
                    // Text inside a message view is reported under "transcript", whatever page
                    // area it was found in.
                    var c = new CutText(InTranscript(t, root) ? "transcript" : area, KeyOf(t),
                        t.TextWrapping != TextWrapping.NoWrap, t.MaxLines, t.Text?.Length ?? 0);
                    cut.Add(c);
                    AppLog.Note("automation", $"walk text-scale: {page} cut short: {c.Area} · {c.Key} · "
                        + $"{(c.Wraps ? "wraps" : "one line")}{(c.MaxLines > 0 ? $", {c.MaxLines} lines at most" : "")} · "
                        + $"{c.Length} characters · {(TextScaleWalkProof.Judge(c) == null ? "the Mac cuts it too" : "the Mac wraps it")}");
                }
            AppLog.Note("automation", $"walk text-scale: {page} {cut.Count - before} cut short");
        });

        // The foot shot runs before the cut report can throw, so a failing run carries both errors
        // in one message.
        string? footError = await FootAtTextScaleAsync(shot);
        // The visited pages let the report name any page the walk didn't reach.
        string? report = TextScaleWalkProof.Report(cut, visited);
        if (report != null) throw new InvalidOperationException(footError == null ? report : report + "\n" + footError);
        // A foot finding still fails the run when nothing was cut short.
        if (footError != null) throw new InvalidOperationException(footError);
    }

    /// <summary>A shot at the narrowest open sidebar, taken under the text size in force, after which the kept width is
    /// restored, so the walk's exit state is the one it found.</summary>
    private static async Task<string?> FootAtTextScaleAsync(Func<string, Task> shot)
    {
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        var findings = new List<string>();
        // The gateway's name in the sidebar's foot, measured at this width: a misfit is a finding.
        void sidebar(string when)
        {
            var foot = new Gateway { shell = shell, findings = findings };
            CheckFootAtScale(when, ref foot);
        }
        sidebar("at the kept width");
        // The 200 width is for the walk only. Null in finally restores the kept width even if the
        // shot throws.
        shell.ShowOpenWidthForWalk(200);
        try
        {
            // This gives the sidebar time to lay out at the new width before it's described and
            // shot.
            await Task.Delay(800);
            sidebar("at the narrowest open sidebar (200)");
            await shot("text-scale-foot");
        }
        finally
        {
            shell.ShowOpenWidthForWalk(null);
        }
        return findings.Count == 0 ? null : string.Join("\n", findings);
    }

    /// <summary>High contrast: the Windows switch read, the app's theme brushes checked against the system colours,
    /// and the app's own UI walked under it.</summary>
    private static async Task HighContrastAsync(Func<string, Task> shot)
    {
        bool high = ThemeService.SystemHighContrast;
        AppLog.Note("automation", $"walk high-contrast: SPI_GETHIGHCONTRAST {high}");
        // The walk refuses to run in a contrast state the proof rejects, before any brush or page
        // is checked.
        string? baseline = HighContrastWalkProof.On(high);
        if (baseline != null) throw new InvalidOperationException(baseline);

        var system = new UISettings();
        // A set, so system colours that share a value collapse to one. Text ink is judged only
        // against these.
        var colours = Enum.GetValues<UIElementType>().Where(e => HighContrastWalkProof.SystemColours.Contains(e.ToString())).Select(e => Rgb(system.UIElementColor(e))).ToHashSet();
        AppLog.Note("automation", "walk high-contrast: the theme's colours " + string.Join(" ", colours.Select(c => $"#{c:X6}")));
        var inks = new List<string>();

        // each resource the HighContrast theme dictionary assigns, checked against the system colour it should carry
        var brushes = new List<string>();
        var kept = Microsoft.UI.Xaml.Application.Current.Resources;
        // Without a HighContrast dictionary, every palette key is reported as missing rather than
        // skipped.
        var hcTheme = kept.ThemeDictionaries.TryGetValue("HighContrast", out var themed) ? themed as ResourceDictionary : null;
        foreach (var (key, colour) in HighContrastWalkProof.Palette)
        {
            uint expected = Rgb(system.UIElementColor(Enum.Parse<UIElementType>(colour)));
            if (hcTheme == null || !hcTheme.TryGetValue(key, out var entry)) { brushes.Add($"{key} isn't in the HighContrast dictionary"); continue; }
            // Only a SolidColorBrush of exactly the system colour passes. Any other brush type
            // fails.
            if (entry is not SolidColorBrush b || Rgb(b.Color) != expected) brushes.Add($"{key} isn't {colour} (#{expected:X6}) there");
            // the lookup itself has to succeed
            try { _ = kept[key]; } catch (Exception e) { brushes.Add($"{key} can't be looked up: {e.GetType().Name}"); }
        }
        foreach (var f in brushes) AppLog.Note("automation", "walk high-contrast: " + f);
        // Brush failures stop the walk before any page is navigated.
        if (brushes.Count > 0) throw new InvalidOperationException(
            $"{brushes.Count} of the app's brushes don't follow the contrast theme:\n" + string.Join("\n", brushes));

        // This is keyed by the element type's name, the form the contrast judge reads its pair
        // from.
        var named = Enum.GetValues<UIElementType>().Where(e => HighContrastWalkProof.SystemColours.Contains(e.ToString())).ToDictionary(e => e.ToString(), e => Rgb(system.UIElementColor(e)));
        var fills = new List<string>();
        var visited = await ThreePagesAsync("high-contrast", HighContrastWalkProof.Shots, shot, (page, roots) =>
        {
            // every user bubble's own pair; no bubble shown is a finding, not a pass
            if (page == "Chats") fills.AddRange(UserBubbleFills(roots, named));
            // Pill fills exist only on Tasks.
            if (page == "Tasks") fills.AddRange(PillFills(roots, named));
            int foundAt = inks.Count;
            foreach (var (area, root) in roots)
                foreach (var t in Shown(root).OfType<TextBlock>())
                {
                    // Collapsed or blank text has no ink to judge.
                    if (t.ActualWidth <= 0 || string.IsNullOrWhiteSpace(t.Text)) continue;
                    if (t.Foreground is SolidColorBrush own)
                    {
                        string? f = HighContrastWalkProof.Ink(page, KeyOf(t), Rgb(own.Color), colours);
                        if (f != null) inks.Add(f);
                    }
                    // a run's own foreground wins over the block's: judged wherever the run holds one
                    foreach (var run in t.Inlines.OfType<Run>())
                        if (run.ReadLocalValue(TextElement.ForegroundProperty) != DependencyProperty.UnsetValue
                            && run.Foreground is SolidColorBrush ro)
                        {
                            string? f = HighContrastWalkProof.Ink(page, KeyOf(t) + " (a run)", Rgb(ro.Color), colours);
                            if (f != null) inks.Add(f);
                        }
                }
            AppLog.Note("automation", $"walk high-contrast: {page} {inks.Count - foundAt} in a colour of their own");
        });
        // Ink findings are only logged. Distinct keeps repeated labels, such as one per list row,
        // from flooding the log.
        foreach (string f in inks.Distinct()) AppLog.Note("automation", "walk high-contrast: open gap: " + f);
        foreach (string f in fills) AppLog.Note("automation", "walk high-contrast: " + f);
        // Fills, unlike inks, fail the run.
        if (fills.Count > 0) throw new InvalidOperationException(
            $"{fills.Count} fill{(fills.Count == 1 ? "" : "s")} with words not in the contrast theme's pair:\n" + string.Join("\n", fills));

        // Only the pages visited are checked here. Every other finding has already been raised.
        string? error = HighContrastWalkProof.Report(Array.Empty<string>(), visited);
        if (error != null) throw new InvalidOperationException(error);
    }

    /// <summary>
    /// The host page's user bubble pairs: each BUBBLE judged by its own <see cref="ContrastTheme.Surface.UserBubble"/>
    /// state, bounded by the high-contrast adjustment the TEXT actually holds.
    /// Found absent is a recorded failure, not a vacuous pass.
    /// </summary>
    private static List<string> UserBubbleFills((string area, DependencyObject root)[] roots, IReadOnlyDictionary<string, uint> named)
    {
        var fails = new List<string>();
        var bubbles = roots.SelectMany(r => Shown(r.root)).OfType<Border>()
            .Where(b => b.Name == "chat.user.bubble" && b.ActualWidth > 0).ToList();
        // An empty page is a finding, so a chat with no bubble of yours can't pass by default.
        if (bubbles.Count == 0) return ["Chats · no bubble of yours shown"];
        foreach (var b in bubbles)
        {
            if (b.Child is not TextBlock t || t.Foreground is not SolidColorBrush words || b.Background is not SolidColorBrush paper)
            { fails.Add("Chats · your bubble isn't a solid fill under words"); continue; }
            string? f = ContrastTheme.Judge("Chats · your bubble", ContrastTheme.Surface.UserBubble,
                Rgb(paper.Color), Rgb(words.Color), t.HighContrastAdjustment != ElementHighContrastAdjustment.None, named);
            if (f != null) fails.Add(f);
        }
        AppLog.Note("automation", $"walk high-contrast: Chats {bubbles.Count} bubble(s) of yours judged");
        return fails;
    }

    /// <summary>The three pages' shared preface and tail: the first bot's chat first, TasksPage second, Settings third.
    /// Navigates the primary window, waits for each page its renders depend on, judges what the caller reads off
    /// it, calls the caller's screenshotter once a page is in its render state, and closes the Settings window again.
    /// Returns the pages visited, for the missing-page report.</summary>
    private static async Task<List<string>> ThreePagesAsync(string walk, string[] shots,
        Func<string, Task> shot, Action<string, (string area, DependencyObject root)[]> judge)
    {
        // The roster and chat need a signed-in client.
        if (AppState.Client == null) throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        var visited = new List<string>();

        // Chats first: a live transcript of the account's first bot.
        var lists = await Until(() => { var l = ListsHub.Current; return l != null && l.Bots.HasRoster && l.Bots.Layout.Flat.Any() ? l : null; }, "the roster", 30);
        string bot = lists.Bots.Layout.Flat.First().Id;
        Navigator.Go(new BotChatDestination((lists.Bots.Bot(bot) ?? throw new InvalidOperationException("no bot " + bot)).Model));
        var chat = await Until(() => { var c = ChatPage.Current; return c is { IsLoaded: true } && FindIn(c, "chat.composer") != null ? c : null; }, bot + "'s chat with its composer", 20);
        var transcript = (ListView)Need(chat, "chat.transcript");
        // After up to 10 seconds with no rows, the walk continues on an empty transcript.
        var wait = DateTime.UtcNow.AddSeconds(10);
        while (transcript.Items.Count == 0 && DateTime.UtcNow < wait) await Task.Delay(200);
        // Rows that just arrived still need time to render before they're judged.
        await Task.Delay(1000);
        var sidebar = shell.FindName("SidebarPane") as DependencyObject ?? throw new InvalidOperationException("the sidebar isn't showing");
        AppLog.Note("automation", $"walk {walk}: {bot}'s chat shows {transcript.Items.Count} rows");
        // the sidebar and the chat page judged together
        judge("Chats", [("sidebar", sidebar), ("chat", chat)]);
        visited.Add("Chats");
        await shot(shots[0]);

        // Only the text-scale walk needs the large-text check on the live chat.
        if (walk == "text-scale") await LargeTextFindAsync(chat, transcript, shot);

        // Tasks in the main window
        Navigator.Open("tasks");
        // Navigation is confirmed in order: the primary pane on "tasks", then its title, then the
        // page itself.
        await Until(() => { var f = shell.WalkState(); return f != null && f.Pane == OpenPane.Place && f.PlaceId == "tasks" ? f : null; }, "Tasks in the main window", 20);
        await Until(() => Find(PageBar.TitleId("tasks")), "Tasks' title", 20);
        var tasks = await Until(() => Shown(Root).OfType<TasksPage>().FirstOrDefault(), "the Tasks page", 20);
        await Task.Delay(1500);
        judge("Tasks", [("tasks", tasks)]);
        visited.Add("Tasks");
        await shot(shots[1]);

        // Settings in its own window
        IxdaZo.Shell.SettingsWindows.Show();
        var window = await Until(() => IxdaZo.Features.Settings.SettingsWindow.Showing, "the Settings window", 15);
        await Until(() => window.Page is { IsLoaded: true } ? window.Page : null, "Settings in its window", 15);
        await Until(() => FindIn(window.Content, "settings.search"), "Search Settings in the window", 15);
        await Task.Delay(1000);
        judge("Settings", [("settings", window.Content)]);
        visited.Add("Settings");
        // The Settings window is shot from its own pixels, not the main window's.
        await ShotOfAsync(window, () => shot(shots[2]));       // the Settings window's own pixels

        window.Close();
        // Waiting for no open Settings windows leaves the walk's exit state as it was found. Shell
        // is returned only as a non-null marker.
        await Until(() => IxdaZo.Features.Settings.SettingsWindow.OpenCount == 0 ? shell : null, "the Settings window to close", 15);
        return visited;
    }

    /// <summary>Whether a text sits inside a chat message's own view, below the root it was found from.</summary>
    private static bool InTranscript(DependencyObject t, DependencyObject root)
    {
        // The search stops at the root, so a message view above it doesn't count.
        for (var p = VisualTreeHelper.GetParent(t); p != null && p != root; p = VisualTreeHelper.GetParent(p))
            if (p is MessageView) return true;
        return false;
    }

    /// <summary>A label for a place in the walk's report: the nearest Name or AutomationId up the tree. A text block
    /// under neither comes out empty.</summary>
    private static string KeyOf(DependencyObject t)
    {
        // The search starts at the element itself, and on each element a Name wins over an
        // AutomationId.
        for (var p = t; p != null; p = VisualTreeHelper.GetParent(p))
        {
            if (p is FrameworkElement fe && fe.Name is { Length: > 0 } named) return fe.Name;
            if (AutomationProperties.GetAutomationId(p) is { Length: > 0 } id) return id;
        }
        return "";
    }

    /// <summary>A colour's 0xRRGGBB. Win32's packed COLORREF is R in the LOW byte; nothing here wants that.</summary>
    private static uint Rgb(Windows.UI.Color c) => (uint)c.R << 16 | (uint)c.G << 8 | c.B;
    private static void RegisterThinkingWalks()
    {
        Automation.NamedWalks["chat-thinking"] = ThinkingAsync;
    }
}
