namespace SyneVan;

// Computes sunrise and sunset for a given location and date.
// Simple astronomical algorithm. No internet needed: it works
// from the date and the vessel's position alone.
public static class SunCalc
{
    private const double DegToRad = Math.PI / 180.0;
    private const double RadToDeg = 180.0 / Math.PI;
    private const double OfficialZenith = 90.833; // sun's disc at the horizon

    // Returns sunrise and sunset in local time. Either may be
    // null if the sun does not rise or set that day at that
    // latitude (polar day or night).
    public static (DateTime? Sunrise, DateTime? Sunset) Compute(
        DateTime localDate, double latDeg, double lonDeg)
    {
        DateTime? rise = Calc(localDate, latDeg, lonDeg, true);
        DateTime? set = Calc(localDate, latDeg, lonDeg, false);
        return (rise, set);
    }

    private static DateTime? Calc(DateTime localDate, double latDeg,
        double lonDeg, bool rising)
    {
        int n = localDate.DayOfYear;
        double lngHour = lonDeg / 15.0;

        // Approximate time and mean anomaly
        double t = n + ((rising ? 6.0 : 18.0) - lngHour) / 24.0;
        double m = (0.9856 * t) - 3.289;

        // True longitude of the sun
        double l = m + 1.916 * Math.Sin(m * DegToRad)
                   + 0.020 * Math.Sin(2 * m * DegToRad) + 282.634;
        l = Mod360(l);

        // Right ascension, kept in the same quadrant as l
        double ra = Math.Atan(0.91764 * Math.Tan(l * DegToRad)) * RadToDeg;
        ra = Mod360(ra);
        // Atan only returns -90..90 degrees, so ra is shifted into l's quadrant; for example l =
        // 200 and ra = 20 gives ra = 20 + 180 - 0 = 200.
        double lQuad = Math.Floor(l / 90.0) * 90.0;
        double raQuad = Math.Floor(ra / 90.0) * 90.0;
        ra += (lQuad - raQuad);
        ra /= 15.0; // hours

        // Sun's declination
        double sinDec = 0.39782 * Math.Sin(l * DegToRad);
        double cosDec = Math.Cos(Math.Asin(sinDec));

        // Hour angle
        double cosH = (Math.Cos(OfficialZenith * DegToRad)
                       - sinDec * Math.Sin(latDeg * DegToRad))
                      / (cosDec * Math.Cos(latDeg * DegToRad));

        // A cosine outside -1..1 has no hour angle: at this latitude the sun stays above or below
        // the zenith circle all day.
        if (cosH > 1 || cosH < -1)
            return null; // sun never rises / never sets today

        double h = rising
            ? (360.0 - Math.Acos(cosH) * RadToDeg)
            : (Math.Acos(cosH) * RadToDeg);
        h /= 15.0; // hours

        // Local mean time
        double localT = h + ra - (0.06571 * t) - 6.622;

        // Adjust for longitude, keeping the result within twelve
        // hours of the approximate UTC time of the event
        double approx = (rising ? 6.0 : 18.0) - lngHour;
        // Wrapping into a twelve-hour window around the approximate time picks the right day's
        // event, so ut may fall below 0 or past 24 and AddHours then moves into the neighbouring
        // UTC day.
        double ut = approx + Mod24(localT - lngHour - approx + 12.0) - 12.0;

        // The day is taken from localDate's calendar fields but treated as UTC midnight, then
        // converted back to the device's local zone.
        DateTime utc = new DateTime(localDate.Year, localDate.Month,
            localDate.Day, 0, 0, 0, DateTimeKind.Utc).AddHours(ut);
        return utc.ToLocalTime();
    }

    /// <summary>
    /// Adding 360 before the second modulo keeps negative inputs in range: -30 gives 330.
    /// </summary>
    private static double Mod360(double x) => ((x % 360.0) + 360.0) % 360.0;
    private static double Mod24(double x) => ((x % 24.0) + 24.0) % 24.0;
}
