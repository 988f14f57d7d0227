using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Net;

namespace Taltedex.Core.BotPages;

public static partial class BotIdentity
{
    /// <summary>The daemon's <c>_PROFILE_ID_RE</c>.</summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,63}$")]
    private static partial Regex ProfileIdPattern();

    /// <summary>
    /// Lowercases, keeps only ASCII a–z, 0–9, '_' and '-', and turns each run of other characters
    /// into one dash. It then trims dashes from both ends and underscores from the start, and cuts
    /// to max. Example: "Inbox Triage!" becomes "inbox-triage".
    /// </summary>
    public static string Slugify(string value, int max = 64)
    {
        var slug = new System.Text.StringBuilder();
        var lastDash = false;
        foreach (var r in value.ToLowerInvariant().EnumerateRunes())
        {
            // Only ASCII values are ever appended, so the (char) cast below cannot truncate a rune
            // above the BMP.
            var c = r.Value;
            if (c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-')
            {
                slug.Append((char)c);
                lastDash = false;
            }
            else if (!lastDash)
            {
                slug.Append('-');
                lastDash = true;
            }
        }

        var trimmed = slug.ToString().TrimStart('-', '_').TrimEnd('-');
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    private static readonly UnicodeCategory[] LetterOrNumber =
    {
        UnicodeCategory.UppercaseLetter, UnicodeCategory.LowercaseLetter,
        UnicodeCategory.TitlecaseLetter, UnicodeCategory.ModifierLetter,
        UnicodeCategory.OtherLetter,
        UnicodeCategory.DecimalDigitNumber, UnicodeCategory.LetterNumber,
        UnicodeCategory.OtherNumber,
    };

    private static bool IsLetterOrNumber(Rune r) => LetterOrNumber.Contains(Rune.GetUnicodeCategory(r));

    private static readonly UnicodeCategory[] Mark =
        { UnicodeCategory.NonSpacingMark, UnicodeCategory.SpacingCombiningMark, UnicodeCategory.EnclosingMark };

    private static bool IsMark(Rune r) => Mark.Contains(Rune.GetUnicodeCategory(r));

    /// <summary>Letters and numbers fold to ASCII via <c>NormalizationForm.FormKD</c> minus
    /// combining marks; one that doesn't fold becomes <c>-u&lt;codepoint&gt;-</c> (lowercase hex,
    /// no padding).</summary>
    public static string SlugifyProfileName(string value)
    {
        var sb = new System.Text.StringBuilder();
        // Composing first makes a base letter plus a combining mark one rune, so it folds as a
        // unit. "é" decomposes under FormKD to "e" plus a mark, and keeps "e".
        foreach (var r in value.Normalize(System.Text.NormalizationForm.FormC).EnumerateRunes())
        {
            // Anything not a letter or number passes through unchanged, and Slugify later turns it
            // into a dash.
            if (!IsLetterOrNumber(r)) { sb.Append(r.ToString()); continue; }

            var folded = new System.Text.StringBuilder();
            foreach (var fr in r.ToString().Normalize(System.Text.NormalizationForm.FormKD).EnumerateRunes())
                if (!IsMark(fr)) folded.Append(fr.ToString());
            var cased = folded.ToString();
            // A fold may yield several characters ("ﬁ" gives "fi"). It is kept only if every one
            // is ASCII alphanumeric. Otherwise the rune is escaped, so "中" becomes "-u4e2d-".
            var ascii = cased.Length > 0 && cased.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9'));
            sb.Append(ascii ? cased : $"-u{r.Value:x}-");
        }
        var joined = new System.Text.StringBuilder();
        var s = sb.ToString();
        // Collapses dash runs, including ones from adjacent escapes, before Slugify sees them.
        for (int i = 0; i < s.Length; i++)
        {
            // _SLUG_DASH_RUN = re.compile("-+"); sub("-", ...)
            if (s[i] == '-' && joined.Length > 0 && joined[^1] == '-') continue;
            joined.Append(s[i]);
        }
        // No limit here, so the 64-character cut below can fall on a dash boundary instead of
        // mid-word.
        var slug = Slugify(joined.ToString(), int.MaxValue);
        if (slug.Length <= 64) return slug;
        var cand = slug[..64];
        // If char 64 is a dash, the first 64 chars end on a whole word. Otherwise cut back to the
        // last dash inside them. With no dash at all, LastIndexOf gives -1 and the hard 64-char
        // cut is used.
        var cut = slug[64] == '-' ? 64 : cand.LastIndexOf('-');
        return (cut > 0 ? slug[..cut] : cand).TrimEnd('-');
    }

    /// <summary>The returned <c>Id</c> is the slugified name (empty when nothing in it slugs).
    /// The DisplayName is the typed title, else the typed name when it holds characters outside
    /// printable ASCII, else empty.</summary>
    public static (string Id, string DisplayName) ProfileIdentity(string name, string title)
    {
        var typedName = name.Trim();
        var typedTitle = title.Trim();
        // Control characters also count, since anything outside space..tilde sets this.
        var nonAscii = typedName.Any(c => c is < ' ' or > '~');
        return (SlugifyProfileName(typedName), typedTitle.Length > 0 ? typedTitle : nonAscii ? typedName : "");
    }

    /// <summary>
    /// The pattern also needs an alphanumeric first character. Slugify trims leading '_', so a
    /// name like "_bot" slugs to "bot".
    /// </summary>
    public static bool IsValidProfileId(string slug) => slug.Length > 0 && ProfileIdPattern().IsMatch(slug);

    /// <summary>
    /// Empty parts are dropped, so with both empty this is "". Only the description is trimmed
    /// here; CreateAsync passes an already trimmed title.
    /// </summary>
    public static string DescriptionText(string title, string description) =>
        string.Join(" — ", new[] { title, description.Trim() }.Where(s => s.Length > 0));

    // Nothing on disk still stores a display name, so every place that wants to show a human
    // name derives one the same way: the typed title wins, "default" is the one bot that already
    // has a canonical name (Taltedex), and any other profile id is humanized back out of its slug.
    public static string DisplayName(string name, string title)
    {
        var real = title.Trim();
        if (real.Length > 0) return real;
        // The "default" test ignores case and surrounding spaces.
        return name.Trim().ToLowerInvariant() == "default" ? "Taltedex" : TitleCase(name);
    }

    public static string TitleCase(string raw)
    {
        // Dash and underscore runs become single spaces, and each word's first character is
        // uppercased. "inbox-triage" gives "Inbox Triage". "2fa-bot" gives "2fa Bot", because a
        // digit counts as a word character.
        var spaced = Regex.Replace(raw, "[-_]+", " ").Trim();
        var sb = new System.Text.StringBuilder();
        var prevIsWord = false;
        foreach (var ch in spaced)
        {
            var isWordChar = char.IsLetterOrDigit(ch) || ch == '_';
            sb.Append(isWordChar && !prevIsWord ? char.ToUpperInvariant(ch) : ch);
            prevIsWord = isWordChar;
        }
        return sb.ToString();
    }

    public static string ComposeSoul(string slug, string title, string description, bool serverInjectsProtocol, IReadOnlyList<(string Name, string Description)>? teammates = null)
    {
        var display = DisplayName(slug, title);
        var desc = description.Trim();
        // OfType drops the null role and mission lines when these are empty, while the "" entries
        // stay as blank separator lines.
        var intro = string.Join("\n", new string?[]
        {
            "# " + display, "",
            title.Length == 0 ? null : "**Role:** " + title,
            desc.Length == 0 ? null : "**Mission:** " + desc, "",
            $"You are {display}, a persistent named agent (profile `{slug}`) on this machine.",
            "You keep your own memory, skills, and conversation history across sessions.",
        }.OfType<string>());
        if (!serverInjectsProtocol) return intro + "\n\n" + MessagingProtocolSection(slug, teammates ?? Array.Empty<(string, string)>());
        // Server path: the gateway appends the messaging protocol at load time with the LIVE
        // roster + itself excluded — don't supply it, or agents see two copies.
        return intro;
    }

    /// Messaging protocol for souls created without server injection, with the bot's name and
    /// the teammate roster substituted.
    public static string MessagingProtocolSection(string name, IReadOnlyList<(string Name, string Description)> teammates)
    {
        // Drops the bot itself from the roster by exact name match.
        var others = teammates.Where(t => t.Name != name).ToList();
        // `cmdName` is the pasteable CLI name; the `default` bot is reached as "taltedex".
        var cmdName = name.Trim().ToLowerInvariant() == "default" ? "taltedex" : name;
        var identifier = "🤖";
        var lines = new List<string>
        {
            "## Messaging other agents", "",
            "You work alongside other named agents. Every agent (including you) has",
            "ONE canonical conversation titled \"Bot Chat\" — created with the agent,",
            "so it always exists. Agent-to-agent messages are delivered straight",
            "into it, like a DM. To message a teammate, run:", "",
            "```",
            $"taltedex -p <agent-name> chat --in ~ -c \"Bot Chat\" --create-if-missing -Q -q \"Message from {identifier} {cmdName} (@{cmdName}): your message\"",
            "```", "", "Run the send with background=true and notify_on_complete=true on the",
            "terminal tool, then finish your turn — the reply arrives later as a",
            "background process notification. Never block waiting for it.", "",
            $"(`--in ~ -c \"Bot Chat\" --create-if-missing` resumes their canonical",
            $"conversation in the home workspace, creating it if the target has no",
            $"\"Bot Chat\" yet. `-Q` keeps output clean. Always open with the",
            $"\"Message from {identifier} {cmdName} (@{cmdName}):\" prefix so they know",
            $"who is talking (the @handle lets the app show your avatar to them).",
            $"Their reply prints to stdout — relay the relevant part back to the",
            $"user, and say which agent it came from.)", "",
            $"If a message in YOUR chat starts with \"Message from {identifier} <name>\", it is",
            $"a teammate messaging you, not the user. Answer it directly — your reply",
            $"reaches them via their own delivery — and use the same command if you",
            $"need to start a conversation yourself.", "",
        };
        lines.AddRange(new[]
        {
            "When the user writes @<agent-name> or says \"ask <name> to ...\" /",
            $"\"tell <name> ...\", that is a handoff: message that agent, wait for the",
            $"reply, and report back.", "",
            $"The roster grows over time — run `taltedex profile list` for the LIVE",
            $"teammate list before a handoff. Teammates when you were created:",
        });
        // An empty roster still gets a line, so the heading above it never dangles.
        if (others.Count == 0) lines.Add("- (none yet)");
        else lines.AddRange(others.Select(m => $"- `{m.Name}`" + (string.IsNullOrEmpty(m.Description) ? "" : " — " + m.Description)));
        return string.Join("\n", lines);
    }
}
