using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Bots;
using Taltedex.Core.Gateways;
using Taltedex.Core.Net;

namespace Taltedex.Core.Capabilities;

/// <summary>
/// The words shown in Capabilities. Each tab has the same <c>+ Add</c>, search and a footer that
/// says where the add button reaches (the hub and Composio use the <c>Bot</c> picker at the top
/// of the page; catalog-seeded connectors each name their own bot). Words the catalog reads off
/// the gateway are built here; every wording choice for the Windows client also lives here.
/// </summary>
public static class CapabilitiesWords
{
    // Footers. Each bot has its own list, so each footer names what the add button reaches — for
    // the hub that is the bot picked in the Bot picker at the top of the page.
    public const string HubFooter = "Each bot has its own. Choose the bot at the top of each page.";
    public const string ComposioFooter = "Apps through your own Composio API key, shared by the bots you choose.";
    public const string Waiting = "Waiting for your gateway…";
    public const string RefreshFailed = "Couldn’t refresh. Showing the last list.";
    public const string ChangesApply = "Changes apply to new chats.";

    // Skill maintenance: turning off skills that were never used.
    public const string DisableUnusedMessage = "These skills have never been used. You can turn any of them back on.";

    /// <summary>
    /// "1 use" / "2 uses" / "2 custom skills". Used in the skill caption and the Skills Browse
    /// header, so the count always ends in a real noun instead of a bare number.
    /// </summary>
    public static string Plural(long n, string one, string many)
        => $"{n} {(n == 1 ? one : many)}";
    /// <summary>
    /// A zero or negative count falls back to "Search apps" rather than "Search 0 apps".
    /// </summary>
    public static string SearchApps(int n) => n > 0 ? "Search " + Plural(n, "app", "apps") : "Search apps";

    /// <summary>
    /// The words for a failure. A gateway error body wins when the gateway wrote one, because the
    /// gateway knows what went wrong. Otherwise the code does — <c>http</c> means the gateway sent
    /// an error without a usable body, <c>rpc</c> means a bridge reported it, and the transport codes
    /// mean it could not say anything at all.
    /// </summary>
    public static string Detail(System.Exception error)
    {
        switch (error)
        {
            case GatewayException { Code: "http" } http:
                // A 404 without a body gets plain words instead of the bare HTTP reason.
                if (http.Body is not null && J.Text(J.Parse(http.Body), "detail") is { } saying) return saying;
                // Any status other than 404 without a readable detail shows the exception's own
                // message.
                return http.Status == 404 ? "Your gateway doesn’t know this one." : http.Message;
            // This arm comes before the offline/timeout arm, so a lost connection that also
            // carries one of those codes shows its PlainReason, not the generic unreachable
            // wording.
            case GatewayException lost when lost.Code == "rpc" || lost.IsConnectionLost:
                return lost.PlainReason;
            case GatewayException { Code: "offline" or "timeout" }:
                return "Can’t reach your gateway right now. Try again when it’s back.";
            case GatewayException gateway:
                return gateway.Message;
            case CapabilityException refused:
                return refused.Reason;
            default:
                return "Something went wrong. Try again.";
        }
    }

    /// <summary>The gateway answered with HTTP 404.</summary>
    public static bool IsNotFound(System.Exception error)
        => error is GatewayException { Code: "http", Status: 404 };

