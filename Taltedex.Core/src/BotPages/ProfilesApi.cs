using System.Text.Json.Nodes;

namespace Taltedex.Core.BotPages;

/// <summary>
/// The gateway's profile endpoints for bots: the list, a bot's instructions,
/// renaming and deleting.
/// </summary>
public sealed class ProfilesApi
{
    private readonly IPagesGateway gateway;

    public ProfilesApi(IPagesGateway gw)
        => gateway = gw;

    /// The route of one profile, its name escaped as a path segment.
    public static string PathFor(string name)
        => "/api/profiles/" + PagesRest.Segment(name);

    /// <summary>
    /// Either answer shape goes on to ProfileRow.Rows; anything else is refused before any row is
    /// read.
    /// </summary>
    public async Task<IReadOnlyList<ProfileRow>> ListAsync(CancellationToken ct = default)
    {
        var node = await PagesRest.JsonAsync(gateway, "GET", "/api/profiles", null, null, null, ct);
        // `profiles` is what the gateway says today; it used to answer a bare
        // array, which nothing implements any more but costs nothing to take.
        if (J.Arr(node, "profiles") is null && node is not JsonArray)
            throw PagesRest.UnreadableAnswer(node);
        return ProfileRow.Rows(node);
    }

    public async Task<SoulDocument> SoulAsync(string name, CancellationToken ct = default)
    {
        var node = await PagesRest.JsonAsync(gateway, "GET", PathFor(name) + "/soul", null, null, null, ct);
        // An array or scalar answer is refused here rather than handed to SoulDocument.From.
        if (node is not JsonObject)
            throw new PagesMessageException("The gateway’s answer couldn’t be read.");
        return SoulDocument.From(node);
    }

    /// The gateway's answer to the save is not read here.
    public Task SaveSoulAsync(string name, string content, CancellationToken ct = default)
        => gateway.RestAsync("PUT", PathFor(name) + "/soul", null,
                         new JsonObject { ["content"] = content }, TimeSpan.FromSeconds(120), ct);

    public async Task<ProfileRenamed> RenameAsync(string name, string newName, CancellationToken ct = default)
    {
        var node = await PagesRest.JsonAsync(gateway, "PATCH", PathFor(name), null,
                       new JsonObject { ["new_name"] = newName }, TimeSpan.FromSeconds(60), ct);
        // The gateway names it, which is the only place a rename decides where
        // it went; an old one answers `{}` and the typed name is where it went.
        var named = J.Str(node, "name")?.Trim() ?? "";
        return new ProfileRenamed(named.Length == 0 ? newName : named, J.Str(node, "path"));
    }

    public async Task DeleteAsync(string name, string display, CancellationToken ct = default)
    {
        // Exact, case-sensitive match, checked before any request so no DELETE is sent for it.
        if (name == "default")
            // The row has no action for it, but a mapping is still to refuse.
            throw new BotWriteException(BotDelete.FailTitle(display), "The default profile cannot be deleted.");
        // The 404 filter has to stay ahead of the general `http` one, or deleting an
        // already-deleted bot would surface as a failure.
        try
        {
            await gateway.RestAsync("DELETE", PathFor(name), null, null, null, ct);
        }
        catch (Net.GatewayException e) when (e.Code == "http" && e.Status == 404)
        {
            // Already gone, which is what the user asked for.
        }
        catch (Net.GatewayException e) when (e.Code == "http")
        {
            throw new BotWriteException(BotDelete.FailTitle(display),
                BotDelete.RestReason(e.Status, e.Body));
        }
        catch (Exception e) when (e is not BotWriteException)
        {
            throw new BotWriteException(BotDelete.FailTitle(display), PagesRest.Reason(e));
        }
    }
}


/// <summary>
/// A write that refused, with the sentence aimed at this machine: the title
/// already names the bot, so a server that itself answers in the same words
/// ('profile "working" is running in dev') doesn't say it twice.
/// </summary>
public sealed class BotWriteException : Exception
{
    /// <summary>
    /// The reason becomes Message, so callers show Title and Message separately.
    /// </summary>
    public BotWriteException(string title, string reason) : base(reason) => Title = title;

    /// <summary>Detail is the technical wording behind the reason, such as the gateway's own
    /// message, kept apart from the sentence shown.</summary>
    public BotWriteException(string title, string reason, string? detail) : base(reason)
    {
        Title = title;
        Detail = detail;
    }

    public string Title { get; }

    /// <summary>The sentence shown under the title.</summary>
    public string Reason => Message;

    public string? Detail { get; }

    /// <summary>The sentence to show for any failed write: a refusal keeps its own reason, and
    /// anything else is worded as the bot pages word it.</summary>
    public static string ReasonOf(Exception e) =>
        e is BotWriteException b ? b.Reason : PagesRest.Reason(e);
}
