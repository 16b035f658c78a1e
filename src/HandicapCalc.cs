/*
 * Builds handicap race standings: each competitor, plus our own boat when it has a name and a
 * positive rating, becomes a Standing with start, elapsed and corrected time. Compute makes rows
 * through BuildRow, which calls ComputeCorrected only for boats already started, then sorts them
 * and fills in gaps to the leader and to us. A class start comes from the optional lookup,
 * otherwise from the single race start.
 */
namespace SyneVan;

public static class HandicapCalc
{
    public class Standing
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsSelf { get; set; }
        public HandicapType Type { get; set; }
        public double Rating { get; set; }
        public string Class { get; set; } = "";
        public double MastHeightM { get; set; }
        public bool HasStarted { get; set; } = true;
        public TimeSpan Elapsed { get; set; }
        public TimeSpan Corrected { get; set; }
        public DateTime Start { get; set; }
        public TimeSpan UntilStart { get; set; }
        public int Rank { get; set; }
        public TimeSpan OwedToLeader { get; set; }
        public TimeSpan DeltaVsUs { get; set; }
    }

    public static List<Standing> Compute(List<Competitor> competitors, DateTime raceStart, DateTime now,
        double distanceNm, string ourBoatName, HandicapType ourBoatType, double ourBoatRating,
        Func<string, DateTime>? startForClass = null)
    {
        DateTime ForStart(string className)
        {
            if (startForClass != null) return startForClass(className ?? "");
            return raceStart;
        }

        var rows = competitors.Select(c => BuildRow(c.Id, c.Name, false, c.Type, c.Rating, ForStart(c.Class), now, distanceNm, c.Class, c.MastHeightM)).ToList();

        // Our boat's class and mast height come from AppSettings, not from the arguments.
        if (ourBoatRating > 0 && !string.IsNullOrWhiteSpace(ourBoatName))
        {
            rows.Add(BuildRow(Guid.Empty, ourBoatName, true, ourBoatType, ourBoatRating, ForStart(AppSettings.BoatClass), now, distanceNm, AppSettings.BoatClass, AppSettings.MastHeightM));
        }

        // If nobody has started yet, the result is empty even when competitors are waiting to
        // start.
        if (!rows.Any(r => r.HasStarted))
            return new List<Standing>();

        // Started boats come first, by lowest corrected time; unstarted boats follow, soonest
        // start first.
        rows = rows.OrderBy(r => !r.HasStarted ? 1 : 0).ThenBy(r => r.HasStarted ? r.Corrected : r.UntilStart).ToList();

        var started = rows.Where(r => r.HasStarted).ToList();
        if (started.Count > 0)
        {
            // The leader has the lowest corrected time, so every OwedToLeader is zero or positive.
            var leaderCorrected = started[0].Corrected;

            foreach (var r in started)
                r.OwedToLeader = r.Corrected - leaderCorrected;

            var us = started.FirstOrDefault(r => r.IsSelf);
            if (us != null)
            {
                // A positive DeltaVsUs means that boat is behind us; it stays zero when our boat
                // is absent or not started.
                foreach (var r in started)
                    r.DeltaVsUs = r.Corrected - us.Corrected;
            }
        }

        return rows;
    }

    static Standing BuildRow(Guid id, string name, bool isSelf, HandicapType type, double rating, DateTime start, DateTime now, double distanceNm, string className, double mastHeightM)
    {
        var delta = now - start;
        // A boat exactly at its start time counts as not started, with UntilStart zero.
        var started = delta > TimeSpan.Zero;
        return new Standing
        {
            Id = id,
            Name = name,
            IsSelf = isSelf,
            Type = type,
            Rating = rating,
            Class = className ?? "",
            MastHeightM = mastHeightM,
            Start = start,
            HasStarted = started,
            UntilStart = started ? TimeSpan.Zero : start - now,
            Elapsed = started ? delta : TimeSpan.Zero,
            Corrected = started ? ComputeCorrected(type, rating, delta, distanceNm) : TimeSpan.Zero,
        };
    }

    public static TimeSpan ComputeCorrected(HandicapType type, double rating, TimeSpan elapsed, double distanceNm)
    {
        switch (type)
        {
            case HandicapType.IRC:
                // IRC multiplies elapsed by the rating, e.g. 3600 s × 1.05 = 3780 s.
                return TimeSpan.FromSeconds(elapsed.TotalSeconds * rating);
            case HandicapType.PHRF:
                // PHRF subtracts rating seconds per mile, e.g. 3600 − 60 × 10 = 3000 s, never
                // below zero.
                return TimeSpan.FromSeconds(Math.Max(0, elapsed.TotalSeconds - (rating * distanceNm)));
            default:
                return elapsed;
        }
    }

    public static string FormatTimeSpan(TimeSpan span)
    {
        // For example, 1 h 5 min 3 s gives "1:05:03" and 45 s gives "00:45".
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours}:{span.Minutes:D2}:{span.Seconds:D2}";
        return $"{span.Minutes:D2}:{span.Seconds:D2}";
    }
}
