using System.Text.Json.Nodes;
using Taltedex.Core.Net;

namespace Taltedex.Core.Model;

// Roster from the profile list: hidden bots dropped; pinned bots first, then most recent
// activity, then by display name.
public static class Roster
{
    /// <summary>
    /// Throws when there is no profiles array. Entries without a name are skipped silently.
    /// </summary>
    public static IReadOnlyList<Bot> Parse(JsonNode result)
    {
        var arr = J.Arr(result, "profiles")
            ?? throw new GatewayException("not-taltedex", "The gateway's bot list wasn't readable.");
        return [.. arr.Select(Bot.From).OfType<Bot>().Where(b => !b.Hidden)
            .OrderByDescending(b => b.Pinned)
            .ThenByDescending(b => b.LastActive ?? DateTimeOffset.MinValue)
            .ThenBy(b => b.DisplayName, StringComparer.CurrentCultureIgnoreCase)];
    }
}
