/*
 * Computes where five planets and the Sun stand in an observer's sky from low-precision orbital
 * elements. A local time is converted to UTC, then to days since J2000 and to Julian centuries.
 * Planet and Earth elements are solved through Kepler's equation into heliocentric ecliptic
 * coordinates, differenced to a geocentric vector, tilted by the obliquity into right ascension
 * and declination, and turned into altitude and azimuth with sidereal time. Rise and set searches
 * sample altitude at fixed steps and bisect each sign change with Refine. All methods are static,
 * and no state is kept between calls.
 */
using System.Runtime.CompilerServices;

namespace SyneVan;

/// <summary>
/// Approximate planetary altitude for the planets the ephemeris chart can overlay,
/// from low-precision orbital elements and their rates per Julian century.
/// </summary>
public static class PlanetCalc
{
    private const double DegToRad = Math.PI / 180, RadToDeg = 180 / Math.PI;
    /// <summary>
    /// With the 0.5 subtracted in DaysSinceJ2000, J1970 yields the Julian Day of the Unix epoch at
    /// midnight, 2440587.5. J2000 is Julian Day 2451545.0.
    /// </summary>
    private const double J1970 = 2440588, J2000 = 2451545, MsPerDay = 86_400_000;

    public static string DisplayName(Planet p) => p.ToString();

    /// <summary>Planet altitude above the horizon at the given instant and site, in degrees.</summary>
    /// <param name="planet">Which planet.</param>
    /// <param name="localTime">Local date-time.</param>
    /// <param name="latDeg">Observer latitude in degrees.</param>
    /// <param name="lonDeg">Observer longitude in degrees.</param>
    public static double AltitudeDeg(Planet planet, DateTime localTime, double latDeg, double lonDeg) =>
        Altitude(planet, localTime, latDeg, lonDeg);

    /// <summary>Planet azimuth (0–360°, clockwise from north).</summary>
    /// <param name="planet">Which planet.</param>
    /// <param name="localTime">Local date-time.</param>
    /// <param name="latDeg">Observer latitude in degrees.</param>
    /// <param name="lonDeg">Observer longitude in degrees.</param>
    public static double AzimuthDeg(Planet planet, DateTime localTime, double latDeg, double lonDeg)
    {
        double d = DaysSinceJ2000(localTime.ToUniversalTime());
        // The value d is passed twice: in centuries it drives the element rates, and in days it
        // drives sidereal time inside HorizonAltAz.
        var (ra, dec) = Equatorial(planet, d / 36525);
        return HorizonAltAz(ra, dec, d, latDeg, lonDeg).az;
    }

    /// <summary>
    /// Sun altitude above the horizon at the given instant and site, in degrees — the
    /// equatorial position of the Sun rotated to the observer's local sky
    /// (local sidereal time minus right ascension).
    /// </summary>
    public static double SunAltitudeDeg(DateTime localTime, double latDeg, double lonDeg)
    {
        double d = DaysSinceJ2000(localTime.ToUniversalTime());
        var (ra, dec) = SunEquatorial(d / 36525);
        return HorizonAltitude(ra, dec, d, latDeg, lonDeg);
    }

