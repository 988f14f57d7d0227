using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

/// <summary>
/// Makes a finished live-words line read like a typed sentence, on the device.
///
/// On-device dictation comes back as raw lowercase with every hesitation in it. The
/// tidying runs here, in-process, and is kept conservative:
///
/// <list type="bullet">
///   <item>filler sounds ("uh", "um", "er", "hmm") at the start of the line or standing
///   alone between words are removed;</item>
///   <item>a word said twice in a row is collapsed to one;</item>
///   <item>spaces before punctuation and runs of spaces are tidied;</item>
///   <item>the user's own learned <see cref="WordFixes"/> are applied;</item>
///   <item>the first letter of the line is capitalised.</item>
/// </list>
///
/// Nothing else is rewritten: no synonyms, no number formatting, no re-spelling of
/// contractions.
/// </summary>
public static class LiveWordsTidy
{
    /// <summary>
    /// Leading hesitations that carry no meaning, anchored to the front of the line.
    /// </summary>
    private static readonly Regex LeadingFiller = new(
        @"^(?:(?:uh+|um+|er+|ah+|hmm+|mm+)(?:[,.\s]+|$))+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A standalone filler that sits between words, separated by space on each side.</summary>
    private static readonly Regex InnerFiller = new(
        @"(?<=\s)(?:uh+|um+|er+|hmm+)(?:,)?(?=\s)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Space before punctuation, which is the tell of a removal leaving a hole.</summary>
    private static readonly Regex SpaceBeforePunct = new(@"\s+([,.;:!?])", RegexOptions.CultureInvariant);

    private static readonly Regex MultiSpace = new(@"\s{2,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// A word said twice in a row — the way a restart comes out once the filler has
    /// been stripped ("i i think", "the the"). Case-insensitive back-reference, so the
    /// casing of the pair does not have to match.
    ///
    /// Word-bounded at both ends, so neither side can begin or end inside a longer word.
    /// </summary>
    private static readonly Regex Stutter = new(
        @"\b(\w+)\s+\1\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Tidy a transcript into a sentence.</summary>
    /// <param name="raw">What the recogniser produced.</param>
    /// <param name="fixes">
    /// The user's own learned mis-hearings; null to skip that step. They are applied
    /// before the first letter is capitalised, so the result is exactly what would be
    /// sent.
    /// </param>
    public static string Tidy(string? raw, WordFixes? fixes = null)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        var s = raw.Trim();
        // Leading fillers go first. InnerFiller needs whitespace before the filler, so it cannot
        // reach one at the very start.
        s = LeadingFiller.Replace(s, "");
        // Removal leaves a double space for MultiSpace to close: "so um we" becomes "so  we", then
        // "so we".
        s = InnerFiller.Replace(s, "");
        // This runs after filler removal, so "i uh i think" collapses to "i think". One pass takes
        // non-overlapping pairs, so "the the the" becomes "the the".
        s = Stutter.Replace(s, "$1");
        s = SpaceBeforePunct.Replace(s, "$1");
        s = MultiSpace.Replace(s, " ").Trim();

        if (fixes != null && s.Length > 0)
        {
            // Fixes go in before capitalising, so a fix whose Meant starts lowercase still gets
            // the first-letter capital.
            s = fixes.Apply(s);
        }

        // The one capitalisation that is safe with no sentence boundaries to find: the
        // first word of the line. It never rewrites anything already in capitals.
        if (s.Length > 0 && char.IsLower(s[0]))
        {
            s = char.ToUpperInvariant(s[0]) + s[1..];
        }
        return s;
    }

    /// <summary>Tidy both halves; the pending half is what is actually moving.</summary>
    public static LiveWordsText Tidy(LiveWordsText text, WordFixes? fixes = null) =>
        // Settled gets the full tidy; Pending is only trimmed and corrected, since the
        // next recogniser result replaces it wholesale.
        new(Tidy(text.Settled, fixes), fixes != null ? fixes.Apply(text.Pending.Trim()) : text.Pending.Trim());
}

/// <summary>
/// Wraps another <see cref="ILiveWordsListening"/> and sends <i>both</i> streams
/// through <see cref="LiveWordsTidy"/> on the way out: every
/// <see cref="ILiveWordsListening.Changed"/> update and the finished text.
/// </summary>
public sealed class TidiedLiveWords : ILiveWordsListening
{
    private readonly ILiveWordsListening _inner;
    private readonly WordFixes? _fixes;

    public TidiedLiveWords(ILiveWordsListening inner, WordFixes? fixes = null)
    {
        _inner = inner;
        _fixes = fixes;
        // Every inner update passes through the tidy before this wrapper's subscribers see it.
        _inner.Changed += t => Changed?.Invoke(LiveWordsTidy.Tidy(t, _fixes));
    }

    public LiveWordsSource Source => _inner.Source;
    public bool IsAvailable => _inner.IsAvailable;
    public event Action<LiveWordsText>? Changed;

    public Task<bool> StartAsync(CancellationToken ct = default) => _inner.StartAsync(ct);
    public void FeedPcm(ReadOnlySpan<short> pcm, int sampleRate) => _inner.FeedPcm(pcm, sampleRate);
    public async Task<string> FinishAsync(CancellationToken ct = default) =>
        LiveWordsTidy.Tidy(await _inner.FinishAsync(ct), _fixes);
    public void Cancel() => _inner.Cancel();
}
