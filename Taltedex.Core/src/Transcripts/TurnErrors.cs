using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Taltedex.Core.Model;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Turns the raw wording of a failed turn into what the chat should say: a title, a body and the
/// button it leads with. A usage limit carries the moment it clears.
/// </summary>
public static class TurnErrors
{
    private const RegexOptions I = RegexOptions.IgnoreCase;

    /// <summary>The headline a cut-off turn shows.</summary>
    public const string CutOffTitle = "The reply was cut off";

    /// <summary>
    /// The code is a regex fragment such as "40[13]" or "5\\d\\d". It matches forms like "status
    /// code: 402", "HTTP 402", "error code 402" or "(402)", but not a bare number.
    /// </summary>
    private static string Status(string code) { return "(?:error code|status(?: code)?|http)\\s*:?\\s*" + code + "\\b|\\(" + code + "\\)"; }

    /// <summary>
    /// A standalone 429 anywhere in the text counts as a limit, even without a status prefix.
    /// </summary>
    internal static readonly TranscriptRx Limit = new(@"\b429\b|usage[_ ]limit|rate[_ ]?limit|quota (?:is )?(?:exhausted|exceeded)|too many requests", I);
    private static readonly TranscriptRx ResetsAtRe = new(@"resets?_at[""'\s:=]+(\d{10})\b", I);
    private static readonly TranscriptRx[] Waits = [new(@"retry after\s+(\d+(?:\.\d+)?)\s*s", I), new(@"resets?_in_seconds[""'\s:=]+(\d+)", I), new(@"retry-after[""'\s:=]+(\d+)", I), new(@"resets? in\s+(\d+)\s*s(?:ec(?:ond)?s?)?\b", I)];
    /// <summary>
    /// With IgnoreCase, [A-Z] matches either case, so the captured name may start in lower case;
    /// the title upper-cases its first letter.
    /// </summary>
    private static readonly TranscriptRx Provider = new(@"\b([A-Z][\w-]*|openai-codex|codex|anthropic|openai)\b provider (?:quota|rate)", I);
    internal static readonly TranscriptRx Owned = new(@"open in another Taltedex window|another live owner|SESSION_NOT_OWNED|session has another", I);

    internal static readonly TranscriptRx HandOffRefused = new(@"running a turn in this chat and the gateway refused it", I);
    internal static readonly TranscriptRx OwnerBusy = new(@"send it again when the current turn ends|SESSION_OWNER_BUSY", I);
    internal static readonly TranscriptRx Start = new(@"could not start the assistant|couldn['’]t start (?:the )?(?:assistant|agent|model)|agent[_ ]init|failed to (?:initiali[sz]e|start) (?:the )?agent|could not find the '[^']+' CLI command", I);
    internal static readonly TranscriptRx Busy = new(@"readiness probe|exceeded its budget|\b5097\b", I);
    internal static readonly TranscriptRx Cut = new(@"connection (?:was )?(?:lost|dropped|closed)|reply was cut off|stream (?:ended|closed) (?:early|before)|socket closed|disconnected (?:before|while)", I);
    internal static readonly TranscriptRx Billing = new(@"credit balance|\bbilling\b|insufficient[_ ]credits?|" + Status("402"), I);
    internal static readonly TranscriptRx BadApiKey = new(@"invalid[_ ]?(?:x-)?api[_ ]?key|rejected the api key|authentication[_ ](?:error|failed)|" + Status("40[13]"), I);
    internal static readonly TranscriptRx ProviderDown = new(@"overloaded|service unavailable|bad gateway|internal server error|gateway time-?out|" + Status("5\\d\\d"), I);
    internal static readonly TranscriptRx Overloaded = new(@"overloaded|service unavailable|" + Status("5(?:29|03)"), I);
    internal static readonly TranscriptRx ModelGone = new(@"model_not_found|\bmodel\b[^\n]{0,60}?\b(?:does not exist|not found)|" + Status("404"), I);
    private static readonly TranscriptRx Marks = new(@"[`*_]", RegexOptions.None);
    private static readonly TranscriptRx Trailing = new(@"[.\s]+$", RegexOptions.None);
    private static readonly TranscriptRx SpacesRe = new(@"\s+", RegexOptions.None);
    private static readonly TranscriptRx RetryAlone = new(@"^(?:tap\s+)?(?:retry|try again)(?:\s+(?:to|and)\b[^.]*)?\.?$", I);
    private static readonly TranscriptRx RetryOr = new(@"^(?:retry|try again),?\s+or\s+(.+)$", I);
    private static readonly TranscriptRx Moment = new(@"^(?:retry|try again)\s+in\s+a\s+moment(?:,?\s+or\s+(.+?))?\.?$", I);
    private static readonly TranscriptRx Later = new(@"^(?:retry|try again)\s+later\.?$", I);
    private static readonly TranscriptRx ThenRetry = new(@",?\s*then\s+retry\b", I);
    private static readonly TranscriptRx TryAgain = new(@"\btry\s+again\b", I);
    private static readonly TranscriptRx LeadRetry = new(@"^retry\b", I);
    private static readonly TranscriptRx SentenceEnd = new(@"(?<=[.!?])\s+", RegexOptions.None);

