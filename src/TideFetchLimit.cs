/*
 * Decides whether stored tide extremes should be fetched again and how soon another fetch may run.
 * Both methods use the fixed test in IsOtherPlace for a position chosen by hand, and
 * TideInfo.HasMoved for any other position.
 */
namespace SyneVan;

public static class TideFetchLimit
{
    public const double SamePlaceDegrees = 0.005;

    public static readonly TimeSpan MinGap = TimeSpan.FromHours(1);
    public static readonly TimeSpan KeepAhead = TimeSpan.FromHours(24);

    /// <summary>
    /// Example: going from 51.500 to 51.506 differs by 0.006, which is over 0.005, so it counts as
    /// another place.
    /// </summary>
    public static bool IsOtherPlace(double fromLat, double fromLon, double toLat, double toLon) =>
        Math.Abs(fromLat - toLat) > SamePlaceDegrees
        || Math.Abs(fromLon - toLon) > SamePlaceDegrees;

    public static bool AutoRefreshNeeded(
        IReadOnlyList<TideEntry> stored, DateTime now, double lat, double lon,
        bool positionMatters, DateTime? lastFetchAt = null,
        bool appJustOpened = false, bool chosenByHand = false)
    {
        // The checks run in order and the first that decides wins. An upcoming entry with no
        // source blocks a refresh. No upcoming entries, a just-opened app with no recent fetch, or
        // less than KeepAhead of coverage each force one.
        var upcoming = stored.Where(t => t.Time > now).ToList();

        // Entries with no source are never replaced automatically.
        if (upcoming.Any(t => t.Source == null))
            return false;

        if (upcoming.Count == 0)
            return true;

        if (appJustOpened)
        {
            // A last fetch time later than now also counts as stale.
            if (lastFetchAt is not DateTime last
                || last > now
                || now - last >= MinGap)
                return true;
        }

        if (upcoming.Max(t => t.Time) < now + KeepAhead)
            return true;

        if (positionMatters)
        {
            var located = upcoming.FirstOrDefault(
                t => t.SourceLat.HasValue && t.SourceLon.HasValue);
            // The position is compared only against the first upcoming entry that has coordinates,
            // and it is not compared while the current position is exactly 0,0.
            if (located != null && (lat != 0 || lon != 0))
            {
                bool moved = chosenByHand
                    ? IsOtherPlace(located.SourceLat!.Value, located.SourceLon!.Value, lat, lon)
                    : TideInfo.HasMoved(located.SourceLat!.Value, located.SourceLon!.Value, lat, lon);
                if (moved)
                    return true;
            }
        }

        return false;
    }

    // When the next fetch may run, or null when it may run now.
    public static DateTime? NextAllowed(
        DateTime? lastAt, double? lastLat, double? lastLon,
        DateTime now, double lat, double lon, bool chosenByHand = false)
    {
        if (lastAt is not DateTime last)
            return null;

        if (last > now)
            return null;

        if (lastLat is double fromLat && lastLon is double fromLon)
        {
            bool moved = chosenByHand
                ? IsOtherPlace(fromLat, fromLon, lat, lon)
                : TideInfo.HasMoved(fromLat, fromLon, lat, lon);
            if (moved)
                return null;
        }

        // Example: a fetch at 10:00 from the same place returns 11:00 when asked at 10:20, and
        // returns null from 11:00 on.
        DateTime next = last + MinGap;
        if (next <= now)
            return null;
        return next;
    }
}
