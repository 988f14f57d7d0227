using System.Text.Json.Nodes;
using Taltedex.Core.Model;

namespace Taltedex.Core.Shell;

/// <summary>
/// Fixtures and readers for the message-delivery walk (<c>delivery</c>): the messages a chat takes
/// when the session can't take them and the replies come from the outside. Shared by
/// <c>DeliveryWalkRunner</c> and its gates, so the synthetic prompts, the refusals the stand-in
/// serves, and the checks on what comes out cannot drift apart.
///
/// - _Unconfirmed_: the API refuses once with <c>SESSION_OWNER_UNCONFIRMED</c>; the note stays
///   pending on-screen, never resent, and the new check line shows Taltedex's notice.
/// - _Wait my turn_: the API refuses ownership four times; the card is up with Cancel Message;
///   the fifth try goes and its reply lands under the bubble.
/// - _Locked_: one refusal (<c>profile_mismatch</c>); the card is up, the buttons Continue in
///   New Chat, Copy in that order, the message is back in the input box.
/// WalkGates reads only the observed state: the bubbles, the notice, each button's own label, and
/// the same wire ledger the stand-in keeps.
/// </summary>
public static class DeliveryWalkProof
{
    /// <summary>
    /// Walk and FinalShot carry the same string, "chat-delivery"; Tag is the short form.
    /// </summary>
    public const string Walk = "chat-delivery";
    public const string Tag = "delivery";
    // The default bot holds the three chat scenes. The member check and the working header need a
    // bot that really answers in its own chat.
    public const string Bot = "default";
    /// <summary>
    /// Sent as the "profile" value in both ExternalBody and WorkingBody, so the external prompt and
    /// the running card belong to the same bot.
    /// </summary>
    public const string ExternalBot = "sam";

    // The stand-in serves five fixtures on top of the chat API (see StandInProfiles): the session's
    // state, the plans the next sends are answered with, a finish button for the generation left
    // open, a control that sends another client's reply into the session, and the one that puts a
    // normal running card of Sam's in its list.
    public const string StandIn = "/__fixture/state";
    /// <summary>
    /// Each fixture path sits beside StandIn under /__fixture/, apart from the chat API's own
    /// routes.
    /// </summary>
    public const string PlanPath = "/__fixture/plan";
    public const string FinishPath = "/__fixture/finish";
    public const string WorkingPath = "/__fixture/working";
    public const string ExternalPath = "/__fixture/external";

    /// <summary>
    /// Shots lists the first five of these in the order the walk takes them.
    /// </summary>
    public const string UnconfirmedShot = "delivery-unconfirmed";
    public const string CheckNoticeShot = "delivery-check-notice";
    public const string OwnerWaitShot = "owner-wait";
    public const string LockedShot = "chat-locked";
    public const string WorkingShot = "external-working";
    public const string FinalShot = "chat-delivery";

    /// <summary>The composer check button and its notice, in the running app's own words.</summary>
    public const string CheckLine = "Delivery Unconfirmed · Check";
    /// <summary>
    /// CheckButton compares this id before the label, so a wrong control fails on its id first.
    /// </summary>
    public const string CheckId = "chat.delivery-check";
    /// <summary>
    /// The apostrophe is the typographic ’, not '. Notice compares with plain string equality, so a
    /// straight apostrophe in the app would fail the check.
    /// </summary>
    public const string NotThere =
        "The computer running Taltedex doesn’t have this message yet.";

    /// <summary>The waiting card as the app words it.</summary>
    public const string OwnerWaitTitle = "Your message is waiting";
    /// <summary>
    /// This text has a typographic ’ too, and OwnerWaitCard matches it character for character.
    /// </summary>
    public const string OwnerWaitBody =
        "Taltedex is running a scheduled job or a message from another bot in this chat. Yours sends as soon as it’s done. You can keep typing.";
    public const string OwnerWaitCancel = "Cancel Message";
    public const string OwnerWaitId = "chat.ownerWait";
    public const string OwnerWaitStatus = "Waiting for a background task…";

    /// <summary>The locked card and its buttons, in their words.</summary>
    public const string LockedTitle = "This chat can’t take messages";
    /// <summary>
    /// LockedCard matches this text exactly, including the ’ characters.
    /// </summary>
    public const string LockedBody =
        "Taltedex won’t open this chat any more, so messages sent here can’t reach it. Your message is still in the box below. Continue in a new chat with the same bot.";
    /// <summary>
    /// The ending is one ellipsis character, not three dots, and Header compares it exactly.
    /// </summary>
    public const string Working = "Working…";
    public const string LockedId = "chat.problem";
    public const string LockedAction = "Continue in New Chat";

