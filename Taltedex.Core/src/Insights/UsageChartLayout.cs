namespace Taltedex.Core.Insights;

/// <summary>
/// Geometry for the daily usage chart. The canvas only has to project this onto pixels.
/// </summary>
public sealed class UsageChartLayout
{
    /// <summary>
    /// Zero slots and a zero slot width, so HitTest returns -1 for every x.
    /// </summary>
    public static readonly UsageChartLayout Empty = new(
        DateTime.MinValue, DateTime.MinValue, 0, 0, 0, 0, 0, [], [], []);

    private readonly Dictionary<int, int> _dayIndexBySlot;

    private UsageChartLayout(
        DateTime firstDay, DateTime lastDay, int totalSlots,
        double plotLeft, double plotWidth, double slotWidth, double barWidth,
        List<Bar> bars, List<Tick> ticks, Dictionary<int, int> dayIndexBySlot)
    {
        FirstDay = firstDay;
        LastDay = lastDay;
        TotalSlots = totalSlots;
        PlotLeft = plotLeft;
        PlotWidth = plotWidth;
        SlotWidth = slotWidth;
        BarWidth = barWidth;
        Bars = bars;
        Ticks = ticks;
        _dayIndexBySlot = dayIndexBySlot;
    }

    public DateTime FirstDay { get; }

    public DateTime LastDay { get; }

    public int TotalSlots { get; }

    public double PlotLeft { get; }

    public double PlotWidth { get; }

    public double SlotWidth { get; }

    public double BarWidth { get; }

    public IReadOnlyList<Bar> Bars { get; }

    public IReadOnlyList<Tick> Ticks { get; }

    /// <summary>
    /// Computes the layout for <paramref name="daily"/> within the horizontal extent
    /// <c>[plotLeft, plotLeft + plotWidth]</c>.
    /// </summary>
    public static UsageChartLayout Compute(IReadOnlyList<UsageReport.Day> daily, double plotLeft, double plotWidth, int desiredTicks)
    {
        if (daily.Count == 0 || plotWidth <= 0 || !double.IsFinite(plotWidth) || !double.IsFinite(plotLeft))
            return Empty;

        int n = daily.Count;
        // Times of day are dropped so entries on one calendar day share a slot; the input need not
        // be sorted, since the span comes from this min/max scan.
        DateTime first = daily[0].Date.Date, last = first;
        for (int i = 1; i < n; i++)
        {
            DateTime d = daily[i].Date.Date;
            if (d < first) first = d;
            if (d > last) last = d;
        }

        // The slots cover the whole inclusive span, gap days included.
        int slots = Math.Max(0, (int)(last - first).TotalDays) + 1;
        // A span from day 0 to day 9 gives 10 slots; over 300 px each slot is 30 px wide.
        double slotW = plotWidth / slots;

        // Bar width is a fraction of the slot, capped so sparse data (one bar a month apart) doesn't
        // produce comically wide bars, and never narrower than one pixel.
        double barW = Math.Min(64, Math.Max(2, plotWidth * 0.55));
        // The cap is never below 2, so Math.Clamp's min of 1 never exceeds its max. For 30 px
        // slots this gives 21 px bars; a single 300 px slot gives 210 px, which the cap cuts to
        // 64.
        barW = Math.Clamp(slotW * 0.7, 1, barW);

        var bars = new List<Bar>(n);
        var dayIndexBySlot = new Dictionary<int, int>(n);
        for (int i = 0; i < n; i++)
        {
            DateTime day = daily[i].Date.Date;
            int dayOffset = Math.Max(0, (int)(day - first).TotalDays);
            double center = plotLeft + (dayOffset + 0.5) * slotW;
            bars.Add(new Bar(
                DayIndex: i,
                Date: day,
                DayOffset: dayOffset,
                X: center - barW / 2,
                CenterX: center,
                Width: barW));
            // If two entries fall on the same day, both get bars at the same place, and the later
            // index wins the slot for hit-testing.
            dayIndexBySlot[dayOffset] = i;
        }

        // X is the left edge of the *slot*, CenterX its center.
        var ticks = new List<Tick>();
        // Zero or negative requests still yield the tick at slot 0.
        int desired = Math.Max(1, desiredTicks);
        // Stride is the ceiling, so there are never more ticks than requested. For 30 slots and 7
        // ticks the stride is 5, giving ticks at slots 0, 5, …, 25.
        int stride = Math.Max(1, (int)Math.Ceiling((double)slots / desired));
        for (int s = 0; s < slots; s += stride)
        {
            double x = plotLeft + s * slotW;
            double centerX = plotLeft + (s + 0.5) * slotW;
            ticks.Add(new Tick(first.AddDays(s), s, X: x, CenterX: centerX));
        }

        return new UsageChartLayout(first, last, slots, plotLeft, plotWidth, slotW, barW, bars, ticks, dayIndexBySlot);
    }

    /// <summary>
    /// Returns the DayIndex hit by pointer position <paramref name="x"/>, or -1 if no day has data in
    /// that slot (e.g. the pointer is over a gap day or outside the plot area). Slot boundaries are
    /// fully covered so every pixel inside the plot resolves to a slot.
    /// </summary>
    public int HitTest(double x)
    {
        if (TotalSlots <= 0 || SlotWidth <= 0 || !double.IsFinite(x)) return -1;
        // The right edge is excluded so x at PlotLeft + PlotWidth cannot floor to slot TotalSlots.
        if (x < PlotLeft || x >= PlotLeft + PlotWidth) return -1;
        int s = (int)Math.Floor((x - PlotLeft) / SlotWidth);
        if (s < 0 || s >= TotalSlots) return -1;
        return _dayIndexBySlot.TryGetValue(s, out int idx) ? idx : -1;
    }

    /// <param name="DayIndex">Index into the daily array.</param>
    /// <param name="Date">The observed day.</param>
    /// <param name="DayOffset">Slot index derived from <see cref="Date"/>.</param>
    /// <param name="X">Left edge of the bar.</param>
    /// <param name="CenterX">Horizontal center of the bar.</param>
    /// <param name="Width">Bar width in pixels.</param>
    public readonly record struct Bar(
        int DayIndex,
        DateTime Date,
        int DayOffset,
        double X,
        double CenterX,
        double Width);

    /// <param name="Date">The day this mark labels.</param>
    /// <param name="DayOffset">Slot index derived from <see cref="Date"/>.</param>
    /// <param name="X">Left edge of the day's slot.</param>
    /// <param name="CenterX">Horizontal center of the slot.</param>
    public readonly record struct Tick(
        DateTime Date,
        int DayOffset,
        double X,
        double CenterX);
}
