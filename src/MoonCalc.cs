namespace SyneVan;

/// <summary>
/// On-device moon maths: the lunar phase, how near the tides lean to springs
/// or neaps, and the day's moonrise and moonset.
/// </summary>
/// <remarks>
/// Moonrise and moonset are found for a fixed local calendar day by stepping
/// the Moon's altitude hour by hour and bisecting each horizon crossing. The
/// altitude comes from a low-order lunar position, so the crossing times are
/// approximate.
/// </remarks>
public static class MoonCalc
{
    /// <summary>
    /// The lunar phase at an instant.
    /// </summary>
    public readonly record struct MoonPhase(
        double Age,
        double Fraction,       // 0..1 through the synodic month; 0 = new, 0.5 = full
        double Illumination,   // share of the disc lit: 0 new, 1 full
        bool   Waxing,
        string Name);

    public static MoonPhase PhaseAt(DateTime instant)
    {
        var t = instant.ToUniversalTime();
        var knownNew = new DateTime(2000, 1, 6, 18, 14, 0, DateTimeKind.Utc);
        // The % operator keeps the sign of the dividend, so instants before the reference new moon
        // give a negative age. The next line lifts that age into 0..SynodicMonth.
        double age = (t - knownNew).TotalDays % SynodicMonth;
        if (age < 0) age += SynodicMonth;
        double fraction = age / SynodicMonth;
        // This is a half-cosine of the phase angle: fraction 0.25 gives 0.5 lit, and 0.5 gives 1.
        double illumination = (1 - Math.Cos(2 * Math.PI * fraction)) / 2;
        return new MoonPhase(age, fraction, illumination, fraction < 0.5, PhaseName(fraction));
    }

    /// <summary>
    /// A spring or neap leaning near enough the phase ("Springs" / "Neaps"),
    /// or "" between the two.
    /// </summary>
    public static string TideRangeName(double fraction)
    {
        // distance to the nearer full/new moon, and the nearer quarter
        double syzygy = Math.Min(Math.Min(fraction, 1 - fraction), Math.Abs(fraction - 0.5));
        // The syzygy and quarter points lie 0.25 apart and each window is 0.12 wide, so the two
        // windows never overlap.
        double neap   = Math.Min(Math.Abs(fraction - 0.25), Math.Abs(fraction - 0.75));
        // A window of 0.12 of the month is about 3.5 days either side of new or full.
        if (syzygy < 0.12) return "Springs";
        if (neap   < 0.12) return "Neaps";
        return "";
    }

    /// <summary>0 at the neaps, 1 at the springs — peaks at new and full moon,
    /// falls to none at the quarters.</summary>
    public static double TideRangePosition(double fraction)
        => (Math.Cos(4 * Math.PI * fraction) + 1) / 2;

    /// <summary>Whether the range is still growing at this fraction.</summary>
    public static bool TideRangeBuilding(double fraction)
        => TideRangePosition(fraction + 0.005) > TideRangePosition(fraction);

    // ----- Altitude, for moonrise and moonset -------------------------------

    /// <summary>
    /// The Moon's altitude above the horizon, in degrees, at an instant and a
    /// place — negative when it's below it.
    /// </summary>
    private static double Altitude(DateTime localTime, double latDeg, double lonDeg)
    {
        // The time is converted to UTC here, so its Kind decides how ToUniversalTime reads it.
        double d = DaysSinceJ2000(localTime.ToUniversalTime());
        var (ra, dec) = MoonEquatorial(d);

        // Local hour angle: the GMST at this moment, east positive.
        double hourAngle = (280.16 + 360.9856235 * d) * DegToRad + lonDeg * DegToRad - ra;

        double lat = latDeg * DegToRad;
        double alt = Math.Asin(Math.Sin(lat) * Math.Sin(dec)
                             + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(hourAngle));
        return alt * RadToDeg;
    }

    /// <summary>
    /// The Moon's equatorial position from a low-order lunar series: the mean
    /// longitude plus the main term in the mean anomaly, the latitude from the
    /// argument of latitude, then rotated onto the equator.
    /// </summary>
    private static (double RightAscension, double Declination) MoonEquatorial(double d)
    {
        double meanLongitude = DegToRad * (218.316 + 13.176396 * d);
        double meanAnomaly   = DegToRad * (134.963 + 13.064993 * d);   // M'
        double node          = DegToRad * (93.272 + 13.22935 * d);     // F

        double longitude = meanLongitude + 0.10976375665792339 * Math.Sin(meanAnomaly);

        double latitude = 0.08950048404226922 * Math.Sin(node);

        double ra = Math.Atan2(Math.Sin(longitude) * Math.Cos(Obliquity) - Math.Tan(latitude) * Math.Sin(Obliquity),
                               Math.Cos(longitude));
        double dec = Math.Asin(Math.Sin(latitude) * Math.Cos(Obliquity)
                             + Math.Cos(latitude) * Math.Sin(Obliquity) * Math.Sin(longitude));
        return (ra, dec);
    }

