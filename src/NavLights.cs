using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Devices.Sensors;

namespace SyneVan;

// A small baked-in catalogue of major aids to navigation (lighthouses and offshore marks),
// plus a distance helper so the nearest few to wherever you are can be listed.
// Lat/lon are rounded to four decimal places (about a 10 m uncertainty); `Kind` is informational.
// Bundled rather than fetched, so the list works offline.
public class NavLight(string name, NavLightKind kind, double lat, double lon, string light)
{
    public string Name { get; } = name;
    public NavLightKind Kind { get; } = kind;
    public double Lat { get; } = lat;
    public double Lon { get; } = lon;
    /// <summary>Light characteristic string, e.g. "Oc(2) WRG 20s" -- two occultations,
    /// white/red/green sectors, 20-second period.</summary>
    public string Light { get; } = light;
}

/// <summary>
/// Lookup over the bundled list. Order within All does not matter because Nearest sorts by
/// distance.
/// </summary>
public static class NavLights
{
    /// <summary>Up to <paramref name="count"/> entries within <paramref name="maxKm"/> of the given point, nearest first.</summary>
    public static List<(NavLight Light, double Km)> Nearest(double lat, double lon, int count, double maxKm)
    {
        // Exactly 0,0 is treated as "no position yet", so a real fix at that point also returns
        // nothing.
        if (lat == 0 && lon == 0) return [];   // no fix
        return All
            .Select(l => (Light: l, Km: DistanceKm(lat, lon, l.Lat, l.Lon)))
            .Where(x => x.Km <= maxKm)
            .OrderBy(x => x.Km)
            .Take(count)
            .ToList();
    }

    /// <summary>Great-circle distance between two points, in km (haversine).</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        // Mean Earth radius in km. The result is a spherical approximation, not an ellipsoidal
        // one.
        const double R = 6371;
        double dLat = Deg2Rad(lat2 - lat1);
        double dLon = Deg2Rad(lon2 - lon1);
        // Haversine term, from 0 (same point) to 1 (antipodal). One degree of latitude alone gives
        // about 2π·6371/360 ≈ 111.2 km.
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                   Math.Cos(Deg2Rad(lat1)) * Math.Cos(Deg2Rad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Atan2(√a, √(1−a)) equals asin(√a) but stays well-conditioned when a is near 1.
        return 2 * R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
    private static double Deg2Rad(double d) => d * Math.PI / 180;

    /// <summary>
    /// Coordinates are decimal degrees, with west longitudes negative. A count of zero or less
    /// makes Nearest return an empty list.
    /// </summary>
    public static readonly IReadOnlyList<NavLight> All =
    [
        new("Needles",            NavLightKind.Lighthouse, 50.6624, -1.5853, "Oc(2) WRG 20s"),
        new("Hurst Point",        NavLightKind.Lighthouse, 50.7085, -1.5497, "Fl(4) WR 15s"),
        new("St Catherine's",     NavLightKind.Lighthouse, 50.5749, -1.2977, "Fl 5s"),
        new("Nab Tower",          NavLightKind.Lighthouse, 50.6664, -0.9524, "Fl 10s"),
        new("Bembridge Ledge",    NavLightKind.Mark,       50.6855, -1.0745, "Q(3) 10s"),
        new("Anvil Point",        NavLightKind.Lighthouse, 50.5952, -1.9578, "Fl 10s"),
        new("Portland Bill",      NavLightKind.Lighthouse, 50.5152, -2.4573, "Fl(4) 20s"),
        new("Start Point",        NavLightKind.Lighthouse, 50.2213, -3.6450, "Fl(3) 10s"),
        new("Eddystone",          NavLightKind.Lighthouse, 50.1848, -4.2582, "Fl(2) 10s"),
        new("Lizard",             NavLightKind.Lighthouse, 49.9596, -5.2027, "Fl 3s"),
        new("Wolf Rock",          NavLightKind.Lighthouse, 49.9467, -5.7967, "Fl 15s"),
        new("Bishop Rock",        NavLightKind.Lighthouse, 49.8730, -6.4470, "Fl(2) 15s"),
        new("Beachy Head",        NavLightKind.Lighthouse, 50.7336,  0.2853, "Fl(2) 20s"),
        new("Dungeness",          NavLightKind.Lighthouse, 50.9138,  0.9707, "Fl 10s"),
        new("Casquets",           NavLightKind.Lighthouse, 49.7233, -2.2247, "Fl(5) 30s"),
        new("Alderney (Quenard Pt)", NavLightKind.Lighthouse, 49.7235, -2.1660, "Fl(4) 15s"),
    ];
}
