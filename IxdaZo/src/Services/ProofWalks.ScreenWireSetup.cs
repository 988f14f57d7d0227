/*
 * Automated proof walks for the Screen feature, a page bar check and a Sessions layout check, with
 * Register methods adding some of them to Automation.NamedWalks by name. The two Screen walks
 * follow one pattern: set the fixture's screen phase over HTTP, open the Screen for otto, wait
 * with Until for a page state, and pass that state to a WalkProof method that returns null when
 * satisfied or a message that is thrown. Screenshots go through the shot callback. Both Screen
 * walks reset the fixture to the setup phase in a finally block that only logs a failed reset.
 * UntilWire and ButtonInViewAsync are the polling helpers they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Screen;
using Taltedex.Core.Shell;
using IxdaZo.Features.Composer;
using IxdaZo.Features.Screen;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

internal static partial class ProofWalks
{
    /// <summary>
    /// The Screen's wire walk, walk <c>bot-screen-wire</c>: the setup card, the Enable
    /// Control note and its sheet, the live picture fitted and zoomed, Take Control, and
    /// a tap and a key that reach the stand-in.
    /// </summary>
    private static async Task BotScreenWireAsync(Func<string, Task> shot)
    {
        // A signed-in client is required because the session address is the base URL for every
        // fixture call below.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // The fixture starts in the setup phase so the Screen first shows its setup card. Later
        // steps move it to mac and then ready.
        await ScreenPhaseAsync(url, "setup");
        // Declared outside the try so the finally block can close whatever window was reached,
        // even when a later step throws.
        ScreenWindow? window = null;
        try
        {
            // Open returns null when the Screen can't open, which is turned straight into a
            // failure rather than waited on.
            var page = ScreenFeature.Open("otto", "Otto")
                ?? throw new InvalidOperationException(
                    "the Screen didn't open (no account service, or another one is open)");
            window = ScreenWindow.Showing ?? throw new InvalidOperationException("no Screen window");
            var viewer = page.Viewer;

            // The setup card.
            var cardState = await Until(
                () => page.Last is { FallbackShown: true } s && page.Fallback is not null ? s : null,
                "the setup card", 20);
            // Each WalkProof check returns null when the state passes and a readable complaint
            // otherwise. The complaint becomes the walk's exception message.
            if (ScreenWireWalkProof.SetupCard(cardState) is { } setupCard)
            {
                throw new InvalidOperationException(setupCard);
            }
            // The state can report the fallback as shown while the card itself is collapsed, so
            // its Visibility is checked directly as well.
            if (page.Fallback!.Card.Visibility != Visibility.Visible)
            {
                throw new InvalidOperationException("setup: the card is hidden");
            }
            // The button is found by automation id inside the window's content, not through the
            // page object.
            var primary = FindIn(window.Content!, "screen.setup.primary")
                ?? throw new InvalidOperationException("setup: Set Up with Taltedex isn't showing");
            // The walk waits until the button lies inside the window's client area before the
            // screenshot, so the picture shows it.
            await ButtonInViewAsync(window, primary, page.Fallback);
            // A short pause before the screenshot, after the button is confirmed in view.
            await Task.Delay(600);
            await ShotOfAsync(window, () => shot("bot-screen-setup-card"));
            // Moving the fixture to the next phase is what makes the Enable Control note appear
            // next.
            await ScreenPhaseAsync(url, "mac");

            // Enable Control: its note, then its sheet.
            var noted = await Until(
                () => page.Last is { } s && s.Notes is { EnableControl: true } && page.Stage.HasPicture ? s : null,
                "the Enable Control note", 30);
            // The note is only accepted once the stage also has a picture, so the check sees both
            // together.
            if (ScreenWireWalkProof.ControlNote(noted) is { } note)
            {
                throw new InvalidOperationException(note);
            }
            // Calling EnableControl directly stands in for pressing the note. The walk then waits
            // for the sheet to be open with a card built.
            viewer.EnableControl();
            await Until(
                () => ScreenSetupSheet.IsOpen && ScreenSetupSheet.Card is not null ? ScreenSetupSheet.Card : null,
                "the Screen Control sheet", 15);
            await Task.Delay(500);
            await ShotOfAsync(window, () => shot("bot-screen-control-sheet"));
            // The sheet is closed, and the walk waits for that, before the ready phase, so the
            // next wait isn't satisfied by a state under the sheet.
            ScreenSetupSheet.CloseOpen();
            await Until(() => ScreenSetupSheet.IsOpen ? null : page, "the sheet closed", 15);

            // The live stream: the fixture's stand-in picture, fitted.
            await ScreenPhaseAsync(url, "ready");
            // Ready is reached when Take Control is enabled, the panel is hidden and a picture is
            // present. The matching state is kept in live.
            var live = await Until(
                () => page.Last is { } s && s.Bar is { TakeEnabled: true } && s.Panel is { Hidden: true } && page.Stage.HasPicture
                    ? s
                    : null,
                "Take Control enabled", 30);
            // Fit is requested explicitly, and then given half a second before the geometry is
            // read.
            viewer.Fit();
            await Task.Delay(500);
            // page.Last is preferred because it is newer than live. live is used only if no later
            // state was recorded.
            if (ScreenWireWalkProof.Fitted(
                    page.Last ?? live,
                    page.Stage.HasPicture,
                    viewer.Stage.Framebuffer,
                    viewer.Stage.View,
                    viewer.Stage.Drawn,
                    viewer.Stage.Size) is { } fitted)
            {
                throw new InvalidOperationException(fitted);
            }

            // A pixel of the picture the pipe delivered.
            var (sampleX, sampleY) = (320, 240);
            // A null pixel means nothing was drawn at that point. The value is then checked by the
            // proof against the sample coordinates.
            var pixel = page.Stage.PixelAt(sampleX, sampleY)
                ?? throw new InvalidOperationException("viewer: the page drew no picture");
            if (ScreenWireWalkProof.PixelAt(pixel, sampleX, sampleY) is { } red)
            {
                throw new InvalidOperationException(red);
            }
            AppLog.Note(
                "automation",
                $"walk bot-screen-wire: live {page.Stage.Size.Item1}×{page.Stage.Size.Item2}, "
                + viewer.DebugSummary(false, 0));
            await ShotOfAsync(window, () => shot("bot-screen-viewer"));

            // A zoom, then back to Fit.
            page.ZoomStage(2);
            // The zoom was requested at 2, but anything above 1.5 counts. Bar.Fit must also be
            // true in the same state.
            await Until(
                () => viewer.Stage.View.Zoom > 1.5 && page.Last is { Bar.Fit: true } v ? v : null,
                "the zoomed view", 15);
            await Task.Delay(500);
            // The zoomed geometry (view, drawn rect and size) is checked once, after a settling
            // pause.
            if (ScreenWireWalkProof.Zoomed(page.Last, viewer.Stage.View, viewer.Stage.Drawn, viewer.Stage.Size) is { } zoomed)
            {
                throw new InvalidOperationException(zoomed);
            }
            await ShotOfAsync(window, () => shot("bot-screen-zoomed"));
            // The walk returns to Fit and waits until the zoom is within 0.001 of 1, so the tap
            // below lands on a fitted picture.
            page.FitStage();
            await Until(
                () => Math.Abs(viewer.Stage.View.Zoom - 1) < 0.001 ? page : null,
                "back to Fit", 15);

            // Take Control, then a tap and a key on the wire.
            var mark = ScreenWireWalkProof.Inputs(await StandIn(url, "/__fixture/screen"));
            // The fixture record is read before Take into mark. The Tap and Key checks later
            // compare the fixture's record against this earlier snapshot.
            viewer.Take();
            // Control counts as taken only when the state shows StageControl and the bar offers
            // Give.
            if (ScreenWireWalkProof.TakeOver(await Until(
                    () => page.Last is { StageControl: true, Bar.Give: true } s ? s : null,
                    "control taken", 20)) is { } taken)
            {
                throw new InvalidOperationException(taken);
            }
            // A second fixture read after Take is checked on its own by Lease. A non-null result
            // fails the walk.
            var script = ScreenWireWalkProof.Lease(await StandIn(url, "/__fixture/screen"));
            if (script is not null)
            {
                throw new InvalidOperationException(script);
            }
            await Task.Delay(500);
            await ShotOfAsync(window, () => shot("bot-screen-take-over"));

            // A tap in the middle of the picture.
            var input = new ScreenStageInput(viewer.Stage);
            // Drawn is the rectangle the picture occupies on the stage. Its centre is the tap
            // point.
            var rect = viewer.Stage.Drawn;
            // For example, a Drawn rect at X 100, Y 50, 800 wide and 600 high gives the spot (500,
            // 350).
            var spot = new ScreenPoint(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            // PointerPixel is read here, before the press, and its coordinates are what the Tap
            // check later expects on the wire.
            var pointer = viewer.Stage.PointerPixel;
            var (px, py) = pointer;
            var press = new ScreenPointerArgs(91, 0, spot, false, false, false, false, 0, false, false, false);
            // Pressed reports whether the stage accepted the touch. Released is only sent after an
            // accepted press, using the same arguments.
            if (!input.Pressed(press))
            {
                throw new InvalidOperationException("tap: the stage didn't take the touch");
            }
            input.Released(press);
            // The tap is confirmed by polling the fixture record rather than trusting the local
            // input path.
            await UntilWire(url, s => ScreenWireWalkProof.Tap(s, mark, px, py), "the tap on the wire");

            // A key: a character typed into the stage.
            var focused = viewer.KeyInput.Focused;
            AppLog.Note(
                "automation",
                $"walk bot-screen-wire: key field focused by Take Control: {(focused ? "yes" : "no, focused by the walk")}");
            // If Take Control left the key field unfocused, the walk focuses it itself and logs
            // which case happened, so the character below is delivered.
            if (!focused)
            {
                viewer.KeyInput.FocusChanged(true);
            }
            // The character 'h' has code point 0x68, which is the value the Key check looks for on
            // the wire.
            viewer.KeyInput.CharacterReceived('h', ScreenKeyInput.Mods(false, false, false, false, false));
            await UntilWire(url, s => ScreenWireWalkProof.Key(s, mark, 0x68), "the key on the wire");
            AppLog.Note(
                "automation",
                $"walk bot-screen-wire: tap at {px},{py} and key {0x68u:x} reached the stand-in");
            await ShotOfAsync(window, () => shot("bot-screen-wire"));
        }
        finally
        {
            // Closing first and pausing briefly comes before the fixture is reset to setup.
            window?.Close();
            await Task.Delay(300);
            try
            {
                // A reset failure is caught and logged so that it can't replace an exception
                // already thrown by the walk.
                await ScreenPhaseAsync(url, "setup");
            }
            catch (Exception cause)
            {
                AppLog.Note("automation", $"walk bot-screen-wire: reset failed ({cause.GetType().Name})");
            }
        }
    }

    /// <summary>
    /// Polls the stand-in's side of the pipe until the walk's check has nothing to
    /// complain about, or times out.
    /// </summary>
    private static async Task UntilWire(
        string url,
        Func<JsonNode?, string?> check,
        string what)
    {
        // UntilWire uses a fixed 15-second deadline and polls every 250 ms.
        var until = DateTime.UtcNow.AddSeconds(15);
        string? last;
        // A do-while runs the check at least once, even if the deadline were already past.
        do
        {
            // Each pass fetches a fresh copy of the fixture's screen record. A null from the check
            // means it is satisfied and the method returns.
            last = check(await StandIn(url, "/__fixture/screen"));
            if (last is null)
            {
                return;
            }
            await Task.Delay(250);
        }
        while (DateTime.UtcNow < until);
        // On timeout the last complaint is reported, prefixed by what was awaited, for example
        // "the tap on the wire: …".
        throw new InvalidOperationException($"{what}: {last}");
    }

    private static void RegisterScreenSetupWalks()
    {
        // The name maps to the delegate, so the walk can be run by its string id.
        Automation.NamedWalks["bot-screen-setup-send"] = BotScreenSetupSendAsync;
    }

    /// <summary>
    /// Walk <c>bot-screen-setup-send</c>: Set Up with Taltedex on the setup card closes
    /// the Screen, opens otto's chat, and sends the setup request to the stand-in.
    /// </summary>
    private static async Task BotScreenSetupSendAsync(Func<string, Task> shot)
    {
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var url = client.Session.Address.ToString();
        // The roster is checked through the profiles.list RPC, with a 15-second timeout, before
        // any fixture phase is touched. A complaint stops the walk.
        var roster = ScreenSetupWalkProof.Roster(
            await client.Rpc.RequestAsync("profiles.list", new JsonObject(), TimeSpan.FromSeconds(15), CancellationToken.None));
        if (roster is not null)
        {
            throw new InvalidOperationException(roster);
        }
        await ScreenPhaseAsync(url, "setup");
        ScreenWindow? window = null;
        try
        {
            var page = ScreenFeature.Open("otto", "Otto")
                ?? throw new InvalidOperationException(
                    "the Screen didn't open (no account service, or another one is open)");
            window = ScreenWindow.Showing ?? throw new InvalidOperationException("no Screen window");

            // The setup card, and how it looks.
            var cardState = await Until(
                () => page.Last is { FallbackShown: true } s && page.Fallback is not null ? s : null,
                "the setup card", 20);
            if (ScreenWireWalkProof.SetupCard(cardState) is { } setupCard)
            {
                throw new InvalidOperationException(setupCard);
            }
            // The card is kept in a local because it is checked for visibility and then for its
            // look.
            var card = page.Fallback!.Card;
            if (card.Visibility != Visibility.Visible)
            {
                throw new InvalidOperationException("setup: the card is hidden");
            }
            // The card's look is validated separately from the shown state checked above.
            if (ScreenSetupWalkProof.Card(card.State.Look) is { } look)
            {
                throw new InvalidOperationException(look);
            }
            var button = FindIn(window.Content!, "screen.setup.primary")
                ?? throw new InvalidOperationException("setup: Set Up with Taltedex isn't showing");
            await ButtonInViewAsync(window, button, page.Fallback);

            // The plan the stand-in answers with, then the press.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                (await http.PostAsync(
                    url.TrimEnd('/') + "/__fixture/plan",
                    new StringContent(ScreenSetupWalkProof.PlanBody(), Encoding.UTF8, "application/json")))
                    .EnsureSuccessStatusCode();
            }
            // The chat snapshot is taken after the fixture has its plan and before the press. The
            // Sent check later compares against this mark.
            var mark = ScreenSetupWalkProof.Chat(await StandIn(url, "/__fixture/screen"));
            // Invoking the button is the action under test. Everything after waits for its
            // effects.
            Invoke(button);
            AppLog.Note("automation", "walk bot-screen-setup-send: Set Up with Taltedex invoked");

            // The Screen closes, and otto's chat opens.
            await Until(
                () => ScreenWindow.Showing is null && ScreenViewerController.Current is null ? page : null,
                "the Screen closed", 15);
            // The window has closed itself, so clearing the local keeps the finally block from
            // closing it again.
            window = null;
            // The closed state is re-checked right away through the proof, so a failure carries
            // its wording.
            if (ScreenSetupWalkProof.Closed(ScreenWindow.Showing is not null, ScreenViewerController.Current is not null) is { } closed)
            {
                throw new InvalidOperationException(closed);
            }
            // The chat must be attached to a XamlRoot and have a composer whose session profile is
            // otto. The composer is kept for the checks below.
            var composer = await Until(
                () => ChatPage.Current is { XamlRoot: not null } chat
                    && ComposerController.For(chat) is { } c
                    && c.Composer.Session.Profile == "otto"
                        ? c
                        : null,
                "otto's chat", 20);
            // The shell's key state supplies the open pane and profile, which are compared with
            // the composer's profile.
            var keys = ShellPage.Current?.KeyState() ?? throw new InvalidOperationException("the shell isn't showing");
            if (ScreenSetupWalkProof.ChatOpen(keys.Pane, keys.Profile, composer.Composer.Session.Profile) is { } open)
            {
                throw new InvalidOperationException(open);
            }

            // The request on the wire, its bubble, and the reply.
            await UntilWire(url, record => ScreenSetupWalkProof.Sent(record, mark), "the setup on the wire");
            var session = composer.Composer.Session;
            await Until(
                () => ScreenSetupWalkProof.Bubble(session.Messages) is null ? session : null,
                "the request's bubble", 15);
            AppLog.Note(
                "automation",
                "walk bot-screen-setup-send: file.attach then prompt.submit reached the stand-in from otto's chat");
            await Task.Delay(400);
            await shot("bot-screen-setup-sent");
            // The reply counts once the session is no longer busy and the messages show a reply.
            // The final screenshot is taken after that.
            await Until(
                () => !session.Busy && ScreenSetupWalkProof.Replied(session.Messages) ? session : null,
                "the stand-in's reply", 20);
            await Task.Delay(400);
            await shot("bot-screen-setup-send");
        }
        finally
        {
            // window is null here when the Screen closed itself, so Close runs only if the walk
            // failed earlier.
            window?.Close();
            await Task.Delay(300);
            try
            {
                await ScreenPhaseAsync(url, "setup");
            }
            catch (Exception cause)
            {
                AppLog.Note("automation", $"walk bot-screen-setup-send: reset failed ({cause.GetType().Name})");
            }
        }
    }

    /// <summary>Waits until the setup button sits inside the Screen window's client area.</summary>
    private static async Task ButtonInViewAsync(ScreenWindow window, FrameworkElement button, LatestScreenshotsView fallback)
    {
        // The deadline is 10 seconds, with the position re-checked every 100 ms.
        var until = DateTime.UtcNow.AddSeconds(10);
        string? problem;
        // The problem is evaluated before the deadline test, so problem always holds the latest
        // result when the loop ends.
        while ((problem = ButtonInView(window, button, fallback)) is not null && DateTime.UtcNow < until)
        {
            await Task.Delay(100);
        }
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }
        AppLog.Note("automation", "walk: Set Up with Taltedex is inside the Screen window's client area");
    }

    private static string? ButtonInView(ScreenWindow window, FrameworkElement button, LatestScreenshotsView fallback)
    {
        // A content width of zero or less means the window hasn't been laid out, so bounds would
        // be meaningless.
        if (window.Content is not FrameworkElement content || content.ActualWidth <= 0)
        {
            return "layout: the Screen's window has no content";
        }
        // The button's own rectangle is mapped into the window content's coordinates, the same
        // space as the viewport below.
        var bounds = button.TransformToVisual(window.Content)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, button.ActualWidth, button.ActualHeight));
        // The fallback's Page scroller supplies the visible viewport. Its size comes from
        // ViewportWidth and ViewportHeight rather than ActualWidth.
        var scroller = fallback.Page;
        var viewport = scroller.TransformToVisual(window.Content)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, scroller.ViewportWidth, scroller.ViewportHeight));
        // InView gets the button bounds, the content size and the viewport, and returns null when
        // the button sits inside them.
        return ScreenSetupWalkProof.InView(
            new ScreenRect(bounds.X, bounds.Y, bounds.Width, bounds.Height),
            new ScreenSize(content.ActualWidth, content.ActualHeight),
            new ScreenRect(viewport.X, viewport.Y, viewport.Width, viewport.Height));
    }

    // ------------------------------------------------------------------
    // Selection that says what's selected, and the pages' own ways
    // ------------------------------------------------------------------

    private static void RegisterSelectionAndBarsWalks()
    {
        Automation.NamedWalks["selection-and-bars"] = RunBars;
    }

    /// <summary>
    /// Opens a page and checks its title and its bar: the items in the order they're
    /// laid out, against the expected ones.
    /// </summary>
    private static async Task BarAsync(string page, string name, IReadOnlyList<string> expected, bool desktop)
    {
        // The title is found by its PageBar id once the page opens, with a 20-second wait.
        Navigator.Open(page, null);
        var title = await Until(() => Find(PageBar.TitleId(page)) as TextBlock, name + "' title", 20);
        // The wait lasts until every expected id resolves to an element. A partial set keeps
        // waiting.
        var items = await Until(
            () =>
            {
                // found keeps the order of expected, which is what lets Zip below pair each id
                // with its own element.
                var found = expected.Select(id => Find(id)).ToList();
                return found.All(f => f is not null) ? found : null;
            },
            name + "' bar items", 20);
        // A short pause before measuring positions.
        await Task.Delay(300);
        var root = Root;
        // Each item's left edge is mapped into root coordinates. Sorting by that X gives the
        // laid-out left-to-right order of ids.
        var order = expected
            .Zip(items, (id, item) => (Id: id, X: item.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0)).X))
            .OrderBy(p => p.X)
            .Select(p => p.Id)
            .ToList();
        // The proof gets the title's size and weight along with both orders, and returns a message
        // on any mismatch.
        var message = SelectionAndBarsWalkProof.Bar(name, title.FontSize, title.FontWeight.Weight, order, expected, desktop);
        if (message != null)
        {
            throw new InvalidOperationException(message);
        }

        AppLog.Note("automation", $"walk selection-and-bars: {name}' bar {title.FontSize} pt, {string.Join(" · ", order)}");
    }

    // ------------------------------------------------------------------
    // Sessions' Working chip, whole at the 360 minimum
    // ------------------------------------------------------------------

    private static void RegisterSessionsHeaderWalks()
    {
        Automation.NamedWalks["sessions-working-chip"] = SessionsWorkingChipAsync;
    }

    /// <summary>
    /// Walk <c>sessions-working-chip</c>: with one session working at the stand-in, the
    /// Sessions list's Working count stays whole at 360, and at the list's minimum
    /// width the row gives up its widest drawing.
    /// </summary>
    private static async Task SessionsWorkingChipAsync(Func<string, Task> shot)
    {
        // Both a signed-in client and the shell are required before the fixture is changed.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var shell = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        var url = client.Session.Address.ToString();

        // The roster, and one session working at the stand-in.
        var hub = await Until(
            () => IxdaZo.Features.Bots.ListsHub.Current is { Bots.HasRoster: true } h ? h : null,
            "the roster", 15);
        // This marks the session s-trip as working at the fixture. The finally block posts an
        // empty live map to undo it.
        await DeliveryPostAsync(url, "/__fixture/mode", "{\"live\":{\"s-trip\":\"working\"}}");
        // column stays null until found, so the finally block only restores a width it may have
        // changed.
        Microsoft.UI.Xaml.Controls.ColumnDefinition? column = null;
        SessionsPage page;
        try
        {
            // The walk waits until the shell reports the Sessions place open in the main pane,
            // then for a loaded SessionsPage.
            Navigator.Open("sessions", null);
            await Until(
                () => shell.WalkState() is { Pane: Taltedex.Core.Shell.OpenPane.Place, PlaceId: "sessions" } f ? f : null,
                "Sessions in the main window", 20);
            page = await Until(
                () => Shown(Root!).OfType<SessionsPage>().FirstOrDefault(p => p.IsLoaded),
                "the Sessions page", 20);

            // The sessions and their live states.
            await hub.Sessions.RefreshAsync();
            await hub.Sessions.ReadLiveAsync();

            // The list at 360.
            column = page.FindName("ListColumn") as Microsoft.UI.Xaml.Controls.ColumnDefinition
                ?? throw new InvalidOperationException("the list has no ListColumn");
            // Both named parts are required. Missing either throws before any width is changed.
            Microsoft.UI.Xaml.Controls.Grid pane = page.FindName("ListPane") as Microsoft.UI.Xaml.Controls.Grid
                ?? throw new InvalidOperationException("the list has no ListPane");
            await UntilChecked(
                () => ChipWhole(page, pane),
                "the Working count whole in the 360 list", 20);
            AppLog.Note(
                "automation",
                $"walk sessions-working-chip: 360 list, drawing {page.HeaderVariant}, \"{ChipWords(page)}\"");
            await Task.Delay(400);
            await shot("sessions-working-chip");

            // Then the list at its minimum width, where the widest drawing can't fit.
            double least = column.MinWidth;
            column.Width = new Microsoft.UI.Xaml.GridLength(least);
            // ChipWhole is only checked once the pane has shrunk to within 1.5 of the minimum
            // width. Until then the complaint reports the current width.
            await UntilChecked(
                () => pane.ActualWidth <= least + 1.5
                    ? ChipWhole(page, pane)
                    : $"the list is {pane.ActualWidth:0.#} wide",
                $"the Working count whole in the {least:0} list", 20);
            // Variant 0 is the widest header drawing. At the minimum width the row must have moved
            // to variant 1 or higher.
            if (page.HeaderVariant < 1)
            {
                throw new InvalidOperationException(
                    $"at {least:0} the row kept its widest drawing ({page.HeaderVariant}), which the Mac's numbers say can't fit");
            }
            AppLog.Note(
                "automation",
                $"walk sessions-working-chip: {least:0} list, drawing {page.HeaderVariant}, \"{ChipWords(page)}\"");
            await Task.Delay(400);
            await shot("sessions-working-chip-narrow");
        }
        finally
        {
            if (column is not null)
            {
                // The column is restored to 360 even when the walk failed.
                column.Width = new Microsoft.UI.Xaml.GridLength(360);
            }
            try
            {
                // A failed live reset is logged rather than thrown, so it can't hide the walk's
                // own exception.
                await DeliveryPostAsync(url, "/__fixture/mode", "{\"live\":{}}");
            }
            catch (Exception cause)
            {
                AppLog.Note("automation", $"walk sessions-working-chip: live reset failed ({cause.GetType().Name})");
            }
        }
    }

    /// <summary>The Working chip in a page, if drawn.</summary>
    private static FrameworkElement? WorkingChip(SessionsPage page) =>
        FindIn(page, IxdaZo.Features.Sessions.SessionsHeaderBar.CountAutomationId(Taltedex.Core.Sessions.SessionStatusChip.Working));
}