    /// <summary>
    /// This counts Julian days from the Unix epoch, and the −0.5 makes d zero at J2000 itself.
    /// </summary>
    private static double DaysSinceJ2000 (DateTime utc) => utc.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds / MsPerDay - 0.5 + J1970 - J2000;

    private static string PhaseName(double fraction)
    {
        // New moon is tested first because it is the only window that wraps past 1. Each named
        // phase keeps ±0.02 of the month, about 0.6 days.
        if (fraction < 0.02 || fraction > 0.98) return "New moon";
        if (Math.Abs(fraction - 0.25) < 0.02) return "First quarter";
        if (Math.Abs(fraction - 0.5) < 0.02) return "Full moon";
        if (Math.Abs(fraction - 0.75) < 0.02) return "Last quarter";
        return fraction < 0.25 ? "Waxing crescent"
             : fraction < 0.5  ? "Waxing gibbous"
             : fraction < 0.75 ? "Waning gibbous"
             :                   "Waning crescent";
    }

    /// <summary>The first moonrise and the first moonset in a local day, each
    /// null where the day has none.</summary>
    public static (
        DateTime? Rise,
        DateTime? Set) Compute(DateTime localDate, double latDeg, double lonDeg)
    {
        // The day is rebuilt from its date parts as local midnight, so the hour and Kind of the
        // input are ignored.
        var dayStart = new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0, DateTimeKind.Local);
        DateTime? moonrise = null;
        DateTime? moonset = null;
        // Each pass compares one sample with the one before it, so the sample at midnight seeds
        // the comparison.
        double previous = Altitude(dayStart, latDeg, lonDeg);

        // The loop takes 25 hourly samples through to the next midnight. A rise and a set that
        // both fall inside one hour leave no sign change, so they are not found.
        for (int step = 1; step <= 24; step++)
        {
            var time = dayStart.AddHours(step);
            double current = Altitude(time, latDeg, lonDeg);

            // Only the first crossing of each kind is kept, with below-then-at-or-above bracketing
            // a rise.
            if (moonrise is null && previous < 0 && current >= 0)
                moonrise = Refine(dayStart.AddHours(step - 1), time, latDeg, lonDeg, rising: true);

            if (moonset is null && previous >= 0 && current < 0)
                moonset = Refine(dayStart.AddHours(step - 1), time, latDeg, lonDeg, rising: false);

            previous = current;
            // Once both times are known, the remaining hours need no further samples.
            if (moonrise is not null && moonset is not null) break;
        }

        return (moonrise, moonset);
    }

    /// <summary>
    /// Home in on the moment the altitude crosses the horizon — a plain
    /// bisection within the hour bracket the crossing was found in.
    /// </summary>
    private static DateTime Refine(DateTime t0, DateTime t1, double lat, double lon, bool rising)
    {
        // Eighteen halvings of an hour leave a bracket of 3600 / 262144, or about 0.014 s.
        for (int i = 0; i < 18; i++)
        {
            var mid = new DateTime((t0.Ticks + t1.Ticks) / 2, DateTimeKind.Local);
            double altitude = Altitude(mid, lat, lon);
            // A midpoint already past the crossing becomes the new upper bound, and a setting moon
            // mirrors the test. This keeps the crossing inside [t0, t1].
            bool aboveAfter = rising ? altitude >= 0 : altitude < 0;
            if (aboveAfter) t1 = mid; else t0 = mid;
        }
        // The centre of the final bracket is returned.
        return new DateTime((t0.Ticks + t1.Ticks) / 2, DateTimeKind.Local);
    }

    private const double DegToRad   = Math.PI / 180;
    private const double RadToDeg   = 180 / Math.PI;
    private const double Obliquity  = 23.4396 * DegToRad;
    private const double J1970      = 2440588;
    private const double J2000      = 2451545;
    private const double MsPerDay   = 86400000.0;
    private const double SynodicMonth = 29.53058867;
}
