using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

/// <summary>
/// What the user can see while they are still speaking.
/// </summary>
/// <param name="Settled">
/// Words that the recogniser has committed to. They will not change when more speech
/// arrives, so the UI can render them as final.
/// </param>
/// <param name="Pending">
/// The tail of the current phrase, which the recogniser is free to revise.
/// </param>
public sealed record LiveWordsText(string Settled, string Pending)
{
    public static readonly LiveWordsText Empty = new("", "");

    /// <summary>What to show: the settled part followed by the pending part.</summary>
    public string Text => string.IsNullOrWhiteSpace(Settled)
        ? Pending.Trim()
        : string.IsNullOrWhiteSpace(Pending)
            ? Settled.Trim()
            : Settled.Trim() + " " + Pending.Trim();

    /// <summary>
    /// Whitespace-only counts as empty, matching Text, which returns "" in exactly that case.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Settled) && string.IsNullOrWhiteSpace(Pending);
}

/// <summary>
/// Matches words that *sound* alike but are spelled differently, such as "their" and
/// "there", by reducing each word to a phonetic key.
/// </summary>
public static class Phonetic
{
    // A trimmed metaphone-style key: doubled letters collapsed, silent opening letters
    // dropped, vowels kept only in initial position.
    private static readonly Regex NonLetters = new("[^a-z]", RegexOptions.CultureInvariant);

    /// <summary>A key meaning "sounds like": equal words, or close enough to merit a rule.</summary>
    public static string Key(string word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return "";
        }
        // Lowercasing first means the filter keeps capitals. Digits, apostrophes and non-ASCII
        // letters are dropped, so "don't" is read as "dont".
        var w = NonLetters.Replace(word.ToLowerInvariant(), "");
        if (w.Length == 0)
        {
            return "";
        }
        // Words of one or two letters key as themselves, so "to" keys "to" while "too" encodes to
        // "t".
        if (w.Length <= 2)
        {
            return w;
        }

        var o = new System.Text.StringBuilder(w.Length);
        var i = 0;

        // Silent opening pairs.
        if (w.StartsWith("kn", StringComparison.Ordinal) ||
            w.StartsWith("gn", StringComparison.Ordinal) ||
            w.StartsWith("pn", StringComparison.Ordinal) ||
            w.StartsWith("wr", StringComparison.Ordinal))
        {
            // Starting at the second letter skips the silent one, so "knight" and "night" both key
            // as "nt".
            i = 1;
        }
        else if (w.StartsWith("wh", StringComparison.Ordinal))
        {
            // 'wh' counts as one 'w', so "whale" and "wale" both key as "wl".
            o.Append('w');
            i = 2;
        }
        else if (w[0] == 'x')
        {
            // An opening 'x' sounds as 's'; elsewhere 'x' writes "ks".
            o.Append('s');
            i = 1;
        }

