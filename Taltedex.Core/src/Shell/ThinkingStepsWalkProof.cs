namespace Taltedex.Core.Shell;

/// The Thinking picker's walk on the real Windows build, graded per shot in these words. What it
/// owes is the drawing: one step bar for the stops, named "Thinking", whose range and value match
/// the stops and the lit one, and whose spoken value matches the note shown beside it, with the
/// note's first " · " read as ", ".
public static class ThinkingStepsWalkProof
{
    /// The answer the checker reads from the inspector's read: null when the surface is the Mac's
    /// or the absence is the card's doing.
    public static string Read(
        bool comboHeadedThinking,
        bool barShown,
        string barName,
        string barValue,
        string shownText,
        int stops,
        int lit,
        double maximum,
        double value)
    {
        // Only the first failing check is reported, so the order below decides which fault a shot
        // shows.
        if (comboHeadedThinking)
        {
            return "the foot still draws Thinking as a drop-down";
        }

        // A bar is owed exactly when there are two or more stops. With one stop and a bar the
        // result is "a step bar with 1 stop(s)". With 0 or 1 stop and no bar, the shot is clean.
        if (barShown != stops > 1)
        {
            return stops > 1 ? $"no step bar for {stops} stops" : $"a step bar with {stops} stop(s)";
        }

        if (!barShown)
        {
            return null;
        }

        if (barName != "Thinking")
        {
            return "the bar is named “" + barName + "”";
        }

        // The range runs from 0 to stops − 1, so 4 stops need a maximum of 3. The lit stop is
        // therefore zero-based.
        if (maximum != stops - 1)
        {
            return $"the bar's range ends at {maximum}, not {stops - 1}";
        }

        if (value != lit)
        {
            return $"the bar's value is {value}, the lit stop {lit}";
        }

        // Only the first " · " becomes ", ", so "High · slow · deep" reads "High, slow · deep". A
        // null shownText stays null, which matches only a null barValue.
        int dot = shownText == null ? -1 : shownText.IndexOf(" · ", StringComparison.Ordinal);
        string shownWhole = dot < 0 ? shownText : shownText.Substring(0, dot) + ", " + shownText.Substring(dot + 3);
        if (barValue != shownWhole)
        {
            return $"the bar says “{barValue}” beside “{shownText}”";
        }

        return null;
    }
}
