namespace SyneVan;

/// <summary>
/// The watch chart's table: one row per hour of the schedule, one column per crew member on it.
/// WatchChartDrawable paints it; the live chart (WatchChartPage) and the pattern preview both
/// build it here.
/// </summary>
public static class WatchChart
{
    /// <summary>One hour of the chart.</summary>
    public class ChartRow
    {
        public DateTime HourStart { get; set; }
        /// <summary>Left false here; the page shading the chart sets it from its night hours.</summary>
        public bool IsNight { get; set; }
        public string TimeLabel { get; set; } = "";
        /// <summary>What happens in this hour: the race start, events, weather.</summary>
        public string Event { get; set; } = "";
        /// <summary>One flag per chart column, in column order.</summary>
        public List<bool> CrewOnWatch { get; set; } = new();
        public List<bool> CrewStandby { get; set; } = new();
        public int OnWatchCount { get; set; }
    }

    /// <summary>
    /// The chart's columns: everyone on watch or standby somewhere in the schedule, in the
    /// given crew's order first (then anyone in the shifts the list lacks), laid out as a
    /// staircase by when each comes on (ChartStaircase).
    /// </summary>
    public static List<CrewMember> ColumnCrew(List<WatchShift> shifts, IEnumerable<CrewMember> crew)
    {
        var inShifts = new HashSet<Guid>(shifts.SelectMany(s => OnIds(s).Concat(StandbyIds(s))));
        var cols = crew.Where(c => inShifts.Contains(c.Id)).GroupBy(c => c.Id).Select(g => g.First()).ToList();
        foreach (var c in shifts.SelectMany(s => s.AssignedCrew.Concat(s.StandbyCrew)))
            if (!cols.Any(x => x.Id == c.Id)) cols.Add(c);

        var onByHour = Hours(shifts).Select(h => ShiftAt(shifts, h) is { } s ? new HashSet<Guid>(OnIds(s)) : new HashSet<Guid>()).ToList();
        var masks = cols.Select(c => onByHour.Select(on => on.Contains(c.Id)).ToArray()).ToList();
        return ChartStaircase.Order(masks).Select(i => cols[i]).ToList();
    }

    /// <summary>Race crew who are on no shift at all, so they appear on no column.</summary>
    public static IEnumerable<CrewMember> NonColumnCrew(List<WatchShift> schedule, IEnumerable<CrewMember> raceCrew)
    {
        var inShifts = new HashSet<Guid>(schedule.SelectMany(s => OnIds(s).Concat(StandbyIds(s))));
        return raceCrew.Where(c => !inShifts.Contains(c.Id));
    }

    /// <summary>
    /// The rows, hour by hour from the first shift to the end of the last. Each row carries the
    /// events that fall in its hour and, at <paramref name="raceStart"/>, the start.
    /// <paramref name="wx"/> is the step in hours between weather notes from the saved forecast
    /// (0 leaves the weather out); <paramref name="mag"/> is a change in wind, in knots, that also
    /// earns a note between steps (0 for none).
    /// </summary>
    public static List<ChartRow> Build(List<WatchShift> shifts, List<CrewMember> cols, List<WatchEvent> events,
        int wx = 0, int mag = 0, DateTime? raceStart = null)
    {
        var rows = new List<ChartRow>();
        var hours = Hours(shifts);
        var weather = wx > 0 ? FileManager.LoadWeather()?.Hourly ?? new List<HourlyWeather>() : new List<HourlyWeather>();
        double? lastWind = null;
        int sinceNote = 0;

        for (int i = 0; i < hours.Count; i++)
        {
            var h = hours[i];
            var shift = ShiftAt(shifts, h);
            var on = shift == null ? new HashSet<Guid>() : new HashSet<Guid>(OnIds(shift));
            var standby = shift == null ? new HashSet<Guid>() : new HashSet<Guid>(StandbyIds(shift));

            var notes = new List<string>();
            if (raceStart is { } gun && gun >= h && gun < h.AddHours(1))
                notes.Add(TimeFormat.Short(gun) + " Start");
            foreach (var e in events.Where(e => e.At >= h && e.At < h.AddHours(1)).OrderBy(e => e.At))
                notes.Add(TimeFormat.Short(e.At) + " " + e.Title);

            if (weather.FirstOrDefault(w => w.Time >= h && w.Time < h.AddHours(1)) is { } wh)
            {
                bool step = lastWind == null || sinceNote >= wx;
                bool change = mag > 0 && lastWind is { } lw && Math.Abs(wh.WindSpeedKts - lw) >= mag;
                if (step || change)
                {
                    notes.Add($"{wh.WindSpeedKts:0}kt {wh.CompassDirection}");
                    lastWind = wh.WindSpeedKts;
                    sinceNote = 0;
                }
            }
            sinceNote++;

            var row = new ChartRow
            {
                HourStart = h,
                TimeLabel = i == 0 || h.Hour == 0 ? TimeFormat.WithDay(h) : TimeFormat.Short(h),
                Event = string.Join(", ", notes),
                CrewOnWatch = cols.Select(c => on.Contains(c.Id)).ToList(),
                CrewStandby = cols.Select(c => standby.Contains(c.Id)).ToList(),
            };
            row.OnWatchCount = row.CrewOnWatch.Count(x => x);
            rows.Add(row);
        }
        return rows;
    }

    // Whole hours from the hour the first shift starts in up to the end of the last.
    static List<DateTime> Hours(List<WatchShift> shifts)
    {
        var list = new List<DateTime>();
        if (shifts.Count == 0) return list;
        var first = shifts.Min(s => s.StartTime);
        var end = shifts.Max(s => s.EndTime);
        for (var h = new DateTime(first.Year, first.Month, first.Day, first.Hour, 0, 0, first.Kind); h < end; h = h.AddHours(1))
            list.Add(h);
        return list;
    }

    // The shift holding most of the hour, or null when none touches it.
    static WatchShift? ShiftAt(List<WatchShift> shifts, DateTime hour)
    {
        var end = hour.AddHours(1);
        return shifts.Where(s => s.StartTime < end && s.EndTime > hour)
            .OrderByDescending(s => (Min(s.EndTime, end) - Max(s.StartTime, hour)).Ticks)
            .FirstOrDefault();
    }

    static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    // A freshly built shift holds crew objects only; a loaded one holds the ids as well.
    static IEnumerable<Guid> OnIds(WatchShift s) => s.AssignedCrew.Select(c => c.Id).Concat(s.AssignedCrewIds ?? new List<Guid>()).Distinct();
    static IEnumerable<Guid> StandbyIds(WatchShift s) => s.StandbyCrew.Select(c => c.Id).Concat(s.StandbyCrewIds ?? new List<Guid>()).Distinct();
}