    private static readonly TranscriptRx RetryHint = new(@"\s*(?:Tap Try Again|Retry)(?: to| and)? [^.]*\.?\s*$", RegexOptions.None);

    private static readonly TranscriptRx Cancelled = new(@"^(?:Turn cancelled|Session no longer running) before the agent was ready", I);

    private static readonly TranscriptRx Reopen = new(@"could not reopen that session", I);

    /// <summary>
    /// The invariant culture makes "2.5" parse the same whatever the viewer's locale is.
    /// </summary>
    private static double? ParseNumber(string? s) =>
        s is not null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// When a limit lifts, as an epoch second: the one the provider printed, or else
    /// <paramref name="now"/> plus a wait the wording gave. Null when the wording names neither.
    /// </summary>
    public static double? ResetsAt(string text, DateTimeOffset now)
    {
        // Only exactly ten digits count as epoch seconds; a thirteen-digit millisecond stamp fails
        // the \b after ten digits and falls through to the waits.
        if (ResetsAtRe.Groups(text) is { } found && ParseNumber(found[1]) is { } unix) return unix;
        // The first pattern that matches wins. With now at 1,700,000,000.4 s and "retry after
        // 2.5s", the sum 1,700,000,002.9 rounds to 1,700,000,003.
        foreach (var rx in Waits)
            if (rx.Groups(text) is { } hit && ParseNumber(hit[1]) is { } wait)
                return Math.Round(now.ToUnixTimeMilliseconds() / 1000.0 + wait, MidpointRounding.AwayFromZero);
        return null;
    }

