using System.Text.Json.Nodes;
using Taltedex.Core.Model;
using Taltedex.Core.Screen;

namespace Taltedex.Core.Shell;

/// <summary>The walk that sets up Live Screen Sharing from chat: Otto is asked, the
/// relay runtime gets the reviewed installer as an image and the reviewed prompt, and
/// Otto's archived reply finishes the step.</summary>
public static class ScreenSetupWalkProof
{
    public const string Walk = "bot-screen-setup-send";
    public const string Tag = "screen";
    public const string Bot = "otto";
    public const string BotName = "Otto";
    public const string StandIn = "/__fixture/screen";

    /// <summary>The Attached image the card supplies.</summary>
    public const string RefText = "@file:/fixture/uploads/ixdazo-screen-setup.zip";
    public const string Primary = "Set Up with Taltedex";
    public const string Shot = "bot-screen-setup-sent";

    /// <summary>The shot of the card as sent.</summary>
    public static readonly IReadOnlyList<string> Shots = [Shot];
    public const string FinalShot = "bot-screen-setup-send";

    public const string SubmissionKey = "submission_id";

    /// <summary>The keys of the frame that attaches the reviewed installer.</summary>
    public static readonly IReadOnlyList<string> AttachKeys =
        ["data_url", "name", "profile", "session_id"];

    /// <summary>The keys of an ordinary submission.</summary>
    public static readonly IReadOnlyList<string> SubmitKeys =
        ["profile", "session_id", "text"];

    /// <summary>Where the scaffold serves its plan of the turn.</summary>
    public const string Plan = "/__fixture/plan";

    /// <summary>How long the relay runtime takes to answer.</summary>
    public const double ReplyDelay = 2.5;

    /// <summary>
    /// The digest and app path are built into the prompt. The digest is the same one Sent requires
    /// of the attached file's data_sha256, so changing one means changing both.
    /// </summary>
    public static string Message =>
        ScreenSetupPrompt.Message(
            RefText,
            "71ff241d0a3e803b8a457a9df5f91c14df48c1f227893d785974837af0c8de09",
            "ixdazo-screen-setup/IxdaZo Screen.app");

    /// <summary>The runtime Otto's own chat runs on.</summary>
    public static string? StoredSession(JsonNode? profiles)
    {
        var list = profiles?["profiles"] as JsonArray;
        if (list is null) return null;
        // Matches on the profile's name only. The first row named otto wins, and later rows with
        // that name are ignored.
        var row = list.OfType<JsonObject>().FirstOrDefault(p => J.Str(p, "name") == Bot);
        if (row is null) return null;
        // Null when the row has no canonical_session object or that object has no id.
        return J.Str(row["canonical_session"], "id");
    }

    /// <summary>Otto, still Otto, still there.</summary>
    public static string? Roster(JsonNode? profiles)
    {
        var list = profiles?["profiles"] as JsonArray;
        var row = list?.OfType<JsonObject>().FirstOrDefault(p => J.Str(p, "name") == Bot);
        if (row is null) return "roster: no otto in profiles.list";
        if (J.Str(row["ui_meta"]?["taltedex-bots"], "display_name") != BotName)
            return "roster: otto isn't named Otto";
        // An empty id counts as no chat, the same as a missing one.
        var id = StoredSession(profiles);
        return id is { Length: > 0 } ? null : "roster: otto has no chat of its own";
    }

    public static string? Card(ScreenSetupCardLook look)
    {
        if (look.AutomationId != "screen.setup.card")
            return $"card: it is {look.AutomationId}, not the setup card";
        // The Windows note stands in place of the buttons, so either signal alone fails the card.
        if (look.WindowsNoteShown || !look.ButtonsShown)
            return "card: no buttons (a Windows gateway's sentence?)";
        if (look.Heading != ScreenSetupCopy.Heading(false))
            return $"card: the heading is \"{look.Heading}\"";
        // A different label on the primary button is read as the card's already-requested state,
        // which is why the message hints at an earlier run.
        if (look.Primary != Primary)
            return $"card: the button says \"{look.Primary}\", not \"{Primary}\" (already requested this run?)";
        if (!look.Enabled) return "card: the button is disabled";
        return null;
    }