        // No letter equals '\0', so the first letter is never treated as a repeat.
        char prev = '\0';
        for (; i < w.Length; i++)
        {
            var c = w[i];
            var next = i + 1 < w.Length ? w[i + 1] : '\0';

            // Collapse doubled letters: what the recogniser gets wrong is rarely which
            // letter is doubled, and the phoneme is the same either way.
            if (c == prev && c != 'c')
            {
                // 'c' is exempt from collapsing. In "accept" the first 'c' gives 'k' and the
                // second, before 'e', gives 's', so the key is "akspt".
                continue;
            }
            prev = c;

            switch (c)
            {
                // This guarded case must stay above the plain vowel case. Once the key has any
                // letter, vowels are dropped, so "their" and "there" both key as "0r".
                case 'a' or 'e' or 'i' or 'o' or 'u' when o.Length > 0:
                    continue; // Vowels only count in initial position.
                case 'a' or 'e' or 'i' or 'o' or 'u':
                    o.Append(c);
                    continue;
                case 'b':
                    // A final 'b' after 'm' is silent, so "lamb" keys "lm", the same as "lam".
                    if (!(i == w.Length - 1 && i > 0 && w[i - 1] == 'm'))
                    {
                        o.Append('b');
                    }
                    continue;
                case 'c' when next == 'h':
                    o.Append('x');
                    i++;
                    continue;
                case 'c' when next is 'e' or 'i' or 'y':
                    o.Append('s');
                    continue;
                case 'c':
                    o.Append('k');
                    continue;
                // 'dg' before e, i or y sounds as 'j', and the 'g' is consumed, so "edge" keys
                // "ej".
                case 'd' when next == 'g' && i + 2 < w.Length && w[i + 2] is 'e' or 'i' or 'y':
                    o.Append('j');
                    i++;
                    continue;
                case 'd':
                    o.Append('t');
                    continue;
                case 'f':
                    o.Append('f');
                    continue;
                case 'g' when next == 'h':
                    i++;
                    continue;
                case 'g' when next is 'e' or 'i' or 'y':
                    o.Append('j');
                    continue;
                case 'g':
                    o.Append('k');
                    continue;
                case 'h' when o.Length == 0 || next is 'a' or 'e' or 'i' or 'o' or 'u':
                    o.Append('h');
                    continue;
                case 'h':
                    continue; // Silent elsewhere.
                case 'j':
                    o.Append('j');
                    continue;
                case 'k':
                    o.Append('k');
                    continue;
                case 'l':
                    o.Append('l');
                    continue;
                case 'm':
                    o.Append('m');
                    continue;
                case 'n':
                    o.Append('n');
                    continue;
                case 'p' when next == 'h':
                    o.Append('f');
                    i++;
                    continue;
                case 'p':
                    o.Append('p');
                    continue;
                case 'q':
                    o.Append('k');
                    continue;
                case 'r':
                    o.Append('r');
                    continue;
                case 's' when next == 'h':
                    o.Append('x');
                    i++;
                    continue;
                case 's':
                    o.Append('s');
                    continue;
                case 't' when next == 'h':
                    // 'th' is written as the digit '0'. Digits are stripped from the input first,
                    // so a '0' in a key only ever comes from 'th'.
                    o.Append('0');
                    i++;
                    continue;
                case 't':
                    o.Append('t');
                    continue;
                case 'v':
                    o.Append('f');
                    continue;
                // 'w' (and 'y' below) count only before a vowel, so "blow" keys "bl".
                case 'w' when next is 'a' or 'e' or 'i' or 'o' or 'u':
                    o.Append('w');
                    continue;
                case 'w':
                    continue;
                case 'x':
                    o.Append("ks");
                    continue;
                case 'y' when next is 'a' or 'e' or 'i' or 'o' or 'u':
                    o.Append('y');
                    continue;
                case 'y':
                    continue;
                case 'z':
                    o.Append('s');
                    continue;
            }
        }

        // If every letter was silent the key would be empty. Falling back to the letters keeps
        // such words from all sharing the empty key.
        return o.Length > 0 ? o.ToString() : w;
    }
}

/// <summary>One learned substitution: a word the recogniser keeps getting wrong.</summary>
/// <param name="Heard">What the recogniser produced — lowercase, no punctuation.</param>
/// <param name="Meant">Your own word, kept with whatever capitalisation you gave it.</param>
/// <param name="Uses">How many times you have confirmed it.</param>
public sealed record WordFix(
    [property: System.Text.Json.Serialization.JsonPropertyName("heard")] string Heard,
    [property: System.Text.Json.Serialization.JsonPropertyName("meant")] string Meant,
    [property: System.Text.Json.Serialization.JsonPropertyName("uses")] int Uses = 1,
    [property: System.Text.Json.Serialization.JsonPropertyName("at")] double LastUsed = 0);