    /// <summary>
    /// The hour and minute a limit clears, with the day in it when that is not
    /// <paramref name="now"/>'s day. Defaults to the viewer's own culture and time zone.
    /// </summary>
    public static string ResetTimeLabel(double resetsAt, DateTimeOffset now, CultureInfo? culture = null, TimeZoneInfo? timeZone = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        var zone = timeZone ?? TimeZoneInfo.Local;
        var when = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds((long)(resetsAt * 1000)), zone);
        var today = TimeZoneInfo.ConvertTime(now, zone);
        var time = culture.DateTimeFormat.ShortTimePattern;
        var pattern = when.Date == today.Date ? time : $"ddd, MMM d, {time}";
        return when.ToString(pattern, culture);
    }

    private static double Unix(DateTimeOffset d) => d.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>A provider failure that leads to choosing another model, with the moment it clears when the wording gives one.</summary>
    private static TurnErrorCopy ProviderCopy(TurnErrorKind kind, string title, string otherwise, string text, DateTimeOffset now, DateTimeOffset? at, CultureInfo? culture, TimeZoneInfo? timeZone)
    {
        var resetsAt = ResetsAt(text, at ?? now);
        var waiting = resetsAt is { } unix && unix > Unix(now) ? ResetTimeLabel(unix, now, culture, timeZone) : "";
        return new TurnErrorCopy(kind, waiting.Length == 0 ? title : title + " until " + waiting, waiting.Length == 0 ? otherwise : "Choose another model, or wait until then.", TurnErrorPrimary.ChooseModel, resetsAt);
    }

    public static TurnErrorCopy? Copy(string text, DateTimeOffset? now = null, DateTimeOffset? at = null, CultureInfo? culture = null, TimeZoneInfo? timeZone = null)
    {
        var t = now ?? DateTimeOffset.Now;
        // Ownership is checked first, so wording that names another owner wins even when it also
        // mentions a limit. The order of the checks after it sets precedence too: a text that has
        // both "status 402" and "HTTP 500" is reported as billing, not as a provider problem.
        if (Owned.Test(text)) return new TurnErrorCopy(TurnErrorKind.AnotherWindow, "This chat is open somewhere else", "The computer running Taltedex, or another window, has this chat open, so it can’t answer here. Start a new chat, or close it there and try again.", TurnErrorPrimary.NewChat, null);
        if (Limit.Test(text))
        {
            // A wait is counted from `at`, when the failure was reported, not from now. The result
            // is then compared with now, so a reset that has already passed shows no time. For
            // example, an error at 12:00 saying "retry after 60s", viewed at 12:05, shows the
            // plain title.
            var resetsAt = ResetsAt(text, at ?? t);
            var waiting = resetsAt is { } unix && unix > Unix(t) ? ResetTimeLabel(unix, t, culture, timeZone) : "";
            var name = Provider.Groups(text)?[1];
            // The group needs at least one character, so name[0] is always present.
            var title = name is null ? "Usage limit" : char.ToUpperInvariant(name[0]) + name[1..] + " usage limit";
            return new TurnErrorCopy(TurnErrorKind.UsageLimit, title + " reached" + (waiting.Length == 0 ? "" : " until " + waiting), waiting.Length == 0 ? "Choose another model, or try again later." : "Choose another model, or wait until then.", TurnErrorPrimary.ChooseModel, resetsAt);
        }

        if (Billing.Test(text)) return ProviderCopy(TurnErrorKind.Billing, "Low on credit", "Choose another model, or add credit with its provider.", text, t, at, culture, timeZone);
        if (BadApiKey.Test(text)) return ProviderCopy(TurnErrorKind.BadApiKey, "This model’s API key failed", "Choose another model, or fix the API key with its provider.", text, t, at, culture, timeZone);
        // Every Overloaded pattern is also in ProviderDown, so this test only picks the title and
        // never changes the kind.
        if (ProviderDown.Test(text)) return ProviderCopy(TurnErrorKind.ProviderDown, Overloaded.Test(text) ? "This model’s provider is overloaded" : "This model’s provider had a problem", "Choose another model, or try again in a moment.", text, t, at, culture, timeZone);
        if (ModelGone.Test(text)) return new TurnErrorCopy(TurnErrorKind.ModelGone, "This model is gone", "Choose another model to continue this chat.", TurnErrorPrimary.ChooseModel, null);
        if (Start.Test(text)) return new TurnErrorCopy(TurnErrorKind.ModelStart, "This chat’s model couldn’t start", "The computer running Taltedex couldn’t start this chat’s model. Choose another model, or check the model’s provider there.", TurnErrorPrimary.ChooseModel, null);
        if (Busy.Test(text)) return new TurnErrorCopy(TurnErrorKind.GatewayBusy, "The computer running Taltedex is busy", "It didn’t answer in time while it checked its model. Try again in a moment.", TurnErrorPrimary.Retry, null);
        if (Cut.Test(text)) return new TurnErrorCopy(TurnErrorKind.CutOff, CutOffTitle, "The connection dropped before the reply finished. Click Try Again to send it again.", TurnErrorPrimary.Retry, null);
        return null;
    }

    /// <summary>
    /// True when the gateway's detail names a usage limit, a model that could not start or is gone,
    /// a billing or API key failure, or a provider problem.
    /// </summary>
    public static bool DetailClosed(string? detail)
    {
        if (string.IsNullOrEmpty(detail)) return false;
        return Limit.Test(detail) || Start.Test(detail) || Billing.Test(detail) || BadApiKey.Test(detail) || ProviderDown.Test(detail) || ModelGone.Test(detail);
    }

    // How the detail is compared with what the transcript already says: words, not markup marks, not
    // capitals, not trailing full stops.
    private static string Squash(string text) => TxText.TrimSpaces(SpacesRe.Replace(Trailing.Replace(Marks.Replace(text.ToLowerInvariant(), ""), ""), " "));

    /// <summary>
    /// True when the detail adds nothing to the lines already shown: it is empty, or one of them
    /// says the same or starts with it.
    /// </summary>
    public static bool DetailRepeatsBody(string detail, params string?[] shown)
    {
        var d = Squash(detail);
        // Text that is only marks and stops, such as "**.", squashes to nothing and is treated as
        // a repeat.
        if (d.Length == 0) return true;
        // A shown line that starts with the detail counts as a repeat. A detail longer than the
        // line does not, so "rate limit hit" is not repeated by "rate limit".
        return shown.Any(line => line is { Length: > 0 } && (Squash(line) is var s && (s == d || s.StartsWith(d, StringComparison.Ordinal))));
    }

    // A sentence or a clause carries a full stop of its own, and one pasted on without it is the
    // difference between two lines running together and the body reading as two.
    private static string Period(string text) => text.Length != 0 && !".!?".Contains(text[^1]) ? text + "." : text;

    /// <summary>
    /// A sentence with its retry wording turned into sending the message again, or null when it
    /// only ever said to retry.
    /// </summary>
    private static string? WithoutRetrySentence(string sentence)
    {
        var s = TxText.TrimSpaces(sentence);
        if (RetryAlone.Test(s)) return null;
        // "Retry, or choose another model" becomes "Choose another model."
        if (RetryOr.Groups(s) is { } retryOr && retryOr[1] is { } rest) return Period(TxText.Cap(TxText.TrimSpaces(rest)));
        // "Try again in a moment, or switch models." becomes "Switch models, or send it again in a
        // moment."
        if (Moment.Groups(s) is { } moment) return moment[1] is { Length: > 0 } m ? TxText.Cap(TxText.TrimSpaces(m)) + ", or send it again in a moment." : "Send it again in a moment.";
        if (Later.Test(s)) return "Send it again later.";
        // ", then retry" is rewritten before the general replacements, so it reads as its own
        // clause and does not end up as a stray leading "Send it again".
        var cleaned = ThenRetry.Replace(s, ", then send it again");
        cleaned = TryAgain.Replace(cleaned, "send it again");
        if (cleaned.StartsWith("send it again", StringComparison.Ordinal)) cleaned = TxText.Cap(cleaned);
        cleaned = LeadRetry.Replace(cleaned, "Send it again");
        return cleaned;
    }

    /// <summary>
    /// The error body with its retry wording turned into sending it again, and the sentences that
    /// only said to retry dropped. A body left with nothing is returned as it arrived.
    /// </summary>
    public static string WithoutRetryWords(string body)
    {
        // The lookbehind keeps each stop with its own sentence. "Rate limited. Try again later."
        // splits into "Rate limited." and "Try again later.", and the second becomes "Send it
        // again later."
        var sentences = SentenceEnd.Replace(body.Trim(), "\u0001")
            .Split('\u0001', StringSplitOptions.RemoveEmptyEntries)
            .Select(WithoutRetrySentence).OfType<string>().Where(s => TxText.TrimSpaces(s).Length > 0);
        var joined = TxText.TrimSpaces(string.Join(" ", sentences));
        // When every sentence only said to retry, the original body is kept so the card is never
        // left empty.
        return joined.Length == 0 ? body : joined;
    }

    /// <summary>
    /// The body with a trailing retry hint left off. A body that is nothing but the hint is
    /// returned unchanged.
    /// </summary>
    public static string WithoutRetryHint(string body)
    {
        // RetryHint is case-sensitive, so only "Tap Try Again" or "Retry" with these capitals is
        // cut.
        var cut = TxText.TrimSpaces(RetryHint.Replace(body, ""));
        return cut.Length != 0 ? cut : body;
    }

    /// <summary>
    /// True when two transcript bodies say the same failure: the same words, or the same kind of
    /// error, since a provider words one failure differently on each attempt.
    /// </summary>
    public static bool SameFailure(string a, string b)
    {
        if (a.Trim() == b.Trim()) return true;
        // Only Kind is compared, so the clock Copy uses does not matter. Texts with no known kind
        // match only when their words are equal.
        return Copy(a)?.Kind is { } ka && Copy(b)?.Kind is { } kb && ka == kb;
    }

    /// <summary>Whether the answer has anything to show besides its error.</summary>
    private static bool Shows(ChatMessage message) => message.Parts.Any(p => p is not TextPart t || t.Text.Trim().Length > 0);

    /// <summary>
    /// After the last user message, an assistant message that shows nothing but its error loses
    /// that error when another one there says the same failure and shows more or comes later.
    /// </summary>
    public static IReadOnlyList<ChatMessage> WithoutDuplicateTurnErrors(IReadOnlyList<ChatMessage> messages)
    {
        // With no user message, lastUser is -1 and every message is considered.
        var lastUser = Enumerable.Range(0, messages.Count).Select(i => new { i, m = messages[i] }).Where(x => x.m.Role == Role.User).Select(x => x.i).DefaultIfEmpty(-1).Max();
        var runs = Enumerable.Range(0, messages.Count).Where(i => i > lastUser && messages[i].Role == Role.Assistant && messages[i].Error is not null).Select(i => i).ToList();
        // With fewer than two failed answers, the same list instance is returned.
        if (runs.Count < 2) return messages;
        ISet<int> drop = new HashSet<int>();
        // Scanning in index order with drop excluded from "other" means that of two identical bare
        // errors, the earlier one is dropped. The later one then finds no partner left, so one
        // copy always survives.
        foreach (var earlier in runs)
        {
            var message = messages[earlier];
            if (!Shows(message) && runs.Any(other =>
                    other != earlier && !drop.Contains(other) &&
                    SameFailure(messages[other].Error ?? "", message.Error ?? "") &&
                    (Shows(messages[other]) || other > earlier)))
                drop.Add(earlier);
        }
        if (drop.Count == 0) return messages;
        var kept = messages.ToList();
        // Messages are replaced with copies and the Revision goes up, so the change can be
        // detected; the input list is not modified.
        foreach (var i in drop) kept[i] = kept[i] with { Error = null, Revision = kept[i].Revision + 1 };
        return kept;
    }

    /// <summary>
    /// True for the failure reported when a turn is cancelled or its session stops before the
    /// agent was ready.
    /// </summary>
    public static bool IsIgnoredSessionError(string text) => Cancelled.Test(text.Trim());

    /// <summary>A reopen the bridge could not perform, heard back from the gateway.</summary>
    public static bool IsReopenFailure(string text) => Reopen.Test(text);
}

