using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Activity;
using Taltedex.Core.Groups;

namespace Taltedex.Core.Shell;

/// The row-steps walk's checks against the desktop harness's stand-in daemon:
/// `/__settings/hold` lands one step per chat, so the rows show
/// `Reading package.json…` for the bot chat and `Running npm test…` for the
/// side chat; `/__settings/release` lets the turns end, after which neither
/// the step nor `Working…` may stay on the row; `/__settings/fail` arms a slow
/// resume on the research profile, whose row reads `Waking up…` meanwhile.
/// Work is read off `/__settings/state`; no provider is ever called.
public static class RowStepsWalkProof
{
    /// The walk.
    public const string Walk = "row-steps";
    /// The verb's measured tag.
    public const string Tag = "row-steps";
    /// The Bot Chat the fixture holds and lands its replies on.
    public const string Bot = "ivy";
    /// The name the sidebar browser lists that bot under.
    public const string BotName = "Ivy";
    /// The second chat's title.
    public const string SideTitle = "Trip ideas";
    /// The profile the fixture wakes slowly.
    public const string WakingBot = "research";
    /// Its name in the sidebar browser.
    public const string WakingName = "Research";

    /// The fixture's endpoints.
    public const string StatePath = "/__settings/state";
    /// Where one step per chat is held.
    public const string HoldPath = "/__settings/hold";
    /// Where the held turns are released.
    public const string ReleasePath = "/__settings/release";
    /// Where the slow resume is armed.
    public const string FailPath = "/__settings/fail";

    /// Evidence captures of this run, one per seat.
    public const string BotsShot = "row-step-bots";
    public const string SessionsShot = "row-step-sessions";
    public const string WakingShot = "row-waking";
    /// The run's final capture.
    public const string FinalShot = "row-steps";

    /// The two paths' step lines: the Bot Chat's is the read_file brief,
    /// the side chat's the terminal one.
    public const string BotLine = "Reading package.json…";
    /// <summary>
    /// The ellipsis is the single "…" character. SessionRow and SessionRowSettled strip that exact
    /// character to get the name's words, and three dots would not be stripped.
    /// </summary>
    public const string SideLine = "Running npm test…";
    /// The idle words a settled row must no longer show.
    public const string Working = "Working…";

    /// What the waking seat's row shows while its profile is still waking.
    public const string Waking = "Waking up…";
    /// The fixture's two prompt texts.
    public const string BotText = "Synthetic check of the package file";
    public const string SideText = "Synthetic test run for the trip list";

    /// The research profile's open window, in seconds.
    public const double SlowOpenSeconds = 6;

    /// The bot chat's opening step, as the fixture's `held` action sends it
    /// on the wire: `read_file` with an absolute `path`.
    public static JsonObject BotStep() => new()
    {
        ["name"] = "read_file",
        ["args"] = new JsonObject { ["path"] = "/Users/me/app/package.json" }
    };

    /// The side chat's opening step, the same hold on its own session:
    /// `terminal` with `command`.
    /// <seealso cref="BotStep"/>
    public static JsonObject SideStep() => new()
    {
        ["name"] = "terminal",
        ["args"] = new JsonObject { ["command"] = "cd /Users/me/app && npm test" }
    };

    /// The `held` action body: one step per chat, bot chat first.
    public static string HoldBody() => new JsonObject
    {
        ["steps"] = new JsonArray(BotStep(), SideStep())
    }.ToJsonString();

    /// The `release` action body: an empty object.
    public static string ReleaseBody() => "{}";

    /// The `fail` action body arming the research profile's slow open:
    /// one slow resume of `SlowOpenSeconds`.
    public static string SlowOpenBody() => new JsonObject
    {
        ["method"] = "session.resume",
        ["mode"] = "slow",
        ["seconds"] = SlowOpenSeconds,
        ["profile"] = WakingBot,
        ["count"] = 1
    }.ToJsonString();

    /// A step object in Bot Chat terms, exactly the row's own words: the
    /// brief's step phrase, wrapped.
    public static string StepLine(JsonObject step) => LiveSteps.Line(
        LiveSteps.Phrase((string)step["name"]!, step, []));

    /// The step phrases' own contract, runtime: the two lines are the ones
    /// the walk checks. The text check names what moved.
    public static string? Lines()
    {
        // Lines renders each step through LiveSteps and compares it with the constants. A wording
        // change is caught here, before any row check. Only the first mismatch is returned, bot
        // chat first.
        var bot = StepLine(BotStep());
        if (bot != BotLine) return "words: the Bot Chat's step reads \"" + bot + "\", "
            + "not \"" + BotLine + "\"";
        var side = StepLine(SideStep());
        if (side != SideLine) return "words: the side chat's step reads \"" + side + "\", "
            + "not \"" + SideLine + "\"";
        return null;
    }

    /// `state/held`: `count` turns currently standing.
    public static string? Held(JsonNode state, int count)
    {
        // The held count must be a JSON number readable as int. A missing key, a string or a
        // fraction all read as "no held count".
        var held = state["held"] is JsonValue v && v.TryGetValue<int>(out var n)
            ? n : (int?)null;
        if (held == null) return "stand-in: no held count";
        if (held != count) return "stand-in: " + held + " turns held, not " + count;
        return null;
    }

    /// `state/prompts`: exactly one per chat in the fixture's wording; other
    /// prompts are not checked.
    public static string? Prompts(JsonNode state, string? botChatId, string? sideChatId)
    {
        // A missing prompts key becomes an empty list, so each chat reports "no prompt". Entries
        // that aren't objects are dropped.
        var prompts = state["prompts"]?.AsArray().OfType<JsonObject>().ToList()
            ?? [];
        // The first failing chat wins, so a side chat fault shows only once the bot chat passes.
        return Prompt(prompts, BotText, botChatId, "the Bot Chat")
            ?? Prompt(prompts, SideText, sideChatId, SideTitle);
    }

