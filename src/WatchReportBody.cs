/*
 * Turns a sender name and a string-keyed field map into one flat JSON object. Build tests the
 * fields in a fixed order and returns at the first rule that matches, so a map holding several
 * recognised fields yields only one of them (or one GPS or mark group). Numbers are parsed and
 * written with the invariant culture. RaceSuffix adds the optional race fields to the race bodies,
 * and Escape guards every quoted string. When nothing matches, the result is an acknowledgement
 * body.
 */
using System.Globalization;

namespace SyneVan;

/// Serializes a watch's report fields into a JSON body. Keys are checked in a fixed
/// priority order and only the first matching field (or GPS / mark group) is emitted.
public static class WatchReportBody
{
    /// Every key the serializer reads and emits.
    public static readonly string[] Keys =
    [
        "from", "unavailable", "apMin", "battery", "endRace", "nextRace", "closeRace",
        "fromRace", "ago", "gpsBoat", "gpsPingAt", "gpsBackAt", "gpsCloseM", "gpsClear", "gpsPingLat", "gpsPingLon",
        "markSession", "markIsUs", "markBoat", "markAt", "markClear",
    ];

    public static string Build(string from, IReadOnlyDictionary<string, string> f)
    {
        // The key argument is ignored, so every body's "from" value is the escaped sender
        // parameter.
        string F(string key) => Escape(from);

        // Flags match "true" in any case ("TRUE" counts), and any other value falls through to the
        // next rule.
        if (f.TryGetValue("unavailable", out var unavailable) && "true".Equals(unavailable, StringComparison.OrdinalIgnoreCase))
            return $"{{\"from\":\"{F(nameof(from))}\",\"unavailable\":true}}";
        // The value is cast to int, which truncates toward zero: "12.9" gives 12 and "-3.7" gives
        // -3.
        if (f.TryGetValue("apMin", out var apMin) &&
            double.TryParse(apMin, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return $"{{\"from\":\"{F(nameof(from))}\",\"apMin\":{(int)double.Parse(apMin, CultureInfo.InvariantCulture)}}}";
        // The value stays a double, so "0.85" stays 0.85 and "1e2" is written as 100.
        if (f.TryGetValue("battery", out var battery) &&
            double.TryParse(battery, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return $"{{\"from\":\"{F(nameof(from))}\",\"battery\":{double.Parse(battery, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)}}}";
        // endRace is tested before closeRace, and both are tested before nextRace, whatever order
        // they have in Keys.
        if (f.TryGetValue("endRace", out var endRace) && "true".Equals(endRace, StringComparison.OrdinalIgnoreCase))
            return $"{{\"from\":\"{F(nameof(from))}\",\"endRace\":true{RaceSuffix(f)}}}";
        if (f.TryGetValue("closeRace", out var closeRace) && "true".Equals(closeRace, StringComparison.OrdinalIgnoreCase))
            return $"{{\"from\":\"{F(nameof(from))}\",\"closeRace\":true{RaceSuffix(f)}}}";
        if (f.TryGetValue("nextRace", out var nextRace) &&
            double.TryParse(nextRace, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            return $"{{\"from\":\"{F(nameof(from))}\",\"nextRace\":{(int)double.Parse(nextRace, CultureInfo.InvariantCulture)}{RaceSuffix(f)}}}";
        // The GPS group needs a non-empty gpsBoat and a numeric gpsPingAt, and timestamps are
        // truncated to long.
        if (f.TryGetValue("gpsBoat", out var gpsBoat) && gpsBoat.Length > 0 &&
            f.TryGetValue("gpsPingAt", out var gpsPingAt) &&
            double.TryParse(gpsPingAt, NumberStyles.Float, CultureInfo.InvariantCulture, out var pingAt))
        {
            var head = $"{{\"from\":\"{F(nameof(from))}\",\"gpsBoat\":\"{Escape(gpsBoat)}\",\"gpsPingAt\":{(long)pingAt}";
            // Within the group, clear wins over a back entry, and a back entry wins over a
            // position.
            if (f.TryGetValue("gpsClear", out var gpsClear) && "true".Equals(gpsClear, StringComparison.OrdinalIgnoreCase))
                return head + ",\"gpsClear\":true}";
            if (f.TryGetValue("gpsBackAt", out var gpsBackAt) &&
                double.TryParse(gpsBackAt, NumberStyles.Float, CultureInfo.InvariantCulture, out var backAt))
            {
                // gpsCloseM rides along with the back entry when present.
                var close = "";
                if (f.TryGetValue("gpsCloseM", out var gpsCloseM) &&
                    double.TryParse(gpsCloseM, NumberStyles.Float, CultureInfo.InvariantCulture, out var closeM))
                    close = $",\"gpsCloseM\":{closeM.ToString(CultureInfo.InvariantCulture)}";
                return head + $",\"gpsBackAt\":{(long)backAt}{close}}}";
            }
            // The last position received from that boat rides along when present.
            var pos = "";
            // Latitude and longitude are added independently, so a body can carry one without the
            // other.
            if (f.TryGetValue("gpsPingLat", out var gpsPingLat) && double.TryParse(gpsPingLat, NumberStyles.Float, CultureInfo.InvariantCulture, out var plat))
                pos += ",\"gpsPingLat\":" + plat.ToString(CultureInfo.InvariantCulture);
            if (f.TryGetValue("gpsPingLon", out var gpsPingLon) && double.TryParse(gpsPingLon, NumberStyles.Float, CultureInfo.InvariantCulture, out var plon))
                pos += ",\"gpsPingLon\":" + plon.ToString(CultureInfo.InvariantCulture);
            return head + pos + "}";
        }
        // If markSession parses but neither markClear nor a numeric markAt is present, control
        // falls through to the ack body.
        if (f.TryGetValue("markSession", out var markSession) &&
            double.TryParse(markSession, NumberStyles.Float, CultureInfo.InvariantCulture, out var markAt2))
        {
            bool markIsUs = f.TryGetValue("markIsUs", out var isUs) && "true".Equals(isUs, StringComparison.OrdinalIgnoreCase);
            // A missing markBoat is written as an empty string, and a missing markIsUs as false.
            string markBoat = f.TryGetValue("markBoat", out var boat) ? boat : "";
            var mhead = $"{{\"from\":\"{F(nameof(from))}\",\"markSession\":{(long)markAt2},\"markIsUs\":{(markIsUs ? "true" : "false")},\"markBoat\":\"{Escape(markBoat)}\"";
            if (f.TryGetValue("markClear", out var markClear) && "true".Equals(markClear, StringComparison.OrdinalIgnoreCase))
                return mhead + ",\"markClear\":true}";
            if (f.TryGetValue("markAt", out var markAt) &&
                double.TryParse(markAt, NumberStyles.Float, CultureInfo.InvariantCulture, out var markAtMs))
                return mhead + $",\"markAt\":{(long)markAtMs}}}";
        }
        // This is reached whenever no earlier rule returned, including for an empty map.
        return $"{{\"from\":\"{F(nameof(from))}\",\"ack\":0}}";
    }

    /// The optional fromRace/ago suffix.
    private static string RaceSuffix(IReadOnlyDictionary<string, string> f)
    {
        var s = "";
        // Each race value is truncated to int, and a value that does not parse is left out with no
        // error.
        if (f.TryGetValue("fromRace", out var fr) && double.TryParse(fr, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            s += $",\"fromRace\":{(int)v}";
        if (f.TryGetValue("ago", out var ago) && double.TryParse(ago, NumberStyles.Float, CultureInfo.InvariantCulture, out var a))
            s += $",\"ago\":{(int)a}";
        return s;
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before quotes are not doubled again:
    /// a"b becomes a\"b.
    /// </summary>
    private static string Escape(string value)
        => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
