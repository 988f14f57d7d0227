namespace Taltedex.Core.Insights;

/// <summary>Small display words for Taltedex updates.</summary>
public static class TaltedexUpdateWords
{
    /// <summary>The names as a spoken list — "A", then "A and B", then "A, B and C".</summary>
    public static string List(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    /// <summary>A pre-update estimate, never a second count. Rounds up to a whole minute: "under a minute",
    /// "4 min", then "1 hr 10 min".</summary>
    public static string Minutes(double seconds)
    {
        // Ceiling rounds up: 61 s gives "2 min", 4200 s gives "1 hr 10 min", and zero or less
        // gives "under a minute".
        int total = (int)Math.Ceiling(seconds / 60);
        if (total < 1) return "under a minute";
        if (total < 60) return $"{total} min";
        int hours = total / 60, mins = total % 60;
        return mins == 0 ? $"{hours} hr" : $"{hours} hr {mins} min";
    }

    /// <summary>The "from → to" measurement for the status pill, normalized; null when there’s nothing to say.</summary>
    public static string? Versions(string? from, string? to)
    {
        string? a = from is null ? null : TaltedexUpdateEnd.Normalized(from);
        string? b = to is null ? null : TaltedexUpdateEnd.Normalized(to);
        // Equal versions show once, without an arrow.
        if (a is not null && b is not null && a != b) return $"{a} → {b}";
        if (a is not null) return a;
        // With only a target, this gives "→ 0.13.0". With neither, the pill says nothing.
        return b is null ? null : $"→ {b}";
    }

    /// <summary>The pill’s elapsed clock — m:ss under an hour, h:mm:ss past it.</summary>
    public static string Elapsed(int seconds)
    {
        // Negative input shows as 0:00. 125 s gives "2:05" and 3725 s gives "1:02:05".
        seconds = Math.Max(0, seconds);
        return seconds < 3600
            ? $"{seconds / 60}:{seconds % 60:00}"
            : $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}";
    }
}
