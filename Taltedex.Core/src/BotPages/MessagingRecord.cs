using System.Linq;
using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// A bot status phrase and the mark it is shown with. How severe it is
/// decides the mark, so the same text never ships with two different marks.
/// </summary>
public sealed record MessagingStatus(string Text, MessagingStatus.Tone Kind)
{
    /// <summary>
    /// Declaration order is not the sort order; SortRank decides that. A new member falls to rank 3
    /// alongside Muted unless SortRank names it.
    /// </summary>
    public enum Tone
    {
        Good,
        Muted,
        Warn,
        Bad,
    }

    /// <summary>
    /// Where a status sorts among platforms. Ordered by how serious it is,
    /// not by the words, so "Off" never lands above a platform that needs
    /// attention.
    /// </summary>
    public static int SortRank(Tone t) => t switch
    {
        Tone.Bad => 0,
        Tone.Warn => 1,
        Tone.Good => 2,
        _ => 3,
    };

    /// <summary>
    /// What the bot is doing with a platform. The gateway reports a lot of
    /// internal words for this and none of them are a person's words, so
    /// each reads as one here and anything unrecognised is tidied rather
    /// than shown as the raw word. Kept out of the UI class only so it can
    /// be checked without one.
    /// </summary>
    public static MessagingStatus Of(MessagingPlatform p)
    {
        // Trimmed and lowercased so " Connected " still matches. A missing state reads as empty,
        // which shows as "Status unknown" once the runner is up.
        var reported = p.State?.Trim().ToLowerInvariant() ?? "";
        // A blank or whitespace-only message counts as no error, so it never shows as an empty red
        // status.
        var apiError = p.ErrorMessage?.Trim() ?? "";

        // Missing required details is the state people can do something
        // about, so it wins over anything the gateway reports.
        if (!p.Configured) return new("Needs setup", Tone.Warn);

        // Off is a choice, not a fault, so it reads as muted rather than red.
        if (!p.Enabled) return new("Off", Tone.Muted);

        // An error the gateway reports is shown as it stands.
        if (apiError.Length > 0) return new(apiError, Tone.Bad);

        // The gateway reports a platform as connected even when its
        // background runner has stopped, so a platform is only really up
        // when the runner is too. The last word it had before stopping is
        // kept so a startup failure is not hidden behind "not running".
        if (!p.GatewayRunning)
            return reported == "startup_failed"
                ? new("Startup failed", Tone.Bad)
                : new("Not running", Tone.Warn);

        // Reached only when the platform is configured, enabled, error-free and its runner is up,
        // so "disabled", "not_configured" and "gateway_stopped" here mean the gateway's word
        // disagrees with its own flags. Any other word is tidied, so "rate_limited" shows as "Rate
        // Limited".
        return reported switch
        {
            "connected" => new("Connected", Tone.Good),
            "connecting" => new("Connecting…", Tone.Warn),
            "retrying" => new("Retrying…", Tone.Warn),
            "fatal" => new("Error", Tone.Bad),
            "startup_failed" => new("Startup failed", Tone.Bad),
            // Says a restart is what it wants, unless the gateway has never
            // reported when it last updated — then the status is unknown.
            "pending_restart" => new(p.UpdatedAt is null ? "Status unknown" : "Restart needed", Tone.Warn),
            // A running gateway that has never filled this in.
            "status_unknown" or "" => new("Status unknown", Tone.Warn),
            "disabled" => new("Off", Tone.Muted),
            "not_configured" => new("Needs setup", Tone.Warn),
            "gateway_stopped" => new("Not running", Tone.Warn),
            _ => new(Titled(reported), Tone.Warn),
        };
    }

