using System.Text.RegularExpressions;

namespace Taltedex.Core.Transcripts;

/// <summary>
/// Small Regex helper for matching and capture-group extraction.
/// </summary>
internal sealed class TranscriptRx
{
    public TranscriptRx(string pattern, RegexOptions options = RegexOptions.None)
    {
        // CultureInvariant is always added, so matching never depends on the current culture.
        Re = new Regex(pattern, options | RegexOptions.CultureInvariant);
    }

    public Regex Re { get; }

    public bool Test(string text) => Re.IsMatch(text);

    /// <summary>Returns group values (index 0 = whole match) or null.</summary>
    public string?[]? Groups(string text)
    {
        Match m = Re.Match(text);
        if (!m.Success) return null;
        // Groups that took no part in the match are null, not "", so they stay distinguishable
        // from an empty capture.
        var arr = new string?[m.Groups.Count];
        for (int i = 0; i < m.Groups.Count; i++)
            arr[i] = m.Groups[i].Success ? m.Groups[i].Value : null;
        return arr;
    }

    /// <summary>Returns first match or null.</summary>
    public Match? First(string text)
    {
        Match m = Re.Match(text);
        return m is { Success: true } ? m : null;
    }

    public string Replace(string text, string template) => Re.Replace(text, template);

    public List<string> AllMatches(string text)
        => Re.Matches(text).Select(m => m.Value).ToList();
}
