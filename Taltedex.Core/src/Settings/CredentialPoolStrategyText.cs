/*
 * Converts a credential pool strategy between its enum case, the word the gateway stores, and the
 * picker's label and explanation. WireName and Parse form a round trip for every case. WireName,
 * Title and Parse fall back to FillFirst for unknown values, while Detail gives an empty sentence
 * for them.
 */
namespace Taltedex.Core.Settings;

public static class CredentialPoolStrategyText
{
    /// <summary>The value the gateway stores and accepts.</summary>
    public static string WireName(this CredentialPoolStrategy s) => s switch
    {
        CredentialPoolStrategy.FillFirst => "fill_first",
        CredentialPoolStrategy.RoundRobin => "round_robin",
        CredentialPoolStrategy.LeastUsed => "least_used",
        CredentialPoolStrategy.Random => "random",
        _ => "fill_first",
    };

    /// <summary>
    /// PickerOptions is built from these labels, so changing a label here also changes the picker's
    /// text.
    /// </summary>
    public static string Title(this CredentialPoolStrategy s) => s switch
    {
        CredentialPoolStrategy.FillFirst => "Use one until it runs out",
        CredentialPoolStrategy.RoundRobin => "Alternate evenly",
        CredentialPoolStrategy.LeastUsed => "Least used first",
        CredentialPoolStrategy.Random => "Random",
        _ => "Use one until it runs out",
    };

    /// <summary>One plain sentence under the picker about what the selected option actually does, so the person does not have to work it out from the name.</summary>
    public static string Detail(this CredentialPoolStrategy s) => s switch
    {
        CredentialPoolStrategy.FillFirst => "Recommended. Stays on one account until it hits a limit, then jumps to the next automatically. Keeps prompt caching warm.",
        CredentialPoolStrategy.RoundRobin => "Cycles through your accounts in order on each request.",
        CredentialPoolStrategy.LeastUsed => "Always picks the healthy account with the fewest requests so far.",
        CredentialPoolStrategy.Random => "Spreads requests randomly across your healthy accounts.",
        _ => "",
    };

    /// <summary>
    /// The input is trimmed and lowercased first, so " Round_Robin " parses as RoundRobin. Null,
    /// empty or unknown text gives FillFirst, so once parsed, a stored "fill_first" cannot be told
    /// apart from a missing value.
    /// </summary>
    public static CredentialPoolStrategy Parse(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "fill_first" => CredentialPoolStrategy.FillFirst,
        "round_robin" => CredentialPoolStrategy.RoundRobin,
        "least_used" => CredentialPoolStrategy.LeastUsed,
        "random" => CredentialPoolStrategy.Random,
        _ => CredentialPoolStrategy.FillFirst,
    };

    /// <summary>Selection order for the picker.</summary>
    public static readonly IReadOnlyList<(string Title, CredentialPoolStrategy Value)> PickerOptions = new[]
    {
        (Title(CredentialPoolStrategy.FillFirst), CredentialPoolStrategy.FillFirst),
        (Title(CredentialPoolStrategy.RoundRobin), CredentialPoolStrategy.RoundRobin),
        (Title(CredentialPoolStrategy.LeastUsed), CredentialPoolStrategy.LeastUsed),
        (Title(CredentialPoolStrategy.Random), CredentialPoolStrategy.Random),
    };
}