    /// <summary>
    /// An unknown state word tidied instead of echoed: the gateway's internal
    /// snake case becomes a sentence, so an unrecognised word reads as a
    /// deliberate "not sure" rather than as a raw code a person is not meant
    /// to see.
    /// </summary>
    public static string Titled(string state) => string.Join(
        " ",
        state.Split(['_', ' '], System.StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
}

/// <summary>
/// A chat app the bot can talk to, and how it is set up — read from the
/// bot's manager (<c>GET /api/messaging/platforms</c>).
/// </summary>
public sealed record MessagingPlatform(
    string Id,
    string Name,
    string Description = "",
    string? DocsUrl = null,
    bool Configured = false,
    bool Enabled = false,
    bool GatewayRunning = false,
    string? State = null,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    string? UpdatedAt = null,
    IReadOnlyList<MessagingEnvVar>? EnvVars = null)
{
    /// <summary>An empty default keeps every existing construction site valid.</summary>
    public IReadOnlyList<MessagingEnvVar> Vars => EnvVars ?? [];

    /// <summary>
    /// One platform. <c>null</c> rather than a throw — a platform with no id
    /// or no usable details is dropped from a list, not given a blank name
    /// that goes nowhere when asked about.
    /// </summary>
    public static MessagingPlatform? From(JsonNode? json)
    {
        // The id is trimmed first, so an id of only spaces is dropped like a missing one.
        var id = PagesRest.PgString(J.Get(json, "id"))?.Trim();
        if (string.IsNullOrEmpty(id)) return null;

        // A key reported twice would be asked for twice, so the first one
        // wins and the form asks for each value once.
        var seen = new HashSet<string>();
        // Entries that MessagingEnvVar.From rejects are dropped. Duplicates are compared
        // case-sensitively, so keys differing only in case are both kept.
        var keys = (J.Arr(json, "env_vars") ?? []).Select(MessagingEnvVar.From).OfType<MessagingEnvVar>()
            .Where(v => seen.Add(v.Key)).ToList();
        var name = J.Str(json, "name") ?? "";

        // An empty name falls back to the id, so every row has something to show.
        return new MessagingPlatform(
            id,
            name.Length == 0 ? id : name,
            J.Str(json, "description") ?? "",
            J.Str(json, "docs_url"),
            J.Bool(json, "configured") ?? false,
            J.Bool(json, "enabled") ?? false,
            J.Bool(json, "gateway_running") ?? false,
            J.Str(json, "state"),
            // The gateway reports these as either words or numbers; the kind
            // is of no use here, so they are read as words rather than
            // pretending a platform error is always a word.
            PagesRest.PgString(J.Get(json, "error_code")),
            J.Str(json, "error_message"),
            PagesRest.PgString(J.Get(json, "updated_at")),
            keys);
    }

    public static IReadOnlyList<MessagingPlatform> List(JsonNode? json)
    {
        // The first platform with a given id wins and later ones are skipped. Ids were already
        // trimmed, but case still makes them differ.
        var seen = new HashSet<string>();
        var rows = new List<MessagingPlatform>();
        rows.AddRange((J.Arr(json, "platforms") ?? [])
            .Select(From)
            .OfType<MessagingPlatform>()
            .Where(p => seen.Add(p.Id)));
        return new ValueList<MessagingPlatform>(rows);
    }

    /// <summary>
    /// The everyday secrets: the tokens that representative setup guides
    /// start with. Shown first.
    /// </summary>
    public IReadOnlyList<MessagingEnvVar> Keys { get { var r = new List<MessagingEnvVar>(); r.AddRange(Vars.Where(v => !v.Advanced)); return new ValueList<MessagingEnvVar>(r); } }

    /// <summary>
    /// Optional and rare settings (an address filter, a channel to post to
    /// instead of the default). Kept out of the way.
    /// </summary>
    public IReadOnlyList<MessagingEnvVar> AdvancedKeys { get { var r = new List<MessagingEnvVar>(); r.AddRange(Vars.Where(v => v.Advanced)); return new ValueList<MessagingEnvVar>(r); } }

    /// <summary>The state the gateway is reporting, in everyday words.</summary>
    public MessagingStatus Status => MessagingStatus.Of(this);

    /// <summary>
    /// Where to go for this platform's account details, when the gateway
    /// gives one as a web address.
    /// </summary>
    public Uri? Guide => Uri.TryCreate(DocsUrl, UriKind.Absolute, out var u)
        && (u.Scheme == "https" || u.Scheme == "http") ? u : null;

    /// <summary>The Segoe symbol for this platform, by its id.</summary>
    public string Glyph => Id.ToLowerInvariant() switch
    {
        "telegram" => "\uE724",
        "discord" => "\uE7FC",
        "slack" => "\uE8C1",
        "email" => "\uE715",
        "sms" => "\uE8BD",
        "whatsapp" => "\uE717",
        "signal" => "\uE8F2",
        "matrix" => "\uF0E2",
        "webhook" => "\uE71B",
        "api_server" => "\uE968",
        "homeassistant" => "\uE80F",
        _ => "\uE8F2", // fallback glyph
    };

    /// <summary>Whether this platform matches the search box's text.</summary>
    public bool Matches(string query)
    {
        // The whole query is matched as one piece of text, not word by word, so "tele bot" only
        // matches where those exact characters appear together.
        var words = query.Trim().ToLowerInvariant();
        if (words.Length == 0) return true;
        // Status.Text is included so typing "needs setup" finds the platforms showing that status.
        return new[] { Id, Name, Description, Status.Text }
            .Any(s => s.ToLowerInvariant().Contains(words));
    }

    /// <summary>
    /// Applies the filter and settles the order the list takes:
    /// worst-first so anything needing attention sits at the top and a
    /// healthy platform never buries a broken one.
    /// </summary>
    public static IReadOnlyList<MessagingPlatform> Sorted(
        IEnumerable<MessagingPlatform> rows, string query) =>
        new ValueList<MessagingPlatform>(rows.Where(p => p.Matches(query))
            .OrderBy(p => MessagingStatus.SortRank(p.Status.Kind))
            .ThenBy(p => p.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList());
}

/// <summary>
/// Someone who has messaged the bot from a chat app and is waiting for
/// approval — read from <c>GET /api/pairing/pending</c>.
///
/// <para>
/// The bot will not answer them until they are approved.
/// </para>
///
/// <para>
/// The gateway keys each conversation by platform and account — the same
/// pair the approve and deny endpoints take back — so the id here is the
/// one piece that has to be preserved exactly.
/// </para>
/// </summary>
public sealed record PairingPerson(
    string Platform,
    string UserId,
    string? UserName = null,
    string? RequestId = null,
    double? AgeMinutes = null)
{
    /// <summary>The platform and account as one key, the shape the gateway uses.</summary>
    public string Id => Platform + ":" + UserId;

    /// <summary>
    /// Who the bot is waiting on. An account with no readable name is shown
    /// by its account number rather than left blank.
    /// </summary>
    public string Name
    {
        // A name of only spaces counts as none and falls back to the account id.
        get { var t = UserName?.Trim(); return t is { Length: > 0 } ? t! : UserId; }
    }

    /// <summary>One entry. <c>null</c> when it has nobody to point at.</summary>
    public static PairingPerson? From(JsonNode? json)
    {
        // Only the platform is lowercased. The user id is kept exactly as read, because it goes
        // back to the approve and deny endpoints.
        var platform = J.Str(json, "platform")?.ToLowerInvariant();
        var userId = PagesRest.PgString(J.Get(json, "user_id"));
        if (string.IsNullOrEmpty(platform) || string.IsNullOrEmpty(userId)) return null;

        // NaN and infinite ages are stored as null, so Age shows nothing rather than a meaningless
        // count.
        var age = J.Num(json, "age_minutes");
        return new PairingPerson(
            platform,
            userId,
            PagesRest.PgString(J.Get(json, "user_name")),
            PagesRest.PgString(J.Get(json, "request_id")),
            age is { } d && double.IsFinite(d) ? d : null);
    }

    /// <summary>How long they have been waiting, in the manager's own sentence shapes.</summary>
    public string? Age
    {
        get
        {
            if (AgeMinutes is not { } raw) return null;
            // Negative ages clamp to zero and the cast drops the fraction, so 59.9 reads as 59 and
            // "59 min ago", and 90.7 reads as 90.
            var m = (int)System.Math.Max(0, raw);
            // Each band divides down with whole numbers: 90 gives "1 hr ago", 2879 gives "47 hr
            // ago", and 2880 is the first value to read "2 days ago".
            return m switch
            {
                < 1 => "Just now",
                < 60 => $"{m} min ago",
                // Under two days reads in hours — "47 hr" is honest where
                // "2 days" rounds the waiting down.
                < 2880 => $"{m / 60} hr ago",
                _ => $"{m / 1440} days ago",
            };
        }
    }
}