    /// <summary>The button within the part of the page the Screen window shows. The rect
    /// arrives in window coordinates — the same space the page sits in — so a button below
    /// the client height is below the fold.</summary>
    public static string? InView(ScreenRect button, ScreenSize client, ScreenRect page)
    {
        if (client.Width <= 0 || client.Height <= 0) return "layout: the Screen's window has no client area";
        if (button.Width <= 0 || button.Height <= 0) return $"layout: {Primary} has no size";
        var what = $"{Primary} at {button.MinX:0},{button.MinY:0} {button.Width:0}×{button.Height:0}";
        // The part of the region the window shows: from the scroll's top (never above it)
        // to the bottom of the client.
        var from = Math.Max(0, page.MinY);
        // Clamped to the client, so a page taller than the window stops at the window's bottom.
        // With a client height of 600 and page.MaxY 900, to is 600, and a button with MaxY 620 is
        // below the fold.
        var to = Math.Min(client.Height, page.MaxY);
        // Half a point of slack on every edge absorbs fractional layout values.
        if (button.MaxY > to + 0.5)
            return $"layout: {what} is below the fold (the page shows to y {to:0} of a {client.Width:0}×{client.Height:0} window)";
        if (button.MinY < from - 0.5)
            return $"layout: {what} is above the page's visible top (y {from:0})";
        if (button.MinX < Math.Max(0, page.MinX) - 0.5 ||
            button.MaxX > Math.Min(client.Width, page.MaxX) + 0.5)
            return $"layout: {what} is beside the page (0…{Math.Min(client.Width, page.MaxX):0} wide)";
        return null;
    }

    /// <summary>Once the reply is in: the Screen window closed, its viewer with it.</summary>
    public static string? Closed(bool screenShowing, bool viewerOpen)
    {
        if (screenShowing) return "screen: the Screen's window is still open";
        return viewerOpen ? "screen: the viewer is still open" : null;
    }

    /// <summary>The open pane is Otto's bot chat.</summary>
    public static string? ChatOpen(OpenPane pane, string? paneProfile, string? chatProfile)
    {
        if (pane != OpenPane.BotChat) return $"chat: the pane shows {pane}, not a bot chat";
        if (paneProfile != Bot || chatProfile != Bot)
            return $"chat: the pane is {paneProfile ?? "nobody"}'s chat ({chatProfile ?? "no session"}), not {Bot}'s";
        return null;
    }

    /// <summary>One held reply to the next prompt, with a delay, so the card is still up a
    /// moment after it is sent.</summary>
    public static string PlanBody()
    {
        var plan = new JsonObject
        {
            ["plans"] = new JsonArray(new JsonObject
            {
                ["replyDelay"] = ReplyDelay,
            }),
        };
        return plan.ToJsonString();
    }

    /// <summary>The newest user bubble: the card's short title, not the reviewed prompt's
    /// own words.</summary>
    public static string? Bubble(IEnumerable<ChatMessage> messages)
    {
        var mine = messages.LastOrDefault(m => m.Role is Role.User);
        if (mine is null) return "bubble: no bubble of yours";
        // The card's short title passes outright. Only after that is the full prompt looked for,
        // so a bubble that is neither gets quoted back.
        if (mine.Text == "Set up live screen sharing on my Mac and verify it.") return null;
        if (!mine.Text.StartsWith(ScreenSetupPrompt.Text, StringComparison.Ordinal))
            return $"bubble: your newest bubble says \"{mine.Text[..Math.Min(60, mine.Text.Length)]}\"";
        return "bubble: the prompt's own words show, not its short title";
    }

    /// <summary>The card's prompt in, Otto's entry finished — a bot entry carrying text
    /// once the turn completes.</summary>
    public static bool Replied(IReadOnlyList<ChatMessage> messages)
    {
        // The reply must follow the newest such prompt, not merely an earlier one.
        var mine = messages.ToList().FindLastIndex(m =>
            m.Role is Role.User &&
            (m.Text == "Set up live screen sharing on my Mac and verify it." || m.Text == Message));
        // With no such prompt there is nothing to have replied to.
        if (mine < 0) return false;
        // A bot entry that is still streaming, or that has no text, does not count.
        return messages.Skip(mine + 1).Any(m =>
            m.Role is Role.Assistant && !m.IsStreaming && m.Text.Length > 0);
    }

    /// <summary>The record's chat transcript, measured before the send so the new frames
    /// can be told apart from an earlier turn's.</summary>
    public static int Chat(JsonNode? record) =>
        record?["chat"] is JsonArray calls ? calls.Count : 0;

