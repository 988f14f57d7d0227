using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taltedex.Core.Net;

namespace Taltedex.Core.BotPages;

/// User wording, kept together so a copy pass touches one file.
public static class NewBotWords
{
    public const string Title = "New Bot";
    public const string Intro = "A named teammate with its own memory, skills, and chat. It can message your other bots.";
    public const string ShapeNote = "The bot gets a shape from its name. You can change it once the bot is created.";
    public const string NameHeader = "Name", NamePlaceholder = "inbox-triage";
    public const string NameFooter = "Lowercase letters, numbers and dashes. Spaces become dashes.";
    public const string TitleHeader = "Display Name", TitlePlaceholder = "Inbox Triage";
    public const string TitleFooter = "The name shown in lists. Leave it blank to use the Name.";
    public const string DescriptionHeader = "Description", DescriptionPlaceholder = "What should this bot help with?";
    public const string Create = "Create", Creating = "Creating…";

    public const string NoLetters = "Give the bot a name with letters or numbers.";
    public static string Taken(string slug) => $"A bot named “{slug}” already exists.";
    public static string FailTitle(string display) => $"Couldn’t Create {display}";
}

/// <summary>
/// NeedsModel is true only when the runtime check answered with ok set to false.
/// </summary>
public sealed record NewBotResult(string Slug, string DisplayName, bool NeedsModel);

/// A pre-create check failure: its message renders inline below the Name field, not as an
/// alert.
public sealed class NewBotInlineException : Exception
{
    public NewBotInlineException(string message) : base(message) { }
}

/// <summary>Bot creation as a pure async function — `CreateAsync` calls `profiles.create`
/// with `CreateTimeout`, and on a timeout or offline error falls back to `profiles.list`, which
/// flips to success if the bot shows up.</summary>
public sealed class NewBotApi
{
    /// <summary>
    /// Creation gets 90 s; the list and runtime-check calls below get 30 s each.
    /// </summary>
    public static readonly TimeSpan CreateTimeout = TimeSpan.FromSeconds(90);

    private readonly IPagesGateway gw;

    public NewBotApi(IPagesGateway gw) => this.gw = gw;

    public static JsonObject CreateParams(string slug, string descriptionText, string soul) => new()
    {
        ["name"] = slug, ["description"] = descriptionText, ["clone_from"] = "default",
        ["no_skills"] = false,
        ["share_auth"] = true,
        ["soul"] = soul,
    };

    /// The 4062 dupe shortcut, then `runtime_check` (non-fatal — a failure just leaves
    /// `NeedsModel` false). `Id` is the daemon profile id; `typedTitle` is the explicit display
    /// name, falling back to `DisplayName(slug, title)` (= `Taltedex` for `default`). With
    /// serverInjectsProtocol false the soul also carries the messaging protocol block.
    public async Task<NewBotResult> CreateAsync(string typedName, string typedTitle, string description, IReadOnlyList<(string Name, string Description)> teammates, bool serverInjectsProtocol = true, CancellationToken ct = default)
    {
        // title is the explicit display name, or the typed name when that has non-printable-ASCII
        // characters, else "". slug is "" when nothing in the name slugs.
        var (slug, title) = BotIdentity.ProfileIdentity(typedName, typedTitle);
        var display = BotIdentity.DisplayName(slug, title);
        // An empty or pattern-failing id is reported as an alert before any gateway call.
        if (!BotIdentity.IsValidProfileId(slug))
            throw new BotWriteException(NewBotWords.FailTitle(display), NewBotWords.NoLetters);
        var descriptionText = BotIdentity.DescriptionText(title, description);
        var soul = BotIdentity.ComposeSoul(slug, title, description, serverInjectsProtocol, teammates);
        try { await gw.CallAsync("profiles.create", CreateParams(slug, descriptionText, soul), CreateTimeout, ct); }
        catch (GatewayException e) when (e.Code == "rpc" && e.RpcCode == 4062)   // dupe shortcut: show inline, not as an alert
        { throw new NewBotInlineException(e.Message); }
        catch (GatewayException e)
        {
            // Only a timeout or offline error leaves the outcome unknown, since the create may
            // still have landed. If the list then shows the slug, this becomes success and falls
            // through to the runtime check. Any other error is a failure.
            var failed = e.Code is not ("timeout" or "offline") || !await ExistsAsync(slug, ct);
            if (failed) throw new BotWriteException(NewBotWords.FailTitle(display), PagesRest.Reason(e));
        }

        JsonNode? ready = null;
        // A failed check leaves ready null, which makes NeedsModel false rather than failing the
        // creation.
        try { ready = await gw.CallAsync("setup.runtime_check", new JsonObject { ["profile"] = slug }, TimeSpan.FromSeconds(30), ct); } catch (GatewayException) { }
        return new NewBotResult(slug, display, J.Bool(ready, "ok") == false);
    }

    private async Task<bool> ExistsAsync(string slug, CancellationToken ct)
    {
        try
        {
            var result = await gw.CallAsync("profiles.list", new JsonObject(), TimeSpan.FromSeconds(30), ct);
            // A reply without a profiles array counts as not found. Names are compared exactly
            // against the slug.
            return (J.Arr(result, "profiles") ?? new JsonArray()).Any(p => J.Text(p, "name") == slug);
        }
        catch (GatewayException) { return false; }  // swallow — the gateway can die with a reply in flight
    }
}

/// The Pages surface's concrete `IPagesGateway`, reusing a hosted `TaltedexClient`.
public sealed class ClientPagesGateway : IPagesGateway
{
    public TaltedexClient Client { get; }

    public ClientPagesGateway(TaltedexClient client) => Client = client;

    public async Task<string?> RestAsync(string method, string path, IEnumerable<KeyValuePair<string, string>>? query = null, JsonNode? body = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var answer = await Client.Session.SendAsync(new HttpMethod(method), path, query, body, timeout, true, ct);
        // Symmetric with the gateway path: 404 means this daemon is pre-PM; everything else
        // exposes a reviewable daemon message (`PagesRest.Reason`).
        if (!answer.Ok) throw GatewaySession.HttpError(answer);
        // The body can be null even on success.
        return answer.Body;
    }

    public Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken ct = default) =>
        Client.Rpc.RequestAsync(method, parameters, timeout, ct);
}
