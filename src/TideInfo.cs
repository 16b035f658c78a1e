using System.Globalization;

namespace SyneVan;

/// <summary>
/// Words and numbers for showing tides: positions, durations, datums, colours,
/// and the sea level between two extremes.
/// </summary>
public static class TideInfo
{
    /// <summary>How far, in degrees of latitude or longitude, counts as a new place.</summary>
    public const double MovedDegrees = 0.35;

    /// <summary>A position such as "50.123°N 1.234°W".</summary>
    public static string Position(double lat, double lon) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Math.Abs(lat):0.000}°{(lat >= 0 ? "N" : "S")} {Math.Abs(lon):0.000}°{(lon >= 0 ? "E" : "W")}");

    /// <summary>
    /// Each axis is checked on its own, with no distance calculation. A 0.3° move in both latitude
    /// and longitude does not count as moved.
    /// </summary>
    public static bool HasMoved(double fromLat, double fromLon, double toLat, double toLon) =>
        Math.Abs(fromLat - toLat) > MovedDegrees || Math.Abs(fromLon - toLon) > MovedDegrees;

    /// <summary>A duration as "42m" or "5h 07m"; negative spans read as zero.</summary>
    public static string Span(TimeSpan span)
    {
        // The span is rounded to whole minutes before it is split. A span of 59.6 minutes becomes
        // "1h 00m", not "60m".
        int minutes = (int)Math.Round(Math.Max(0, span.TotalMinutes));
        if (minutes < 60)
            return $"{minutes}m";
        return $"{minutes / 60}h {minutes % 60:00}m";
    }

    /// <summary>A tide datum code in words; unknown codes are returned as written.</summary>
    public static string DatumWords(string? datum)
    {
        // Matching ignores case and surrounding spaces. A missing or blank datum reads as mean sea
        // level.
        string code = (datum ?? "").Trim().ToUpperInvariant();
        return code switch
        {
            "CD" => "chart datum",
            "LAT" => "lowest astronomical tide",
            "MLLW" => "mean lower low water",
            "MSL" or "" => "mean sea level",
            _ => code,
        };
    }

    /// <summary>
    /// Anything that is not high water, including low, takes the low-water colour.
    /// </summary>
    public static string AccentKey(TideKind kind) =>
        kind != TideKind.High ? "BrandAmber" : "BrandAqua";

    public static string GaugeKey(TideKind kind) =>
        kind != TideKind.High ? "BrandCoral" : "BrandBlue";

    /// <summary>Whether the tide is rising, judged by the next extreme, else the last one.</summary>
    public static bool? IsRising(TideEntry? last, TideEntry? next)
    {
        // With no next extreme, a past low means the tide is now rising.
        if (next is null)
            return last is null ? null : last.Kind == TideKind.Low;
        return next.Kind == TideKind.High;
    }

    /// <summary>
    /// The sea level now, on a cosine between the two extremes' heights.
    /// Null when either height is missing or the extremes are more than nine hours apart.
    /// </summary>
    public static double? HeightNowM(TideEntry? last, TideEntry? next, DateTime now)
    {
        if (last?.HeightM is not double from || next?.HeightM is not double to)
            return null;
        var span = next.Time - last.Time;
        // Extremes more than nine hours apart are treated as not adjacent, so no curve is drawn
        // between them.
        if (span <= TimeSpan.Zero || span > TimeSpan.FromHours(9))
            return null;
        // Times outside the pair clamp to the nearest extreme's height. Half-way between a 1 m low
        // and a 3 m high gives cos(π/2) = 0, so the height is 2 m.
        double progress = Math.Clamp((now - last.Time).TotalSeconds / span.TotalSeconds, 0, 1);
        return from + (to - from) * (1 - Math.Cos(Math.PI * progress)) / 2;
    }

    /// <summary>
    /// How full the tide is now between the two extremes: 0 at low water, 1 at high water.
    /// </summary>
    public static double? FractionNow(TideEntry? last, TideEntry? next, DateTime now)
    {
        // Two extremes of the same kind have no low-to-high direction to measure along.
        if (last is null || next is null || last.Kind == next.Kind)
            return null;
        var span = next.Time - last.Time;
        if (span <= TimeSpan.Zero || span > TimeSpan.FromHours(9))
            return null;
        double progress = Math.Clamp((now - last.Time).TotalSeconds / span.TotalSeconds, 0, 1);
        double eased = (1 - Math.Cos(Math.PI * progress)) / 2;
        // Towards high water the value climbs from 0 to 1; towards low water it falls from 1 to 0.
        return next.Kind == TideKind.High ? eased : 1 - eased;
    }

    /// <summary>How far the tide has come from the last extreme towards the next, 0 to 1.</summary>
    public static double? ProgressNow(TideEntry? last, TideEntry? next, DateTime now)
    {
        if (FractionNow(last, next, now) is not double fraction || next is null)
            return null;
        // This undoes the flip in FractionNow, so the value always runs from 0 at the last extreme
        // to 1 at the next, in either direction.
        return next.Kind == TideKind.High ? fraction : 1 - fraction;
    }

    /// <summary>
    /// A line such as "Flooding — high at 14:56 (2.1 m) in 5h 43m · range 3.7 m".
    /// Null when there is no next extreme.
    /// </summary>
    public static string? NowLine(TideEntry? last, TideEntry? next, DateTime now,
        Func<double, string> height, Func<DateTime, string>? clock = null)
    {
        if (next is null)
            return null;
        bool high = next.Kind == TideKind.High;
        string word = high ? "high" : "low";
        // A clock formatter, when given, overrides the fixed 24-hour invariant format.
        string at = clock?.Invoke(next.Time) ?? next.Time.ToString("HH:mm", CultureInfo.InvariantCulture);
        string line = (high ? "Flooding" : "Ebbing") + " — " + word + " at " + at
            + (next.HeightM is double h ? " (" + height(h) + ")" : "")
            + " in " + Span(next.Time - now);
        // The range needs both heights; it is the absolute difference, so it reads the same
        // whether flooding or ebbing.
        if (last?.HeightM is double lo && next.HeightM is double hi)
            line += " · range " + height(Math.Abs(hi - lo));
        return line;
    }
}
