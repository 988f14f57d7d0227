using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

namespace Taltedex.Core.Transcripts
{
    /// <summary>
    /// A roster entry that a delivery may be attributed to.
    /// </summary>
    public sealed record DeliverySeat(string Profile, string Name, string Head = null);

    /// <summary>
    /// A parsed cron delivery: the job's name and the delivered body.
    /// </summary>
    public sealed record CronDelivery(string Job, string Body);

    /// <summary>
    /// Cron delivery wire format: a header naming the job, an optional job id line
    /// and divider, the body, and an optional trailing footer.
    /// </summary>
    public static class CronDeliveries
    {
        /// <summary>The job's name from a delivery header, or the "Cronjob Response: &lt;title&gt;" fallback.</summary>
        static readonly TranscriptRx Cron = new(
            "^(?:" +
            "\\[Cron delivery: ([^\\]\\n]{1,160})\\]" + "|" +
            "Cronjob Response: ([^\\n]{1,160})" + "|" +
            "\\[Cronjob \"([^\"\\n]{1,160})\" output\\b[^\\]\\n]*\\]" +
            ")[ \\t]*(?:\\n|$)");

        /// <summary>The job id line after the header.</summary>
        static readonly TranscriptRx JobId = new("^\\(job_id: [^)\\n]*\\)[ \\t]*\\n");
        /// <summary>
        /// Removed only at the start of the remainder, so a divider further down the body stays.
        /// </summary>
        static readonly TranscriptRx Rule = new("^-{3,}[ \\t]*\\n");

        /// <summary>Both footer variants, at the body's end only.</summary>
        static readonly TranscriptRx Footer = new(
            "\\n+(?:To stop or manage this job, send me a new message[^\\n]*" +
            "|Note: The agent cannot see this message[^\\n]*)\\s*$");

        /// <summary>A bracketed IMPORTANT note; the closing bracket is optional.</summary>
        static readonly TranscriptRx ImportantNote = new("^\\[IMPORTANT:\\s*([\\s\\S]*?)\\]?\\s*$");

        /// <summary>A lowercase slug of at least two words joined by hyphens or underscores.</summary>
        static readonly TranscriptRx SlugName = new("^[a-z0-9]+(?:[-_][a-z0-9]+)+$");

        /// <summary>Slug words written in capitals.</summary>
        static readonly HashSet<string> Acronyms = new(StringComparer.Ordinal)
        { "ai","api","ap","ci","cpu","crm","csv","dm","dns","gpu","http","id","ios","json","kpi","llm","mcp","os","pdf","pr","qa","rss","seo","sms","sql","ssh","tts","ui","url","ux" };

        /// <summary>Slug words with their own mixed-case spelling.</summary>
        static readonly Dictionary<string, string> IosWords = new()
        { ["ios"]="iOS", ["macos"]="macOS", ["iphone"]="iPhone", ["ipad"]="iPad" };

        /// <summary>The header alone; groups 2 and 5 catch the closing brackets.</summary>
        static readonly TranscriptRx CronHead = new(
            "^\\s*(?:" +
            "\\[Cron delivery: ([^\\]\\n]{1,160})(\\])?" + "|" +
            "Cronjob Response: ([^\\n]{1,160})" + "|" +
            "\\[Cronjob \"([^\"\\n]{1,160})\"(?: output\\b[^\\]\\n]*(\\]))?" +
            ")");

        /// <summary>An optional job id line and divider ahead of a previewed body.</summary>
        static readonly TranscriptRx PreviewLead = new("^\\s*(?:\\(job_id: [^)\\n]*\\)\\s*)?(?:-{3,}\\s*)?");

