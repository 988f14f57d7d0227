using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using Taltedex.Core.Notifications;
using Taltedex.Core.Transcripts;

namespace Taltedex.Core.Shell;

/// <summary>The walk that proves a toast is raised for an unread reply, a failure, and an approval, with the right
/// words, in the right chat's group, and with buttons only on the approval.</summary>
/// <remarks>Records what the app did rather than what it asked for: the toasts it decided, what Windows showed
/// of each one, and where the app navigated when one was activated.</remarks>
public static class ToastsWalkProof
{
    /// <summary>
    /// These initializers can use the text constants declared below because consts are fixed at
    /// compile time. The empty subtitle means none; PayloadShows skips that line.
    /// </summary>
    public static readonly NotificationCopy Reply = new("Sam", "", ReplyText);
    public static readonly NotificationCopy ReplyAway = new("Sam", "", ReplyAwayText);
    public static readonly NotificationCopy Cold = new("Sam", "", ColdText);
    /// <summary>
    /// The body uses a typographic apostrophe and is compared ordinally, so a straight quote fails.
    /// It is not built from FailureMessage.
    /// </summary>
    public static readonly NotificationCopy Failure = new("Sam", "", "Couldn’t finish: the reply timed out");
    /// <summary>
    /// This literal repeats ApprovalCommand, so changing one means changing the other.
    /// </summary>
    public static readonly NotificationCopy Approval = new("Sam", "", "Wants to run: Sample preview");

    public const string ReplyText = "The draft is ready for review.";

    public const string FailureCode = "timeout";
    public const string FailureMessage = "Provider request timed out.";
    public const string ApprovalCommand = "Sample preview";
    public const string Sender = "Sam";
    public const string ReplyAwayText = "The summary is ready too.";
    public const string ColdText = "Cold launch check: the notes are ready.";

    /// <summary>The payload the failure event carries: the code and the message paired.</summary>
    public static JsonObject FailurePayload() =>
        new() { ["message"] = FailureMessage, ["error_surface"] = new JsonObject { ["code"] = FailureCode } };

    /// <summary>The toast was raised in chat A's group, with the expected kind, words, and buttons.</summary>
    public static string? Raised(ToastRecord? record, string kind, NotificationCopy expected, string storedA, bool buttons)
    {
        if (record is null) { return $"no {kind} toast was raised for chat A"; }
        LocalToast toast = record.Toast;
        if (toast.Kind != kind) { return $"the toast is {toast.Kind}, not {kind}"; }
        // The group is compared against the key derived from the stored chat id, not the raw id.
        if (toast.Group != LocalToast.Key(storedA)) { return $"the {kind} toast isn't in chat A's group ({toast.Group})"; }
        if (toast.Title != expected.Title) { return $"the {kind} toast's title reads «{toast.Title}», not «{expected.Title}»"; }
        if (toast.Subtitle != expected.Subtitle) { return $"the {kind} toast's subtitle reads «{toast.Subtitle}», not «{expected.Subtitle}»"; }
        if (toast.Body != expected.Body) { return $"the {kind} toast's body reads «{toast.Body}», not «{expected.Body}»"; }
        // Titles are joined in order, so "Deny, Approve Once" fails the approval check.
        string titles = string.Join(", ", toast.Buttons.Select(b => b.Title));
        if (buttons && titles != "Approve Once, Deny")
        {
            return $"the {kind} toast's buttons are [{titles}], not Approve Once and Deny";
        }

        // Any button on a reply or failure toast fails.
        if (!buttons && toast.Buttons.Count > 0) { return $"the {kind} toast has buttons [{titles}]"; }
        return null;
    }