/// <summary>
/// What the session problem card says and which button it leads with. A failure the gateway
/// reported becomes a line that names it; a chat the window can never reach again gets a new-chat
/// card.
/// </summary>
public sealed record SessionProblem(string Title, string Body, string Detail, SessionProblemPrimary Primary)
{
    public const string ReopenTitle = "Couldn’t reopen this chat";
    public const string ChatLockedTitle = "This chat can’t take messages";

    /// <summary>
    /// What the card says for a failure the gateway heard, or null when nothing is worth a card:
    /// an empty line, or the failure of a turn cancelled before the agent was ready.
    /// </summary>
    public static SessionProblem? Make(string text, string botName, bool room = false, DateTimeOffset? now = null)
    {
        var trimmed = text.Trim();
        // Cancelled is anchored at the start, which is why the text is trimmed first.
        if (trimmed.Length == 0 || TurnErrors.IsIgnoredSessionError(trimmed)) return null;
        var copy = TurnErrors.Copy(trimmed, now);
        var bot = TxText.TrimSpaces(botName);
        var title = copy?.Title ?? (TurnErrors.IsReopenFailure(trimmed) ? ReopenTitle : (bot.Length == 0 ? "Taltedex" : bot) + " reported a problem");
        // Raw text is shown only when it is a single line of at most 240 characters; anything
        // longer or multi-line gets the generic body and stays in Detail.
        var body = copy?.Body ?? (trimmed.Length <= 240 && !trimmed.Any(TxText.IsNewline) ? trimmed : "Something went wrong with this chat. Copy the details if it keeps happening.");
        // A model that cannot start or is gone leads to choosing a model outside a room; everything
        // else leads to trying again.
        var configuration = !room && (copy?.Kind == TurnErrorKind.ModelStart || copy?.Kind == TurnErrorKind.ModelGone);
        return new SessionProblem(title, body, trimmed, configuration ? SessionProblemPrimary.ChooseModel : SessionProblemPrimary.TryAgain);
    }