    /// <summary>The gateway does not know the RPC method it was asked for.</summary>
    public static bool IsUnknownMethod(System.Exception error)
        => error is GatewayException { Code: "rpc" } exception
           && (exception.RpcCode == -32601
               || exception.Message.Contains("method not found", System.StringComparison.OrdinalIgnoreCase)
               || exception.Message.Contains("unknown method", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Cannot reach the gateway at all.</summary>
    public static bool IsTransport(System.Exception error)
        => error is GatewayException { Code: "offline" or "timeout" };

    // One saved skill's caption: its category, or "general" when it has none, then how often it
    // was used when that count is above zero.
    public static string SkillCaption(SkillInfo skill)
    {
        var category = DisplayName.Title(skill.Category ?? "general");
        // A null or zero usage shows only the category. Example: no category and usage 1 gives the
        // titled "general" followed by " · Used 1 time".
        return (skill.Usage ?? 0) is > 0 and var count
            ? $"{category} · Used {count} {(count == 1 ? "time" : "times")}"
            : category;
    }

    /// <summary>
    /// Empty parts are dropped so an empty description leaves no trailing separator.
    /// </summary>
    public static string SkillLine(SkillInfo skill)
        => string.Join(" · ", new[] { SkillCaption(skill), skill.Description }.Where(s => s.Length > 0));

    /// <summary>One official skill: where it comes from, then what it does.</summary>
    public static string OfficialLine(OfficialSkill skill)
        => string.Join(" · ", new[] { skill.Category is { } f ? DisplayName.Title(f) : "", skill.Description }
            .Where(s => s.Length > 0));

    // Skill descriptions can be long. At accessibility text sizes the line is not limited (0);
    // otherwise it keeps to one line.
    public static int SkillLineLines(double textScale) => UndoPillClock.AccessibilityTextScale(textScale) ? 0 : 1;

    /// <summary>The fuller wording offered on hover when the line has been shortened.</summary>
    public static string? SkillTip(string description) => description.Length > 0 ? description : null;

    /// <summary>
    /// The words under a bot's Skills list. Second and third parts are null when Browse is empty:
    /// the page already names the way to add more.
    /// </summary>
    public static (string Title, string? Message, string? Action) SkillsEmpty(string botName, bool hasAvailable)
        => hasAvailable
            ? ("No Skills Installed",
               "Install one from the list below, or ask " + botName + " in a chat to make one.",
               "Search Skills")
            : ("No Skills Installed", "Ask " + botName + " in a chat to make one.", null);

    /// <summary>The words around installing a skill for a bot.</summary>
    public static string InstallTitle(string name, bool done)
        => done ? "Installed " + DisplayName.Title(name) : "Installing " + DisplayName.Title(name) + "…";

    public static string InstallMessage(string bot, bool done)
        => done ? bot + " can use it in new chats." : "For " + bot + ". This can take a minute.";

    public static string InstallAsk(string name, string bot) => $"Install {DisplayName.Title(name)} for {bot}?";

    /// <summary>
    /// What the prompt says about where the skill comes from — before the gateway has seen the
    /// file. The gateway for the chosen bot does the download and the scan; an installation
    /// blocked by that scan is reworded by <see cref="InstallBlocked"/>.
    /// </summary>
    public static string InstallAskMessage(string bot)
        => bot + " can use it in new chats. The gateway downloads it and checks it before it is installed.";

    /// <summary>The prompt, when the skill came from the hub.</summary>
    public static string HubInstallAskMessage(HubSkill skill, string bot)
        => (skill.IsCommunity
            ? "It comes from the community (" + skill.SourceWord + "), not from Quavavan. Read it before you trust the author. "
            : "It comes from " + skill.SourceWord + ". ")
        + "The gateway downloads it and checks it before it is installed. " + bot + " can use it in new chats.";

    /// <summary>
    /// An installation Taltedex refused, reworded in terms the user reads. Two shapes reach here:
    /// the scan found something to review, and the source is not one Taltedex installs itself. Null
    /// when the output is anything else, so the raw wording is shown.
    /// </summary>
    public static (int Findings, bool UntrustedSource)? InstallBlocked(IEnumerable<string> lines)
    {
        // The lines are joined with "\n" so the \s+ gaps in the scan pattern can span line breaks.
        var text = string.Join("\n", lines);

        var scanned = System.Text.RegularExpressions.Regex.Match(
            text,
            @"Not installed:\s+the security scan found\s+(?:(\d+)\s+)?high-risk\s+pattern",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The scan shape is checked first, and the "Installation blocked" shape only when it does
        // not match. Output that fits neither returns null so the raw lines are shown.
        if (scanned.Success)
        {
            var untrusted = System.Text.RegularExpressions.Regex.IsMatch(
                text, @"never installs\s+unverified", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The count group is optional. When the output gives no number, Groups[1].Value is
            // empty, TryParse fails and Findings is 0, which BlockedMessage words as "risky
            // patterns".
            return (int.TryParse(scanned.Groups[1].Value, out var findings) ? findings : 0, untrusted);
        }

        // The lazy .*? does not match a newline because Singleline is off, so "Installation
        // blocked:" and its "(source + verdict, N findings)" parenthesis must sit on the same
        // joined line; only the first match is read.
        var blocked = System.Text.RegularExpressions.Regex.Match(
            text,
            @"Installation blocked:.*?\(([a-z_-]+) source \+ ([a-z_]+) verdict, (\d+) findings?\)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!blocked.Success) return null;

        // The source is compared ordinally, so only a lowercase "official" counts as trusted even
        // though the match itself ignores case. Example: "(official source + dangerous verdict, 2
        // findings)" gives (2, false).
        return (int.TryParse(blocked.Groups[3].Value, out var count) ? count : 0,
                blocked.Groups[1].Value != "official");
    }

    public static string BlockedMessage(int findings, bool unverified)
    {
        // Example: 1 gives "1 item", 3 gives "3 items", and 0 gives "risky patterns".
        var found = findings > 0 ? $"{findings} item{(findings == 1 ? "" : "s")}" : "risky patterns";
        return $"The security scan flagged {found} to review"
             + (unverified ? " and the skill comes from an unverified source" : "")
             + ". Read the scan before deciding whether to trust the author.";
    }

    public static string DisableUnusedTitle(int count, string bot)
        => $"Turn Off {Plural(count, "Unused Skill", "Unused Skills")} for {bot}?";

    public static string Disabling(int done, int total) => $"Turning off {done} of {total}…";
    public static string Updated(int n) => "Updated " + Plural(n, "item", "items") + " for new chats.";

    /// <summary>
    /// One toolset's count and Calls line: how many tools Taltedex groups under that toolset, and
    /// how often chats have used them. A toolset none of whose tools has been used says how many
    /// it has instead.
    /// </summary>
    public static string ToolMeta(Toolset set, IReadOnlyDictionary<string, int> usage)
    {
        var calls = Calls(set, usage);
        // Example: tools [a, b] with usage {a: 3} gives "3 uses", and with no usage at all gives
        // "2 tools".
        return calls <= 0
            ? Plural(set.Tools.Count, "tool", "tools")
            : Toolset.Compact(calls) + " " + (calls == 1 ? "use" : "uses");
    }

    /// <summary>
    /// Each count is widened to long before summing, so many large per-tool counts cannot overflow
    /// int. Tools missing from usage, or a null usage map, count as 0.
    /// </summary>
    public static long Calls(Toolset set, IReadOnlyDictionary<string, int> usage)
        => set.Tools.Sum(t => (long)(usage?.GetValueOrDefault(t) ?? 0));

    // Honest about what is missing rather than blank: the computer running Taltedex is running an
    // older build that does not report the surface, so there is no list to show and Refresh would
    // fail the same way.
    public static string ToolsTooOld
        => "This gateway’s Taltedex is too old to list tools here. Update Taltedex on " + HostWord.UpdateTarget + ".";

    public static string PluginsTooOld
        => "This gateway’s Taltedex is too old to manage plugins here. Update Taltedex on " + HostWord.UpdateTarget + ".";

    /// <summary>
    /// One connector's status words, picked from the state it reports, with the plugin that added
    /// it when there is one.
    /// </summary>
    public static string StatusLine(McpServer server)
    {
        // A connector that reports no status is treated as "configured" when enabled, which falls
        // to "Not started", or as "disabled" when it is not.
        var state = server.Status ?? (server.Enabled ? "configured" : "disabled");
        var words = state switch
        {
            "connected" => $"Connected · {server.Tools ?? 0} {((server.Tools ?? 0) == 1 ? "tool" : "tools")}",
            "connecting" => "Connecting…",
            "failed" => "Couldn’t connect",
            "disabled" => "Off",
            "lazy" => "Starts when needed",
            _ => "Not started",
        };

        // The overrides run in order after the state words: needing sign-in replaces any state,
        // and being disabled replaces even that, so a disabled connector always reads "Off".
        if (server.Enabled && ServerIssues.KindOf(server) is IssueKind.NeedsAuth)
            words = "Needs sign-in";
        if (!server.Enabled)
            words = "Off";

        // The plugin provenance is appended after the overrides, so an "Off" connector still names
        // its plugin. RowWords looks for this exact " · Added by the " text.
        if (server.Source == "plugin" && server.Plugin is { } by)
            words += " · Added by the " + DisplayName.Title(by) + " plugin";

        return words;
    }

    // The connector rows are narrow, so plugin provenance is shortened there; the detail heading
    // keeps the full "Added by the Apple Notes plugin ..." wording.
    public static string RowWords(McpServer server)
    {
        var words = StatusLine(server);
        const string full = " · Added by the ";
        var index = words.IndexOf(full, System.StringComparison.Ordinal);
        // Everything from the first provenance marker on is cut. Example: "Connected · 3 tools ·
        // Added by the X plugin" becomes "Connected · 3 tools · Plugin".
        return server.Source == "plugin" && index >= 0 ? words[..index] + " · Plugin" : words;
    }

    /// <summary>The chip's words; the dot already says that it is connected.</summary>
    public static string ShownWords(McpServer server)
    {
        var words = RowWords(server);
        const string prefix = "Connected · ";
        // Example: "Connected · 3 tools · Plugin" becomes "3 tools · Plugin". Other states keep
        // their words because only the connected state has a dot that says it.
        return words.StartsWith(prefix, System.StringComparison.Ordinal) ? words[prefix.Length..] : words;
    }

    public static string ConnectedFooter(string bot) => "Changes apply to " + bot + "’s new chats.";

    /// <summary>
    /// The empty state under My Connectors: the real reason there is nothing, then what to do.
    /// Read-only has to lead.
    /// </summary>
    public static string NoConnectors(bool readOnly, bool catalogHasApps, string bot)
        => readOnly ? "No connectors yet."
            : catalogHasApps ? $"No connectors yet. Pick an app below to connect it to {bot}."
            : "No connectors yet. Add one below.";

    public static string CatalogFooter(string bot) => $"Apps Taltedex ships with, approved by Quavavan. Installing one adds it to {bot} on the computer running Taltedex.";

    /// <summary>Written on the computer running Taltedex, never on this Windows machine.</summary>
    public static string KeysFooter(string bot) => $"Saved in {bot}’s settings on the computer running Taltedex, never on this PC.";

    public static string ConfigFooter => "Read-only on PC, with keys, tokens and passwords hidden. Edit this connector’s configuration on the computer running Taltedex.";

    /// <summary>Remove confirmation. Keeps the connector's name out of the heading, so the exact words carry the meaning.</summary>
    public static string RemoveMessage(string bot) => $"{bot} stops using it. Nothing else is deleted from the computer running Taltedex.";

    /// <summary>
    /// The Composio block's two states on its own link. Until a key is saved there is nothing to
    /// open, so the block is a card inviting the user to save one; once it is, the same row is the
    /// way back to the Composio apps again.
    /// </summary>
    public static string ComposioTitle(bool keySaved) => keySaved ? "Your Composio Apps" : "Use Your Composio API Key";
    public static string ComposioDetail(bool keySaved) => keySaved ? "Not here? Look in your Composio apps" : "Not here? Composio has hundreds more apps";
}

/// <summary>
/// A connector's state mapped to the Connectors page's own status tones. Needing sign-in is a
/// warning, not a failure — the connector itself is healthy, it just needs approving — so it sits
/// between connected and failed.
/// </summary>
public static class ConnectorTones
{
    public static ConnectorTone Of(McpServer s)
    {
        // Disabled is checked before sign-in, and sign-in before status, matching StatusLine's
        // precedence. A null status falls to Quiet here rather than being derived from Enabled.
        if (!s.Enabled) return ConnectorTone.Quiet;
        if (ServerIssues.KindOf(s) is IssueKind.NeedsAuth) return ConnectorTone.Warn;
        return s.Status switch
        {
            "connected" => ConnectorTone.Good,
            "failed" => ConnectorTone.Bad,
            "connecting" => ConnectorTone.Busy,
            _ => ConnectorTone.Quiet,
        };
    }
}

/// <summary>
/// The reason is also the exception's Message, and Detail shows Reason as it stands.
/// </summary>
public sealed class CapabilityException(string title, string reason) : System.Exception(reason)
{
    public string Title { get; } = title;
    public string Reason { get; } = reason;

    public const string ReadOnlyReason = "This gateway is read-only.";
}

public static class CapabilitiesTabs
{
    /// <summary>The tabs in the order they are shown.</summary>
    public static readonly CapabilitiesTab[] All =
    {
        CapabilitiesTab.Skills, CapabilitiesTab.Tools, CapabilitiesTab.Connectors, CapabilitiesTab.Plugins,
    };

    /// <summary>
    /// Any tab not listed falls to "Plugins". Id is derived from this title, so changing a title
    /// also changes the tab's id.
    /// </summary>
    public static string Title(this CapabilitiesTab tab) => tab switch
    {
        CapabilitiesTab.Skills => "Skills",
        CapabilitiesTab.Tools => "Tools",
        CapabilitiesTab.Connectors => "Connectors",
        _ => "Plugins",
    };

    public static string Prompt(this CapabilitiesTab tab) => "Search " + tab.Title();

    /// <summary>The tab's title in lower case, used as its id.</summary>
    public static string Id(this CapabilitiesTab tab) => tab.Title().ToLowerInvariant();
}

/// <summary>Reads the usage count the gateway reports for a skill.</summary>
public static class SkillUsage
{
    /// <summary>
    /// The count the gateway wrote, or null when it is not a finite number. The count is truncated
    /// to a whole number and kept between zero and <see cref="int.MaxValue"/>.
    /// </summary>
    public static int? Read(JsonNode? v)
    {
        // Only JSON numbers count. A quoted "5" is a string and returns null.
        if (v is not JsonValue value || value.GetValueKind() != JsonValueKind.Number) return null;
        // The raw JSON text is parsed with the invariant culture so the decimal point and exponent
        // read the same on any Windows locale.
        if (!double.TryParse(value.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var count)) return null;
        // In .NET Core 3.0 and later, double.TryParse returns infinity for an out-of-range
        // exponent instead of failing, so this check is still needed.
        if (double.IsNaN(count) || double.IsInfinity(count)) return null;
        var whole = System.Math.Truncate(count);
        // Example: 3.9 gives 3, -2 gives 0, and 1e12 gives int.MaxValue, so the cast never
        // overflows.
        return whole > int.MaxValue ? int.MaxValue : (int)System.Math.Max(0, whole);
    }
}

public sealed record SkillInfo(string Name, string Description, string? Category, bool Enabled, int? Usage, string? Provenance)
{
    public static SkillInfo? Read(JsonNode row)
    {
        var name = J.Text(row, "name");
        // Rows without a name are skipped. A missing "enabled" means the skill is on.
        if (name is null) return null;
        return new SkillInfo(name, J.Str(row, "description") ?? "", J.Text(row, "category"),
            J.Bool(row, "enabled") ?? true, SkillUsage.Read(J.Get(row, "usage")),
            J.Text(row, "provenance"));
    }
}

/// <summary>One installable skill from <c>GET /api/skills/browse</c>.</summary>
public sealed record OfficialSkill(string Name, string Description, string Identifier, string? Category, bool Installed);
