using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taltedex.Core.Insights;

namespace Taltedex.Core.Shell;

/// <summary>
/// Checks each way the Star Map's first opening can go: the graph
/// arriving, the gateway failing, the graph being empty, a persona too old to
/// serve the graph, and a bare answer that must read like the missing route.
/// </summary>
public static class StarMapFirstOpenWalkProof
{
    public const string Walk = "star-map-first-open";

    /// <summary>The graph arrives with this many skills, memory and categories, so the form is seeded rather than empty.</summary>
    public const int SeedSkills = 60;
    public const int SeedMemory = 40;
    public const int SeedCategories = 12;
    /// <summary>
    /// Every skill and every memory item is a star: 60 skills plus 40 memory gives 100.
    /// </summary>
    public const int SeedStars = 100;

    /// <summary>Named constants, not literals: these words are what the checks read, and a slipped capital must fail loudly.</summary>
    public const string ErrorTitle = "Couldn’t Load Star Map";
    public const string EmptyTitle = "Nothing Learned Yet";
    public const string FailDetail = "Failed to build learning graph";

    public const string MapId = "starmap.canvas";
    public const string ListId = "starmap.list";
    public const string ErrorId = "starmap.error";
    public const string EmptyId = "starmap.empty";
    public const string UnavailableId = "starmap.unavailable";
    public const string FilterMissId = "starmap.filter-miss";
    public const string LoadingId = "more.page.loading";

    /// <summary>Exactly what the gateway subtitle reads once its graph arrives.</summary>
    public static string SeedSubtitle => StarMapRules.Subtitle(SeedSkills, SeedCategories);

    public enum Control { Seeded, Error, Empty, Unsupported, Bare }

    /// <summary>
    /// Distinct demands a Seen for every entry here, and a Control left out of this list is never
    /// required.
    /// </summary>
    public static readonly Control[] Order =
    {
        Control.Seeded, Control.Error, Control.Empty, Control.Unsupported, Control.Bare,
    };

    public static readonly string[] StateIds = { ErrorId, EmptyId, UnavailableId, FilterMissId, LoadingId, MapId, ListId };

