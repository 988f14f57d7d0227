/*
 * Reads and drives a bot gateway's webhook endpoints: WebhooksApi sends each request with a fixed
 * timeout and turns the JSON answer into one of the answer records. WebhookForm holds what the
 * user typed and builds the create payload from it, sending the same normalized name it validates.
 * WebhookDeliver and WebhookWords supply the delivery choices and the shown text, including
 * mapping a 409 on create to a name-taken message. A list or create answer that cannot be read is
 * thrown as an error; an enable answer never is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltedex.Core.BotPages;

/// <summary>GET /api/webhooks shape.</summary>
public sealed record WebhooksAnswer(bool Enabled, string BaseUrl,
    IReadOnlyList<WebhookRoute> Subscriptions)
{
    public static WebhooksAnswer? From(JsonNode? json)
    {
        if (json is not JsonObject jo) return null;
        // A body with none of the webhooks keys is not this API's answer,
        // so the caller reports it as unreadable instead of showing an
        // empty list; a present list of bad entries is absorbed as empty.
        if (!jo.ContainsKey("enabled") && !jo.ContainsKey("subscriptions")) return null;
        // Entries that WebhookRoute.From does not turn into a route are dropped by OfType, and a
        // repeated name keeps only its first entry, so two entries named "push" yield one route.
        var seen = new HashSet<string>();
        // Enabled is true only when the key reads as true; a missing or false value gives false. A
        // missing base_url gives an empty string.
        return new WebhooksAnswer(
            J.Bool(json, "enabled") == true,
            J.Str(json, "base_url") ?? "",
            (J.Arr(json, "subscriptions") ?? new JsonArray()).Select(WebhookRoute.From)
              .OfType<WebhookRoute>().Where(r => seen.Add(r.Name)).ToList());
    }
}

/// <summary>What POST /enable answers.</summary>
public sealed record WebhookEnableResult(
    bool NeedsRestart,
    bool RestartStarted,
    string? RestartError = null)
{
    /// <summary>
    /// Never returns null: missing or unreadable keys give false, false and no error, so a
    /// malformed enable answer reads as needing no restart.
    /// </summary>
    public static WebhookEnableResult From(JsonNode? json) =>
        new(J.Bool(json, "needs_restart") == true,
            J.Bool(json, "restart_started") == true,
            J.Str(json, "restart_error"));

    /// <summary>True when the user still must restart for webhooks to come
    /// online. An in-process restart that broke is named in RestartError.</summary>
    public bool ShowsRestartNotice => NeedsRestart && !RestartStarted;
}

/// <summary>POST /api/webhooks answer: the secret is shown once, and is
/// never in the list after this.</summary>
public sealed record WebhookCreated(string Name, string Url, string Secret)
{
    /// <summary>
    /// Returns null only when the answer is not a JSON object; missing fields become empty strings,
    /// so an object without a secret still yields a result with Secret "".
    /// </summary>
    public static WebhookCreated? From(JsonNode? json) =>
        json is JsonObject ? new WebhookCreated(
            PagesRest.PgString(J.Get(json, "name")) ?? "",
            J.Str(json, "url") ?? "",
            J.Str(json, "secret") ?? "") : null;
}

/// <summary>Delivery targets, in the order shown.</summary>
public static class WebhookDeliver
{
    /// <summary>
    /// Array order is the order the choices are shown; each value also has a case in Label.
    /// </summary>
    public static readonly string[] Options =
        ["log", "telegram", "discord", "slack", "email", "github_comment"];

    /// <summary>
    /// Unknown non-empty values are shown as they stand and an empty value falls back to the log
    /// label, so "webhook" shows "webhook" and "" shows "Log Only".
    /// </summary>
    public static string Label(string deliver) => deliver switch
    {
        "log" => "Log Only",
        "telegram" => "Telegram",
        "discord" => "Discord",
        "slack" => "Slack",
        "email" => "Email",
        "github_comment" => "GitHub Comment",
        _ => deliver is { Length: > 0 } d ? d : "Log Only",
    };

    /// <summary>True for the targets that take a chat id.</summary>
    public static bool IsChat(string deliver) =>
        deliver is "telegram" or "discord" or "slack";
}

/// <summary>The typed webhook; also the POST payload.</summary>
public sealed partial record WebhookForm
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Events and Skills keep the raw typed text; List splits them only when Payload is built.
    /// </summary>
    public string Events { get; init; } = "";
    public string Skills { get; init; } = "";
    /// <summary>
    /// The default "log" target makes CanDeliverOnly false, so a new form cannot send deliver_only
    /// as true.
    /// </summary>
    public string Deliver { get; init; } = "log";
    public string DeliverChatId { get; init; } = "";
    public bool DeliverOnly { get; init; }
    public string Prompt { get; init; } = "";

    /// <summary>A comma- or newline-separated field, trimmed and de-emptied.
    /// Shared by the list the user typed and by event/skill Choose Many.</summary>
    public static IReadOnlyList<string> List(string typed) =>
        typed.Split(',', '\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Trims, lowercases and turns spaces into hyphens, so " GitHub Push " becomes "github-push";
    /// other whitespace is left in place and fails NameRule.
    /// </summary>
    public string NormalizedName =>
        Name.Trim().ToLowerInvariant().Replace(' ', '-');

    /// <summary>
    /// The first character must be a lowercase letter or digit and the rest letters, digits,
    /// underscores or hyphens; "github-push" passes, while "-push", "push.v2" and the empty string
    /// fail.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9_-]*$")]
    private static partial Regex NameRule();

    public bool NameIsValid => NameRule().IsMatch(NormalizedName);

    public bool CanDeliverOnly => Deliver != "log";

    /// <summary>
    /// Only the name is checked; every other field may be left empty.
    /// </summary>
    public bool CanCreate => NameIsValid;

    /// <summary>
    /// The name, deliver and deliver_only keys are always present; every other key is added only
    /// when its trimmed value is non-empty.
    /// </summary>
    public JsonObject Payload()
    {
        // deliver_only is forced to false for the log target even if DeliverOnly was set while
        // another target was chosen.
        var o = new JsonObject
        {
            ["name"] = NormalizedName,
            ["deliver"] = Deliver,
            ["deliver_only"] = DeliverOnly && CanDeliverOnly,
        };
        var desc = Description.Trim();
        if (desc?.Length > 0) o["description"] = desc;
        // "push, pull_request\n\n" gives ["push", "pull_request"]; an empty list leaves the events
        // key out of the payload.
        var events = List(Events);
        if (events.Count > 0)
            o["events"] = new JsonArray([.. events.Select(e => (JsonNode)e)]);
        var skills = List(Skills);
        if (skills.Count > 0)
            o["skills"] = new JsonArray([.. skills.Select(e => (JsonNode)e)]);
        // A chat id typed for a chat target is dropped if the target is later switched to email,
        // log or github_comment.
        if (WebhookDeliver.IsChat(Deliver) && DeliverChatId.Trim() is { Length: > 0 } chat)
            o["deliver_chat_id"] = chat;
        var prompt = Prompt.Trim();
        if (prompt?.Length > 0) o["prompt"] = prompt;
        return o;
    }
}

/// <summary>The shown strings.</summary>
public static class WebhookWords
{
    public const string NameTaken = "A webhook with that name already exists.";

    /// <summary>
    /// A 409 status on create is shown as the name-taken text; any other error shows the reason
    /// PagesRest extracts from it.
    /// </summary>
    public static string CreateFailure(System.Exception e) =>
        PagesRest.Status(e) == 409 ? NameTaken : PagesRest.Reason(e);

    /// <summary>
    /// Builds the toggle error from the webhook name and the requested state, e.g. name "push" with
    /// on false gives a message ending in "off".
    /// </summary>
    public static string ToggleFailure(string name, bool on) =>
        "Couldn’t turn “" + name + "” " + (on ? "on" : "off");

    // Screens and sections
    public const string Title = "Webhooks";
    public const string Loading = "Loading webhooks…";
    public const string LoadFailTitle = "Couldn’t Load Webhooks";
    public const string EmptyTitle = "No Webhooks Yet";
    public const string EmptyText =
        "A webhook lets another service start a bot.";
    public const string NewWebhookEllipsis = "New Webhook…";
    public const string NewWebhook = "New Webhook";
    public const string ReceiverOffTitle = "Webhook Receiver Is Off";
    public const string ReceiverOffText =
        "Turn it on to let other services send events to your bots.";
    public const string TurnOn = "Turn On Webhooks";
    public const string TurningOn = "Turning On…";
    public const string TurnOnFail = "Couldn’t Turn On Webhooks";
    public const string AreOn = "Webhooks Are On";
    public const string RestartNotice =
        "Webhooks are enabled, but the gateway still needs a restart before the receiver can come online.";
    public const string ListFooter =
        "Changes take effect right away once the receiver is running. A webhook that is off rejects incoming events.";
    public const string OffRejects =
        "A webhook that is off rejects incoming events.";
    public const string CopyUrl = "Copy URL";
    public const string Copy = "Copy";
    public const string Copied = "Copied";
    public const string Delete = "Delete";
    public const string DeleteTitle = "Delete Webhook?";
    public static string DeleteMessage(string name) =>
        "This will permanently remove " + name + ". This can’t be undone.";
    public const string Deleted = "Webhook Deleted";
    public const string DeleteWebhook = "Delete Webhook";
    public const string Deleting = "Deleting…";
    public static string DeleteFail(string name) =>
        "Couldn’t Delete “" + name + "”";
    public const string RemovedTitle = "Webhook Removed";
    public const string RemovedText = "This webhook is no longer on your gateway.";

    // Detail
    public const string Url = "Webhook URL";
    public const string NotKnown = "Not Known";
    public const string OpensHint = "Opens the webhook";

    // Form
    public const string NameHeader = "Name";
    public const string NamePlaceholder = "e.g. github-push";
    public const string NameRule =
        "Use lowercase letters, numbers, hyphens and underscores, starting with a letter or number.";
    public const string DescriptionHeader = "Description";
    public const string DescriptionPlaceholder = "What this webhook does (optional)";
    public const string EventsHeader = "Events";
    public const string EventsPlaceholder = "comma-separated, leave empty for all";
    public const string SkillsHeader = "Skills";
    public const string SkillsPlaceholder = "comma-separated skill names (optional)";
    public const string DeliverTo = "Deliver To";
    public const string ChatId = "Chat ID (optional)";
    public const string DeliverOnly = "Deliver Payload Only";
    public const string DeliverOnlyOn =
        "Payload only sends the event as it came, without a bot’s reply.";
    public const string DeliverOnlyOff =
        "Payload only needs somewhere to deliver to other than Log Only.";
    public const string PromptHeader = "Prompt";
    public const string PromptPlaceholder =
        "Instructions for the agent when this webhook fires (optional)";
    public const string Create = "Create";
    public const string Creating = "Creating…";
    public const string CreatedTitle = "Webhook Created";
    public const string CopyNow = "Copy the secret now. It is only shown once.";
    public const string Secret = "Secret";
    public const string NoSecret =
        "Your gateway didn’t send a secret for this webhook.";
    public const string Done = "Done";
}

/// <summary>The webhook endpoints.</summary>
public sealed class WebhooksApi(IPagesGateway gw)
{
    /// <summary>
    /// Shared timeout for every call except enable, which waits 60 seconds because the answer
    /// reports whether a gateway restart was started.
    /// </summary>
    private static readonly TimeSpan Thirty = TimeSpan.FromSeconds(30);

    public async System.Threading.Tasks.Task<WebhooksAnswer> ListAsync(
        System.Threading.CancellationToken ct = default)
    {
        var json = await PagesRest.JsonAsync(gw, "GET", "/api/webhooks",
            null, null, Thirty, ct);
        // A body that is not a webhooks answer is raised as an unreadable-answer error rather than
        // shown as an empty list.
        return WebhooksAnswer.From(json) ?? throw PagesRest.UnreadableAnswer(json);
    }

    /// <summary>
    /// The answer is not checked, so a body without the expected keys becomes a result with both
    /// flags false.
    /// </summary>
    public async System.Threading.Tasks.Task<WebhookEnableResult> EnableAsync(
        System.Threading.CancellationToken ct = default) =>
        WebhookEnableResult.From(await PagesRest.JsonAsync(gw, "POST",
            "/api/webhooks/enable", null, null, TimeSpan.FromSeconds(60), ct));

    public async System.Threading.Tasks.Task<WebhookCreated> CreateAsync(
        WebhookForm form, System.Threading.CancellationToken ct = default)
    {
        // The payload is built from the form at call time, so the normalized name, not the typed
        // one, is what the gateway stores.
        var json = await PagesRest.JsonAsync(gw, "POST", "/api/webhooks",
            null, form.Payload(), Thirty, ct);
        return WebhookCreated.From(json) ?? throw PagesRest.UnreadableAnswer(json);
    }

    /// <summary>
    /// The name is passed through PagesRest.Segment before going into the path, and the body
    /// carries the new state as {"enabled": on}; the answer body is not parsed.
    /// </summary>
    public System.Threading.Tasks.Task SetEnabledAsync(string name, bool on,
        System.Threading.CancellationToken ct = default) =>
        gw.RestAsync("PUT",
            "/api/webhooks/" + PagesRest.Segment(name) + "/enabled",
            null, new JsonObject { ["enabled"] = on }, Thirty, ct);

    /// <summary>
    /// Deletes by the same escaped name segment; success carries no data, and a failure surfaces as
    /// the exception from RestAsync.
    /// </summary>
    public System.Threading.Tasks.Task DeleteAsync(string name,
        System.Threading.CancellationToken ct = default) =>
        gw.RestAsync("DELETE", "/api/webhooks/" + PagesRest.Segment(name),
            null, null, Thirty, ct);
}