/// <summary>
/// The user's own mis-hearing dictionary: every time they retype a word the recogniser
/// produced, we remember "it keeps saying X where I mean Y".
///
/// It ships empty and earns entries. It does two things:
///
/// <list type="number">
///   <item><b>Learn</b> — when you retype a finished line, align the two word-by-word
///   and keep the substitutions that look like the same word misheard: differing only
///   in case, sharing a <see cref="Phonetic"/> key, or within a small edit distance.
///   A truly different word is left alone — this is for mis-hearings, not rewording.</item>
///   <item><b>Apply</b> — from then on, when a finished phrase contains an exact heard
///   form, write what you meant instead. Whole-token and case-insensitive, so
///   "whisper" never rewrites inside "whispering".</item>
/// </list>
///
/// It is bounded: past <see cref="Cap"/> entries, the least recently confirmed go.
/// </summary>
public sealed class WordFixes
{
    /// <summary>Preference key.</summary>
    public const string StorageKey = "hq.voice.wordFixes";

    /// <summary>The most the user keeps.</summary>
    public const int Cap = 120;

    private readonly Transcripts.IPreferences? _prefs;
    private readonly List<WordFix> _entries = new();
    private readonly object _gate = new();

    /// <param name="prefs">Where entries persist. Null means memory-only.</param>
    public WordFixes(Transcripts.IPreferences? prefs = null)
    {
        _prefs = prefs;
        Load();
    }

    /// <summary>
    /// Every character falls in exactly one alternative (word run, whitespace run or other run). So
    /// Replace sees whole words, and spaces and punctuation pass through unchanged.
    /// </summary>
    private static readonly Regex TokenRe = new(
        @"[A-Za-z0-9']+|\s+|[^\sA-Za-z0-9']+",
        RegexOptions.CultureInvariant);

    /// <summary>Snapshot of what is stored.</summary>
    public IReadOnlyList<WordFix> Entries
    {
        // This is a copy taken under the lock, so callers can enumerate it while Learn runs.
        get { lock (_gate) { return [.. _entries]; } }
    }

    /// <summary>
    /// Compare what the recogniser produced with what you ended up sending, and store
    /// every substitution that looks like the same word misheard.
    ///
    /// Alignment is deliberately positional rather than a full word-diff, and only runs
    /// when both lines have the same number of words; requiring the two words to look
    /// alike guards against pairing up words that merely happen to share a position.
    /// </summary>
    /// <returns>How many substitutions were learned this call (re-seeing one counts again).</returns>
    public int Learn(string heard, string meant)
    {
        var a = Words(heard);
        var b = Words(meant);
        // Nothing is learned when there are no words or the word counts differ, since positional
        // pairing would misalign.
        if (a.Count == 0 || a.Count != b.Count)
        {
            return 0;
        }

        var learned = 0;
        // This is seconds since the Unix epoch, with a fraction. It is only compared for recency.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        lock (_gate)
        {
            for (var i = 0; i < a.Count; i++)
            {
                var from = a[i];
                var to = b[i];
                // Identical words and words under two characters are never learned, so "a" heard
                // where "I" was meant is left alone.
                if (string.Equals(from, to, StringComparison.Ordinal) ||
                    from.Length < 2 || to.Length < 2)
                {
                    continue;
                }

                var casingOnly = string.Equals(from, to, StringComparison.OrdinalIgnoreCase);
                var sameSound = Phonetic.Key(from) == Phonetic.Key(to);
                // The allowance is half the heard length, at least 2. A 7-letter word may differ
                // by 3 edits, but "cat" against "dog" needs 3 against an allowance of 2. Their
                // keys "kt" and "tk" differ too, so that pair is refused.
                var close = EditDistance(from.ToLowerInvariant(), to.ToLowerInvariant())
                            <= Math.Max(2, from.Length / 2);
                if (!casingOnly && !sameSound && !close)
                {
                    continue;
                }

                // The stored Heard is lowercase and matched case-insensitively, so there is one
                // entry per heard word. The latest correction replaces Meant and refreshes
                // LastUsed.
                var existing = _entries.FindIndex(e =>
                    string.Equals(e.Heard, from, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0)
                {
                    var prior = _entries[existing];
                    _entries[existing] = new WordFix(from.ToLowerInvariant(), to, prior.Uses + 1, now);
                }
                else
                {
                    _entries.Add(new WordFix(from.ToLowerInvariant(), to, 1, now));
                }
                learned++;
            }

            if (learned > 0)
            {
                if (_entries.Count > Cap)
                {
                    // This only runs when over Cap. It puts the newest LastUsed first so
                    // RemoveRange drops the least recently confirmed. Entries stored without an
                    // "at" value have LastUsed 0 and go first.
                    _entries.Sort((x, y) => y.LastUsed.CompareTo(x.LastUsed));
                }
                if (_entries.Count > Cap)
                {
                    _entries.RemoveRange(Cap, _entries.Count - Cap);
                }
                // The list is saved once per call, and only when something was learned.
                SaveLocked();
            }
        }
        return learned;
    }

    /// <summary>
    /// Rewrite a finished phrase with what the user would have typed.
    ///
    /// Match exact heard tokens only. A phonetic-key lookup is deliberately left out of
    /// <i>apply</i>: a key match for a different word would fire on every occurrence,
    /// turning a legitimate distinction ("their" vs "there") into a standing bias.
    /// Exact-token matching is a single dictionary probe per token.
    /// </summary>
    public string Apply(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        List<WordFix> snapshot;
        lock (_gate)
        {
            if (_entries.Count == 0)
            {
                return text;
            }
            // The copy is taken under the lock; the dictionary is built and matching runs outside
            // it.
            snapshot = _entries.ToList();
        }

        var byExact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in snapshot)
        {
            // If two entries share a Heard, the later one wins.
            byExact[e.Heard] = e.Meant;
        }

        // Meant is written exactly as stored, so the heard token's casing is not carried over.
        // With "taltedex" to "Taltedex", "TALTEDEX" also becomes "Taltedex".
        return TokenRe.Replace(text, m =>
        {
            var word = m.Value;
            return byExact.TryGetValue(word, out var meant) ? meant : word;
        });
    }

