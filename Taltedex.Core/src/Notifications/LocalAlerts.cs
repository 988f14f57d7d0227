namespace Taltedex.Core.Notifications;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Taltedex.Core.Questions;
using Taltedex.Core.Settings;

/// <summary>
///     One local alert ready to post on every client platform. <see cref="SuppressDisplay" />
///     is set for completed replies while the app is in front with banners on.
/// </summary>
public sealed record LocalToast(
    string Id,
    string Kind,
    string Tag,
    string Group,
    string Title,
    string Subtitle,
    string Body,
    IReadOnlyList<KeyValuePair<string, string>> Arguments,
    bool SuppressDisplay,
    int Epoch)
{
    /// <summary>
    /// Empty unless an approval qualifies for action buttons.
    /// </summary>
    public IReadOnlyList<ToastButton> Buttons { get; init; } = [];

    /// <summary>Profile avatar face.</summary>
    public string Face { get; init; } = "";

    /// <summary>
    ///     A deterministic toast identity. Keys longer than 64 characters are replaced by
    ///     a truncated SHA-256 hash, so the same raw key always yields the same tag.
    /// </summary>
    public static string Key(string raw) =>
        raw.Length <= 64 ? raw : "h" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..40];
}

public sealed record ToastButton(string Title, IReadOnlyList<KeyValuePair<string, string>> Arguments);

/// <summary>
///     A skipped alert names its reason; otherwise it carries the toast to post.
/// </summary>
public sealed record AlertDecision(LocalToast? Toast, string Skipped)
{
    public static AlertDecision Skip(string why) => new(null, why);
}

