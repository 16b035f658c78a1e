using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Graphics.Platform;
namespace SyneVan;

/// <summary>
/// Your shift SCHEDULE: the shifts grouped per day, each one tagged NOW or PAST
/// and marked as a Day, Twilight or Night shift.
/// </summary>
public partial class SchedulePage : ContentPage
{

    // One shift (in/out) expanded for display: a past row shows "SAT 5/23: 6PM - 8PM".
    private class ShiftRow
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsNow { get; set; }       // the shift in progress gets a NOW tag
        public bool IsPast { get; set; }      // ...a finished one gets PAST
        public string NowTag => IsNow ? "NOW" : IsPast ? "PAST" : "";
        /// <summary>
        /// Throws if BrandAmber or BrandMuted is missing from the application resources.
        /// </summary>
        public Color NowTagColor => IsNow ? (Color)Application.Current!.Resources["BrandAmber"] : (Color)Application.Current!.Resources["BrandMuted"];
        public Color NowTagBg => NowTagColor.WithAlpha(0.16f);
        public bool HasTag => IsNow || IsPast;
        // Day / Twilight / Night: what part of the day the whole shift sits in.
        public DayPart Part { get; set; }
        public MenuIcon PartIcon => Part switch
        {
            DayPart.Twilight => MenuIcon.Sunset,
            DayPart.Night => MenuIcon.Moon,
            _ => MenuIcon.Sun
        };
        // The resource KEY, not the color itself.
        public string PartTintKey => Part switch
        {
            DayPart.Twilight => "BrandAmber",
            DayPart.Night => "BrandViolet",
            _ => "BrandOffWhite"
        };
        /// <summary>
        /// Night and Twilight share the tint keys above, but Day uses BrandLightBlue here rather
        /// than BrandOffWhite.
        /// </summary>
        public Color PartColor => (Color)Application.Current!.Resources[Part switch
        {
            DayPart.Twilight => "BrandAmber",
            DayPart.Night => "BrandViolet",
            _ => "BrandLightBlue"
        }];
        public string TimeRange { get; set; } = "";   // "6PM - 8PM"
        public string CrewNames { get; set; } = "";   // the jibbers working this shift
    }

    // Caches sunrise/sunset per day (they're fixed for any given day + position).
    private sealed class DayParts
    {
        private readonly WatchSystemConfig config;
        private readonly Dictionary<DateTime, (DateTime? Sunrise, DateTime? Sunset)> sun = new();
        private readonly double lat, lon;
        private readonly bool located;
        public DayParts(WatchSystemConfig config)
        {
            this.config = config;
            lat = config.EffectiveLatitude; lon = config.EffectiveLongitude;
            // A position of exactly 0,0 is treated as no position at all.
            located = lat != 0 || lon != 0;
        }
        // Day/Twilight/Night for one shift, priority Twilight > Night > Day.
        // No position: the day's whole gate (WatchSystemConfig.IsNightAt).
        // With a position: twilight = a sunrise or sunset falls inside the
        // shift; night = the shift's middle lies outside that day's
        // [sunrise, sunset); else day.
        public DayPart For(DateTime start, DateTime end)
        {
            // Half the span added to start, so a shift from 22:00 to 06:00 next day has its middle
            // at 02:00 on that next day; an end before start puts the middle before start.
            var mid = start + TimeSpan.FromTicks((end - start).Ticks / 2);
            if (!located) return config.IsNightAt(mid) ? DayPart.Night : DayPart.Day;

            // Walks every calendar day the shift touches, so a sunrise on the day after an
            // overnight start is still seen.
            for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
            {
                var (sr, ss) = SunFor(d);
                if (sr is { } s
                    && s >= start && s < end) return DayPart.Twilight;
                if (ss is { } e
                    && e >= start && e < end) return DayPart.Twilight;
            }
            // Night/Day is judged against the sun times of the middle's own date, not the start
            // date.
            var (tSunrise, tSunset) = SunFor(mid.Date);
            // A day with no sunrise or sunset, or a failed computation, falls back to the
            // configured gate as if unlocated.
            if (tSunrise is null || tSunset is null)
                return config.IsNightAt(mid) ? DayPart.Night : DayPart.Day;
            var sunrise = tSunrise.Value; var sunset = tSunset.Value;
            return mid < sunrise || mid >= sunset ? DayPart.Night : DayPart.Day;
        }
        private (DateTime? Sunrise, DateTime? Sunset) SunFor(DateTime day)
        {
            // Keyed by the date passed in; callers pass .Date so each calendar day is computed
            // once.
            if (!sun.TryGetValue(day, out var t))
            {
                try { t = SunCalc.Compute(day, lat, lon); }
                catch { t = (null, null); }
                sun[day] = t;
            }
            return t;
        }
    }

    // One day's shifts, with the day header.
    private class DayGroup : ObservableCollection<ShiftRow>
    {
        public string Day { get; }
        public DayGroup(string day, IEnumerable<ShiftRow> rows) : base(rows) { Day = day; }
    }

}
