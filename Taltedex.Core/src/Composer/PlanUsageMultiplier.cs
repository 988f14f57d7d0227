/*
 * Decides which usage chip, if any, a model gets from a provider whose plan kind is usage_window.
 * It also formats multipliers as short text, sorts them into tone bands, and names the basis model
 * that 1× refers to. Chip is the central check. Basis, BasisLine and Tooltip produce text only
 * when Chip yields a numeric multiplier.
 */
namespace Taltedex.Core.Composer;

using System.Globalization;
using Taltedex.Core.Models;

/// <summary>The usage chip shown beside a model on a usage-window plan.</summary>
public abstract record UsageMultiplierChip
{
    /// <summary>
    /// Any subtype other than Free and Multiplier gets an empty label.
    /// </summary>
    public string Label => this switch
    {
        Free => "Free",
        Multiplier multiplier => PlanUsageMultiplier.Format(multiplier.Value),
        _ => "",
    };

    public sealed record Free : UsageMultiplierChip;

    public sealed record Multiplier(double Value) : UsageMultiplierChip;
}

/// <summary>The model a plan's multipliers are measured against.</summary>
public sealed record UsageBasis(string Id, string Name);

public static class PlanUsageMultiplier
{
    public const double MaxMultiplier = 100000;
    public const double MidToneFrom = 15;
    public const double HighToneFrom = 50;

    public static bool IsWindowPlan(ModelProviderRow? row) => row?.Plan?.Kind == "usage_window";

    public static bool IsPlanFree(ModelProviderRow? row, string model) =>
        row is not null && IsWindowPlan(row)
        && (model.EndsWith(":free", StringComparison.Ordinal) || row.UsageFreeModels.Contains(model));

    public static UsageMultiplierChip? Chip(ModelProviderRow? row, string model)
    {
        if (row is null || !IsWindowPlan(row)) return null;
        // Models included in the subscription get no chip at all, even when they are also free.
        // This check therefore comes before the free test.
        if (row.Plan?.SubscriptionModelIds?.Contains(model) == true) return null;
        if (IsPlanFree(row, model)) return new UsageMultiplierChip.Free();
        // Multipliers that are not finite, not positive, or above MaxMultiplier count as unknown
        // and give no chip.
        if (row.UsageMultipliers.TryGetValue(model, out var multiplier)
            && double.IsFinite(multiplier) && multiplier > 0 && multiplier <= MaxMultiplier)
            return new UsageMultiplierChip.Multiplier(multiplier);
        return null;
    }

    public static string Format(double value)
    {
        // Example: 3.0 gives "3×", 2.34 gives "2.3×" and 0.05 gives "<0.1×". 2.96 is not whole,
        // but it rounds to 3.0 in tenths, so the second whole-number test shows it as "3×" rather
        // than "3.0×".
        if (value < 0.1) return "<0.1×";
        var whole = Math.Round(value, MidpointRounding.AwayFromZero);
        if (Math.Abs(value - whole) < 1e-9) return $"{(long)whole}×";
        var tenths = Math.Round(value * 10, MidpointRounding.AwayFromZero) / 10;
        var tenthsWhole = Math.Round(tenths, MidpointRounding.AwayFromZero);
        if (Math.Abs(tenths - tenthsWhole) < 1e-9) return $"{(long)tenthsWhole}×";
        return tenths.ToString("0.0", CultureInfo.InvariantCulture) + "×";
    }

    /// <summary>
    /// Example: 15 and 49.9 are Mid, 50 is High and 14.9 is Low.
    /// </summary>
    public static UsageMultiplierTone Tone(double value) =>
        value >= HighToneFrom ? UsageMultiplierTone.High
        : value >= MidToneFrom ? UsageMultiplierTone.Mid
        : UsageMultiplierTone.Low;

    public static UsageBasis? ProviderBasis(ModelProviderRow? row)
    {
        if (row is null || !IsWindowPlan(row) || string.IsNullOrWhiteSpace(row.UsageBasis)) return null;
        // The display name is trimmed and falls back to the id when blank. The id itself is kept
        // as given.
        var name = string.IsNullOrWhiteSpace(row.UsageBasisName) ? row.UsageBasis : row.UsageBasisName.Trim();
        return new UsageBasis(row.UsageBasis, name);
    }

    /// <summary>The provider's basis, but only when one of <paramref name="models"/> shows a
    /// multiplier chip.</summary>
    public static UsageBasis? Basis(ModelProviderRow? row, IEnumerable<string> models)
    {
        var basis = ProviderBasis(row);
        if (basis is null) return null;
        return models.Any(m => Chip(row, m) is UsageMultiplierChip.Multiplier) ? basis : null;
    }

    public static string? BasisLine(ModelProviderRow? row, IEnumerable<string> models)
    {
        var basis = Basis(row, models);
        return basis is null ? null : "1× = " + basis.Name + " price";
    }

    public static string? Tooltip(UsageMultiplierChip? chip, string? basisName)
    {
        if (chip is not UsageMultiplierChip.Multiplier multiplier || string.IsNullOrWhiteSpace(basisName)) return null;
        if (multiplier.Value < 0.1)
            return "Uses less of your plan's usage per request than " + basisName + ".";
        // The × is stripped from the formatted value and added back inside the sentence, so 2.34
        // reads as "about 2.3× as much".
        var factor = Format(multiplier.Value).Replace("×", "", StringComparison.Ordinal);
        return $"Uses about {factor}× as much of your plan's usage per request as {basisName}.";
    }
}
