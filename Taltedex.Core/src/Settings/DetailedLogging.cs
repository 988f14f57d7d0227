using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltedex.Core.Settings;

/// <summary>
/// The switch for detailed logging: while it is on, traced lines are passed to the log sink
/// so that requests, reply steps and sends can be followed afterwards.
/// </summary>
public static class DetailedLogging
{
    public const string Key = "hqn.log.detailed";

    public const string Title = "Detailed Logging";

    public static string Note => "Every request, reply step and send, in this PC’s log, " +
        "so problems can be traced afterwards.";

    private static Action<string, string> _sink;
    /// <summary>
    /// Starts on, as Reset restores it. Volatile, so a change made on one thread is seen by Trace
    /// on another without a lock.
    /// </summary>
    private static volatile bool _enabled = true;

    public static bool Enabled => _enabled;

    /// <summary>On, until the preference says otherwise — a fresh install should be traceable.</summary>
    public static bool Load(Transcripts.IPreferences prefs) => prefs.Get(Key) != "false";

    public static string Start(Transcripts.IPreferences prefs, Action<string, string> sink)
    {
        _sink = sink;
        _enabled = Load(prefs);
        return "logging: detailed " + (_enabled ? "on" : "off");
    }

    public static void Set(Transcripts.IPreferences prefs, bool on, Action<string, string> note = null)
    {
        prefs.Set(Key, on ? "true" : "false");
        _enabled = on;
        (note ?? _sink)?.Invoke("settings", "detailed logging " + (on ? "on" : "off"));
    }

    /// <summary>
    /// Builds and logs a traced line while detailed logging is on. The message is evaluated
    /// once, and only when the line will be kept; hosts and IDs in it are tagged, but it is
    /// not otherwise redacted. A failure to build or write the line is ignored.
    /// </summary>
    public static void Trace(string category, Func<string> message)
    {
        // Read once, so a Reset between the check and the call can't leave a null sink to invoke.
        var sink = _sink;
        if (!_enabled || sink == null) return;
        string built;
        // A message that throws, or fails to tag, drops the line.
        try { built = Logged(message()); } catch (Exception) { return; }
        try { sink(category, built); } catch (Exception) { }
    }

    internal static void Reset() { _sink = null; _enabled = true; }

    /// <summary>Method, address without its query, status, size and time.</summary>
    public static string RequestLine(string method, Uri url, bool control, int status, long bytes, long ms, string errorBody)
    {
        var line = $"{Route(method, url, control)} → {status}, {bytes} B, {ms} ms";
        // The error body is cut to its first 300 characters before it is scrubbed.
        if (status >= 400 && errorBody != null)
            line += ": " + Scrub(errorBody.Length > 300 ? errorBody[..300] : errorBody);
        return line;
    }

    /// <summary>What happened when there was no status at all.</summary>
    public static string FailureLine(string method, Uri url, bool control, long ms, string failure) =>
        $"{Route(method, url, control)} → failed after {ms} ms: {Scrub(failure)}";

    private static string Route(string method, Uri url, bool control) =>
        method + " " + Path(url) + (control ? " (control)" : "");

    /// <summary>A stable, short tag for an ID: enough to follow it through a log.</summary>
    public static string Tag(string id)
    {
        if (string.IsNullOrEmpty(id)) return "#-";
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id));
        // A tag is 7 characters: '#' and the first 3 hash bytes in lower-case hex. Distinct IDs
        // can share one.
        return "#" + Convert.ToHexString(hash, 0, 3).ToLowerInvariant();
    }

    /// <summary>A path, with each ID-shaped segment tagged and the query dropped.</summary>
    public static string Path(Uri url)
    {
        if (url == null) return "?";
        // The ID test sees the escaped segment, so any '%' counts, but the tag is taken of the
        // unescaped form.
        var segments = url.AbsolutePath.Split('/').Select(s => LooksLikeId(s) ? Tag(Uri.UnescapeDataString(s)) : s);
        return string.Join('/', segments) + (url.Query.Length > 0 ? "?…" : "");
    }

    /// <summary>
    /// A Taltedex identifier, and not a route, a model's name, or an ISO timestamp: those are
    /// what a support report is read for. A model name is letters, digits and separators
    /// with no upper case to speak of.
    /// </summary>
    public static bool LooksLikeId(string s)
    {
        // Empty is never an ID; over 40 characters always is.
        if (s.Length == 0 || s.Length > 40) return s.Length > 0;
        // '&&' binds first, so any '%' counts but a '.' only past 12 characters: "gpt-4.1" stays.
        if (s.Contains('%') || s.Contains('.') && s.Length > 12) return true;
        var digits = s.Count(char.IsDigit);
        if (digits >= 3) return true;
        if (s.Length >= 16 && (digits > 0 || s.Contains('_'))) return true;
        // Upper case needs 8 characters: "AbcDefGh" is tagged, "Chat" is not.
        return s.Any(char.IsUpper) && s.Length >= 8;
    }

    private static readonly Regex UrlHost = new(
        @"\b([a-z][a-z0-9+.-]{0,31}://)(?:[^\s/?#@""'<>]*@)?(\[[0-9a-f:.]+\]|[^\s/?#:""'<>,;)\]}]+)(:\d+)?",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly Regex IdWord = new(
        @"\b[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}\b|(?<![#\w])[A-Za-z0-9_]{8,}",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    public static string Scrub(string text) => TagIds(TagHosts(DiagnosticRedactor.Redact(text)));

    public static string Logged(string message) => TagIds(TagHosts(message));

    public static string TagHosts(string text)
    {
        if (!text.Contains("://")) return text;
        return UrlHost.Replace(text, m =>
        {
            var host = m.Groups[2].Value;
            return host.StartsWith('#') ? m.Value : m.Groups[1].Value + Tag(host.ToLowerInvariant());
        });
    }

    public static string TagIds(string text)
    {
        // Fewer than 8 bytes can't hold an 8-character word.
        if (Encoding.UTF8.GetByteCount(text) < 8) return text;
        return IdWord.Replace(text, m =>
        {
            var s = m.Value;
            var digits = s.Count(char.IsDigit);
            // Two digits and plain words are a model name or a state, not an ID.
            if (!(s.Contains('-') || digits >= 3 && (s.Any(char.IsLetter) || s.Length >= 14))) return s;
            return Tag(s);
        });
    }
}
