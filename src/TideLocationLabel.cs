/*
 * Describes in words where tides are fetched for, from the saved settings. A place the user chose
 * wins, shown with its trimmed name when one is set. Otherwise the effective position is shown,
 * labelled by where it came from. A position of exactly 0,0 yields a prompt to set one.
 */
namespace SyneVan;

/// <summary>Says in words which place the tides are fetched for.</summary>
public static class TideLocationLabel
{
    public static string Describe(WatchSystemConfig config)
    {
        if (config.HasTidesLocation)
        {
            var position = TideInfo.Position(config.TidesLatitude, config.TidesLongitude);
            if (!string.IsNullOrWhiteSpace(config.TidesLocationName))
                return config.TidesLocationName.Trim() + ", " + position + " (chosen by you)";
            return position + " (chosen by you)";
        }

        double lat = config.EffectiveLatitude, lon = config.EffectiveLongitude;
        // A 0,0 position is treated as no position at all.
        if (lat == 0 && lon == 0)
            return "not set yet — start a race with a port, wait for a position fix, or pick a region in Settings ▸ Data sources";

        var here = TideInfo.Position(lat, lon);
        var source = config.EffectiveLocationSource;
        // Any source other than "here" or "region" is shown as the race start's name.
        return source switch
        {
            "here" => "your position now, " + here,
            "region" => RegionName(config.TideRegion) + ", " + here + " (no race port or position yet)",
            _ => source + " (race start), " + here,
        };
    }

    private static string RegionName(TideRegion region) => region switch
    {
        TideRegion.UkEurope => "UK / Europe centre",
        TideRegion.UsCanadaCaribbean => "US / Canada / Caribbean centre",
        _ => "region centre",
    };
}
