using System;
using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

// Compresses the stretch of forecast from now to the gun into a sentence for the
// watch face, so a scan shows the trend and not just the wind at the current hour.
public static class WeatherOutlook
{
	// A fluctuation is only worth reporting once it is more than a gust.
	private const double SpeedChangeThresholdKts = 4;
	private const double DirectionShiftThresholdDeg = 25;
	private const int ShortWindowHours = 2;

	// Just the weather-significant summaries, leaving out clear and cloudy.
	private static readonly string[] NotableWeather = { "Rain", "Showers", "Thunder", "Snow", "Drizzle", "Fog" };

	public static string? Summarise(WeatherForecast? forecast, WatchSystemConfig config, DateTime now)
	{
		if (forecast == null || forecast.Hourly.Count == 0)
			return null;
		if (!config.HasRaceStart)
			return null;

		DateTime gun = config.EffectiveRaceStart;
		// Watch-keeping courses look over their whole duration, at least one hour. Other courses
		// look only two hours past the gun.
		int watchHours = CourseTypes.RequiresWatchKeeping(config.CourseType)
			? Math.Max(config.DurationHours, 1)
			: ShortWindowHours;
		DateTime windowEnd = gun.AddHours(watchHours);

		// Past the end of the watch there is nothing left for the crew to act on; before
		// the start, the conditions are not what will be raced.
		if (now >= windowEnd)
			return null;
		// Once racing has started, the window starts from now, so hours already sailed drop out of
		// the trend.
		DateTime from = now > gun ? now : gun;

		var window = forecast.Hourly
			.Where(h => h.Time >= from && h.Time <= windowEnd)
			.OrderBy(h => h.Time)
			.ToList();
		if (window.Count == 0)
			return null;

		HourlyWeather first = window[0];
		HourlyWeather last = window[^1];
		// Nothing after the gun to compare with the start.
		if (last.Time <= gun)
			return null;

		var parts = new List<string>();

		// Net change from the first hour of the window to the last. For example, 8kt then 14kt
		// gives +6, which is reported as building.
		double speedDelta = last.WindSpeedKts - first.WindSpeedKts;
		double spread = window.Max(h => h.WindSpeedKts) - window.Min(h => h.WindSpeedKts);
		if (Math.Abs(speedDelta) >= SpeedChangeThresholdKts)
		{
			string direction = speedDelta > 0 ? "building" : "easing";
			parts.Add($"{first.CompassDirection} {direction} from {first.WindSpeedKts:0} to {last.WindSpeedKts:0}kt");
		}
		else if (spread >= SpeedChangeThresholdKts)
		{
			// No net change but a real swing inside the window.
			parts.Add($"{first.CompassDirection} {window.Min(h => h.WindSpeedKts):0}–{window.Max(h => h.WindSpeedKts):0}kt, variable");
		}
		else
		{
			parts.Add($"{first.CompassDirection} {first.WindSpeedKts:0}kt, steady");
		}

		// Signed shortest turn, from -180 to 179, positive clockwise. For example, 350° to 20°
		// gives (20 - 350 + 540) % 360 - 180 = 30, so veering.
		int shift = ((last.WindDirectionDeg - first.WindDirectionDeg + 540) % 360) - 180;
		if (Math.Abs(shift) >= DirectionShiftThresholdDeg)
		{
			string turning = shift > 0 ? "veering" : "backing";
			parts.Add($"{turning} {first.CompassDirection} to {last.CompassDirection}");
		}

		// Only the earliest notable hour in the window is reported.
		HourlyWeather? notable = window.FirstOrDefault(h => NotableWeather.Contains(h.CodeSummary));
		if (notable != null)
		{
			// Thunder is phrased as a possibility. The other kinds are lowercased after their
			// summary word.
			parts.Add(notable.CodeSummary == "Thunder"
				? $"thunder possible from {FormatTime(notable.Time, gun)}"
				: $"{notable.CodeSummary.ToLowerInvariant()} from {FormatTime(notable.Time, gun)}");
		}

		return string.Join(" · ", parts);
	}

	// The time alone on the gun's day, with the weekday in front otherwise.
	private static string FormatTime(DateTime t, DateTime gun) =>
		t.Date == gun.Date ? TimeFormat.Short(t) : $"{t:ddd} {TimeFormat.Short(t)}";
}