    /// <summary>
    /// Gives the lower-case member name used in messages, for example "unsupported".
    /// </summary>
    public static string Name(Control c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// The stand-in's `/learning/star-map` graph for each opening: a 500 for
    /// Error, a 404 for Unsupported, no nodes for Empty and a bare answer for Bare.
    /// </summary>
    public static JsonObject Knobs(Control c) => new()
    {
        ["nodes"] = c == Control.Empty ? 0 : SeedSkills,
        ["edges"] = null,
        ["memory"] = SeedMemory,
        ["delay"] = 0,
        ["fail"] = c == Control.Error
            ? new JsonObject { ["status"] = 500, ["count"] = 1, ["detail"] = FailDetail }
            : (c == Control.Unsupported
                ? new JsonObject { ["status"] = 404, ["count"] = 1, ["detail"] = "Not Found" }
                : (JsonNode?)null),
        ["bare"] = c == Control.Bare,
    };

    /// <summary>How many times the stand-in said the Star Map's document was read.</summary>
    public static int Served(JsonNode? state) =>
        state?["learning"]?["served"]?["graph"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : -1;

    /// <summary>What one first opening must leave the screen showing. Null means it did.</summary>
    public static string? Check(Control c, Seen s, int servedBefore, int servedAfter)
    {
        // Only an exact match with one whole state text counts; a title inside a longer line does
        // not.
        bool Says(string text) => s.StateTexts.Any(t => t == text);
        string Texts() => string.Join(" | ", s.StateTexts);

        if (servedBefore < 0 || servedAfter < 0)
            return "the stand-in doesn't report its graph reads";

        // The first opening must stand alone: no retry may have been made.
        if (s.Retries != 0)
            return $"the page was retried {s.Retries} times; the first opening must stand alone";

        // One open must read the graph once.
        if (s.PageReads != 1)
            return $"the page read the graph {s.PageReads} times on its first opening";
        if (servedAfter - servedBefore != 1)
            return $"the stand-in answered {servedAfter - servedBefore} graph reads for one opening";

        // Every opening here is expected on the default bot, and any other profile fails before
        // the state is judged.
        if (s.Profile != "default")
            return "the first opening read bot " + s.Profile + ", not the default bot";

        switch (c)
        {
            case Control.Seeded:
                if (s.Phase != "loaded") return "the seeded graph left the page " + s.Phase;
                // A loaded graph may land on either view, so both are accepted.
                if (s.StateId != MapId && s.StateId != ListId) return "the seeded graph shows " + (s.StateId ?? "nothing") + ", not the Map or the List";
                if (s.Subtitle != SeedSubtitle) return $"the count line reads \"{s.Subtitle}\", not \"{SeedSubtitle}\"";
                if (s.Skills != SeedSkills) return $"{s.Skills} skills on show, not {SeedSkills}";
                if (s.Cards != SeedMemory) return $"{s.Cards} memory cards, not {SeedMemory}";
                if (s.Stars != SeedStars) return $"the layout has {s.Stars} stars, not {SeedStars}";
                if (s.Edges <= 0) return "the layout has no links";
                // Drawn counts are checked only when the Map is showing, not for the List.
                if (s.StateId == MapId && s.DrawnStars <= 0) return "the Map drew no stars";
                if (s.StateId == MapId && s.DrawnEdges <= 0) return "the Map drew no links";
                return null;

            case Control.Error:
                if (s.Phase != "failed") return "a 500 left the page " + s.Phase;
                if (s.StateId != ErrorId) return "a 500 shows " + (s.StateId ?? "nothing") + ", not the error state";
                if (!Says(ErrorTitle)) return $"the error state reads \"{Texts()}\", without \"{ErrorTitle}\"";
                if (!Says(FailDetail)) return "the error state reads \"" + Texts() + "\", without the gateway's reason";
                if (!s.RetryShown) return "the error state has no Try Again";
                if (s.Subtitle != null) return "a count line shows over the error";
                return null;

            case Control.Empty:
                if (s.Phase != "loaded") return "an empty graph left the page " + s.Phase;
                if (s.StateId != EmptyId) return "an empty graph shows " + (s.StateId ?? "nothing") + ", not Nothing Learned Yet";
                if (!Says(EmptyTitle)) return "the empty state reads \"" + Texts() + "\"";
                // Try Again belongs only to failures; an empty graph is an answer, not an error.
                if (s.RetryShown) return "the empty state offers Try Again";
                if (s.Subtitle != null) return "a count line shows over the empty state";
                return null;

            // Unsupported and Bare both land here and must show the same unavailable state.
            default:
                if (s.Phase != "failed") return Name(c) + " left the page " + s.Phase;
                if (s.StateId != UnavailableId) return Name(c) + " shows " + (s.StateId ?? "nothing") + ", not Not Available on This Taltedex";
                if (!Says("Not Available on This Taltedex")) return "the unavailable state reads \"" + Texts() + "\"";
                // "Star Map" is the title the rows configuration gave the page; Shell holds no words of its own.
                if (!Says(InsightsWire.NotAvailableBody("Star Map"))) return "the unavailable state's line reads \"" + Texts() + "\"";
                if (s.RetryShown) return "the unavailable state offers Try Again";
                if (s.PickerShown) return "the Bot picker shows over Not Available on This Taltedex";
                if (s.Subtitle != null) return "a count line shows over the unavailable state";
                return null;
        }
    }

    /// <summary>What should be seen across the openings: four different screens, the empty and unavailable states sharing no words, and Bare reading like Unsupported. Null means they do.</summary>
    public static string? Distinct(IReadOnlyDictionary<Control, Seen> seen)
    {
        // Every opening must be present before the indexers below, which would throw on a missing
        // key.
        foreach (var c in Order)
            if (!seen.ContainsKey(c))
                return "no " + Name(c) + " opening was seen";

        var error = seen[Control.Error];
        var empty = seen[Control.Empty];
        var unsupported = seen[Control.Unsupported];

        // Distinct treats null as one value, so two openings showing no state collapse together
        // and fail the count of four.
        if (new[] { error.StateId, empty.StateId, unsupported.StateId, seen[Control.Seeded].StateId }.Distinct().Count() != 4)
            return "the seeded, error, empty and unavailable openings don't each show their own state";
        // Only the two titles are cross-checked here; other shared lines are allowed.
        if (unsupported.StateTexts.Contains(EmptyTitle) || empty.StateTexts.Contains("Not Available on This Taltedex"))
            return "the empty and unavailable states share words";
        // Only the state id is compared; Check has already held Bare's texts to the unavailable
        // words.
        if (seen[Control.Bare].StateId != unsupported.StateId)
            return "`{}` and a missing route don't read the same";
        return null;
    }

    public sealed record Seen(
        string Phase, string? StateId, IReadOnlyList<string> StateTexts, bool RetryShown, bool PickerShown,
        string? Subtitle, int Skills, int Cards, int Stars, int Edges, int DrawnStars, int DrawnEdges,
        int PageReads, int Retries, string Profile);
}
