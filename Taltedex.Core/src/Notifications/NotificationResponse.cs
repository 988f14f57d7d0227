using System.Collections.Generic;
using System.Linq;

namespace Taltedex.Core.Notifications;

/// A chat a banner points at: the stored id, falling back to the session id, and the profile.
/// Null when neither id is valid.
public sealed record NotificationTarget(string Stored, string Profile)
{
    public static NotificationTarget From(IEnumerable<KeyValuePair<string, string>> args)
    {
        var d = new Dictionary<string, string>();
        // A repeated key keeps its last value.
        foreach (var (k, v) in args) d[k] = v;
        var session = d.GetValueOrDefault("session");
        // The stored id wins when it passes NotificationRules.Valid; the session id is used only
        // when it does not.
        string? stored = d.GetValueOrDefault("stored") is { } st && NotificationRules.Valid(st) ? st
            : NotificationRules.Valid(session) ? session : null;
        if (stored is null) return null!;
        var profile = d.GetValueOrDefault("profile");
        // An empty profile becomes null, so callers test for one case only.
        return new NotificationTarget(stored, string.IsNullOrEmpty(profile) ? null! : profile);
    }
}

/// What a banner's answer carries: the chat it points at and, for an approve or deny action with a request id,
/// the request and the choice.
public sealed record NotificationResponse(NotificationTarget Target, string? Request, bool? Approve)
{
    public static NotificationResponse From(IEnumerable<KeyValuePair<string, string>> args)
    {
        // Materialised once because the pairs are read twice, here and in NotificationTarget.From.
        var pairs = args.ToList();
        var d = new Dictionary<string, string>();
        foreach (var (k, v) in pairs) d[k] = v;
        string action = d.GetValueOrDefault("action");
        string request = d.GetValueOrDefault("request");
        // It needs both an approve or deny action and a non-empty request id; otherwise Request
        // and Approve are both null.
        bool answering = action is "approve" or "deny" && !string.IsNullOrEmpty(request);
        // Target is null when no valid id was found.
        return new NotificationResponse(NotificationTarget.From(pairs), answering ? request : null,
            answering ? action == "approve" : null);
    }
}
