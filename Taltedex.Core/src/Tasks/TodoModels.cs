using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

// Small data shapes for tasks: pure structure, parsed leniently from JSON.

namespace Taltedex.Core.Tasks;

/// <summary>A concrete artifact a task produced: who, what file or link, when.</summary>
public sealed record TodoMade(string Id, string Title, string Kind, string Ref, string By)
{
    public bool IsYours => string.Equals(By, "you", StringComparison.OrdinalIgnoreCase);
    public bool IsFile => string.Equals(Kind, "file", StringComparison.OrdinalIgnoreCase);
    public bool IsLink => string.Equals(Kind, "link", StringComparison.OrdinalIgnoreCase);
    /// <summary>The link target, only when it's a real http(s) URL (never shows junk).</summary>
    public string? LinkUrl => ValidLinkUrl(Ref);

    public static string? ValidLinkUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return null;
        // Only http and https pass, so mailto, file or script schemes yield null. The result is
        // the normalized AbsoluteUri, not the raw text.
        return string.Equals(u.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(u.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? u.AbsoluteUri
            : null;
    }
}

/// <summary>A close paused for a goodbye ("Close and goodbye" / "Keep open" chips).</summary>
public sealed record TodoCloseOffer(string By, string Text, string At, bool Kept);

/// <summary>A live chat binding: the profile + session to forward the next prompt on.</summary>
public sealed record TodoChat(string Profile, string SessionId)
{
    public static TodoChat? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        // Keys are tried in order "session", "session_id", "id", and without any of them there is
        // no binding. Wire writes only "session", which From reads first.
        var session = J.Text(n, "session") ?? J.Text(n, "session_id") ?? J.Text(n, "id");
        return session is null ? null : new TodoChat(J.Text(n, "profile") ?? "default", session);
    }

    /// <summary>Wire form: profile + session.</summary>
    public JsonObject Wire() => new() { ["profile"] = Profile, ["session"] = SessionId };
}

/// <summary>A long page condensed: what it says, and what it needs from you.</summary>
public sealed record TodoPageGist(string Summary, string Next)
{
    public static TodoPageGist? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        var summary = J.Text(n, "summary") ?? "";
        var next = J.Text(n, "next") ?? "";
        // One empty half is kept as "", and only both empty gives null.
        return summary.Length == 0 && next.Length == 0 ? null : new TodoPageGist(summary, next);
    }
}

/// <summary>Where a task came from: app, who, when, and a link back.</summary>
public sealed record TodoFrom(string? App, string? Who, string? At, string? Ref = null, string? Link = null)
{
    public static TodoFrom? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        var app = J.Text(n, "app") ?? J.Text(n, "kind");
        var who = J.Text(n, "who") ?? J.Text(n, "from");
        var at = J.Text(n, "at");
        var r = J.Text(n, "ref");
        var link = TodoMade.ValidLinkUrl(J.Text(n, "link") ?? J.Text(n, "url"));
        // A link that fails ValidLinkUrl counts as absent, so an object holding only a bad link
        // gives null.
        return app is null && who is null && at is null && r is null && link is null
            ? null
            : new TodoFrom(app, who, at, r, link);
    }

    /// <summary>"WhatsApp · Team · Jan 9": the provenance line under the title.</summary>
    public string Line(DateTimeOffset now, TimeZoneInfo zone)
    {
        var parts = new List<string>();
        // The whitespace check guarantees App[0] exists. Only the first character is uppercased,
        // so "whatsApp" becomes "WhatsApp".
        if (!string.IsNullOrWhiteSpace(App)) parts.Add(char.ToUpperInvariant(App![0]) + App[1..]);
        if (!string.IsNullOrWhiteSpace(Who)) parts.Add(Who!);
        var dt = TodoDates.Moment(At);
        // The date part appears only when Moment returns a value. Otherwise the line is just app
        // and who, and can be empty.
        if (dt is { } moment) parts.Add(TodoWords.MonthDay(moment, now, zone));
        return string.Join(" · ", parts);
    }
}

/// <summary>One note in a task's threaded log: what was said, by whom, when.</summary>
public sealed record TodoLogEntry(string At, string By, string Text, string? Kind = null)
{
    public static TodoLogEntry? From(JsonNode? n)
    {
        if (n is not JsonObject) return null;
        var text = J.Text(n, "text") ?? J.Text(n, "note");
        // Text is required. A missing "at" becomes "" and a missing "by" becomes "default".
        return text is null ? null : new TodoLogEntry(J.Text(n, "at") ?? "", J.Text(n, "by") ?? "default", text, J.Text(n, "kind"));
    }
}
