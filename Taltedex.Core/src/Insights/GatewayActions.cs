using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Insights;

/// <summary>Words for the gateway restart.</summary>
public static class GatewayRestartWords
{
    public const string ConfirmTitle = "Restart Your Gateway?";
    public const string ConfirmMessage = "Bots stop for a moment and running replies are interrupted.";
    public const string ConfirmAction = "Restart";

    /// <summary>
    /// Shared with Words below, so the confirmation flow and the status row say the same thing.
    /// </summary>
    public const string UntrackedText =
        "Restart sent. This Taltedex doesn’t report a restart’s progress, so it can’t be followed here.";

    /// <summary>
    /// As with the maintenance words, the Ok-true arm must precede the general Finished arm. A
    /// failed restart shows its last output line when there is one, or else the fixed text.
    /// </summary>
    public static ActionWords? Words(ActionPhase phase) => phase switch
    {
        ActionPhase.IdlePhase => null,
        ActionPhase.RunningPhase => new ActionWords("Restarting…", IsBusy: true),
        ActionPhase.StalledPhase => new ActionWords("Still restarting. This page updates when your gateway is back.", IsBusy: true),
        ActionPhase.UntrackedPhase => new ActionWords(UntrackedText),
        ActionPhase.Finished { Ok: true } => new ActionWords("Gateway Restarted"),
        ActionPhase.Finished f => new ActionWords(f.LastLine ?? "The gateway didn’t restart.", IsError: true),
        ActionPhase.Failed f => new ActionWords(f.Reason, IsError: true),
        _ => null,
    };
}

/// <summary>One observation of a gateway action (<c>status</c>).</summary>
public sealed record GatewayActionStatus(
    string Name,
    bool Running,
    int? ExitCode,
    IReadOnlyList<string> Lines,
    TaltedexUpdateReceipt Receipt = null
)
{
    /// <summary>
    /// Every field is optional. A missing name falls back to the name that was polled.
    /// </summary>
    public static GatewayActionStatus Parse(JsonNode json, string fallbackName)
    {
        // A missing or non-numeric exit_code leaves ExitCode null.
        var exit = J.Num(json, "exit_code") is { } d ? (int?)d : null;
        // A non-boolean or absent "running" is inferred from the exit code: the action counts as
        // running exactly while no exit code has arrived.
        var running = J.Get(json, "running") is JsonValue v && v.TryGetValue<bool>(out var b) ? b : exit is null;
        // A missing "lines" gives an empty list. Entries that J.AsString maps to null are dropped.
        var lines = J.Arr(json, "lines")?.Select(J.AsString).OfType<string>().ToList() ?? new List<string>();
        return new GatewayActionStatus(
            J.Str(json, "name") ?? fallbackName,
            running,
            exit,
            lines,
            TaltedexUpdateReceipt.Parse(J.Get(json, "receipt"))
        );
    }

    /// <summary>The last non-blank line: a failed restart says why; a successful one says nothing.</summary>
    public string LastLine => Lines.LastOrDefault(l => l.Trim().Length > 0);
}

/// <summary>
/// The gateway's generic start/status pair, which every operation shares: start names the action and answers
/// immediately, and status reports its progress.
/// </summary>
public sealed class GatewayActionsApi
{
    IGatewayRest rest;

    public GatewayActionsApi(IGatewayRest rest) => this.rest = rest;

    /// <summary>
    /// Session-backed callers get the SessionRest seam. Tests or other hosts can pass their own
    /// IGatewayRest.
    /// </summary>
    public GatewayActionsApi(GatewaySession session) : this(new SessionRest(session)) { }

    /// <summary>Starts a gateway restart; the returned name keys the status polls.</summary>
    public Task<string> RestartAsync(string profile = null) =>
        StartAsync("/api/gateway/restart", InsightsWire.ProfileQuery(profile), fallback: "gateway-restart");

    /// <summary>
    /// Starts a gateway action and returns its name (falling back to <paramref name="fallback"/>).
    /// A reply with <c>ok</c> false throws its message.
    /// </summary>
    public async Task<string> StartAsync(
        string path,
        IEnumerable<KeyValuePair<string, string>> query,
        string fallback,
        JsonNode body = null
    )
    {
        var node = await rest.JsonAsync(HttpMethod.Post, path, query, body, TimeSpan.FromSeconds(30));
        // Only an explicit false throws. A missing or non-boolean "ok" is treated as started. The
        // text is taken from "message", then "error", then a fixed sentence.
        if (J.Bool(node, "ok") is false)
            throw new PagesMessageException(J.Str(node, "message") ?? J.Str(node, "error") ?? "The gateway couldn’t start that.");
        // This name keys the later status polls. The fallback is used when the reply omits it.
        return J.Str(node, "name") ?? fallback;
    }

    /// <summary>
    /// Polls an action's status.
    /// </summary>
    /// <param name="name">The action's name as started.</param>
    /// <param name="lines">How many trailing lines to fetch.</param>
    public async Task<GatewayActionStatus> StatusAsync(
        string name,
        int lines = 200,
        CancellationToken ct = default
    ) =>
        GatewayActionStatus.Parse(
            await rest.JsonAsync(
                HttpMethod.Get,
                "/api/actions/" + Uri.EscapeDataString(name) + "/status",
                new[] { new KeyValuePair<string, string>("lines", lines.ToString(CultureInfo.InvariantCulture)) },
                null,
                TimeSpan.FromSeconds(10),
                ct
            ),
            name
        );
}