    /// <summary>The synthetic user lines — clearly non-real, under the project's own test-data rules.</summary>
    public const string UnconfirmedText = "Synthetic delivery check note";
    public const string OwnerText = "Synthetic message that waits its turn";
    public const string OwnerReply = "Synthetic reply once the chat was free.";
    public const string LockedText = "Synthetic message to a locked chat";
    /// <summary>The prompt the external app sends.</summary>
    public const string ExternalText = "Synthetic prompt another app sent";

    /// <summary>The refused tries the _Wait my turn_ plan serves before the message goes.</summary>
    public const int OwnerRefusals = 4;

    // The refusals the stand-in serves, in the screen and the service bodies alike.
    public const string OwnedMessage =
        @"Session is open in another Taltedex process (opened by cli)";

    /// <summary>
    /// Reason() reads back data.reason from a ledger entry's "plan". The reason string here is
    /// therefore what the wire checks compare, while "reject" is only the displayed text.
    /// </summary>
    static JsonObject Refusal(string message, int code, string reason)
        => new()
        {
            ["reject"] = message,
            ["code"] = code,
            ["data"] = new JsonObject { ["reason"] = reason },
        };

    /// <summary>
    /// The array keeps the order it is given, which is the order the plans are listed for the next
    /// sends.
    /// </summary>
    static string Plans(params JsonObject[] plans)
        => new JsonObject { ["plans"] = new JsonArray(plans.ToArray()) }.ToJsonString();

    /// <summary>One unconfirmed-owner: the refusal behind the check line.</summary>
    public static string UnconfirmedPlan()
        => Plans(Refusal("Synthetic owner didn't confirm the prompt", 4090,
                         "SESSION_OWNER_UNCONFIRMED"));

    /// <summary>
    /// The refusals behind the wait card, each a session someone else holds, and the last try's
    /// answer: the try after the card is the one that goes and is answered.
    /// </summary>
    public static string OwnerWaitPlan()
    {
        // Each refusal is a new JsonObject because a JsonNode can have only one parent. Putting
        // one instance into the array four times would throw.
        List<JsonObject> plans = [.. Enumerable.Range(0, OwnerRefusals)
            .Select(_ => Refusal(OwnedMessage, 4090, "SESSION_NOT_OWNED"))];
        // The fifth entry has a replyText and no reject, so the plan holds OwnerRefusals + 1 = 5
        // entries in total.
        plans.Add(new JsonObject { ["replyText"] = OwnerReply });
        return Plans(plans.ToArray());
    }

    /// <summary>The profile mismatch behind the locked card and its Copy button.</summary>
    public static string LockedPlan()
        => Plans(Refusal("profile_mismatch", 4001, "profile_mismatch"));

    /// <summary>The body of one POST /__fixture/external: the external bot and its prompt.</summary>
    public static string ExternalBody()
        => new JsonObject { ["profile"] = ExternalBot, ["text"] = ExternalText }.ToJsonString();

    /// <summary>
    /// The body of one POST /__fixture/working that puts Sam's generation into the chat serve's
    /// list as a running gateway session with the given stored id.
    /// </summary>
    public static string WorkingBody(string storedId)
        => new JsonObject
        {
            ["sessions"] = new JsonArray(new JsonObject
            {
                ["profile"] = ExternalBot, ["id"] = storedId,
                ["status"] = "running", ["kind"] = "gateway",
            }),
        }.ToJsonString();

    /// <summary>POST /__fixture/working with no running session: the serve answers idle.</summary>
    public static string IdleBody() => @"{""sessions"":[]}";

    /// <summary>
    /// Returns the last user bubble whose trimmed text equals the prompt, or null when there is
    /// none, so an earlier copy of the same note never counts.
    /// </summary>
    static ChatMessage? Newest(IReadOnlyList<ChatMessage> messages, string text)
        => messages.LastOrDefault(m => m.Role == Role.User && m.Text.Trim() == text);

    /// <summary>
    /// The shot's truth, read from the bubbles alone: Unconfirmed keeps the sent note as a
    /// settled, marked bubble (the proof's ledger is the rest of the claim).
    /// </summary>
    public static string? Unconfirmed(IReadOnlyList<ChatMessage> messages)
    {
        // Pending is checked before Error, so a bubble that is still sending is reported as
        // sending even if it is already marked.
        var m = Newest(messages, UnconfirmedText);
        if (m is null) return "unconfirmed: no bubble of yours says the note";
        if (m.IsPending) return "unconfirmed: the bubble is still sending";
        if (m.Error is null) return "unconfirmed: the bubble isn't marked";
        return null;
    }

