using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Bots;

public static class BotIdentity
{
    /// <summary>
    /// Allows 1 to 64 characters, starting with a lowercase letter or digit.
    /// </summary>
    private static readonly Regex ProfileIdPattern = new("^[a-z0-9][a-z0-9_-]{0,63}$");

    /// <summary>Make any string safe for a folder/agent name (≤64 chars, [a-z0-9_-], starts
    /// alphanumeric).</summary>
    public static string Slugify(string value, int max = 64)
    {
        // Keeps only ASCII lowercase letters, digits, '_' and '-'. Each run of other characters
        // becomes a single '-'.
        var output = new StringBuilder();
        var previousWasSeparator = false;
        foreach (var ch in value.ToLowerInvariant())
        {
            if ((ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9') || ch == '_' || ch == '-')
            {
                output.Append(ch);
                // A literal '_' or '-' from the input is kept and ends a run, so it never merges
                // with a generated separator.
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                output.Append('-');
                previousWasSeparator = true;
            }
        }

        // Empty when the input has none of the allowed characters. Trimming happens before the cut
        // to max.
        var slug = output.ToString().TrimStart('-', '_').TrimEnd('-');
        return slug.Length <= max ? slug : slug[..max];
    }

    /// <summary>Profile ID from the user-visible agent name. Letters and digits without an ASCII
    /// form become exact codepoints instead of being dropped; other symbols become separators.</summary>
    public static string SlugifyProfileName(string value)
    {
        var mapped = new StringBuilder();
        foreach (var rune in value.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // Categories up to OtherLetter are the five letter categories, and
            // DecimalDigitNumber..OtherNumber are the number ones. Everything else (spaces,
            // punctuation, symbols, marks) is copied as is, and Slugify turns it into a separator.
            if (category is not (<= UnicodeCategory.OtherLetter
                or (>= UnicodeCategory.DecimalDigitNumber and <= UnicodeCategory.OtherNumber)))
            {
                mapped.Append(rune.ToString());
                continue;
            }
            // FormKD splits off diacritics and folds compatibility forms. For example, 'é' becomes
            // "e" plus a combining accent, which is then dropped, and fullwidth 'Ａ' becomes "A".
            var compatibility = rune.ToString().Normalize(NormalizationForm.FormKD);
            var readable = new string(compatibility.Where(c =>
                CharUnicodeInfo.GetUnicodeCategory(c)
                    is not (UnicodeCategory.NonSpacingMark
                    or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)).ToArray());
            var readableUsesProfileAlphabet = readable.Length > 0 &&
                readable.All(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9'));
            // Letters and digits with no ASCII form keep their identity as a hex codepoint. For
            // example, U+03B1 becomes "-u3b1-".
            mapped.Append(readableUsesProfileAlphabet
                ? readable
                : $"-u{rune.Value:x}-");
        }
        // Adjacent escapes produce "--", so dash runs are collapsed first. int.MaxValue skips
        // Slugify's cut so the 64-limit can be applied at a boundary below.
        var slug = Slugify(Regex.Replace(mapped.ToString(), "-+", "-"), int.MaxValue);
        if (slug.Length <= 64) return slug;
        var prefix = slug[..64];
        // Prefers cutting at a '-' so an escape such as "-u4e2d-" is not split. With no dash after
        // position 0, the hard 64-char prefix is used.
        var boundary = slug[64] == '-' ? 64 : prefix.LastIndexOf('-');
        return (boundary > 0 ? slug[..boundary] : prefix).TrimEnd('-');
    }

    /// <summary>Stable profile id plus display title. A supplied title wins; otherwise a name
    /// holding non-printable-ASCII characters becomes the title.</summary>
    public static (string Id, string Title) ProfileIdentity(string name, string title)
    {
        var trimmed = name.Trim();
        var suppliedTitle = title.Trim();
        // Control or non-ASCII characters mean the id may be escaped, so the original name is kept
        // as the title.
        var invalidAscii = trimmed.Any(c => c < 32 || c > 126);
        return (SlugifyProfileName(trimmed), suppliedTitle.Length > 0 ? suppliedTitle : invalidAscii ? trimmed : "");
    }

    /// <summary>The immutable `/v1/profiles` identifier accepted by Taltedex.</summary>
    public static bool IsValidProfileId(string slug) => slug.Length > 0 && ProfileIdPattern.IsMatch(slug);

    /// <summary>The description text shown in the integrations table.</summary>
    public static string DescriptionText(string title, string description)
    {
        // Empty parts are skipped, so a lone title or description gets no dangling " — ".
        var parts = new[] { title, description.Trim() }.Where(s => s.Length > 0);
        return string.Join(" — ", parts);
    }

    /// <summary>The agent's display name: the Title when set, else mapped from its slug (the
    /// "default" agent shows as "Taltedex"). A user-supplied title is not re-cased.</summary>
    public static string DisplayName(string name, string title)
    {
        var trimmedTitle = title.Trim();
        if (trimmedTitle.Length > 0) return trimmedTitle;
        // The "default" match ignores case and surrounding whitespace.
        return name.Trim().ToLowerInvariant() == "default" ? "Taltedex" : RosterRules.TitleCase(name);
    }

    /// <summary>Compose a brand-new agent's Taltedex `SOUL.md` so the bot knows who it is the
    /// moment it first runs.</summary>
    public static string ComposeSoul(string slug, string title, string description,
        bool serverInjectsProtocol, IReadOnlyList<(string Name, string Title)>? teammates = null)
    {
        var displayName = DisplayName(slug, title);
        var mission = description.Trim();
        var lines = new List<string?>
        {
            "# " + displayName,
            "",
            title.Length == 0 ? null : "**Role:** " + title,
            mission.Length == 0 ? null : "**Mission:** " + mission,
            "",
            $"You are {displayName}, a persistent named agent (profile `{slug}`) on this machine.",
            "You keep your own memory, skills, and conversation history across sessions.",
        };
        // Null entries drop the Role and Mission lines when they are empty. "" entries stay as
        // blank lines.
        var identity = string.Join("\n", lines.Where(l => l != null));

        // When the Taltedex server doesn't rewrite `SOUL.md` itself, inline the
        // messaging protocol too, so the new bot can talk to its teammates with no separate step.
        if (!serverInjectsProtocol)
        {
            identity += "\n\n" + MessagingProtocolSection(slug, teammates ?? Array.Empty<(string, string)>());
        }
        return identity;
    }

    /// <summary>The team-messaging protocol section appended to a brand-new agent's `SOUL.md`.</summary>
    public static string MessagingProtocolSection(string name, IReadOnlyList<(string Name, string Title)> teammates)
    {
        // Excludes this agent by exact, case-sensitive name match.
        var others = teammates.Where(m => m.Name != name).ToList();
        // The default profile signs its messages as "taltedex", matching its "Taltedex" display name.
        var senderName = name.Trim().ToLowerInvariant() == "default" ? "taltedex" : name;
        var lines = new List<string>();
        lines.Add("## Messaging other agents");
        lines.Add("");
        lines.Add("You work alongside other named agents. Every agent (including you) has");
        lines.Add("ONE canonical conversation titled \"Bot Chat\" — created with the agent,");
        lines.Add("so it always exists. Agent-to-agent messages are delivered straight");
        lines.Add("into it, like a DM. To message a teammate, run:");
        lines.Add("");
        lines.Add("```");
        lines.Add("taltedex -p <agent-name> chat --in ~ -c \"Bot Chat\" --create-if-missing -Q -q \"Message from 🤖 " + senderName + " (@" + senderName + "): your message\"");
        lines.Add("```");
        lines.Add("");
        lines.Add("Run the send with background=true and notify_on_complete=true on the");
        lines.Add("terminal tool, then finish your turn — the reply arrives later as a");
        lines.Add("background process notification. Never block waiting for it.");
        lines.Add("");
        lines.Add("(`--in ~ -c \"Bot Chat\" --create-if-missing` resumes their canonical");
        lines.Add("conversation in the home workspace, creating it if the target has no");
        lines.Add("\"Bot Chat\" yet. `-Q` keeps output clean. Always open with the");
        lines.Add("\"Message from 🤖 " + senderName + " (@" + senderName + "):\" prefix so they know");
        lines.Add("who is talking (the @handle lets the app show your avatar to them).");
        lines.Add("Their reply prints to stdout — relay the relevant part back to the");
        lines.Add("user, and say which agent it came from.)");
        lines.Add("");
        lines.Add("If a message in YOUR chat starts with \"Message from 🤖 <name>\", it is");
        lines.Add("a teammate messaging you, not the user. Answer it directly — your reply");
        lines.Add("reaches them via their own delivery — and use the same command if you");
        lines.Add("need to start a conversation yourself.");
        lines.Add("");
        lines.Add("When the user writes @<agent-name> or says \"ask <name> to ...\" /");
        lines.Add("\"tell <name> ...\", that is a handoff: message that agent, wait for the");
        lines.Add("reply, and report back.");
        lines.Add("");
        lines.Add("The roster grows over time — run `taltedex profile list` for the LIVE");
        lines.Add("teammate list before a handoff. Teammates when you were created:");
        var list = lines;
        // An empty roster still gets a placeholder entry, so the section never ends on the
        // heading.
        if (others.Count == 0) list.Add("- (none yet)");
        else list.AddRange(others.Select(m => "- `" + m.Name + "`" + (string.IsNullOrEmpty(m.Title) ? "" : " — " + m.Title)));
        return string.Join("\n", list);
    }

    /// <summary>A unique duplicate name: truncated base + a 2..99 numeric suffix that does not
    /// collide with <paramref name="taken"/>.</summary>
    public static string? DuplicateName(string baseName, IReadOnlySet<string> taken)
    {
        for (var n = 2; n < 100; n++)
        {
            var suffix = $"-{n}";
            // The stem is cut so that stem plus suffix is at most 64 characters. For example, a
            // 70-char base gives 62 + "-2", or 61 + "-10" once two-digit suffixes are reached.
            // Returns null when suffixes 2 through 99 are all taken.
            var stem = baseName.Length > 64 - suffix.Length ? baseName[..(64 - suffix.Length)] : baseName;
            if (!taken.Contains(stem + suffix)) return stem + suffix;
        }
        return null;
    }

    /// <summary>The title a bot's meta keeps: the trimmed title, or "" when it only repeats the
    /// name the bot shows anyway.</summary>
    public static string PersistedTitle(string name, string title)
    {
        var t = title.Trim();
        return t == DisplayName(name, "") ? "" : t;
    }

    /// <summary>Clone a meta blob for duplication: drop chat, created stamp, image, and pet; label it a copy.</summary>
    public static JsonObject DuplicateMeta(JsonObject meta)
    {
        // Cloned so the copy's nodes can be edited and attached without touching or sharing the
        // source's.
        var cloned = (JsonObject)meta.DeepClone();
        cloned.Remove("chat");
        cloned.Remove("created");
        cloned.Remove("image");
        cloned.Remove("pet");
        // A title that Trimmed turns into null becomes "" rather than " (copy)".
        var t = RosterText.Trimmed(meta["title"]);
        cloned["title"] = t == null ? "" : t + " (copy)";
        return cloned;
    }

    /// <summary>A fresh random section id: <c>sec-&lt;base36 ms timestamp&gt;-&lt;5-char nonce&gt;</c>.</summary>
    public static string NewSectionId(DateTimeOffset? now = null)
    {
        var ms = (now ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        var sb = new StringBuilder();
        // Writes base-36 digits most significant first. The do/while yields "0" for ms = 0, and ms
        // = 36 gives "10".
        do { sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(ms % 36)]); ms /= 36; } while (ms > 0);
        // Separates ids made in the same millisecond, giving 36^5 = 60,466,176 possible nonces.
        var nonce = new string(Enumerable.Range(0, 5)
            .Select(_ => "0123456789abcdefghijklmnopqrstuvwxyz"[Random.Shared.Next(36)]).ToArray());
        return $"sec-{sb}-{nonce}";
    }
}