    /// <summary>
    /// Samples altitude hourly from local midnight to the next midnight, 25 samples in all, and
    /// keeps only the first rising and first setting crossing. A side stays null when no sign
    /// change is seen, for example when the planet is up all day. A rise and a set inside the same
    /// hour leave no sign change, so neither is reported.
    /// </summary>
    public static (DateTime? rise, DateTime? set) Compute(
        Planet planet, DateTime localDate, double latDeg, double lonDeg)
    {
        // Only the date parts of localDate are used, and the kind is forced to Local, so Altitude
        // converts with the machine's time zone.
        var dayStart = new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0, DateTimeKind.Local);
        DateTime? rise = null, set = null;
        double prev = Altitude(planet, dayStart, latDeg, lonDeg);
        for (int i = 1; i <= 24; i++)
        {
            var t = dayStart.AddHours(i);
            double cur = Altitude(planet, t, latDeg, lonDeg);
            // An altitude of exactly zero counts as above the horizon, which matches the test in
            // Refine.
            if (rise == null && prev < 0 && cur >= 0)
                rise = Refine(planet, dayStart.AddHours(i - 1), t, latDeg, lonDeg, true);
            if (set == null && prev >= 0 && cur < 0)
                set = Refine(planet, dayStart.AddHours(i - 1), t, latDeg, lonDeg, false);
            prev = cur;
            if (rise != null && set != null) break;
        }
        return (rise, set);
    }

    /// <summary>Rise/set crossings of the horizon over an arbitrary span.</summary>
    public static List<(DateTime time, bool rising)> Crossings(
        Planet planet, DateTime from, DateTime to, double latDeg, double lonDeg)
    {
        var crossings = new List<(DateTime, bool)>();
        // An empty or reversed span gives an empty list.
        if (to <= from) return crossings;
        TimeSpan step = TimeSpan.FromMinutes(5);
        DateTime t0 = from;
        double prev = Altitude(planet, t0, latDeg, lonDeg);
        while (t0 < to)
        {
            DateTime t1 = t0 + step;
            // The last step is clipped, so the sample at the end of the span falls exactly on
            // `to`.
            if (t1 > to) t1 = to;
            double cur = Altitude(planet, t1, latDeg, lonDeg);
            // Because of the else-if, each 5-minute step adds at most one crossing.
            if (prev < 0 && cur >= 0)
                crossings.Add((Refine(planet, t0, t1, latDeg, lonDeg, true), true));
            else if (prev >= 0 && cur < 0)
                crossings.Add((Refine(planet, t0, t1, latDeg, lonDeg, false), false));
            prev = cur;
            t0 = t1;
        }
        return crossings;
    }

    /// <summary>
    /// Bisects a bracket whose ends lie on opposite sides of the horizon. Eighteen halvings shrink
    /// a one-hour bracket to about 3600 s / 262144 ≈ 14 ms, and a 5-minute bracket to about 1 ms.
    /// The result is the midpoint of the final bracket.
    /// </summary>
    private static DateTime Refine(Planet planet, DateTime t0, DateTime t1,
        double lat, double lon, bool rising)
    {
        for (int k = 0; k < 18; k++)
        {
            // The midpoint keeps the kind of the bracket ends because Altitude converts with
            // ToUniversalTime; a different kind would shift the instant by the zone offset.
            var mid = new DateTime((t0.Ticks + t1.Ticks) / 2, t0.Kind);
            double alt = Altitude(planet, mid, lat, lon);
            // Invariant: t1 stays on the side the planet is moving into (up when rising, down when
            // setting), and t0 stays on the side it leaves.
            if (rising ? alt >= 0 : alt < 0) t1 = mid; else t0 = mid;
        }
        return new DateTime((t0.Ticks + t1.Ticks) / 2, t0.Kind);
    }

    /// <summary>
    /// This is the common altitude path used by AltitudeDeg, Compute, Crossings and Refine.
    /// </summary>
    private static double Altitude(Planet planet, DateTime localTime, double latDeg, double lonDeg)
    {
        double d = DaysSinceJ2000(localTime.ToUniversalTime());
        var (ra, dec) = Equatorial(planet, d / 36525);
        return HorizonAltitude(ra, dec, d, latDeg, lonDeg);
    }

    /// <summary>Local hour angle (sidereal time − right ascension) → horizon altitude, degrees.</summary>
    private static double HorizonAltitude(double ra, double dec, double d, double latDeg, double lonDeg) =>
        HorizonAltAz(ra, dec, d, latDeg, lonDeg).alt;

    private static (double alt, double az) HorizonAltAz(
        double ra, double dec, double d, double latDeg, double lonDeg)
    {
        // Greenwich sidereal angle grows about 360.99° per day from 280.16° at d = 0. East
        // longitude is added, so east is positive, and subtracting RA gives the hour angle.
        double gmst = (280.16 + 360.9856235 * d) * DegToRad;
        double hour = gmst + lonDeg * DegToRad - ra;
        double lat = latDeg * DegToRad;
        double sinAlt = Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(hour);
        double alt = Math.Asin(sinAlt);
        // The azimuth cosine comes from the same spherical triangle. Clamp keeps rounding from
        // pushing Acos outside [-1, 1].
        double cosAz = (Math.Sin(dec) - Math.Sin(lat) * sinAlt) / (Math.Cos(lat) * Math.Cos(alt));
        double az = Math.Acos(Math.Clamp(cosAz, -1, 1));
        // Acos covers only 0–180°, so a positive hour angle sine (west of the meridian) mirrors
        // the result. For example, at latitude 0 with dec 0 and hour angle 90°, cosAz is 0, giving
        // 90°, which becomes 270°.
        if (Math.Sin(hour) > 0) az = 2 * Math.PI - az;
        return (alt * RadToDeg, az * RadToDeg);
    }

    /// <summary>Days from J2000.0 to a UTC instant.</summary>
    private static double DaysSinceJ2000(DateTime utc) =>
        (utc.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds)
            / MsPerDay - 0.5 + J1970 - J2000;

    /// <summary>Orbital elements (at epoch) and their rates per Julian century T = d / 36525.</summary>
    private static Elements ElementsFor(Planet p, double t) => p switch
    {
        Planet.Mercury => new(252.250906 + 149474.0722491 * t, 0.38709831, 0.20563175 + 0.000020407 * t,
                              7.004986 - 0.0059516 * t, 48.330893 - 0.1254229 * t, 77.456119 + 0.1588643 * t),
        Planet.Venus   => new(181.979801 + 58519.2130302 * t, 0.72332982, 0.00677188 - 0.000047766 * t,
                              3.394662 - 0.0008568 * t, 76.679920 - 0.2780080 * t, 131.563707 + 0.0048646 * t),
        Planet.Mars    => new(355.433275 + 19141.6964746 * t, 1.523679342, 0.09340065 + 0.000090484 * t,
                              1.849726 - 0.0081479 * t, 49.558093 - 0.2949846 * t, 336.060234 + 0.4438898 * t),
        Planet.Jupiter => new(34.351484 + 3036.3027889 * t, 5.202603191, 0.04849485 + 0.000163244 * t,
                              1.303270 - 0.0019872 * t, 100.464441 + 0.1766828 * t, 14.331309 + 0.2155525 * t),
        Planet.Saturn  => new(50.077471 + 1223.5110141 * t, 9.554909596, 0.05550862 - 0.000346818 * t,
                              2.488878 + 0.0025515 * t, 113.665524 - 0.2566649 * t, 93.056787 + 0.5665496 * t),
        _              => throw new ArgumentOutOfRangeException(nameof(p))
    };

    /// <summary>
    /// Earth gets zero inclination and node, so its orbit defines the ecliptic plane.
    /// EarthHeliocentric never reads those two fields.
    /// </summary>
    private static Elements EarthElementsAt(double t) =>
        new(100.466457 + 36000.7698278 * t, 1.000001018, 0.01670863 - 0.0000420370 * t, 0, 0, 102.937348 + 0.3225557 * t);

    /// <summary>
    /// Mean anomaly is L − Pi. Solving Kepler's equation gives the eccentric anomaly, and the
    /// half-angle Atan2 gives the true anomaly in the right quadrant. The argument of latitude u =
    /// v + (Pi − Om) is then rotated by node and inclination into ecliptic x, y, z in AU.
    /// </summary>
    private static (double x, double y, double z) Heliocentric(Elements el)
    {
        double M = NormaliseRad((el.L - el.Pi) * DegToRad);
        double E = SolveKepler(M, el.E);
        double v = 2 * Math.Atan2(Math.Sqrt(1 + el.E) * Math.Sin(E / 2), Math.Sqrt(1 - el.E) * Math.Cos(E / 2));
        double r = el.A * (1 - el.E * Math.Cos(E));
        double om = el.Om * DegToRad, i = el.I * DegToRad, w = (el.Pi - el.Om) * DegToRad;
        double u = v + w;
        return (
            r * (Math.Cos(om) * Math.Cos(u) - Math.Sin(om) * Math.Sin(u) * Math.Cos(i)),
            r * (Math.Sin(om) * Math.Cos(u) + Math.Cos(om) * Math.Sin(u) * Math.Cos(i)),
            r * Math.Sin(u) * Math.Sin(i));
    }

    private static (double x, double y, double z) EarthHeliocentric(Elements el)
    {
        double M = NormaliseRad((el.L - el.Pi) * DegToRad);
        double E = SolveKepler(M, el.E);
        double v = 2 * Math.Atan2(Math.Sqrt(1 + el.E) * Math.Sin(E / 2), Math.Sqrt(1 - el.E) * Math.Cos(E / 2));
        double r = el.A * (1 - el.E * Math.Cos(E));
        // With inclination and node zero, u reduces to the heliocentric longitude v + Pi, and z is
        // 0.
        double lon = v + el.Pi * DegToRad;
        return (r * Math.Cos(lon), r * Math.Sin(lon), 0);
    }

    /// <summary>
    /// Runs eight Newton steps on E − e·sin E = m, starting from E = m, with no tolerance check.
    /// For m = π, the numerator is 0 and E stays π.
    /// </summary>
    private static double SolveKepler(double m, double e)
    {
        double E = m;
        for (int i = 0; i < 8; i++) E -= (E - e * Math.Sin(E) - m) / (1 - e * Math.Cos(E));
        return E;
    }

    private static double NormaliseRad(double a)
    {
        // C# % keeps the dividend's sign, so negative results are shifted up. For example, -0.5
        // becomes 2π − 0.5, giving a range of [0, 2π).
        a %= 2 * Math.PI;
        return a < 0 ? a + 2 * Math.PI : a;
    }

    private static (double ra, double dec) Equatorial(Planet planet, double t)
    {
        var earth = EarthHeliocentric(EarthElementsAt(t));
        var p = Heliocentric(ElementsFor(planet, t));
        // Earth's z is always 0, so the planet's z is already geocentric.
        return EclipticToEquatorial(p.x - earth.x, p.y - earth.y, p.z, t);
    }

    /// <summary>The Sun's geocentric position — the negation of Earth's heliocentric position.</summary>
    private static (double ra, double dec) SunEquatorial(double t)
    {
        var earth = EarthHeliocentric(EarthElementsAt(t));
        return EclipticToEquatorial(-earth.x, -earth.y, 0, t);
    }

    private static (double ra, double dec) EclipticToEquatorial(double xi, double eta, double zeta, double t)
    {
        // Obliquity is 23.439291° at J2000 and decreases by about 0.013° per century. The rotation
        // is about the x axis, which points to the equinox.
        double eps = (23.439291 - 0.0130042 * t) * DegToRad;
        double x = xi, y = eta * Math.Cos(eps) - zeta * Math.Sin(eps), z = eta * Math.Sin(eps) + zeta * Math.Cos(eps);
        // RA falls in (-π, π] rather than [0, 2π). Callers only use it inside sines and cosines,
        // so the range does not matter.
        return (Math.Atan2(y, x), Math.Atan2(z, Math.Sqrt(x * x + y * y)));
    }

    /// <summary>The planet's angular separation from the Sun as seen from Earth, in degrees.</summary>
    public static double ElongationDeg(Planet planet, DateTime localTime)
    {
        double t = DaysSinceJ2000(localTime.ToUniversalTime()) / 36525d;
        var (ra, dec) = Equatorial(planet, t);
        var (sra, sdec) = SunEquatorial(t);
        // Applies the spherical law of cosines between the planet's and the Sun's RA/Dec. Clamp
        // guards Acos against rounding.
        double cos = Math.Sin(dec) * Math.Sin(sdec) + Math.Cos(dec) * Math.Cos(sdec) * Math.Cos(ra - sra);
        return Math.Acos(Math.Clamp(cos, -1, 1)) * RadToDeg;
    }

    private readonly record struct Elements(double L, double A, double E, double I, double Om, double Pi);
}
