/*
 * Reads message text that opens with a MEDIA:"path" directive naming an audio file. It produces a
 * path, a transcript state and the trailing annotation, and builds title, display and copy strings
 * from them. Parse matches the directive and validates the path with IsMemoPath. It then drops
 * whole blank lines, reads an optional transcript line, and trims what is left. The local Trim
 * helpers decide which characters are removed: spaces, tabs and Unicode space separators, plus
 * line breaks for the newline variant.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Voice;

// MEDIA:"path" directive with the optional transcript line.
public sealed record VoiceMemo(string Path, MemoTranscript Transcript, string Rest)
{
    public const string OffMarker = "(unavailable: speech-to-text is off on the gateway)";
    public const string FailedMarker = "(unavailable)";
    public const string NoSpeech = "(No speech detected)";

    /// <summary>
    /// Holds the same nine extensions as the Audio regex. IsMemoPath checks the regex.
    /// </summary>
    public static readonly IReadOnlyList<string> AudioExtensions =
        new[] { "m4a", "mp3", "wav", "aac", "ogg", "opus", "flac", "aiff", "caf" };

    /// <summary>
    /// Anchored at the end and case-insensitive, so "/a/B.M4A" matches but "/a/b.m4a.txt" does not.
    /// </summary>
    private static readonly Regex Audio = new(
        @"\.(?:m4a|mp3|wav|aac|ogg|opus|flac|aiff|caf)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts a drive letter, a colon and either slash, such as "C:\x" or "c:/x".
    /// </summary>
    private static readonly Regex DrivePath = new(@"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "voice-memo.m4a" or "voice-memo-3.wav". Digits may follow only after a hyphen.
    /// </summary>
    private static readonly Regex RecordedName = new(@"^voice-memo(?:-\d+)?\.[a-z0-9]+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The directive must open the text, after optional whitespace, and the path may not contain a
    /// quote or line break. After the closing quote only spaces or tabs may follow. Then comes
    /// either a newline, which is consumed, or the end of the text with at most one final line
    /// break. So `MEDIA:"/a.m4a" hi` fails.
    /// </summary>
    private static readonly Regex Directive = new("^\\s*MEDIA:\"([^\"\\r\\n]+)\"[ \\t]*(?:\\r?\\n|(?=(?:\\r\\n|[\\n\\r\\u0085\\u2028\\u2029])?\\z))",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches only at the start of rest and captures up to the line break without consuming it.
    /// </summary>
    private static readonly Regex TranscriptLineRe = new(@"^Voice memo transcript: ([^\r\n]*)",
        RegexOptions.CultureInvariant);

    public string Title
    {
        get
        {
            // With no separator, LastIndexOfAny returns -1, so the whole path becomes the name.
            var name = Path[(Path.LastIndexOfAny(new[] { '/', '\\' }) + 1)..];
            return IsRecordedMemoName(name) ? "Voice Memo" : name;
        }
    }

    public static bool IsRecordedMemoName(string name) => RecordedName.IsMatch(name);

    public bool HasTranscript => Transcript.Kind == MemoTranscriptKind.Text;
    /// <summary>
    /// Pending and Failed both read "No transcript".
    /// </summary>
    public string TranscriptText => Transcript.Kind switch
    {
        MemoTranscriptKind.Text => Transcript.Text,
        MemoTranscriptKind.Off => "No transcript: speech-to-text is off on your gateway.",
        _ => "No transcript",
    };

    /// <summary>Copy body: transcript then annotation, blanks dropped; no transcript → the line.</summary>
    public string CopyText
    {
        get
        {
            // With no transcript and an empty Rest, joined is "", and the result is
            // TranscriptLine, such as "Voice Memo: (no transcript)".
            var parts = new[] { HasTranscript ? TranscriptText : "", Rest }
                .Where(s => s.Length > 0);
            var joined = string.Join("\n\n", parts);
            return joined.Length == 0 ? TranscriptLine : joined;
        }
    }

    public string TranscriptLine
    {
        get
        {
            var line = HasTranscript ? TranscriptText : "(no transcript)";
            // The title line and Rest are joined with a single newline, and Rest is dropped when
            // empty.
            return string.Join("\n", new[] { $"{Title}: {line}", Rest }.Where(s => s.Length > 0));
        }
    }

    public static bool IsMemoPath(string path)
    {
        // Rejects empty paths, paths holding CR, LF or a quote, and paths without an audio
        // extension.
        if (string.IsNullOrEmpty(path) || path.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0
            || !Audio.IsMatch(path))
            return false;
        // `/` check first: `/tmp/a\b.m4a` is still POSIX.
        if (path.StartsWith('/')) return !path.Contains('\\');
        // Anything else needs a drive prefix, so a relative path like "a.m4a" returns false.
        return DrivePath.IsMatch(path);
    }

    public static VoiceMemo? Parse(string? text)
    {
        // A cheap ordinal check runs before the regex.
        if (text is null || !text.Contains("MEDIA:\"", System.StringComparison.Ordinal)) return null;
        var directive = Directive.Match(text);
        if (!directive.Success) return null;
        var path = directive.Groups[1].Value;
        if (!IsMemoPath(path)) return null;

        // Blank lines stay transparent.
        var rest = text[(directive.Index + directive.Length)..];
        // Each pass removes one whole line of spaces, tabs or CR ending in '\n'. It stops at a
        // line with text or at trailing blanks with no '\n'. For example, "\n  \nhi" becomes "hi".
        for (; ; )
        {
            if (rest.Length == 0 || rest[0] is not (' ' or '\t' or '\r' or '\n')) break;
            var boundary = rest.IndexOf('\n');
            if (boundary < 0) break;
            bool blank = rest[..boundary].All(c => c is ' ' or '\t' or '\r');
            if (!blank) break;
            rest = rest[(boundary + 1)..];
        }

        // With no transcript line, the memo is treated as still pending.
        var transcript = MemoTranscript.Pending;
        var transcriptLine = TranscriptLineRe.Match(rest);
        if (transcriptLine.Success)
        {
            var words = TrimWhitespace(transcriptLine.Groups[1].Value);
            // An empty capture such as "Voice memo transcript:   " also gives Pending. NoSpeech
            // text becomes Words.
            transcript = words == OffMarker ? MemoTranscript.Off
                : words == FailedMarker ? MemoTranscript.Failed
                : words.Length == 0 ? MemoTranscript.Pending
                : MemoTranscript.Words(words);
            // The line break after the transcript is left in rest and removed by the final trim.
            rest = rest[(transcriptLine.Index + transcriptLine.Length)..];
        }
        return new VoiceMemo(path, transcript, TrimWhitespaceAndNewlines(rest));
    }

    /// <summary>
    /// The space separators include characters such as the no-break space.
    /// </summary>
    private static bool IsWhitespace(char c) => c switch
    {
        ' ' or '\t' => true,
        _ => global::System.Char.GetUnicodeCategory(c) == global::System.Globalization.UnicodeCategory.SpaceSeparator,
    };
    /// <summary>
    /// The range '\n' to '\r' covers LF, VT, FF and CR.
    /// </summary>
    private static bool IsWhitespaceOrNewline(char c) => IsWhitespace(c)
        || c is (>= '\n' and <= '\r') or '\u0085' or '\u2028' or '\u2029';

    internal static string TrimWhitespace(string s) => Trim(s, IsWhitespace);
    internal static string TrimWhitespaceAndNewlines(string s) => Trim(s, IsWhitespaceOrNewline);
    /// <summary>
    /// Returns a substring. Input made only of dropped characters yields "".
    /// </summary>
    private static string Trim(string s, System.Func<char, bool> drop)
    {
        var start = 0;
        var end = s.Length;
        while (start < end && drop(s[start])) start++;
        while (end > start && drop(s[end - 1])) end--;
        return s[start..end];
    }
}