    /// The slow open's last arming, witnessed in `state/fail`: a count of 0
    /// means the one arming was consumed.
    public static string? SlowOpenTaken(JsonNode state)
    {
        var arms = state["fail"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        // The latest arming for the research resume is the one judged when several were posted.
        var arm = arms.LastOrDefault(f =>
            f["method"]?.GetValue<string>() == "session.resume" &&
            f["profile"]?.GetValue<string>() == WakingBot);
        if (arm is null) return "stand-in: no slow resume armed for " + WakingBot;
        // A missing count reads as -1, which reports as not taken.
        int left = arm["count"]?.GetValue<int>() ?? -1;
        return left == 0 ? null : "stand-in: the slow resume isn't taken ("
            + left + " left)";
    }

    /// The captures each run takes.
    public static readonly IReadOnlyList<string> Shots =
        [BotsShot, SessionsShot, WakingShot];

    /// Exactly one prompt with this text, in this chat.
    static string? Prompt(List<JsonObject> prompts, string text, string? session,
        string where)
    {
        var hits = prompts.Where(p => p["text"]?.GetValue<string>() == text).ToList();
        if (hits.Count == 0) return "stand-in: no prompt \"" + text + "\"";
        if (hits.Count > 1) return "stand-in: \"" + text + "\" sent " + hits.Count + " times";
        // The session must equal the expected id exactly. A null expected id passes only when the
        // prompt carries no session.
        var got = hits[0]["session"]?.GetValue<string>();
        return got == session ? null
            : "stand-in: \"" + text + "\" went to " + got + ", not " + where
              + " (" + session + ")";
    }

    /// A bot's seat: the name starts `bot. line`, and the line is drawn as
    /// one of the group's texts.
    public static string? BotRow(string? name, IReadOnlyList<string> texts, string bot, string line)
    {
        if (name == null) return bot + ": no row";
        var prefix = bot + ". " + line;
        // The first check separates a wrong seat from a right seat with wrong words. For example,
        // "Ivy" and "Reading package.json…" need the name to start "Ivy. Reading package.json…".
        if (!name.StartsWith(bot + ". ", StringComparison.Ordinal))
            return bot + ": the row is \"" + name + "\"";
        if (!name.StartsWith(prefix, StringComparison.Ordinal))
            return bot + ": the row reads \"" + name + "\", not \"" + line + "\"";
        if (!texts.Contains(line))
            return bot + ": \"" + line + "\" isn't drawn on the row (it draws "
                + Quoted(texts) + ")";
        return null;
    }

    /// The same seat settled: neither the step nor `Working…` left in the
    /// name or drawn on the row.
    public static string? BotRowSettled(string? name, IReadOnlyList<string> texts,
        string bot, string line)
    {
        if (name == null) return bot + ": no row";
        // Settled uses Contains, not StartsWith, so the step anywhere in the name still fails.
        if (name.Contains(line, StringComparison.Ordinal) || texts.Contains(line))
            return bot + ": the row still says \"" + line + "\"";
        // In the name, Working is flagged only right after the bot prefix. Drawn texts are matched
        // whole.
        if (name.StartsWith(bot + ". " + Working, StringComparison.Ordinal)
            || texts.Contains(Working))
            return bot + ": the row still says " + Working;
        return null;
    }

    /// The side chat's row: the titled seat, its name carrying the line's
    /// words without the ellipsis, and the line drawn alone or after ` · `.
    public static string? SessionRow(string? name, IReadOnlyList<string> texts,
        string title, string line)
    {
        if (name == null) return title + ": no row";
        // The name's words carry no ellipsis.
        var words = line.Replace("…", "");
        // For "Running npm test…", the accepted names are "Trip ideas. Running npm test." followed
        // by anything, or exactly "Trip ideas. Running npm test".
        if (!name.StartsWith(title + ". " + words + ".", StringComparison.Ordinal)
            && name != title + ". " + words)
            return title + ": the row reads \"" + name + "\", not \"" + words + "\"";
        // The drawn line is either the whole text or the tail after " · ".
        if (!texts.Any(t => t == line || t.EndsWith(" · " + line,
                StringComparison.Ordinal)))
            return title + ": \"" + line + "\" isn't drawn on the row (it draws "
                + Quoted(texts) + ")";
        return null;
    }

    /// The side chat's row settled: neither the step nor `Working…` left in
    /// the name or drawn on the row.
    public static string? SessionRowSettled(string? name, IReadOnlyList<string> texts,
        string title, string line)
    {
        if (name == null) return title + ": no row";
        // The step line's words without the ellipsis, as the name carries them.
        var lineWords = line.Replace("…", "");
        // EndsWith catches the line both alone and after " · ", the two forms SessionRow accepts.
        if (name.Contains(lineWords, StringComparison.Ordinal)
            || texts.Any(t => t.EndsWith(line, StringComparison.Ordinal)))
            return title + ": the row still says \"" + line + "\"";
        // Working words without the ellipsis — the name's carry none.
        var workWords = Working.Replace("…", "");
        // Working counts in the name only as "Trip ideas. Working." at the start. Elsewhere in the
        // name it passes.
        if (name.StartsWith(title + ". " + workWords + ".", StringComparison.Ordinal)
            || texts.Any(t => t.EndsWith(Working, StringComparison.Ordinal)))
            return title + ": the row still says " + Working;
        return null;
    }

    /// The group's texts in the proof messages' own wording, for messages.
    static string Quoted(IReadOnlyList<string> texts) =>
        texts.Count == 0 ? "nothing"
            : string.Join(", ", texts.Select(t => "\"" + t + "\""));
}
