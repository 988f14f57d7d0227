using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>Every account's quota as one terminal reported it. <see cref="Windows"/>
/// is the single-account answer and stays the field that carries it; Accounts is what
/// older terminals never send, so it is optional rather than empty.</summary>
public sealed record ProviderUsage(
    IReadOnlyList<UsageWindow> Windows, IReadOnlyList<UsageAccount>? Accounts)
{
    public static ProviderUsage? Parse(JsonNode? json)
    {
        // Anything other than a JSON object yields no usage at all.
        if (json is not JsonObject) return null;
        IReadOnlyList<UsageWindow> windows =
            [.. (J.Arr(json, "windows") ?? []).Select(UsageWindow.Parse).OfType<UsageWindow>()];

        // This stays null when no accounts array is read, so an older terminal stays
        // distinguishable from one reporting zero accounts.
        IReadOnlyList<UsageAccount>? accounts = null;
        if (J.Arr(json, "accounts") is { } array)
        {
            // Unparseable entries are skipped. An array holding only bad entries gives an empty
            // list, not null.
            IReadOnlyList<UsageAccount> parsed =
                [.. array.Select(UsageAccount.Parse).OfType<UsageAccount>()];
            accounts = parsed;
        }
        return new ProviderUsage(windows, accounts);
    }
}
