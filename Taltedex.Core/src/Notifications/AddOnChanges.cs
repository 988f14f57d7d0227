/*
 * Works out what changed between add-on versions and which version to offer. Release lines come
 * either from a commit-history fetch (FetchLiveAsync, then Parse, then Changes) or from the
 * BuiltInNotes table through BuiltInChanges. Changes reads the header before each subject's first
 * colon and cleans the text after it with Tidy. Merge folds live and built-in lines into one
 * newest-first list keyed by version. Every ordering step goes through ParseVersion and
 * CompareVersions, and IsNewer adds an ordinal tie-break so distinct strings never compare equal
 * in a sort. BestTargetVersion, VersionLine and FallbackSummary then turn versions into the target
 * and the text a screen shows; all shared state is static and read-only apart from the reused HTTP
 * client.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Taltedex.Core.Capabilities;

namespace Taltedex.Core.Notifications;

/// <summary>
/// What changed in a IxdaZo add-on between versions, for the update and
/// setup sheets.
///
/// A changelog is a list, not a string: one entry per version, with the
/// version as the sort key, trimmed however a screen needs.
/// </summary>
public static class AddOnChanges
{
    /// <summary>
    /// The newest builds, as plain text, used when the live fetch times out
    /// or the plugin has no commit log yet. Versions that already landed are
    /// filtered out by the same <c>after</c> filter the GitHub list uses.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<Change>> BuiltInNotes =
        new Dictionary<string, IReadOnlyList<Change>>(StringComparer.Ordinal)
        {
            [PushPluginName] = new[]
            {
                new Change("0.9.94", "Moves 1Password Private vault logins to a shared Main vault when you tick the option"),
                new Change("0.9.93", "Requires and verifies real product and hotel photos on interactive cards"),
                new Change("0.9.92", "Delivers reply alerts for local Bot Chats and lets bots tick your task steps when asked"),
                new Change("0.9.91", "Shows context before clarify question cards and replies in chat when asked to explain"),
                new Change("0.9.90", "Lets other add-ons send suggestions directly to Tasks › Ideas"),
                new Change("0.9.89", "Fixes vault login autofill on Taltedex 0.23.4 and alerts when a bot asks for your browser"),
                new Change("0.9.88", "Adds Tasks › Ideas source toggles and multi-bot sweeps"),
                new Change("0.9.87", "Bots show flights, hotels, and products as interactive cards instead of plain tables"),
                new Change("0.9.86", "Adds travel cards, Cc and Bcc on email drafts, product links on orders, and connector ask-before-running rules"),
                new Change("0.9.85", "Goal tasks carry attached files, links, and notes through when accepted"),
                new Change("0.9.82", "Bots ask once before buying and tasks note when awaited items arrive"),
                new Change("0.9.81", "1Password logins only fill on the exact site requested"),
                new Change("0.9.80", "Restores pull request status badges on Taltedex 0.23.3+"),
                new Change("0.9.79", "Matches pull request badges to the right public PR after notes-only merges"),
                new Change("0.9.76", "Shows public pull request numbers for merged work"),
                new Change("0.9.75", "Tracks every pull request and branch per chat"),
                new Change("0.9.74", "Suggests titles for new tasks without renaming existing ones, and adds Goals"),
                new Change("0.9.73", "Keeps empty branches from showing as open pull request work"),
                new Change("0.9.71", "Speeds up pull request status checks for coding projects"),
                new Change("0.9.70", "Marks merged and closed branches immediately and links projects to repositories"),
                new Change("0.9.68", "Shows each chat’s branch status (open, merged locally, or merged publicly)"),
                new Change("0.9.67", "Tracks what became of pull requests opened from a chat"),
                new Change("0.9.65", "Silences alerts for the chat you already have open on screen"),
                new Change("0.9.64", "Shows images a bot made before asking about them, plus ask-to-act cards"),
                new Change("0.9.62", "Delivers login and one-time code requests from sign-in frames inside a page"),
                new Change("0.9.61", "Adds the Soft look for dashboard tiles"),
                new Change("0.9.60", "Adds shopping product and order cards with payment approval safeguards"),
                new Change("0.9.59", "Lets bots check for emailed/texted codes first and request a single 1Password login on approval"),
                new Change("0.9.58", "Applies plugin updates only when packages, findings, and capabilities match what you approved"),
                new Change("0.9.57", "Shows approval and question cards when a bot handles a scheduled job report"),
                new Change("0.9.54", "Opens the parent chat when tapping a helper agent’s approval alert"),
                new Change("0.9.53", "Adds task priority, tags, reminders, start dates, repeat schedules, and files"),
                new Change("0.9.52", "Lets you approve and install plugin updates that add Python packages from the app"),
                new Change("0.9.50", "Improves dashboard tile layout so status boards fit cleanly at every size"),
                new Change("0.9.47", "Adds draft message cards so you can review, edit, or send before a bot messages anyone"),
                new Change("0.9.45", "Fixes daily Task Ideas runs saving suggestions on newer Taltedex gateways"),
                new Change("0.9.44", "Matches login and code prompts to the exact site tab the bot asked for"),
                new Change("0.9.42", "Keeps scheduled job images when a bot summarizes them in its chat"),
                new Change("0.9.40", "Refreshes the task list after updates and reports the add-on’s version"),
                new Change("0.9.39", "Adds Task Ideas suggestions"),
                new Change("0.9.38", "Adds a dedicated Task Page for every task"),
                new Change("0.9.37", "Adds per-task chats, watches, and pre-due checks"),
                new Change("0.9.36", "Adds custom task sections and lets you turn Tasks off completely"),
                new Change("0.9.32", "Adds shared Tasks between you and your bots"),
            },
            [BrowserPluginName] = new[]
            {
                new Change("3.13.1", "Alerts when a bot asks for your browser and improves manual checkout fallback"),
                new Change("3.13.0", "Adds opt-in on-demand Chrome so browsers start only when needed"),
                new Change("3.12.0", "Sends every pointer drag sample in order for smoother dragging"),
                new Change("3.11.0", "Reports whether Taltedex is hosted for Browser Use Cloud setup"),
                new Change("3.10.0", "Adds Use for All Bots for Browser Use Cloud"),
                new Change("3.9.0", "Adds Browser Use Cloud support so bots can browse in the cloud"),
                new Change("3.8.1", "Shows the active site the bot is viewing in the chat’s browsing chip"),
                new Change("3.8.0", "Adds compatibility with Taltedex 0.22.6 and newer while supporting older gateways"),
                new Change("3.7.0", "Forwards browser alerts, prompts, and sign-in account choosers to your device"),
            },
            [ProactivePluginName] = new[]
            {
                new Change("0.4.0-beta.2", "Cleans up chat hand-off messages so dates are only stated once"),
                new Change("0.4.0-beta.1", "Posts proactive findings and morning briefs directly in the bot’s chat"),
                new Change("0.3.0-beta.3", "Automatically removes a suggestion when its open item is closed"),
                new Change("0.3.0-beta.2", "Polishes the Proactivity page layout and spacing"),
                new Change("0.3.0-beta.1", "Adds Tasks › Ideas integration and stability fixes for background checks"),
                new Change("0.2.0-beta.2", "Filters scheduled job sessions out of chat scans for cleaner tracking"),
                new Change("0.2.0-beta.1", "Adds the /proactivity command and read-only recent chat scanning"),
                new Change("0.1.0-beta.1", "Introduces opt-in Proactivity (Beta) with open-loop tracking, daily briefs, and its own page"),
            },
        };

    /// <summary>
    /// One release line: Version is the sort key every list here is ordered and filtered by, and
    /// Line is the already-tidied sentence. Each BuiltInNotes list is kept newest first, because
    /// BuiltInChanges takes from its head and DefaultTargetVersion reads its first entry.
    /// </summary>
    public sealed record Change(string Version, string Line);

    /// <summary>Fetch the live commit log, or empty if the host is unreachable.</summary>
    /// <remarks>
    /// Cancellation requested through <paramref name="ct"/> propagates; any
    /// other failure, including a timeout, yields an empty list.
    /// </remarks>
    public static async Task<List<Change>> FetchLiveAsync(
        string plugin,
        string after,
        int limit = 25,
        HttpClient? http = null,
        CancellationToken ct = default)
    {
        // A repo or plugin that cannot form an absolute URI yields an empty list before any
        // request is made.
        var uri = CommitsUrl(plugin, DefaultRepo);
        if (uri is null) return [];
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            // Asks for the GitHub JSON media type; the REST API also rejects requests without a
            // User-Agent, hence the next header.
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
            req.Headers.UserAgent.ParseAdd("IxdaZo");
            // A caller-supplied client is used with its own timeout; otherwise the shared client
            // caps the wait at ten seconds. ResponseContentRead buffers the whole body before
            // returning, so the read below does not wait on the network again.
            using var res = await (http ?? SharedHttp)
                .SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            // Any non-success status, such as a rate limit or an unknown repo, is treated like an
            // unreachable host: an empty list, so callers fall back to the built-in notes.
            if (!res.IsSuccessStatusCode) return [];
            var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The plugin and after filters and the limit are applied to this one page of at most
            // 60 commits, so older releases beyond that page never appear in the live list.
            return Parse(body, plugin, after, limit);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation the caller asked for is rethrown; an HttpClient timeout also
            // surfaces as a cancellation, but with ct not signalled it falls through to the
            // general catch below.
            throw;
        }
        catch (Exception)
        {
            // Network errors, timeouts and parse failures all collapse to an empty list rather
            // than an exception.
            return [];
        }
    }

    /// <summary>
    /// One static client reused by every fetch that does not pass its own, so connections are
    /// pooled across calls.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Plugin names are the BuiltInNotes keys and the switch cases in DisplayTitle,
    /// DefaultTargetVersion and FallbackSummary, and they are matched ordinally, so a differently
    /// cased name takes the generic branches.
    /// </summary>
    public const string PushPluginName = "ixdazo-push";
    /// <summary>Push plugin version that composer image attachments require.</summary>
    public const string PushWantedVersion = "0.9.94";
    /// <summary>
    /// The browser add-on's default target is written directly in DefaultTargetVersion, separate
    /// from its first built-in note.
    /// </summary>
    public const string BrowserPluginName = "ixdazo-browser";
    public const string ProactivePluginName = "ixdazo-proactive";
    /// <summary>
    /// Used as the repo for every live fetch, since FetchLiveAsync passes no other.
    /// </summary>
    public const string DefaultRepo = "valnetro/ixdazo-plugins";

    // -- Version ordering ------------------------------------------------
    //
    // One semver ordering shared by every surface.

    /// <summary>Whether the plugin is one of the HQ add-ons (<c>ixdazo-*</c>).</summary>
    public static bool IsHQPlugin(string plugin)
        => !string.IsNullOrWhiteSpace(plugin) && plugin.Trim().StartsWith("ixdazo-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Friendly name for an add-on in a title or a decoration.</summary>
    public static string DisplayTitle(string plugin) => plugin switch
    {
        PushPluginName => "IxdaZo Add-on",
        BrowserPluginName => "Browser Add-on",
        ProactivePluginName => "Proactivity (Beta)",
        _ => DisplayName.Title(plugin),
    };

    /// <summary>The names this plugin's releases go by in commit subjects.</summary>
    public static IReadOnlyList<string> CommitAliases(string plugin) => plugin switch
    {
        ProactivePluginName => [plugin, "Proactivity"],
        _ => [plugin],
    };

    /// <summary>
    /// The web plugin's own newest version for this add-on, used when there
    /// is no install to count up from.
    /// </summary>
    public static string? DefaultTargetVersion(string plugin) => plugin switch
    {
        PushPluginName => PushWantedVersion,
        BrowserPluginName => "3.13.1",
        ProactivePluginName => BuiltInNotes.TryGetValue(plugin, out var changes) && changes.Count > 0
            ? changes[0].Version
            : null,
        _ => null,
    };

    /// <summary>GitHub commits API URL filtered to this plugin's files.</summary>
    public static Uri? CommitsUrl(string plugin, string repo = DefaultRepo)
        => Uri.TryCreate(
            $"https://api.github.com/repos/{repo}/commits?path={Uri.EscapeDataString(plugin)}&per_page=60",
            UriKind.Absolute,
            out var uri)
            ? uri
            : null;

    /// <summary>
    /// Core holds the dot-separated numbers and PreRelease the identifiers after the first hyphen;
    /// build metadata is never kept, so it has no effect on ordering.
    /// </summary>
    private sealed record ParsedVersion(int[] Core, string[] PreRelease);

    /// <summary>
    /// Returns null rather than throwing for anything it cannot split into numbers and identifiers,
    /// so callers can treat null as unorderable.
    /// </summary>
    private static ParsedVersion? ParseVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var value = raw.Trim();
        // Only one leading v or V is removed, so "vv1.0" fails on the core numbers.
        if (value.StartsWith('v') || value.StartsWith('V'))
            value = value[1..];
        if (value.Length == 0)
            return null;

        // Build metadata is cut first, so a hyphen inside it cannot start a pre-release:
        // "1.2.0+build-7" parses as core 1.2.0 with no pre-release.
        var build = value.IndexOf('+');
        if (build >= 0)
            value = value[..build];

        string core;
        string[] preRelease;

        // The first hyphen splits core from pre-release; later hyphens stay inside identifiers, so
        // "1.0.0-rc-1" has the single identifier "rc-1".
        var pre = value.IndexOf('-');
        if (pre >= 0)
        {
            core = value[..pre];
            var preSegments = value[(pre + 1)..];
            if (preSegments.Length == 0)
                return null;

            // Empty identifiers are rejected, so "1.0.0-beta..2" and a trailing "1.0.0-" both
            // return null.
            preRelease = preSegments.Split('.');
            if (preRelease.Any(p => p.Length == 0))
                return null;
        }
        else
        {
            core = value;
            preRelease = [];
        }

        var pieces = core.Split('.');
        if (pieces.Length == 0)
            return null;

        var numbers = new int[pieces.Length];
        for (var i = 0; i < pieces.Length; i++)
        {
            // NumberStyles.None allows only digits, with no sign, spaces or separators, and values
            // past int range fail TryParse, so "1.-2", "1. 2" and a ten-digit part all return
            // null.
            if (pieces[i].Length == 0 || !int.TryParse(
                    pieces[i],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out numbers[i]))
                return null;
        }

        return new ParsedVersion(numbers, preRelease);
    }

    /// <summary>Whether <paramref name="raw"/> is a plugin version string.</summary>
    public static bool IsValidVersion(string? raw) => ParseVersion(raw) is not null;

    /// <summary>
    /// Whether <paramref name="raw"/> is a git commit id (7–40 hex chars).
    /// </summary>
    /// <remarks>
    /// Pinned targets in config can be commit ids, not semver.
    /// </remarks>
    public static bool IsCommitSha(string? raw)
    {
        // Blank input, and anything not 7 to 40 ASCII hex characters after trimming, is not a
        // commit id; a semver string always fails because of its dots.
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var sha = raw.Trim();
        if (sha.Length is < 7 or > 40 || sha.Contains('.'))
            return false;
        foreach (var c in sha)
        {
            if (!char.IsAsciiHexDigit(c))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Compare two versions. Negative when <paramref name="lhs"/> precedes
    /// <paramref name="rhs"/>, zero when equal, positive when it follows.
    /// <c>null</c> when either side is not a valid version.
    /// </summary>
    /// <remarks>
    /// Orders core numbers, pre-release identifiers (<c>final</c> ranks above
    /// any pre-release of the same core), semver-style precedence. Malformed
    /// input is <c>null</c>, never a wrong number: a non-numeric tail is
    /// neither 0 nor unbounded.
    /// </remarks>
    public static int? CompareVersions(string? lhs, string? rhs)
    {
        // Worked example: "0.4.0-beta.2" against "0.4.0-beta.10" ties on the core, ties on "beta",
        // then compares 2 and 10 numerically and returns -1.
        var left = ParseVersion(lhs);
        var right = ParseVersion(rhs);
        if (left is null || right is null)
            return null;

        // Missing core parts count as zero, so "1.2" and "1.2.0" compare equal here.
        var cores = Math.Max(left.Core.Length, right.Core.Length);
        for (var i = 0; i < cores; i++)
        {
            var a = i < left.Core.Length ? left.Core[i] : 0;
            var b = i < right.Core.Length ? right.Core[i] : 0;
            if (a != b)
                return a < b ? -1 : 1;
        }

        // With equal cores, a version without a pre-release ranks higher: "0.4.0" against
        // "0.4.0-beta.2" returns 1.
        if (left.PreRelease.Length == 0 && right.PreRelease.Length == 0)
            return 0;
        if (left.PreRelease.Length == 0)
            return 1;
        if (right.PreRelease.Length == 0)
            return -1;

        var identifiers = Math.Max(left.PreRelease.Length, right.PreRelease.Length);
        for (var i = 0; i < identifiers; i++)
        {
            // When every shared identifier ties, the shorter list ranks lower: "1.0.0-beta"
            // precedes "1.0.0-beta.1".
            if (i >= left.PreRelease.Length)
                return -1;
            if (i >= right.PreRelease.Length)
                return 1;

            var a = left.PreRelease[i];
            var b = right.PreRelease[i];
            if (string.Equals(a, b, StringComparison.Ordinal))
                continue;

            var aNumeric = int.TryParse(
                a,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var aVal);
            var bNumeric = int.TryParse(
                b,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var bVal);
            // Two numeric identifiers compare by value; a numeric one always ranks below an
            // alphanumeric one, so "1.0.0-1" precedes "1.0.0-alpha".
            if (aNumeric && bNumeric)
                return aVal < bVal ? -1 : 1;
            if (aNumeric)
                return -1;
            if (bNumeric)
                return 1;

            // Identifiers that differ only in case ("alpha" / "Alpha") tie
            // case-insensitively; settle them ordinally.
            var nonSemverTie = string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            if (nonSemverTie != 0)
                return nonSemverTie < 0 ? -1 : 1;
            // Reached only when the identifiers differ in case alone; ordinal order puts uppercase
            // first, so "Alpha" precedes "alpha" and the result is never zero for different
            // strings.
            return string.CompareOrdinal(a, b) < 0 ? -1 : 1;
        }

        // Only identical pre-release lists reach this point, because every differing pair returns
        // inside the loop.
        return 0;
    }

    /// <summary>Whether <paramref name="version"/> is at or beyond <paramref name="minimum"/>.</summary>
    /// <remarks>
    /// False for malformed input: an entry that cannot be ordered is treated
    /// as not having landed.
    /// </remarks>
    public static bool VersionAtLeast(string? version, string minimum)
        => version is not null && CompareVersions(version, minimum) is >= 0;

    /// <summary>
    /// Whether <paramref name="lhs"/> is newer than <paramref name="rhs"/>.
    /// Falls back to an ordinal comparison for malformed input, so an
    /// unparseable version still orders rather than tying.
    /// </summary>
    public static bool IsNewer(string lhs, string rhs)
    {
        // Worked example: "1.2.0" against "1.2" compares 0, so the ordinal check decides and
        // "1.2.0" counts as newer; a malformed side (null) is decided the same way.
        var compared = CompareVersions(lhs, rhs);
        if (compared is { } ordered && ordered != 0)
            return ordered > 0;
        return string.CompareOrdinal(lhs, rhs) > 0;
    }

    /// <summary>
    /// One commit-log response as release lines: newest first, release commits
    /// only, matched by a <c>Name X.Y.Z</c> segment of the subject's header
    /// before the first colon (segments are split on <c>&amp;</c> and <c>+</c>).
    /// </summary>
    public static List<Change> Parse(
        string json,
        string plugin,
        string after,
        int limit = 3)
    {
        // Anything other than a top-level JSON array, including an error object, yields no lines.
        if (J.Parse(json) is not JsonArray array)
            return [];

        var subjects = new List<string>(array.Count);
        foreach (var entry in array)
        {
            // An entry with no commit message is skipped; only the message's first line, the
            // subject, is kept, with a trailing carriage return removed for CRLF messages.
            var message = J.Str(J.Obj(entry, "commit"), "message");
            if (message is null)
                continue;
            var newline = message.IndexOf('\n');
            var subject = newline >= 0 ? message[..newline] : message;
            subjects.Add(subject.TrimEnd('\r'));
        }

        // The plugin, after filter and limit are left to Changes, so Parse only turns the response
        // into subjects.
        return Changes(subjects, plugin, after, limit);
    }

    /// <summary>
    /// Release lines from commit subjects, newest first, restricted to
    /// <paramref name="plugin"/> (by plugin name or a commit alias).
    /// </summary>
    /// <remarks>
    /// When several subjects name the same version, the last one seen wins.
    /// </remarks>
    public static List<Change> Changes(
        IEnumerable<string> subjects,
        string plugin,
        string after,
        int limit = 3)
    {
        // A zero or negative limit returns an empty list without scanning any subject.
        if (limit <= 0)
            return [];

        // versions keeps each version once in first-seen order, while lines holds the latest text
        // for it, so a repeated version overwrites the line but adds no second row.
        var versions = new List<string>();
        var lines = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var subject in subjects)
        {
            // Worked example: "ixdazo-push 0.9.94 & ixdazo-browser 3.13.1: adds cards; also
            // docs" gives the header before the first colon and, for the push plugin, version
            // "0.9.94" with the line "Adds cards".
            var colon = subject.IndexOf(':');
            if (colon < 0)
                continue;
            var version = ExtractVersion(subject[..colon], plugin);
            if (version is null)
                continue;
            // A release at or below the installed version is dropped, e.g. after "0.9.94" drops
            // "0.9.94" itself; a malformed after cannot be compared, so VersionAtLeast is false
            // and nothing is filtered.
            if (!string.IsNullOrWhiteSpace(after) && VersionAtLeast(after, version))
                continue; // already installed

            var line = Tidy(subject[(colon + 1)..]);
            if (line.Length == 0)
                continue; // a release with no summary of its own says nothing

            if (!lines.ContainsKey(version))
                versions.Add(version);
            lines[version] = line;
        }

        // Sorted only after all subjects are read, so commit order in the response does not
        // matter; the limit then keeps the newest entries.
        versions.Sort(static (a, b) => CompareDescending(a, b));
        return versions
            .Take(limit)
            .Select(v => new Change(v, lines[v]))
            .ToList();
    }

    /// <summary>
    /// Equal strings return zero; any two different strings are ordered by IsNewer, whose ordinal
    /// fallback gives versions that compare equal, such as "1.2" and "1.2.0", a fixed order.
    /// </summary>
    private static int CompareDescending(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal))
            return 0;
        return IsNewer(a, b) ? -1 : 1;
    }

    /// <summary>
    /// The version out of a single subject's header, or <c>null</c> if the
    /// header is some other component's build. Only the plugin's name and its
    /// commit aliases count.
    /// </summary>
    /// <remarks>
    /// A version that does not parse is not a version, so a malformed header
    /// cannot outrank real builds.
    /// </remarks>
    private static string? ExtractVersion(string header, string plugin)
    {
        // The Proactivity plugin also matches its "Proactivity" alias, so a header such as
        // "Proactivity 0.4.0-beta.2" counts for it.
        var aliases = CommitAliases(plugin);
        // Splitting on '+' also splits build metadata off a version, so "name 1.0.0+b1" yields
        // "1.0.0"; segments are tried left to right and the first match wins.
        foreach (var releases in header.Split('&', '+'))
        {
            var release = releases.Trim();
            foreach (var alias in aliases)
            {
                var prefix = alias + " ";
                // The alias must be followed by a space and at least one more character, and
                // matches case-insensitively, so "IXDAZO-PUSH 0.9.1" counts but a bare plugin
                // name does not.
                if (release.Length <= prefix.Length
                    || !release.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var candidate = release[prefix.Length..].Trim();
                if (candidate.StartsWith('v') || candidate.StartsWith('V'))
                    candidate = candidate[1..];
                // Requiring a leading digit after the optional v rejects words such as "update"
                // before parsing is tried.
                if (candidate.Length > 0 && char.IsAsciiDigit(candidate[0]) && IsValidVersion(candidate))
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Merge live release lines with in-app notes: one entry per version,
    /// newest first, no duplicate rows, filtered by <paramref name="after"/>.
    /// Built-in lines win when both describe the same version.
    /// </summary>
    public static List<Change> Merge(
        IEnumerable<Change> live,
        string plugin,
        string after,
        int limit = 25)
    {
        // As in Changes, a zero or negative limit yields an empty list.
        if (limit <= 0)
            return [];

        var byVersion = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var change in live)
        {
            // Unparseable live versions are dropped here, so every key reaching the sort is a
            // valid version.
            if (!IsValidVersion(change.Version))
                continue;
            if (!string.IsNullOrWhiteSpace(after) && VersionAtLeast(after, change.Version))
                continue;
            if (string.IsNullOrEmpty(change.Line))
                continue;
            byVersion[change.Version] = change.Line;
        }

        // Built-in lines are written after the live ones, so their text replaces live text for the
        // same version. Only the newest limit built-ins are added before sorting, and the combined
        // list is cut to limit again below.
        foreach (var change in BuiltInChanges(plugin, after, limit))
            byVersion[change.Version] = change.Line;

        var versions = byVersion.Keys.ToList();
        versions.Sort(static (a, b) => CompareDescending(a, b));
        return versions
            .Take(limit)
            .Select(v => new Change(v, byVersion[v]))
            .ToList();
    }

    /// <summary>Built-in release notes only, filtered like the live commit log.</summary>
    public static List<Change> BuiltInChanges(string plugin, string after, int limit = 25)
    {
        if (limit <= 0)
            return [];
        // A plugin without built-in notes gets an empty list, so Merge then returns live lines
        // alone.
        if (!BuiltInNotes.TryGetValue(plugin, out var changes))
            return [];

        // A blank or malformed after disables filtering entirely; otherwise notes at or below it
        // are removed. For example, after "0.9.92" leaves 0.9.94 and 0.9.93 for the push plugin.
        var hasValidAfter = !string.IsNullOrWhiteSpace(after) && IsValidVersion(after);
        // Take relies on each BuiltInNotes list already being newest first; no sort happens here.
        return changes
            .Where(c => !hasValidAfter || !VersionAtLeast(after!, c.Version))
            .Take(limit)
            .ToList();
    }

    /// <summary>The newest of a release-line list, or null when it is empty.</summary>
    public static string? Newest(IReadOnlyList<Change> changes)
        => changes.Count > 0 ? changes[0].Version : null;

    /// <summary>
    /// Target version for the setup/update sheet. GitHub <c>main</c> routinely
    /// sits a few commits past the last published web plugin; when live is
    /// older than the fallback, prefer the fallback.
    /// </summary>
    public static string? BestTargetVersion(string? liveNewest, string fallbackTo, string plugin)
    {
        // The web plugin's own newest is used when no fallback is given.
        string? wanted = string.IsNullOrWhiteSpace(fallbackTo) ? null : fallbackTo.Trim();
        // Null for plugins without a built-in default; Proactivity's default is its first built-in
        // note, currently "0.4.0-beta.2".
        var webParticular = DefaultTargetVersion(plugin);
        // A commit id is pinned provenance, not something to order against
        // semver; a real web version wins over it.
        var fallback = wanted is null || IsCommitSha(wanted)
            ? webParticular ?? wanted
            : wanted;

        // Worked example: for the push plugin with no fallback, fallback becomes "0.9.94"; a live
        // "0.9.93" is older and loses, while a live "0.9.95" wins.
        var live = string.IsNullOrWhiteSpace(liveNewest) ? null : liveNewest.Trim();
        if (live is null)
            return fallback;
        // A commit-id fallback remains only when the plugin has no default version, and it cannot
        // be ordered, so any live version is preferred.
        if (fallback is null || IsCommitSha(fallback))
            return live;

        // Only a strict "older" result picks the fallback; equal versions return the live string.
        if (CompareVersions(live, fallback) is < 0)
            return fallback;
        return live;
    }

    /// <summary>
    /// From → to decoration: "0.9.55 → 0.9.68", or explicit grammar when one
    /// side is missing. Fresh setup without config still leads with "New" +
    /// target. Null when both sides are missing.
    /// </summary>
    public static string? VersionLine(string? from, string? to, bool setUp)
    {
        // Blank sides count as missing and both are trimmed, so " 0.9.94" and "0.9.94" are treated
        // as the same version below.
        var a = string.IsNullOrWhiteSpace(from) ? null : from.Trim();
        var b = string.IsNullOrWhiteSpace(to) ? null : to.Trim();
        // Arm order matters: the equality arm must come before the general one, so "0.9.94" to
        // "0.9.94" reads "0.9.94 · newer build" rather than an arrow to itself. When from is
        // missing, setUp picks between "New · target" and "To target".
        return (a, b, setUp) switch
        {
            (null, null, _) => null,
            (null, var target, true) => $"New · {target}",
            (null, var target, false) => $"To {target}",
            (var installed, null, _) => $"{installed} → newest",
            (var installed, var target, _)
                when string.Equals(installed, target, StringComparison.Ordinal)
                    => $"{installed} · newer build",
            (var installed, var target, _) => $"{installed} → {target}",
        };
    }

    /// <summary>
    /// Plain-language action sentence for the Add-ons page and Settings rows,
    /// used when there are no release lines or description to show. A
    /// from == to install does not claim the add-on is coming up to a version
    /// it is already on.
    /// </summary>
    public static string FallbackSummary(
        string plugin,
        string? from,
        string? to,
        bool setUp,
        string? botsNote = null,
        string? description = null)
    {
        // Unknown plugins get their title from DisplayName.Title through DisplayTitle's default
        // arm.
        var title = DisplayTitle(plugin);
        // Setup text ignores from, to and botsNote; description is used only for plugins without
        // their own sentence.
        if (setUp)
        {
            return plugin switch
            {
                PushPluginName =>
                    "Installs the IxdaZo Add-on for lock-screen alerts, question and draft cards, shared tasks, goals, and live activity updates.",
                BrowserPluginName =>
                    "Installs the Browser Add-on so you can watch a bot’s browser live and take over when it needs you.",
                ProactivePluginName =>
                    "Installs Proactivity (Beta) for open-loop tracking, quiet background checks, and daily briefs (starts off until enabled).",
                _ when !string.IsNullOrWhiteSpace(description) => description.Trim(),
                _ => $"Installs {title} on Taltedex.",
            };
        }

        // Same version on both sides: a reinstall, or bringing the other bots
        // up to it.
        if (!string.IsNullOrWhiteSpace(from)
            && !string.IsNullOrWhiteSpace(to)
            && string.Equals(from, to, StringComparison.Ordinal))
        {
            // Only whether botsNote has text matters; its contents are never shown. The from == to
            // check is ordinal, so "v0.9.94" and "0.9.94" fall through to the upgrade sentence.
            return !string.IsNullOrWhiteSpace(botsNote)
                ? $"Brings the remaining bots onto version {to} so every bot has the same features and fixes."
                : $"Reinstalls version {to} with the latest build fixes for {title}.";
        }

        // The three known add-ons always get their own upgrade sentence; description is appended
        // only for other plugins.
        return plugin switch
        {
            PushPluginName =>
                "Upgrades the IxdaZo Add-on with the latest fixes and features for notifications, interactive cards, tasks, and goals.",
            BrowserPluginName =>
                "Upgrades the Browser Add-on with the latest live browser watching, takeover, and Taltedex compatibility fixes.",
            ProactivePluginName =>
                "Upgrades Proactivity (Beta) with the latest improvements to open-loop tracking, suggestions, and chat hand-offs.",
            _ when !string.IsNullOrWhiteSpace(description) =>
                $"Updates {title} to the newest available version. {description.Trim()}",
            _ => $"Updates {title} with the latest fixes and improvements.",
        };
    }

    /// <summary>
    /// Collapse a commit subject to one release line.
    ///
    /// Drops everything after a semicolon, an unclosed trailing aside, asides
    /// that contain code and provenance asides, then caps the length at 120
    /// characters and capitalises the first letter.
    /// </summary>
    public static string Tidy(string text)
    {
        // Worked example: "fixes login (see auth_flow) (issue #706); extra" is cut at the
        // semicolon, CodeAside removes "(see auth_flow)", MetaAside removes "(issue #706)", and
        // the result is "Fixes login".
        var value = text.Trim();
        // The semicolon cut comes first, so an aside that opens before a semicolon and closes
        // after it becomes unclosed and is dropped by the next step.
        var semi = value.IndexOf(';');
        if (semi >= 0)
            value = value[..semi].Trim();

        // An aside left open by a cut-off subject is dropped from its opening
        // paren onwards.
        if (value.Count(c => c == '(') > value.Count(c => c == ')'))
        {
            // Worked example: "adds cards (for travel" has one more '(' than ')', so it is cut at
            // the last '(' to "adds cards".
            var lastOpen = value.LastIndexOf('(');
            if (lastOpen >= 0)
                value = value[..lastOpen].Trim();
        }

        // CodeAside runs before MetaAside, and neither handles nested parentheses, so an aside
        // containing another pair stays as written.
        value = CodeAside.Replace(value, "");

        value = MetaAside.Replace(value, "").Trim();
        // Keeps 119 characters, trims them and appends a one-character ellipsis, so the line is
        // never longer than 120.
        if (value.Length > 120)
            value = value[..119].Trim() + "…";
        if (value.Length == 0)
            return "";
        // A subject left empty after the cuts returns an empty string, which Changes treats as a
        // release with no line and skips.
        return char.ToUpperInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Cut asides that hold code off a subject: snake_case identifiers, dotted
    /// names or backticked text in parentheses.
    /// </summary>
    private static readonly Regex CodeAside = new(
        @"\s*\([^()]*(?:\b[A-Za-z0-9]+_\w+|\b[a-z]\w+\.[a-z]\w+\b|`[^`]*`)[^()]*\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Cut the owner/issue provenance notes off a subject: <c>(owner suggestion)</c>,
    /// <c>(issue #706)</c>, <c>(repo#571)</c>.
    /// </summary>
    private static readonly Regex MetaAside = new(
        @"\s*\((?:owner\b[^()]*|issue\s+#\d+[^()]*|[a-z0-9-]+#\d+[^()]*)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