    /// <summary>The check line, read as one observed control: its automation id and its name.</summary>
    public static string? CheckButton(string automationId, string name)
    {
        // Returns the first mismatch only, and null when both the id and the label match.
        if (automationId != CheckId) return $"check: the line's automation id is \"{automationId}\", not {CheckId}";
        if (name != CheckLine) return $"check: the line says \"{name}\", not \"{CheckLine}\"";
        return null;
    }

    /// <summary>
    /// A null value means no notice is on screen. Any other text must equal NotThere exactly.
    /// </summary>
    public static string? Notice(string? shown)
        => shown is null
            ? "notice: no notice shows"
            : shown != NotThere ? $"notice: it says \"{shown}\", not \"{NotThere}\"" : null;

    /// <summary>
    /// The waiting card's own words, read off the one card control: a wrong string here
    /// must fail, not pass to reach the Cancel button.
    /// </summary>
    public static string? OwnerWaitCard(string title, string body, string action)
    {
        // The title, body and button are checked in that order, and the message names only the
        // first one that differs.
        if (title != OwnerWaitTitle) return $"owner wait: the card's title is \"{title}\"";
        if (body != OwnerWaitBody) return $"owner wait: the card's body is \"{body}\"";
        if (action != OwnerWaitCancel) return $"owner wait: the card's button is \"{action}\", not Cancel Message";
        return null;
    }

    /// <summary>
    /// The waited message, from what the app published: it is the last bubble of yours
    /// with the prompt text, now a plain settled sent message, with Taltedex's reply below it.
    /// </summary>
    public static string? OwnerSent(IReadOnlyList<ChatMessage> messages)
    {
        // This searches by index rather than calling Newest because the reply search below has to
        // start right after this bubble.
        int at = -1;
        for (int i = messages.Count - 1; i >= 0 && at < 0; i--)
            if (messages[i].Role == Role.User && messages[i].Text.Trim() == OwnerText) at = i;
        if (at < 0) return "owner wait: no bubble of yours says the waiting message";
        var m = messages[at];
        if (m.Error is not null || m.IsPending)
            return "owner wait: the waiting message is marked or still sending";
        // The reply may sit anywhere below the bubble, not only directly under it. A reply that is
        // still streaming does not count, even if its text already matches.
        if (!messages.Skip(at + 1).Any(r =>
                r.Role == Role.Assistant && !r.IsStreaming && r.Text.Trim() == OwnerReply))
            return "owner wait: no reply under the waiting message yet";
        return null;
    }

    /// <summary>The locked card's own words, read off the one card control.</summary>
    public static string? LockedCard(string title, string body, string? box)
    {
        if (title != LockedTitle) return $"locked: the card's title is \"{title}\"";
        if (body != LockedBody) return $"locked: the card's body is \"{body}\"";
        // A null box gives null after ?.Trim(), which never equals LockedText, so a missing box
        // fails with empty quotes in the message.
        if (box?.Trim() != LockedText)
            return $"locked: the box says \"{box}\", not the message";
        return null;
    }

