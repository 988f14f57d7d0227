namespace Taltedex.Core.Jobs;

/// <summary>
/// How one job row is laid out at the reader's text size: the line counts, where the edge goes, the
/// owner's face and the padding; then the subtitle's styled runs and the row's spoken name. Past
/// <see cref="LargeScale"/> the row stacks: the edge joins the subtitle and the lines may wrap.
/// </summary>
public static class JobRowLayout
{
    /// <summary>The combined text and UI scale from which a row reads as large.</summary>
    public const double LargeScale = 1.3;

    public static JobRowFit Fit(double textScale, double uiScale, bool desktopLook, string? owner, RowEdge? edge)
    {
        var scale = Math.Max(1, textScale) * (uiScale > 0 ? uiScale : 1);
        var large = scale >= LargeScale;
        // The desktop look is the denser one: a smaller face and tighter padding.
        var face = (desktopLook ? 24 : 28) * Math.Min(scale, 1.6);
        var pad = (desktopLook ? 6 : 8) * Math.Min(scale, 1.6);
        return new JobRowFit(large,
            TitleLines: large ? 3 : 2,
            SubtitleLines: large ? 3 : 1,
            EdgeAtTrailing: !large && edge != null,
            ShowsFace: !string.IsNullOrEmpty(owner),
            FaceSize: Math.Round(face),
            FaceTop: Math.Round(2 * scale),
            PadTop: pad, PadLeading: 10, PadBottom: pad, PadTrailing: 12,
            MinHeight: Math.Round((desktopLook ? 44 : 52) * scale));
    }

    /// <summary>The tone an edge is drawn in: late is orange, a live count is the tint.</summary>
    public static JobRowTone EdgeTone(RowEdge edge) => edge.Tone switch
    {
        Jobs.EdgeTone.Late => JobRowTone.Orange,
        Jobs.EdgeTone.Running => JobRowTone.Tint,
        _ => JobRowTone.Label2,
    };

    /// <summary>The lead's words in its own tone, then the schedule; a large row carries the edge
    /// at the end, since it has no trailing column.</summary>
    public static List<JobRowRun> Subtitle(RowLead lead, string schedule, RowEdge? edge, bool large)
    {
        var runs = new List<JobRowRun>();
        var words = JobWords.LeadWords(lead);
        if (words.Length > 0)
        {
            var tone = lead switch
            {
                RowLead.Running => JobRowTone.Tint,
                RowLead.Failed => JobRowTone.Red,
                RowLead.Overdue => JobRowTone.Orange,
                _ => JobRowTone.Label2,
            };
            runs.Add(new JobRowRun(words, tone, Semibold: true));
        }
        if (schedule.Length > 0) runs.Add(new JobRowRun(schedule, JobRowTone.Label2));
        if (large && edge != null)
            runs.Add(new JobRowRun((runs.Count > 0 ? "\u00A0· " : "") + edge.Text, EdgeTone(edge)));
        return runs;
    }

    /// <summary>"Title, Last run failed, Daily at 9:00, 2h late": the parts a reader would see,
    /// the edge in its spoken form.</summary>
    public static string AccessibleName(string title, RowLead lead, string schedule, RowEdge? edge)
    {
        var parts = new[] { title, JobWords.LeadWords(lead).TrimEnd(' ', '·'), schedule, edge?.Spoken ?? "" };
        return string.Join(", ", parts.Where(p => p.Length > 0));
    }
}
