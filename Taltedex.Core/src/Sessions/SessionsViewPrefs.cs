namespace Taltedex.Core.Sessions;

public sealed class SessionsViewPrefs
{
    public SessionSortBy  SortBy            { get; set; }
    public SessionGroupBy GroupBy           { get; set; }
    /// <summary>
    /// Each instance gets its own set, starting with Preview and Time shown.
    /// </summary>
    public HashSet<SessionRowDetail> RowDetail { get; set; } =
        [SessionRowDetail.Preview, SessionRowDetail.Time];
    public HashSet<SessionStatus> StatusFilter  { get; set; } = [];
    public HashSet<string>        ProjectFilter { get; set; } = [];
    public bool ShowArchived     { get; set; } = false;
    public bool BotFaces         { get; set; } = true;
    public bool ProjectChatsInRecent { get; set; } = true;
    /// <summary>
    /// Independent of Pills and GroupBy; nothing here links it to them.
    /// </summary>
    public bool ShowProjects     { get; set; }
    public bool RecentPreview    { get; set; } = false;

    /// Which side the pills row shows. Derived from GroupBy: grouping by
    /// project means Projects, anything else means Bots. Setting Projects
    /// switches GroupBy to Project; setting Bots while grouped by project
    /// falls back to Date.
    public SessionPills Pills
    {
        get => GroupBy == SessionGroupBy.Project ? SessionPills.Projects : SessionPills.Bots;
        set
        {
            if (value == SessionPills.Projects)
                GroupBy = SessionGroupBy.Project;
            else if (GroupBy == SessionGroupBy.Project)
                GroupBy = SessionGroupBy.Date;
            // Pills=Bots with another grouping: untouched
        }
    }

    /// True when the list shows recent rows: either the pipeline reports a
    /// fresh view, or the list is grouped by project without being flat.
    public bool RecentRows
        => SessionListPipeline.IsFresh(this)
        || GroupBy == SessionGroupBy.Project && !SessionListPipeline.IsFlat(this);

    /// The detail chips that actually render. Outside recent rows this is
    /// RowDetail as is; for recent rows Preview follows RecentPreview
    /// instead of RowDetail. RowDetail itself is left unchanged.
    public IReadOnlySet<SessionRowDetail> ShownDetail
    {
        get
        {
            // Outside recent rows the live RowDetail set is returned, so later changes to it show
            // through.
            if (!RecentRows) return RowDetail;
            // For recent rows a fresh set is built on every read, so adding or removing Preview
            // here never reaches RowDetail.
            var shown = new HashSet<SessionRowDetail>(RowDetail);
            // Example: RowDetail {Preview, Time} with RecentPreview false renders {Time}; with it
            // true, {Preview, Time}.
            if (RecentPreview) shown.Add(SessionRowDetail.Preview);
            else shown.Remove(SessionRowDetail.Preview);
            return shown;
        }
    }

    // Property-by-property — the class is not record, so `with` is
    // unavailable. A new member lands here or its picks clone differently.
    public SessionsViewPrefs Copy() => new()
    {
        SortBy              = SortBy,
        GroupBy             = GroupBy,
        RowDetail           = [..RowDetail],
        StatusFilter        = [..StatusFilter],
        ProjectFilter       = [..ProjectFilter],
        ShowArchived        = ShowArchived,
        BotFaces            = BotFaces,
        ProjectChatsInRecent = ProjectChatsInRecent,
        ShowProjects        = ShowProjects,
        RecentPreview       = RecentPreview,
    };
}