    /// <summary>Forget everything.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            // Storage is cleared under the same lock Learn saves under, so no save of the old list
            // can follow it.
            _prefs?.Set(StorageKey, null);
        }
    }

    // ---------- persistence & alignment ----------

    private void Load()
    {
        var raw = _prefs?.Get(StorageKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }
        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<List<WordFix>>(raw);
            if (parsed != null)
            {
                lock (_gate)
                {
                    _entries.Clear();
                    // Entries with a blank heard or meant are skipped. At most Cap are kept, in
                    // stored order.
                    _entries.AddRange(parsed
                        .Where(e => !string.IsNullOrWhiteSpace(e.Heard) && !string.IsNullOrWhiteSpace(e.Meant))
                        .Take(Cap));
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Corrupt storage must not take the cleaner down with it — start empty.
        }
    }

    private void SaveLocked()
    {
        if (_prefs == null)
        {
            return;
        }
        try
        {
            // The caller holds _gate, so the list cannot change while it is serialised.
            _prefs.Set(StorageKey, System.Text.Json.JsonSerializer.Serialize(_entries));
        }
        catch (System.Text.Json.JsonException)
        {
            // Serialising plain records cannot really fail; guard anyway.
        }
    }

    /// <summary>
    /// This is the same pattern as TokenRe's word alternative, so every learned Heard is a whole
    /// token that Apply can match.
    /// </summary>
    private static List<string> Words(string s) =>
        Regex.Matches(s, @"[A-Za-z0-9']+").Select(m => m.Value).ToList();

    internal static int EditDistance(string a, string b)
    {
        // Two-row dynamic programming: O(|a|*|b|) time, O(|b|) space.
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            prev[j] = j;
        }
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Takes the cheapest of insertion, deletion and substitution (or match). "their"
                // to "there" costs 2.
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the last swap the final row is in prev. An empty a returns b.Length.
        return prev[b.Length];
    }
}