    /// <summary>Continue in New Chat first, Copy second — the locked card's two actions, in order.</summary>
    public static string? LockedButtons(IReadOnlyList<string> shown)
    {
        // A missing Continue is reported before any order problem. The Copy-only case gets its own
        // message.
        if (!shown.Contains(LockedAction))
            return shown.Count == 1 && shown[0] == "Copy"
                ? "locked: the card offers Copy only, not Continue in New Chat"
                : $"locked: the card's buttons are {string.Join(", ", shown.Select(s => $"\"{s}\""))}, not \"{LockedAction}\" and Copy";
        // This passes only on exactly ["Continue in New Chat", "Copy"]. An extra third button
        // fails even if the first two are right.
        return shown.Count != 2 || shown[0] != LockedAction || shown[1] != "Copy"
            ? $"locked: the buttons' order is {string.Join(", ", shown.Select(s => $"\"{s}\""))}, not \"{LockedAction}\", \"Copy\""
            : null;
    }

    /// <summary>The header's own state: the status line must be present and in the app's own words.</summary>
    public static string? Header(string status)
        => string.IsNullOrEmpty(status)
            ? "header: the status line says nothing"
            : status != Working ? $"header: the status line says \"{status}\", not \"{Working}\"" : null;

    /// <summary>The shots the walk takes, in order.</summary>
    public static readonly IReadOnlyList<string> Shots =
        [UnconfirmedShot, CheckNoticeShot, OwnerWaitShot, LockedShot, WorkingShot];

    // -----------------------------------------------------------------------------------------
    // The stand-in ledger (GET /__fixture/state)
    // -----------------------------------------------------------------------------------------

    static List<JsonObject> Since(JsonNode state, int mark, string text)
        => (J.Arr(state, "ledger") ?? [])
            .Skip(mark).OfType<JsonObject>().Where(e => J.Str(e, "text") == text).ToList();

    /// <summary>
    /// Returns null when the entry has no plan or no data, which is the case for the accepted
    /// replyText plan.
    /// </summary>
    static string? Reason(JsonObject entry) => entry["plan"]?["data"] is { } d ? J.Str(d, "reason") : null;

    /// <summary>Where the walk's portion of the ledger starts: the entries already there.</summary>
    public static int Mark(JsonNode state) => J.Arr(state, "ledger")?.Count ?? 0;

    /// <summary>
    /// Unconfirmed, from the service's own ledger: one try for the note — served with the
    /// unconfirmed refusal, and never an accepted turn — so the note never reached the session
    /// and was not resent.
    /// </summary>
    public static string? UnconfirmedWire(JsonNode state, int mark)
    {
        // Only entries after the mark that carry exactly the note's text are considered.
        var tries = Since(state, mark, UnconfirmedText);
        if (tries.Count == 0) return "unconfirmed: the note never reached the stand-in";
        if (tries.Count > 1) return $"unconfirmed: the note was resent ({tries.Count} tries)";
        // An accepted try fails here even when its reason matches, and so does a refused try with
        // any other reason.
        return J.Bool(tries[0], "accepted") == true || Reason(tries[0]) != "SESSION_OWNER_UNCONFIRMED"
            ? $"unconfirmed: its one try wasn't refused SESSION_OWNER_UNCONFIRMED ({Reason(tries[0])})"
            : null;
    }

    /// <summary>
    /// The message that waits its turn: four refused ownership tries and a fifth the chat went ahead
    /// with, nothing after.
    /// </summary>
    public static string? OwnerWire(JsonNode state, int mark)
    {
        // Each try with the prompt's text after the mark, in ledger order.
        var tries = Since(state, mark, OwnerText);
        // Only the leading run of non-accepted tries counts. For example, 4 refusals then 1 accept
        // passes, but 3 refusals then an accept gives 3 and fails.
        var refused = tries.TakeWhile(e => J.Bool(e, "accepted") != true).ToList();
        if (refused.Count != OwnerRefusals || refused.Any(e => Reason(e) != "SESSION_NOT_OWNED"))
            return $"owner wait: {refused.Count} refused tries before it went, not {OwnerRefusals} SESSION_NOT_OWNED";
        // Everything after the refused run counts as "went". Any second entry after the accepted
        // one, accepted or not, is reported as a duplicate.
        var accepted = tries.Skip(refused.Count).ToList();
        if (accepted.Count == 0) return "owner wait: no try was accepted";
        if (accepted.Count > 1) return $"owner wait: the message went twice or more ({accepted.Count})";
        return null;
    }

    /// <summary>
    /// The locked message: exactly one try for send — served with the mismatch refusal — and
    /// nothing after.
    /// </summary>
    public static string? LockedWire(JsonNode state, int mark)
    {
        // Exactly one entry is allowed. A resend after the mismatch fails the check even if it is
        // refused too.
        var tries = Since(state, mark, LockedText);
        if (tries.Count == 0) return "locked: the message never reached the stand-in";
        if (tries.Count > 1) return $"locked: {tries.Count} tries, not one";
        // If the entry has no reason, the message ends with an empty reason after "refused for ".
        return Reason(tries[0]) != "profile_mismatch" ? "locked: refused for " + Reason(tries[0]) : null;
    }

    /// <summary>Each post-mark entry as one line — its text, and accepted or the refusal's reason.</summary>
    public static string Describe(JsonNode state, int mark)
        => string.Join(" | ", (J.Arr(state, "ledger") ?? [])
            .Skip(mark).OfType<JsonObject>()
            .Select(e => J.Str(e, "text") + ":" + (J.Bool(e, "accepted") == true ? "accepted" : Reason(e) ?? "refused")));
}
