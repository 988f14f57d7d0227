namespace Taltedex.Core.Notifications;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;
using Taltedex.Core.Rpc;

/// <summary>
/// Pure logic behind desktop notifications. The shell observes the socket and
/// posts WinRT toasts; everything about *what* to post and *what it says* lives
/// here so it can be unit tested without a tray, a toast service or a window.
/// </summary>
public static partial class NotificationRules
{
    /// <summary>
    /// Whether a session id has a usable shape: non-empty, at most 160 characters,
    /// and only letters, digits, '_' and '-'.
    /// </summary>
    public static bool Valid(string session) =>
        !string.IsNullOrEmpty(session) && session.Length <= 160 && IdShape().IsMatch(session);

    /// <summary>
    /// The pattern needs at least one character. Valid checks null, empty and the 160-character cap
    /// first, because IsMatch throws on null.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]+\z")]
    private static partial Regex IdShape();

    /// <summary>
    /// A notification is posted for a background finish, and suppressed only
    /// when the user can see that exact session. Viewing the Sessions *list*
    /// does not suppress a finished session.
    /// </summary>
    /// <param name="active">The app is in the foreground.</param>
    /// <param name="viewing">The canonical URL the foreground tab has open, or ""
    /// when it isn't on a session route.</param>
    /// <param name="viewingStored">The same tab's id the GATEWAY knows it by. Usually
    /// a different column of the same row than `session` is, so it is also checked.</param>
    public static bool ShouldPost(string session, bool active, string viewing, string viewingStored) =>
        !active || (session != viewing && session != viewingStored);

    /// <summary>The preference key that governs an event kind.</summary>
    public static string Preference(string kind) => kind switch
    {
        "approval.request" => "approval",
        "message.complete" => "turnDone",
        _ => kind,
    };

    /// <summary>Whether an event kind is one of the turn-finished kinds.</summary>
    public static bool Silenced(string kind) =>
        kind is "message.complete" or "turnDone" or "backgroundDone";
}

/// <summary>
/// How a gateway's session event says it ended — the ONE reading of it.
/// </summary>
/// <param name="Failed">Drives both the copy and the icon — one decision, two panes.</param>
public sealed record TurnEnd(bool Failed, string Text)
{
    /// <summary>Null for any other event.</summary>
    public static TurnEnd From(RpcEvent e)
    {
        // Only message.complete and error events describe a turn's end; any other kind yields
        // null.
        if (e.Type != "message.complete" && e.Type != "error") return null;
        JsonNode p = e.Payload;
        // A message.complete whose payload status is "error" is treated like an error event, so
        // both take the failed path.
        if (e.Type == "error" || Str(p, "status") == "error")
        {
            // A missing error_surface gives null here, and Str then returns null for provider and
            // code, not a fault. provider_label is preferred over provider.
            JsonNode s = p?["error_surface"];
            // The reason text falls back from error to message to text, then to "".
            string raw = Str(p, "error") ?? Str(p, "message") ?? Str(p, "text") ?? "";
            return new(true, NotificationText.ErrorReason(raw, provider: Str(s, "provider_label") ?? Str(s, "provider"), code: Str(s, "code")));
        }
        // A successful finish prefers text over rendered, and hands 4000 to Prefix as the limit.
        return new(false, NotificationText.Prefix(Str(p, "text") ?? Str(p, "rendered") ?? "", 4000));
    }

    /// <summary>
    /// A string field of a payload object, or null when the payload is not an
    /// object or the field is missing or not a string, so a stray scalar degrades
    /// to "no text", not a fault.
    /// </summary>
    private static string Str(JsonNode n, string key) =>
        (n as JsonObject)?[key] is JsonValue v && v.TryGetValue<string>(out string s) ? s : null;
}

/// <summary>One locally exposed profile, as the shell needs it: what its windows
/// are titled and which session it was looking at.</summary>
public sealed record LocalAlertEntry(NotificationWho Who, string Stored, string Profile);

/// <summary>
/// Finds which local profile and session a notification belongs to.
/// </summary>
public static class NotificationDirectory
{
    /// <summary>
    /// The entry for a stored session id under a profile, or null when the id is not
    /// valid. It is titled with the profile's bot; the given title is dropped when the
    /// id is that bot's canonical session, or the bot has none.
    /// </summary>
    public static LocalAlertEntry Entry(string profile, string stored, string title, IReadOnlyList<Bot> bots)
    {
        // An id failing Valid yields no entry, so it cannot be matched to a window.
        if (!NotificationRules.Valid(stored)) return null;
        // Null bots or no bot with this profile name leaves owner null: the entry has an empty
        // display name and keeps the given title.
        Bot owner = bots?.FirstOrDefault(b => b.Name == profile);
        // A bot with no canonical SessionRef always matches. Otherwise the stored id must equal
        // either its Id or its OpenId, since the gateway may know the session by either.
        bool match = owner is not null && (owner.Canonical is not SessionRef r || r.Id == stored || r.OpenId == stored);
        return new(new(owner?.DisplayName ?? "",
                       match ? "" : title,
                       "",
                       match),
            stored,
            profile);
    }
}
