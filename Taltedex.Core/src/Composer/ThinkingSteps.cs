namespace Taltedex.Core.Composer;

/// <summary>
/// How hard the model is asked to think: which detents the control shows, which
/// one a drag is following and what each level reads as.
/// </summary>
public static class ThinkingSteps
{
    /// <summary>The id the thinking control is addressed by.</summary>
    public const string Id = "model.panel.thinking";

    public const string AccessibleName = "Thinking";

    /// <summary>
    /// What the strength is, under the control. " · its only level" follows the
    /// line when the list holds one level.
    /// </summary>
    public const string NoThinkingLine = "This model answers without a thinking step";
    public const string OnlyLevelNote = " · its only level";

    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(0.35);

    // Where the knob travels, down the middle of the track.
    public const double From = 14;
    /// <summary>
    /// With KnobSide 24, a width of 200 gives 186, so the knob centre travels from 14 to 186.
    /// </summary>
    public static double To(double width) => width - KnobSide / 2 - 2;

    /// <summary>The levels to list, in the order the agent names them.
    /// "none" — no thinking at all — is a stop only where the model can drop
    /// the thinking step entirely.</summary>
    public static IReadOnlyList<string> Stops(IReadOnlyList<string> reasoningLevels, bool canTurnOff)
    {
        var stops = new List<string>();
        // With no levels there are no stops at all, even where thinking can be turned off, so
        // "none" never stands alone.
        if (reasoningLevels.Count == 0) return stops;
        // "none" always comes first when allowed. An agent-sent "none" is dropped otherwise, and
        // repeated levels are listed once.
        if (canTurnOff) stops.Add("none");
        foreach (var level in reasoningLevels)
            if (level != "none" && !stops.Contains(level)) stops.Add(level);
        return stops;
    }

    /// <summary>The level to draw the control at: the current one where the
    /// detents carry it, else the middle setting, else the first level named,
    /// else nothing.</summary>
    public static string Effort(IReadOnlyList<string> efforts, string current) =>
        efforts.Contains(current)
            ? current
            : efforts.Contains("medium")
                ? "medium"
                : efforts.Count > 0 ? efforts[0] : "";

    /// <summary>Where the knob rests for a level: its own stop, or the first one
    /// where the detents do not carry it.</summary>
    public static int Lit(IReadOnlyList<string> efforts, string effort) =>
        Math.Max(0, IndexOf(efforts, effort));

    /// <summary>A control carrying no level has nothing to show.</summary>
    public static bool ShowsThinking(int efforts) => efforts > 0;

    /// <summary>A single level is not a choice, so a bar in two pieces would be
    /// noise beside the one the model has.</summary>
    public static bool ShowsBar(int efforts) => efforts > 1;

    /// <summary>The picker is resized after every catalog, so one that only
    /// moved the knob must not animate.</summary>
    public static bool HeightChanged(int before, int after) =>
        ShowsThinking(before) != ShowsThinking(after) || ShowsBar(before) != ShowsBar(after);

    /// <summary>
    /// The line a level reads as. A level not known here is described by its
    /// label.
    /// </summary>
    public static string EffortLine(string level) => level switch
    {
        "none" => "Answers straight away",
        "minimal" => "A moment's thought",
        "low" => "Thinks briefly",
        "medium" => "Thinks it through",
        "high" => "Thinks hard",
        "xhigh" => "Thinks very hard",
        "max" => "As hard as it can",
        "ultra" => "Goes all out",

        _ => $"Thinks at {ModelNames.EffortLabel(level)}",
    };

    /// <summary>What a level reads as — its name and a line — or, for no level,
    /// the line saying the model answers without thinking.</summary>
    public static ThinkingValue Value(string level, int efforts)
    {
        // A null level, such as the Level of a track with no stops, reads as the no-thinking line
        // with no name.
        if (level == null) return new ThinkingValue(null, NoThinkingLine);
        // The note is added only when exactly one level exists.
        var line = EffortLine(level) + (efforts == 1 ? OnlyLevelNote : "");
        return new ThinkingValue(ModelNames.EffortLabel(level), line);
    }

    /// <summary>What a drag is worth: a level whose setting already holds sets nothing.</summary>
    public static bool ShouldCommit(string? level, string effort) =>
        level is not null && level != effort;

    // Geometry and mapping, kept separate from the view so they can be tested
    // without a display.
    public const double TrackHeight = 16;
    public const double KnobSide = 24;
    public const double DotSide = 5;
    public const double Height = 32;
    public const double DisabledOpacity = 0.45;

    /// <summary>
    /// For 4 stops, index 2 sits at 2/3. One stop or none sits at 0.
    /// </summary>
    public static double Position(int index, int count) => count <= 1 ? 0 : (double)index / (count - 1);

    /// <summary>
    /// A drag past either end is clamped first. With 4 stops, 0.5 maps to 1.5, which rounds away
    /// from zero to stop 2.
    /// </summary>
    public static int Nearest(double fraction, int count) =>
        count <= 1 ? 0 : (int)Math.Round(Math.Clamp(fraction, 0, 1) * (count - 1), MidpointRounding.AwayFromZero);

    /// <summary>
    /// The divisor is at least 1, so a track narrower than its travel cannot divide by zero or flip
    /// sign. For example, x 100 on width 200 gives 86/172 = 0.5.
    /// </summary>
    public static double Fraction(double x, double width) =>
        Math.Clamp((x - From) / Math.Max(1, To(width) - From), 0, 1);

    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        // The comparison is exact and case-sensitive. The -1 for a missing value becomes stop 0 in
        // Lit.
        for (var i = 0; i < list.Count; i++) if (list[i] == value) return i;
        return -1;
    }
}