/// <summary>
///     The local alert decision. It owns the dedup keys, the stored/runtime identity
///     pair, the viewing window, the preference gates, and the event epoch.
/// </summary>
public sealed class LocalAlerts(
    Func<NotificationPrefs> prefs,
    Func<bool> banners,
    Func<string, bool> muted,
    Func<bool> inFront,
    Func<bool> active)
{
    private readonly object _gate = new();
    private readonly HashSet<string> _seen = [];
    private readonly Queue<string> _order = [];

    /// <summary>Runtime (live, client) session id the user has on screen.</summary>
    public string? Viewing { get; private set; }

    /// <summary>Stored (profile-agnostic) session id the user has on screen.</summary>
    public string? ViewingStored { get; private set; }

    /// <summary>Advanced by <see cref="Clear" />.</summary>
    public int Epoch { get; private set; }

    /// <summary>Record which chat the UI is showing.</summary>
    public void Focus(string? runtime, string? stored)
    {
        lock (_gate)
        {
            Viewing = runtime;
            ViewingStored = stored;
        }
    }

    /// <summary>
    ///     Forgets every alert already seen and the chat on screen, and advances the
    ///     epoch so toasts built before the call are no longer posted.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // Any toast built before this carries the old epoch, so MayPost rejects it.
            Epoch++;
            _seen.Clear();
            _order.Clear();
            Viewing = ViewingStored = null;
        }
    }

    /// <summary>False once <see cref="Clear" /> has run since the toast was built.</summary>
    public bool MayPost(LocalToast toast)
    {
        lock (_gate)
        {
            return toast.Epoch == Epoch;
        }
    }

    // --- chat: turn end ----------------------------------------------------

    /// <param name="runtime">Runtime id from the stream / event.</param>
    /// <param name="seq"><c>session.patch</c> sequence number, if known.</param>
    /// <param name="failed">True when the turn ended in an error.</param>
    public AlertDecision ObserveTurnEnd(string runtime, long? seq, bool failed, string text, LocalAlertEntry? entry)
    {
        var kind = failed ? "turnError" : "message.complete";
        // Without a seq the id falls back to a text hash, so two turns in one runtime with
        // identical text count as one alert. The seq is formatted with the invariant culture so
        // the id does not vary with locale.
        var id = $"{runtime}:{(seq.HasValue ? seq.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : Stable(text))}:{kind}";
        string? viewing, viewingStored;
        int epoch;
        // The key is recorded before the screen, preference and mute gates, so an event skipped by
        // any of them still counts as seen and will not alert on a repeat.
        lock (_gate)
        {
            if (!Remember(id)) return AlertDecision.Skip("already alerted");
            viewing = Viewing;
            viewingStored = ViewingStored;
            // The viewing ids and epoch are copied under the lock. The prefs, active, muted,
            // inFront and banners callbacks then run without holding _gate.
            epoch = Epoch;
        }

        var stored = entry?.Stored ?? runtime;
        // Skips when the rules say the chat is on screen, or when the live runtime id matches the
        // runtime on screen.
        if (!NotificationRules.ShouldPost(stored, active(), viewing ?? viewingStored, viewingStored)
            || runtime == viewing)
            return AlertDecision.Skip("chat on screen");
        var previewText = failed ? text : NotificationText.Preview(text, NotificationText.PreviewMax);
        var current = prefs();
        if (!current.Allows(NotificationRules.Preference(kind))) return AlertDecision.Skip("preference off");
        if (NotificationRules.Silenced(kind) && entry is { Profile: { Length: > 0 } p } && muted(p))
            return AlertDecision.Skip("muted");

        var copy = NotificationText.Notification(kind, entry?.Who, previewText, null, null, current.Previews);
        var stored2 = entry?.Stored ?? stored;
        var arguments = new List<KeyValuePair<string, string>>
        {
            new("session", stored), new("stored", stored2), new("request", ""), new("kind", kind),
            new("profile", entry?.Profile ?? ""),
        };
        var foreground = inFront();
        // Only completed replies are suppressed, and only while the app is in front with banners
        // on. Errors always display.
        var suppress = kind == "message.complete" && foreground && banners();
        return new AlertDecision(new LocalToast(id, kind, LocalToast.Key(id), LocalToast.Key(stored2),
            copy.Title, copy.Subtitle, copy.Body, arguments, suppress, epoch), "");
    }

    // --- room chats ---------------------------------------------------------

    public AlertDecision ObserveRoomReply(string session, string id, string text,
        LocalAlertEntry entry, string face)
    {
        int epoch;
        lock (_gate)
        {
            if (!Remember(id)) return AlertDecision.Skip("already alerted");
            epoch = Epoch;
        }

        var current = prefs();
        if (!current.Allows(NotificationRules.Preference("message.complete")))
            return AlertDecision.Skip("preference off");
        if (NotificationRules.Silenced("message.complete") && entry.Profile.Length > 0 && muted(entry.Profile))
            return AlertDecision.Skip("muted");

        var copy = NotificationText.Notification("message.complete", entry.Who, text, null, null,
            current.Previews);
        var stored = entry.Stored;
        var arguments = new List<KeyValuePair<string, string>>
        {
            new("session", session), new("stored", stored), new("request", ""),
            new("kind", "message.complete"), new("profile", entry.Profile),
        };
        // Room replies have no on-screen check, and the same foreground-and-banners condition
        // becomes SuppressDisplay.
        var push = inFront() && banners();
        return new AlertDecision(new LocalToast(id, "message.complete", LocalToast.Key(id), LocalToast.Key(stored),
            copy.Title, copy.Subtitle, copy.Body, arguments, push, epoch) { Face = face }, "");
    }

    // --- approval/clarify/input requests ----------------------------------

    public static string RequestTag(string requestId) => LocalToast.Key("request-" + requestId);

    public AlertDecision ObserveRequest(string id, PromptKind kind, string runtime,
        JsonObject parameters, LocalAlertEntry? entry)
    {
        string? viewing, viewingStored;
        int epoch;
        lock (_gate)
        {
            // The prefix keeps request ids apart from turn-end and room keys in the same dedup
            // set.
            if (!Remember("request:" + id)) return AlertDecision.Skip("already alerted");
            viewing = Viewing;
            viewingStored = ViewingStored;
            epoch = Epoch;
        }

        var kindName = kind == PromptKind.Approval ? "approval.request" : "input";
        var stored = entry?.Stored ?? runtime;
        if (!NotificationRules.ShouldPost(stored, active(), viewing ?? viewingStored, viewingStored)
            || runtime == viewing)
            return AlertDecision.Skip("chat on screen");

        string subject;
        string context;
        switch (kind)
        {
            case PromptKind.Approval:
                subject = NotificationText.CommandSummary(Str(parameters, "command") ?? "", 120);
                context = NotificationText.Preview(Str(parameters, "description") ?? "", NotificationText.PreviewMax);
                break;
            case PromptKind.Clarify:
                // Uses the first entry of a non-empty questions array, falling back to a top-level
                // question string.
                var questions = parameters?["questions"] as JsonArray;
                subject = NotificationText.Preview((questions is { Count: > 0 } ? Str(questions[0], "question") : null)
                                  ?? Str(parameters, "question") ?? "", NotificationText.PreviewMax);
                context = "";
                break;
            default:
                subject = NotificationText.Preview(NotificationText.ValueRequestLine(kind, parameters), NotificationText.PreviewMax);
                context = "";
                break;
        }

        // Only approvals carry a request id, so clarify and input toasts never get buttons.
        var requestId = kind == PromptKind.Approval ? id : "";
        var current = prefs();
        if (!current.Allows(NotificationRules.Preference(kindName)))
            return AlertDecision.Skip("preference off");
        if (NotificationRules.Silenced(kindName) && entry is { Profile: { Length: > 0 } p } && muted(p))
            return AlertDecision.Skip("muted");

        var copy = NotificationText.Notification(kindName, entry?.Who, subject, null, context,
            current.Previews);
        var stored2 = entry?.Stored ?? stored;
        var arguments = new List<KeyValuePair<string, string>>
        {
            new("session", stored), new("stored", stored2), new("request", requestId),
            new("kind", kindName), new("profile", entry?.Profile ?? ""),
        };
        var commandSummary = kind == PromptKind.Approval
            ? NotificationText.CommandSummary(subject, 120) : "";
        // Approve and Deny need previews on, an approvable command summary, a valid stored id and
        // an approval request id. Each button repeats the toast arguments plus an action.
        IReadOnlyList<ToastButton> buttons = current.Previews &&
                                             NotificationText.Approvable(commandSummary) &&
                                             NotificationRules.Valid(stored) && requestId.Length > 0
            ? [
                new ToastButton("Approve Once",
                    [..arguments, new KeyValuePair<string, string>("action", "approve")]),
                new ToastButton("Deny", [..arguments, new KeyValuePair<string, string>("action", "deny")]),
            ]
            : [];
        // This tag equals RequestTag(id), so callers can find or replace the toast from the
        // request id alone.
        var tagSource = "request-" + id;
        return new AlertDecision(new LocalToast(tagSource, kindName, LocalToast.Key(tagSource), LocalToast.Key(stored2),
            copy.Title, copy.Subtitle, copy.Body, arguments, false, epoch) { Buttons = buttons }, "");
    }

    // --- internals ----------------------------------------------------------

    private static string? Str(System.Text.Json.Nodes.JsonNode? n, string key) =>
        n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Bounded dedup that the caller must run under _gate. Only the newest 512 keys are kept, so
    /// once a key falls out of the queue the same event can alert again.
    /// </summary>
    private bool Remember(string key)
    {
        if (!_seen.Add(key)) return false;
        _order.Enqueue(key);
        if (_order.Count > 512) _seen.Remove(_order.Dequeue());
        return true;
    }

    /// <summary>Stable id when no seq is available.</summary>
    private static string Stable(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
}
