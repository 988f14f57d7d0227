/*
 * Drives the main window through a check that bot and Sessions rows name a model step while a turn
 * is held at it, and drop that step once the turn goes on. The walk posts hold, release and fail
 * settings to the client session's address. It polls the rows and /__settings/state through Until,
 * UntilChecked and UntilRowSteps, and RowStepsWalkProof turns each reading into null or a message
 * that is thrown. Order matters: the hold is posted before either message is sent, and the fail
 * setting only after the hold is released.
 */
using System.Text.Json.Nodes;
using IxdaZo.Features.Bots;
using IxdaZo.Pages;
using IxdaZo.Shell;
using Microsoft.UI.Xaml.Controls;

namespace IxdaZo.Services;

/// Headed walks: each drives the main window through one destination, then hands
/// the caller's shot program the window to picture.
internal static partial class ProofWalks {
    /// <summary>Holds two turns at a model step: one in Ivy's chat and one in its
    /// side chat, Trip ideas. Pictures Ivy's bot row and the Trip ideas Sessions
    /// row, each naming its step. Then releases the hold and waits for both rows
    /// to settle. Last, a slow open of Research pictures its row saying
    /// "Waking up…" and checks that the label leaves once the chat is open. The
    /// hold is always released, also when a step throws.</summary>
    /// <param name="shot">Pictures the window under the name it is given.</param>
    public static async Task RunRowStepsAsync(Func<string, Task> shot) {
        // Both guards throw before anything is posted, so no hold is set on the server when the
        // app isn't signed in or the shell isn't showing.
        var client = AppState.Client ?? throw new InvalidOperationException("not signed in");
        var root = ShellPage.Current ?? throw new InvalidOperationException("the shell isn't showing");
        // The session address is the base that every settings post and state read below goes to.
        var bearing = client.Session.Address.ToString();
        // Lines() returns null when it has nothing to object to, and any text it returns ends the
        // walk as the exception message.
        string? parses = Taltedex.Core.Shell.RowStepsWalkProof.Lines();
        if (parses != null) { throw new InvalidOperationException(parses); }
        await Until(() => Find("shell.tools"), "the sidebar", 15);
        if (Find("shell.tools") is not Grid) { await FoldAsync(root, false); }
        // The lambda returns null until the roster is loaded and holds both ivy and research, so
        // Until keeps waiting, up to its limit of 30.
        var roster = await Until(() => {
            var r = ListsHub.Current;
            return r is not null && r.Bots.HasRoster && r.Bots.Bot("ivy") is not null
                && r.Bots.Bot("research") is not null ? r : null;
        }, "the roster with Ivy and Research", 30);
        // The hold goes out before any turn is sent, so both turns stop at their steps and the
        // rows can still be read while they do.
        await DeliveryPostAsync(bearing, "/__settings/hold",
            Taltedex.Core.Shell.RowStepsWalkProof.HoldBody());
        // Everything from here to the finally runs under the hold, and the finally posts a release
        // whether or not a step threw.
        try {
            var chat = await DeliveryChatAsync(roster, "ivy");
            var stored = chat.StoredId ?? throw new InvalidOperationException(
                "Ivy's chat has no stored id");
            await SendFromBoxAsync(chat, "Synthetic check of the package file");
            // The first turn holds on its step before the second turn is sent.
            await UntilRowSteps(bearing, s => Taltedex.Core.Shell.RowStepsWalkProof.Held(s, 1),
                "the Bot Chat's turn holding on its step");
            // The side chat's id is found by its title in Ivy's session list, and the walk throws
            // when no session is titled Trip ideas.
            var listing = await client.Rpc.RequestAsync("session.list",
                new JsonObject { ["profile"] = "ivy" }, TimeSpan.FromSeconds(10));
            var sideId = listing["sessions"]?.AsArray()
                .OfType<JsonObject>().FirstOrDefault(s => s["title"]?.GetValue<string>() == "Trip ideas")
                ?["id"]?.GetValue<string>()
                ?? throw new InvalidOperationException("the stand-in lists no Trip ideas");
            Navigator.Go(new ChatDestination("ivy", sideId, "Trip ideas", ""));
            // The open page is matched by stored id, so Ivy's chat, which may still be showing,
            // isn't taken for the side chat.
            var side = await Until(() => ChatPage.Current is { StoredId: var id } page && id == sideId
                ? page : null, "Trip ideas's chat", 20);
            await Task.Delay(1500);
            await SendFromBoxAsync(side, "Synthetic test run for the trip list");
            // Held(s, 2) expects both turns at their steps: the one already held and the one the
            // side chat just sent.
            await UntilRowSteps(bearing, s => Taltedex.Core.Shell.RowStepsWalkProof.Held(s, 2),
                "both turns holding on their steps");
            // Prompts checks the state read against Ivy's stored id and the side chat's id, and a
            // message it returns is thrown.
            var sta = await StandIn(bearing, "/__settings/state");
            var left = Taltedex.Core.Shell.RowStepsWalkProof.Prompts(sta, stored, sideId);
            if (left != null) { throw new InvalidOperationException(left); }
            Navigator.Open("sessions", null);
            await Until(() => root.WalkState() is { Pane: Taltedex.Core.Shell.OpenPane.Place, PlaceId: "sessions" } wf ? wf : null,
                "Sessions in the main window", 20);
            // Ivy's row must show Reading package.json… before the first picture is taken.
            await UntilChecked(() => BotRowSays(root, "ivy", row =>
                    Taltedex.Core.Shell.RowStepsWalkProof.BotRow(row.Name, row.Texts, "Ivy",
                        "Reading package.json…")),
                "Ivy's row naming its step", 20);
            AppLog.Note("automation", "walk row-steps: Ivy's row says \"Reading package.json…\"");
            await Task.Delay(400);
            await shot("row-step-bots");
            await UntilChecked(() => SessionRowSays("Trip ideas", row =>
                    Taltedex.Core.Shell.RowStepsWalkProof.SessionRow(row.Name, row.Texts,
                        "Trip ideas", "Running npm test…")),
                "Trip ideas' Sessions row naming its step", 20);
            // Ivy's row still names its own step while the side chat names its one.
            string? mixed = BotRowSays(root, "ivy", row =>
                Taltedex.Core.Shell.RowStepsWalkProof.BotRow(row.Name, row.Texts, "Ivy",
                    "Reading package.json…"));
            // This is a single check, not a wait: Ivy's row must still carry its own step after
            // the side chat's step has shown up.
            if (mixed != null) { throw new InvalidOperationException(
                $"with the side chat's step: {mixed}"); }
            AppLog.Note("automation", "walk row-steps: Trip ideas' Sessions row says \"Running npm test…\"");
            await Task.Delay(400);
            await shot("row-step-sessions");
            // The working ring is checked while both turns are still held.
            await CheckWorkingRingAsync(root, shot);
            // On the normal path the release is posted here, and the finally posts it a second
            // time.
            await DeliveryPostAsync(bearing, "/__settings/release",
                Taltedex.Core.Shell.RowStepsWalkProof.ReleaseBody());
            // Held(s, 0) means no turn is still held, so the settled checks below can pass.
            await UntilRowSteps(bearing, s => Taltedex.Core.Shell.RowStepsWalkProof.Held(s, 0),
                "the held turns to go on");
            await UntilChecked(() => BotRowSays(root, "ivy", row =>
                    Taltedex.Core.Shell.RowStepsWalkProof.BotRowSettled(row.Name, row.Texts, "Ivy",
                        "Reading package.json…")),
                "Ivy's step to leave its row", 20);
            await UntilChecked(() => SessionRowSays("Trip ideas", row =>
                    Taltedex.Core.Shell.RowStepsWalkProof.SessionRowSettled(row.Name, row.Texts,
                        "Trip ideas", "Running npm test…")),
                "Trip ideas' step to leave its row", 20);
            AppLog.Note("automation", "walk row-steps: both turns ended; neither row names a step");
        } finally {
            try {
                // A failed release is only logged, so it can't replace an exception already
                // leaving the try block.
                await DeliveryPostAsync(bearing, "/__settings/release",
                    Taltedex.Core.Shell.RowStepsWalkProof.ReleaseBody());
            } catch (Exception e) { AppLog.Note("automation", $"walk row-steps: release failed ({e.GetType().Name})"); }
        }
        // The fail setting is posted after the hold is released, and Research's chat is opened
        // right after it.
        await DeliveryPostAsync(bearing, "/__settings/fail",
            Taltedex.Core.Shell.RowStepsWalkProof.SlowOpenBody());
        Navigator.Go(new BotChatDestination(roster.Bots.Bot("research").Model));
        // Waking is used twice: once to wait for the label, then again once the picture is done.
        string? Waking() => BotRowSays(root, "research", row =>
            Taltedex.Core.Shell.RowStepsWalkProof.BotRow(row.Name, row.Texts, "Research", "Waking up…"));
        await UntilChecked(Waking, "Research's row saying Waking up…", 10);
        AppLog.Note("automation", "walk row-steps: Research's row says \"Waking up…\"");
        await shot("row-waking");
        // If the label is already gone here, the picture may show a settled row, so the walk
        // throws instead of keeping it.
        string? still = Waking();
        if (still != null) { throw new InvalidOperationException(
            $"the open settled before the picture was taken: {still}"); }
        await UntilChecked(() => BotRowSays(root, "research", row =>
                Taltedex.Core.Shell.RowStepsWalkProof.BotRowSettled(row.Name, row.Texts, "Research",
                    "Waking up…")),
            "Waking up… to leave Research's row", 20);
        // The chat must be loaded with profile research before the state is read for
        // SlowOpenTaken.
        await Until(() => ChatPage.Current is { IsLoaded: true, Profile: "research" } open ? open : null, "Research's chat open", 20);
        var staNow = await StandIn(bearing, "/__settings/state");
        // SlowOpenTaken returns null or a message, and a message ends the walk.
        string? unopened = Taltedex.Core.Shell.RowStepsWalkProof.SlowOpenTaken(staNow);
        if (unopened != null) { throw new InvalidOperationException(unopened); }
        AppLog.Note("automation", "walk row-steps: Research's chat open; its row no longer says Waking up…");
        await Task.Delay(400);
        // The last picture shows the open chat after its row has settled.
        await shot("row-steps");
    }
}
