using System;
using System.Linq;

namespace SyneVan;

// Central clock-format helper. The app offers 12h and 24h display
// (AppSettings.Use24HourClock). Every picker Format and the Entry
// placeholders come from here as well; typed times are parsed tolerantly
// via ParseEntry.
public static class TimeFormat
{
    /// <summary>
    /// A span of 24 hours or more wraps past midnight, because it is added to today's date; 25:30
    /// shows as 01:30 (1:30 AM).
    /// </summary>
    public static string Short(DateTime t) => t.ToString(AppSettings.Use24HourClock ? "HH:mm" : "h:mm tt");
    public static string Short(TimeSpan t) => Short(DateTime.Today + t);
    public static string WithDay(DateTime t) => t.ToString(AppSettings.Use24HourClock ? "ddd HH:mm" : "ddd h:mm tt");
    public static string WithDate(DateTime t) => t.ToString(AppSettings.Use24HourClock ? "ddd d MMM HH:mm" : "ddd d MMM h:mm tt");
    public static string WithDateYear(DateTime t) => t.ToString(AppSettings.Use24HourClock ? "ddd d MMM yyyy HH:mm" : "ddd d MMM yyyy h:mm tt");

    // Format strings for interpolation / picker Format bindings.
    public static string HMm => AppSettings.Use24HourClock ? "HH:mm" : "h:mm tt";
    public static string DddDMmmHMm => AppSettings.Use24HourClock ? "ddd d MMM HH:mm" : "ddd d MMM h:mm tt";
    public static string PickerFormat => HMm;
    /// <summary>
    /// This is hint text shown to the user, not a format string. "AM" stands in for the designator.
    /// </summary>
    public static string EntryPlaceholder => AppSettings.Use24HourClock ? "HH:mm" : "h:mm AM";

    // Tolerant parse of a typed time: 24h/12h forms plus bare digits
    // ("5 AM" → 05:00, "1730" → 17:30). Returns fallback if unparseable.
    public static TimeSpan ParseEntry(string text, TimeSpan fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        var s = text.Trim();
        // Only 3- or 4-digit inputs are split as a clock time. The last two digits are minutes, so
        // "930" gives 09:30 and "1730" gives 17:30.
        if (s.Length is 3 or 4 && s.All(char.IsDigit))
        {
            int h = int.Parse(s[..^2]), m = int.Parse(s[^2..]);
            // An out-of-range split such as "2460" is not rejected here; it falls through to the
            // format parsing below.
            if (h is >= 0 and <= 23 && m is >= 0 and <= 59)
                return new TimeSpan(h, m, 0);
        }
        // The invariant culture fixes the designators as AM/PM whatever the device locale is. "h
        // tt" is what accepts "5 AM".
        string[] formats = ["H:mm", "HH:mm", "h:mm tt", "h:mmtt", "h tt"];
        if (DateTime.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var exact))
            return exact.TimeOfDay;
        // This is the last resort, and it follows the device culture. Only the time of day is
        // kept, so any date part in the text is dropped.
        if (DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.None, out var general))
            return general.TimeOfDay;
        return fallback;
    }
}
