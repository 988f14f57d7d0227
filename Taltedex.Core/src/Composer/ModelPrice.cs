using System.Globalization;
using System.Text.Json.Nodes;

namespace Taltedex.Core.Composer;

/// <summary>Per-million token prices for one model (display strings like "$3.00"; "free" = no charge;
/// "" = unknown). Cache is cache-read; null when the model has no cached input price.</summary>
public sealed record ModelPrice(string Input, string Output, string? Cache = null, bool Free = false)
{
    public static ModelPrice? Parse(JsonNode? json)
    {
        if (json is not JsonObject)
        {
            return null;
        }

        // An empty cache string counts as no cache price.
        var cache = J.Str(json, "cache");
        return new ModelPrice(
            J.Str(json, "input") ?? "",
            J.Str(json, "output") ?? "",
            cache is { Length: > 0 } ? cache : null,
            J.Bool(json, "free") ?? false);
    }

    /// <summary>Turn per-million USD rates into display strings (absent -> ""). Free when input is 0 and
    /// output is 0 or absent.</summary>
    public static ModelPrice FromPerMillion(double? input, double? output, double? cacheRead) =>
        new(
            input is { } i ? Format(i) : "",
            output is { } o ? Format(o) : "",
            cacheRead is > 0 ? Format(cacheRead.Value) : null,
            input == 0 && (output ?? 0) == 0);

    /// <summary>One perMillion value as a display string: two decimals from 0.01 up, otherwise enough decimals
    /// to show the leading digits with trailing zeros trimmed (0.3 -> "$0.30", 0.005 -> "$0.005").</summary>
    public static string Format(double perMillion)
    {
        // Zero, negative, NaN and infinite rates all display as "free".
        if (!double.IsFinite(perMillion) || perMillion <= 0)
        {
            return "free";
        }

        if (perMillion >= 0.01)
        {
            return "$" + perMillion.ToString("F2", CultureInfo.InvariantCulture);
        }

        // Start at three decimals and add one until the value no longer rounds to zero, up to 12.
        // For 0.0000123, scaling by 10^5 gives 1.23, so decimals is 5.
        var decimals = 3;
        while (decimals < 12 && Math.Round(perMillion * Math.Pow(10, decimals)) == 0)
        {
            decimals++;
        }

        // One digit past the first significant place is kept, then trailing zeros are trimmed. For
        // 0.0000123, F6 gives "0.000012", and for 0.005, F4 "0.0050" becomes "0.005".
        var text = perMillion.ToString("F" + Math.Min(decimals + 1, 12), CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
        return "$" + text;
    }

    /// <summary>Has pricing to show.</summary>
    public bool Known => Free || Input.Length > 0 || Output.Length > 0;

    /// <summary>One-line charge summary: "$x in · $y out", plus "cached" when a cache price is known.</summary>
    public string Line
    {
        get
        {
            // Free overrides any individual prices.
            if (Free)
            {
                return "Free";
            }

            var parts = new List<string>();
            if (Input.Length > 0)
            {
                // A rate that formatted as "free" is shown capitalised.
                parts.Add((Input == "free" ? "Free" : Input) + " in");
            }

            if (Output.Length > 0)
            {
                parts.Add((Output == "free" ? "Free" : Output) + " out");
            }

            if (Cache is not null)
            {
                parts.Add(Cache + " cached");
            }

            return string.Join(" · ", parts);
        }
    }
}