    /// <summary>The record's chat transcript: the new frames sent to Otto's runtime,
    /// and nothing else. An extra file would be a second install on the proof's disk; a
    /// second submission a second ask in the model's context.</summary>
    public static string? Sent(JsonNode? record, int mark)
    {
        // Frames before mark belong to earlier turns and are skipped. A missing chat array reads
        // as no frames. With mark 4 and 7 frames, frames 4 to 6 are checked.
        var calls = record?["chat"] is JsonArray c
            ? c.Skip(mark).OfType<JsonObject>().ToList()
            : [];
        var attaches = calls.Where(f => J.Str(f, "method") == "file.attach").ToList();
        var submits = calls.Where(f => J.Str(f, "method") == "prompt.submit").ToList();
        // Each method must appear exactly once. Zero and duplicates get separate messages.
        if (attaches.Count == 0) return "attach: no file.attach reached the stand-in";
        if (attaches.Count > 1) return $"attach: {attaches.Count} file.attach frames, not one";
        if (submits.Count == 0) return "prompt: no prompt.submit reached the stand-in";
        if (submits.Count > 1) return $"prompt: {submits.Count} prompt.submit frames, not one";
        var attach = attaches[0];
        var submit = submits[0];
        // The attach must come earlier in the record than the submit.
        if (calls.IndexOf(attach) > calls.IndexOf(submit))
            return "order: the prompt went out before the installer was attached";
        // Keys comes back ordinally sorted, so AttachKeys must stay in ordinal order for
        // SequenceEqual to match. No key may be extra and none may be missing.
        var keys = Keys(attach);
        if (!keys.SequenceEqual(AttachKeys))
            return $"attach: sent {string.Join(", ", keys)}, not {string.Join(", ", AttachKeys)}";
        if (J.Str(attach, "profile") != Bot) return $"attach: profile {J.Str(attach, "profile")}";
        // owner is read from the frame itself, apart from its keys list. It names whose chat the
        // session id belongs to.
        if (J.Str(attach, "owner") != Bot)
            return $"attach: the session id {J.Str(attach, "session_id")} is {J.Str(attach, "owner")}'s chat, not {Bot}'s";
        if (J.Str(attach, "name") != "ixdazo-screen-setup.zip")
            return $"attach: named {J.Str(attach, "name")}";
        if (J.Str(attach, "data_url_prefix") != "data:application/zip;base64,")
            return "attach: the data URL isn't a base64 zip";
        if (J.Int(attach, "data_bytes") != 550_200)
            return $"attach: {J.Int(attach, "data_bytes")} bytes, not 550200";
        if (J.Str(attach, "data_sha256") != "71ff241d0a3e803b8a457a9df5f91c14df48c1f227893d785974837af0c8de09")
            return $"attach: SHA-256 {J.Str(attach, "data_sha256")}, not the reviewed installer's";
        // The prompt carries the SubmitKeys, and may carry the submission id besides.
        var sent = Keys(submit);
        // The submission id is the only key allowed beyond SubmitKeys. A missing key is reported
        // before extras, and only the first missing one is named.
        var extra = sent.Except(SubmitKeys).Except([SubmissionKey]).ToList();
        var missing = SubmitKeys.Except(sent).FirstOrDefault();
        if (missing is not null) return $"prompt: no {missing}";
        if (extra.Count > 0)
            return $"prompt: also sent {string.Join(", ", extra)} (an idle chat's send carries none)";
        // Only an explicit true fails. An absent queued field passes.
        if (J.Bool(submit, "queued") == true) return "prompt: sent as queued";
        if (J.Str(submit, "profile") != Bot || J.Str(submit, "owner") != Bot)
            return $"prompt: sent to {J.Str(submit, "owner")} as {J.Str(submit, "profile")}, not {Bot}";
        // Both frames must target the same runtime session.
        if (J.Str(submit, "session_id") != J.Str(attach, "session_id"))
            return "prompt: sent to another runtime than the installer was attached to";
        var text = J.Str(submit, "text") ?? "";
        if (text != Message)
        {
            // Everything before the installer lines must still be the reviewed prompt.
            if (!text.StartsWith(ScreenSetupPrompt.Text, StringComparison.Ordinal))
                return "prompt: the words aren't the reviewed prompt";
            // Shows only what follows the reviewed prompt, trimmed, so the differing installer
            // lines stand out.
            return $"prompt: the installer lines are \"{text[Math.Min(text.Length, ScreenSetupPrompt.Text.Length)..].Trim()}\"";
        }
        return null;
    }

    /// <summary>
    /// Entries that aren't strings are dropped. A frame with no keys array yields an empty list,
    /// which then fails the key checks.
    /// </summary>
    private static List<string> Keys(JsonObject frame) =>
        frame["keys"] is JsonArray k ? k.Select(J.AsString).OfType<string>().OrderBy(s => s, StringComparer.Ordinal).ToList() : [];
}
