namespace Taltedex.Core.PhoneCalls;

/// <summary>
/// Taltedex Phone Call Link — the agent proposes a call with this and the user confirms.
/// Scheme: <c>taltedex://</c> host <c>phone-call</c>. Params: to, goal, optional name, voicemail.
/// </summary>
public sealed record PhoneProposal(
    string To,
    string Goal,
    string? Name = null,
    PhoneVoicemailChoice Voicemail = PhoneVoicemailChoice.HangUp)
{
    public string ToUri()
    {
        var parts = new List<string>
        {
            "to=" + Uri.EscapeDataString(To),
            "goal=" + Uri.EscapeDataString(Goal),
        };
        if (!string.IsNullOrWhiteSpace(Name))
        {
            parts.Add("name=" + Uri.EscapeDataString(Name));
        }
        if (Voicemail == PhoneVoicemailChoice.LeaveMessage)
        {
            parts.Add("voicemail=leave");
        }
        return $"taltedex://phone-call?{string.Join("&", parts)}";
    }

    public static PhoneProposal? TryParse(string? rawUri, bool fromChat = true)
    {
        // With fromChat false the result is always null, whatever the URI.
        if (!fromChat || string.IsNullOrWhiteSpace(rawUri))
        {
            return null;
        }
        if (!Uri.TryCreate(rawUri.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (!string.Equals(uri.Scheme, "taltedex", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (!string.Equals(uri.Host, "phone-call", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var q = ParseQuery(uri.Query);
        // The link is rejected when "to" is absent or when NormalizeDestination returns null for
        // it.
        if (!q.TryGetValue("to", out var rawTo)
            || PhoneFormatting.NormalizeDestination(rawTo, "1") is not { } to)
        {
            return null;
        }
        if (!q.TryGetValue("goal", out var goal) || string.IsNullOrWhiteSpace(goal))
        {
            return null;
        }
        goal = goal.Trim();
        // The goal is trimmed before the cap, so a 1,200-character goal keeps its first 1,000
        // characters.
        if (goal.Length > 1000)
        {
            goal = goal[..1000];
        }

        string? name = null;
        if (q.TryGetValue("name", out var rawName) && !string.IsNullOrWhiteSpace(rawName))
        {
            name = rawName.Trim();
            // The name is capped at 80 characters after trimming.
            if (name.Length > 80)
            {
                name = name[..80];
            }
        }

        // Only "leave", in any case and with surrounding whitespace ignored, selects LeaveMessage;
        // any other value or no value gives HangUp.
        var voicemail = q.TryGetValue("voicemail", out var v)
                        && string.Equals(v.Trim(), "leave", StringComparison.OrdinalIgnoreCase)
            ? PhoneVoicemailChoice.LeaveMessage
            : PhoneVoicemailChoice.HangUp;

        return new PhoneProposal(to, goal, name, voicemail);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Uri.Query keeps its leading '?', which must be removed before splitting.
        var q = query.TrimStart('?');
        if (q.Length == 0)
        {
            return dict;
        }
        foreach (var pair in q.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = pair.IndexOf('=');
            // '+' becomes a space before unescaping. ToUri's EscapeDataString writes a leading +
            // as %2B, so that + survives, but an unescaped + in a hand-written link decodes as a
            // space.
            var key = Uri.UnescapeDataString((i >= 0 ? pair[..i] : pair).Replace('+', ' '));
            var val = i >= 0
                ? Uri.UnescapeDataString(pair[(i + 1)..].Replace('+', ' '))
                : "";
            // For repeated keys the last value wins; a pair with no '=' maps its key to an empty
            // string.
            dict[key] = val;
        }
        return dict;
    }
}
