// Stands in for the data sources SyneVan reads, in their reply shapes: Open-Meteo's forecast
// (WeatherService.Endpoint, /v1/forecast) and place search (PlaceGeocoder.Endpoint, /v1/search),
// NOAA CO-OPS tide predictions (NoaaTideService.Endpoint, /api/prod/datagetter) and WorldTides v3
// (WorldTidesService.Endpoint, /api/v3). The values are made up, but follow the query: the tide is
// a 12.42-hour wave with springs and neaps whose phase and range come from the place (or the NOAA
// station); the weather drifts with the hour, the place and the model; place names come from a
// short list of harbours or, for any other plain name, from the name itself. Not for navigation.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SyneVan.Services;

/// <summary>
/// Maps each route to a function of the query alone. Frac hashes a text into a fraction, so the
/// same place, station or name always gives the same range, phase and coordinates, and the same
/// query gives the same answer apart from the current clock.
/// </summary>
static class Sources
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    internal static void Map(WebApplication app)
    {
        app.MapGet("/v1/forecast", c => Forecast(c.Request.Query).WriteAsync(c));
        app.MapGet("/v1/search", c => Places(c.Request.Query).WriteAsync(c));
        app.MapGet("/api/prod/datagetter", c => Noaa(c.Request.Query).WriteAsync(c));
        app.MapGet("/api/v3", c => WorldTides(c.Request.Query).WriteAsync(c));
    }

    static string Q(IQueryCollection q, string name) => q[name].ToString().Trim();

    static double? Num(IQueryCollection q, string name) =>
        double.TryParse(Q(q, name), NumberStyles.Float, Inv, out double d) && double.IsFinite(d) ? d : null;

    static int Whole(IQueryCollection q, string name, int absent) =>
        Q(q, name).Length == 0 ? absent : int.TryParse(Q(q, name), NumberStyles.None, Inv, out int n) ? n : -1;

    /// <summary>A number in [0, 1) made from a text, the same every time.</summary>
    static double Frac(string text) => BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(text))) / 4294967296.0;

    // ----- weather: Open-Meteo's forecast -----

    static readonly string[] Models =
        ["best_match", "ecmwf_ifs025", "arome_france_hd", "meteofrance_seamless", "ukmo_seamless", "icon_seamless", "gfs_seamless"];

    static readonly Dictionary<string, string> Units = new()
    {
        ["temperature_2m"] = "°C", ["wind_speed_10m"] = "", ["wind_direction_10m"] = "°", ["wind_gusts_10m"] = "",
        ["precipitation"] = "mm", ["pressure_msl"] = "hPa", ["weather_code"] = "wmo code",
    };

    static Reply Forecast(IQueryCollection q)
    {
        static Reply Bad(string reason) => new(400, new { error = true, reason });
        if (Num(q, "latitude") is not { } lat || lat is < -90 or > 90) return Bad("Latitude must be in range of -90 to 90°.");
        if (Num(q, "longitude") is not { } lon || lon is < -180 or > 180) return Bad("Longitude must be in range of -180 to 180°.");
        string model = Q(q, "models") is { Length: > 0 } m ? m : "best_match";
        // This stub accepts only the seven models listed in Models. Open-Meteo accepts many more,
        // so any other model that Open-Meteo knows gets a 400 here.
        int mi = Array.IndexOf(Models, model);
        if (mi < 0) return Bad($"Cannot initialize MultiDomains from invalid String value {model}.");
        (string unit, double perKnot) = Q(q, "wind_speed_unit") switch
        {
            "kn" => ("kn", 1.0), "ms" => ("m/s", 0.514444), "mph" => ("mp/h", 1.150779), "" or "kmh" => ("km/h", 1.852), _ => ("", 0),
        };
        if (perKnot == 0) return Bad("Invalid wind_speed_unit.");
        int days = Whole(q, "forecast_days", 7);
        if (days is < 1 or > 16) return Bad("Forecast days is invalid. Allowed range 1 to 16.");
        string[] wanted = Q(q, "hourly").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // This stub accepts only the seven hourly variables in Units. Open-Meteo offers many more,
        // and any other one is refused here with Open-Meteo's error wording.
        if (wanted.FirstOrDefault(v => !Units.ContainsKey(v)) is { } odd) return Bad($"Cannot initialize variable from invalid String value {odd}.");
        string tz = Q(q, "timezone");
        int offset;
        // Open-Meteo resolves auto to the place's real time zone, with daylight saving. This stub
        // uses whole hours from the longitude alone, so longitude 7.5 gives 3600 seconds, named
        // GMT+1, all year.
        if (tz == "auto")
        {
            offset = (int)Math.Round(lon / 15) * 3600;   // the place's own clock, by its longitude
            tz = offset == 0 ? "GMT" : $"GMT{offset / 3600:+0;-0}";
        }
        else if (tz is "" or "GMT" or "UTC") (offset, tz) = (0, "GMT");
        else if (TimeZoneInfo.TryFindSystemTimeZoneById(tz, out var zone)) offset = (int)zone.GetUtcOffset(DateTime.UtcNow).TotalSeconds;
        else return Bad($"Invalid timezone {tz}.");

        var start = DateTime.UtcNow.AddSeconds(offset).Date;   // local midnight today, as Open-Meteo starts
        var hourly = new Dictionary<string, object>();
        var times = new List<string>();
        var columns = wanted.ToDictionary(v => v, _ => new List<double>());
        for (int h = 0; h < 24 * days; h++)
        {
            var local = start.AddHours(h);
            times.Add(local.ToString("yyyy-MM-dd'T'HH:mm", Inv));
            var w = Weather(lat, lon, local.AddSeconds(-offset), local.Hour, mi);
            foreach (var v in wanted)
                columns[v].Add(v switch
                {
                    "temperature_2m" => w.Temp, "wind_speed_10m" => Math.Round(w.Wind * perKnot, 1),
                    "wind_gusts_10m" => Math.Round(w.Gust * perKnot, 1), "wind_direction_10m" => w.Dir,
                    "precipitation" => w.Rain, "pressure_msl" => w.Pressure, _ => w.Code,
                });
        }
        hourly["time"] = times;
        foreach (var v in wanted) hourly[v] = columns[v];
        var units = new Dictionary<string, string> { ["time"] = "iso8601" };
        foreach (var v in wanted) units[v] = Units[v].Length > 0 ? Units[v] : unit;
        // Open-Meteo reports the ground elevation and its real generation time. This stub always
        // sends an elevation of 0.0 and 0.1 ms.
        return new Reply(200, new
        {
            latitude = Math.Round(lat, 3), longitude = Math.Round(lon, 3), generationtime_ms = 0.1, utc_offset_seconds = offset,
            timezone = tz, timezone_abbreviation = tz, elevation = 0.0, hourly_units = units, hourly,
        });
    }

    record struct Wx(double Temp, double Wind, double Gust, double Dir, double Rain, double Pressure, int Code);

    /// <summary>Weather systems passing every few days, a breeze that picks up in the afternoon.</summary>
    static Wx Weather(double lat, double lon, DateTime utc, int localHour, int model)
    {
        double h = (utc - Epoch).TotalHours + model * 1.5, p = (lat * 0.7 + lon * 1.3) * Math.PI / 60;
        double day = 2 * Math.PI * (localHour - 9) / 24;
        double pressure = 1013 + 13 * Math.Sin(2 * Math.PI * h / 107 + p) + 4 * Math.Sin(2 * Math.PI * h / 41 + 2 * p);
        double wind = Math.Max(0.5, (10 + 5 * Math.Sin(2 * Math.PI * h / 53 + p) - (pressure - 1013) * 0.4 + 2.5 * Math.Sin(day - 0.8)) * (1 + 0.04 * model));
        double rain = Math.Round(Math.Max(0, 2.4 * Math.Sin(2 * Math.PI * h / 31 + 3 * p) - 1.3 - (pressure - 1013) * 0.05), 1);
        double season = Math.Sign(lat + 1e-9) * Math.Cos(2 * Math.PI * (utc.DayOfYear - 200) / 365.25);   // warmest in July up north
        double temp = 24 - 0.3 * Math.Abs(lat) + 6 * season + 4 * Math.Sin(day) + 2 * Math.Sin(2 * Math.PI * h / 97 + p) - rain;
        int code = wind > 24 && rain > 1 ? 95 : rain >= 2 ? 63 : rain >= 0.5 ? 61 : rain > 0 ? 51
            : wind < 4 && localHour < 8 ? 45 : pressure < 1004 ? 3 : pressure < 1011 ? 2 : pressure < 1018 ? 1 : 0;
        return new(Math.Round(temp, 1), wind, wind * 1.35 + 2, (Math.Round(235 + 80 * Math.Sin(2 * Math.PI * h / 67 + p)) + 360) % 360,
            rain, Math.Round(pressure, 1), code);
    }

    // ----- tides -----

    record Wave(double Mean, double Range, double Phase);

    /// <summary>The height: a 12.42-hour wave, its range swelling and easing over a 14.77-day spring-neap cycle, with a small daily inequality.</summary>
    static double Height(Wave w, DateTime utc)
    {
        double h = (utc - Epoch).TotalHours;
        double springs = 1 + 0.3 * Math.Cos(2 * Math.PI * h / 354.37 + w.Phase / 3);
        return w.Mean + w.Range / 2 * springs * Math.Cos(2 * Math.PI * h / 12.4206 - w.Phase)
            + 0.06 * w.Range * Math.Cos(2 * Math.PI * h / 23.9345 - w.Phase / 2);
    }

    /// <summary>Highs and lows, found minute by minute.</summary>
    static IEnumerable<(DateTime Utc, double Height, bool High)> Extremes(Wave w, DateTime from, DateTime to)
    {
        from = new DateTime(from.Ticks - from.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
        double before = Height(w, from.AddMinutes(-1)), now = Height(w, from);
        for (var t = from; t <= to; t = t.AddMinutes(1))
        {
            double next = Height(w, t.AddMinutes(1));
            if (now > before && now >= next) yield return (t, now, true);
            else if (now < before && now <= next) yield return (t, now, false);
            (before, now) = (now, next);
        }
    }

    /// <summary>Where the datum sits below mean sea level, in ranges; NaN for one not known.</summary>
    static double Mean(string datum, double range) => datum.ToUpperInvariant() switch
    {
        "CD" or "LAT" => 0.72 * range + 0.1, "MLLW" => 0.62 * range, "MLW" => 0.55 * range, "MSL" or "MTL" => 0,
        "MHW" => -0.45 * range, "MHHW" => -0.5 * range, _ => double.NaN,
    };

    /// <summary>NOAA CO-OPS predictions, interval=hilo; a station's range and phase come from its id. Errors come as 200 {"error":{"message"}}.</summary>
    static Reply Noaa(IQueryCollection q)
    {
        static Reply Bad(string message) => new(200, new { error = new { message } });
        string station = Q(q, "station");
        if (station.Length != 7 || !station.All(char.IsAsciiDigit)) return Bad("Wrong Station ID: Check Station ID, Product or Date range.");
        if (Q(q, "product") != "predictions" || Q(q, "interval") != "hilo")
            return Bad("The stand-in serves product=predictions with interval=hilo only.");
        if (!DateTime.TryParseExact(Q(q, "begin_date"), "yyyyMMdd", Inv, DateTimeStyles.None, out var begin)
            || !DateTime.TryParseExact(Q(q, "end_date"), "yyyyMMdd", Inv, DateTimeStyles.None, out var end) || end < begin)
            return Bad("Begin and end dates are needed as yyyyMMdd, the end not before the begin.");
        if ((end - begin).TotalDays > 31) return Bad("Range Limit Exceeded: predictions can be had for 31 days at most.");
        if (!TimeZoneInfo.TryFindSystemTimeZoneById("America/New_York", out var eastern))
            eastern = TimeZoneInfo.CreateCustomTimeZone("EST", TimeSpan.FromHours(-5), "EST", "EST");
        var zone = Q(q, "time_zone") switch   // every stand-in station keeps US Eastern time
        {
            "gmt" => TimeZoneInfo.Utc, "lst_ldt" => eastern,
            "lst" => TimeZoneInfo.CreateCustomTimeZone("LST", eastern.BaseUtcOffset, "LST", "LST"), _ => null,
        };
        if (zone is null) return Bad("Time zone must be gmt, lst or lst_ldt.");
        double range = 0.5 + 3 * Frac(station + "/range"), mean = Mean(Q(q, "datum"), range);
        if (double.IsNaN(mean)) return Bad("The datum is not valid for this station.");
        double scale = Q(q, "units") == "english" ? 3.28084 : 1;
        var wave = new Wave(mean, range, 2 * Math.PI * Frac(station + "/phase"));
        return new Reply(200, new
        {
            predictions = Extremes(wave, TimeZoneInfo.ConvertTimeToUtc(begin, zone), TimeZoneInfo.ConvertTimeToUtc(end.AddDays(1).AddMinutes(-1), zone))
                .Select(e => new
                {
                    t = TimeZoneInfo.ConvertTimeFromUtc(e.Utc, zone).ToString("yyyy-MM-dd HH:mm", Inv),
                    v = (e.Height * scale).ToString("0.000", Inv),
                    type = e.High ? "H" : "L",
                }),
        });
    }

    /// <summary>WorldTides v3: extremes and heights for the model point nearest the place (1/8° grid).</summary>
    static Reply WorldTides(IQueryCollection q)
    {
        static Reply Bad(string error) => new(400, new { status = 400, error });
        // WorldTides checks the key and charges credits per call. This stub takes any non-empty
        // key and always reports a callCount of 1.
        if (Q(q, "key").Length == 0) return Bad("Missing API key");
        if (Num(q, "lat") is not { } lat || lat is < -90 or > 90 || Num(q, "lon") is not { } lon || lon is < -180 or > 180)
            return Bad("Missing or invalid lat and lon");
        long start = long.TryParse(Q(q, "start"), NumberStyles.AllowLeadingSign, Inv, out long s) ? s : Web.Now;
        int length = Whole(q, "length", 86400), step = Whole(q, "step", 1800);
        if (length is < 1 or > 31 * 86400 || step < 60) return Bad("Invalid length or step");
        string datum = Q(q, "datum") is { Length: > 0 } d ? d.ToUpperInvariant() : "MSL";
        double gLat = Math.Round(lat * 8) / 8, gLon = Math.Round(lon * 8) / 8;
        double range = Math.Max(0.3, 2.2 + 1.4 * Math.Sin(gLat * 0.21) + 0.9 * Math.Cos(gLon * 0.13)), mean = Mean(datum, range);
        if (double.IsNaN(mean)) return Bad($"Unknown datum: {datum}");
        var wave = new Wave(mean, range, 2 * Math.PI * ((gLon + 180) / 24 + (gLat + 90) / 36));
        var from = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime;
        var to = from.AddSeconds(length);
        var reply = new Dictionary<string, object>
        {
            ["status"] = 200, ["callCount"] = 1, ["copyright"] = "Stand-in tides from SyneVan's stubs/Services; not for navigation.",
            ["requestLat"] = lat, ["requestLon"] = lon, ["responseLat"] = gLat, ["responseLon"] = gLon, ["atlas"] = "stand-in",
            ["datum"] = datum, ["responseDatum"] = datum,
        };
        static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();
        static string Date(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm'+0000'", Inv);
        if (q.ContainsKey("heights"))
            reply["heights"] = Enumerable.Range(0, length / step + 1).Select(i => from.AddSeconds((long)i * step))
                .Select(t => new { dt = Unix(t), date = Date(t), height = Math.Round(Height(wave, t), 3) }).ToList();
        if (q.ContainsKey("extremes"))
            reply["extremes"] = Extremes(wave, from, to)
                .Select(e => new { dt = Unix(e.Utc), date = Date(e.Utc), height = Math.Round(e.Height, 3), type = e.High ? "High" : "Low" }).ToList();
        return new Reply(200, reply);
    }

    // ----- place names: Open-Meteo's geocoding search -----

    static readonly (string Name, string Code, string Country, string Admin, double Lat, double Lon)[] Harbours =
    [
        ("Plymouth", "GB", "United Kingdom", "England", 50.3715, -4.1427), ("Plymouth", "US", "United States", "Massachusetts", 41.9584, -70.6673),
        ("Falmouth", "GB", "United Kingdom", "England", 50.1526, -5.0663), ("Falmouth", "US", "United States", "Massachusetts", 41.5515, -70.6148),
        ("Fowey", "GB", "United Kingdom", "England", 50.3357, -4.6355), ("Salcombe", "GB", "United Kingdom", "England", 50.2386, -3.7698),
        ("Dartmouth", "GB", "United Kingdom", "England", 50.3515, -3.5799), ("Dartmouth", "CA", "Canada", "Nova Scotia", 44.6713, -63.5772),
        ("Brixham", "GB", "United Kingdom", "England", 50.3952, -3.5144), ("Weymouth", "GB", "United Kingdom", "England", 50.6144, -2.4576),
        ("Poole", "GB", "United Kingdom", "England", 50.7150, -1.9872), ("Lymington", "GB", "United Kingdom", "England", 50.7583, -1.5421),
        ("Cowes", "GB", "United Kingdom", "England", 50.7626, -1.2986), ("Hamble", "GB", "United Kingdom", "England", 50.8575, -1.3133),
        ("Southampton", "GB", "United Kingdom", "England", 50.9097, -1.4044), ("Portsmouth", "GB", "United Kingdom", "England", 50.7989, -1.0912),
        ("Portsmouth", "US", "United States", "New Hampshire", 43.0718, -70.7626), ("Cherbourg", "FR", "France", "Normandy", 49.6337, -1.6222),
        ("Saint-Malo", "FR", "France", "Brittany", 48.6493, -2.0257), ("Brest", "FR", "France", "Brittany", 48.3904, -4.4861),
        ("La Rochelle", "FR", "France", "Nouvelle-Aquitaine", 46.1603, -1.1511), ("Kinsale", "IE", "Ireland", "Munster", 51.7059, -8.5222),
        ("Cork", "IE", "Ireland", "Munster", 51.8985, -8.4756), ("Newport", "US", "United States", "Rhode Island", 41.4901, -71.3128),
        ("Newport", "GB", "United Kingdom", "Wales", 51.5842, -2.9977), ("Annapolis", "US", "United States", "Maryland", 38.9784, -76.4922),
        ("Kiel", "DE", "Germany", "Schleswig-Holstein", 54.3233, 10.1228), ("Sydney", "AU", "Australia", "New South Wales", -33.8688, 151.2093),
        ("Auckland", "NZ", "New Zealand", "Auckland", -36.8485, 174.7633),
    ];

    /// <summary>Harbours whose name is or starts with the one asked; any other plain name gets two made-up places; none for a name with digits.</summary>
    static Reply Places(IQueryCollection q)
    {
        string name = string.Join(' ', Q(q, "name").Split(' ', StringSplitOptions.RemoveEmptyEntries));
        int count = Math.Clamp(Whole(q, "count", 10), 1, 100);
        var found = Harbours
            .Where(h => name.Length >= 2 && (h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || name.Length >= 3 && h.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
            .Select(h => Place(h.Name, h.Lat, h.Lon, h.Code, h.Country, h.Admin)).ToList();
        // Open-Meteo's geocoding returns no results for a name it doesn't know. This stub invents
        // two places for any such name of at least three letters, with country code ZZ.
        if (found.Count == 0 && name.Length >= 3 && name.All(ch => char.IsLetter(ch) || ch is ' ' or '-' or '\'' or '.'))
        {
            string key = name.ToLowerInvariant(), title = Inv.TextInfo.ToTitleCase(key);
            found = [.. Enumerable.Range(0, 2).Select(i => Place(title,
                Math.Round(-55 + 120 * Frac(key + "/lat" + i), 4), Math.Round(-180 + 360 * Frac(key + "/lon" + i), 4), "ZZ", "Stand-in", "Stand-in"))];
        }
        return found.Count == 0
            ? new Reply(200, new { generationtime_ms = 0.1 })
            : new Reply(200, new { results = found.Take(count), generationtime_ms = 0.1 });
    }

    /// <summary>
    /// Open-Meteo's ids are GeoNames ids. This stub makes an id from a hash of the name and
    /// coordinates, always sends feature code PPL and an elevation of 0.0, and leaves out fields
    /// such as the time zone and population.
    /// </summary>
    static object Place(string name, double lat, double lon, string code, string country, string admin) => new
    {
        id = (int)(Frac(name + lat.ToString(Inv) + lon.ToString(Inv)) * 1e7), name, latitude = lat, longitude = lon,
        elevation = 0.0, feature_code = "PPL", country_code = code, country, admin1 = admin,
    };
}