    /// <summary>Recorded only when Windows skipped a toast the app decided to show.</summary>
    /// <remarks>Windows sits between the payload and the user, and may drop a toast the app decided to show.</remarks>
    public static string? Gap(IReadOnlyList<ToastRecord> records, ProcessElevation process)
    {
        string label = ProcessElevation.GapLabel(process);
        // An empty record list is reported as a gap rather than passing.
        if (records.Count == 0) { return $"{label}: no toast was decided"; }
        // Only the first toast Windows skipped is named.
        ToastRecord? missed = records.FirstOrDefault(r => r.Delivery == ToastDelivery.NotShown);
        return missed is null ? null : $"{label}: Windows didn't show {missed.Toast.Kind}: {missed.Why}";
    }

    /// <summary>Reads the toast's lines back out of its payload, so a toast missing its title, subtitle, or body fails here.</summary>
    public static string? PayloadShows(string? payloadXml, NotificationCopy copy)
    {
        if (payloadXml is null) { return "Windows has no toast to read back"; }
        List<string> lines;
        // The "text" name has no namespace, so every unqualified text element in the payload
        // counts, whatever binding holds it.
        try { lines = XDocument.Parse(payloadXml).Descendants("text").Select(e => e.Value).ToList(); }
        catch (XmlException) { return "the toast's payload isn't XML"; }
        // Each line must match a whole text element exactly, not a substring.
        if (!lines.Contains(copy.Title)) { return $"Windows's toast doesn't show the title «{copy.Title}»"; }
        // An empty subtitle is the absence of one, not a missing line.
        if (copy.Subtitle.Length > 0 && !lines.Contains(copy.Subtitle)) { return $"Windows's toast doesn't show the subtitle «{copy.Subtitle}»"; }
        if (!lines.Contains(copy.Body)) { return $"Windows's toast doesn't show the body «{copy.Body}»"; }
        return null;
    }

    /// <summary>The activation arguments a button actually arrives with.</summary>
    /// <remarks>Put back through <see cref="NotificationArguments"/> with the empty ones dropped, so the comparison reads what
    /// the toast carries rather than the dictionary the proof built.</remarks>
    public static IReadOnlyList<KeyValuePair<string, string>> AsActivated(IEnumerable<KeyValuePair<string, string>> arguments) =>
        NotificationArguments.Decode(NotificationArguments.Encode(arguments.Where(a => a.Value.Length > 0)));

    /// <summary>The reply toast's click left chat A on screen.</summary>
    public static string? ChatOpened(string? storedOnScreen, string storedA) =>
        storedOnScreen == storedA ? null : $"the reply toast's click left {storedOnScreen ?? "no chat"} on screen, not chat A";

    /// <summary>The away reply was shown, or, failing that, named with Windows's reason: never a silent dropped banner.</summary>
    /// <remarks>A minimized window owes a banner.</remarks>
    public static string? AwayDelivered(ToastRecord? record, ProcessElevation process)
    {
        // A missing record is the app's fault, not the platform's, so it is labelled as a bug.
        if (record is null) { return "bug: no reply toast was raised while the window was minimized"; }
        // List-only also counts as a bug; any other delivery is reported as a platform gap with
        // Windows's reason.
        return record.Delivery switch
        {
            ToastDelivery.Shown => null,
            ToastDelivery.ListOnly => "bug: the reply raised while the window was minimized was list-only, not a banner",
            _ => $"{ProcessElevation.GapLabel(process)}: Windows didn't show the away reply: {record.Why}",
        };
    }

    /// <summary>A warm activation opened the expected chat: loaded, and exactly one more open counted than before the click.</summary>
    public static bool WarmOpened(long before, long now, bool loaded, string? stored) =>
        loaded && now > before && now - before == 1 && stored == "20260929_120000_aabbcc02";

    /// <summary>The banner gap surfaced as proof output rather than left in a playbook sentence: visual arrival is a local
    /// platform observation, while raised toasts and activated sends are app decisions the mock and model can check.</summary>
    public static string BannerObservation(IEnumerable<ToastRecord> records, string setting) =>
        "open gap: banner pixels not verified; app decisions: " + string.Join(", ", records.Select(r => $"{r.Toast.Kind} {r.Delivery}")) +
        "; app notification setting: " + setting;
}
