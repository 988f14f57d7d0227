/*
 * Turns raw chat events, error text and shell commands into short notification copy, masking
 * anything that looks like a secret. Notification picks fixed or heading-based copy for each event
 * kind. Message text goes through Preview, which redacts, strips markdown with PlainText, folds to
 * one line and clips. Redact applies a fixed sequence of regex passes: token shapes, command-line
 * flags, URL credentials, query parameters and prose like "password is …". It ends with
 * Assignments, which walks key/value pairs and lets SecretKeyKind and MaskValue decide for each
 * value. All regex work shares one cache of compiled patterns, and all lengths are counted in text
 * elements rather than UTF-16 units.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Questions;

namespace Taltedex.Core.Notifications;

/// <summary>
/// Notification copy and privacy rules for the client's user-facing strings:
/// variant-by-variant title and body copy, the preview privacy mode, error reasons, and
/// redaction of secrets (service token shapes, <c>KEY=value</c> secrets, command-line passwords,
/// URL userinfo).
/// </summary>
public static class NotificationText
{
    /// <summary>
    /// Default clip length for previews, counted in text elements by Count; Clip's result, ellipsis
    /// included, never exceeds it.
    /// </summary>
    public const int PreviewMax = 180;
    /// <summary>
    /// Placeholder that replaces every masked secret; Approvable looks for it, so a summary
    /// carrying it is never approvable.
    /// </summary>
    public const string Redacted = "••••";

    /// <summary>
    /// Value shape shared by Assignments and the "password is" pass. Groups in order: double-quoted
    /// content and its optional closing quote, single-quoted content and its optional closing
    /// quote, then a bare run that stops at whitespace, quotes, backticks or angle brackets.
    /// Because the closing quote is optional, an unterminated quote still matches, and Valued
    /// reproduces whichever quote was present.
    /// </summary>
    private const string Value = """(?:"([^"]+)("?)|'([^']+)('?)|([^\s"'`<>]+))""";
    /// <summary>
    /// Key shape: an identifier-like run of up to 40 characters on either side of a secret-ish
    /// fragment, not preceded by another identifier character. It also matches words such as
    /// "monkey"; SecretKeyKind returns "" for those, and MaskValue then leaves their values alone.
    /// </summary>
    private const string Key = """(?<![A-Za-z0-9_.-])([A-Za-z0-9_.-]{0,40}?(?:pass|pw|secret|token|key|auth|credential|sig)[A-Za-z0-9_.-]{0,40})""";
    /// <summary>
    /// One command-line argument: a double- or single-quoted string whose closing quote may be
    /// missing, or a bare run without whitespace or quotes.
    /// </summary>
    private const string Argument = """("[^"]*"?|'[^']*'?|[^\s"']+)""";

    /// <summary>
    /// Every character CommandSummary treats as a line break, including vertical tab, form feed,
    /// NEL and the Unicode line and paragraph separators, so a command behind any of them still
    /// counts as an extra line.
    /// </summary>
    private static readonly char[] NewLines = ['\n', '\r', '\v', '\f', '\x85', '\u2028', '\u2029'];

    /// <summary>
    /// Fixed reasons for server error codes; ErrorReason consults this table only after its
    /// rate-limit and open-elsewhere checks.
    /// </summary>
    private static readonly Dictionary<string, string> KnownErrors = new()
    {
        ["auth"] = "the AI service rejected the sign-in",
        ["auth_permanent"] = "the AI service rejected the sign-in",
        ["billing"] = "out of credits",
        ["context_overflow"] = "this conversation is too long",
        ["payload_too_large"] = "this message is too large",
        ["timeout"] = "the reply timed out",
        ["stream_drop"] = "the reply was cut off",
        ["overloaded"] = "the AI service is overloaded",
        ["server_error"] = "the AI service had a problem",
        ["model_not_found"] = "this model isn’t available",
        ["content_policy_blocked"] = "the AI service declined this request",
        ["disk_full"] = "the disk on the computer running Taltedex is full",
        ["loop_error"] = "Taltedex got stuck in a loop",
    };

    /// <summary>
    /// Words, or adjacent words joined together, that make SecretKeyKind return "strong"; joining
    /// lets api_key or clientSecret hit apikey and clientsecret.
    /// </summary>
    private static readonly HashSet<string> StrongKeys =
    [
        "password", "passwd", "passphrase", "passcode", "secret", "secrets", "credential",
        "credentials", "apikey", "accesskey", "privatekey", "secretkey", "authtoken",
        "accesstoken", "refreshtoken", "idtoken", "sessiontoken", "clientsecret", "bearertoken",
    ];

    /// <summary>
    /// Any of these words anywhere in a key makes it a password key, which is checked before strong
    /// and weak.
    /// </summary>
    private static readonly HashSet<string> PasswordKeys =
        ["password", "passwd", "passphrase", "passcode"];

    /// <summary>
    /// Generic words that make a key "weak": its value is masked only when it looks opaque, so
    /// "token: ready" survives.
    /// </summary>
    private static readonly HashSet<string> WeakKeys =
        ["token", "tokens", "key", "keys", "auth", "authorization", "bearer", "signature", "sig"];

    /// <summary>
    /// Ordinary words that are not treated as a secret when they appear bare after a password or
    /// strong key, so "password: required" stays readable; Phrase also stops at them.
    /// </summary>
    private static readonly HashSet<string> ProseWords =
    [
        "the", "a", "an", "i", "we", "you", "your", "my", "our", "their", "his", "her", "its", "it",
        "this", "that", "these", "those", "same", "not", "no", "none", "null", "nil", "true", "false",
        "yes", "required", "optional", "hidden", "redacted", "empty", "blank", "unset", "unchanged",
        "provided", "needed", "missing", "see", "use", "is", "was", "are", "be", "will", "should",
        "must", "can", "set", "reset", "changed", "stored", "saved", "sent", "and", "or", "in", "on",
        "at", "for", "from", "with", "of", "to", "if", "when", "only", "also", "still", "just", "now",
        "here", "there", "below", "above", "as", "by", "via",
    ];

    /// <summary>
    /// Process-wide cache of compiled patterns keyed by pattern text and options, shared across
    /// threads; it is filled only from the literal patterns in this class.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, RegexOptions), Regex>
        Compiled = new();

    /// <summary>
    /// Builds the title, subtitle and body for one event. The test, plugin and credits kinds return
    /// early with the caller's title and body passed through Bounded. Every other kind takes its
    /// title from the sanitized sender, group or chat, and its body from the text according to
    /// kind. With previews off, the title and subtitle are empty, and the body names at most the
    /// sender and group, never the text or the chat name.
    /// </summary>
    public static NotificationCopy Notification(
        string kind, NotificationWho? who, string text,
        string? title = null, string? body = null, bool previews = true)
    {
        switch (kind)
        {
            case "test":
                // Test notifications show the caller's body even with previews off; the plugin and
                // credits branches swap in fixed text in that case.
                return new NotificationCopy(Bounded(title, "IxdaZo"), "", Bounded(body, "Notifications are working."));
            case "plugin":
                return new NotificationCopy(Bounded(title, "IxdaZo"), "",
                    previews ? Bounded(body, "Notifications are working.") : "Open IxdaZo to see what’s new");
            case "credits":
                return new NotificationCopy(Bounded(title, "Credits"), "",
                    previews ? Bounded(body, "Your credit balance changed.") : "Your credit balance changed");
        }

        // A missing who is treated as all-empty; otherwise every name is flattened, redacted and
        // clipped before any of it reaches the copy.
        var who_clean = who is { } w ? Sanitized(w) : new NotificationWho("", "", "", false);
        var sender = who_clean.Sender;
        var group = who_clean.Group;
        // A placeholder chat title, or one equal to the sender's name, would only repeat
        // information, so it is dropped.
        var chatName = GenericChat(who_clean.Chat) || who_clean.Chat == sender ? "" : who_clean.Chat;

        // Messages in a group or from a bot are headed by their sender rather than by the chat.
        var isAutomated = who?.Bot == true || group.Length > 0;
        // Example: sender "Ana" in group "Team" gives "Ana · Team". Sender "Ana" in chat "Trip",
        // with no group and no bot, gives "Trip". The same message from a bot gives "Ana", and
        // "Trip" then becomes the subtitle.
        var heading = group.Length > 0
            ? sender.Length == 0 ? group : sender + " · " + group
            : isAutomated || chatName.Length == 0
                ? sender
                : chatName;
        // Each of these kinds is accepted under two spellings, so both must stay in every switch
        // below.
        var isApproval = kind == "approval.request" || kind == "approval";
        var isReply = kind == "message.complete" || kind == "turnDone";

        if (!previews)
        {
            // Example: sender "Ana" and group "Team" give "Ana in Team", so an approval reads "Ana
            // in Team needs your approval"; with neither, the generic sentence is used.
            var subject = sender.Length == 0 ? group : group.Length == 0 ? sender : sender + " in " + group;
            return new NotificationCopy("", "", kind switch
            {
                _ when isApproval => subject.Length == 0
                    ? "A request needs your approval"
                    : subject + " needs your approval",
                "input" => subject.Length == 0
                    ? "A question is waiting for your answer"
                    : subject + " is waiting for your answer",
                _ when isReply => subject.Length == 0 ? "New reply" : "New reply from " + subject,
                "turnError" => subject.Length == 0
                    ? "A reply couldn’t finish"
                    : subject + " couldn’t finish a reply",
                "backgroundDone" => "A background task finished",
                _ => "Open IxdaZo to see what’s new",
            });
        }

        // Titles say what happened.
        var fallback = isApproval ? "Approval needed"
            : kind == "input" ? "Question"
            : isReply ? "New reply"
            : kind == "turnError" ? "Reply failed"
            : kind == "backgroundDone" ? "Background task"
            : "IxdaZo";
        var title_text = heading.Length > 0 ? heading : fallback;

        // The chat name becomes the subtitle only when it isn't already the title and there is no
        // group, whose name is in the title instead.
        var subtitle = group.Length == 0 && chatName != title_text ? chatName : "";
        // Every kind but approval tests this preview; when it is empty, as with whitespace-only
        // text, the kind's fixed sentence is used.
        var preview = Preview(text ?? "");

        // Approvals prefer the first line of the command, then the cleaned body. Errors use a
        // 150-element preview, so with the "Couldn’t finish: " prefix the body stays within
        // PreviewMax.
        var detail = kind switch
        {
            "approval.request" or "approval" => CommandSummary(text ?? "") is { Length: > 0 } summary
                ? "Wants to run: " + summary
                : Preview(body ?? "") is { Length: > 0 } cleaned ? cleaned : "Needs your approval",
            "input" => preview.Length == 0 ? "Waiting for your answer" : preview,
            "message.complete" or "turnDone" => preview.Length == 0 ? "New reply" : preview,
            "turnError" => preview.Length == 0
                ? "Couldn’t finish this reply"
                : "Couldn’t finish: " + ErrorSentence(Preview(text ?? "", 150)),
            "backgroundDone" => preview.Length == 0 ? "A background task finished" : preview,
            _ => preview.Length == 0 ? "Open IxdaZo to see what’s new" : preview,
        };
        return new NotificationCopy(title_text, subtitle, detail);
    }

    /// <summary>
    /// Every field bounded and redacted. Callers pass whatever they already have, so safety
    /// has to live here rather than trusting each call site to remember it.
    /// </summary>
    public static NotificationWho Sanitized(NotificationWho who)
    {
        // Same order as Bounded: flatten first so Redact sees the value on one line, then clip, so
        // that a token cut short can't fall below a pattern's minimum length and escape masking.
        string Named(string value, int max)
            => Clip(Redact(OneLine(value)), max);
        // Limits are in text elements: 60 for sender and group, 80 for the chat title; Bot is
        // copied unchanged.
        return new NotificationWho(Named(who.Sender, 60), Named(who.Chat, 80), Named(who.Group, 60), who.Bot);
    }

    /// <returns>Whether a chat title is absent or a placeholder the server hands out by default.</returns>
    public static bool GenericChat(string title)
        => title.ToLowerInvariant() is "bot chat" or "new chat" or "untitled" or "new session"
            or "new conversation" or "untitled session" or "untitled chat" or "chat" or "";

    /// <returns><paramref name="text"/> with every run of whitespace folded into a single space.</returns>
    public static string OneLine(string text)
        => Replace(text, @"\s+", (string[] _) => " ").Trim();

    /// <summary>
    /// The one-line sentence for an interactive value request, naming the site or password
    /// manager when the request carries one.
    /// </summary>
    public static string ValueRequestLine(PromptKind kind, JsonObject parameters)
    {
        // Reads a parameter as a trimmed string. A missing key, a null object, a non-string JSON
        // value or a blank string yields null, so the ?? chains below fall through to the next
        // option.
        string? Value(string key) =>
            (parameters?[key] as JsonValue) is { } v
            && v.TryGetValue<string>(out var s)
            && s is { } text
            && text.Trim().Length > 0
                ? text.Trim()
                : null;
        // Sudo ignores the parameters; unknown kinds show the caller's own prompt text, trimmed,
        // when there is one.
        return kind switch
        {
            PromptKind.Sudo => "Your administrator password is needed",
            PromptKind.VaultUnlock =>
                "Unlock " + (Value("display_name") ?? Value("backend") ?? "your password manager") + " to continue",
            PromptKind.VaultSaveLogin =>
                (Value("site") ?? Value("origin")) is { } site
                    ? "Save your " + site + " login?"
                    : "Save a login?",
            PromptKind.VaultCode =>
                Value("site") is { } code
                    ? "A verification code for " + code + " is needed"
                    : "A verification code is needed",
            _ => Value("prompt") ?? "A password or secret is needed",
        };
    }

    /// <summary>
    /// A command summary can be approved only when it is complete: not cut to fit and not
    /// carrying a redaction placeholder.
    /// </summary>
    public static bool Approvable(string summary)
        => summary.Length > 0
            && !summary.EndsWith('…')
            && !summary.Contains(Redacted, StringComparison.Ordinal);

    /// <returns><paramref name="markdown"/> cleaned up ready for a notification.</returns>
    public static string Preview(string markdown, int max = PreviewMax)
        => Clip(OneLine(Redact(PlainText(Redact(markdown)))), max);

    /// <summary>
    /// Shortens text to at most max text elements ending in "…", preferring a word boundary.
    /// Example with max 10 and "hello world foo": the prefix is "hello wor"; backing up to the last
    /// space would leave 5 elements, under the required 6, so the result is "hello wor…".
    /// </summary>
    public static string Clip(string text, int max = PreviewMax)
    {
        if (Count(text) <= max)
        {
            return text;
        }

        // One element is held back for the ellipsis.
        var prefix = Prefix(text, max - 1);
        var space = prefix.LastIndexOf(' ');
        // Backing up to the last space is allowed only while at least 60% of max remains, so one
        // long word can't shrink the text to almost nothing.
        if (space >= 0 && Count(prefix[..space]) >= (int)(max * 0.6))
        {
            prefix = prefix[..space];
        }
        return Replace(prefix, @"[\s,.;:!?\-–—]+$", _ => "") + "…";
    }

    /// <returns>The first real line of a shell command, cleaned up ready for a notification.</returns>
    public static string CommandSummary(string command, int max = 120)
    {
        // Lines are trimmed of tabs and spaces, and lines that are blank after a full trim are
        // dropped, so blank lines around a command don't count.
        var lines = command.Split(NewLines)
            .Select(l => l.Trim('\t', ' '))
            .Where(l => l.Trim().Length > 0)
            .ToList();
        if (lines.Count == 0)
        {
            return "";
        }
        // Only the first line is shown; it is redacted before whitespace is folded and before it
        // is clipped to max.
        var first = Clip(Replace(Redact(lines[0]), @"\s+", _ => " "), max);
        // A clipped first line already ends in "…"; otherwise further lines are flagged with " …".
        // Either ending makes Approvable return false, so a multi-line command is not approvable
        // from its summary.
        if (lines.Count <= 1 || first.EndsWith('…'))
        {
            return first;
        }
        return first + " …";
    }

    /// <returns>The failure appended to "Couldn't finish".</returns>
    public static string ErrorSentence(string reason)
    {
        // Trailing periods are removed because the sentence is placed after "Couldn’t finish: ".
        var shortened = Replace(reason.Trim(), @"\.+$", _ => "");
        // The leading run of ASCII letters, lowercased, is taken as the first word; "The disk"
        // gives "the".
        var first = new string(shortened.TakeWhile(c => c < 128 && char.IsLetter(c)).ToArray()).ToLowerInvariant();
        var glue = new HashSet<string>(StringComparer.Ordinal)
        {
            "usage", "there", "this", "your", "that", "the", "a", "an", "it",
        };
        // Only a sentence opening with one of these words gets its first letter lowercased, so
        // names and codes keep their case. "The disk is full." becomes "the disk is full";
        // "Timeout." becomes "Timeout".
        if (!glue.Contains(first) || shortened.Length <= 0)
        {
            return shortened;
        }
        return char.ToLowerInvariant(shortened[0]) + shortened[1..];
    }

    /// <summary>
    /// The human reason for an agent failure, the server's own error <c>code</c> resolved first
    /// and the message's wording only as a fallback — so a rate or usage limit reads as what it
    /// is rather than as the internal exception behind it.
    /// </summary>
    public static string ErrorReason(
        string error, string? code = null, string? provider = null,
        double? resetsAt = null, DateTimeOffset? now = null,
        CultureInfo? culture = null, TimeZoneInfo? zone = null)
    {
        // The clock, culture and zone default to now, the current culture and the local zone.
        var clock = now ?? DateTimeOffset.UtcNow;
        // Reset times are Unix seconds held as a double, so the clock is converted with
        // millisecond precision.
        var nowSeconds = clock.ToUnixTimeMilliseconds() / 1000.0;
        // A rate limit is recognized by its code or, failing that, by wording such as a 429 status
        // or "too many requests", matched case-insensitively.
        var rateLimited = code == "rate_limit" || code == "upstream_rate_limit"
            || Matches(error,
                """\b429\b|usage[_ ]limit|rate[_ ]?limit|quota (?:is )?(?:exhausted|exceeded)|too many requests""",
                RegexOptions.IgnoreCase);

        if (rateLimited)
        {
            // A reset time passed in wins, then an absolute one in the message, then a relative wait.
            if (resetsAt == null)
            {
                // An absolute reset stamp in the message must be exactly ten digits of Unix
                // seconds.
                var retryHeader = First(
                    error,
                    """resets?_at["'\s:=]+(\d{10})\b""",
                    RegexOptions.IgnoreCase);
                if (retryHeader != null)
                {
                    resetsAt = double.Parse(retryHeader, CultureInfo.InvariantCulture);
                }
            }

            if (resetsAt == null)
            {
                // Relative waits are tried in this order, and the first that parses wins. Example:
                // "retry after 30s" at now = 1000 sets resetsAt to 1030.
                foreach (var pattern in new[]
                {
                    @"retry after\s+(\d+(?:\.\d+)?)\s*s",
                    """resets?_in_seconds["'\s:=]+(\d+)""",
                    """retry-after["'\s:=]+(\d+)""",
                    """resets? in\s+(\d+)\s*s(?:ec(?:ond)?s?)?\b""",
                })
                {
                    var raw = First(error, pattern, RegexOptions.IgnoreCase);
                    if (raw != null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    {
                        resetsAt = nowSeconds + seconds;
                        break;
                    }
                }
            }

            // The provider's first letter is capitalized: "demo" gives "Demo usage limit".
            var what = string.IsNullOrEmpty(provider)
                ? "Usage limit"
                : provider[..1].ToUpperInvariant() + provider[1..] + " usage limit";
            // An unknown or past reset gives just "Usage limit reached". ErrorSentence lowercases
            // that to "usage limit reached", because "usage" is one of its function words; a
            // provider-prefixed version keeps its capital.
            if (resetsAt is not { } resets || resets <= nowSeconds)
            {
                return ErrorSentence(what + " reached");
            }

            var tz = zone ?? TimeZoneInfo.Local;
            var culture_info = culture ?? CultureInfo.CurrentCulture;
            // The reset instant is converted into the target zone, keeping fractional seconds to
            // the millisecond.
            var moment = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds((long)(resets * 1000)), tz);
            var current = TimeZoneInfo.ConvertTime(clock, tz);
            var time = moment.ToString(culture_info.DateTimeFormat.ShortTimePattern, culture_info);
            // When the reset falls on today's date in that zone, only the time is shown; otherwise
            // a short weekday and date come before it, formatted in the given culture.
            var when = moment.Date == current.Date ? time : moment.ToString("ddd, MMM d", culture_info) + ", " + time;
            return ErrorSentence(what + " reached until " + when);
        }
        // Checked before the known-code table, so a chat owned elsewhere gets this wording
        // whatever the code says.
        if (code == "SESSION_NOT_OWNED" || Matches(error,
                """open in another Taltedex window|another live owner|SESSION_NOT_OWNED|session has another""",
                RegexOptions.IgnoreCase))
        {
            return "this chat is open somewhere else";
        }
        if (code != null && KnownErrors.TryGetValue(code, out var known))
        {
            return known;
        }
        // The reason is the first sentence of at least 12 characters that ends in ., ! or ? and is
        // followed by whitespace; without such a break, the whole 150-element preview is used.
        // Both come from the redacted preview, not from the raw error.
        var firstSentence = First(Preview(error, 150), @"^(.{12,}?[.!?])\s");
        return ErrorSentence(firstSentence ?? Preview(error, 150));
    }

    /// <returns>The meaningful words of markdown: no markup, no raw tags, images shown as [image].</returns>
    public static string PlainText(string markdown)
    {
        // Each kept line carries the punctuation to add if it isn't the last line and has none;
        // this keeps headings and list items readable once OneLine joins the lines.
        var lines = new List<(string Text, string Terminator)>();
        // Holds the opening fence marker while inside a fenced block; empty outside one.
        var fence = "";
        // Only the first 4000 text elements are parsed, and every line-ending style is normalized
        // to \n before splitting.
        foreach (var raw in Prefix(markdown, 4000).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            var marker = First(raw, @"^\s*(`{3,}|~{3,})");
            // Inside a fence, every line is skipped, so an unclosed fence hides the rest of the
            // text.
            if (fence.Length > 0)
            {
                // A closing fence uses the same character and is at least as long as the opener.
                if (marker != null && marker[0] == fence[0] && marker.Length >= fence.Length
                    && raw.Trim()[marker.Length..].Trim().Length == 0)
                {
                    fence = "";
                }
                continue;
            }
            if (marker != null)
            {
                fence = marker;
                // Each fenced block is reduced to a single [code] marker; its contents never reach
                // the preview.
                lines.Add(("[code]", ""));
                continue;
            }
            var line = raw.Trim();
            var terminator = "";
            if (line.Length == 0
                || Matches(line, @"^([-*_]\s*){3,}$")
                || Matches(line, @"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?$"))
            {
                // An empty line, a thematic break and a table alignment row carry no words.
                continue;
            }
            // Blockquote markers are stripped, nested ones included.
            line = Replace(line, "^(>\\s?)+", _ => "");
            // Headings end with ":", and list items and table rows with "."; "# Plan" followed by
            // "- buy milk" becomes "Plan:" then "buy milk".
            if (Matches(line, @"^#{1,6}\s+"))
            {
                line = Replace(line, @"^#{1,6}\s+", _ => "");
                terminator = ":";
            }
            else if (Matches(line, @"^([-*+]|\d{1,3}[.)])\s+"))
            {
                // The bullet or number is removed first, then any task-list checkbox.
                line = Replace(Replace(line, @"^([-*+]|\d{1,3}[.)])\s+", _ => ""), @"^\[[ xX]\]\s+", _ => "");
                terminator = ".";
            }
            else if (line.StartsWith('|'))
            {
                // After the outer pipes are removed, table cells are joined with " · ".
                line = Replace(Replace(line, @"^\||\|$", _ => "").Trim(), @"\s*\|\s*", _ => " · ");
                terminator = ".";
            }
            lines.Add((line, terminator));
        }

        // The last line never gets a terminator, and a line that already ends in punctuation keeps
        // its own.
        var cleaned = string.Join("\n", lines.Select((l, i) =>
            i < lines.Count - 1 && l.Terminator.Length > 0 && !Matches(l.Text, @"[.!?:;,…]$")
                ? l.Text + l.Terminator
                : l.Text));
        // Images are replaced before links; otherwise the link pattern would match an image's
        // bracketed alt text and leave a stray "!".
        cleaned = Replace(cleaned, @"!\[[^\]]*\]\([^)]*\)", _ => "[image]");
        cleaned = Replace(cleaned, """<img\b[^>]*>""", _ => "[image]", RegexOptions.IgnoreCase);
        // Links keep their text, and autolinks keep their URL.
        cleaned = Replace(cleaned, @"\[([^\]]+)\]\([^)]*\)", g => g[1]);
        cleaned = Replace(cleaned, "<(https?://[^>\\s]+)>", g => g[1]);

        var output = new StringBuilder();
        var rest = cleaned;
        // Inline code spans lose only their backticks; just the text between spans goes through
        // Inline, so asterisks and underscores inside code survive.
        var code_span = Rx(@"`[^`\n]+`");
        while (true)
        {
            var found = code_span.Match(rest);
            if (!found.Success)
                break;
            output.Append(Inline(rest[..found.Index]));
            output.Append(found.Value[1..^1]);
            rest = rest[(found.Index + found.Length)..];
        }
        return output.Append(Inline(rest)).ToString();
    }

    // Only HTML tags and inline Markdown syntax — underscores inside ordinary words stay put.
    private static string Inline(string text)
    {
        // Block-level tags become a space so the words on either side don't run together; inline
        // tags are simply removed.
        text = Replace(text,
            """</?(?:br|p|div|li|ul|ol|tr|table|h[1-6]|blockquote|details|summary|pre)\b[^>]*>""",
            _ => " ", RegexOptions.IgnoreCase);
        text = Replace(text,
            """</?(?:a|b|i|u|s|em|strong|span|sup|sub|small|code|kbd|mark|del|ins|thead|tbody|td|th)\b[^>]*>""",
            _ => "", RegexOptions.IgnoreCase);
        // Bold, then single-asterisk and underscore emphasis, then strikethrough. Markers must hug
        // non-space text, and single markers must not touch letters, digits or underscores, so
        // snake_case names and 2*3*4 keep their characters.
        text = Replace(text, @"(\*\*|__)(?=\S)([^\n]+?)(?<=\S)\1", g => g[2]);
        text = Replace(text, @"(?<![A-Za-z0-9_*])\*(?=\S)([^*\n]+?)(?<=\S)\*(?![A-Za-z0-9_*])", g => g[1]);
        text = Replace(text, @"(?<![A-Za-z0-9_])_(?=\S)([^_\n]+?)(?<=\S)_(?![A-Za-z0-9_])", g => g[1]);
        return Replace(text, @"~~(?=\S)([^~\n]+?)(?<=\S)~~", g => g[1]);
    }

    // ── value redaction ──

    // Digits and letters together, with a long alphanumeric run.
    private static bool Random(string text)
        => Matches(text, @"\d")
            && Matches(text, "[A-Za-z]")
            && Matches(text, "[A-Za-z0-9]{16,}");

    /// <returns>Which kind of secret a key names: "password", "strong", "weak" or "".</returns>
    public static string SecretKeyKind(string key)
    {
        // For a key with no lowercase letters, such as PGPASSWORD, the checks below also accept a
        // word that merely ends in a keyword.
        var allCaps = !Matches(key, "[a-z]");
        // Splits camelCase, acronym boundaries and any non-alphanumeric separator into lowercase
        // words: "apiKey" gives api, key; "DB_PASSWORD" gives db, password; "HTTPAuth" gives http,
        // auth.
        var expanded = Replace(
                Replace(Replace(key, "([a-z0-9])([A-Z])", g => g[1] + "_" + g[2]), "([A-Z]+)([A-Z][a-z])", g => g[1] + "_" + g[2])
                    .ToLowerInvariant(),
                "[^a-z0-9]+", _ => " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Adjacent words are joined, so api + key becomes apikey for the strong check.
        var pairs = expanded.Zip(expanded.Skip(1), (a, b) => a + b).ToList();
        var last = expanded.Count > 0 ? expanded[^1] : "";
        // Checked strongest first: a password word anywhere, pass or pw as the last word, pwd as
        // the last of several words, or an all-caps word ending in password or passwd.
        if (expanded.Any(PasswordKeys.Contains)
            || last is "pass" or "pw"
            || (last == "pwd" && expanded.Count > 1)
            || (allCaps && expanded.Any(p => p.EndsWith("password", StringComparison.Ordinal) || p.EndsWith("passwd", StringComparison.Ordinal))))
        {
            return "password";
        }
        if (expanded.Concat(pairs).Any(StrongKeys.Contains)
            || (allCaps && expanded.Any(p => p.EndsWith("secret", StringComparison.Ordinal))))
        {
            return "strong";
        }
        // "HTTPAuth" is weak through auth; "monkey" matches nothing and gets "".
        if (expanded.Any(WeakKeys.Contains) || (allCaps && expanded.Any(p => p.EndsWith("token", StringComparison.Ordinal))))
        {
            return "weak";
        }
        return "";
    }

    /// <summary>
    /// A value counts as opaque when Random holds, or when it is at least 16 hex digits, or 20+
    /// base64/URL-safe characters, or 12+ characters mixing at least two of lowercase, uppercase
    /// and digits. "abc123def456" qualifies by the last rule.
    /// </summary>
    private static bool Opaque(string value)
        => Random(value)
            || (Count(value) >= 16 && Matches(value, @"^[A-Fa-f0-9]+$"))
            || (Count(value) >= 20 && Matches(value, @"^[A-Za-z0-9_./+=-]+$"))
            || (Count(value) >= 12 && new[] { "[a-z]", "[A-Z]", "[0-9]" }
                .Count(p => Matches(value, p)) >= 2);

    /// <summary>
    /// Matches values that name a variable or expression rather than hold a secret: $VAR, ${VAR},
    /// the start of $(…) or ${{…}}, process.env. and os.getenv or os.environ.
    /// </summary>
    private static bool Reference(string value)
        => Matches(value, @"^(?:\$\{?[A-Za-z_][A-Za-z0-9_]*\}?$|\$\(|\$\{\{|process\.env\.|os\.(?:getenv|environ))");

    /// <summary>
    /// A slash path of safe characters where no segment looks random; "/etc/app.conf" passes, and a
    /// path with a long mixed token segment does not.
    /// </summary>
    private static bool FilePath(string value)
        => Matches(value, """^(?:~|\.{1,2})?/[A-Za-z0-9._/-]*$""")
            && !value.Split('/', StringSplitOptions.None).Where(p => p.Length > 0).Any(Random);

    /// <summary>
    /// Decides whether one value after a secret key is masked; returns it unchanged, or Redacted
    /// followed by any trailing punctuation that was trimmed off.
    /// </summary>
    private static string MaskValue(string kind, string value, bool quoted)
    {
        var trimmed = value;
        if (!quoted)
        {
            // Unquoted values lose trailing sentence punctuation before testing, so
            // "password=hunter2," becomes "password=••••,".
            while (trimmed.Length > 0 && ".,;:)]}".Contains(trimmed[^1]))
            {
                trimmed = trimmed[..^1];
            }
        }
        // A value with no kind, no alphanumeric character or a variable reference stays as it is.
        if (kind.Length == 0 || !Matches(trimmed, "[A-Za-z0-9]") || Reference(trimmed))
        {
            return value;
        }
        // Weak keys mask only opaque values that aren't paths. Password and strong keys mask
        // anything except a bare prose word such as "required"; strong keys also keep file paths,
        // and password keys mask even those.
        var mask = kind == "weak"
            ? Opaque(trimmed) && !FilePath(trimmed)
            : (quoted || !ProseWords.Contains(trimmed.ToLowerInvariant()))
              && !(kind == "strong" && FilePath(trimmed));
        return mask ? Redacted + value[trimmed.Length..] : value;
    }

    /// <summary>
    /// Rewrites the value part of one key/value match; g holds the Value groups at indexes 3 to 7,
    /// as produced by both Assignments and the "password is" pass.
    /// </summary>
    private static string Valued(string kind, string[] g)
    {
        // A quoted value keeps its own quote marks around the mask.
        string Quoted(string quote, string content, string end)
        {
            var masked = MaskValue(kind, content, quoted: true);
            // Quoted content that isn't masked as a whole is scanned for nested pairs, as in
            // "user=a password=b".
            return quote + (masked == content ? Assignments(content) : masked) + end;
        }
        if (g[3].Length > 0)
        {
            return Quoted("\"", g[3], g[4]);
        }
        if (g[5].Length > 0)
        {
            return Quoted("'", g[5], g[6]);
        }
        // For a bare value, word is the part before the first comma, semicolon or ampersand.
        var value = g[7];
        var word = new string(value.TakeWhile(c => !",;&".Contains(c)).ToArray());
        if (kind is "password" or "strong")
        {
            // A password or strong secret that is left unmasked up to its first separator is
            // swept again after it; otherwise the whole value is masked.
            if (word.Length > 0 && MaskValue(kind, word, false) == word)
            {
                // When the first part survives, as a prose word does, it is kept, and the rest
                // after the separator is scanned for further pairs.
                return word + Assignments(value[word.Length..]);
            }
            // Otherwise the whole bare value is masked, separators included: "password=abc;x=1"
            // becomes "password=••••".
            return MaskValue(kind, value, false);
        }
        // Weak keys mask only up to the separator and continue from there, so chains joined by &
        // are judged pair by pair.
        return MaskValue(kind, word, false) + Assignments(value[word.Length..]);
    }

    /// <summary>
    /// Finds every key, optional quote and : or = separator followed by a value, and emits the key
    /// and separator unchanged. The value goes to Valued with the key's kind from SecretKeyKind.
    /// Valued can call back into Assignments for the remainder, which covers nested and chained
    /// pairs.
    /// </summary>
    private static string Assignments(string text)
        => Replace(text, Key + """(["']?\s*[:=]\s*)""" + Value,
            g => g[1] + g[2] + Valued(SecretKeyKind(g[1]), g), RegexOptions.IgnoreCase);

    /// <returns>
    /// Length of the leading words of <paramref name="value"/> up to the first prose word,
    /// bracket or trailing punctuation, when there are at least two of them; otherwise 0.
    /// </returns>
    public static int Phrase(string value)
    {
        // "correct horse battery" gives three words and returns 21; "hunter2 is fine" stops at the
        // prose word "is" after one word and returns 0.
        var length = 0;
        var words = 0;
        foreach (Match found in Rx(@"\S+").Matches(value))
        {
            var token = found.Value;
            var thisWord = token;
            // Trailing punctuation is not counted in the length; a word that had some is counted
            // and then ends the phrase.
            while (thisWord.Length > 0 && ".,;:!?)]}".Contains(thisWord[^1]))
            {
                thisWord = thisWord[..^1];
            }
            if (!Matches(thisWord, "[A-Za-z0-9]") || ProseWords.Contains(thisWord.ToLowerInvariant()))
            {
                break;
            }
            // A token opening with a bracket ends the phrase before it.
            if ("([{".Contains(token[0]))
            {
                break;
            }
            words++;
            length = found.Index + thisWord.Length;
            if (thisWord != token)
            {
                break;
            }
        }
        return words >= 2 ? length : 0;
    }

    /// <summary>
    /// Returns the masked form of a flag's argument, or null to leave it, when it has no
    /// alphanumerics, is another flag starting with '-', or is a variable reference. Quotes are
    /// kept, and an unclosed quote stays unclosed: "'hunter2" gives "'••••".
    /// </summary>
    private static string? MaskedArgument(string value)
    {
        var quoted = value.Length > 0 && (value[0] == '"' || value[0] == '\'');
        var quote = quoted ? value[..1] : "";
        var matched = quote.Length > 0 && value.Length > 1 && value.EndsWith(quote);
        var content = matched ? value[1..^1] : value[(quote.Length == 0 ? 0 : 1)..];
        if (!Matches(content, "[A-Za-z0-9]") || content.StartsWith('-') || Reference(content))
        {
            return null;
        }
        return quote.Length > 0 ? quote + Redacted + (matched ? quote : "") : Redacted;
    }

    /// <summary>
    /// A null from MaskedArgument keeps the whole match g[0]; otherwise head, the flag and its
    /// separator, is kept in front of the mask.
    /// </summary>
    private static string Masking(string[] g, string head, string value)
    {
        var masked = MaskedArgument(value);
        return masked == null ? g[0] : head + masked;
    }

    /// <summary>
    /// Clean text before notifications or logging; preserves ordinary prose.
    /// </summary>
    public static string Redact(string text)
    {
        // Masks a token of a known shape only when it also looks random (a digit, a letter and a
        // 16+ alphanumeric run), so the same prefix followed by ordinary words is left alone.
        string Mask(string[] g) => Random(g[0]) ? Redacted : g[0];

        // Private-key blocks are masked through their END line, or to the end of the text when
        // that line is missing.
        var cleaned = Replace(text, "-----BEGIN (?:[A-Z0-9]+ )*PRIVATE KEY-----[\\s\\S]*?(?:-----END (?:[A-Z0-9]+ )*PRIVATE KEY-----|\\z)", _ => Redacted);
        // Three dot-separated segments, the first two starting eyJ as in a JSON Web Token, are
        // masked whole.
        cleaned = Replace(cleaned, @"eyJ[A-Za-z0-9_-]{10,}\.eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]*", _ => Redacted);
        // A numeric id of 8 to 10 digits, a colon and a 30+ character token are masked whole.
        cleaned = Replace(cleaned, @"(?<![0-9])[0-9]{8,10}:[A-Za-z0-9_-]{30,}", _ => Redacted);
        cleaned = Replace(cleaned, @"(?<![A-Za-z0-9])SG\.[A-Za-z0-9_-]{16,}\.[A-Za-z0-9_-]{16,}", _ => Redacted);
        // Three-segment tokens starting with M, N or O go through Mask, so only random-looking
        // ones are hidden.
        cleaned = Replace(cleaned, @"(?<![A-Za-z0-9_-])[MNO][A-Za-z0-9_-]{23,27}\.[A-Za-z0-9_-]{6,7}\.[A-Za-z0-9_-]{27,40}", Mask);
        // Prefixed token shapes, each with a minimum body length and anchored so it can't start
        // mid-word; each match must still pass Random.
        foreach (var token in new[]
        {
            @"(?<![A-Za-z0-9])sk-[A-Za-z0-9_-]{20,}",
            @"(?<![A-Za-z0-9])[rs]k_(?:live|test)_[A-Za-z0-9]{20,}",
            @"(?<![A-Za-z0-9])(?:xai-|gsk_|pplx-|r8_|hf_)[A-Za-z0-9]{20,}",
            @"(?<![A-Za-z0-9])(?:gh[pousr]_[A-Za-z0-9]{30,}|github_pat_[A-Za-z0-9_]{30,}|glpat-[A-Za-z0-9_-]{20,})",
            @"(?<![A-Za-z0-9])xox[abprs]-[A-Za-z0-9-]{10,}",
            @"(?<![A-Za-z0-9])AIza[0-9A-Za-z_-]{35}",
            @"(?<![A-Za-z0-9])(?:AKIA|ASIA)[0-9A-Z]{16}(?![A-Za-z0-9])",
            @"(?<![A-Za-z0-9])npm_[A-Za-z0-9]{30,}",
        })
        {
            cleaned = Replace(cleaned, token, Mask);
        }

        // After an authorization key, the scheme is kept and only the credential is masked:
        // "Authorization: Bearer abc123" becomes "Authorization: Bearer ••••".
        cleaned = Replace(cleaned,
            "(authorization[\"']?\\s*[:=]\\s*[\"']?(?:basic|bearer|token|digest|negotiate|ntlm|apikey|key)\\s+)([^\\s\"'`,;]+)",
            g => Matches(g[2], "[A-Za-z0-9]") ? g[1] + Redacted : g[0],
            RegexOptions.IgnoreCase);
        // A bare bearer credential elsewhere needs 20+ token characters, so "bearer of bad news"
        // stays.
        cleaned = Replace(cleaned, @"(?<![A-Za-z0-9_])(bearer\s+)([A-Za-z0-9._~+/-]{20,}=*)", g => g[1] + Redacted, RegexOptions.IgnoreCase);
        // For -u or --user, the user name and any closing quote are kept: "--user alice:s3cret"
        // becomes "--user alice:••••".
        cleaned = Replace(cleaned,
            @"(?<!\S)(-u|--user)(\s+|=)(?:""([^\s:""]+):([^""]*)(""?)|'([^\s:']+):([^']*)('?)|([^\s:""']+):([^\s""']+))",
            g => g[1] + g[2] + (g[3].Length > 0 ? $"\"{g[3]}:{Redacted}{g[5]}"
                : g[6].Length > 0 ? $"'{g[6]}:{Redacted}{g[8]}"
                : g[9] + ":" + Redacted));
        // Long secret flags take their argument after = or whitespace: "--token abc" becomes
        // "--token ••••", and "--token -v" is left because MaskedArgument refuses a flag.
        cleaned = Replace(cleaned, @"(?<!\S)(--(?:password|passwd|pass|passphrase|token|api-key|apikey|secret|client-secret|auth-token|access-token))(=|\s+)" + Argument,
            g => Masking(g, g[1] + g[2], g[3]));
        // For the database and registry clients listed, a -p password (or -a for redis-cli) is
        // searched for within 200 characters of the same command segment; the optional-spaces
        // group lets "-psecret" become "-p••••".
        cleaned = Replace(cleaned,
            @"(?<![A-Za-z0-9_.-])((?:mysql[A-Za-z0-9_-]*|mariadb[A-Za-z0-9_-]*|mongo(?:sh|dump|restore|import|export)?|sshpass|(?:docker|podman|nerdctl|buildah|skopeo|oras)\s+login|helm\s+registry\s+login)\b[^\n|;&]{0,200}?\s-p|redis-cli\b[^\n|;&]{0,200}?\s-a)([ \t]*)" + Argument,
            g => Masking(g, g[1] + g[2], g[3]));
        // For htpasswd with a flag cluster containing b, the last argument before a separator or
        // the end of text is masked.
        cleaned = Replace(cleaned,
            @"(?<![A-Za-z0-9_.-])(htpasswd\b[^\n|;&]{0,200}?\s-[A-Za-z]*b[A-Za-z]*\b[^\n|;&]{0,300}\s)" + """("[^"]*"?|'[^']*'?|[^\s"'|;&]+)""" + @"(?=[ \t]*(?:[|;&\n]|\z))",
            g => Masking(g, g[1], g[2]));
        cleaned = Replace(cleaned, $@"(?<![A-Za-z0-9+.-])([a-z][a-z0-9+.-]*://[^\s/:@?#]*):([^\s/?#]*)@",
            g => g[2].Length == 0 ? g[0] : g[1] + ":••••@", RegexOptions.IgnoreCase);
        // Userinfo with no colon is masked only when it is at least 8 characters long and opaque,
        // so a short name in "user@host" stays.
        cleaned = Replace(cleaned, @"(?<![A-Za-z0-9+.-])([a-z][a-z0-9+.-]*://)([^\s/:@?#]{8,})@",
            g => Opaque(g[2]) ? g[1] + "••••@" : g[0], RegexOptions.IgnoreCase);
        // Secret query or fragment parameters keep their name, and their value up to the next &,
        // whitespace or # is masked.
        cleaned = Replace(cleaned,
            "([?&#](?:access_token|refresh_token|id_token|auth_token|session_token|token|api_key|apikey|key|secret|client_secret|password|passwd|pass|pwd|auth|jwt|code|sig|signature|x-amz-signature|x-amz-credential|x-amz-security-token)=)[^&\\s#]+",
            g => g[1] + Redacted, RegexOptions.IgnoreCase);
        // Handles prose such as "the password is hunter2" or "token was: x"; g[1] is the noun,
        // g[2] the verb, and the Value groups follow. Quoted values always go on to Valued. Bare
        // ones must look opaque or, after a pass word, contain a non-letter and be at least 4
        // long. So "password is hunter2" is masked, but "token is ready" and "password is
        // required" are not.
        cleaned = Replace(cleaned, @"(?<![A-Za-z0-9_])(api[ _-]?key|access[ _-]?key|secret[ _-]?key|access[ _-]?token|auth[ _-]?token|password|passwd|passcode|passphrase|token|secret)(\s+(?:is|was)\s*:?\s+)" + Value,
            g =>
            {
                var plain = g[7].Length == 0;
                var candidate = plain ? g[3] + g[5] : g[7];
                if (!plain)
                {
                    while (candidate.Length > 0 && ".,;:)]}".Contains(candidate[^1]))
                    {
                        candidate = candidate[..^1];
                    }
                }
                return plain
                        || Opaque(candidate)
                        || (Matches(g[1], "pass", RegexOptions.IgnoreCase)
                            && Matches(candidate, "[^A-Za-z]")
                            && Count(candidate) >= 4)
                    ? g[1] + g[2] + Valued("password", g)
                    : g[0];
            }, RegexOptions.IgnoreCase);
        // Multi-word passwords after a colon or a spaced "=": only password-kind keys qualify, and
        // Phrase decides how many leading words to hide, so "password: correct horse battery"
        // masks all three. A single word returns 0 here and is left for Assignments.
        cleaned = Replace(cleaned, Key + @"([""']?(?:[ \t]*:[ \t]*|[ \t]+=[ \t]*|=[ \t]+))([^\s""'`<>][^\n<`]*)",
            g =>
            {
                var length = SecretKeyKind(g[1]) == "password" ? Phrase(g[3]) : 0;
                // Text after the phrase is kept.
                return length <= 0 ? g[0] : g[1] + g[2] + Redacted + g[3][length..];
            }, RegexOptions.IgnoreCase);
        // Runs last, after every other mask is in place; values already replaced by Redacted have
        // no alphanumerics, so MaskValue leaves them unchanged.
        return Assignments(cleaned);
    }

    // Small helpers over System.Text.RegularExpressions.

    private static Regex Rx(string pattern, RegexOptions options = RegexOptions.None)
        => Compiled.GetOrAdd((pattern, options), k => new Regex(k.Item1, k.Item2 | RegexOptions.CultureInvariant));

    private static bool Matches(string text, string pattern, RegexOptions options = RegexOptions.None)
        => Rx(pattern, options).IsMatch(text);

    /// <summary>
    /// Returns capture group 1 of the first match, or null when nothing matches or group 1 took no
    /// part.
    /// </summary>
    private static string? First(string text, string pattern, RegexOptions options = RegexOptions.None)
    {
        var match = Rx(pattern, options).Match(text);
        return match.Success && match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The transform receives every group's value by index, with groups that didn't take part as
    /// "", which is why callers test Length rather than null.
    /// </summary>
    private static string Replace(string text, string pattern, Func<string[], string> transform,
        RegexOptions options = RegexOptions.None)
        => Rx(pattern, options).Replace(
            text,
            m => transform(m.Groups.Cast<Group>().Select(g => g.Success ? g.Value : "").ToArray()));

    /// <summary>
    /// Counts text elements, so an emoji or a letter with combining marks counts once.
    /// </summary>
    internal static int Count(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>
    /// Returns the first n text elements without splitting any; when the UTF-16 length is already
    /// within n, there can't be more elements than that, so the text is returned without parsing.
    /// </summary>
    internal static string Prefix(string text, int n)
    {
        if (text.Length <= n)
            return text;
        var info = new StringInfo(text);
        return n < info.LengthInTextElements ? info.SubstringByTextElements(0, n) : text;
    }

    /// <returns>A caller-supplied title or body, one line, redacted and bounded, or the fallback when there is none.</returns>
    internal static string Bounded(string? value, string fallback)
    {
        if (value == null)
        {
            return fallback;
        }
        // Caller titles and bodies are cut at 240 elements without an ellipsis, unlike Clip.
        var bounded = Prefix(Redact(OneLine(value)), 240);
        // Whitespace-only input ends up empty and gets the fallback, so a blank title never shows.
        return bounded.Length == 0 ? fallback : bounded;
    }
}

/// <summary>Title and body for a notification.</summary>
public sealed record NotificationCopy(string Title, string Subtitle, string Body);

/// <summary>The chat-specific part of a notification.</summary>
/// <param name="Sender">The message's author.</param>
/// <param name="Chat">The conversation's title.</param>
/// <param name="Group">The conversation's own group, when it has one — for example a Matrix space.</param>
/// <param name="Bot">Whether the author is automated.</param>
public sealed record NotificationWho(string Sender = "", string Chat = "", string Group = "", bool Bot = false);