        /// <summary>
        /// Ignores case and diacritics, so "Hermès" and "taltedex" count as the same words.
        /// </summary>
        static bool SameWords(string a, string b) =>
            CultureInfo.InvariantCulture.CompareInfo.Compare(a, b,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0;

        /// <summary>Separators that may follow the sender's name in a job name.</summary>
        static bool IsDash(char c) => c is ' ' or '-' or ':' or '–' or '—';

        /// <summary>The heading a delivery bubble shows.</summary>
        public static string Header(string sender, string job)
        {
            var s = TxText.TrimSpaces(sender);
            var f = TxText.TrimSpaces(job);
            // The sender is stripped only when a separator follows it, so "Hermesbot" keeps its
            // full job name. A job that equals the sender adds nothing to the heading.
            if (s.Length > 0 && f.Length > s.Length && SameWords(f[..s.Length], s))
            {
                var rest = f[s.Length..];
                if (rest.Length > 0 && IsDash(rest[0]))
                {
                    // All leading separators go: "Taltedex — daily news" leaves "daily news", which
                    // is capitalised to "Daily news".
                    f = rest.TrimStart(new[] { ' ', ':', '-', '–', '—' });
                    // "Taltedex -" leaves nothing, and the heading is then the sender alone.
                    if (f.Length > 0) f = TxText.Cap(f);
                }
            }
            else if (SameWords(f, s)) f = "";
            // Sender "Taltedex" and job "Taltedex: daily digest" give "Taltedex · Daily digest".
            return f.Length > 0 ? s + " · " + f : s;
        }

        /// <summary>
        /// The name inside a cron preface, without a leading bot name, with a slug
        /// turned into a readable title.
        /// </summary>
        public static string JobName(string job, string bot)
        {
            var b = TxText.TrimSpaces(bot);
            var f = TxText.TrimSpaces(job);
            var p = f;
            // Unlike Header, an underscore also separates the bot name: "taltedex_daily-news" with
            // bot "Taltedex" gives "Daily news".
            if (b.Length > 0 && p.Length > b.Length && SameWords(p[..b.Length], b)
                && " :-–—_".Contains(p[b.Length]))
                p = p[b.Length..].TrimStart(" :-–—_".ToCharArray());
            if (p.Length == 0) p = f; // prefix was the whole name
            return SlugName.Test(p.Trim()) ? HumanJobTitle(p) : TxText.Cap(p);
        }

        /// <summary>
        /// A lowercase slug reads as a title here: "ios-world-cup-2026-live-update"
        /// becomes "iOS world cup 2026 live update". Hyphens and underscores only.
        /// </summary>
        public static string HumanJobTitle(string name)
        {
            var t = name.Trim();
            // Names with capitals, spaces or a single word fail the test and come back untrimmed.
            if (!SlugName.Test(t)) return name;
            var parts = t.Split(new[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
            // IosWords is checked before Acronyms so "ios" becomes "iOS", not "IOS". Only the
            // first ordinary word is capitalised: "api-health-check" gives "API health check".
            return string.Join(" ", parts.Select((word, index) =>
                IosWords.TryGetValue(word, out var w) ? w
                : Acronyms.Contains(word) ? word.ToUpperInvariant()
                : index == 0 ? TxText.Cap(word)
                : word));
        }

        /// <summary>
        /// Drops a leading "job name:" from the body when it matches the job's name;
        /// otherwise the body stays as it is.
        /// </summary>
        public static string WithoutJobLead(string body, string job)
        {
            // Only letters and digits are compared, so a lead "Daily-News:" matches the job "daily
            // news".
            static string Squash(string s) => new string(s.ToLowerInvariant()
                .Where(char.IsLetterOrDigit).ToArray());
            var needle = Squash(job);
            var colon = body.IndexOf(':');
            // Only the first colon is considered, and it must be on the body's first line.
            if (needle.Length == 0 || colon < 0
                || body[..colon].Contains('\n')
                || Squash(body[..colon]) != needle) return body;
            var r = body[(colon + 1)..].Trim();
            // A lead with nothing after it keeps the whole body, so the result is never emptied.
            return r.Length > 0 ? r : body;
        }

        /// <summary>
        /// Whether the text starts like a cron delivery header.
        /// </summary>
        public static bool MayBeCron(string text)
        {
            // The prefixes are case-sensitive, and only spaces, tabs and line breaks are skipped
            // before them.
            var head = text.TrimStart(' ', '\n', '\t', '\r');
            return head.StartsWith("[Cron delivery: ", StringComparison.Ordinal)
                || head.StartsWith("Cronjob Response: ", StringComparison.Ordinal)
                || head.StartsWith("[Cronjob \"", StringComparison.Ordinal);
        }

        /// <summary>Full parse; null when the header or the job name is missing.</summary>
        public static CronDelivery Parse(string text)
        {
            if (!MayBeCron(text)) return null;
            var head = text.TrimStart();
            // The header must end its line; otherwise the whole text is no delivery.
            if (Cron.Groups(head) is not { } g || g[0] is not { } whole) return null;
            var rest = head[whole.Length..];
            rest = JobId.Replace(rest, "");
            rest = Rule.Replace(rest, "");
            // The leading "\n" lets a footer that directly follows the header still match the
            // pattern's required line break.
            rest = Footer.Replace("\n" + rest, "");
            // Only one of the three name groups takes part in any match. A name of only spaces
            // gives null.
            if ((g[1] ?? g[2] ?? g[3] ?? "").Trim() is not { Length: > 0 } name) return null;
            return new CronDelivery(name, rest.Trim());
        }

        /// <summary>The job name and body for a preview; null when the text is no delivery.</summary>
        public static (string, string)? Preview(string text)
        {
            // An empty body is reported as null, not as "".
            if (Parse(text) is { } d)
                return (d.Job, d.Body.Length == 0 ? null : d.Body);
            // Header alone, for text the full grammar rejects: without a closing
            // bracket there is no body to show.
            if (!MayBeCron(text) || CronHead.Groups(text) is not { } h
                || h[0] is not { } head
                || (h[1] ?? h[3] ?? h[4] ?? "").Trim() is not { Length: > 0 } name)
                return null;
            // Without a closing bracket the header may not be complete, so only the name is shown.
            // The "Cronjob Response:" form has no bracket and is never held back here.
            if (h[2] is null && h[3] is null && h[5] is null) return (name, null);
            // Drops the job id line and divider that follow the header, as Parse does.
            var rest = PreviewLead.Replace(text[head.Length..], "");
            return (name, rest.Trim().Length == 0 ? null : rest.Trim());
        }

        /// <summary>
        /// The roster seat whose name or profile leads the job name; the longest match
        /// wins, and the default profile also answers to "Taltedex".
        /// </summary>
        public static DeliverySeat Bot(string job, IEnumerable<DeliverySeat> roster)
        {
            // The longest matching needle wins, so a seat named "Taltedex Pro" beats "Taltedex". On
            // equal length the earlier seat stays. A needle must be followed by a separator or the
            // end of the name.
            var lead = job.Trim().ToLowerInvariant();
            DeliverySeat best = null;
            int bestLen = 0;
            foreach (var s in roster)
                foreach (var needle0 in new[] { s.Name, s.Profile, s.Profile == "default" ? "Taltedex" : "" })
                {
                    var needle = needle0.Trim().ToLowerInvariant();
                    if (needle.Length > 0 && lead.StartsWith(needle, StringComparison.Ordinal)
                        && (lead.Length == needle.Length || " \t:·–—-".Contains(lead[needle.Length]))
                        && needle.Length > bestLen)
                    { best = s; bestLen = needle.Length; }
                }
            return best;
        }

        /// <summary>
        /// The bot the job's name points to, or the given seat when no roster entry
        /// matches.
        /// </summary>
        public static DeliverySeat Speaker(string job, IEnumerable<DeliverySeat> roster, DeliverySeat own) =>
            Bot(job, roster) ?? own;

        /// <summary>
        /// The words of a bracketed "[IMPORTANT: ...]" note without the brackets;
        /// null for any other text or an empty note.
        /// </summary>
        public static string ProcessNote(string text)
        {
            // The prefix is case-sensitive. The closing bracket is optional, so a cut-off note
            // still yields its words.
            var t = text.Trim();
            return t.StartsWith("[IMPORTANT:", StringComparison.Ordinal)
                && ImportantNote.Groups(t) is { } g && g[1] is { } note
                && note.Trim() is { Length: > 0 } r ? r : null;
        }
    }
}