    /// <summary>
    /// The card shown when a looked-at chat will not open again; a message the person sends goes
    /// on in a new chat with the same bot.
    /// </summary>
    public static SessionProblem ChatLocked(string detail) =>
        new(ChatLockedTitle, "Taltedex won’t open this chat any more, so messages sent here can’t reach it. Your message is still in the box below. Continue in a new chat with the same bot.", detail, SessionProblemPrimary.NewChat);

    /// <summary>
    /// Body and detail are the same text, so CopyText leaves the detail out.
    /// </summary>
    public static SessionProblem ReopenFailed(bool starting) =>
        new(ReopenTitle, starting ? "This chat is still starting on the computer running Taltedex." : "The computer running Taltedex didn’t answer in time.", starting ? "This chat is still starting on the computer running Taltedex." : "The computer running Taltedex didn’t answer in time.", SessionProblemPrimary.TryAgain);

    /// <summary>
    /// Empty parts are skipped, and a detail equal to the body is not repeated.
    /// </summary>
    public string CopyText => string.Join("\n\n", new[] { Title, Body, Detail == Body ? "" : Detail }.Where(s => s.Length > 0));

    /// <summary>
    /// This is derived from the title, so a card built by Make's reopen fallback also counts.
    /// </summary>
    public bool Reopen => Title == ReopenTitle;
}
