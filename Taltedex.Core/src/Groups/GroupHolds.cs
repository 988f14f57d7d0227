using System.Text.RegularExpressions;

namespace Taltedex.Core.Groups;

/// Named-stop classification: a stop WORD inside the addressed message. Await / cleared
/// — outside the message, quoted, or bare all-stop — is the explicit button's job (deferred).
/// Reconciliation is a pure MAP function applied under the room advisory lock; a partial
/// membership snapshot must go through labels/freezes instead.
public static class GroupHolds
{
    /// <summary>
    /// A span with no mentions becomes the single word "quoted". It is not a stop word, but it
    /// still takes up one token position when distances are measured.
    /// </summary>
    static readonly Regex MentionToken = new(@"@[\p{L}\p{N}._-]+", RegexOptions.CultureInvariant);
    static string MentionsOnly(string span) =>
        MentionToken.Matches(span).Select(m => m.Value).ToList() is { Count: > 0 } mentions
            ? string.Join(" ", mentions) : "quoted";

    /// Placement is judged over the MASKED text, not the raw message: a stop word inside a code
    /// or quoted span does not count as an instruction.
    public static string Masked(string value)
    {
        var visible = new List<string>();
        var fence = "";
        foreach (var line in value.Split('\n'))
        {
            if (fence.Length > 0)
            {
                // Any line that starts with the opening fence string closes the block. With a ```
                // fence, a ```` line also closes it. Only spaces and tabs are trimmed before the
                // check.
                var closes = line.Trim(' ', '\t').StartsWith(fence, StringComparison.Ordinal);
                // quote/code exemption: a stop word in a closing fence does not stop the bot
                visible.Add(closes ? "" : MentionsOnly(line));
                if (closes) fence = "";
                continue;
            }
            var open = FenceOpen.Match(line);
            // The opening fence line is dropped completely, so text after the fence, such as
            // "```stop", is never seen.
            if (open.Success) { fence = open.Groups[1].Value; continue; }
            if (QuoteLine.IsMatch(line)) { visible.Add(MentionsOnly(line)); continue; }
            // Inline code is masked before quotes, so quote marks inside backticks are already
            // gone when quotes are matched.
            visible.Add(Quoted.Replace(InlineCode.Replace(line, m => MentionsOnly(m.Value)),
                m => MentionsOnly(m.Value)));
        }
        return string.Join("\n", visible);
    }

    static readonly Regex Token = new(@"@[\p{L}\p{N}._-]+|[\p{L}\p{N}_-]+", RegexOptions.CultureInvariant);
    static readonly Regex FenceOpen = new(@"^\s*(`{3,}|~{3,})", RegexOptions.CultureInvariant);
    static readonly Regex InlineCode = new(@"`[^`\n]*`", RegexOptions.CultureInvariant);
    static readonly Regex Quoted = new(@"[""“”][^""“”\n]*[""“”]", RegexOptions.CultureInvariant);
    static readonly Regex QuoteLine = new(@"^\s*>", RegexOptions.CultureInvariant);

    /// A stop word within two tokens of a mention is Adjacent; any other stop word is Distant.
    public enum Placement { Adjacent, Distant }
    public static Placement? StopWordPlacement(string value)
    {
        // Masking runs first, then lowercasing, so both stop words and mentions match
        // case-insensitively.
        var tokens = Token.Matches(Masked(value).ToLowerInvariant()).Select(m => m.Value).ToList();
        var mentionAt = new List<int>(); var stopAt = new List<int>();
        for (var i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].StartsWith('@')) mentionAt.Add(i);
            else if (tokens[i] is "stop" or "halt" or "pause") stopAt.Add(i);
        }
        // In "@bot please stop", the mention is at index 0 and "stop" at index 2, so this is
        // Adjacent. In "@bot could you please stop" the gap is 4, so it is Distant.
        if (stopAt.Any(stop => mentionAt.Any(m => Math.Abs(stop - m) <= 2)))
            return Placement.Adjacent;
        return stopAt.Count > 0 ? Placement.Distant : null;
    }

    public sealed record Action(IReadOnlyList<string> Hold, bool HoldAll, IReadOnlyList<string> Release, bool ReleaseAll)
    {
        public static Action Of(
            IReadOnlyList<string>? hold = null, bool holdAll = false,
            IReadOnlyList<string>? release = null, bool releaseAll = false) =>
            new(hold ?? Array.Empty<string>(), holdAll, release ?? Array.Empty<string>(), releaseAll);

        /// <summary>
        /// Lists are compared element by element, not by reference. Two actions built from equal
        /// lists are therefore equal.
        /// </summary>
        public bool Equals(Action? o) =>
            o is not null && Hold.SequenceEqual(o.Hold) && HoldAll == o.HoldAll &&
            Release.SequenceEqual(o.Release) && ReleaseAll == o.ReleaseAll;

        /// <summary>
        /// The hash uses only the flags and counts, so equal actions always hash the same.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(HoldAll, ReleaseAll, Hold.Count, Release.Count);
    }

    public static Action Classify(string text, IReadOnlyList<string> mentioned, bool everyone)
    {
        var stop = StopWordPlacement(text);
        // An adjacent stop holds the mentioned members, or all members when everyone is mentioned,
        // and releases nothing.
        if (stop == Placement.Adjacent) return Action.Of(mentioned, everyone);
        // A distant stop releases no one. With no stop word, mentions release the mentioned
        // members, and an everyone mention releases all.
        return Action.Of(
            release: stop == Placement.Distant ? Array.Empty<string>() : mentioned,
            releaseAll: stop is null && everyone);
    }

    /// The advisory-locked reconciliation: read the map and apply one action.
    /// <paramref name="allMemberKeys"/> are the room's current member keys.
    public static Dictionary<string, GroupHold> Apply(
        IReadOnlyDictionary<string, GroupHold> holds,
        GroupMentions.Parsed mentions, string text, GroupHold stamp,
        IReadOnlyList<string> allMemberKeys)
    {
        var action = Classify(text, mentions.Mentioned, mentions.Everyone);
        // Releasing all clears every hold, including holds on keys that are not in allMemberKeys.
        if (action.ReleaseAll) return new Dictionary<string, GroupHold>();
        // The input map is copied and never modified.
        var map = new Dictionary<string, GroupHold>(holds);
        foreach (var key in action.HoldAll ? allMemberKeys : action.Hold)
            map[key] = stamp;
        foreach (var key in action.Release) map.Remove(key);
        return map;
    }
}
